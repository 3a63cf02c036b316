/*
 * Adds hidden, shadow-only companion renderers for meshes whose alpha-test material has no
 * ShadowCaster pass, so that cut-out geometry still casts shadows. It also lowers those materials'
 * render queues when a camera renders deferred. Ensure is the entry point: it finds or adds the
 * component on a part and builds it once. Build walks every mesh of the part's vessel, fixes
 * queues, and creates Standard-shader cutout copies of the materials on a child object that shares
 * the source mesh. LateUpdate keeps each companion's visibility in step with its source, and
 * OnDestroy frees every object and material Build created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class KDAExteriorDepth : MonoBehaviour
{
    /// <summary>
    /// Pairs each source renderer with its depth renderer so that LateUpdate can mirror visibility.
    /// </summary>
    private readonly List<Companion> companions = new List<Companion>();
    /// <summary>
    /// Every material Build creates, including the shared invisible one; OnDestroy destroys them.
    /// </summary>
    private readonly List<Material> owned = new List<Material>();
    private readonly List<GameObject> objects = new List<GameObject>();
    /// <summary>
    /// One shared cutout material that fills every slot that needs no depth; it is created lazily
    /// on the first such slot.
    /// </summary>
    private Material invisible;
    /// <summary>
    /// Set first in Build, so an early return there still stops later Ensure calls from retrying.
    /// </summary>
    private bool built;

    public int MaterialCount { get; private set; }
    public int QueueCorrections { get; private set; }

    /// <summary>
    /// True only for the alpha-test shader when FindPass found no ShadowCaster pass, which gives a
    /// negative index.
    /// </summary>
    public static bool NeedsDepth(string shader, int shadowPass)
    {
        return shader == "Resurfaced/StandardAlphaTest" && shadowPass < 0;
    }

    /// <summary>
    /// Example: deferred with queue 2600 gives 2450, while 2500 or 3000 stay as they are; in
    /// forward rendering every queue is kept.
    /// </summary>
    public static int ColorQueue(int original, bool deferred)
    {
        // TRANSPARENT geometry and all later queues stay untouched.
        return deferred && original > 2500 && original < 3000 ? 2450 : original;
    }

    /// <summary>
    /// Returns 0 for null; otherwise it returns the count from the single build, and repeated calls
    /// never rebuild.
    /// </summary>
    public static int Ensure(Part body)
    {
        if (body == null) return 0;
        KDAExteriorDepth existing = body.GetComponent<KDAExteriorDepth>();
        if (existing == null) existing = body.gameObject.AddComponent<KDAExteriorDepth>();
        if (!existing.built) existing.Build(body);
        return existing.QueueCorrections;
    }

    /// <summary>
    /// One enabled, active, non-reflection camera whose actual path is deferred is enough.
    /// </summary>
    private static bool UsesDeferred()
    {
        foreach (Camera camera in Camera.allCameras)
        {
            if (camera != null && camera.enabled && camera.gameObject.activeInHierarchy &&
                camera.cameraType != CameraType.Reflection && (
                camera.actualRenderingPath == RenderingPath.DeferredShading ||
                camera.actualRenderingPath == RenderingPath.DeferredLighting))
                return true;
        }
        return false;
    }

    private void Build(Part body)
    {
        built = true;
        // Sampled once, so later camera changes do not re-run the queue fix.
        bool deferred = UsesDeferred();
        Shader standard = Shader.Find("Standard");
        if (standard == null) return;

        // Mandatory pass probe: never create invisible material for a pipeline
        // that cannot render it.
        Material probe = new Material(standard);
        // The probe checks that Standard can render shadows and is destroyed on both paths.
        if (probe.FindPass("ShadowCaster") < 0)
        {
            Destroy(probe);
            return;
        }
        Destroy(probe);

        // renderers skips a renderer met twice, and seen applies the queue fix once per shared
        // material, so QueueCorrections counts materials rather than slots.
        HashSet<MeshRenderer> renderers = new HashSet<MeshRenderer>();
        HashSet<Material> seen = new HashSet<Material>();
        // Without a vessel only this part is scanned; otherwise every part of the vessel is
        // scanned.
        List<Part> parts = body.vessel == null ? new List<Part> { body } : body.vessel.parts;
        foreach (Part part in parts)
        {
            MeshFilter[] filters = part.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter filter in filters)
            {
                MeshRenderer source = filter.GetComponent<MeshRenderer>();
                // Skips renderers with no mesh, those on layer 16, and those already handled.
                if (source == null || filter.sharedMesh == null ||
                    source.gameObject.layer == 16 || !renderers.Add(source)) continue;

                Material[] materials = source.sharedMaterials;
                bool masked = false;
                foreach (Material material in materials)
                {
                    if (material == null || material.shader == null) continue;
                    // masked becomes true if any slot needs depth, but the queue fix below applies
                    // to every alpha-test material whether or not it has a shadow pass.
                    if (NeedsDepth(material.shader.name, material.FindPass("ShadowCaster")))
                        masked = true;
                    if (material.shader.name == "Resurfaced/StandardAlphaTest" && seen.Add(material))
                    {
                        int queue = ColorQueue(material.renderQueue, deferred);
                        if (queue != material.renderQueue)
                        {
                            material.renderQueue = queue;
                            QueueCorrections++;
                        }
                    }
                }
                // No companion is made when nothing needs depth or the source casts no shadows.
                if (!masked || source.shadowCastingMode == ShadowCastingMode.Off) continue;

                // Same length as the source array, so submesh i keeps material slot i.
                Material[] depth = new Material[materials.Length];
                for (int i = 0; i < depth.Length; i++)
                {
                    Material sourceMaterial = materials[i];
                    if (sourceMaterial == null || sourceMaterial.shader == null ||
                        !NeedsDepth(sourceMaterial.shader.name,
                        sourceMaterial.FindPass("ShadowCaster")))
                    {
                        // The invisible material has colour alpha 0, below the 0.5 cutoff, so
                        // these submeshes are clipped and write no depth.
                        if (invisible == null)
                        {
                            invisible = CreateMasked(standard);
                            invisible.name = "KDA masked-out depth slot";
                            invisible.mainTexture = Texture2D.blackTexture;
                            invisible.color = Color.clear;
                            invisible.SetFloat("_Cutoff", 0.5f);
                            owned.Add(invisible);
                        }
                        depth[i] = invisible;
                        continue;
                    }
                    // Copies the texture, tiling, tint and cutoff, taking _AlphaCutoff when
                    // present and 0.5 otherwise.
                    Material material = CreateMasked(standard);
                    material.name = "KDA masked depth " + sourceMaterial.name;
                    material.mainTexture = sourceMaterial.mainTexture;
                    material.mainTextureScale = sourceMaterial.mainTextureScale;
                    material.mainTextureOffset = sourceMaterial.mainTextureOffset;
                    material.color = sourceMaterial.HasProperty("_Color") ? sourceMaterial.color : Color.white;
                    material.SetFloat("_Cutoff", sourceMaterial.HasProperty("_AlphaCutoff") ?
                        sourceMaterial.GetFloat("_AlphaCutoff") : 0.5f);
                    material.renderQueue = 2450;
                    owned.Add(material);
                    depth[i] = material;
                    // Counts only per-source copies, not the shared invisible material.
                    MaterialCount++;
                }
                // A child at local identity under the filter with the same layer and mesh, so it
                // follows the source transform exactly.
                GameObject go = new GameObject("KDA masked exterior depth");
                go.layer = source.gameObject.layer;
                go.transform.SetParent(filter.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer depthRenderer = go.AddComponent<MeshRenderer>();
                depthRenderer.sharedMaterials = depth;
                depthRenderer.shadowCastingMode = ShadowCastingMode.On;
                depthRenderer.receiveShadows = false;
                // Initial visibility is copied here, and LateUpdate keeps it in sync afterwards.
                depthRenderer.enabled = source.enabled;
                depthRenderer.forceRenderingOff = source.forceRenderingOff;
                objects.Add(go);
                companions.Add(new Companion { Source = source, Depth = depthRenderer });
            }
        }
        // Logs only when a companion material was made or a queue was changed.
        if (MaterialCount > 0 || QueueCorrections > 0)
        {
            Debug.Log("[KDARENDER] Masked depth/shadows=" + MaterialCount +
                ", deferred queue fixes=" + QueueCorrections +
                ", deferred=" + deferred + " for " +
                (body.partInfo == null ? body.name : body.partInfo.name));
        }
    }

    /// <summary>
    /// Turns Standard into an opaque-blend cutout (mode 1, alpha test keyword, ZWrite on, One/Zero
    /// blending) and disables its forward, deferred and meta passes, so the material does not
    /// render colour.
    /// </summary>
    private static Material CreateMasked(Shader shader)
    {
        Material material = new Material(shader);
        material.SetFloat("_Mode", 1f);
        material.SetOverrideTag("RenderType", "TransparentCutout");
        material.SetInt("_SrcBlend", (int)BlendMode.One);
        material.SetInt("_DstBlend", (int)BlendMode.Zero);
        material.SetInt("_ZWrite", 1);
        material.DisableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.EnableKeyword("_ALPHATEST_ON");
        string[] passes = { "FORWARD", "FORWARD_DELTA", "DEFERRED", "META",
            "ForwardBase", "ForwardAdd", "Deferred", "Meta" };
        foreach (string pass in passes)
            material.SetShaderPassEnabled(pass, false);
        material.renderQueue = 2450;
        return material;
    }

    private void LateUpdate()
    {
        // Runs every frame; pairs whose source or depth renderer has been destroyed are skipped,
        // not removed.
        foreach (Companion pair in companions)
        {
            if (pair.Source != null && pair.Depth != null)
            {
                pair.Depth.enabled = pair.Source.enabled;
                pair.Depth.forceRenderingOff = pair.Source.forceRenderingOff;
            }
        }
    }

    private void OnDestroy()
    {
        foreach (GameObject go in objects)
            if (go != null) Destroy(go);
        foreach (Material material in owned)
            if (material != null) Destroy(material);
    }

    private sealed class Companion
    {
        public MeshRenderer Source;
        public MeshRenderer Depth;
    }
}
