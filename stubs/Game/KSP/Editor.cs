// Stand-in for the game's editor (EditorLogic, EditorDriver, the part list) and craft files
// (ShipConstruct, ShipConstruction), and FlightDriver's launch of a craft into flight at a launch site.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using KSP.UI.Screens;

public enum EditorFacility { None = 0, VAB = 1, SPH = 2 }
public enum ConstructionMode { Place = 0, Move = 1, Rotate = 2, Root = 3 }

namespace KSP.UI.Screens
{
    public class CraftBrowserDialog { public enum LoadType { Normal, Merge } }

    public class EditorPartListFilter<T>
    {
        public readonly string FilterName, FilterTitle;
        public readonly Func<T, bool> FilterCriteria;
        public EditorPartListFilter(string name, Func<T, bool> criteria, string title = "") { FilterName = name; FilterCriteria = criteria; FilterTitle = title; }
    }

    public class EditorPartListFilterList<T> : IEnumerable<EditorPartListFilter<T>>
    {
        public IEnumerator<EditorPartListFilter<T>> GetEnumerator() => filters.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        internal readonly List<EditorPartListFilter<T>> filters = new List<EditorPartListFilter<T>>();
        public void AddFilter(EditorPartListFilter<T> f) { filters.RemoveAll(x => x.FilterName == f.FilterName); filters.Add(f); }
        public void RemoveFilter(EditorPartListFilter<T> f) => filters.Remove(f);
        public bool Accepts(T item) => filters.All(f => f.FilterCriteria(item));
    }

    // The editor's part palette: the loaded parts that pass the exclude filters.
    public class EditorPartList : MonoBehaviour
    {
        public static EditorPartList Instance { get; internal set; }
        public EditorPartListFilterList<AvailablePart> ExcludeFilters = new EditorPartListFilterList<AvailablePart>();
        public EditorPartListFilterList<AvailablePart> GreyoutFilters = new EditorPartListFilterList<AvailablePart>();
        public List<AvailablePart> Shown { get; private set; } = new List<AvailablePart>();
        void Awake() { Instance = this; Refresh(); }
        public void Refresh() => Shown = PartLoader.LoadedPartsList.Where(ExcludeFilters.Accepts).ToList();
    }
}

public class EditorToolsUI : MonoBehaviour
{
    public void SetMode(ConstructionMode mode, bool updateUI) { EditorLogic.fetch.EditorConstructionMode = mode; }
}

public class TextField { public string text = ""; }

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; internal set; }
    public static Part SelectedPart;
    public ShipConstruct ship = new ShipConstruct();
    public Camera editorCamera;
    public TextField shipNameField = new TextField();
    public EditorToolsUI toolsUI;
    public ConstructionMode EditorConstructionMode;
    public UnityEngine.UI.Button coordSpaceBtn;
    public bool symmetryOn, snapOn;
    int undoLevel, undoIndexAtLastSave;
    string vesselNameAtLastSave = "", savedCraftPath = "", lastSanitizedSaveName = "";
    readonly List<ConfigNode> undo = new List<ConfigNode>();

    void Awake() { fetch = this; shipNameField.text = ship.shipName; toolsUI = gameObject.AddComponent<EditorToolsUI>(); coordSpaceBtn = gameObject.AddComponent<UnityEngine.UI.Button>(); }
    void OnDestroy() { if (fetch == this) fetch = null; }

    /// <summary>
    /// In this stub the three lock flags are ignored, and EDITOR_LOCK with EDITOR_UI is always set
    /// under lockID. In the game the flags decide whether the exit, save and launch controls are
    /// also held back.
    /// </summary>
    public void Lock(bool lockExit, bool lockSave, bool lockLaunch, string lockID) =>
        InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK | ControlTypes.EDITOR_UI, lockID);
    public void Unlock(string lockID) => InputLockManager.RemoveControlLock(lockID);
    public void SetBackup() { undo.Add(ship.SaveShip()); undoLevel = undo.Count; }
    public void symButton(PointerEventData data) { symmetryOn = !symmetryOn; }
    public void snapButton(PointerEventData data) { snapOn = !snapOn; }
    /// <summary>
    /// This is empty in this stub, whereas in the game it switches the editor to the crew panel.
    /// </summary>
    public void SelectPanelCrew() { }
    // Places a new part from the palette, attached to the root when there is one.
    public void OnPartListIconTap(AvailablePart info)
    {
        Part part = PartLoader.Instantiate(info);
        Part root = ship.parts.FirstOrDefault();
        if (root != null) { part.parent = root; root.children.Add(part); part.transform.SetParent(root.transform, false); }
        ship.Add(part);
        SetBackup();
    }
    void SetLastSanitizedSaveName() { lastSanitizedSaveName = KSPUtil.SanitizeString(ship.shipName, '_', true); }
    void OnNewShipConfirm() { ship.Clear(); shipNameField.text = ship.shipName = "Untitled Space Craft"; savedCraftPath = ""; SetBackup(); }

    // Loads a craft file into the editor, replacing the current ship.
    public static ShipConstruct LoadShipFromFile(string path)
    {
        ConfigNode node = ConfigNode.Load(path);
        if (node == null || fetch == null) return null;
        ShipConstruct loaded = ShipConstruction.LoadShip(node);
        if (loaded == null) return null;
        fetch.ship.Clear();
        fetch.ship = loaded;
        fetch.shipNameField.text = loaded.shipName;
        fetch.savedCraftPath = Path.GetFullPath(path);
        return loaded;
    }

    // The craft browser's choice: load the file.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipToLoadSelected(string fullPath, CraftBrowserDialog.LoadType loadType)
    {
        // In this stub a Merge choice does nothing, while the game adds the chosen craft to the
        // current ship instead of replacing it.
        if (loadType == CraftBrowserDialog.LoadType.Normal) LoadShipFromFile(fullPath);
    }

    // The editor's save button: saves the ship under its name in the current ships folder.
    public string SaveShip()
    {
        ship.shipName = shipNameField.text;
        return ShipConstruction.SaveShipToPath(ship.shipName, ShipConstruction.GetCurrentGameShipsPathFor(EditorDriver.editorFacility));
    }
}

public class EditorDriver : MonoBehaviour
{
    public enum StartupBehaviours { START_CLEAN, LOAD_FROM_FILE, LOAD_FROM_CACHE }
    public static EditorDriver fetch { get; internal set; }
    public static EditorFacility editorFacility = EditorFacility.SPH;
    public static StartupBehaviours StartupBehaviour;
    public static string filePathToLoad = "";
    public Transform editorSceneryRoot;
    public SPHCamera sphCamera;
    public VABCamera vabCamera;
    // The facility's scenery: the hangar building around the ship.
    void Awake()
    {
        fetch = this; editorSceneryRoot = new GameObject("SPH scenery").transform;
        var hangar = new GameObject("Hangar"); hangar.transform.SetParent(editorSceneryRoot, false);
        hangar.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube); hangar.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
    }
    public static void StartEditor(EditorFacility facility) { editorFacility = facility; StartupBehaviour = StartupBehaviours.START_CLEAN; filePathToLoad = ""; HighLogic.LoadScene(GameScenes.EDITOR); }
    public static void StartAndLoadVessel(string path, EditorFacility facility) { editorFacility = facility; StartupBehaviour = StartupBehaviours.LOAD_FROM_FILE; filePathToLoad = path; HighLogic.LoadScene(GameScenes.EDITOR); }
}

public class ShipConstruct
{
    public string shipName = "Untitled Space Craft";
    public string shipDescription = "";
    public EditorFacility shipFacility = EditorFacility.SPH;
    public List<Part> parts = new List<Part>();
    public int Count => parts.Count;
    public ShipConstruct() { }
    public ShipConstruct(string name, string description, EditorFacility facility) { shipName = name; shipDescription = description; shipFacility = facility; }
    public ShipConstruct(string name, EditorFacility facility, List<Part> parts) { shipName = name; shipFacility = facility; this.parts = parts; }
    internal void Add(Part p) { parts.Add(p); p.gameObject.SetActive(true); }
    internal void Clear() { foreach (Part p in parts) if (p != null) UnityEngine.Object.Destroy(p.gameObject); parts.Clear(); }

    // The craft file: ship values, then one PART node per part with its modules.
    public ConfigNode SaveShip()
    {
        var node = new ConfigNode("ShipConstruct");
        node.AddValue("ship", shipName); node.AddValue("version", VersioningBase.GetVersionString());
        node.AddValue("description", shipDescription); node.AddValue("type", shipFacility.ToString());
        foreach (Part p in parts)
        {
            ConfigNode pn = node.AddNode("PART");
            pn.AddValue("part", p.partInfo.name + "_" + p.craftID);
            pn.AddValue("persistentId", p.persistentId);
            pn.AddValue("pos", KSPUtil.WriteVector(p.transform.position));
            pn.AddValue("rot", KSPUtil.WriteQuaternion(p.transform.rotation));
            pn.AddValue("attRot", KSPUtil.WriteQuaternion(p.attRotation));
            pn.AddValue("attRot0", KSPUtil.WriteQuaternion(p.attRotation0));
            pn.AddValue("parent", p.parent == null ? -1 : parts.IndexOf(p.parent));
            foreach (Part c in p.children) pn.AddValue("link", c.partInfo.name + "_" + c.craftID);
            foreach (PartModule m in p.Modules) m.Save(pn.AddNode("MODULE"));
            foreach (PartResource r in p.Resources) { ConfigNode rn = pn.AddNode("RESOURCE"); rn.AddValue("name", r.resourceName); rn.AddValue("amount", r.amount); rn.AddValue("maxAmount", r.maxAmount); }
        }
        return node;
    }
}

public static class ShipConstruction
{
    internal static string PartNameOf(ConfigNode partNode)
    {
        string key = partNode.GetValue("part") ?? partNode.GetValue("name") ?? "";
        int cut = key.LastIndexOf('_');
        return cut > 0 ? key.Substring(0, cut) : key;
    }
    public static bool AllPartsFound(ConfigNode craft, ref string missing)
    {
        var names = craft.GetNodes("PART").Select(PartNameOf).Where(n => PartLoader.getPartInfoByName(n) == null).Distinct().ToList();
        missing = string.Join(", ", names);
        return names.Count == 0;
    }
    public static string GetCurrentGameShipsPathFor(EditorFacility facility) =>
        Path.Combine(KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder, "Ships", facility == EditorFacility.VAB ? "VAB" : "SPH");
    public static string GetPlayerCraftThumbnailName(string directory, string craftName) =>
        HighLogic.SaveFolder + "_" + new DirectoryInfo(directory).Name + "_" + craftName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetSavePath(string shipName) =>
        Path.Combine(GetCurrentGameShipsPathFor(EditorDriver.editorFacility), KSPUtil.SanitizeString(shipName, '_', true) + ".craft");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string SaveShipToPath(string shipName, string directory)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, KSPUtil.SanitizeString(shipName, '_', true) + ".craft");
        EditorLogic.fetch.ship.SaveShip().Save(path);
        return path;
    }

    // Builds the craft's parts in their saved poses, parents and module values.
    internal static ShipConstruct LoadShip(ConfigNode craft)
    {
        string missing = "";
        if (!AllPartsFound(craft, ref missing)) { Debug.LogError("[ShipConstruction] missing parts: " + missing); return null; }
        var ship = new ShipConstruct(craft.GetValue("ship") ?? "Untitled Space Craft", craft.GetValue("description") ?? "",
            craft.GetValue("type") == "VAB" ? EditorFacility.VAB : EditorFacility.SPH);
        ConfigNode[] nodes = craft.GetNodes("PART");
        foreach (ConfigNode pn in nodes)
        {
            Part p = PartLoader.Instantiate(PartLoader.getPartInfoByName(PartNameOf(pn)));
            string key = pn.GetValue("part") ?? ""; int cut = key.LastIndexOf('_');
            if (cut > 0 && uint.TryParse(key.Substring(cut + 1), out uint craftId)) p.craftID = craftId;
            if (pn.GetValue("pos") != null) p.transform.position = (Vector3)ConfigNode.Convert(pn.GetValue("pos"), typeof(Vector3));
            if (pn.GetValue("rot") != null) p.transform.rotation = (Quaternion)ConfigNode.Convert(pn.GetValue("rot"), typeof(Quaternion));
            if (pn.GetValue("attRot") != null) p.attRotation = (Quaternion)ConfigNode.Convert(pn.GetValue("attRot"), typeof(Quaternion));
            if (pn.GetValue("attRot0") != null) p.attRotation0 = (Quaternion)ConfigNode.Convert(pn.GetValue("attRot0"), typeof(Quaternion));
            foreach (ConfigNode mn in pn.GetNodes("MODULE")) { PartModule m = p.Modules[mn.GetValue("name")]; if (m != null) m.Load(mn); }
            foreach (ConfigNode rn in pn.GetNodes("RESOURCE")) { PartResource r = p.Resources[rn.GetValue("name")]; if (r != null) { r.amount = PartLoader.Float(rn, "amount", (float)r.amount); r.maxAmount = PartLoader.Float(rn, "maxAmount", (float)r.maxAmount); } }
            ship.parts.Add(p);
        }
        for (int i = 0; i < nodes.Length; i++)
        {
            if (!int.TryParse(nodes[i].GetValue("parent"), out int parent) || parent < 0 || parent >= ship.parts.Count || parent == i) continue;
            Part p = ship.parts[i], host = ship.parts[parent];
            p.parent = host; host.children.Add(p);
            p.transform.SetParent(host.transform, true);
        }
        foreach (Part p in ship.parts) p.gameObject.SetActive(true);
        return ship;
    }
}

// The launch sites besides the runway (the origin): a mod adds one by name with the transform its
// craft spawn at.
public static class LaunchSites
{
    static readonly Dictionary<string, Transform> spawnPoints = new Dictionary<string, Transform>();
    public static void Add(string name, Transform spawnPoint) => spawnPoints[name] = spawnPoint;
    internal static Transform SpawnPoint(string name) => name != null && spawnPoints.TryGetValue(name, out Transform t) ? t : null;
}

public static class FlightDriver
{
    public static bool Pause;
    public static string newShipToLoadPath, newShipFlagURL, LaunchSiteName;
    public static VesselCrewManifest newShipManifest;
    // The craft becomes the active vessel at the launch site, landed, when the flight scene loads.
    public static void StartWithNewLaunch(string fullFilePath, string flagURL, string launchSiteName, VesselCrewManifest manifest)
    {
        newShipToLoadPath = fullFilePath; newShipFlagURL = flagURL; LaunchSiteName = launchSiteName; newShipManifest = manifest;
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }
}
