// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour and ScriptableObject, with the frame loop that calls Unity's messages by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>
        /// Destruction happens at once here: OnDisable and OnDestroy run and the object compares
        /// equal to null straight away, whereas Unity defers the actual destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object o) { if (Alive(o)) Engine.Destroy(o); }
        public static void Destroy(Object o, float delay) { if (Alive(o)) Engine.DestroyLater(o, delay); }
        /// <summary>
        /// Any object passed here marks the root of its hierarchy; Unity only honours
        /// DontDestroyOnLoad for root GameObjects or for components on them.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }
        internal virtual void OnDestroyed() { destroyed = true; }

        /// <summary>
        /// The memberwise copy shares reference fields, such as a GameObject's component list,
        /// keeps the original's name and is not added to the scene; Unity clones the whole
        /// GameObject with its components and children and adds "(Clone)" to the name.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneShallow();
        internal virtual Object CloneShallow() { Object copy = (Object)MemberwiseClone(); copy.Reassign(); return copy; }
        internal void Reassign() { typeof(Object).GetField("instanceId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++nextId); destroyed = false; }

        /// <summary>
        /// Only objects reached from the scene roots are found, so ScriptableObject instances never
        /// are, while inactive GameObjects themselves are returned; Unity finds loaded
        /// ScriptableObjects and leaves out inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindAll(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool selfActive = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            AddComponent(typeof(Transform).IsAssignableFrom(types.FirstOrDefault() ?? typeof(object)) && types[0] == typeof(RectTransform) ? typeof(RectTransform) : typeof(Transform));
            Engine.roots.Add(this);
            foreach (Type t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool before = activeInHierarchy; selfActive = value;
            if (before != activeInHierarchy) Engine.ActivationChanged(this);
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Plane and Quad also get a CapsuleCollider here; Unity gives them a MeshCollider.
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // A TextMesh draws through the MeshRenderer that comes with it.
            if (type == typeof(TextMesh) && GetComponent(typeof(MeshRenderer)) == null) AddComponent(typeof(MeshRenderer));
            // As in Unity, a GameObject holds one renderer: a second is refused.
            if (typeof(Renderer).IsAssignableFrom(type) && GetComponent(typeof(Renderer)) != null) { Debug.LogError("Can't add " + type.Name + " to " + name + ": it already has a renderer"); return null; }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; c.name = name;
            components.Add(c);
            Engine.Added(c);
            // As in Unity, a particle system comes with its renderer.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// The whole name is compared, so a name containing '/' is not walked as a hierarchy path
        /// as Unity does.
        /// </summary>
        public static GameObject Find(string name) => Engine.roots.Where(g => !g.destroyed).SelectMany(g => g.transform.Walk()).Select(t => t.gameObject).FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        internal override void OnDestroyed()
        {
            Transform t = transform;
            base.OnDestroyed();
            foreach (Transform child in t.children.ToArray()) if (!child.gameObject.destroyed) Engine.Destroy(child.gameObject);
            foreach (Component c in components.ToArray()) if (!c.destroyed) Engine.Destroy(c);
            if (t.parent != null) t.parent.children.Remove(t);
            Engine.roots.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        /// <summary>
        /// includeInactive is ignored and every object up the chain is searched; Unity skips
        /// inactive GameObjects unless it is true.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        internal override void OnDestroyed() { base.OnDestroyed(); if (!(this is Transform)) gameObject?.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; bool before = isActiveAndEnabled; isEnabled = value; Engine.EnabledChanged(this, before); }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// No check is made that the GameObject is active; Unity refuses to start a coroutine on an
        /// inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance, unlike Unity, which calls both when a
        /// ScriptableObject is created.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() { yield return this; foreach (Transform c in children.ToList()) foreach (Transform d in c.Walk()) yield return d; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentTransform != null) parentTransform.children.Remove(this); else Engine.roots.Remove(gameObject);
            parentTransform = p;
            if (p != null) p.children.Add(this); else Engine.roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Matrix4x4 localToWorldMatrix => parentTransform == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v) { Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * v; return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z)); }
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self)
        {
            if (space == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void LookAt(Vector3 target, Vector3 up) => rotation = Quaternion.LookRotation(target - position, up);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => !c.destroyed && c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        internal T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are independent fields with no layout: setting offsetMin or offsetMax does not
        /// change anchoredPosition or sizeDelta as it does in Unity, and none of them moves the
        /// transform.
        /// </summary>
        public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition, offsetMin, offsetMax, pivot = new Vector2(0.5f, 0.5f);
    }

    public enum Space { World, Self }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal bool done;
        internal float resume;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    // The frame loop: Awake at AddComponent, Start before the first update, then FixedUpdate, Update,
    // LateUpdate and OnGUI in [DefaultExecutionOrder] order, and coroutines between them; the enabled
    // cameras render after LateUpdate.
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly HashSet<Behaviour> started = new HashSet<Behaviour>();
        static readonly HashSet<Behaviour> awoken = new HashSet<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<float, Object>> delayed = new List<KeyValuePair<float, Object>>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public static int FrameCount { get; private set; }
        public static event Action BeginFrame, BeforeFixedUpdate, AfterFixedUpdate;

        public static void Reset()
        {
            foreach (GameObject go in roots.ToList()) if (!go.destroyed) Destroy(go);
            roots.Clear(); behaviours.Clear(); started.Clear(); awoken.Clear(); coroutines.Clear(); delayed.Clear();
            BeginFrame = BeforeFixedUpdate = AfterFixedUpdate = null;
        }

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }
        public static void Send(Object target, string name)
        {
            MethodInfo m = Message(target.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (!(c is Behaviour b)) return;
            behaviours.Add(b);
            if (c.gameObject.activeInHierarchy) Wake(b);
        }
        static void Wake(Behaviour b)
        {
            if (awoken.Add(b)) Send(b, "Awake");
            if (!b.destroyed && b.isActiveAndEnabled) Send(b, "OnEnable");
        }
        /// <summary>
        /// Coroutines keep running when a GameObject is deactivated here; Unity stops the
        /// coroutines of the MonoBehaviours on it.
        /// </summary>
        internal static void ActivationChanged(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (!b.enabled || b.gameObject.activeInHierarchy != active) continue;
                if (active) Wake(b); else if (awoken.Contains(b)) Send(b, "OnDisable");
            }
        }
        internal static void EnabledChanged(Behaviour b, bool before)
        {
            if (before == b.isActiveAndEnabled) return;
            if (b.isActiveAndEnabled) Wake(b); else if (awoken.Contains(b)) Send(b, "OnDisable");
        }
        internal static void Destroy(Object o)
        {
            if (o.destroyed) return;
            if (o is Behaviour b)
            {
                if (awoken.Contains(b))
                {
                    if (b.isActiveAndEnabled) Send(b, "OnDisable");
                    Send(b, "OnDestroy");
                }
                behaviours.Remove(b); started.Remove(b); awoken.Remove(b);
                StopCoroutines(b as MonoBehaviour);
            }
            o.OnDestroyed();
        }
        internal static void DestroyLater(Object o, float delay) => delayed.Add(new KeyValuePair<float, Object>(Time.time + delay, o));

        internal static IEnumerable<Object> FindAll(Type type) =>
            roots.ToList().Where(g => !g.destroyed).SelectMany(g => g.transform.Walk()).SelectMany(t => t.gameObject.components.Cast<Object>().Prepend(t.gameObject))
                .Where(o => !o.destroyed && type.IsInstanceOfType(o) && (!(o is Component c) || c.gameObject.activeInHierarchy));

        // Scene change: everything not kept across loads is destroyed.
        public static void UnloadScene()
        {
            foreach (GameObject go in roots.ToList()) if (!go.destroyed && !go.keepOnLoad) Destroy(go);
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Type t) => orders.TryGetValue(t, out int o) ? o : orders[t] = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        static IEnumerable<Behaviour> Running() =>
            behaviours.ToList().Where(b => !b.destroyed && b.isActiveAndEnabled).OrderBy(b => Order(b.GetType()));

        public static void Frame()
        {
            FrameCount++;
            Time.Advance();
            BeginFrame?.Invoke();
            foreach (Behaviour b in Running()) if (!b.destroyed && b.isActiveAndEnabled && started.Add(b)) Send(b, "Start");
            BeforeFixedUpdate?.Invoke();
            foreach (Behaviour b in Running()) if (!b.destroyed && b.isActiveAndEnabled) Send(b, "FixedUpdate");
            AfterFixedUpdate?.Invoke();
            RunCoroutines(typeof(WaitForFixedUpdate));
            foreach (Behaviour b in Running()) if (!b.destroyed && b.isActiveAndEnabled) Send(b, "Update");
            RunCoroutines(null);
            foreach (Behaviour b in Running()) if (!b.destroyed && b.isActiveAndEnabled) Send(b, "LateUpdate");
            foreach (Behaviour b in behaviours.ToList()) if (b is Camera c && !c.destroyed && c.isActiveAndEnabled) c.Render();
            foreach (KeyCode key in GUI.keyEvents.ToList()) GuiPass(new Event { type = EventType.KeyDown, keyCode = key });
            GUI.keyEvents.Clear();
            GUI.BeginFrame();
            GuiPass(new Event { type = EventType.Repaint });
            GUI.EndFrame();
            RunCoroutines(typeof(WaitForEndOfFrame));
            foreach (var pair in delayed.ToList()) if (pair.Key <= Time.time) { delayed.Remove(pair); Object.Destroy(pair.Value); }
        }

        static void GuiPass(Event e)
        {
            foreach (Behaviour b in Running()) if (!b.destroyed && b.isActiveAndEnabled) { Event.current = e; GUI.BeginBehaviour(); Send(b, "OnGUI"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { if (co != null) { co.done = true; coroutines.Remove(co); } }
        internal static void StopCoroutines(MonoBehaviour owner) { foreach (Coroutine co in coroutines.Where(c => c.owner == owner).ToList()) StopCoroutine(co); }

        static void RunCoroutines(Type phase)
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done || co.owner == null || co.owner.destroyed) { coroutines.Remove(co); continue; }
                object w = co.waiting;
                bool ready = phase == null
                    ? w == null || (w is WaitForSeconds s && Time.time >= co.resume) || (w is WaitForSecondsRealtime r && Time.realtimeSinceStartup >= co.resume) || (w is Coroutine inner && inner.done)
                    : w != null && w.GetType() == phase;
                if (ready) Step(co);
            }
        }
        static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; co.stack.Clear(); break; }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waiting = y;
                if (y is WaitForSeconds s) co.resume = Time.time + s.seconds;
                if (y is WaitForSecondsRealtime r) co.resume = Time.realtimeSinceStartup + r.seconds;
                return;
            }
            co.done = true;
            coroutines.Remove(co);
        }
    }
}
