/*
 * Builds a live cockpit for a vehicle part once, 0.65 s after start. Its steering root, axis and
 * lock come from a DORVOLIA_VEHICLE_INTERIOR config node matched by part name, and screen material
 * slots on quad meshes are swapped for an emissive material showing a 512x256 texture. Each
 * LateUpdate turns the steering transform toward the averaged steer of wheels on the vessel,
 * copies the wheel and screens into the seated kerbal's IVA model, and redraws the texture through
 * CockpitRaster at most every 0.08 s. OnDestroy puts back the original meshes and materials and
 * destroys everything it created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public sealed class DORVOLIAInterior : PartModule
{
    /// <summary>
    /// Keeps each replaced screen's original mesh, material array and slot so OnDestroy can restore
    /// them.
    /// </summary>
    sealed class ScreenSurface
    {
        public MeshFilter Filter;
        public Mesh OriginalMesh;
        public MeshRenderer Renderer;
        public Material[] OriginalMaterials;
        public int Slot;
    }

    readonly List<ScreenSurface> screens = new List<ScreenSurface>();
    /// <summary>
    /// Meshes and materials created by Build; OnDestroy destroys them.
    /// </summary>
    readonly List<Mesh> meshes = new List<Mesh>();
    readonly List<Material> materials = new List<Material>();
    readonly List<ModuleWheelBase> wheels = new List<ModuleWheelBase>();
    /// <summary>
    /// Vessel part count at the last wheel scan; a change triggers a rescan.
    /// </summary>
    int scannedParts;
    Vector3 axis = Vector3.up;
    /// <summary>
    /// Wheel rotation in degrees at full steer; a config value is clamped to 90..900.
    /// </summary>
    float lockDegrees = 450f;
    Transform steering;
    Transform ivaRoot;
    Transform ivaWheel;
    Part ivaSeat;
    Quaternion neutral;
    float wheelAngle;
    float nextDraw;
    float limiterUntil;
    float buildAfter;
    int mode = -1;
    string gear = "N";
    KDAEngine engine;
    KDAController controller;
    Texture2D display;
    CockpitRaster raster;
    bool built;
    float rpm;
    float speed;
    bool limiterFlash;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Cockpit display")]
    public string interiorStatus = "Waiting for model";

    public bool Supported { get { return screens.Count > 0 || steering != null; } }
    public int ScreenCount { get { return screens.Count; } }
    public bool HasSteering { get { return steering != null; } }
    public bool IvaVisible { get { return ivaRoot != null && ivaRoot.gameObject.activeSelf; } }
    public float SteeringDegrees { get { return wheelAngle; } }
    public Texture2D DisplayTexture { get { return display; } }
    public int DrawCount { get; private set; }
    public bool LimiterFlash { get { return limiterFlash; } }
    public int CutoutDepthCorrections { get; private set; }

    public override void OnStart(StartState s)
    {
        base.OnStart(s);
        engine = part.FindModuleImplementing<KDAEngine>();
        controller = part.FindModuleImplementing<KDAController>();
        buildAfter = Time.unscaledTime + 0.65f;
    }

    /// <summary>
    /// Parses "x,y,z" with invariant culture. "0,1,0" gives (0,1,0); "1,2" or a bad number gives
    /// the fallback. The sqrMagnitude test also rejects values whose square overflows, e.g.
    /// "1e20,0,0" gives 1e40, which is infinite in float.
    /// </summary>
    static Vector3 Vector(string value, Vector3 fallback)
    {
        if (string.IsNullOrEmpty(value)) return fallback;
        string[] parts = value.Split(',');
        float x, y, z;
        if (parts.Length != 3
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            return fallback;
        var vector = new Vector3(x, y, z);
        if (float.IsNaN(vector.sqrMagnitude) || float.IsInfinity(vector.sqrMagnitude))
            return fallback;
        return vector;
    }

    static bool ScreenMaterial(Material material)
    {
        return material != null && (material.name.IndexOf("abscreen_", StringComparison.OrdinalIgnoreCase) >= 0
            || material.name.StartsWith("digidash_screen", StringComparison.OrdinalIgnoreCase));
    }

    public static int CorrectCutoutDepth(Part body)
    {
        return KDAExteriorDepth.Ensure(body);
    }

    void Build()
    {
        CutoutDepthCorrections = CorrectCutoutDepth(part);
        // Set before any work so a Build that throws is not retried; the catch in LateUpdate sets
        // it as well.
        built = true;
        ConfigNode node = null;
        if (part.partInfo != null)
            foreach (ConfigNode candidate in GameDatabase.Instance.GetConfigNodes("DORVOLIA_VEHICLE_INTERIOR"))
                if (candidate.GetValue("part") == part.partInfo.name) { node = candidate; break; }
        if (node != null)
        {
            steering = part.FindModelTransform(node.GetValue("steeringRoot") ?? "");
            // "0,0,0" parses but normalizes to zero, so the check below falls back to up.
            axis = Vector(node.GetValue("steeringAxis"), Vector3.up).normalized;
            if (axis.sqrMagnitude < .5f) axis = Vector3.up;
            float configuredLock;
            // A lock of 1200 becomes 900, and 45 becomes 90.
            if (float.TryParse(node.GetValue("steeringLock"), NumberStyles.Float, CultureInfo.InvariantCulture, out configuredLock)
                && !float.IsNaN(configuredLock) && !float.IsInfinity(configuredLock))
                lockDegrees = Mathf.Clamp(configuredLock, 90f, 900f);
            // The rest pose; later rotations are applied on top of it as neutral * AngleAxis.
            if (steering != null) neutral = steering.localRotation;
        }

        foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
        {
            // Skips meshes that belong to child parts nested under this part.
            if (filter.GetComponentInParent<Part>() != part || filter.sharedMesh == null) continue;
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (renderer == null) continue;
            var mats = renderer.sharedMaterials;
            for (int slot = 0; slot < mats.Length; slot++)
            {
                if (!ScreenMaterial(mats[slot])) continue;
                // The texture is created on the first screen material found, even if that mesh is
                // then rejected below.
                if (display == null)
                {
                    display = new Texture2D(512, 256, TextureFormat.RGBA32, false);
                    display.name = "DORVOLIA live cockpit HUD"; display.wrapMode = TextureWrapMode.Clamp; display.filterMode = FilterMode.Bilinear;
                    raster = new CockpitRaster(512, 256);
                }
                // Only single-material meshes with exactly four vertices are accepted.
                if (mats.Length != 1 || filter.sharedMesh.vertexCount != 4)
                {
                    Debug.LogWarning("[KDAINTERIOR] Unsupported non-quad screen " + filter.name); continue;
                }
                Mesh source = filter.sharedMesh;
                var vertices = source.vertices;
                var toPart = part.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                // Y is ignored: vertices are projected onto the part's X-Z plane.
                Vector3 min = new Vector3(float.PositiveInfinity, 0f, float.PositiveInfinity), max = new Vector3(float.NegativeInfinity, 0f, float.NegativeInfinity);
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 p = toPart.MultiplyPoint3x4(vertices[i]);
                    min.x = Mathf.Min(min.x, p.x); min.z = Mathf.Min(min.z, p.z);
                    max.x = Mathf.Max(max.x, p.x); max.z = Mathf.Max(max.z, p.z);
                }
                // Screens narrower than 1 cm on either axis are skipped.
                if (max.x - min.x < .01f || max.z - min.z < .01f) continue;
                var uv = new Vector2[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 p = toPart.MultiplyPoint3x4(vertices[i]);
                    // Stretches the texture over the whole quad. With x from -0.2 to 0.2 and z
                    // from 0.1 to 0.3, vertex (0.2, y, 0.1) gets u = 1 and v = (0.3 - 0.1) / 0.2 =
                    // 1; the largest z maps to v = 0.
                    uv[i] = new Vector2((p.x - min.x) / (max.x - min.x), (max.z - p.z) / (max.z - min.z));
                }
                // Works on a copy, so the shared source mesh stays unchanged and can be restored.
                Mesh copy = Instantiate(source); copy.name = "DORVOLIA full-screen UV"; copy.uv = uv; meshes.Add(copy);
                Shader shader = Shader.Find("KSP/Emissive/Diffuse");
                // Throwing aborts Build; LateUpdate catches it and reports the data as
                // unavailable.
                if (shader == null) throw new InvalidOperationException("Stock emissive display shader unavailable");
                var material = new Material(shader);
                material.name = "DORVOLIA cockpit " + mats[slot].name; material.mainTexture = display;
                material.SetColor("_Color", Color.black); material.SetTexture("_Emissive", display); material.SetColor("_EmissiveColor", Color.white);
                materials.Add(material);
                // Cloning keeps the original array intact for OnDestroy.
                var replacements = (Material[])mats.Clone(); replacements[slot] = material;
                screens.Add(new ScreenSurface { Filter = filter, OriginalMesh = source, Renderer = renderer, OriginalMaterials = mats, Slot = slot });
                filter.sharedMesh = copy; renderer.sharedMaterials = replacements;
            }
        }
        interiorStatus = (steering == null ? "No rigged steering wheel" : "Animated steering wheel") + " / " + screens.Count + " live screens";
        Debug.Log("[KDAINTERIOR] " + (part.partInfo == null ? part.name : part.partInfo.name) + ": " + interiorStatus);
    }

    void FindWheels()
    {
        wheels.Clear();
        if (vessel == null) return;
        scannedParts = vessel.parts.Count;
        foreach (Part candidate in vessel.parts)
        {
            // Skips this part and any part whose position in this part's local space has y at or
            // below zero.
            if (candidate == part || part.transform.InverseTransformPoint(candidate.transform.position).y <= 0f) continue;
            var steer = candidate.FindModuleImplementing<ModuleWheels.ModuleWheelSteering>();
            var wheel = candidate.FindModuleImplementing<ModuleWheelBase>();
            if (steer != null && steer.steeringEnabled && wheel != null) wheels.Add(wheel);
        }
    }

    /// <summary>
    /// Returns the mean normalized steer in -1..1. Each wheel gives |steerAngle| / maxSteerAngle,
    /// signed by turning direction about the part's back axis. Two wheels at 15 of 30 degrees give
    /// 0.5, which LateUpdate multiplies by a lock of 450 to get 225 degrees.
    /// </summary>
    float ActualSteering()
    {
        // The wheel list is refilled when empty or when the vessel's part count changes, so it is
        // rescanned every frame while no wheel qualifies.
        if (wheels.Count == 0 || (vessel != null && vessel.parts.Count != scannedParts)) FindWheels();
        float total = 0f; int count = 0;
        foreach (var module in wheels)
        {
            if (module == null || module.Wheel == null || module.Wheel.currentState == null) continue;
            var wheel = module.Wheel;
            float angle = wheel.currentState.steerAngle;
            Vector3 front = part.transform.InverseTransformDirection(wheel.wheelCollider.transform.TransformDirection(Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward));
            Vector3 neutralFront = part.transform.InverseTransformDirection(wheel.wheelCollider.transform.forward);
            Vector3 wheelUp = part.transform.InverseTransformDirection(wheel.wheelCollider.transform.up);
            float sign = Mathf.Sign(Vector3.Dot(Vector3.Cross(neutralFront, front), Vector3.back));
            // Mathf.Sign(0) returns 1, so a straight wheel gets an explicit zero sign.
            if (Mathf.Abs(angle) < .001f) sign = 0f;
            // Only wheels whose up axis lies within 60 degrees of the part's back/forward axis are
            // counted.
            if (Mathf.Abs(Vector3.Dot(wheelUp, Vector3.back)) >= .5f)
            { total += sign * Mathf.Abs(angle) / Mathf.Max(1f, wheel.maxSteerAngle); count++; }
        }
        return count > 0 ? Mathf.Clamp(total / count, -1f, 1f) : 0f;
    }

    /// <summary>
    /// Replaces any earlier IVA copy with a new root under the seat's internal model. The wheel and
    /// screen copies are placed in the part's local frame, because Iva later poses the root like
    /// the part.
    /// </summary>
    void CreateIva(Part seat)
    {
        if (ivaRoot != null) Destroy(ivaRoot.gameObject);
        ivaRoot = new GameObject("DORVOLIA live cockpit IVA").transform;
        ivaRoot.gameObject.layer = 16;
        ivaRoot.SetParent(seat.internalModel.transform, false);
        ivaSeat = seat; ivaWheel = null;
        if (steering != null)
        {
            ivaWheel = new GameObject("DORVOLIA IVA steering wheel").transform;
            ivaWheel.gameObject.layer = 16;
            ivaWheel.SetParent(ivaRoot, false);
            ivaWheel.localPosition = part.transform.InverseTransformPoint(steering.position);
            ivaWheel.localRotation = Quaternion.Inverse(part.transform.rotation) * steering.rotation;
            foreach (MeshFilter filter in steering.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>(); if (renderer == null) continue;
                CopyVisual(filter, renderer, ivaWheel, steering.worldToLocalMatrix * filter.transform.localToWorldMatrix, false);
            }
        }
        foreach (ScreenSurface screen in screens)
            CopyVisual(screen.Filter, screen.Renderer, ivaRoot, part.transform.worldToLocalMatrix * screen.Filter.transform.localToWorldMatrix, true);
    }

    /// <summary>
    /// Splits frame into position, rotation and scale for a copy that shares the mesh and
    /// materials. Screen copies therefore show the same live texture.
    /// </summary>
    void CopyVisual(MeshFilter filter, MeshRenderer renderer, Transform parent, Matrix4x4 frame, bool raised)
    {
        var copy = new GameObject(raised ? "DORVOLIA IVA live display" : "DORVOLIA IVA steering skin");
        copy.layer = 16;
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = frame.GetColumn(3);
        copy.transform.localRotation = frame.rotation;
        copy.transform.localScale = frame.lossyScale;
        if (raised)
        {
            Vector3[] normals = filter.sharedMesh.normals;
            if (normals.Length > 0)
                copy.transform.localPosition += frame.MultiplyVector(normals[0]).normalized * .001f;
        }
        copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        MeshRenderer r = copy.AddComponent<MeshRenderer>();
        r.sharedMaterials = renderer.sharedMaterials; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
    }

    /// <summary>
    /// The IVA copy is shown only when the IVA camera's kerbal sits in a part of this vessel that
    /// has an internal model. It is rebuilt when the seat changes and posed each frame from the
    /// part's world transform converted to internal space.
    /// </summary>
    void Iva()
    {
        CameraManager camera = CameraManager.Instance;
        Kerbal ivaKerbal = camera == null ? null : camera.IVACameraActiveKerbal;
        Part seat = ivaKerbal == null ? null : ivaKerbal.InPart;
        bool visible = camera != null && camera.currentCameraMode == CameraManager.CameraMode.IVA
            && seat != null && seat.vessel == vessel && seat.internalModel != null;
        if (visible && (ivaRoot == null || ivaSeat != seat)) CreateIva(seat);
        if (ivaRoot == null) return;
        ivaRoot.gameObject.SetActive(visible);
        if (!visible) return;
        ivaRoot.position = InternalSpace.WorldToInternal(part.transform.position);
        ivaRoot.rotation = InternalSpace.WorldToInternal(part.transform.rotation);
        ivaRoot.localScale = part.transform.lossyScale;
        // The live exterior wheel rotation, expressed relative to the part.
        if (ivaWheel != null) ivaWheel.localRotation = Quaternion.Inverse(part.transform.rotation) * steering.rotation;
    }

    void LateUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
        if (!built && Time.unscaledTime >= buildAfter)
        {
            try { Build(); }
            catch (Exception ex) { built = true; interiorStatus = "Cockpit data unavailable"; Debug.LogError("[KDAINTERIOR] " + ex); }
        }
        if (!built) return;
        bool inFlightPhysics = HighLogic.LoadedSceneIsFlight && vessel != null && !vessel.packed;
        if (steering != null)
        {
            // Outside flight physics (editor or packed vessel) the target is zero, so the wheel
            // returns to center.
            float target = inFlightPhysics ? ActualSteering() * lockDegrees : 0f;
            // At 1800 degrees/s and 60 fps each step is 30 degrees, so a 225-degree target is
            // reached in about 8 frames.
            wheelAngle = Mathf.MoveTowards(wheelAngle, target, 1800f * Time.deltaTime);
            steering.localRotation = neutral * Quaternion.AngleAxis(wheelAngle, axis);
        }
        if (HighLogic.LoadedSceneIsFlight) Iva();
        if (display == null || engine == null) return;
        // Runs before the draw throttle, so a limiter hit between draws still holds the flash for
        // 0.2 s.
        if (inFlightPhysics && engine.LimiterEngaged) limiterUntil = Time.unscaledTime + .2f;
        if (Time.unscaledTime < nextDraw) return;
        nextDraw = Time.unscaledTime + .08f;
        // Draws in the editor, or in flight for the active vessel or when the flight camera is
        // within 35 m.
        bool draw = HighLogic.LoadedSceneIsEditor || inFlightPhysics && (vessel == FlightGlobals.ActiveVessel
            || (FlightCamera.fetch != null && Vector3.Distance(part.transform.position, FlightCamera.fetch.transform.position) < 35f));
        if (!draw) return;
        // A part without an ElectricCharge resource counts as powered.
        bool on = engine.engineRunning && (part.Resources["ElectricCharge"] == null || part.Resources["ElectricCharge"].amount > .001);
        mode = controller == null ? -1 : controller.driveMode; gear = engine.gearDisplay;
        rpm = engine.engineRpm; speed = engine.speedKmh;
        // (int)(t * 8) % 2 switches every 0.125 s, so the flash blinks four times a second.
        limiterFlash = on && Time.unscaledTime < limiterUntil && ((int)(Time.unscaledTime * 8f) % 2 == 0);
        raster.Draw(on, rpm, engine.revLimitRpm, speed, gear, controller == null ? "SC OFF" : controller.ModeName.ToUpperInvariant(), limiterFlash);
        display.SetPixels32(raster.Pixels); display.Apply(false, false); DrawCount++;
    }

    /// <summary>
    /// Original meshes and materials go back before the copies are destroyed, so no renderer keeps
    /// a destroyed reference.
    /// </summary>
    void OnDestroy()
    {
        if (ivaRoot != null) Destroy(ivaRoot.gameObject);
        foreach (ScreenSurface screen in screens)
        {
            if (screen.Filter != null) screen.Filter.sharedMesh = screen.OriginalMesh;
            if (screen.Renderer != null) screen.Renderer.sharedMaterials = screen.OriginalMaterials;
        }
        foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
        foreach (Material material in materials) if (material != null) Destroy(material);
        if (display != null) Destroy(display);
        if (steering != null) steering.localRotation = neutral;
    }
}

/// <summary>
/// Software rasterizer that fills rectangles and 5x7 glyphs into a Color32 buffer, which the module
/// copies into its texture.
/// </summary>
internal sealed class CockpitRaster
{
    public readonly Color32[] Pixels;
    readonly int width;
    readonly int height;

    static readonly Color32 Black = new Color32(6, 9, 13, 255);
    static readonly Color32 White = new Color32(238, 246, 246, 255);
    static readonly Color32 Teal = new Color32(51, 204, 194, 255);
    static readonly Color32 Red = new Color32(255, 32, 32, 255);
    static readonly Color32 Dim = new Color32(36, 52, 62, 255);
    /// <summary>
    /// Each glyph string holds 35 characters read as 7 rows of 5, row by row; '1' fills a cell.
    /// </summary>
    static readonly Dictionary<char, string> Font = new Dictionary<char, string>
    {
        {'0',"01110100011001110101110011000101110"},{'1',"00100011000010000100001000010001110"},{'2',"01110100010000100010001000100011111"},
        {'3',"11110000010000101110000010000111110"},{'4',"00010001100101010010111110001000010"},{'5',"11111100001000011110000010000111110"},
        {'6',"01110100001000011110100011000101110"},{'7',"11111000010001000100010000100001000"},{'8',"01110100011000101110100011000101110"},
        {'9',"01110100011000101111000010000101110"},{'A',"01110100011000111111100011000110001"},{'C',"01111100001000010000100001000001111"},
        {'D',"11110100011000110001100011000111110"},{'E',"11111100001000011110100001000011111"},{'F',"11111100001000011110100001000010000"},
        {'G',"01111100001000010111100011000101111"},{'H',"10001100011000111111100011000110001"},{'I',"01110001000010000100001000010001110"},
        {'K',"10001100101010011000101001001010001"},{'L',"10000100001000010000100001000011111"},{'M',"10001110111010110101100011000110001"},
        {'N',"10001110011010110011100011000110001"},{'O',"01110100011000110001100011000101110"},{'P',"11110100011000111110100001000010000"},
        {'R',"11110100011000111110101001001010001"},{'S',"01111100001000001110000010000111110"},{'T',"11111001000010000100001000010000100"},
        {'V',"10001100011000110001100010101000100"},{'/',"00001000100001000100010000100010000"},{'-',"00000000000000011111000000000000000"}
    };

    public CockpitRaster(int w, int h) { width = w; height = h; Pixels = new Color32[w * h]; }
    /// <summary>
    /// Clips to the buffer and flips rows so y = 0 is the top row. Box(500, 250, 20, 20) on 512x256
    /// covers x 500..511 and y 250..255.
    /// </summary>
    void Box(int x, int y, int w, int h, Color32 color)
    {
        for (int yy = Math.Max(0, y); yy < Math.Min(height, y + h); yy++)
            for (int xx = Math.Max(0, x); xx < Math.Min(width, x + w); xx++)
                Pixels[(height - 1 - yy) * width + xx] = color;
    }
    /// <summary>
    /// Characters without a glyph leave a blank cell; each advances 6 * scale pixels, so "RPM" at
    /// scale 2 spans 36 pixels.
    /// </summary>
    void Text(int x, int y, string value, int scale, Color32 color)
    {
        if (value == null) return;
        foreach (char c in value)
        {
            char key = char.ToUpperInvariant(c);
            if (Font.TryGetValue(key, out string glyph))
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                        if (glyph[row * 5 + col] == '1') Box(x + col * scale, y + row * scale, scale, scale, color);
            x += 6 * scale;
        }
    }
    public void Draw(bool on, float rpm, float limit, float speed, string gear, string mode, bool flash)
    {
        for (int i = 0; i < Pixels.Length; i++) Pixels[i] = Black;
        // When off, the screen stays cleared to the dark background.
        if (!on) return;
        Box(0, 0, width, 4, Teal);
        Text(18, 18, "RPM", 2, flash ? Red : White);
        // rpm 6000 with limit 8000 gives 0.75, which lights segments 0..17 of 24; segments 21..23
        // are red when lit.
        float fraction = Mathf.Clamp01(rpm / Mathf.Max(1f, limit));
        for (int i = 0; i < 24; i++)
            Box(90 + i * 16, 15, 12, 22, i / 24f < fraction ? (flash ? Red : (i >= 21 ? Red : Teal)) : Dim);
        // Negative speeds are shown as 0.
        Text(20, 60, Mathf.Max(0, Mathf.RoundToInt(speed)).ToString(System.Globalization.CultureInfo.InvariantCulture), 10, White);
        Text(25, 139, "KM/H", 3, Teal);
        Box(348, 59, 143, 106, Dim); Text(366, 82, gear, 7, White);
        Text(20, 185, Mathf.Max(0, Mathf.RoundToInt(rpm)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " RPM", 3, flash ? Red : White);
        Box(18, 222, width - 36, 2, Dim); Text(20, 233, mode, 2, Teal);
        if (flash) Text(280, 185, "LIMIT", 3, Red);
    }
}
