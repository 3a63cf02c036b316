// Stand-in for the game's part-module machinery: the KSPField/KSPEvent/KSPAction attributes, the
// Fields/Events/Actions lists built from them, and PartModule with its load/save and callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public string guiName = "", guiUnits = "", guiFormat = "", category = "";
    public bool isPersistant, guiActive, guiActiveEditor;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public string guiName = "", category = "";
    public bool guiActive, guiActiveEditor, active = true, externalToEVAOnly, guiActiveUnfocused;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPActionGroup actionGroup;
    public KSPAction(string guiName) { this.guiName = guiName; }
    public KSPAction(string guiName, KSPActionGroup actionGroup) { this.guiName = guiName; this.actionGroup = actionGroup; }
}

public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
}

public class UI_FloatRange : UI_Control
{
    public float minValue, maxValue = 1f, stepIncrement = 0.05f;
}

public class UI_ChooseOption : UI_Control
{
    public string[] options = new string[0];
    public string[] display;
}

public enum KSPActionType { Activate, Deactivate, Toggle }

public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

[Flags]
public enum KSPActionGroup
{
    None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64,
    Custom01 = 128, Custom02 = 256, Custom03 = 512, Custom04 = 1024, Custom05 = 2048,
    Custom06 = 4096, Custom07 = 8192, Custom08 = 16384, Custom09 = 32768, Custom10 = 65536
}

public class BaseField
{
    public readonly FieldInfo FieldInfo;
    public readonly object host;
    public string name => FieldInfo.Name;
    public string guiName, guiUnits, guiFormat;
    public bool guiActive, guiActiveEditor, isPersistant;
    public UI_Control uiControlEditor, uiControlFlight;
    // Called after the part action window changes the value.
    public Action<BaseField, object> OnValueModified;
    internal BaseField(FieldInfo info, object host, KSPField a)
    {
        FieldInfo = info; this.host = host;
        guiName = string.IsNullOrEmpty(a.guiName) ? info.Name : a.guiName; guiUnits = a.guiUnits; guiFormat = a.guiFormat;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; isPersistant = a.isPersistant;
        foreach (UI_Control c in info.GetCustomAttributes<UI_Control>(true))
        {
            if ((c.scene & UI_Scene.Editor) != 0) uiControlEditor = Copy(c);
            if ((c.scene & UI_Scene.Flight) != 0) uiControlFlight = Copy(c);
        }
    }
    static UI_Control Copy(UI_Control c) => (UI_Control)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
    public object GetValue(object target) => FieldInfo.GetValue(target);
    public T GetValue<T>(object target) => (T)FieldInfo.GetValue(target);
    public void SetValue(object value, object target) => FieldInfo.SetValue(target, ConfigNode.Convert(value, FieldInfo.FieldType));
    internal string Text(object target) => ConfigNode.Format(GetValue(target));
}

public class BaseEvent
{
    readonly Action invoke;
    public readonly string name;
    public string guiName;
    public bool guiActive, guiActiveEditor, active, externalToEVAOnly, guiActiveUnfocused;
    internal BaseEvent(string name, Action invoke, KSPEvent a)
    {
        this.name = name; this.invoke = invoke;
        guiName = string.IsNullOrEmpty(a.guiName) ? name : a.guiName;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; active = a.active; externalToEVAOnly = a.externalToEVAOnly; guiActiveUnfocused = a.guiActiveUnfocused;
    }
    public void Invoke() => invoke();
}

public class BaseAction
{
    readonly Action<KSPActionParam> invoke;
    public readonly string name;
    public string guiName;
    public bool active = true;
    public KSPActionGroup actionGroup, defaultActionGroup;
    internal BaseAction(string name, Action<KSPActionParam> invoke, KSPAction a)
    {
        this.name = name; this.invoke = invoke; guiName = a.guiName ?? name; actionGroup = defaultActionGroup = a.actionGroup;
    }
    public void Invoke(KSPActionParam p) => invoke(p);
}

// A module's fields, events or actions, by name.
public class BaseList<T> : IEnumerable<T>
{
    internal readonly List<T> items = new List<T>();
    readonly Func<T, string> nameOf;
    internal BaseList(Func<T, string> nameOf) { this.nameOf = nameOf; }
    public T this[string name] => items.FirstOrDefault(x => nameOf(x) == name);
    public T this[int index] => items[index];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public class BaseFieldList : BaseList<BaseField>
{
    internal BaseFieldList() : base(f => f.name) { }
    public bool TryGetValue<T>(string name, out T value)
    {
        BaseField f = this[name]; value = default;
        if (f == null || !(f.GetValue(f.host) is T v)) return false;
        value = v; return true;
    }
}
public class BaseEventList : BaseList<BaseEvent> { internal BaseEventList() : base(e => e.name) { } }
public class BaseActionList : BaseList<BaseAction> { internal BaseActionList() : base(a => a.name) { } }

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public string moduleName;
    public bool isEnabled = true;
    public BaseFieldList Fields { get; private set; }
    public BaseEventList Events { get; private set; }
    public BaseActionList Actions { get; private set; }
    public Vessel vessel => part != null ? part.vessel : null;
    internal bool moduleStarted;

    protected PartModule() { moduleName = GetType().Name; BuildLists(); }

    void BuildLists()
    {
        Fields = new BaseFieldList(); Events = new BaseEventList(); Actions = new BaseActionList();
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var types = new List<Type>(); for (Type t = GetType(); t != typeof(PartModule); t = t.BaseType) types.Insert(0, t);
        foreach (Type t in types)
        {
            foreach (FieldInfo f in t.GetFields(all | BindingFlags.DeclaredOnly))
            {
                var a = f.GetCustomAttribute<KSPField>(true);
                if (a != null) Fields.items.Add(new BaseField(f, this, a));
            }
            foreach (MethodInfo m in t.GetMethods(all | BindingFlags.DeclaredOnly))
            {
                var e = m.GetCustomAttribute<KSPEvent>(true);
                if (e != null && m.GetParameters().Length == 0) { MethodInfo mm = m; Events.items.RemoveAll(x => x.name == m.Name); Events.items.Add(new BaseEvent(m.Name, () => mm.Invoke(this, null), e)); }
                var a = m.GetCustomAttribute<KSPAction>(true);
                if (a != null) { MethodInfo mm = m; Actions.items.RemoveAll(x => x.name == m.Name); Actions.items.Add(new BaseAction(m.Name, p => mm.Invoke(this, new object[] { p }), a)); }
            }
        }
    }
    protected void Awake() { OnAwake(); }
    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnDestroy() { }
    public virtual string GetInfo() => "";

    // Persistent fields, then the module's own OnLoad; the game's MODULE node format.
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in Fields)
        {
            string v = node.GetValue(f.name);
            if (v != null) try { f.SetValue(v, this); } catch (Exception e) { Debug.LogWarning("[PartModule] " + moduleName + "." + f.name + ": " + e.Message); }
        }
        ConfigNode events = node.GetNode("EVENTS");
        if (events != null) foreach (BaseEvent e in Events) { ConfigNode n = events.GetNode(e.name); if (n != null && n.GetValue("active") != null) e.active = n.GetValue("active") == "True"; }
        ConfigNode actions = node.GetNode("ACTIONS");
        if (actions != null) foreach (BaseAction a in Actions) { ConfigNode n = actions.GetNode(a.name); if (n != null && n.GetValue("actionGroup") != null) a.actionGroup = ParseGroups(n.GetValue("actionGroup")); }
        OnLoad(node);
    }
    static KSPActionGroup ParseGroups(string text)
    {
        KSPActionGroup g = KSPActionGroup.None;
        foreach (string s in text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) if (Enum.TryParse(s, out KSPActionGroup one)) g |= one;
        return g;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        node.AddValue("isEnabled", isEnabled);
        foreach (BaseField f in Fields) if (f.isPersistant) node.AddValue(f.name, f.Text(this));
        // No EVENTS node is written, so an event's active flag changed at runtime is not saved
        // even though Load reads one, while the game saves the event states in an EVENTS node.
        ConfigNode actions = null;
        foreach (BaseAction a in Actions)
            if (a.actionGroup != KSPActionGroup.None) (actions ?? (actions = node.AddNode("ACTIONS"))).AddNode(a.name).AddValue("actionGroup", a.actionGroup.ToString());
        OnSave(node);
    }
}
