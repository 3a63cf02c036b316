// Stand-in for the game's parts: Part, AvailablePart, AttachNode, PartResource and PartLoader,
// which builds a part from its PART config node (model, attach nodes, resources, modules).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PartCategories { none = -1, Propulsion, Control, Structural, Aero, Utility, Science, Pods, FuelTank, Engine, Communication, Electrical, Ground, Payload, Coupling, Thermal, Robotics, Cargo }

public class AttachNode
{
    public string id;
    public Vector3 position, orientation;
    public Part attachedPart;
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public Part part;
    public bool flowState = true;
    public float density;
}

public class PartResourceList : IEnumerable<PartResource>
{
    internal readonly List<PartResource> list = new List<PartResource>();
    public PartResource this[string name] => list.FirstOrDefault(r => r.resourceName == name);
    public PartResource this[int index] => list[index];
    public int Count => list.Count;
    public bool Contains(string name) => this[name] != null;
    public IEnumerator<PartResource> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class PartModuleList : IEnumerable<PartModule>
{
    internal readonly List<PartModule> list = new List<PartModule>();
    public PartModule this[int index] => list[index];
    public PartModule this[string className] => list.FirstOrDefault(m => m.moduleName == className);
    public int Count => list.Count;
    public bool Contains(string className) => this[className] != null;
    public bool Contains<T>() where T : PartModule => list.Any(m => m is T);
    public bool TryGetValue<T>(out T module) where T : PartModule { module = list.OfType<T>().FirstOrDefault(); return module != null; }
    public IEnumerator<PartModule> GetEnumerator() => list.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class AvailablePart
{
    public string name, title, description = "", partUrl = "";
    public PartCategories category = PartCategories.none;
    public ConfigNode partConfig;
    public Part partPrefab;
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public AvailablePart partInfo;
    public string partName = "Part";
    public uint flightID, craftID, persistentId;
    public float mass, prefabMass, crashTolerance = 9f, breakingForce = 22f, breakingTorque = 22f, gExplodeChance, presExplodeChance, rescaleFactor = 1.25f;
    public double physicsMass, maxTemp = 2000, skinMaxTemp = 2000;
    public Vector3 CoMOffset;
    public Quaternion attRotation = Quaternion.identity, attRotation0 = Quaternion.identity;
    public Vector3 attPos, attPos0;
    public Rigidbody rb, servoRb;
    public CollisionEnhancer collisionEnhancer;
    public bool packed;
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode;
    public int CrewCapacity;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public InternalModel internalModel;
    public string InternalModelName;
    public Transform airlock;
    public bool noAutoEVAAny;
    public PartCategories category => partInfo != null ? partInfo.category : PartCategories.none;
    public string partUrl => partInfo?.partUrl;
    float moduleMass, kerbalMass, kerbalInventoryMass, kerbalResourceMass, inventoryMass;

    public T FindModuleImplementing<T>() where T : class => Modules.list.OfType<T>().FirstOrDefault();
    public List<T> FindModulesImplementing<T>() where T : class => Modules.list.OfType<T>().ToList();
    public Transform FindModelTransform(string name) => transform.Find("model") is Transform model ? Find(model, name) : null;
    static Transform Find(Transform t, string name) { if (t.name == name) return t; foreach (Transform c in t) { Transform f = Find(c, name); if (f != null) return f; } return null; }

    public float GetResourceMass() => (float)Resources.list.Sum(r => r.amount * r.density);
    // Drains (positive) or fills (negative) the named resource across the part; returns what moved.
    public double RequestResource(string name, double demand)
    {
        double moved = 0;
        // Only this part's own resources with flowState on are drawn from or filled, unlike the
        // game, where a request can reach other parts of the vessel by the resource's flow mode.
        foreach (PartResource r in Resources.list.Where(r => r.resourceName == name && r.flowState))
        {
            double take = demand > 0 ? Math.Min(r.amount, demand - moved) : Math.Max(r.amount - r.maxAmount, demand - moved);
            r.amount -= take; moved += take;
        }
        return moved;
    }

    // The modules start with the scene's state: editor, or landed in flight.
    protected void Start()
    {
        // In flight the start state is always Landed with PreLaunch, whatever the vessel's
        // situation, where the game passes the state that matches where the vessel is.
        PartModule.StartState state = HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor : PartModule.StartState.Landed | PartModule.StartState.PreLaunch;
        foreach (PartModule m in Modules) { m.OnStart(state); m.moduleStarted = true; }
        foreach (PartModule m in Modules) m.OnStartFinished(state);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMass()
    {
        kerbalMass = protoModuleCrew.Count * 0.09375f;
        // moduleMass, the kerbal inventory and resource masses and inventoryMass are never
        // assigned here and stay zero, so mass modifiers from modules add nothing, unlike the
        // game.
        mass = prefabMass + moduleMass + kerbalMass + kerbalInventoryMass + kerbalResourceMass + inventoryMass;
        physicsMass = mass + GetResourceMass();
        if (rb != null) rb.mass = (float)physicsMass;
    }

    // Each physics step in flight: the part's mass, then its modules' fixed updates.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || packed) return;
        UpdateMass();
        foreach (PartModule m in Modules) if (m.isEnabled && m.moduleStarted && !m.destroyed) m.OnFixedUpdate();
    }
    protected void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || packed) return;
        foreach (PartModule m in Modules) if (m.isEnabled && m.moduleStarted && !m.destroyed) m.OnUpdate();
    }

    public ProtoCrewMember[] GetPartCrew() { var seats = new ProtoCrewMember[CrewCapacity]; foreach (ProtoCrewMember c in protoModuleCrew) if (c.seatIdx >= 0 && c.seatIdx < seats.Length) seats[c.seatIdx] = c; return seats; }
    public void AddCrewToSeat(ProtoCrewMember crew, int seat)
    {
        if (seat < 0 || seat >= CrewCapacity || GetPartCrew()[seat] != null) return;
        crew.seatIdx = seat; crew.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
        protoModuleCrew.Add(crew);
        crew.seat = null;
        if (internalModel != null && seat < internalModel.seats.Count) SitInIVA(crew);
        GameEvents.onVesselCrewWasModified.Fire(vessel);
    }
    // Seats the kerbal in the first free seat.
    public bool AddCrewmember(ProtoCrewMember crew)
    {
        int seat = Array.IndexOf(GetPartCrew(), null);
        if (seat < 0) return false;
        AddCrewToSeat(crew, seat);
        return true;
    }
    public void RemoveCrewFromSeat(int seat) { ProtoCrewMember c = GetPartCrew().ElementAtOrDefault(seat); if (c != null) RemoveCrewmember(c); }
    public void RemoveCrewmember(ProtoCrewMember crew)
    {
        if (!protoModuleCrew.Remove(crew)) return;
        if (crew.seat != null) crew.seat.crew = null;
        crew.seat = null; crew.seatIdx = -1;
        if (crew.KerbalRef != null) { crew.KerbalRef.InPart = null; crew.KerbalRef.transform.SetParent(null, true); }
        GameEvents.onVesselCrewWasModified.Fire(vessel);
    }
    public void SpawnIVA()
    {
        if (internalModel != null || CrewCapacity == 0) return;
        internalModel = InternalModel.Create(this);
        foreach (ProtoCrewMember c in protoModuleCrew)
            if (c.seatIdx < internalModel.seats.Count) SitInIVA(c);
    }
    // The crew member takes its interior seat: its IVA kerbal (made at its first seating) sits there.
    void SitInIVA(ProtoCrewMember c)
    {
        c.seat = internalModel.seats[c.seatIdx]; c.seat.crew = c;
        if (c.KerbalRef == null) c.KerbalRef = Kerbal.Create(c);
        c.KerbalRef.InPart = this;
        c.KerbalRef.transform.SetParent(c.seat.seatTransform, false);
        c.KerbalRef.transform.localPosition = Vector3.zero; c.KerbalRef.transform.localRotation = Quaternion.identity;
    }
}

public class CollisionEnhancer : MonoBehaviour { }

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.FirstOrDefault(p => p.name == name);
    static uint nextFlightId = 1000;

    // One AvailablePart and an inactive prefab for each PART node in the database.
    internal static void LoadParts()
    {
        LoadedPartsList.Clear();
        foreach (GameDatabase.UrlConfig url in GameDatabase.Instance.Configs("PART"))
        {
            ConfigNode node = url.config;
            var info = new AvailablePart
            {
                name = (node.GetValue("name") ?? "").Replace('_', '.'), title = node.GetValue("title") ?? node.GetValue("name"),
                description = node.GetValue("description") ?? "", partUrl = url.url, partConfig = node,
                category = Enum.TryParse(node.GetValue("category"), out PartCategories c) ? c : PartCategories.none
            };
            LoadedPartsList.Add(info);
        }
        foreach (AvailablePart info in LoadedPartsList)
        {
            info.partPrefab = Build(info, true);
            info.partPrefab.gameObject.keepOnLoad = true;
        }
    }

    internal static Part Instantiate(AvailablePart info) => Build(info, false);

    static Part Build(AvailablePart info, bool prefab)
    {
        ConfigNode node = info.partConfig;
        var go = new GameObject(info.name);
        go.SetActive(false);
        Part part = go.AddComponent<Part>();
        part.partInfo = info;
        part.flightID = part.craftID = part.persistentId = prefab ? 0 : nextFlightId++;
        part.mass = part.prefabMass = Float(node, "mass", 0f);
        part.crashTolerance = Float(node, "crashTolerance", 9f);
        part.breakingForce = Float(node, "breakingForce", 22f); part.breakingTorque = Float(node, "breakingTorque", 22f);
        part.rescaleFactor = Float(node, "rescaleFactor", 1.25f);
        part.CrewCapacity = (int)Float(node, "CrewCapacity", 0f);
        part.maxTemp = Float(node, "maxTemp", 2000f); part.skinMaxTemp = Float(node, "skinMaxTemp", (float)part.maxTemp);
        if (node.GetValue("CoMOffset") != null) part.CoMOffset = (Vector3)ConfigNode.Convert(node.GetValue("CoMOffset"), typeof(Vector3));
        part.InternalModelName = node.GetNode("INTERNAL")?.GetValue("name");

        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        foreach (ConfigNode m in node.GetNodes("MODEL"))
        {
            Transform t = GameDatabase.Instance.BuildModel(m.GetValue("model"));
            if (t == null) continue;
            t.SetParent(model.transform, false);
            if (m.GetValue("position") != null) t.localPosition = (Vector3)ConfigNode.Convert(m.GetValue("position"), typeof(Vector3));
        }
        foreach (ConfigNode.Value v in node.values)
        {
            if (!v.name.StartsWith("node_", StringComparison.Ordinal)) continue;
            float[] f = ConfigNode.Floats(v.value);
            var attach = new AttachNode { id = v.name.StartsWith("node_stack_") ? v.name.Substring(11) : v.name.Substring(5), position = new Vector3(f[0], f[1], f[2]), orientation = f.Length >= 6 ? new Vector3(f[3], f[4], f[5]) : Vector3.up };
            if (attach.id == "attach") part.srfAttachNode = attach; else part.attachNodes.Add(attach);
        }
        foreach (ConfigNode r in node.GetNodes("RESOURCE"))
        {
            string name = r.GetValue("name");
            // The resource's density is left at zero, so GetResourceMass gives zero and
            // physicsMass equals mass, while the game takes density from the resource's
            // definition.
            part.Resources.list.Add(new PartResource { resourceName = name, part = part, amount = Float(r, "amount", 0f), maxAmount = Float(r, "maxAmount", 0f) });
        }
        foreach (ConfigNode m in node.GetNodes("MODULE"))
        {
            Type type = ModuleType(m.GetValue("name"));
            if (type == null) { Debug.LogWarning("[PartLoader] " + info.name + ": no module " + m.GetValue("name")); continue; }
            var module = (PartModule)go.AddComponent(type);
            module.part = part;
            part.Modules.list.Add(module);
            // The prefab loads its config; an instance is a copy of the prefab's serialized fields.
            if (prefab) module.Load(m); else CopySerialized(info.partPrefab.Modules[part.Modules.Count - 1], module);
        }
        part.UpdateMass();
        return part;
    }

    // Unity's copy of a component: its public fields, lists and arrays copied, not object references.
    static void CopySerialized(PartModule from, PartModule to)
    {
        // Private [SerializeField] fields are not copied and stay at the new module's defaults,
        // unlike Unity's Instantiate, which copies them too.
        for (Type t = from.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                object value = f.GetValue(from);
                if (value is Array array) value = array.Clone();
                else if (value is IList list && f.FieldType.IsGenericType) value = Activator.CreateInstance(f.FieldType, list);
                f.SetValue(to, value);
            }
    }

    // The loaded class of this name that is a kind of the given module (PartModule by default).
    internal static Type ModuleType(string name, Type kind = null) =>
        AppDomain.CurrentDomain.GetAssemblies().Select(a => { try { return a.GetTypes().FirstOrDefault(t => t.Name == name && (kind ?? typeof(PartModule)).IsAssignableFrom(t)); } catch { return null; } }).FirstOrDefault(t => t != null);
    internal static float Float(ConfigNode node, string key, float fallback) => float.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
}
