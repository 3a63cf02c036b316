// Stand-in for the game's global services: HighLogic and the scenes, KSPAddon, GameEvents,
// input locks, screen messages, settings and key bindings, the crew roster and persistence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, MainMenu = 2, SpaceCentre = 5, EditorAny = 6, Flight = 7 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public class Game
{
    public KerbalRoster CrewRoster = new KerbalRoster();
    public FlightState flightState = new FlightState();
}

public class FlightState
{
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
    // The game's record of these vessels is brought up to date.
    internal void Store(IEnumerable<Vessel> vessels)
    {
        foreach (Vessel v in vessels) { if (v == null) continue; protoVessels.RemoveAll(p => p.vesselID == v.id); protoVessels.Add(v.BackupVessel()); }
    }
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static Game CurrentGame = new Game();
    public static string SaveFolder = "default";
    public static GUISkin Skin = ScriptableObject.CreateInstance<GUISkin>();
    // The switch happens at the start of the next frame, as in the game.
    public static void LoadScene(GameScenes scene) => Scenes.Request(scene);
}

public delegate void Callback();

public class EventVoid
{
    readonly List<Callback> list = new List<Callback>();
    public void Add(Callback c) => list.Add(c);
    public void Remove(Callback c) => list.Remove(c);
    public void Fire() { foreach (Callback c in list.ToList()) c(); }
    internal void Clear() => list.Clear();
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> list = new List<OnEvent>();
    public void Add(OnEvent c) => list.Add(c);
    public void Remove(OnEvent c) => list.Remove(c);
    public void Fire(T data) { foreach (OnEvent c in list.ToList()) c(data); }
    internal void Clear() => list.Clear();
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 a, T2 b);
    readonly List<OnEvent> list = new List<OnEvent>();
    public void Add(OnEvent c) => list.Add(c);
    public void Remove(OnEvent c) => list.Remove(c);
    public void Fire(T1 a, T2 b) { foreach (OnEvent c in list.ToList()) c(a, b); }
    internal void Clear() => list.Clear();
}

public class EventData<T1, T2, T3>
{
    public delegate void OnEvent(T1 a, T2 b, T3 c);
    readonly List<OnEvent> list = new List<OnEvent>();
    public void Add(OnEvent c) => list.Add(c);
    public void Remove(OnEvent c) => list.Remove(c);
    public void Fire(T1 a, T2 b, T3 c) { foreach (OnEvent e in list.ToList()) e(a, b, c); }
    internal void Clear() => list.Clear();
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>();
    public static EventData<Vector3d, Vector3d> onFloatingOriginShift = new EventData<Vector3d, Vector3d>();
    public static EventData<ProtoCrewMember, Part, Transform> onAttemptEva = new EventData<ProtoCrewMember, Part, Transform>();
    public static EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>();
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    PITCH = 1UL << 0, ROLL = 1UL << 1, YAW = 1UL << 2, THROTTLE = 1UL << 3, STAGING = 1UL << 4, SAS = 1UL << 5, RCS = 1UL << 6,
    TRANSLATION = 1UL << 7, WHEEL_STEER = 1UL << 8, WHEEL_THROTTLE = 1UL << 9, CAMERACONTROLS = 1UL << 10, MAP = 1UL << 11,
    GROUPS_ALL = 1UL << 12, CUSTOM_ACTION_GROUPS = 1UL << 13, TIMEWARP = 1UL << 14, QUICKSAVE = 1UL << 15, PAUSE = 1UL << 16,
    EVA_INPUT = 1UL << 17, KEYBOARDINPUT = 1UL << 18, TWEAKABLES = 1UL << 19, HUD_ACTIONS = 1UL << 20, APPLAUNCHER_BUTTONS = 1UL << 21,
    KSC_FACILITIES = 1UL << 22, MAIN_MENU = 1UL << 23, EDITOR_PAD_PICK_PLACE = 1UL << 24, EDITOR_PAD_PICK_COPY = 1UL << 25,
    EDITOR_GIZMO_TOOLS = 1UL << 26, EDITOR_UI = 1UL << 27, EDITOR_UNDO_REDO = 1UL << 28, EDITOR_SAVE = 1UL << 29, EDITOR_LAUNCH = 1UL << 30,
    ROTATION = PITCH | ROLL | YAW,
    ACTIONS_APP = GROUPS_ALL | CUSTOM_ACTION_GROUPS,
    ACTIONS_ALL = STAGING | SAS | RCS | ACTIONS_APP,
    FLIGHTINPUT = ROTATION | TRANSLATION | THROTTLE | WHEEL_STEER | WHEEL_THROTTLE,
    EDITOR_SOFT_LOCK = EDITOR_PAD_PICK_PLACE | EDITOR_PAD_PICK_COPY | EDITOR_GIZMO_TOOLS | EDITOR_UNDO_REDO,
    EDITOR_LOCK = EDITOR_SOFT_LOCK | EDITOR_UI | EDITOR_SAVE | EDITOR_LAUNCH,
    ALL_EXCEPT_KSC = ~(KSC_FACILITIES | MAIN_MENU) & ((1UL << 31) - 1)
}

public static class InputLockManager
{
    internal static readonly Dictionary<string, ControlTypes> locks = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes controls, string id) { locks[id] = controls; return controls; }
    public static void RemoveControlLock(string id) => locks.Remove(id);
    public static ControlTypes GetControlLock(string id) => locks.TryGetValue(id, out ControlTypes c) ? c : ControlTypes.None;
    public static bool IsLocked(ControlTypes controls) => locks.Values.Any(l => (l & controls) != 0);
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message; public float duration; public ScreenMessageStyle style;
}

public static class ScreenMessages
{
    public static readonly List<ScreenMessage> Posted = new List<ScreenMessage>();
    /// <summary>
    /// The game shows the text on screen for the given duration and style. This stub only records
    /// the message in Posted and writes it to the log.
    /// </summary>
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        var m = new ScreenMessage { message = message, duration = duration, style = style };
        Posted.Add(m); Debug.Log("[ScreenMessage] " + message);
        return m;
    }
}

public class KeyBinding
{
    public KeyCode primary;
    public KeyBinding(KeyCode primary) { this.primary = primary; }
    public bool GetKey(bool ignoreInputLock = false) => primary != KeyCode.None && Input.GetKey(primary) && (ignoreInputLock || !InputLockManager.IsLocked(ControlTypes.CUSTOM_ACTION_GROUPS));
    public bool GetKeyDown(bool ignoreInputLock = false) => primary != KeyCode.None && Input.GetKeyDown(primary) && (ignoreInputLock || !InputLockManager.IsLocked(ControlTypes.CUSTOM_ACTION_GROUPS));
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
    public static KeyBinding CustomActionGroup1 = new KeyBinding(KeyCode.Alpha1), CustomActionGroup2 = new KeyBinding(KeyCode.Alpha2),
        CustomActionGroup3 = new KeyBinding(KeyCode.Alpha3), CustomActionGroup4 = new KeyBinding(KeyCode.Alpha4), CustomActionGroup5 = new KeyBinding(KeyCode.Alpha5),
        CustomActionGroup6 = new KeyBinding(KeyCode.Alpha6), CustomActionGroup7 = new KeyBinding(KeyCode.Alpha7), CustomActionGroup8 = new KeyBinding(KeyCode.Alpha8),
        CustomActionGroup9 = new KeyBinding(KeyCode.Alpha9), CustomActionGroup10 = new KeyBinding(KeyCode.Alpha0);
    public static KeyBinding BRAKES = new KeyBinding(KeyCode.B);
    public static KeyBinding FOCUS_NEXT_VESSEL = new KeyBinding(KeyCode.RightBracket);
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
    static string F(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    public static string WriteVector(Vector3 v) => F(v.x) + "," + F(v.y) + "," + F(v.z);
    public static string WriteQuaternion(Quaternion q) => F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w);
    public static string SanitizeString(string value, char replacement, bool replaceEmpty)
    {
        char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
        string s = new string((value ?? "").Select(c => invalid.Contains(c) ? replacement : c).ToArray());
        return replaceEmpty && s.Trim().Length == 0 ? replacement.ToString() : s;
    }
}

public static class MapView { public static bool MapIsEnabled; }

public class PauseMenu : MonoBehaviour
{
    public static PauseMenu fetch;
    public static bool isOpen;
}

public static class VersioningBase { public static string GetVersionString() => Application.version; }

public enum SaveMode { OVERWRITE, APPEND, ABORT }

public static class GamePersistence
{
    // Writes the roster and the vessels of the current game (its flight state, with the loaded
    // vessels brought up to date) to saves/<folder>/<name>.sfs.
    public static string SaveGame(string saveFileName, string saveFolder, SaveMode mode)
    {
        // In this stub the mode argument is ignored, and only crew names, crew states and the
        // flight state's vessels are written. A game save also holds much more.
        string dir = Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder);
        Directory.CreateDirectory(dir);
        var game = new ConfigNode("GAME");
        ConfigNode roster = game.AddNode("ROSTER");
        foreach (ProtoCrewMember c in HighLogic.CurrentGame.CrewRoster.Crew) { ConfigNode k = roster.AddNode("KERBAL"); k.AddValue("name", c.name); k.AddValue("state", c.rosterStatus); }
        ConfigNode flight = game.AddNode("FLIGHTSTATE");
        HighLogic.CurrentGame.flightState.Store(FlightGlobals.Vessels);
        foreach (ProtoVessel v in HighLogic.CurrentGame.flightState.protoVessels) v.Save(flight.AddNode("VESSEL"));
        var root = new ConfigNode(); root.AddNode(game);
        string path = Path.Combine(dir, saveFileName + ".sfs");
        root.Save(path);
        return path;
    }
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public string name;
    public RosterStatus rosterStatus;
    public int seatIdx = -1;
    public InternalSeat seat;
    public Kerbal KerbalRef;
    public ProtoCrewMember(string name) { this.name = name; }
}

public class KerbalRoster
{
    public readonly List<ProtoCrewMember> Crew = new List<ProtoCrewMember>();
    public ProtoCrewMember this[string name] => Crew.FirstOrDefault(c => c.name == name);
    public ProtoCrewMember this[int index] => Crew[index];
    public int Count => Crew.Count;
    public ProtoCrewMember AddCrew(string name) { var c = new ProtoCrewMember(name); Crew.Add(c); return c; }
    // The available kerbals in roster order, one for each seat of the craft's crewed parts.
    public VesselCrewManifest DefaultCrewForVessel(ConfigNode craft, object crewFilter, bool autoFill, bool fillAllSeats)
    {
        // In this stub crewFilter and fillAllSeats are ignored, and autoFill alone decides whether
        // seats get kerbals, whereas the game's version takes both into account.
        var manifest = new VesselCrewManifest();
        var free = Crew.Where(c => c.rosterStatus == ProtoCrewMember.RosterStatus.Available).ToList();
        int partIndex = 0;
        foreach (ConfigNode p in craft.GetNodes("PART"))
        {
            AvailablePart info = PartLoader.getPartInfoByName(ShipConstruction.PartNameOf(p));
            var pm = new PartCrewManifest { PartID = partIndex++, PartInfo = info };
            int seats = info?.partPrefab.CrewCapacity ?? 0;
            for (int s = 0; s < seats; s++) pm.crew.Add(autoFill && free.Count > 0 ? Take(free) : null);
            manifest.parts.Add(pm);
        }
        return manifest;
    }
    static ProtoCrewMember Take(List<ProtoCrewMember> list) { ProtoCrewMember c = list[0]; list.RemoveAt(0); return c; }
}

public class PartCrewManifest
{
    public int PartID;
    public AvailablePart PartInfo;
    public readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public ProtoCrewMember[] GetPartCrew() => crew.ToArray();
    public void AddCrewToSeat(ProtoCrewMember c, int seat) { while (crew.Count <= seat) crew.Add(null); crew[seat] = c; }
    public void RemoveCrewFromSeat(int seat) { if (seat < crew.Count) crew[seat] = null; }
}

public class VesselCrewManifest
{
    public readonly List<PartCrewManifest> parts = new List<PartCrewManifest>();
    public List<PartCrewManifest> GetCrewableParts() => parts.Where(p => p.crew.Count > 0).ToList();
    public List<ProtoCrewMember> GetAllCrew(bool includeNulls) => parts.SelectMany(p => p.crew).Where(c => includeNulls || c != null).ToList();
    public int CrewCount => GetAllCrew(false).Count;
    public void RemoveCrewMember(string name) { foreach (PartCrewManifest p in parts) for (int i = 0; i < p.crew.Count; i++) if (p.crew[i]?.name == name) p.crew[i] = null; }
}
