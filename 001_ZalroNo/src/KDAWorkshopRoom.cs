/*
 * Builds a closed, furnished garage interior out of generated primitives, quad panels, a torus
 * mesh, text and lights under one root object, and keeps it placed under whichever vessel is being
 * edited. The constructor creates the materials, procedural textures and meshes, records each in a
 * list, and can hide the editor's own scenery and crew renderers. Update is fed the current ship:
 * it re-hides scenery on a throttled rescan and moves the room only when the ship reference, its
 * first part or its part count changes. Dispose re-enables hidden renderers with their recorded
 * state and destroys the root and every generated asset, which destroying the GameObject alone
 * would not free.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// A self-contained workshop environment for the editor. It owns no editor data.
public sealed class KDAWorkshopRoom : IDisposable
{
    /// <summary>
    /// Parent of every generated object; its world position is the only thing Update moves, so
    /// every child position below is an offset from the vehicle's footprint, with local y 0 near
    /// the floor surface.
    /// </summary>
    private GameObject root;
    /// <summary>
    /// Renderers taken over by HideScenery, each with the enabled flag it had before, used both to
    /// keep them hidden and to restore them in Dispose.
    /// </summary>
    private readonly List<State> scenery = new List<State>();
    /// <summary>
    /// These three lists own the assets made here; Dispose destroys every entry because destroying
    /// the root leaves materials, textures and meshes alive.
    /// </summary>
    private readonly List<Material> materials = new List<Material>();
    private readonly List<Texture2D> textures = new List<Texture2D>();
    private readonly List<Mesh> meshes = new List<Mesh>();
    /// <summary>
    /// Snapshot of the last ship passed to Update, its first part and its part count; Update skips
    /// repositioning while all three are unchanged.
    /// </summary>
    private ShipConstruct bound;
    private Part first;
    private int count;
    /// <summary>
    /// Real time before which HideScenery will not rescan; it starts at zero, so the first call
    /// scans immediately.
    /// </summary>
    private float nextSceneryScan;
    private Material concrete, wall, steel, green, black, lamp;
    private readonly bool hideEditorScenery;

    public GameObject Root { get { return root; } }
    /// <summary>
    /// Point 1.2 units above the room origin, which Update places just under the vehicle, so it
    /// sits near the vehicle's base.
    /// </summary>
    public Vector3 BayFocus { get { return root.transform.position + Vector3.up * 1.2f; } }

    public KDAWorkshopRoom(bool hideScenery = true)
    {
        hideEditorScenery = hideScenery;
        root = new GameObject("KDA Motorsport Workshop");
        root.layer = 0;
        // Materials are created before any geometry because every builder below assigns a shared
        // material; the two surface materials also generate their textures here.
        concrete = SurfaceMaterial(false);
        wall = SurfaceMaterial(true);
        steel = Material("Workshop steel", new Color(0.29f, 0.32f, 0.34f));
        green = Material("KDA teal", new Color(0.06f, 0.65f, 0.58f));
        black = Material("Workshop charcoal", new Color(0.19f, 0.22f, 0.24f));
        lamp = Material("White LED diffusers", new Color(3.5f, 3.7f, 4f), true);
        Material red = Material("Toolbox red", new Color(0.7f, 0.035f, 0.025f));
        Material wood = Material("Workbench wood", new Color(0.64f, 0.46f, 0.27f));
        Material trim = Material("Brushed trim", new Color(0.55f, 0.59f, 0.61f));

        // The floor cube spans y -0.265 to -0.015, so its top lies 0.015 below the root; with
        // Update's 0.02 offset the surface ends up 0.035 under the vehicle's lowest renderer.
        Box("Smooth concrete floor", new Vector3(0, -0.14f, 0), new Vector3(20, 0.25f, 22), concrete);
        Panel("Back wall", new Vector3(0, 3.75f, -11), new Vector2(20, 7.5f), Quaternion.identity, wall);
        Panel("Front wall", new Vector3(0, 3.75f, 11), new Vector2(20, 7.5f), Quaternion.Euler(0, 180, 0), wall);
        Panel("Left wall", new Vector3(-10, 3.75f, 0), new Vector2(22, 7.5f), Quaternion.Euler(0, 90, 0), wall);
        Panel("Right wall", new Vector3(10, 3.75f, 0), new Vector2(22, 7.5f), Quaternion.Euler(0, -90, 0), wall);
        Panel("Ceiling", new Vector3(0, 7.5f, 0), new Vector2(20, 22), Quaternion.Euler(90, 0, 0), steel);
        // side takes only -1 and 1, mirroring each piece across the room's centre line.
        for (int side = -1; side <= 1; side += 2)
        {
            Panel("Lower wall panels", new Vector3(side * 9.98f, 1.3f, 0), new Vector2(22, 2.6f), Quaternion.Euler(0, -side * 90, 0), black);
            Box("Teal wall stripe", new Vector3(side * 9.95f, 2.65f, 0), new Vector3(0.025f, 0.14f, 22), green);
            Box("Front teal stripe", new Vector3(0, 2.65f, side * 10.95f), new Vector3(20, 0.14f, 0.025f), green);
            Box("Parking bay edge", new Vector3(side * 2.6f, 0.003f, 0), new Vector3(0.045f, 0.01f, 7), green);
        }
        Box("Sectional door", new Vector3(0, 2.35f, -10.91f), new Vector3(8, 4.7f, 0.1f), black);
        // Six seams at heights 0.65 to 3.9 split the 4.7-high door into panels.
        for (int section = 1; section < 7; section++)
            Box("Door seam", new Vector3(0, section * 0.65f, -10.84f), new Vector3(7.95f, 0.025f, 0.025f), steel);
        Material glass = Material("Door daylight", new Color(0.65f, 0.82f, 0.9f), true);
        // Windows sit 1.9 apart from -2.85, so their centres are -2.85, -0.95, 0.95 and 2.85,
        // symmetric about x 0.
        for (int window = 0; window < 4; window++)
        {
            Box("Door window frame", new Vector3(-2.85f + window * 1.9f, 3.95f, -10.8f), new Vector3(1.65f, 0.65f, 0.06f), trim);
            Box("Door window", new Vector3(-2.85f + window * 1.9f, 3.95f, -10.75f), new Vector3(1.5f, 0.51f, 0.025f), glass);
        }
        for (int rail = -1; rail <= 1; rail += 2)
            Box("Door rail", new Vector3(rail * 4.18f, 2.4f, -10.72f), new Vector3(0.1f, 4.8f, 0.1f), trim);
        Box("Sign backing", new Vector3(0, 5.65f, -10.85f), new Vector3(10, 1.1f, 0.15f), black);
        // Text scales the lettering to 8.8 units wide, inside the 10-unit backing.
        Text("ZalroNo", new Vector3(0, 5.65f, -10.73f), 0.14f, new Color(0.4f, 1f, 0.85f));
        Box("Neon sign underline", new Vector3(0, 5.15f, -10.68f), new Vector3(7.5f, 0.035f, 0.035f), Material("Teal neon", new Color(0.2f, 3f, 2f), true));

        Box("Workbench", new Vector3(-7.2f, 1.1f, -8.8f), new Vector3(4.6f, 0.12f, 1.4f), wood);
        Box("Workbench base", new Vector3(-7.2f, 0.53f, -8.8f), new Vector3(4.4f, 1.0f, 1.25f), black);
        Box("Pegboard", new Vector3(-7.2f, 2.35f, -10.8f), new Vector3(4.8f, 1.75f, 0.08f), steel);
        // Ten tools 0.44 apart from x -9.2; tool % 3 varies shaft length in three steps and paints
        // heads 0, 3, 6 and 9 red.
        for (int tool = 0; tool < 10; tool++)
        {
            float x = -9.2f + tool * 0.44f;
            Box("Tool shaft", new Vector3(x, 2.4f, -10.69f), new Vector3(0.055f, 0.45f + (tool % 3) * 0.08f, 0.05f), trim);
            Box("Tool head", new Vector3(x, 2.68f, -10.69f), new Vector3(0.15f, 0.09f, 0.06f), tool % 3 == 0 ? red : trim);
        }
        for (int cabinet = 0; cabinet < 4; cabinet++)
        {
            Box("Cabinet face", new Vector3(-8.9f + cabinet * 1.13f, 0.55f, -8.15f), new Vector3(1.02f, 0.9f, 0.04f), steel);
            Box("Cabinet handle", new Vector3(-8.9f + cabinet * 1.13f, 0.85f, -8.1f), new Vector3(0.35f, 0.04f, 0.06f), trim);
        }
        Box("Cabinet counter", new Vector3(7.2f, 1.15f, -8.8f), new Vector3(4.6f, 0.1f, 1.4f), wood);
        Box("Lower cabinets", new Vector3(7.2f, 0.56f, -8.8f), new Vector3(4.4f, 1.1f, 1.25f), black);
        Box("Wall cabinets", new Vector3(7.2f, 3.15f, -10.35f), new Vector3(4.6f, 1.5f, 1f), black);
        for (int cabinet = 0; cabinet < 4; cabinet++)
            Box("Wall cabinet handle", new Vector3(5.6f + cabinet * 1.05f, 3.1f, -9.8f), new Vector3(0.055f, 0.35f, 0.06f), trim);

        Box("Red rolling toolbox", new Vector3(6.5f, 0.8f, -5.7f), new Vector3(1.5f, 1.3f, 0.85f), red);
        Box("Toolbox top", new Vector3(6.5f, 1.48f, -5.7f), new Vector3(1.55f, 0.08f, 0.9f), black);
        for (int drawer = 0; drawer < 6; drawer++)
            Box("Toolbox drawer handle", new Vector3(6.5f, 0.35f + drawer * 0.18f, -5.24f), new Vector3(1.25f, 0.035f, 0.035f), trim);
        for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
            Cylinder("Toolbox caster", new Vector3(6.5f + x * 0.55f, 0.18f, -5.7f + z * 0.27f), new Vector3(0.24f, 0.07f, 0.24f), Quaternion.Euler(0, 0, 90), black);
        // tire / 2 picks the row and tire % 2 the column: tire 3 lands at y 1.68 and z -4.15. The
        // 1.12 row step equals twice the outer radius 0.56 built in Tire, so the upper pair rests
        // on the lower.
        for (int tire = 0; tire < 4; tire++)
            Tire(new Vector3(8.8f, 0.56f + (tire / 2) * 1.12f, -5.3f + (tire % 2) * 1.15f));

        for (int z = -2; z <= 2; z++) Box("Ceiling crossbeam", new Vector3(0, 7.25f, z * 4.2f), new Vector3(20, 0.22f, 0.18f), black);
        for (int x = -1; x <= 1; x += 2) Box("Ceiling length beam", new Vector3(x * 5, 7.2f, 0), new Vector3(0.18f, 0.22f, 22), black);
        // x runs -1, 0, 1 here, giving three strips including a centre one, unlike the paired
        // loops around it.
        for (int x = -1; x <= 1; x++)
            Box("White LED strip", new Vector3(x * 5.2f, 7.02f, 0), new Vector3(0.12f, 0.05f, 17), lamp);
        for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
            PointLight("White workshop light", new Vector3(x * 4.2f, 5.7f, z * 4.5f), 1f, 17f, new Color(0.96f, 0.98f, 1f));
        // Directional fill light without shadows; it is a child of the root, but being directional
        // only its rotation matters.
        GameObject key = new GameObject("Soft workshop key"); key.transform.SetParent(root.transform, false);
        key.transform.localRotation = Quaternion.Euler(58, 205, 0); Light keyLight = key.AddComponent<Light>();
        keyLight.type = LightType.Directional; keyLight.intensity = 0.75f; keyLight.color = new Color(1f, .98f, .94f); keyLight.shadows = LightShadows.None;
        PointLight("Neon spill", new Vector3(0, 5.4f, -9.8f), 0.7f, 6f, new Color(0.18f, 1f, 0.7f));
        // Runs the first scan at once, since nextSceneryScan is still zero.
        if (hideEditorScenery) HideScenery();
    }

    /// <summary>
    /// Falls back to another shader when the built-in one is not found. Unlit materials keep their
    /// flat colour and skip Matte; colour channels above 1, as on the lamp, are passed through
    /// unchanged.
    /// </summary>
    private Material Material(string name, Color color, bool unlit = false)
    {
        Shader shader = Shader.Find(unlit ? "Unlit/Color" : "Standard") ?? Shader.Find("KSP/Diffuse");
        Material material = new Material(shader); material.name = name; material.color = color;
        if (!unlit) Matte(material);
        materials.Add(material); return material;
    }

    /// <summary>
    /// Sets whichever specular or gloss properties the chosen shader exposes, so one routine serves
    /// several shader families; the two keywords are enabled regardless of which properties exist.
    /// </summary>
    private static void Matte(Material material)
    {
        if (material.HasProperty("_Metallic"))
            material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_Glossiness"))
            material.SetFloat("_Glossiness", 0.06f);
        if (material.HasProperty("_Smoothness"))
            material.SetFloat("_Smoothness", 0.06f);
        if (material.HasProperty("_Shininess"))
            material.SetFloat("_Shininess", 0.01f);
        if (material.HasProperty("_SpecColor"))
            material.SetColor("_SpecColor", new Color(0.015f, 0.015f, 0.015f, 1f));
        if (material.HasProperty("_SpecularHighlights"))
            material.SetFloat("_SpecularHighlights", 0f);
        if (material.HasProperty("_GlossyReflections"))
            material.SetFloat("_GlossyReflections", 0f);
        material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
    }

    /// <summary>
    /// Hashes an integer cell to a value in 0..1. Both coordinates are first wrapped into
    /// 0..cells-1, the double modulo handling negatives: x -1 with 8 cells becomes 7, so the
    /// pattern tiles seamlessly at the texture edge.
    /// </summary>
    private static float Grain(int x, int y, int cells)
    {
        uint hash = (uint)(((x % cells + cells) % cells) * 374761393 + ((y % cells + cells) % cells) * 668265263);
        hash = (hash ^ (hash >> 13)) * 1274126177u;
        return ((hash ^ (hash >> 16)) & 65535) / 65535f;
    }

    /// <summary>
    /// Smooth value noise: scales u, v onto a grid of cells, blends the four surrounding Grain
    /// values bilinearly and eases the fractions with 3f²-2f³ to avoid creases. At u 0.5 with 8
    /// cells gx is 4, fx is 0 and the row result equals Grain(4, y0); an fx of 0.5 stays 0.5 after
    /// easing.
    /// </summary>
    private static float Noise(float u, float v, int cells)
    {
        float gx = u * cells, gy = v * cells;
        int x0 = Mathf.FloorToInt(gx), y0 = Mathf.FloorToInt(gy);
        float fx = gx - x0, fy = gy - y0;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        return Mathf.Lerp(Mathf.Lerp(Grain(x0, y0, cells), Grain(x0 + 1, y0, cells), fx),
                          Mathf.Lerp(Grain(x0, y0 + 1, cells), Grain(x0 + 1, y0 + 1, cells), fx), fy);
    }

    /// <summary>
    /// Paints a 512 by 512 colour texture and a matching normal map, then wraps them in a matte
    /// material; masonry selects the near-white wall, otherwise a dark and light checker floor with
    /// grooves.
    /// </summary>
    private Material SurfaceMaterial(bool masonry)
    {
        Texture2D tex = new Texture2D(512, 512, TextureFormat.RGB24, true);
        // The final true creates the normal map in linear colour space, so its encoded vectors are
        // not gamma-converted.
        Texture2D normal = new Texture2D(512, 512, TextureFormat.RGBA32, true, true);
        tex.name = masonry ? "KDA matte painted wall" : "KDA matte checkerboard tiles";
        normal.name = tex.name + " normal";
        Color32[] pixels = new Color32[512 * 512];
        Color32[] normals = new Color32[512 * 512];
        float[] height = new float[512 * 512];
        for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
        {
            float u = x / 512f, v = y / 512f;
            // large gives slow blotches over an 8-cell grid and fine a per-pixel speckle; both
            // only nudge the base value by a few hundredths.
            float large = Noise(u, v, 8), fine = Grain(x, y, 512);
            float value;
            if (masonry)
            {
                // Base 0.86 varies by about ±0.017 at most, so the wall reads as flat paint; its
                // relief comes from finer 64-cell noise.
                value = 0.86f + (large - 0.5f) * 0.025f + (fine - .5f) * .009f;
                height[y * 512 + x] = Noise(u, v, 64) * 0.035f;
            }
            else
            {
                // x / 256 and y / 256 are each 0 or 1, giving a 2 by 2 checker per texture; +
                // binds before &, so the sum's low bit picks light or dark.
                bool light = ((x / 256) + (y / 256) & 1) == 0;
                // Distance in pixels to the nearest tile border; only the first and last pixel of
                // each tile row or column score 0, so each seam is a groove two pixels wide.
                int edge = Math.Min(Math.Min(x % 256, 255 - x % 256), Math.Min(y % 256, 255 - y % 256));
                bool groove = edge < 1;
                // The conditional binds loosest, so grooves get a flat 0.19 and only the tile
                // faces get noise added.
                value = groove ? .19f : (light ? .43f : .085f) + (large - 0.5f) * 0.018f + (fine - .5f) * .006f;
                // Grooves drop to -0.08 while faces vary by at most 0.01, giving the normal pass a
                // sharp edge to shade.
                height[y * 512 + x] = groove ? -0.08f : Noise(u, v, 64) * 0.01f;
            }
            // Slight warm tint, red up 1.5% and blue down 1.5%; Color converts to Color32 on
            // assignment.
            pixels[y * 512 + x] = new Color(value * 1.015f, value, value * 0.985f, 1);
        }
        // Convert the height field to a tangent-space normal. X is encoded at alpha for Unity's
        // DXT5nm path; this turns both texel noise and groove walls into small lighting deltas,
        // rather than broad gloss changes or new colours.
        for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
        {
            // Central differences with wrap-around: (x + 511) % 512 is x - 1 modulo 512, so pixel
            // 0 samples 511 and the normal map tiles like the colour map.
            float dx = height[y * 512 + (x + 1) % 512] - height[y * 512 + (x + 511) % 512];
            float dy = height[((y + 1) % 512) * 512 + x] - height[((y + 511) % 512) * 512 + x];
            // Slopes are doubled before normalising; a flat texel gives (0, 0, 1), stored as 0.5
            // in green and alpha.
            Vector3 n = new Vector3(-dx * 2f, -dy * 2f, 1f).normalized;
            normals[y * 512 + x] = new Color(1, n.y * .5f + .5f, 1, n.x * .5f + .5f);
        }
        tex.SetPixels32(pixels); normal.SetPixels32(normals);
        foreach (Texture2D texture in new Texture2D[] { tex, normal })
        {
            texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4;
            // Apply(true, true) builds mipmaps and then releases the CPU copy, so the pixels
            // cannot be read or changed afterwards.
            texture.Apply(true, true); textures.Add(texture);
        }
        // The normal map is bound only when whichever shader was found has a _BumpMap slot.
        Shader shader = Shader.Find("Standard") ?? Shader.Find("KSP/Bumped") ?? Shader.Find("KSP/Diffuse");
        Material material = new Material(shader);
        material.name = masonry ? "Workshop matte painted walls" : "Workshop matte checkerboard floor";
        material.SetColor("_Color", masonry ? new Color(0.92f, .92f, .92f, 1) : Color.white);
        material.SetTexture("_MainTex", tex);
        if (material.HasProperty("_BumpMap")) { material.SetTexture("_BumpMap", normal); material.EnableKeyword("_NORMALMAP"); }
        Matte(material);
        if (!masonry)
        {
            // The floor cube's top face maps UV 0..1 across 20 by 22 units; repeating 10 by 11
            // times makes each texture 2 units square and each checker tile 1 unit. Walls get
            // their tiling from Panel's UVs instead.
            material.mainTextureScale = new Vector2(10, 11);
            if (material.HasProperty("_BumpMap")) material.SetTextureScale("_BumpMap", new Vector2(10, 11));
        }
        materials.Add(material);
        return material;
    }

    /// <summary>
    /// Unit cube scaled to size and parented to the root; its collider is removed, and because
    /// Destroy is deferred the collider still exists until the end of the frame.
    /// </summary>
    private void Box(string name, Vector3 position, Vector3 size, Material material)
    {
        GameObject item = GameObject.CreatePrimitive(PrimitiveType.Cube); item.name = name;
        item.transform.SetParent(root.transform, false); item.transform.localPosition = position; item.transform.localScale = size;
        item.GetComponent<Renderer>().sharedMaterial = material; UnityEngine.Object.Destroy(item.GetComponent<Collider>());
    }
    /// <summary>
    /// Same as Box plus a rotation; the cylinder primitive is 2 units tall, so a y size of 0.07
    /// gives a caster 0.14 thick.
    /// </summary>
    private void Cylinder(string name, Vector3 position, Vector3 size, Quaternion rotation, Material material)
    {
        GameObject item = GameObject.CreatePrimitive(PrimitiveType.Cylinder); item.name = name;
        item.transform.SetParent(root.transform, false); item.transform.localPosition = position; item.transform.localRotation = rotation; item.transform.localScale = size;
        item.GetComponent<Renderer>().sharedMaterial = material; UnityEngine.Object.Destroy(item.GetComponent<Collider>());
    }
    /// <summary>
    /// No light here casts shadows, so shading comes only from falloff and the normal maps.
    /// </summary>
    private void PointLight(string name, Vector3 position, float intensity, float range, Color color)
    {
        GameObject item = new GameObject(name); item.transform.SetParent(root.transform, false); item.transform.localPosition = position;
        Light light = item.AddComponent<Light>(); light.type = LightType.Point; light.range = range; light.intensity = intensity;
        light.color = color; light.shadows = LightShadows.None;
    }
    /// <summary>
    /// Builds a torus with 24 segments around the wheel and 8 around the tube. The tube radius is
    /// 0.14 in the wheel plane but 0.19 across it, a wide flattened section; the outer radius is
    /// 0.42 + 0.14 = 0.56.
    /// </summary>
    private void Tire(Vector3 position)
    {
        const int segments = 24, sides = 8;
        Vector3[] vertices = new Vector3[segments * sides];
        Vector2[] uv = new Vector2[vertices.Length];
        for (int segment = 0; segment < segments; segment++) for (int point = 0; point < sides; point++)
        {
            float theta = segment * 2 * Mathf.PI / segments, phi = point * 2 * Mathf.PI / sides;
            vertices[segment * sides + point] = new Vector3((0.42f + 0.14f * Mathf.Cos(phi)) * Mathf.Cos(theta),
                (0.42f + 0.14f * Mathf.Cos(phi)) * Mathf.Sin(theta), 0.19f * Mathf.Sin(phi));
            uv[segment * sides + point] = new Vector2(segment / (float)segments, point / (float)sides);
        }
        // Six indices per quad: 24 × 8 = 192 vertices give 1152 indices. The modulo wraps the last
        // segment and side back to 0, so the ring closes without duplicate seam vertices.
        int[] triangles = new int[vertices.Length * 6]; int t = 0;
        for (int segment = 0; segment < segments; segment++) for (int point = 0; point < sides; point++)
        {
            int a = segment * sides + point, b = (segment + 1) % segments * sides + point, c = segment * sides + (point + 1) % sides, d = (segment + 1) % segments * sides + (point + 1) % sides;
            triangles[t++] = a; triangles[t++] = b; triangles[t++] = c; triangles[t++] = c; triangles[t++] = b; triangles[t++] = d;
        }
        Mesh mesh = new Mesh(); mesh.name = "KDA workshop tire"; mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        meshes.Add(mesh); GameObject item = new GameObject("Spare tire"); item.transform.SetParent(root.transform, false);
        // Turning 90° about y moves the torus axis from local z onto x.
        item.transform.localPosition = position; item.transform.localRotation = Quaternion.Euler(0, 90, 0);
        item.AddComponent<MeshFilter>().sharedMesh = mesh; item.AddComponent<MeshRenderer>().sharedMaterial = black;
    }
    /// <summary>
    /// A single quad centred on its position with normals along local +z; UVs run to half the size,
    /// so the texture repeats every 2 units, a 20 by 7.5 wall getting 10 by 3.75 repeats. Fixed
    /// tangents along +x give the normal map a frame without recalculation.
    /// </summary>
    private void Panel(string name, Vector3 position, Vector2 size, Quaternion rotation, Material material)
    {
        GameObject item = new GameObject(name); item.transform.SetParent(root.transform, false);
        item.transform.localPosition = position; item.transform.localRotation = rotation;
        Mesh mesh = new Mesh(); mesh.name = "KDA workshop panel";
        mesh.vertices = new Vector3[] { new Vector3(-size.x / 2, -size.y / 2, 0), new Vector3(size.x / 2, -size.y / 2, 0), new Vector3(size.x / 2, size.y / 2, 0), new Vector3(-size.x / 2, size.y / 2, 0) };
        mesh.normals = new Vector3[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
        mesh.uv = new Vector2[] { Vector2.zero, new Vector2(size.x / 2, 0), size / 2, new Vector2(0, size.y / 2) };
        mesh.tangents = new Vector4[] { new Vector4(1,0,0,1), new Vector4(1,0,0,1), new Vector4(1,0,0,1), new Vector4(1,0,0,1) };
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 }; mesh.RecalculateBounds(); meshes.Add(mesh);
        item.AddComponent<MeshFilter>().sharedMesh = mesh; item.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    /// <summary>
    /// Requests the glyphs in the font texture before measuring, then scales so the rendered width
    /// is 8.8 units: a measured width of 2.2 gives scale 4, and widths at or below 0.01 leave scale
    /// 1. The font material is copied so the colour change stays off the shared built-in font.
    /// </summary>
    private void Text(string text, Vector3 position, float size, Color color)
    {
        GameObject item = new GameObject("Workshop neon sign"); item.transform.SetParent(root.transform, false);
        item.transform.localPosition = position; item.transform.localRotation = Quaternion.Euler(0, 180, 0);
        TextMesh mesh = item.AddComponent<TextMesh>(); mesh.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        mesh.fontSize = 96; mesh.fontStyle = FontStyle.Bold; mesh.characterSize = size; mesh.anchor = TextAnchor.MiddleCenter;
        mesh.alignment = TextAlignment.Center; mesh.color = color; mesh.text = text; mesh.font.RequestCharactersInTexture(text, 96, FontStyle.Bold);
        Material fontMaterial = new Material(mesh.font.material); fontMaterial.name = "ZalroNo neon lettering";
        // The over-bright colour is written only into the copy.
        if (fontMaterial.HasProperty("_Color")) fontMaterial.SetColor("_Color", new Color(0.35f, 3f, 2f));
        materials.Add(fontMaterial);
        Renderer textRenderer = item.GetComponent<Renderer>();
        textRenderer.sharedMaterial = fontMaterial;
        float width = textRenderer.bounds.size.x;
        if (width > 0.01f) item.transform.localScale = Vector3.one * (8.8f / width);
    }
    /// <summary>
    /// Only renderers under the editor scenery root, or inside objects whose names mark crew, are
    /// hidden; everything else is left alone.
    /// </summary>
    private void HideScenery()
    {
        // Keep renderers already taken over hidden, then rescan the scene at most twice a second.
        foreach (State exterior in scenery)
            if (exterior.Renderer != null) exterior.Renderer.enabled = false;
        if (Time.realtimeSinceStartup < nextSceneryScan) return;
        nextSceneryScan = Time.realtimeSinceStartup + 0.5f;
        Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
        // The scenery root is looked up by reflection on each rescan; if the field is absent or
        // empty, exteriorRoot is null and only personnel renderers are hidden.
        System.Reflection.FieldInfo sceneryRootField = typeof(EditorDriver).GetField("editorSceneryRoot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        Transform exteriorRoot = sceneryRootField == null ? null : sceneryRootField.GetValue(EditorDriver.fetch) as Transform;
        foreach (Renderer renderer in renderers)
        {
            // Ignore the UI, sprites, text, this room and the vehicle's own parts.
            if (renderer.gameObject.layer == 5 || renderer is SpriteRenderer || renderer.GetComponent<TextMesh>() != null ||
                renderer.transform.IsChildOf(root.transform) || renderer.GetComponentInParent<Part>() != null ||
                renderer.GetComponentInParent<Canvas>() != null) continue;
            // Animated crew and ground-crew models are hidden together with the scenery.
            bool personnel = renderer is SkinnedMeshRenderer;
            // Skinned renderers count as personnel at once; otherwise the walk checks the
            // renderer's own name and each ancestor's, stopping at the first match.
            for (Transform current = renderer.transform; current != null && !personnel; current = current.parent)
                personnel = current.name.IndexOf("kerbal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            current.name.IndexOf("groundcrew", StringComparison.OrdinalIgnoreCase) >= 0;
            // Non-personnel renderers pass only when they sit under the scenery root.
            if (!personnel && (exteriorRoot == null || !renderer.transform.IsChildOf(exteriorRoot))) continue;
            // Record each renderer's original state once so Dispose can restore it.
            bool known = false; foreach (State exterior in scenery) if (exterior.Renderer == renderer) { known = true; break; }
            // The first recorded state is kept; a renderer found again later is already disabled,
            // and recording that would make Dispose leave it off.
            if (!known) scenery.Add(new State { Renderer = renderer, Enabled = renderer.enabled });
            renderer.enabled = false;
        }
    }

    /// <summary>
    /// Keeping the rescan going depends on repeated calls. The cheap comparison against the cached
    /// ship, first part and count decides whether renderer bounds are recomputed.
    /// </summary>
    public void Update(ShipConstruct ship)
    {
        if (hideEditorScenery) HideScenery();
        Part firstPart = ship != null && ship.parts.Count > 0 ? ship.parts[0] : null;
        int partCount = ship == null ? 0 : ship.parts.Count;
        if (ship == bound && firstPart == first && partCount == count) return;
        bound = ship; first = firstPart; count = partCount;
        // The placeholder is replaced outright by the first qualifying renderer, so it never
        // widens the result.
        Bounds bounds = new Bounds(new Vector3(0, 5, 0), Vector3.zero); bool any = false;
        if (ship != null) foreach (Part part in ship.parts) if (part != null)
                foreach (Renderer rend in part.GetComponentsInChildren<Renderer>(false))
                {
                    // Only enabled mesh and skinned renderers count, leaving out other renderer
                    // kinds.
                    if (!rend.enabled || !(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
                    if (!any) { bounds = rend.bounds; any = true; } else bounds.Encapsulate(rend.bounds);
                }
        // The root goes to the vehicle's horizontal centre and 0.02 below its lowest point; a null
        // or empty ship sends the room back to the origin.
        root.transform.position = any ? new Vector3(bounds.center.x, bounds.min.y - 0.02f, bounds.center.z) : Vector3.zero;
    }

    /// <summary>
    /// Restores every recorded renderer before anything is destroyed; a second call finds empty
    /// lists and a null root and does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (State exterior in scenery)
            if (exterior.Renderer != null) exterior.Renderer.enabled = exterior.Enabled; scenery.Clear();
        // Deactivating first hides the room at once, since Destroy only takes effect later in the
        // frame.
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        foreach (Mesh item in meshes) UnityEngine.Object.Destroy(item);
        foreach (Material item in materials) UnityEngine.Object.Destroy(item);
        foreach (Texture2D item in textures) UnityEngine.Object.Destroy(item);
        root = null; meshes.Clear(); materials.Clear(); textures.Clear();
    }

    /// <summary>
    /// Pairs a hidden renderer with its enabled flag from before HideScenery touched it.
    /// </summary>
    private sealed class State
    {
        public Renderer Renderer;
        public bool Enabled;
    }
}
