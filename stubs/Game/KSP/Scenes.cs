// Stand-in for the game's scene loading: on a scene change the flight's vessels are kept in the
// game's flight state, the scene's objects are destroyed (not DontDestroyOnLoad ones), the scene's
// own objects are set up (space center camera, editor, flight, toolbar; the planet, made once
// with the game, stays), the [KSPAddon] classes for the scene are created (once-only ones once)
// and the scene events fire.
// Also the editor's cameras and the launch of a craft into flight.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using KSP.UI;
using KSP.UI.Screens;

public class SPHCamera : MonoBehaviour
{
    public Vector3 pivotPosition, offset;
    public float Distance = 10f, camPitch = 0.3f, camHdg, minDistance = 3f, minHeight = 1f, minPitch = -0.2f, maxPitch = 1.5f;
    public void PlaceCamera(Vector3 pivot, float distance) { pivotPosition = pivot; Distance = distance; }
    void LateUpdate()
    {
        // No input moves this camera and the distance and pitch limits are never applied; it only
        // follows the pivot, offset, heading, pitch and distance set on it, unlike the game's
        // editor camera, which the player orbits and zooms.
        Quaternion look = Quaternion.Euler(camPitch * Mathf.Rad2Deg, camHdg * Mathf.Rad2Deg, 0f);
        transform.position = pivotPosition + offset - look * Vector3.forward * Distance; transform.rotation = look;
    }
}

public class VABCamera : MonoBehaviour
{
    readonly Transform pivot = new GameObject("VAB camera pivot").transform;
    public float Distance = 10f, camPitch = 0.3f, camHdg, minDistance = 3f, minHeight = 1f, minPitch = -0.2f, maxPitch = 1.5f;
    public Transform GetPivot() => pivot;
    /// <summary>
    /// The pivot and distance are only stored and nothing moves the camera to them, unlike the
    /// game's VAB camera.
    /// </summary>
    public void PlaceCamera(Vector3 position, float distance) { pivot.position = position; Distance = distance; }
}

public class EditorPartIcon : MonoBehaviour { public UnityEngine.UI.Button PartIcon; public AvailablePart partInfo; }

public static class Scenes
{
    static GameScenes? pending;
    internal static readonly List<Assembly> ModAssemblies = new List<Assembly>();
    static readonly HashSet<Type> createdOnce = new HashSet<Type>();
    // The addon classes created at each scene load, in order.
    public static readonly List<KeyValuePair<GameScenes, Type>> Created = new List<KeyValuePair<GameScenes, Type>>();

    internal static void Request(GameScenes scene) => pending = scene;
    internal static void Reset() { pending = null; }

    // Runs at the start of each frame: a requested scene change happens here.
    internal static void FrameStart()
    {
        if (pending == null) return;
        GameScenes scene = pending.Value; pending = null;
        Load(scene);
    }

    internal static void Load(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        if (HighLogic.LoadedSceneIsFlight) HighLogic.CurrentGame.flightState.Store(FlightGlobals.Vessels);
        Engine.UnloadScene();
        FlightGlobals.ActiveVessel = null; FlightGlobals.Vessels.Clear();
        Physics.GroundHeight = null; Physics.GroundCollider = null;
        CameraManager.Instance = null; InternalCamera.Instance = null; FlightCamera.fetch = null; FlightEVA.fetch = null; Sun.Instance = null;
        EditorLogic.SelectedPart = null;
        HighLogic.LoadedScene = scene;
        bool launcher = scene == GameScenes.SPACECENTER || scene == GameScenes.EDITOR || scene == GameScenes.FLIGHT;
        if (launcher)
        {
            new GameObject("UIMaster").AddComponent<UIMasterController>();
            new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
        }
        if (scene == GameScenes.SPACECENTER) new GameObject("KSC camera") { tag = "MainCamera" }.AddComponent<Camera>();
        if (scene == GameScenes.EDITOR) SetUpEditor();
        if (scene == GameScenes.FLIGHT) SetUpFlight();
        CreateAddons(scene);
        if (scene == GameScenes.EDITOR && EditorDriver.StartupBehaviour == EditorDriver.StartupBehaviours.LOAD_FROM_FILE && !string.IsNullOrEmpty(EditorDriver.filePathToLoad))
            EditorLogic.LoadShipFromFile(EditorDriver.filePathToLoad);
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
        if (launcher && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.MakeReady();
    }

    internal static void CreateAddons(GameScenes scene)
    {
        foreach (Assembly asm in ModAssemblies)
            foreach (Type type in asm.GetTypes())
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                bool match = addon.startup == KSPAddon.Startup.EditorAny ? scene == GameScenes.EDITOR
                    : addon.startup == KSPAddon.Startup.Instantly ? scene == GameScenes.LOADING : (int)addon.startup == (int)scene;
                if (!match || (addon.once && !createdOnce.Add(type))) continue;
                Created.Add(new KeyValuePair<GameScenes, Type>(scene, type));
                new GameObject(type.Name).AddComponent(type);
            }
    }

    static void SetUpEditor()
    {
        var driver = new GameObject("EditorDriver").AddComponent<EditorDriver>();
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        Camera camera = cameraObject.AddComponent<Camera>();
        if (EditorDriver.editorFacility == EditorFacility.VAB) driver.vabCamera = cameraObject.AddComponent<VABCamera>(); else driver.sphCamera = cameraObject.AddComponent<SPHCamera>();
        var logic = new GameObject("EditorLogic").AddComponent<EditorLogic>();
        logic.editorCamera = camera;
        logic.ship.shipFacility = EditorDriver.editorFacility;
        new GameObject("PartList").AddComponent<EditorPartList>();
        new GameObject("UIPartActionController").AddComponent<UIPartActionController>();
    }

    // The planet is made once with the game and kept across scenes.
    internal static void CreatePlanet()
    {
        var kerbin = new GameObject("Kerbin").AddComponent<CelestialBody>();
        kerbin.transform.position = new Vector3(0f, -600000f, 0f);
        UnityEngine.Object.DontDestroyOnLoad(kerbin);
        FlightGlobals.Bodies.Add(kerbin);
    }

    static void SetUpFlight()
    {
        new GameObject("Sun").AddComponent<Sun>();
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        // One flat box collider with its top at height zero stands in for the planet's terrain.
        BoxCollider box = ground.AddComponent<BoxCollider>(); box.size = new Vector3(100000f, 1f, 100000f);
        Physics.GroundHeight = 0f; Physics.GroundCollider = box;
        new GameObject("FlightCamera").AddComponent<FlightCamera>();
        new GameObject("CameraManager").AddComponent<CameraManager>();
        new GameObject("FlightEVA").AddComponent<FlightEVA>();
        if (!string.IsNullOrEmpty(FlightDriver.newShipToLoadPath)) Launch(FlightDriver.newShipToLoadPath, FlightDriver.newShipManifest);
        FlightDriver.newShipToLoadPath = null;
    }

    // The craft becomes the active vessel, crew seated: at the runway its lowest point rests on the
    // ground at the origin; at another site it stands at the site's spawn point, turned as it is.
    static void Launch(string path, VesselCrewManifest manifest)
    {
        ConfigNode craft = ConfigNode.Load(path);
        ShipConstruct ship = craft == null ? null : ShipConstruction.LoadShip(craft);
        if (ship == null || ship.parts.Count == 0) { Debug.LogError("[FlightDriver] could not load " + path); return; }
        Part root = ship.parts[0];
        Vessel vessel = root.gameObject.AddComponent<Vessel>();
        vessel.vesselName = ship.shipName; vessel.rootPart = root; vessel.parts = ship.parts.ToList();
        vessel.mainBody = FlightGlobals.Bodies[0];
        root.transform.rotation = Quaternion.FromToRotation(root.transform.up, Vector3.forward) * root.transform.rotation;
        Transform spawn = LaunchSites.SpawnPoint(FlightDriver.LaunchSiteName);
        if (spawn != null) { root.transform.rotation = spawn.rotation * root.transform.rotation; root.transform.position = spawn.position; }
        foreach (Part p in vessel.parts) { p.vessel = vessel; p.rb = p.gameObject.AddComponent<Rigidbody>(); p.UpdateMass(); }
        float lowest = vessel.parts.Min(Bottom);
        root.transform.position += new Vector3(0f, (spawn != null ? spawn.position.y : 0f) - lowest, 0f);
        vessel.Landed = true; vessel.altitude = root.transform.position.y; vessel.terrainAltitude = Physics.GroundHeight ?? 0f;
        if (manifest != null)
            for (int i = 0; i < manifest.parts.Count && i < vessel.parts.Count; i++)
                for (int s = 0; s < manifest.parts[i].crew.Count; s++)
                    if (manifest.parts[i].crew[s] != null) vessel.parts[i].AddCrewToSeat(manifest.parts[i].crew[s], s);
        foreach (Part p in vessel.parts) if (p.protoModuleCrew.Count > 0) p.SpawnIVA();
        FlightGlobals.Vessels.Add(vessel);
        FlightGlobals.ActiveVessel = vessel;
    }
    static float Bottom(Part p)
    {
        float low = p.transform.position.y;
        foreach (Collider c in p.GetComponentsInChildren<Collider>(true)) low = Math.Min(low, c.bounds.min.y);
        foreach (ModuleWheelBase w in p.FindModulesImplementing<ModuleWheelBase>())
        {
            Transform t = p.FindModelTransform(w.wheelColliderTransformName) ?? p.transform;
            low = Math.Min(low, t.TransformPoint(new Vector3(0f, w.center, 0f)).y - w.radius);
        }
        return low;
    }
}
