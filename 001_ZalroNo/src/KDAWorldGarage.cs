/*
 * Finds placed garage buildings through reflection on Kerbal Konstructs types, highlights and
 * lists them at the Space Center, and, in flight, offers entry when a stopped car with a KDAEngine
 * part sits at a garage door. Entering writes the car to a per-save, per-garage craft file and
 * switches to the SPH editor. A coroutine then waits until the editor holds exactly the incoming
 * parts before removing the original vessel from the saved game and opening the KDAGarage
 * workbench. Launch writes the edited craft, places and registers a driveway launch site, seats
 * the crew and starts flight there. The selected garage and the editorSession, opening and
 * launching flags gate each of these transitions, and Update clears them when the save or scene
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZalroNo;
using UnityEngine;
using UnityEngine.EventSystems;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class KDAWorldGarage : MonoBehaviour
{
    /// <summary>
    /// Pairs a renderer with the property block it had before highlighting, so ClearOverviewHover
    /// can put back exactly those values.
    /// </summary>
    private class HoverSurface
    {
        public Renderer Renderer;
        public MaterialPropertyBlock Original;
    }

    /// <summary>
    /// One placed garage. Native is the Kerbal Konstructs instance object that later reflection
    /// calls read from. DoorFrame fills Entrance lazily, and EntranceResolved keeps that child
    /// search to a single pass even when no entrance child exists.
    /// </summary>
    public sealed class Location
    {
        public object Native;
        public string Id;
        public Transform Mesh;
        public CelestialBody Body;
        internal Transform Entrance;
        internal bool EntranceResolved;
        /// <summary>
        /// Derived from the UUID-based Id, so the same garage always maps to the same launch site
        /// name when EnsureLaunchSite looks it up or registers it.
        /// </summary>
        public string SiteName { get { return "KDA Garage " + Id; } }
    }

    public static KDAWorldGarage Instance { get; private set; }
    public static bool ActiveSession { get { return Instance != null && Instance.editorSession; } }

    /// <summary>
    /// Static is included so Get and Call can reach static members when they are handed a Type
    /// instead of an object.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private readonly List<Location> garages = new List<Location>();
    private Location selected, nearby;
    private bool editorSession, opening, launching, listOpen;
    /// <summary>
    /// Setting the message also forwards it to the open workbench during an editor session, so
    /// status appears in both places.
    /// </summary>
    private string message { get { return notification; } set { notification = value; if (editorSession && KDAGarage.Instance != null && KDAGarage.Instance.IsOpen) KDAGarage.Instance.ReportWorldStatus(value); } }
    /// <summary>
    /// An empty incomingId means no vessel was carried into the garage, and IncomingPartsLoaded
    /// then has nothing to wait for.
    /// </summary>
    private string notification = "", saveFolder = "", incomingId = "";
    private readonly List<string> incomingCrew = new List<string>();
    private readonly HashSet<uint> incomingParts = new HashSet<uint>();
    private readonly List<HoverSurface> hoverSurfaces = new List<HoverSurface>();
    /// <summary>
    /// Set by Enter when no session craft file exists; OpenEditor then resets the editor to a new
    /// ship and clears the flag.
    /// </summary>
    private bool startEmpty;
    /// <summary>
    /// Realtime moment of the next discovery scan; Update pushes it one second ahead on each scan.
    /// </summary>
    private float scanAt;
    private Transform hoverMesh;
    private KDAWorkshopRoom room;
    public IList<Location> Locations { get { return garages.AsReadOnly(); } }
    public Location Selected { get { return selected; } }
    public bool IsOpening { get { return opening; } }
    public bool InteriorVisible { get { return room != null; } }
    public Vector3 WorkshopBayFocus { get { return room == null ? new Vector3(0, 1.2f, 0) : room.BayFocus; } }
    /// <summary>
    /// Creates the room on first use and syncs it with the editor ship, so it needs
    /// EditorLogic.fetch to be loaded.
    /// </summary>
    private void PrepareWorkshop()
    {
        if (room == null) room = new KDAWorkshopRoom(true);
        room.Update(EditorLogic.fetch.ship);
    }
    /// <summary>
    /// Default entry key; Awake replaces it when the config supplies a parseable key name.
    /// </summary>
    KeyCode returnKey = KeyCode.F8;

    public string Status { get { return message; } }
    public string SessionCraftPath { get { return Path.Combine(SessionDirectory, "Current.craft"); } }
    /// <summary>
    /// Gives each save and each garage its own folder of the form
    /// saves/&lt;save&gt;/KDA-Garage/&lt;garage id&gt;. With no selection, it falls back to an
    /// "unselected" folder.
    /// </summary>
    private string SessionDirectory { get { return Path.Combine(new[] { KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder, "KDA-Garage", selected == null ? "unselected" : selected.Id }); } }

    /// <summary>
    /// Accepts either an object or a Type; given a Type, it reads static members. Fields are tried
    /// before properties. A null object or a missing member yields null, so chained Get calls on
    /// absent data return null instead of throwing.
    /// </summary>
    private static object Get(object obj, string name)
    {
        if (obj == null) return null;
        var t = obj as Type ?? obj.GetType();
        var f = t.GetField(name, Flags);
        if (f != null) return f.GetValue(obj is Type ? null : obj);
        var p = t.GetProperty(name, Flags);
        if (p != null) return p.GetValue(obj, null);
        return null;
    }
    /// <summary>
    /// Picks the first method, public or not, whose name and argument count match. Overloads that
    /// share the same count are not told apart by type. Throws MissingMethodException when nothing
    /// matches.
    /// </summary>
    private static object Call(object obj, string name, params object[] args)
    {
        var t = obj as Type ?? obj.GetType();
        foreach (var m in t.GetMethods(Flags))
            if (m.Name == name && m.GetParameters().Length == args.Length) return m.Invoke(obj is Type ? null : obj, args);
        throw new MissingMethodException(t.FullName, name);
    }
    /// <summary>
    /// Resolves a type by assembly-qualified name and returns null when that assembly is not
    /// loaded. Callers rely on the null to detect a missing dependency.
    /// </summary>
    private static Type KK(string name)
    {
        return Type.GetType("KerbalKonstructs.Core." + name + ", KerbalKonstructs");
    }

    /// <summary>
    /// The addon is created once and kept across scenes, so a second copy destroys itself. A
    /// missing or unparseable returnKey value leaves F8 in place.
    /// </summary>
    private void Awake()
    {
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        var settings = GameDatabase.Instance.GetConfigNode("KDAGarageBuilding/WorldGarage/KDA_WORLD_GARAGE");
        KeyCode key;
        if (settings != null && Enum.TryParse(settings.GetValue("returnKey"), true, out key)) returnKey = key;
    }

    private void OnDestroy()
    {
        ClearOverviewHover();
        if (room != null) room.Dispose();
        if (Instance == this) Instance = null;
    }
    /// <summary>
    /// Reads the static fetch through reflection and only then consults PauseMenu.isOpen, which is
    /// false whenever no pause menu instance exists.
    /// </summary>
    private static bool GaragePauseOpen()
    {
        var pause = Get(typeof(PauseMenu), "fetch") as PauseMenu;
        return pause != null && PauseMenu.isOpen;
    }
    /// <summary>
    /// Returns a garage only at the Space Center, and only when nothing else owns the mouse. That
    /// rules out an open or pending editor, the pause menu, a held IMGUI control, the launcher
    /// lock, the garage list and uGUI elements. A hit on the mesh itself or on any of its
    /// descendants counts.
    /// </summary>
    private Location OverviewGarageAtMouse()
    {
        if (HighLogic.LoadedScene != GameScenes.SPACECENTER || opening || GaragePauseOpen() || GUIUtility.hotControl != 0 || InputLockManager.GetControlLock("KDA.Garage.Launcher") != ControlTypes.None) return null;
        // Flips y into GUI coordinates so the point can be tested against the same rectangle OnGUI
        // draws.
        var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        // This rectangle must match the list box drawn in OnGUI; with two garages it is 85 + 2*38
        // = 161 pixels tall.
        if (listOpen && new Rect(Screen.width - 320, 141, 300, 85 + garages.Count * 38).Contains(mouse)) return null;
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return null;
        var camera = Camera.main;
        if (camera == null) return null;
        RaycastHit hit;
        if (!Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out hit, 20000f)) return null;
        foreach (var location in garages)
            if (location.Mesh != null && (hit.transform == location.Mesh || hit.transform.IsChildOf(location.Mesh)))
                return location;
        return null;
    }
    private void ClearOverviewHover()
    {
        foreach (var surface in hoverSurfaces)
            if (surface.Renderer != null) surface.Renderer.SetPropertyBlock(surface.Original);
        hoverSurfaces.Clear();
        hoverMesh = null;
    }
    /// <summary>
    /// Rebuilds the highlight only when the hovered mesh changes. Earlier overrides are restored
    /// first, so the saved originals never capture highlighted values.
    /// </summary>
    private void LateUpdate()
    {
        var location = OverviewGarageAtMouse();
        var mesh = location == null ? null : location.Mesh;
        if (mesh == hoverMesh) return;
        ClearOverviewHover();
        if (mesh == null) return;
        hoverMesh = mesh;
        foreach (var renderer in mesh.GetComponentsInChildren<Renderer>(false))
        {
            var material = renderer.sharedMaterial;
            if (material == null) continue;
            // The original block is captured apart from the edited one, so restoring it returns
            // the exact pre-highlight overrides.
            var original = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(original);
            hoverSurfaces.Add(new HoverSurface { Renderer = renderer, Original = original });
            var properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            // Moves the colour 65% of the way toward green; for example, white (1,1,1) becomes
            // (0.5125, 1, 0.675).
            if (material.HasProperty("_Color")) properties.SetColor("_Color", Color.Lerp(material.GetColor("_Color"), new Color(0.25f, 1f, .5f, 1f), 0.65f));
            if (material.HasProperty("_RimColor")) { properties.SetColor("_RimColor", new Color(.2f, 3f, .7f, 1f)); properties.SetFloat("_RimFalloff", 1.2f); }
            renderer.SetPropertyBlock(properties);
        }
    }

    /// <summary>
    /// Rebuilds the list from the Kerbal Konstructs static database. It keeps only instances whose
    /// model is named KDAGarage, that are not destroyed, and that have a mesh and a parseable UUID.
    /// Update calls this every second inside a try, so a reflection failure becomes a status
    /// message instead.
    /// </summary>
    public void RefreshLocations()
    {
        garages.Clear();
        var staticDb = KK("StaticDatabase");
        if (staticDb == null) return;
        var items = Get(staticDb, "allStaticInstances") as IEnumerable;
        if (items == null) return;
        foreach (var item in items)
        {
            var model = Get(item, "model");
            if ((string)Get(model, "name") != "KDAGarage" || (bool)Get(item, "isDestroyed")) continue;
            var mesh = Get(item, "mesh") as GameObject;
            Guid id;
            if (mesh == null || !Guid.TryParse((string)Get(item, "UUID"), out id)) continue;
            var location = new Location { Native = item, Id = id.ToString(), Mesh = mesh.transform, Body = Get(item, "CelestialBody") as CelestialBody };
            garages.Add(location);
            // Rebinds the selection to the fresh Location object so later calls use the current
            // mesh. A selection that is no longer found keeps its old object.
            if (selected != null && selected.Id == location.Id) selected = location;
        }
    }

    /// <summary>
    /// Searches inactive children too and takes the first one named KDAEntrance. Without one, the
    /// mesh root serves as the door frame.
    /// </summary>
    private Transform DoorFrame(Location location)
    {
        if (!location.EntranceResolved)
        {
            location.EntranceResolved = true;
            foreach (var transform in location.Mesh.GetComponentsInChildren<Transform>(true))
                if (transform.name == "KDAEntrance") { location.Entrance = transform; break; }
        }
        return location.Entrance == null ? location.Mesh : location.Entrance;
    }
    public Vector3 DoorPoint(Location location)
    {
        var frame = DoorFrame(location);
        // Without an entrance child, the door is 5.65 units along the mesh's local z axis,
        // transformed by the mesh's position, rotation and scale.
        return frame != location.Mesh ? frame.position : location.Mesh.TransformPoint(new Vector3(0, 0, 5.65f));
    }
    public Vector3 OutsidePoint(Location location)
    {
        // Frame forward is normalized, so the outside point is always 7 m in front of the door,
        // whatever the mesh scale.
        return DoorPoint(location) + DoorFrame(location).forward.normalized * 7f;
    }

    /// <summary>
    /// Requires a landed, unpacked vessel on the garage's body, slower than 0.75 m/s, at 1x time
    /// warp, with the pause menu closed and at least one KDAEngine part. The vessel's offset from
    /// the door is then split into the frame's right, forward and up components. These go to
    /// GarageEntranceCore.Contains with a size of 2.65 times the absolute x scale, for example 5.3
    /// at scale 2.
    /// </summary>
    public bool CanEnter(Vessel vessel, Location location)
    {
        if (vessel == null || location == null || location.Mesh == null || vessel.packed || vessel.mainBody != location.Body || !vessel.Landed || vessel.srfSpeed > 0.75 || TimeWarp.CurrentRate > 1f || GaragePauseOpen()) return false;
        bool engine = false;
        foreach (var part in vessel.parts) if (part.FindModuleImplementing<KDAEngine>() != null) { engine = true; break; }
        if (!engine) return false;
        var frame = DoorFrame(location);
        var local = vessel.transform.position - DoorPoint(location);
        return GarageEntranceCore.Contains(Vector3.Dot(local, frame.right.normalized), Vector3.Dot(local, frame.forward.normalized), Vector3.Dot(local, frame.up.normalized), 2.65 * Math.Abs(frame.lossyScale.x));
    }

    /// <summary>
    /// Order matters here. Missing game, save change and unsupported scene each reset the session
    /// before anything else runs. The editor session then returns early, and only outside it are
    /// flight proximity and Space Center clicks handled.
    /// </summary>
    private void Update()
    {
        if (HighLogic.CurrentGame == null) { if (room != null) { room.Dispose(); room = null; } editorSession = opening = launching = false; return; }
        // Switching saves drops the selection and any pending incoming vessel, so data from one
        // save is never applied to another.
        if (saveFolder != HighLogic.SaveFolder) { saveFolder = HighLogic.SaveFolder; selected = null; editorSession = opening = launching = false; incomingId = ""; incomingCrew.Clear(); if (room != null) { room.Dispose(); room = null; } }
        bool supportedScene = HighLogic.LoadedScene == GameScenes.SPACECENTER || HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor;
        if (!supportedScene) { if (room != null) { room.Dispose(); room = null; } editorSession = opening = launching = false; return; }
        if (Time.realtimeSinceStartup >= scanAt)
        {
            scanAt = Time.realtimeSinceStartup + 1f;
            try { RefreshLocations(); }
            catch (Exception ex) { message = "Garage discovery: " + ex.GetBaseException().Message; }
        }
        if (editorSession && HighLogic.LoadedSceneIsEditor)
        {
            if (KDAGarage.Instance != null && KDAGarage.Instance.IsOpen && EditorLogic.fetch != null) PrepareWorkshop();
            else if (!opening && room != null) { room.Dispose(); room = null; }
            return;
        }
        if (room != null) { room.Dispose(); room = null; }
        nearby = null;
        // Offers the nearest enterable garage by squared distance to its door. The key is ignored
        // while an IMGUI field has keyboard focus, and while a launch is settling.
        if (HighLogic.LoadedSceneIsFlight && !opening && !launching)
        {
            var vessel = FlightGlobals.ActiveVessel;
            float best = float.MaxValue;
            foreach (var location in garages)
            {
                if (!CanEnter(vessel, location)) continue;
                float d = (vessel.transform.position - DoorPoint(location)).sqrMagnitude;
                if (d < best) { nearby = location; best = d; }
            }
            if (nearby != null && Input.GetKeyDown(returnKey) && GUIUtility.keyboardControl == 0) Enter(nearby, vessel);
        }
        if (Input.GetMouseButtonUp(0))
        {
            var location = OverviewGarageAtMouse();
            if (location != null) { selected = location; listOpen = true; }
        }
    }

    /// <summary>
    /// A null vessel means entering from the Space Center without bringing a car; the existing
    /// session craft, if any, is loaded instead.
    /// </summary>
    public bool Enter(Location location, Vessel vessel)
    {
        if (opening || launching || location == null || location.Mesh == null) return false;
        if (vessel != null && !CanEnter(vessel, location)) { message = "Stop the KDA car near the garage entrance first."; return false; }
        selected = location;
        // Clearing these makes IncomingPartsLoaded report true at once when no vessel is brought
        // in.
        incomingId = ""; incomingCrew.Clear(); incomingParts.Clear();
        try
        {
            Directory.CreateDirectory(SessionDirectory);
            if (vessel != null)
            {
                // Keep a complete recovery copy before this vessel is destroyed by EditorDriver.
                var recovery = Path.Combine(SessionDirectory, "Recovery");
                Directory.CreateDirectory(recovery);
                // The same stamp names both the .cfg and the .craft file, so each recovery pair
                // can be matched.
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                var backup = new ConfigNode("KDA_GARAGE_VESSEL");
                vessel.BackupVessel().Save(backup.AddNode("VESSEL"));
                backup.Save(Path.Combine(recovery, stamp + ".cfg"));

                var ship = new ShipConstruct(vessel.vesselName, EditorFacility.SPH, new List<Part>(vessel.parts));
                // Positions are re-expressed relative to the root part in a frame rotated by the
                // inverse root rotation and then tilted 90 degrees about x. The root part
                // therefore lands at (0,5,0). Node i is paired with vessel.parts[i], and the count
                // check guards only the length.
                var craft = ship.SaveShip(); var delta = Quaternion.Euler(90f, 0f, 0f) * Quaternion.Inverse(vessel.rootPart.transform.rotation);
                var parts = craft.GetNodes("PART"); if (parts.Length != vessel.parts.Count) throw new InvalidDataException("The current car could not be serialized completely.");
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i].SetValue("pos", KSPUtil.WriteVector(new Vector3(0, 5f, 0) + delta * (vessel.parts[i].transform.position - vessel.rootPart.transform.position)), true);
                    parts[i].SetValue("rot", KSPUtil.WriteQuaternion(delta * vessel.parts[i].transform.rotation), true);
                }
                craft.SetValue("type", "SPH", true);
                // The session file is written atomically first; the recovery .craft copy follows.
                WriteCraft(craft, SessionCraftPath);
                craft.Save(Path.Combine(recovery, stamp + ".craft"));
                incomingId = vessel.id.ToString();
                // These craft IDs are what IncomingPartsLoaded compares against the editor ship.
                foreach (var part in vessel.parts) incomingParts.Add(part.craftID);
                foreach (var kerbal in vessel.GetVesselCrew()) incomingCrew.Add(kerbal.name);
            }
            // Evaluated after any write, so bringing in a vessel always loads that craft rather
            // than starting empty.
            startEmpty = !File.Exists(SessionCraftPath);
            editorSession = opening = true; listOpen = false;
            message = "Entering garage...";
            // The coroutine is started before the scene switch; the object survives scene loads,
            // so the coroutine keeps polling.
            StartCoroutine(OpenEditor());
            if (!startEmpty) EditorDriver.StartAndLoadVessel(SessionCraftPath, EditorFacility.SPH); else EditorDriver.StartEditor(EditorFacility.SPH);
            return true;
        }
        catch (Exception ex)
        {
            // No protoVessel has been removed yet at this point, so a failure leaves the original
            // car in the saved game.
            editorSession = opening = false;
            message = "Could not enter garage: " + ex.GetBaseException().Message;
            Debug.LogError("[KDA World Garage] " + ex);
            return false;
        }
    }

    /// <summary>
    /// Polls every frame for up to 90 s of real time until the editor, its ship, the workbench and
    /// the exact incoming parts are present. It then waits one more frame and the end of that frame
    /// before changing the editor. An empty start calls the private OnNewShipConfirm through
    /// reflection.
    /// </summary>
    private IEnumerator OpenEditor()
    {
        float end = Time.realtimeSinceStartup + 90f;
        while (Time.realtimeSinceStartup < end && (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null || EditorLogic.fetch.ship == null || KDAGarage.Instance == null || !IncomingPartsLoaded())) yield return null;
        // Rechecked after the wait because the loop may have ended on timeout; in that case the
        // saved vessel is not touched.
        if (!HighLogic.LoadedSceneIsEditor || KDAGarage.Instance == null || !IncomingPartsLoaded())
        {
            editorSession = opening = false;
            message = "Editor did not load the complete car; the original car has been kept.";
            yield break;
        }
        yield return null;
        yield return new WaitForEndOfFrame();
        if (startEmpty) { typeof(EditorLogic).GetMethod("OnNewShipConfirm", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(EditorLogic.fetch, null); startEmpty = false; }
        PrepareWorkshop();
        if (KDAGarage.Instance.Open())
        {
            if (incomingId.Length > 0)
            {
                // A complete persistent backup is written only after the editor has
                // installed the selected parts into the local SPH. This prevents a
                // power loss before or during this transition from deleting the vessel.
                var vessels = HighLogic.CurrentGame.flightState.protoVessels;
                // Iterates backward so RemoveAt does not skip the entry that slides into the freed
                // index.
                for (int j = vessels.Count - 1; j >= 0; j--) if (vessels[j].vesselID.ToString() == incomingId) vessels.RemoveAt(j);
                // Returning the crew to Available is what lets Launch seat them again, since it
                // only seats Available kerbals.
                foreach (string name in incomingCrew) { var entry = HighLogic.CurrentGame.CrewRoster[name]; if (entry != null) entry.rosterStatus = ProtoCrewMember.RosterStatus.Available; }
                incomingId = "";
                GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
            }
            opening = false; message = "Garage ready. Apply tuning before driving out."; Debug.Log("[KDA World Garage] editor ready");
        }
        else
        {
            editorSession = opening = false; message = "Could not open the KDA workbench; the original car has been kept.";
        }
    }
    /// <summary>
    /// With an incoming vessel, the counts must match and every editor part's craft ID must be in
    /// the recorded set. For example, 12 recorded IDs and 12 editor parts all found gives true; a
    /// 13th or a substituted part gives false.
    /// </summary>
    private bool IncomingPartsLoaded()
    {
        if (incomingId.Length == 0) return true;
        if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null || EditorLogic.fetch.ship.parts.Count != incomingParts.Count) return false;
        foreach (var part in EditorLogic.fetch.ship.parts) if (!incomingParts.Contains(part.craftID)) return false;
        return true;
    }

    /// <summary>
    /// Writes a .tmp file, reloads it and compares PART counts, and throws IOException on a
    /// mismatch. A verified file then replaces the target, with the old file kept as .previous, or
    /// is moved into place when there is no target.
    /// </summary>
    private static void WriteCraft(ConfigNode craft, string path)
    {
        var temp = path + ".tmp"; craft.Save(temp);
        var loaded = ConfigNode.Load(temp); if (loaded == null || loaded.GetNodes("PART").Length != craft.GetNodes("PART").Length) throw new IOException("Craft verification failed.");
        if (File.Exists(path)) File.Replace(temp, path, path + ".previous"); else File.Move(temp, path);
    }

    /// <summary>
    /// Places the KDALaunchPoint child at the outside point, snapped to the ground, and mirrors its
    /// local pose onto the model prefab's child of the same name. It then registers a launch site
    /// under SiteName if none exists, opens it and returns the name. Throws when the mesh, the
    /// prefab or the Kerbal Konstructs site manager is unavailable.
    /// </summary>
    public string EnsureLaunchSite(Location location)
    {
        if (location == null || location.Mesh == null) throw new InvalidOperationException("The placed garage is unavailable.");
        var point = location.Mesh.Find("KDALaunchPoint");
        if (point == null) { point = new GameObject("KDALaunchPoint").transform; point.SetParent(location.Mesh, false); }
        var doorFrame = DoorFrame(location);
        var normal = doorFrame.up.normalized;
        var pad = OutsidePoint(location);
        float hit = float.NegativeInfinity;
        // The ray starts 40 m above the pad along the door's up axis and runs 90 m, so it reaches
        // 50 m below. Vessel parts and the garage's own colliders are ignored.
        foreach (var terrain in Physics.RaycastAll(pad + normal * 40f, -normal, 90f))
            if (terrain.collider.GetComponentInParent<Part>() == null && !terrain.transform.IsChildOf(location.Mesh)) hit = Mathf.Max(hit, Vector3.Dot(terrain.point - pad, normal));
        if (!float.IsNegativeInfinity(hit)) pad += normal * hit;
        point.position = pad + normal * 0.1f;
        // Faces the door's forward direction flattened onto the ground plane, keeping the launch
        // point upright.
        point.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(doorFrame.forward, normal).normalized, normal);
        point.localScale = Vector3.one;

        var prefab = Get(Get(location.Native, "model"), "prefab") as GameObject;
        if (prefab == null) throw new InvalidOperationException("The garage model is unavailable.");
        var prefabPoint = prefab.transform.Find("KDALaunchPoint");
        if (prefabPoint == null) { prefabPoint = new GameObject("KDALaunchPoint").transform; prefabPoint.SetParent(prefab.transform, false); }
        prefabPoint.localPosition = point.localPosition;
        prefabPoint.localRotation = point.localRotation;

        var siteManager = KK("LaunchSiteManager");
        if (siteManager == null) throw new InvalidOperationException("Kerbal Konstructs is not loaded.");
        var existing = Call(siteManager, "GetLaunchSiteByName", location.SiteName);
        if (existing == null)
        {
            var cfg = new ConfigNode("LaunchSite");
            cfg.AddValue("LaunchSiteName", location.SiteName);
            cfg.AddValue("LaunchPadTransform", "KDALaunchPoint");
            cfg.AddValue("LaunchSiteType", "SPH");
            cfg.AddValue("LaunchSiteDescription", "KDA garage driveway");
            cfg.AddValue("Category", "Other");
            cfg.AddValue("LaunchSiteLength", 20); cfg.AddValue("LaunchSiteWidth", 12); cfg.AddValue("LaunchSiteHeight", 12);
            cfg.AddValue("OpenCost", 0); cfg.AddValue("CloseValue", 0); cfg.AddValue("InitialCameraRotation", 180);
            cfg.AddValue("OpenCloseState", "Open");
            Call(siteManager, "CreateLaunchSite", location.Native, cfg);
            existing = Call(siteManager, "GetLaunchSiteByName", location.SiteName);
        }
        if (existing == null) throw new InvalidOperationException("Could not register the garage driveway.");
        Call(siteManager, "OpenLaunchSite", existing);
        return location.SiteName;
    }

    /// <summary>
    /// Refuses while previews are pending, inputs are invalid, a part is loose or no KDA body is
    /// loaded. It prepares the driveway site, checks it is clear, writes the editor ship, seats the
    /// crew and starts a flight launch. On failure, the session is restored and the workbench
    /// reopened.
    /// </summary>
    public bool Launch()
    {
        if (!editorSession || opening || launching || KDAGarage.Instance == null || !KDAGarage.Instance.IsOpen) return false;
        var garage = KDAGarage.Instance; var ship = EditorLogic.fetch.ship;
        if (garage.PendingChanges > 0 || !garage.ValidInputs || garage.HasLoosePart) { message = "Apply or discard previews, and finish placing parts before launching."; return false; }
        if (garage.Body == null) { message = "Load a complete KDA car first."; return false; }
        try
        {
            var siteName = EnsureLaunchSite(selected);
            var siteManager = KK("LaunchSiteManager");
            Call(siteManager, "setLaunchSite", Call(siteManager, "GetLaunchSiteByName", siteName));
            var point = selected.Mesh.Find("KDALaunchPoint");
            // Any vessel of the game on the same body within 10 m of the launch point blocks the
            // launch, since 100 is 10 squared. The editor holds no live vessels, so the saved ones
            // are read.
            foreach (var vessel in HighLogic.CurrentGame.flightState.protoVessels)
                if (vessel != null && FlightGlobals.Bodies[vessel.orbitSnapShot.ReferenceBodyIndex] == selected.Body && ((Vector3)selected.Body.GetWorldSurfacePosition(vessel.latitude, vessel.longitude, vessel.altitude) - point.position).sqrMagnitude < 100f)
                { message = "Move the vehicle parked in the driveway before launching."; return false; }

            Directory.CreateDirectory(SessionDirectory);
            var craft = ship.SaveShip();
            WriteCraft(craft, SessionCraftPath);
            // Default crew comes first; incoming kerbals then replace seats in part and seat
            // order, and the driver index advances even when a kerbal is unavailable. For example,
            // with two incoming kerbals and a one-seat first part, that seat gets the first kerbal
            // and the next part's seat 0 gets the second.
            var crew = HighLogic.CurrentGame.CrewRoster.DefaultCrewForVessel(craft, null, true, true);
            int driver = 0; foreach (var part in crew.GetCrewableParts()) {
                var seats = part.GetPartCrew(); for (int seat = 0; seat < seats.Length && driver < incomingCrew.Count; seat++) {
                    var kerbal = HighLogic.CurrentGame.CrewRoster[incomingCrew[driver++]];
                    if (kerbal != null && kerbal.rosterStatus == ProtoCrewMember.RosterStatus.Available) { crew.RemoveCrewMember(kerbal.name); part.RemoveCrewFromSeat(seat); part.AddCrewToSeat(kerbal, seat); }
                }
            }
            // A craft with no crewable seat, or with nobody available, cannot drive out.
            if (crew.CrewCount == 0) { message = "A driver is required. Add a race seat and make a Kerbal available."; return false; }

            launching = true; message = "Driving out...";
            garage.Close(); editorSession = false;
            FlightDriver.StartWithNewLaunch(SessionCraftPath, "Squad/Flags/default", siteName, crew);
            StartCoroutine(WatchLaunch());
            return true;
        }
        catch (Exception ex)
        {
            launching = false; editorSession = true;
            if (KDAGarage.Instance != null && !KDAGarage.Instance.IsOpen) KDAGarage.Instance.Open();
            message = "Launch stopped: " + ex.GetBaseException().Message;
            Debug.LogError("[KDA World Garage] " + ex);
            return false;
        }
    }
    /// <summary>
    /// Waits up to 90 s for the flight scene, then 4 more real seconds, before clearing launching.
    /// Until then, Update does not offer garage entry to the car that has just appeared at the
    /// driveway.
    /// </summary>
    private IEnumerator WatchLaunch()
    {
        float end = Time.realtimeSinceStartup + 90f;
        while (Time.realtimeSinceStartup < end && !HighLogic.LoadedSceneIsFlight) yield return null;
        yield return new WaitForSecondsRealtime(4f);
        launching = false; message = "";
    }
    /// <summary>
    /// A non-empty editor ship is saved. An empty one removes the session craft after copying it to
    /// .previous, so the next Enter starts empty. Then the Space Center loads.
    /// </summary>
    public bool ExitEditor()
    {
        if (!editorSession || opening || launching) return false;
        var garage = KDAGarage.Instance;
        if (garage != null && garage.PendingChanges > 0) { message = "Apply or discard preview changes before leaving the garage."; return false; }
        try
        {
            if (EditorLogic.fetch.ship.parts.Count > 0) { Directory.CreateDirectory(SessionDirectory); WriteCraft(EditorLogic.fetch.ship.SaveShip(), SessionCraftPath); }
            else if (File.Exists(SessionCraftPath)) { File.Copy(SessionCraftPath, SessionCraftPath + ".previous", true); File.Delete(SessionCraftPath); }
            // Only Close depends on the null check; the session ends either way.
            if (garage != null) garage.Close(); editorSession = false;
            HighLogic.LoadScene(GameScenes.SPACECENTER);
            return true;
        }
        catch (Exception ex) { message = "Could not save the garage session: " + ex.Message; return false; }
    }
    /// <summary>
    /// In the editor, it opens the workbench, starting a session when a garage exists. Elsewhere it
    /// enters the selected garage, or the first one, without a vessel. With no garage at all, it
    /// opens the SPH and shows the workbench without a session.
    /// </summary>
    public bool OpenFromToolbar()
    {
        if (opening || launching) return false;
        try
        {
            RefreshLocations();
            // Rebinds the selection by Id to the freshly scanned list and falls back to the first
            // garage.
            var location = selected == null ? null : garages.Find(g => g.Id == selected.Id);
            if (location == null && garages.Count > 0) location = garages[0];
            if (HighLogic.LoadedSceneIsEditor && KDAGarage.Instance != null)
            {
                if (location == null) return KDAGarage.Instance.Open();
                selected = location; editorSession = true;
                try { PrepareWorkshop(); if (KDAGarage.Instance.Open()) { message = "Garage ready. Your editor car has been kept."; return true; } }
                catch { editorSession = false; if (room != null) { room.Dispose(); room = null; } throw; }
                editorSession = false; if (room != null) { room.Dispose(); room = null; }
                return false;
            }
            if (location != null) return Enter(location, null);
            opening = true;
            StartCoroutine(OpenOverlayFromSpaceCenter());
            EditorDriver.StartEditor(EditorFacility.SPH);
            return true;
        }
        catch (Exception ex)
        {
            opening = false;
            message = "Could not open garage: " + ex.GetBaseException().Message;
            Debug.LogError("[KDA World Garage] " + ex);
            ScreenMessages.PostScreenMessage(message, 6f, ScreenMessageStyle.UPPER_LEFT);
            return false;
        }
    }
    /// <summary>
    /// Waits up to 90 s for the editor and workbench, plus one frame. It then clears opening and
    /// opens the workbench only if the editor actually loaded.
    /// </summary>
    private IEnumerator OpenOverlayFromSpaceCenter()
    {
        float end = Time.realtimeSinceStartup + 90f;
        while (Time.realtimeSinceStartup < end && (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null || EditorLogic.fetch.ship == null || KDAGarage.Instance == null)) yield return null;
        yield return null;
        opening = false;
        if (HighLogic.LoadedSceneIsEditor && KDAGarage.Instance != null) KDAGarage.Instance.Open();
    }
    /// <summary>
    /// Saves a non-empty ship and ends the session but stays in the editor, leaving the ordinary
    /// SPH with the car still loaded.
    /// </summary>
    public bool ReturnToSPH()
    {
        if (!editorSession || opening || launching) return false;
        var garage = KDAGarage.Instance;
        if (garage != null && garage.PendingChanges > 0) { message = "Apply or discard preview changes before returning to the SPH."; return false; }
        try
        {
            if (EditorLogic.fetch.ship.parts.Count > 0) { Directory.CreateDirectory(SessionDirectory); WriteCraft(EditorLogic.fetch.ship.SaveShip(), SessionCraftPath); }
            if (garage != null) garage.Close();
            editorSession = false;
            if (room != null) { room.Dispose(); room = null; }
            message = ""; return true;
        }
        catch (Exception ex) { message = "Could not return to SPH: " + ex.Message; return false; }
    }
    private GUIStyle hoverTitle, hoverDescription;
    /// <summary>
    /// A 90-pixel-high box, at most 280 wide, sits 18 px right of and below the cursor and is
    /// clamped 8 px inside the screen. On a 1920-wide screen with the mouse at x 1900, it is pushed
    /// back to x 1632. Styles are built once and the previous skin is restored.
    /// </summary>
    private void DrawOverviewTooltip()
    {
        if (OverviewGarageAtMouse() == null) return;
        var old = GUI.skin;
        GUI.skin = HighLogic.Skin;
        if (hoverTitle == null)
        {
            hoverTitle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            hoverTitle.normal.textColor = Color.yellow;
            hoverDescription = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 12 };
        }
        float width = Mathf.Min(280f, Screen.width - 16f), height = 90f;
        float x = Mathf.Clamp(Input.mousePosition.x + 18f, 8f, Screen.width - width - 8f);
        float y = Mathf.Clamp(Screen.height - Input.mousePosition.y + 18f, 8f, Screen.height - height - 8f);
        var bg = new Rect(x, y, width, height);
        GUI.Box(bg, GUIContent.none);
        GUI.Label(new Rect(x + 10f, y + 5f, width - 20f, 23f), "KDA Garage", hoverTitle);
        GUI.Label(new Rect(x + 10f, y + 29f, width - 20f, height - 34f), "Build, tune and choose your KDA cars. Click the building to select a garage and enter the workshop.", hoverDescription);
        GUI.skin = old;
    }
    /// <summary>
    /// Draws the hover tooltip and the garage list at the Space Center, the entry prompt in flight,
    /// and the status line during transitions.
    /// </summary>
    private void OnGUI()
    {
        if (HighLogic.CurrentGame == null) return;
        if (HighLogic.LoadedScene == GameScenes.SPACECENTER && !opening && garages.Count > 0)
        {
            DrawOverviewTooltip();
            if (listOpen)
            {
                GUI.Box(new Rect(Screen.width - 320, 141, 300, 85 + garages.Count * 38), "KDA workshop");
                for (int i = 0; i < garages.Count; i++)
                {
                    var location = garages[i];
                    // Button i sits at y 174 + 38*i, inside the box that OverviewGarageAtMouse
                    // excludes from raycasts.
                    if (GUI.Button(new Rect(Screen.width - 308, 174 + i * 38, 276, 32), "ENTER GARAGE " + (i + 1))) Enter(location, null);
                }
                GUI.Label(new Rect(Screen.width - 308, 180 + garages.Count * 38, 280, 35), "Select the building or use this list.");
            }
        }
        if (nearby != null && !opening && HighLogic.LoadedSceneIsFlight)
            GUI.Box(new Rect(Screen.width * .5f - 210, Screen.height - 140, 420, 52), "KDA GARAGE  /  Press " + returnKey + " to enter and edit\nYour current car and tuning will be kept.");
        if (opening || launching)
        {
            if (message.Length > 0) GUI.Box(new Rect(Screen.width * .5f - 310, Screen.height - 120, 620, 28), message);
        }
    }
}
