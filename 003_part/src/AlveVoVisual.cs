/*
 * Makes a transform-for-transform copy of the kerbal in the part's first IVA seat and shows it in
 * the exterior view. Build mirrors the kerbal's hierarchy into the poses map, recreates its mesh
 * renderers on the copies and attaches a KDAPortraitRender to the kerbal's camera. Each LateUpdate
 * moves the copy's root into world space and copies every local pose, so the clone follows the
 * live animation. Clear tears everything down; it runs when the seat, IVA or kerbal is gone and on
 * destroy, and a different kerbal triggers a rebuild.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Visual-only clone of the seated IVA kerbal. It is placed in world space and
// posed from the live IVA kerbal each frame while the flight camera is active.
public sealed class AlveVoVisual : MonoBehaviour
{
    public KDARaceSeat Seat;
    public int RendererCount => renderers.Count;
    private Kerbal source;
    private GameObject root;
    private KDAPortraitRender portrait;
    /// <summary>
    /// Maps each source transform to its copy; the source root maps to root itself, so a parent
    /// lookup always lands inside the clone.
    /// </summary>
    private readonly Dictionary<Transform, Transform> poses = new Dictionary<Transform, Transform>();
    private readonly List<Renderer> renderers = new List<Renderer>();

    /// <summary>
    /// Clearing source forces the next LateUpdate to rebuild. Destroying root also removes every
    /// copied child and cloned renderer.
    /// </summary>
    private void Clear()
    {
        if (portrait != null) Destroy(portrait);
        portrait = null;
        if (root != null) Destroy(root);
        root = null;
        source = null;
        poses.Clear();
        renderers.Clear();
    }

    private void Build(Kerbal kerbal)
    {
        Clear();
        source = kerbal;
        root = new GameObject("KDA seated crew visual");
        root.transform.SetParent(Seat.part.transform, false);
        foreach (Transform original in source.GetComponentsInChildren<Transform>(true))
        {
            // The lookup of original.parent relies on GetComponentsInChildren listing the source
            // root first and each parent before its children.
            Transform copy = original == source.transform ? root.transform : new GameObject(original.name).transform;
            if (original != source.transform) copy.SetParent(poses[original.parent], false);
            // The clone lives on the default layer, apart from the IVA layers.
            copy.gameObject.layer = 0;
            poses[original] = copy;
        }
        foreach (Renderer original in source.GetComponentsInChildren<Renderer>(true))
        {
            if (!poses.TryGetValue(original.transform, out Transform copy)) continue;
            Renderer clone = null;
            SkinnedMeshRenderer sourceSkinned = original as SkinnedMeshRenderer;
            if (sourceSkinned != null)
            {
                SkinnedMeshRenderer newSkinned = copy.gameObject.AddComponent<SkinnedMeshRenderer>();
                newSkinned.sharedMesh = sourceSkinned.sharedMesh;
                newSkinned.localBounds = sourceSkinned.localBounds;
                // Bones follow the copied poses; keep skinning updated even when
                // the renderer is off-screen.
                newSkinned.updateWhenOffscreen = true;
                Transform[] bones = new Transform[sourceSkinned.bones.Length];
                // Bones that are null or have no copy stay null in the new array, keeping its
                // indices aligned with the mesh's bone weights.
                for (int i = 0; i < bones.Length; ++i) if (sourceSkinned.bones[i] != null) poses.TryGetValue(sourceSkinned.bones[i], out bones[i]);
                newSkinned.bones = bones;
                if (sourceSkinned.rootBone != null && poses.TryGetValue(sourceSkinned.rootBone, out Transform rootBone)) newSkinned.rootBone = rootBone;
                clone = newSkinned;
            }
            else
            {
                MeshFilter filter = original.GetComponent<MeshFilter>();
                if (filter != null)
                {
                    copy.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    clone = copy.gameObject.AddComponent<MeshRenderer>();
                }
            }
            // Materials are shared with the source, not instanced, so edits to them show on both
            // kerbals.
            if (clone != null) { clone.sharedMaterials = original.sharedMaterials; renderers.Add(clone); }
        }
        if (source.kerbalCam != null)
        {
            portrait = source.kerbalCam.gameObject.AddComponent<KDAPortraitRender>();
            portrait.Crew = source;
        }
    }

    private void LateUpdate()
    {
        if (Seat == null || Seat.part == null || Seat.part.internalModel == null) { Clear(); return; }
        List<InternalSeat> seats = Seat.part.internalModel.seats;
        // Only the first seat's kerbal is mirrored; other seats are ignored.
        Kerbal live = seats.Count == 0 ? null : seats[0].kerbalRef;
        if (live == null) { Clear(); return; }
        if (source != live) Build(live);
        // Show the clone only with the flight camera.
        bool flightCamera = CameraManager.Instance == null || CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.Flight;
        root.SetActive(flightCamera);
        if (!flightCamera) return;
        source.SetVisibleInPortrait(Seat.vessel == FlightGlobals.ActiveVessel);
        // Only the root is converted from internal to world space; children keep local values, so
        // the loop below skips the source root to leave this world pose intact.
        root.transform.position = InternalSpace.InternalToWorld(source.transform.position);
        root.transform.rotation = InternalSpace.InternalToWorld(source.transform.rotation);
        root.transform.localScale = source.transform.localScale;
        foreach (KeyValuePair<Transform, Transform> pair in poses)
            if (pair.Key != null && pair.Value != null && pair.Key != source.transform)
            {
                pair.Value.localPosition = pair.Key.localPosition;
                pair.Value.localRotation = pair.Key.localRotation;
                pair.Value.localScale = pair.Key.localScale;
            }
        foreach (Renderer r in renderers)
            if (r != null) r.enabled = !IsHelmet(r.transform, root.transform) || source.showHelmet;
    }

    /// <summary>
    /// Walks up from child to stop, excluding stop itself, with a case-insensitive name match; a
    /// renderer under "HelmetVisor" returns true.
    /// </summary>
    public static bool IsHelmet(Transform child, Transform stop)
    {
        for (Transform t = child; t != null && t != stop; t = t.parent)
            if (t.name.ToLowerInvariant().Contains("helmet")) return true;
        return false;
    }

    private void OnDestroy() { Clear(); }
}
