/*
 * Makes a part's fork or shock model follow its wheel in flight. After eight frames it copies each
 * mesh under visualRoot into a two-bone skinned mesh, blending vertices between the frame and a
 * travel bone by their distance to fixed and moving anchor points. Each LateUpdate then moves that
 * bone along Z to match the nearest wheel's pivot. When that wheel reports long travel,
 * KDALongTravelRig takes over instead: it hides the model, builds primitive links, a damper and a
 * coil under the frame, and repositions them on every Draw. The editor drives the same rig through
 * UpdateGarageRig.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Animates fork/shock models by skinning them to a travel bone.
// The stock wheel and its collider remain fixed; the moving part of the model
// follows the wheel's travel along Z, limited to a quarter metre either way.
public class KDASuspensionVisual : PartModule
{
    /// <summary>
    /// Its parent becomes the frame in which the hub and anchor points are given.
    /// </summary>
    [KSPField] public string visualRoot = "";
    [KSPField] public string hubReference = "0,0,0";
    /// <summary>
    /// Semicolon-separated "x,y,z" lists. A malformed entry throws in Parse; LateUpdate catches and
    /// logs it.
    /// </summary>
    [KSPField] public string fixedPoints = "";
    [KSPField] public string movingPoints = "";
    /// <summary>
    /// Mesh copies made by Initialize, destroyed in OnDestroy.
    /// </summary>
    readonly List<Mesh> ownedMeshes = new List<Mesh>();
    Transform movingBone;
    Transform frame;
    Transform wheelPivot;
    Vector3 hub;
    /// <summary>
    /// Counts flight frames before Initialize. initialized is set before the call, so a failed
    /// Initialize is not retried.
    /// </summary>
    int waitFrames;
    bool initialized;

    /// <summary>
    /// The live rig and the travel and kit it was built for; a change in either rebuilds it.
    /// </summary>
    KDALongTravelRig kitRig;
    float rigTravel;
    int rigKit;
    Part garageWheel;
    void EnsureKitRig(Transform root, Transform reference, Vector3 origin, float travel, int kit)
    {
        if (root == null) return;
        // Travel must differ by more than 0.001, or the kit change, to force a rebuild.
        if (kitRig != null && (Mathf.Abs(rigTravel - travel) > 0.001f || rigKit != kit))
            StopGarageRig();
        if (kitRig == null) { rigTravel = travel; rigKit = kit; kitRig = new KDALongTravelRig(root, reference, origin, travel, kit); }
    }

    // Drives the articulated rig in the editor for the child wheel nearest
    // to the hub reference.
    public void UpdateGarageRig(Part wheel, Transform pivot, bool show, float travel, int kit, float trackMm)
    {
        Transform root = part.FindModelTransform(visualRoot);
        if (root == null) return;
        Transform reference = root.parent;
        Vector3 origin = Parse(hubReference);
        // Chosen once and cached: the child with a KDASuspension nearest the hub in frame space,
        // with no distance limit.
        if (garageWheel == null)
        {
            float best = float.MaxValue;
            foreach (Part child in part.children)
            {
                if (child.FindModuleImplementing<KDASuspension>() == null) continue;
                float d = (reference.InverseTransformPoint(child.transform.position) - origin).sqrMagnitude;
                if (d < best) { best = d; garageWheel = child; }
            }
        }
        // Only the cached wheel draws, so the two calls for a pair do not fight over one rig.
        if (garageWheel != wheel) return; // the opposite wheel owns the shared rig
        if (!show) { StopGarageRig(); return; }
        EnsureKitRig(root, reference, origin, travel, kit);
        kitRig.SetTrackExtension(trackMm);
        kitRig.Draw(reference.InverseTransformPoint(pivot.position));
    }
    public void StopGarageRig()
    {
        if (kitRig != null) { kitRig.Dispose(); kitRig = null; }
    }
    public bool HasArticulatedKit { get { return kitRig != null; } }
    public float VisualArmLengthError { get { return kitRig == null ? 0f : kitRig.ArmLengthError; } }

    /// <summary>
    /// Needs at least three comma fields; fewer throw an index exception.
    /// </summary>
    static Vector3 Parse(string text)
    {
        string[] p = text.Split(',');
        return new Vector3(float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
            float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
            float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture));
    }
    static Vector3[] Points(string text)
    {
        string[] a = text.Split(';');
        Vector3[] result = new Vector3[a.Length];
        for (int i = 0; i < a.Length; i++) result[i] = Parse(a[i]);
        return result;
    }
    /// <summary>
    /// Compares squared distances and takes one square root at the end.
    /// </summary>
    static float Distance(Vector3 p, Vector3[] points)
    {
        float best = float.MaxValue;
        for (int i = 0; i < points.Length; i++) best = Mathf.Min(best, (p - points[i]).sqrMagnitude);
        return Mathf.Sqrt(best);
    }

    void Initialize()
    {
        Transform visual = part.FindModelTransform(visualRoot);
        if (visual == null) return;
        frame = visual.parent; hub = Parse(hubReference);
        Vector3[] fixedAnchors = Points(fixedPoints), movingAnchors = Points(movingPoints);
        movingBone = new GameObject(visualRoot + "_travel").transform;
        movingBone.SetParent(frame, false);
        foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>())
        {
            MeshRenderer original = filter.GetComponent<MeshRenderer>();
            if (original == null || filter.sharedMesh == null) continue;
            // A copy, so the shared mesh asset is left untouched.
            Mesh copy = UnityEngine.Object.Instantiate(filter.sharedMesh);
            Vector3[] vertices = copy.vertices; var weights = new BoneWeight[vertices.Length];
            // Anchors are in frame space, so each vertex is moved into it first.
            Matrix4x4 meshToFrame = frame.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = meshToFrame.MultiplyPoint3x4(vertices[i]);
                float fixedD = Distance(p, fixedAnchors), movingD = Distance(p, movingAnchors);
                // The weight on the travel bone rises from 0 at a fixed anchor to 1 at a moving
                // anchor. For fixedD 0.1 and movingD 0.3, the ratio is 0.25, which smoothsteps to
                // about 0.156. The floor avoids dividing by zero.
                float f = Mathf.SmoothStep(0f, 1f, fixedD / Mathf.Max(.00001f, fixedD + movingD));
                weights[i] = new BoneWeight { boneIndex0 = 0, boneIndex1 = 1, weight0 = 1f - f, weight1 = f };
            }
            copy.boneWeights = weights;
            // Bind poses match the current transforms, and the new travel bone sits at the frame's
            // origin, so the skinned mesh starts exactly where the original was drawn.
            copy.bindposes = new[] { frame.worldToLocalMatrix * filter.transform.localToWorldMatrix,
                                      movingBone.worldToLocalMatrix * filter.transform.localToWorldMatrix };
            // A GameObject holds one renderer, so the skin sits on a child at the mesh's pose.
            GameObject skin = new GameObject(filter.name + "_skin") { layer = filter.gameObject.layer };
            skin.transform.SetParent(filter.transform, false);
            SkinnedMeshRenderer r = skin.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = copy; r.sharedMaterials = original.sharedMaterials;
            r.bones = new[] { frame, movingBone }; r.rootBone = frame;
            // Expand adds 0.6 to the size (0.3 per side), more than the ±0.25 travel, so the moved
            // part is not culled.
            r.quality = SkinQuality.Bone2; Bounds bounds = copy.bounds; bounds.Expand(.6f); r.localBounds = bounds;
            r.updateWhenOffscreen = false; r.shadowCastingMode = original.shadowCastingMode;
            r.receiveShadows = original.receiveShadows;
            original.enabled = false;
            ownedMeshes.Add(copy);
        }
        Debug.Log("[KDAVisualSuspension] " + visualRoot + " skins=" + ownedMeshes.Count + " fixed=" + fixedAnchors.Length + " moving=" + movingAnchors.Length);
    }

    void LateUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || part == null || part.packed) return;
        if (!initialized)
        {
            // Initialization waits eight flight frames before skinning.
            if (++waitFrames < 8) return;
            initialized = true;
            try { Initialize(); } catch (Exception e) { Debug.LogError("[KDAVisualSuspension] " + e.Message); }
        }
        if (movingBone == null || frame == null) return;
        if (wheelPivot == null)
        {
            // Search limit is 0.45 m, kept squared. Only children with a suspensionPivot transform
            // qualify, and the found pivot is cached.
            float best = .45f * .45f;
            foreach (Part child in part.children)
            {
                if (child.FindModuleImplementing<KDASuspension>() == null) continue;
                float d = (frame.InverseTransformPoint(child.transform.position) - hub).sqrMagnitude;
                if (d >= best) continue;
                Transform pivot = child.FindModelTransform("suspensionPivot");
                if (pivot != null) { wheelPivot = pivot; best = d; }
            }
        }
        if (wheelPivot == null) return;

        Part wheel = wheelPivot.GetComponentInParent<Part>();
        KDASuspension suspension = wheel == null ? null : wheel.FindModuleImplementing<KDASuspension>();
        if (suspension != null && suspension.LongTravel)
        {
            EnsureKitRig(part.FindModelTransform(visualRoot), frame, hub, suspension.Travel, suspension.suspensionKit);
            if (kitRig != null)
            {
                kitRig.SetTrackExtension(suspension.trackExtensionMm);
                kitRig.Draw(frame.InverseTransformPoint(wheelPivot.position));
            }
            return;
        }
        // Leaving long travel disposes any rig, restoring the model's renderers.
        StopGarageRig();
        // Pivot z 0.40 against hub z 0.10 gives 0.30, clamped to 0.25.
        float displacement = Mathf.Clamp(frame.InverseTransformPoint(wheelPivot.position).z - hub.z, -.25f, .25f);
        movingBone.localPosition = new Vector3(0f, 0f, displacement);
    }

    void OnDestroy()
    {
        StopGarageRig();
        foreach (Mesh mesh in ownedMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        if (movingBone != null) UnityEngine.Object.Destroy(movingBone.gameObject);
    }
}

// Four-bar kinematics: links run from fixed chassis pivots to the moving hub.
// The shock is drawn diagonally from a frame mount down to the hub.
public sealed class KDALongTravelRig : IDisposable
{
    /// <summary>
    /// Largest gap between the hub-to-mount distance in the XZ plane and arm length plus track
    /// extension. For example, a measured 0.52 against a required 0.5 + 0.05 gives 0.03.
    /// </summary>
    public float ArmLengthError { get; private set; }
    readonly GameObject root;
    readonly Transform shockBody, shaft, coil, upperJoint, lowerJoint;
    /// <summary>
    /// Remembers each renderer's prior enabled state so Dispose can restore it.
    /// </summary>
    readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
    readonly Material steel, spring;
    readonly Mesh coilMesh;
    readonly Vector3 hub;
    readonly float length, side;
    readonly Transform[] arms = new Transform[4];
    readonly Transform reference;
    /// <summary>
    /// Vertical offset of the upper and lower link mounts, ±0.13.
    /// </summary>
    readonly float branch = .13f;
    float trackExtension;
    public KDALongTravelRig(Transform original, Transform frame, Vector3 origin, float travel, int kit)
    {
        reference = frame;
        hub = origin; length = (float)LongTravelCore.ArmLength(travel);
        // Fixed mounts sit one arm length from the hub back toward x = 0; a hub at exactly x = 0
        // is treated as positive.
        side = Mathf.Sign(origin.x); if (side == 0) side = 1f;
        // The true argument includes inactive children, so they are restored too.
        foreach (Renderer r in original.GetComponentsInChildren<Renderer>(true)) { hidden[r] = r.enabled; r.enabled = false; }
        root = new GameObject("KDA " + (kit == 2 ? "Desert" : "Rally") + " articulated suspension");
        root.transform.SetParent(frame, false);
        Shader shader = Shader.Find("KSP/Specular") ?? Shader.Find("Standard") ?? Shader.Find("KSP/Diffuse");
        steel = new Material(shader) { color = new Color(.18f, .20f, .22f) };
        spring = new Material(shader);
        spring.color = kit == 2 ? new Color(.95f, .55f, .08f) : new Color(.85f, .12f, .07f);
        for (int i = 0; i < 4; i++) arms[i] = Primitive("Rigid wishbone link", PrimitiveType.Cylinder, steel);
        shockBody = Primitive("Damper body", PrimitiveType.Cylinder, spring);
        shaft = Primitive("Telescoping shaft", PrimitiveType.Cylinder, steel);
        upperJoint = Primitive("Upper pivot", PrimitiveType.Sphere, steel);
        lowerJoint = Primitive("Lower pivot", PrimitiveType.Sphere, steel);
        coilMesh = Coil();
        GameObject coilObject = new GameObject("Coil spring");
        coilObject.transform.SetParent(root.transform, false);
        coilObject.AddComponent<MeshFilter>().sharedMesh = coilMesh;
        coilObject.AddComponent<MeshRenderer>().sharedMaterial = spring;
        coil = coilObject.transform;
    }
    Transform Primitive(string name, PrimitiveType type, Material material)
    {
        GameObject o = GameObject.CreatePrimitive(type);
        o.name = name; o.transform.SetParent(root.transform, false);
        // The collider is removed so the drawn links take no part in physics.
        Collider c = o.GetComponent<Collider>(); if (c != null) { c.enabled = false; UnityEngine.Object.Destroy(c); }
        o.GetComponent<Renderer>().sharedMaterial = material;
        return o.transform;
    }
    static void Rod(Transform t, Vector3 a, Vector3 b, float radius)
    {
        // Unity's cylinder is 2 units tall with radius 0.5, so y scale is half the length and x/z
        // scale is the diameter. A rod from (0,0,0) to (0,0,1) with radius 0.014 sits at (0,0,0.5)
        // with scale (0.028, 0.5, 0.028).
        Vector3 d = b - a; t.localPosition = (a + b) * .5f;
        t.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
        t.localScale = new Vector3(radius * 2f, d.magnitude * .5f, radius * 2f);
    }
    public void Draw(Vector3 movingHub)
    {
        float error = 0f;
        for (int i = 0; i < 2; i++)
        {
            // Two link pairs at z −0.10 and +0.10. Each has an upper and a lower link, stored at
            // arms[i*2+b].
            float z = i == 0 ? -.10f : .10f;
            Vector3 moving = movingHub + new Vector3(0f, 0f, z), fixedMount = hub + new Vector3(-side * length, 0, z);
            for (int b = 0; b < 2; b++)
            {
                Vector3 mount = fixedMount + new Vector3(0, b == 0 ? -branch : branch, 0);
                Rod(arms[i * 2 + b], mount, moving, .014f);
            }
            float dz = movingHub.z - hub.z;
            float dx = movingHub.x - (hub.x - side * length);
            float measured = Mathf.Sqrt(dz * dz + dx * dx), required = length + trackExtension;
            error = Mathf.Max(error, Mathf.Abs(measured - required));
        }
        ArmLengthError = error;
        // The top mount sits 65% of the arm length inboard and 0.34 back in z; the bottom sits
        // just beside the moving hub.
        Vector3 top = hub + new Vector3(-side * length * .65f, 0f, -.34f), bottom = movingHub + new Vector3(-side * .06f, 0f, .07f);
        Vector3 d = bottom - top; float full = d.magnitude; Vector3 u = d.normalized;
        // The body takes 70% of the shock's length, capped at 0.25.
        float bodyLength = Mathf.Min(.25f, full * .7f);
        // The shaft stays external from the end of the body to the lower mount.
        Rod(shockBody, top, top + u * bodyLength, .034f);
        Rod(shaft, top + u * bodyLength, bottom, .012f);
        upperJoint.localPosition = top; lowerJoint.localPosition = bottom;
        upperJoint.localScale = lowerJoint.localScale = Vector3.one * .055f;
        coil.localPosition = top;
        coil.localRotation = Quaternion.FromToRotation(Vector3.up, u);
        // The unit-height coil is stretched to 85% of the shock's length, at least 0.04, with its
        // radius unscaled.
        coil.localScale = new Vector3(1f, Mathf.Max(.04f, full * .85f), 1f);
    }
    public void SetTrackExtension(float mm)
    {
        // Clamped to 0–350 mm and converted to metres, so 120 becomes 0.12.
        trackExtension = Mathf.Clamp(mm, 0f, 350f) * .001f;
    }
    // A helical tube of seven turns over unit height, scaled along the shock.
    static Mesh Coil()
    {
        // 96 segments over seven turns, each a six-sided tube of radius 0.006 around a helix of
        // radius 0.052.
        const int turns = 7, sides = 6, ring = 96; const float major = .052f, minor = .006f;
        // 97 rings of 6 give 582 vertices; each of the 96 segments adds 6 quads of two triangles.
        Vector3[] vertices = new Vector3[(ring + 1) * sides];
        int[] triangles = new int[ring * sides * 6];
        Vector3[] normals = new Vector3[vertices.Length];
        for (int j = 0; j <= ring; j++)
        {
            float y = j / (float)ring, phase = y * Mathf.PI * 2f * turns;
            Vector3 center = new Vector3(Mathf.Cos(phase) * major, y, Mathf.Sin(phase) * major);
            for (int k = 0; k < sides; k++)
            {
                float angle = k * Mathf.PI * 2f / sides;
                Vector3 outward = new Vector3(Mathf.Cos(phase) * Mathf.Cos(angle), Mathf.Sin(angle), Mathf.Sin(phase) * Mathf.Cos(angle));
                int v = j * sides + k;
                vertices[v] = center + outward * minor; normals[v] = outward;
                // The last ring only closes the tube and starts no quads.
                if (j == ring) continue;
                // Each quad joins ring j to ring j+1; the modulo wraps the last side back to the
                // first.
                int next = j * sides + (k + 1) % sides, t = (j * sides + k) * 6;
                triangles[t] = v; triangles[t + 1] = v + sides; triangles[t + 2] = next;
                triangles[t + 3] = next; triangles[t + 4] = v + sides; triangles[t + 5] = next + sides;
            }
        }
        Mesh mesh = new Mesh { name = "KDA coil spring" };
        mesh.vertices = vertices; mesh.normals = normals; mesh.triangles = triangles; mesh.RecalculateBounds();
        return mesh;
    }
    public void Dispose()
    {
        foreach (KeyValuePair<Renderer, bool> kv in hidden) if (kv.Key != null) kv.Key.enabled = kv.Value;
        // SetActive(false) hides the rig at once, because Destroy only takes effect later in the
        // frame.
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        if (coilMesh != null) UnityEngine.Object.Destroy(coilMesh);
        if (steel != null) UnityEngine.Object.Destroy(steel);
        if (spring != null) UnityEngine.Object.Destroy(spring);
    }
}
