/*
 * Builds a proxy of the Body part's visible surfaces inside internal space so the car body can be
 * seen from inside while the IVA camera sits on a KDARaceSeat part of Body's vessel. LateUpdate
 * builds the shell lazily on the first qualifying frame, then shows or hides it each frame, aligns
 * it to Body and retints the windows. Build sends each surface group either to AddWindows, which
 * makes inward window panels split by facing direction, or to Copy and Surface, which make a
 * double-sided copy with replacement materials, and then Floor adds two panels. Every mesh,
 * material and mask texture created is tracked so Clear can destroy it; Clear runs before each
 * build, after a failed build and on destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Inward-facing proxy for body surfaces only while a race seat is active.</summary>
public sealed class KDAInteriorShell : MonoBehaviour
{
    /// <summary>
    /// Counts renderers created: one per Add call and one per window group. Build fails when it is
    /// still zero.
    /// </summary>
    public int MeshCount { get; private set; }
    public int TriangleCount { get; private set; }
    public int GlassGroupsSkipped { get; private set; }
    public int WindowCount => windows.Count;
    public int WindowTriangles { get; private set; }
    public int MaskCount => masks.Count;
    /// <summary>
    /// Only gates visibility. While the seat view is active, the shell is still built and aligned
    /// each frame when this is false.
    /// </summary>
    public bool Display = true;
    public Part Body;
    GameObject root;
    /// <summary>
    /// Set when Build throws. Clear does not reset it, so after one failure LateUpdate never tries
    /// to build again.
    /// </summary>
    bool failed;
    readonly List<Mesh> meshes = new List<Mesh>();
    readonly List<Material> materials = new List<Material>();
    /// <summary>
    /// Cutout masks keyed by source texture, so each texture is read back once per build. Clear
    /// destroys and empties it.
    /// </summary>
    readonly Dictionary<Texture, Texture2D> masks = new Dictionary<Texture, Texture2D>();
    /// <summary>
    /// Kept apart from masks because window masks are downscaled and bilinear, so the same source
    /// can yield a different texture.
    /// </summary>
    readonly Dictionary<Texture, Texture2D> windowMasks = new Dictionary<Texture, Texture2D>();
    readonly List<Window> windows = new List<Window>();

    /// <summary>
    /// One per facing group of a window submesh. Center is the area-weighted centroid and Normal
    /// the area-weighted mean inward normal, both in Body's local frame.
    /// </summary>
    sealed class Window
    {
        public MeshRenderer Renderer;
        public Vector3 Center, Normal;
        public MaterialPropertyBlock Properties = new MaterialPropertyBlock();
    }
    /// <summary>
    /// Vertex bounds of the copied body surfaces in Body's local frame, grown only by Copy and read
    /// by Floor. Window vertices are not included.
    /// </summary>
    Bounds bounds;
    bool hasBounds;

    public bool Visible => root != null && root.activeSelf;
    public GameObject ShellRoot => root;

    void LateUpdate()
    {
        if (Body == null || Body.vessel == null || CameraManager.Instance == null) return;
        CameraManager camera = CameraManager.Instance;
        Kerbal occupant = camera.IVACameraActiveKerbal;
        bool show = camera.currentCameraMode == CameraManager.CameraMode.IVA
            && occupant != null
            && occupant.InPart != null
            && occupant.InPart.vessel == Body.vessel
            && occupant.InPart.FindModuleImplementing<KDARaceSeat>() != null;
        // Builds under the occupant's part, which has a KDARaceSeat. A failed build leaves root
        // null, so the next line returns.
        if (show && root == null && !failed) Build(occupant.InPart);
        if (root == null) return;
        // Runs before the show check so the shell is hidden as soon as the seat view ends.
        root.SetActive(show && Display);
        if (!show) return;
        root.transform.position = InternalSpace.WorldToInternal(Body.transform.position);
        root.transform.rotation = InternalSpace.WorldToInternal(Body.transform.rotation);
        // Vertices are stored in Body's local units, so lossyScale restores their world size.
        root.transform.localScale = Body.transform.lossyScale;
        UpdateWindows();
    }

    /// <summary>
    /// A case-insensitive match on shader or material name. One hit on any material sends the whole
    /// renderer down the window path in Build.
    /// </summary>
    static bool Glass(Material material)
    {
        string shader = material.shader == null ? "" : material.shader.name.ToLowerInvariant();
        string name = material.name.ToLowerInvariant();
        return shader.Contains("translucent") || shader.Contains("transparent")
            || name.Contains("carwindows") || name.Contains("fixtureglass");
    }

    /// <summary>
    /// Decides which submeshes of a glass renderer become panels. Null materials and names with
    /// "fixtureglass" return false, and those submeshes get no panel.
    /// </summary>
    static bool CabinWindow(Material material)
    {
        return material != null
            && material.name.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0
            && material.name.IndexOf("fixtureglass", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Blits the source to a temporary render texture and reads it back, so unreadable textures
    /// work. RGB is then forced to white, leaving alpha as window coverage. A null source gives
    /// full coverage.
    /// </summary>
    Texture WindowMask(Texture source)
    {
        if (source == null) return Texture2D.whiteTexture;
        Texture2D cached;
        if (windowMasks.TryGetValue(source, out cached)) return cached;
        // The longer side is capped at 512 and smaller textures keep their size. For example,
        // 2048x1024 gives a scale of 0.25, so 512x256.
        float scale = Mathf.Min(1f, 512f / Mathf.Max(source.width, source.height));
        int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
        int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
        // The active render texture is restored in finally and the temporary one is always
        // released, even when a step throws.
        RenderTexture previous = RenderTexture.active;
        RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        Texture2D output = null;
        try
        {
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            output = new Texture2D(width, height, TextureFormat.RGBA32, true);
            output.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            output.Apply();
            Color32[] texels = output.GetPixels32();
            for (int i = 0; i < texels.Length; i++)
                texels[i].r = texels[i].g = texels[i].b = 255;
            output.SetPixels32(texels);
            output.wrapMode = source.wrapMode;
            output.filterMode = FilterMode.Bilinear;
            output.name = "KDA cabin window coverage";
            // Recomputes mipmaps and drops the CPU copy; the texels are not needed after this.
            output.Apply(true, true);
            windowMasks[source] = output;
            return output;
        }
        catch
        {
            // The texture is not cached yet, so it is destroyed here before the exception reaches
            // Build.
            if (output != null) UnityEngine.Object.Destroy(output);
            throw;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>
    /// Each window submesh gets its own material, tracked for Clear. Its base alpha of 0.075 is the
    /// same minimum that UpdateWindows writes.
    /// </summary>
    Material WindowMaterial(Material original)
    {
        Shader shader = Shader.Find("KSP/Alpha/Translucent Specular");
        // This propagates to Build's catch and fails the whole shell.
        if (shader == null) throw new InvalidOperationException("Stock translucent cabin glass shader unavailable");
        Material material = new Material(shader);
        material.name = "KDA cabin glass " + original.name;
        materials.Add(material);
        material.mainTexture = WindowMask(original.mainTexture);
        material.mainTextureScale = original.mainTextureScale;
        material.mainTextureOffset = original.mainTextureOffset;
        material.color = new Color(0.55f, 0.64f, 0.68f, 0.075f);
        if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(0.22f, 0.24f, 0.25f));
        if (material.HasProperty("_Shininess")) material.SetFloat("_Shininess", 0.8f);
        // 3000 is the start of Unity's transparent queue, so the glass draws after opaque
        // geometry.
        material.renderQueue = 3000;
        return material;
    }

    /// <summary>
    /// Moves a glass renderer's mesh into Body's local frame with normals flipped inward, then
    /// splits each cabin-window submesh into up to six meshes by dominant normal axis.
    /// </summary>
    void AddWindows(MeshFilter filter, Material[] originals)
    {
        Mesh source = filter.sharedMesh;
        Vector3[] rawVertices = source.vertices;
        Vector3[] rawNormals = source.normals;
        Vector2[] rawUV = source.uv;
        Matrix4x4 frame = Body.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
        // The inverse transpose keeps normals perpendicular to surfaces under non-uniform scale.
        Matrix4x4 normalMatrix = frame.inverse.transpose;
        Vector3[] vertices = new Vector3[rawVertices.Length], normals = new Vector3[rawVertices.Length];
        for (int i = 0; i < rawVertices.Length; i++)
        {
            vertices[i] = frame.MultiplyPoint3x4(rawVertices[i]);
            // When the mesh has no per-vertex normals these are zero, and the per-triangle
            // fallback below and RecalculateNormals later take over.
            normals[i] = rawNormals.Length == rawVertices.Length ? -normalMatrix.MultiplyVector(rawNormals[i]).normalized : Vector3.zero;
        }
        // Stops at whichever is shorter, the material array or the submesh count.
        for (int submesh = 0; submesh < originals.Length && submesh < source.subMeshCount; submesh++)
        {
            if (!CabinWindow(originals[submesh])) continue;
            Material shared = WindowMaterial(originals[submesh]);
            int[] triangles = source.GetTriangles(submesh);
            // Groups are +X, -X, +Y, -Y, +Z, -Z. Each becomes its own renderer so its tint can
            // follow the viewing angle.
            var groups = new List<int>[6];
            var sums = new Vector3[6];
            var normalSums = new Vector3[6];
            var areas = new float[6];
            for (int i = 0; i < 6; i++) groups[i] = new List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 cross = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                // This is twice the triangle area. It is used only as a relative weight, so the
                // factor cancels in the averages.
                float area = cross.magnitude;
                if (area < 1e-10f) continue;
                Vector3 supplied = normals[a] + normals[b] + normals[c];
                Vector3 normal = supplied.normalized;
                // If the supplied normals are missing or cancel out, the winding normal is used.
                // It is negated unless the frame mirrors geometry.
                if (normal.sqrMagnitude < 0.5f) normal = (frame.determinant < 0f ? cross : -cross).normalized;
                int axis = Mathf.Abs(normal.x) >= Mathf.Abs(normal.y) && Mathf.Abs(normal.x) >= Mathf.Abs(normal.z)
                    ? 0 : (Mathf.Abs(normal.y) >= Mathf.Abs(normal.z) ? 1 : 2);
                // For example, normal (0.2, -0.9, 0.3) has y dominant, so axis 1, and it is
                // negative, so group 3.
                int group = axis * 2 + (normal[axis] < 0f ? 1 : 0);
                groups[group].Add(a);
                // Swapping b and c reverses the winding so faces show from inside. A mirroring
                // frame (negative determinant) already reverses it, so the order is kept.
                groups[group].Add(frame.determinant < 0f ? b : c);
                groups[group].Add(frame.determinant < 0f ? c : b);
                // Dividing by areas later gives the area-weighted centroid. Weights 1 and 3 put
                // the centre three quarters of the way toward the second triangle's centroid.
                sums[group] += (vertices[a] + vertices[b] + vertices[c]) * (area / 3f);
                normalSums[group] += normal * area;
                areas[group] += area;
            }
            for (int group = 0; group < 6; group++)
            {
                if (groups[group].Count == 0) continue;
                Mesh mesh = new Mesh();
                mesh.name = "KDA inward cabin glass";
                // Meshes over 65535 vertices need 32-bit indices.
                if (vertices.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Every group mesh carries the full vertex array; only the triangle list differs.
                mesh.vertices = vertices;
                mesh.normals = normals;
                if (rawUV.Length == rawVertices.Length) mesh.uv = rawUV;
                mesh.triangles = groups[group].ToArray();
                if (rawNormals.Length != rawVertices.Length) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                meshes.Add(mesh);

                GameObject go = new GameObject("KDA cabin window " + filter.name + " " + group);
                go.layer = 16;
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = shared;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                windows.Add(new Window { Renderer = renderer, Center = sums[group] / areas[group], Normal = normalSums[group].normalized });
                MeshCount++;
                TriangleCount += groups[group].Count / 3;
                WindowTriangles += groups[group].Count / 3;
            }
        }
    }

    /// <summary>
    /// Sets each window's alpha from the angle between the eye ray and its normal. Head-on (facing
    /// 1) gives 0.075, grazing gives 0.18, and facing 0.5 gives 0.075 + 0.105 × 0.25 ≈ 0.101.
    /// </summary>
    void UpdateWindows()
    {
        if (InternalCamera.Instance == null) return;
        // Moves the eye into root's local space, the frame that Center and Normal use.
        Vector3 eye = root.transform.InverseTransformPoint(InternalCamera.Instance.transform.position);
        foreach (Window window in windows)
        {
            float facing = Mathf.Abs(Vector3.Dot((eye - window.Center).normalized, window.Normal));
            float edge = 1f - Mathf.Clamp01(facing), alpha = 0.075f + 0.105f * edge * edge;
            window.Properties.SetColor("_Color", new Color(0.55f, 0.64f, 0.68f, alpha));
            // A property block lets windows that share one material get different alphas.
            window.Renderer.SetPropertyBlock(window.Properties);
        }
    }

    /// <summary>
    /// Same readback as WindowMask, but at full size and keeping the source filter mode. Surface
    /// uses it for cutout paint and chrome, so holes survive while the colour is flattened.
    /// </summary>
    Texture2D Mask(Texture texture)
    {
        if (texture == null) return null;
        Texture2D cached;
        if (masks.TryGetValue(texture, out cached)) return cached;
        RenderTexture previous = RenderTexture.active;
        RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
        Texture2D output = null;
        try
        {
            Graphics.Blit(texture, rt);
            RenderTexture.active = rt;
            output = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, true);
            output.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            output.Apply();
            Color32[] texels = output.GetPixels32();
            for (int i = 0; i < texels.Length; i++) texels[i].r = texels[i].g = texels[i].b = 255;
            output.SetPixels32(texels);
            output.wrapMode = texture.wrapMode;
            output.filterMode = texture.filterMode;
            output.name = "KDA interior original cutout mask";
            output.Apply(true, true);
            masks[texture] = output;
            return output;
        }
        catch
        {
            if (output != null) UnityEngine.Object.Destroy(output);
            throw;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>
    /// Chooses a cutoff shader when the source shader name mentions "cut" or "alphatest", otherwise
    /// a diffuse one. A missing shader throws into Build's catch.
    /// </summary>
    Material Surface(Material original)
    {
        string shaderName = original.shader == null ? "" : original.shader.name;
        bool cutout = shaderName.IndexOf("cut", StringComparison.OrdinalIgnoreCase) >= 0
            || shaderName.IndexOf("alphatest", StringComparison.OrdinalIgnoreCase) >= 0;
        Shader shader = Shader.Find(cutout ? "KSP/Alpha/Cutoff Bumped" : "KSP/Diffuse");
        if (shader == null) throw new InvalidOperationException("Stock KSP interior shader unavailable");
        Material material = new Material(shader);
        material.name = "KDA inner " + original.name;
        materials.Add(material);
        if (original.HasProperty("_MainTex"))
        {
            material.mainTexture = original.mainTexture;
            material.mainTextureScale = original.mainTextureScale;
            material.mainTextureOffset = original.mainTextureOffset;
        }
        // Paint and chrome are replaced by a near-black colour. A cutout material keeps its alpha
        // through Mask, and any other gets a white texture.
        bool chrome = original.name.IndexOf("carpaint", StringComparison.OrdinalIgnoreCase) >= 0
            || original.name.IndexOf("chrome", StringComparison.OrdinalIgnoreCase) >= 0;
        if (chrome)
        {
            material.mainTexture = cutout ? Mask(original.mainTexture) : Texture2D.whiteTexture;
            material.color = new Color(0.035f, 0.035f, 0.035f, 1f);
        }
        else
        {
            material.color = original.HasProperty("_Color") ? original.color : Color.white;
        }
        // The cutoff comes from _AlphaCutoff, then _Cutoff, else 0.45.
        if (material.HasProperty("_Cutoff"))
            material.SetFloat("_Cutoff", original.HasProperty("_AlphaCutoff") ? original.GetFloat("_AlphaCutoff") : (original.HasProperty("_Cutoff") ? original.GetFloat("_Cutoff") : 0.45f));
        return material;
    }

    /// <summary>
    /// Makes a double-sided copy. The first half of the vertices keeps the transformed normals; the
    /// second half repeats the positions with negated normals and reversed winding. In a 100-vertex
    /// mesh, triangle (0,1,2) also yields (100,102,101).
    /// </summary>
    Mesh Copy(Mesh source, Matrix4x4 frame)
    {
        Vector3[] sourceVertices = source.vertices;
        Vector3[] sourceNormals = source.normals;
        Vector2[] uv = source.uv;
        Vector3[] vertices = new Vector3[sourceVertices.Length * 2];
        Vector3[] normals = new Vector3[vertices.Length];
        Vector2[] uvs = new Vector2[vertices.Length];
        Matrix4x4 normalMatrix = frame.inverse.transpose;
        for (int i = 0; i < sourceVertices.Length; i++)
        {
            vertices[i] = vertices[i + sourceVertices.Length] = frame.MultiplyPoint3x4(sourceVertices[i]);
            // Missing normals become Vector3.up as a placeholder.
            Vector3 normal = sourceNormals.Length == sourceVertices.Length ? normalMatrix.MultiplyVector(sourceNormals[i]).normalized : Vector3.up;
            normals[i] = normal;
            normals[i + sourceVertices.Length] = -normal;
            // Without a full UV set, every UV stays zero.
            if (uv.Length == sourceVertices.Length) uvs[i] = uvs[i + sourceVertices.Length] = uv[i];
            // Only the first half is added because the second half repeats the same positions.
            if (!hasBounds) { bounds = new Bounds(vertices[i], Vector3.zero); hasBounds = true; }
            else bounds.Encapsulate(vertices[i]);
        }
        Mesh mesh = new Mesh();
        mesh.name = "KDA inward body surfaces";
        if (vertices.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.subMeshCount = source.subMeshCount;
        for (int m = 0; m < source.subMeshCount; m++)
        {
            int[] triangles = source.GetTriangles(m);
            int[] doubled = new int[triangles.Length * 2];
            Array.Copy(triangles, doubled, triangles.Length);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                doubled[triangles.Length + i] = triangles[i] + sourceVertices.Length;
                doubled[triangles.Length + i + 1] = triangles[i + 2] + sourceVertices.Length;
                doubled[triangles.Length + i + 2] = triangles[i + 1] + sourceVertices.Length;
            }
            mesh.SetTriangles(doubled, m);
            // Counts both sides.
            TriangleCount += doubled.Length / 3;
        }
        mesh.RecalculateBounds();
        meshes.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// Every shell object goes on layer 16 under root, with shadows off.
    /// </summary>
    void Add(string name, Mesh mesh, Material[] surfaces)
    {
        GameObject go = new GameObject(name);
        go.layer = 16;
        go.transform.SetParent(root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = surfaces;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        MeshCount++;
    }

    /// <summary>
    /// A two-sided quad with corners in order a, b, c, d. The normal comes from a, b, c, and the
    /// second set of four vertices has reversed winding.
    /// </summary>
    void Panel(string name, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Material material)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = new[] { a, b, c, d, a, b, c, d };
        Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
        mesh.normals = new[] { normal, normal, normal, normal, -normal, -normal, -normal, -normal };
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6 };
        mesh.RecalculateBounds();
        meshes.Add(mesh);
        TriangleCount += 4;
        Add(name, mesh, new[] { material });
    }

    /// <summary>
    /// Spans every race seat on the vessel: from the lowest seat y minus 0.65 to the highest plus
    /// 0.85, at the largest seat z plus 0.035. For one seat at y 0.2 and z -0.3, this gives y from
    /// -0.45 to 1.05 at z -0.265.
    /// </summary>
    void Floor()
    {
        if (!hasBounds) return;
        float seatY = float.PositiveInfinity, legY = float.NegativeInfinity, seatZ = float.NegativeInfinity;
        foreach (Part part in Body.vessel.parts)
        {
            if (part.FindModuleImplementing<KDARaceSeat>() == null) continue;
            Vector3 p = Body.transform.InverseTransformPoint(part.transform.position);
            seatY = Mathf.Min(seatY, p.y - 0.65f); legY = Mathf.Max(legY, p.y + 0.85f); seatZ = Mathf.Max(seatZ, p.z + 0.035f);
        }
        // No race seat on the vessel means no floor.
        if (float.IsInfinity(seatY)) return;
        // Keeps the ends 0.1 inside the body bounds. In the example above, a bounds top of 1
        // clamps 1.05 to 0.9.
        seatY = Mathf.Max(seatY, bounds.min.y + 0.1f);
        legY = Mathf.Min(legY, bounds.max.y - 0.1f);
        // The panels cover 86% of the body's x extent.
        float x0 = bounds.min.x * .86f, x1 = bounds.max.x * .86f;
        Material material = new Material(Shader.Find("KSP/Diffuse")) { name = "KDA cabin floor", color = new Color(.025f, .025f, .025f) };
        materials.Add(material);
        Panel("KDA cabin floor", new Vector3(x0, seatY, seatZ), new Vector3(x1, seatY, seatZ), new Vector3(x1, legY, seatZ), new Vector3(x0, legY, seatZ), material);
        // Stands at the floor's legY end and reaches 0.38 toward negative z.
        Panel("KDA lower firewall", new Vector3(x0, legY, seatZ), new Vector3(x1, legY, seatZ), new Vector3(x1, legY, seatZ - .38f), new Vector3(x0, legY, seatZ - .38f), material);
    }

    void Build(Part seat)
    {
        // Releases anything left from an earlier build first.
        Clear();
        root = new GameObject("KDA interior body shell");
        root.layer = 16;
        root.transform.SetParent(seat.internalModel.transform, false);
        try
        {
            foreach (MeshFilter filter in Body.GetComponentsInChildren<MeshFilter>(true))
            {
                // Keeps only filters whose nearest Part is Body, whose name contains "_body" and
                // that have a mesh.
                if (filter.GetComponentInParent<Part>() != Body || filter.name.IndexOf("_body", StringComparison.OrdinalIgnoreCase) < 0 || filter.sharedMesh == null) continue;
                bool separate = false;
                // Skips anything under a Fixtures, RigidHardware or KDASuspension_ ancestor.
                for (Transform p = filter.transform.parent; p != null && p != Body.transform; p = p.parent)
                    if (p.name == "Fixtures" || p.name == "RigidHardware" || p.name.StartsWith("KDASuspension_")) separate = true;
                if (separate) continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null) continue;
                Material[] surfaces = renderer.sharedMaterials;
                bool skip = false;
                // A single null or glass material diverts the whole renderer to the window path
                // and counts it in GlassGroupsSkipped.
                foreach (Material s in surfaces) if (s == null || Glass(s)) skip = true;
                if (skip) { AddWindows(filter, surfaces); GlassGroupsSkipped++; continue; }
                Material[] inward = new Material[surfaces.Length];
                for (int i = 0; i < inward.Length; i++) inward[i] = Surface(surfaces[i]);
                Add(filter.name, Copy(filter.sharedMesh, Body.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix), inward);
            }
            // Window groups count here too, so a body with only glass still builds.
            if (MeshCount == 0) throw new InvalidOperationException("No supported body surface groups");
            Floor();
            // Starts hidden; LateUpdate decides visibility on the same frame.
            root.SetActive(false);
            Debug.Log("[KDAINTERIOR] Built " + Body.partInfo.name + " meshes=" + MeshCount + " triangles=" + TriangleCount + " windows=" + WindowCount + " windowTriangles=" + WindowTriangles + " skippedGlass=" + GlassGroupsSkipped + " masks=" + MaskCount + " colliders=0");
        }
        catch (Exception exception)
        {
            Debug.LogError("[KDAINTERIOR] Shell unavailable: " + exception.Message);
            // Tears down partial output, and failed stops retries every frame.
            Clear();
            failed = true;
        }
    }

    /// <summary>
    /// Destroys every tracked object and resets counters and bounds, but not failed.
    /// </summary>
    void Clear()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        foreach (Mesh mesh in meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        foreach (Material material in materials) if (material != null) UnityEngine.Object.Destroy(material);
        foreach (Texture2D mask in masks.Values) if (mask != null) UnityEngine.Object.Destroy(mask);
        foreach (Texture2D mask in windowMasks.Values) if (mask != null) UnityEngine.Object.Destroy(mask);
        meshes.Clear(); materials.Clear(); masks.Clear(); windowMasks.Clear(); windows.Clear();
        MeshCount = TriangleCount = GlassGroupsSkipped = WindowTriangles = 0;
        hasBounds = false;
    }

    void OnDestroy() { Clear(); }
}
