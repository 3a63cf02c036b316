// Stand-in for the game's crew and IVA pieces: Kerbal, InternalModel and seats, InternalProp and
// InternalModule, InternalSpace, the cameras (CameraManager, InternalCamera, FlightCamera), FlightEVA, Sun.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class Kerbal : MonoBehaviour
{
    public ProtoCrewMember protoCrewMember;
    public Part InPart;
    public Camera kerbalCam;
    public bool showHelmet = true;
    public bool VisibleInPortrait { get; private set; } = true;
    public void SetVisibleInPortrait(bool visible) { VisibleInPortrait = visible; }

    // The IVA kerbal: a body skinned on its pelvis bone, a helmet, and the portrait camera that
    // films the kerbals' layer (16) into the portrait texture.
    internal static Kerbal Create(ProtoCrewMember crew)
    {
        var go = new GameObject(crew.name) { layer = 16 };
        Kerbal kerbal = go.AddComponent<Kerbal>();
        kerbal.protoCrewMember = crew;
        Transform pelvis = Child(go, "bn_pelvis");
        SkinnedMeshRenderer body = Child(go, "body01").gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Mesh.Primitive(PrimitiveType.Capsule); body.bones = new[] { pelvis }; body.rootBone = pelvis;
        Transform helmet = Child(go, "helmet");
        helmet.gameObject.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Sphere);
        helmet.gameObject.AddComponent<MeshRenderer>();
        kerbal.kerbalCam = Child(go, "kerbalCam").gameObject.AddComponent<Camera>();
        kerbal.kerbalCam.cullingMask = 1 << 16; kerbal.kerbalCam.targetTexture = new RenderTexture(128, 128, 24);
        return kerbal;
    }
    static Transform Child(GameObject parent, string name)
    {
        var t = new GameObject(name) { layer = parent.layer }.transform;
        t.SetParent(parent.transform, false);
        return t;
    }
}

public class InternalSeat
{
    public Transform seatTransform;
    public ProtoCrewMember crew;
    public InternalModel internalModel;
    public bool taken => crew != null;
    public Kerbal kerbalRef => crew?.KerbalRef;
}

// The part's interior, placed in the internal space: one seat transform per crew slot, and the
// props its INTERNAL config lists, each with its PROP config's model and internal modules.
public class InternalModel : MonoBehaviour
{
    public Part part;
    public List<InternalSeat> seats = new List<InternalSeat>();
    public List<InternalProp> props = new List<InternalProp>();
    internal static InternalModel Create(Part part)
    {
        var go = new GameObject((part.InternalModelName ?? part.partInfo?.name) + " interior");
        go.transform.position = InternalSpace.WorldToInternal(part.transform.position);
        go.transform.rotation = InternalSpace.WorldToInternal(part.transform.rotation);
        InternalModel model = go.AddComponent<InternalModel>();
        model.part = part;
        // Seats are made one per unit of CrewCapacity, named Seat0, Seat1 and so on, all at the
        // model's origin; the game instead builds each seat from an InternalSeat MODULE in the
        // INTERNAL config, at the transform that module names.
        for (int i = 0; i < part.CrewCapacity; i++)
        {
            var seat = new GameObject("Seat" + i).transform; seat.SetParent(go.transform, false);
            model.seats.Add(new InternalSeat { seatTransform = seat, internalModel = model });
        }
        ConfigNode config = GameDatabase.Instance.GetConfigNodes("INTERNAL").FirstOrDefault(n => n.GetValue("name") == part.InternalModelName);
        foreach (ConfigNode entry in config?.GetNodes("PROP") ?? new ConfigNode[0])
        {
            ConfigNode propConfig = GameDatabase.Instance.GetConfigNodes("PROP").FirstOrDefault(n => n.GetValue("name") == entry.GetValue("name"));
            if (propConfig == null) continue;
            InternalProp prop = new GameObject(entry.GetValue("name")).AddComponent<InternalProp>();
            prop.part = part; prop.internalModel = model;
            prop.transform.SetParent(go.transform, false);
            // Only a prop's position is read here; the game's PROP entries in an INTERNAL config
            // also set rotation and scale, which this stub leaves unchanged.
            if (entry.GetValue("position") != null) prop.transform.localPosition = (Vector3)ConfigNode.Convert(entry.GetValue("position"), typeof(Vector3));
            foreach (ConfigNode m in propConfig.GetNodes("MODEL")) GameDatabase.Instance.BuildModel(m.GetValue("model"))?.SetParent(prop.transform, false);
            foreach (ConfigNode m in propConfig.GetNodes("MODULE"))
            {
                Type type = PartLoader.ModuleType(m.GetValue("name"), typeof(InternalModule));
                if (type == null) { Debug.LogWarning("[InternalModel] no internal module " + m.GetValue("name")); continue; }
                var module = (InternalModule)prop.gameObject.AddComponent(type);
                module.internalProp = prop;
                foreach (ConfigNode.Value v in m.values)
                    if (type.GetField(v.name) is FieldInfo f && f.GetCustomAttribute<KSPField>() != null) f.SetValue(module, ConfigNode.Convert(v.value, f.FieldType));
            }
            model.props.Add(prop);
        }
        return model;
    }
}

public class InternalProp : MonoBehaviour
{
    public Part part;
    public InternalModel internalModel;
    public Transform FindModelTransform(string name) => transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
}

public class InternalModule : MonoBehaviour
{
    public InternalProp internalProp;
    public Part part => internalProp != null ? internalProp.part : null;
    public Vessel vessel => part != null ? part.vessel : null;
}

// The internal space sits apart from the world: a fixed offset and a quarter turn.
public static class InternalSpace
{
    static readonly Vector3 offset = new Vector3(0f, -10000f, 0f);
    static readonly Quaternion turn = Quaternion.Euler(90f, 0f, 0f);
    public static Vector3 WorldToInternal(Vector3 world) => turn * world + offset;
    public static Quaternion WorldToInternal(Quaternion world) => turn * world;
    public static Vector3 InternalToWorld(Vector3 internalPoint) => Quaternion.Inverse(turn) * (internalPoint - offset);
    public static Quaternion InternalToWorld(Quaternion internalRotation) => Quaternion.Inverse(turn) * internalRotation;
}

public class InternalCamera : MonoBehaviour
{
    public static InternalCamera Instance { get; internal set; }
    Kerbal kerbal;
    void Awake() { Instance = this; }
    internal void SetTarget(Kerbal k) { kerbal = k; UpdateState(); }
    // Follows the active kerbal's seat.
    public void UpdateState()
    {
        if (kerbal == null || kerbal.protoCrewMember?.seat?.seatTransform == null) return;
        Transform seat = kerbal.protoCrewMember.seat.seatTransform;
        transform.position = seat.position + seat.up * 0.7f; transform.rotation = seat.rotation;
    }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; internal set; }
    public Camera mainCamera;
    void Awake() { fetch = this; mainCamera = gameObject.AddComponent<Camera>(); mainCamera.tag = "MainCamera"; }
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance { get; internal set; }
    public CameraMode currentCameraMode = CameraMode.Flight;
    public Kerbal IVACameraActiveKerbal { get; private set; }
    void Awake() { Instance = this; }
    public bool SetCameraIVA(Kerbal kerbal, bool updateCam)
    {
        if (kerbal == null || kerbal.InPart == null) return false;
        if (kerbal.InPart.internalModel == null) kerbal.InPart.SpawnIVA();
        IVACameraActiveKerbal = kerbal; currentCameraMode = CameraMode.IVA;
        if (InternalCamera.Instance == null) new GameObject("InternalCamera").AddComponent<InternalCamera>().gameObject.AddComponent<Camera>();
        InternalCamera.Instance.SetTarget(kerbal);
        return true;
    }
    public void SetCameraFlight() { currentCameraMode = CameraMode.Flight; IVACameraActiveKerbal = null; }
}

// EVA: a kerbal leaves through the part's airlock unless the attempt is overridden or the hatch is
// blocked (the airlock's trigger colliders do not block it).
public class FlightEVA : MonoBehaviour
{
    public static FlightEVA fetch { get; internal set; }
    public bool overrideEVA;
    void Awake() { fetch = this; }
    public static bool HatchIsObstructedMore(Part part, Transform hatch)
    {
        if (hatch == null) return true;
        foreach (Collider c in Physics.OverlapBox(hatch.position, Vector3.one * 0.25f, hatch.rotation, -1, QueryTriggerInteraction.Ignore))
            if (c.GetComponentInParent<Part>() is Part p && p.vessel == part.vessel) return true;
        return false;
    }
    public static Kerbal SpawnEVA(Kerbal kerbal)
    {
        if (kerbal == null || kerbal.InPart == null || fetch == null) return null;
        Part from = kerbal.InPart; ProtoCrewMember crew = kerbal.protoCrewMember;
        fetch.overrideEVA = false;
        GameEvents.onAttemptEva.Fire(crew, from, from.airlock);
        if (fetch.overrideEVA) return null;
        if (HatchIsObstructedMore(from, from.airlock)) { ScreenMessages.PostScreenMessage("Hatch obstructed", 3f, ScreenMessageStyle.UPPER_CENTER); return null; }
        from.RemoveCrewmember(crew);
        // The same IVA Kerbal is moved to the airlock and returned; the game instead spawns a
        // separate EVA kerbal as a vessel of its own.
        kerbal.transform.position = from.airlock.position;
        if (CameraManager.Instance != null) CameraManager.Instance.SetCameraFlight();
        return kerbal;
    }
}

public class Sun : MonoBehaviour
{
    public static Sun Instance { get; internal set; }
    public Light sunLight;
    void Awake() { Instance = this; sunLight = gameObject.AddComponent<Light>(); sunLight.type = LightType.Directional; }
}
