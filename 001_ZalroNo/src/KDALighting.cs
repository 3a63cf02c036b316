/*
 * Creates real-time lights and glowing lamp surfaces for a vehicle part from the
 * KDA_VEHICLE_LIGHTS config node that matches the part, and drives them every frame from
 * headlight, beam, indicator and engine state. OnStart finds the part's KDAEngine and schedules a
 * delayed Build. Build then fills the lamp and glow lists that Update reads to set light and
 * emissive values through LightingCore.Signal. OnDestroy frees the objects, materials and textures
 * that Build created. KDAWarpGrounding is separate: at the main menu it rewrites
 * Vessel.getLowestPoint so that, for wheels on parts with KDASuspension, the Collider.ClosestPoint
 * probe goes through ClosestGroundPoint instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ZalroNo;
using UnityEngine;

public sealed class KDALighting : PartModule
{
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "High beams")]
    public bool highBeams;
    /// <summary>
    /// Indicator mode: 0 is off, 1 left, 2 right and 3 hazard. Each event sets its own mode, or
    /// clears it back to 0 if that mode is already active.
    /// </summary>
    [KSPField(isPersistant = true)]
    public int indicators;
    /// <summary>
    /// Stands in for the Light action group in the editor, where no vessel exists; see
    /// HeadlightsOn.
    /// </summary>
    [KSPField(guiActiveEditor = true, guiName = "Preview lights")]
    public bool previewLights;
    /// <summary>
    /// Multiplies both lamp intensity and glow emission in Update.
    /// </summary>
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Light brightness"),
     UI_FloatRange(minValue = 0.25f, maxValue = 2.0f, stepIncrement = 0.05f)]
    public float brightness = 1.0f;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Vehicle lighting")]
    public string lightingStatus = "Waiting for export data";

    /// <summary>
    /// Fixture lights after duplicates are merged; one lamp can carry several channels, one per
    /// config LIGHT that landed on it.
    /// </summary>
    private readonly List<Lamp> lamps = new List<Lamp>();
    /// <summary>
    /// One entry per matched material slot; a glow either tints the original slot through a
    /// property block or drives a separate overlay renderer.
    /// </summary>
    private readonly List<Glow> glows = new List<Glow>();
    /// <summary>
    /// Everything created at runtime is recorded here so that OnDestroy can release it.
    /// </summary>
    private readonly List<Material> ownedMaterials = new List<Material>();
    private readonly List<GameObject> ownedObjects = new List<GameObject>();
    private Texture2D lowCookie, highCookie;
    private KDAEngine engine;
    private bool built;
    /// <summary>
    /// Unscaled time at which the first Build may run; built stays true after any attempt,
    /// including a failed one, so Build runs at most once.
    /// </summary>
    private float buildAfter;

    /// <summary>
    /// True only after Build produced at least one lamp or glow.
    /// </summary>
    public bool Supported { get { return built && (lamps.Count > 0 || glows.Count > 0); } }
    public int LampCount { get { return lamps.Count; } }
    public int GlowCount { get { return glows.Count; } }
    public int ActiveLights { get; private set; }
    public float GlowLevel { get; private set; }
    public bool HeadlightsOn
    {
        // The editor uses the preview toggle; in flight the state of the vessel's Light action
        // group is the single source, so the event, the action and the group key all stay in step.
        get { return HighLogic.LoadedSceneIsEditor ? previewLights : vessel != null && vessel.ActionGroups[KSPActionGroup.Light]; }
    }

    [KSPEvent(guiActive = true, guiName = "Toggle headlights")]
    public void ToggleHeadlights()
    {
        if (vessel != null) vessel.ActionGroups.SetGroup(KSPActionGroup.Light, !HeadlightsOn);
    }
    /// <summary>
    /// Empty on purpose in effect: the attribute binds it to the Light group, and HeadlightsOn
    /// reads that group's state directly.
    /// </summary>
    [KSPAction("Headlights", KSPActionGroup.Light)] public void HeadlightsAction(KSPActionParam p) { }
    [KSPAction("Toggle high beams")] public void HighAction(KSPActionParam p) { highBeams = !highBeams; }
    [KSPEvent(guiActive = true, guiName = "Left indicator")]
    public void Left() { indicators = indicators == 1 ? 0 : 1; }
    [KSPEvent(guiActive = true, guiName = "Right indicator")]
    public void Right() { indicators = indicators == 2 ? 0 : 2; }
    [KSPEvent(guiActive = true, guiName = "Hazard lights")]
    public void Hazard() { indicators = indicators == 3 ? 0 : 3; }
    [KSPAction("Left indicator")] public void LeftAction(KSPActionParam p) { Left(); }
    [KSPAction("Right indicator")] public void RightAction(KSPActionParam p) { Right(); }
    [KSPAction("Hazard lights")] public void HazardAction(KSPActionParam p) { Hazard(); }

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        engine = part.FindModuleImplementing<KDAEngine>();
        // Build waits 0.3 s of unscaled time, so the delay still passes when the time scale is
        // zero.
        buildAfter = Time.unscaledTime + 0.3f;
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same on any locale; a missing,
    /// unparsable, NaN or infinite value gives the fallback.
    /// </summary>
    private static float Number(ConfigNode n, string key, float fallback)
    {
        float x;
        return float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
            !float.IsNaN(x) && !float.IsInfinity(x) ? x : fallback;
    }
    /// <summary>
    /// Expects exactly three comma-separated floats such as "0,1,0"; any other form returns the
    /// fallback.
    /// </summary>
    private static Vector3 Vector(ConfigNode n, string key, Vector3 fallback)
    {
        string s = n.GetValue(key);
        if (string.IsNullOrEmpty(s)) return fallback;
        string[] p = s.Split(',');
        float x, y, z;
        if (p.Length != 3 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
            !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
            !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            return fallback;
        Vector3 v = new Vector3(x, y, z);
        // The squared magnitude catches NaN or infinite parts and also very large ones, e.g. 1e20
        // squares to infinity, so the fallback is used.
        return float.IsNaN(v.sqrMagnitude) || float.IsInfinity(v.sqrMagnitude) ? fallback : v;
    }
    /// <summary>
    /// Missing color defaults to white; alpha is always 1.
    /// </summary>
    private static Color ColorOf(ConfigNode n)
    {
        Vector3 v = Vector(n, "color", Vector3.one);
        return new Color(v.x, v.y, v.z, 1);
    }
    /// <summary>
    /// Builds a 128×128 alpha mask used as a spotlight cookie; the high variant is a round spot,
    /// and the low variant also darkens one side of it.
    /// </summary>
    private Texture2D Cookie(bool high)
    {
        Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color[] px = new Color[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Maps the pixel centres to u and v in roughly -1..1; for example, x = 0 gives u =
                // -1 and x = 127 gives u = 1.
                float u = (x - 63.5f) / 63.5f, v = (y - 63.5f) / 63.5f;
                // Fully opaque out to radius 0.8, fading linearly to 0 at radius 1; at r = 0.9, (1
                // − 0.9) × 5 gives 0.5.
                float radial = Mathf.Clamp01((1f - Mathf.Sqrt(u * u + v * v)) * 5f);
                // Low cookie cutoff: rows with v ≤ about 0.029 keep full strength, those with v ≥
                // 0.1 are dark, and v = 0.064 gives roughly 0.5.
                float level = high ? radial : radial * Mathf.Clamp01((0.1f - v) * 14f);
                px[y * 128 + x] = new Color(1, 1, 1, level);
            }
        t.SetPixels(px);
        // Uploads the pixels without mipmaps and marks the texture non-readable, which drops the
        // CPU-side copy.
        t.Apply(false, true);
        return t;
    }
    /// <summary>
    /// Unity appends " (Instance)" to materials that were instantiated per renderer, so both names
    /// must match.
    /// </summary>
    private bool Match(Material m, string name)
    {
        return m != null && (m.name == name || m.name == name + " (Instance)");
    }
    private void Build()
    {
        built = true;
        if (part.partInfo == null) return;
        ConfigNode data = null;
        // The first node whose part value equals this part's name wins.
        foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("KDA_VEHICLE_LIGHTS"))
            if (n.GetValue("part") == part.partInfo.name) { data = n; break; }
        if (data == null) { lightingStatus = "No exported lighting data"; return; }
        lowCookie = Cookie(false);
        highCookie = Cookie(true);
        // With no rearLampPlane value, the rear-culling test below is skipped.
        float rearPlane = Number(data, "rearLampPlane", float.NegativeInfinity);
        foreach (ConfigNode n in data.GetNodes("LIGHT"))
        {
            Vector3 pos = Vector(n, "position", Vector3.zero);
            Vector3 dir = Vector(n, "direction", Vector3.up).normalized;
            // A zero direction normalizes to zero and is rejected here, as is any light more than
            // 30 units from the part origin (900 = 30²).
            if (dir.sqrMagnitude < 0.5f || pos.sqrMagnitude > 900f) continue;
            bool point = n.GetValue("kind") == "POINTLIGHT";
            string fn = n.GetValue("function") ?? "";
            bool indicator = fn.StartsWith("signal_") || fn == "hazard";
            Lamp lamp = null;
            bool beam = fn == "lowbeam" || fn == "highbeam" ||
                fn == "lowhighbeam" || fn == "running" || fn == "runninglights";
            // With a rear plane set, the following downward-pointing lights (dir.y < -0.4) are
            // dropped: beam functions at any position, and brake functions whose position.y lies
            // below the plane.
            if (!float.IsNegativeInfinity(rearPlane) && dir.y < -0.4f &&
                (beam || pos.y < rearPlane && (fn == "brake" || fn == "brakelights")))
                continue;
            // small socket pods can emit a light on both their protruding side
            // and the opposite face; collapse practical duplicates but keep
            // genuinely different geometry such as twin headlights
            foreach (Lamp existing in lamps)
                if (existing.Point == point && existing.Indicator == indicator &&
                    (existing.Position - pos).sqrMagnitude < 0.0064f &&
                    Vector3.Dot(existing.Direction, dir) > 0.995f) { lamp = existing; break; }
            if (lamp == null)
            {
                lamp = new Lamp { Position = pos, Direction = dir, Point = point, Indicator = indicator };
                lamps.Add(lamp);
                GameObject go = new GameObject("KDA exported fixture light");
                ownedObjects.Add(go);
                go.transform.SetParent(part.transform, false);
                // Offsets the light 0.035 units along its direction, in front of the fixture
                // surface.
                go.transform.localPosition = pos + dir * 0.035f;
                // LookRotation needs an up vector that is not parallel to the forward direction,
                // so world up is used when the direction is nearly along back.
                Vector3 up = Mathf.Abs(Vector3.Dot(dir, Vector3.back)) > 0.95f ? Vector3.up : Vector3.back;
                go.transform.localRotation = Quaternion.LookRotation(dir, up);
                lamp.Light = go.AddComponent<Light>();
                lamp.Light.type = point ? LightType.Point : LightType.Spot;
                lamp.Light.enabled = false;
                lamp.Light.renderMode = LightRenderMode.Auto;
                lamp.Light.shadows = LightShadows.None;
            }
            // Each config LIGHT adds a channel, even when it merged into an existing lamp, so a
            // single light can serve several functions; Update picks the strongest channel.
            lamp.Channels.Add(new Channel
            {
                Function = n.GetValue("function"),
                Range = Mathf.Clamp(Number(n, "range", 10), 0.1f, 150f),
                Power = Mathf.Clamp(Number(n, "brightness", 1), 0f, 8f),
                Angle = Mathf.Clamp(Number(n, "angle", 45), 5f, 160f),
                Color = ColorOf(n),
                Shadows = n.GetValue("shadows") == "true"
            });
        }
        foreach (ConfigNode n in data.GetNodes("SURFACE"))
        {
            string material = n.GetValue("material"), texPath = n.GetValue("texture");
            // Only texture paths under KDAVehicles/ that do not contain ".." are accepted.
            if (string.IsNullOrEmpty(material) || string.IsNullOrEmpty(texPath) ||
                !texPath.StartsWith("KDAVehicles/") || texPath.Contains("..")) continue;
            Texture2D tex = GameDatabase.Instance.GetTexture(texPath, false);
            if (tex == null) { Debug.LogWarning("[KDA] Missing light emission texture " + texPath); continue; }
            foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Skips renderers that belong to child parts attached below this one.
                if (renderer.GetComponentInParent<Part>() != part) continue;
                Material[] mats = renderer.sharedMaterials;
                for (int slot = 0; slot < mats.Length; slot++)
                {
                    Material m = mats[slot];
                    if (!Match(m, material)) continue;
                    Glow glow = new Glow { Renderer = renderer, Slot = slot, Color = ColorOf(n) };
                    // Renderers with this name prefix are treated as rear brake lamps: a fixed red
                    // color and a single brake signal, and the config signals are ignored.
                    bool rearLamp = renderer.name.StartsWith("KDARearBrakeSkin_", StringComparison.Ordinal);
                    if (rearLamp)
                    {
                        glow.Rear = true;
                        glow.Color = new Color(1, .005f, .001f, 1);
                        glow.Signals.Add(new KeyValuePair<string, float>("brake", 1));
                    }
                    else
                        foreach (string raw in n.GetValues("signal"))
                        {
                            string[] p = raw.Split(',');
                            float strength;
                            // Each signal value is "name,strength"; the strength must be in (0,
                            // 8], otherwise the entry is ignored.
                            if (p.Length == 2 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out strength) && strength > 0 && strength <= 8)
                                glow.Signals.Add(new KeyValuePair<string, float>(p[0], strength));
                        }
                    // If the material already exposes emissive properties, the glow tints the
                    // original slot through a property block that starts at black; otherwise an
                    // overlay is built below.
                    if (!rearLamp && m.HasProperty("_Emissive") && m.HasProperty("_EmissiveColor"))
                    {
                        glow.Block = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(glow.Block, slot);
                        glow.Block.SetTexture("_Emissive", tex);
                        glow.Block.SetColor("_EmissiveColor", Color.black);
                        renderer.SetPropertyBlock(glow.Block, slot);
                        glows.Add(glow);
                        continue;
                    }
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    Shader shader = (rearLamp ? Shader.Find("KSP/Emissive/Diffuse") :
                        Shader.Find("Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive"));
                    if (filter == null || filter.sharedMesh == null || shader == null) continue;
                    GameObject pod = new GameObject("KDA fixture glow");
                    ownedObjects.Add(pod);
                    pod.layer = renderer.gameObject.layer;
                    pod.transform.SetParent(renderer.transform, false);
                    pod.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer overlay = pod.AddComponent<MeshRenderer>();
                    overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    overlay.receiveShadows = false;
                    // The overlay copies the mesh with its full submesh layout; every slot except
                    // the matched one gets a black texture, so only that submesh visibly adds
                    // light.
                    Material[] materials = new Material[mats.Length];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material gm = new Material(shader);
                        ownedMaterials.Add(gm);
                        gm.mainTexture = i == slot ? tex : Texture2D.blackTexture;
                        if (rearLamp)
                        {
                            gm.SetColor("_Color", Color.black);
                            gm.SetTexture("_Emissive", i == slot ? tex : Texture2D.blackTexture);
                            gm.SetColor("_EmissiveColor", Color.black);
                        }
                        else
                            gm.SetColor("_TintColor", Color.clear);
                        // Puts the overlay one queue step after the base material, so it draws on
                        // top of it.
                        gm.renderQueue = m.renderQueue + 1;
                        materials[i] = gm;
                        if (i == slot) glow.Material = gm;
                    }
                    overlay.sharedMaterials = materials;
                    // Starts hidden; Update enables it only while the glow level is above 0.001.
                    overlay.enabled = false;
                    glow.Overlay = overlay;
                    if (rearLamp) glow.OverlayBlock = new MaterialPropertyBlock();
                    glows.Add(glow);
                }
            }
        }
        lightingStatus = lamps.Count + " fixture lights / " + glows.Count + " glow surfaces";
        Debug.Log("[KDA] Lighting " + part.partInfo.name + ": " + lightingStatus);
    }

    /// <summary>
    /// Returns 0 when unpowered; otherwise LightingCore.Signal evaluates the named function from
    /// headlight, beam, indicator, brake-group, drive-selector and engine state plus Time.time.
    /// </summary>
    private double Signal(string name, bool powered)
    {
        if (!powered) return 0;
        bool reverse = vessel != null && vessel.ActionGroups[KSPActionGroup.Brakes];
        bool drive = engine != null && engine.driveSelector < 0;
        bool running = engine != null && engine.engineRunning;
        return LightingCore.Signal(name, HeadlightsOn, highBeams, reverse, drive,
            indicators, Time.time, running);
    }

    private void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
        // Any exception during Build still sets built, so a broken config is reported once instead
        // of being retried every frame.
        if (!built && Time.unscaledTime >= buildAfter)
        {
            try { Build(); }
            catch (Exception ex) { built = true; lightingStatus = "Lighting data unavailable"; Debug.LogError("[KDA] Lighting: " + ex); }
        }
        if (!built) return;
        // In flight, a packed vessel counts as unpowered; parts without ElectricCharge stay
        // powered, while parts with 0.001 or less go dark.
        bool powered = HighLogic.LoadedSceneIsEditor || vessel != null && !vessel.packed;
        PartResource power = part.Resources["ElectricCharge"];
        if (power != null && power.amount <= .001) powered = false;
        // Without a flight camera, the distance is 0 and the 450-unit cutoff never applies.
        float distance = FlightCamera.fetch == null ? 0 : Vector3.Distance(part.transform.position, FlightCamera.fetch.transform.position);
        if (distance > 450) powered = false;
        ActiveLights = 0; GlowLevel = 0;
        int casters = 0, areaSources = 0;
        // Pass 0 handles lamps pointing at most 0.4 along local up, pass 1 the roof lamps, so
        // forward and rear lamps claim the eight light slots first.
        for (int pass = 0; pass < 2; pass++)
            foreach (Lamp lamp in lamps)
            {
                bool roof = Vector3.Dot(lamp.Direction, Vector3.up) > 0.4f;
                if ((pass == 0) != roof) continue;
                // Picks the channel with the largest signal × power; ties keep the earlier
                // channel, and a lamp whose channels all give 0 stays off.
                Channel active = null;
                float strongest = 0;
                foreach (Channel c in lamp.Channels)
                {
                    float s = (float)Signal(c.Function, powered) * c.Power;
                    if (s > strongest) { strongest = s; active = c; }
                }
                bool on = active != null && ActiveLights < 8;
                lamp.Light.enabled = on;
                if (!on) continue;
                ActiveLights++;
                lamp.Light.color = active.Color;
                lamp.Light.range = active.Range;
                lamp.Light.spotAngle = active.Angle;
                // For example, a signal of 1 with power 1 and brightness 1 gives intensity 3,
                // while power 4 would give 12 and is clamped to 8.
                lamp.Light.intensity = Mathf.Clamp(strongest * 3f * brightness, 0, 8);
                // Only roof lamps that are not indicators use the cut low cookie, and only while
                // high beams are off; point lights use no cookie.
                lamp.Light.cookie = lamp.Point ? null : lamp.Indicator || !roof || highBeams ? highCookie : lowCookie;
                bool area = roof && !lamp.Indicator;
                // Hard shadows go to at most two roof area lamps per frame, and only on the active
                // vessel.
                bool cast = area && active.Shadows && casters < 2 && vessel == FlightGlobals.ActiveVessel;
                lamp.Light.shadows = cast ? LightShadows.Hard : LightShadows.None;
                if (cast) casters++;
                // The first two area sources are forced to per-pixel lighting; later ones fall
                // back to Auto.
                lamp.Light.renderMode = area && areaSources < 2 ? LightRenderMode.ForcePixel : LightRenderMode.Auto;
                if (area) areaSources++;
            }
        foreach (Glow glow in glows)
        {
            float level = 0;
            // Sums signal × strength over all signals, then clamps to 0..1; for example, brake 1
            // plus a second signal at 0.5 gives 1.
            foreach (KeyValuePair<string, float> signal in glow.Signals) level += (float)Signal(signal.Key, powered) * signal.Value;
            level = Mathf.Clamp01(level);
            GlowLevel = Mathf.Max(GlowLevel, level);
            // Level 0.5 with brightness 1 yields the base color at full value (0.5 × 2 × 1).
            Color emissive = glow.Color * (level * 2f * brightness);
            emissive.a = 1;
            if (glow.Block != null)
            {
                glow.Block.SetColor("_EmissiveColor", emissive);
                glow.Renderer.SetPropertyBlock(glow.Block, glow.Slot);
            }
            else if (glow.Overlay != null)
            {
                // Additive overlays take half the emissive RGB and use the level as tint alpha;
                // rear overlays take emissive through their own property block.
                glow.Overlay.enabled = level > .001f;
                if (glow.Rear)
                {
                    glow.OverlayBlock.SetColor("_EmissiveColor", emissive);
                    glow.Overlay.SetPropertyBlock(glow.OverlayBlock, glow.Slot);
                }
                else
                    glow.Material.SetColor("_TintColor", new Color(emissive.r * .5f, emissive.g * .5f, emissive.b * .5f, level));
            }
        }
    }

    private void OnDestroy()
    {
        // These objects, materials and cookie textures were created at runtime, so each one is
        // destroyed here explicitly.
        foreach (GameObject go in ownedObjects) if (go != null) Destroy(go);
        foreach (Material m in ownedMaterials) if (m != null) Destroy(m);
        if (lowCookie != null) Destroy(lowCookie);
        if (highCookie != null) Destroy(highCookie);
    }

    /// <summary>
    /// One function a lamp can show, with the light settings it applies when it is the strongest.
    /// </summary>
    private sealed class Channel
    {
        public string Function; public float Range, Power, Angle; public Color Color; public bool Shadows;
    }
    private sealed class Lamp
    {
        public Vector3 Position, Direction;
        public bool Point, Indicator;
        public Light Light;
        public readonly List<Channel> Channels = new List<Channel>();
    }
    /// <summary>
    /// Block is used by the in-place path; Overlay, Material and OverlayBlock are used by the
    /// overlay path, and OverlayBlock only for rear lamps.
    /// </summary>
    private sealed class Glow
    {
        public Renderer Renderer, Overlay;
        public int Slot;
        public Color Color;
        public MaterialPropertyBlock Block, OverlayBlock;
        public bool Rear;
        public Material Material;
        public readonly List<KeyValuePair<string, float>> Signals = new List<KeyValuePair<string, float>>();
    }
}

/// <summary>
/// Runs once per game session when the main menu first loads.
/// </summary>
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class KDAWarpGrounding : MonoBehaviour
{
    /// <summary>
    /// If patching fails for any reason, the error is logged and getLowestPoint keeps its unpatched
    /// behaviour.
    /// </summary>
    private void Awake()
    {
        try
        {
            new Harmony("kda.warp.wheel.clearance").Patch(
                AccessTools.Method(typeof(Vessel), "getLowestPoint"), transpiler: new HarmonyMethod(
                    typeof(KDAWarpGrounding), "ReplaceProbe"));
            Debug.Log("[KDA] Time-warp wheel clearance fix enabled");
        }
        catch (Exception ex) { Debug.LogError("[KDA] Could not enable time-warp wheel clearance fix: " + ex); }
    }

    /// <summary>
    /// Replaces the instance call Collider.ClosestPoint(Vector3) with the static
    /// ClosestGroundPoint, which takes the same stack layout (collider, point); the opcode becomes
    /// Call because the target is static.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceProbe(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo probe = AccessTools.Method(
            typeof(Collider), "ClosestPoint", new[] { typeof(Vector3) });
        MethodInfo replacement = AccessTools.Method(
            typeof(KDAWarpGrounding), "ClosestGroundPoint");
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(probe))
            { instruction.opcode = OpCodes.Call; instruction.operand = replacement; ++replaced; }
            yield return instruction;
        }
        // Exactly one call must be found; any other count throws, which makes the Patch call in
        // Awake fail and get logged.
        if (replaced != 1)
            throw new InvalidOperationException(
                "Unexpected KSP clearance probe layout: " + replaced);
    }

    // Replace only KDA wheels; stock wheels keep the original closest-point probe.
    public static Vector3 ClosestGroundPoint(Collider collider, Vector3 probe)
    {
        // Non-wheel colliders, and wheels whose part has no KDASuspension, return the normal
        // closest point.
        WheelCollider wheel = collider as WheelCollider;
        Part part = wheel == null ? null : wheel.GetComponentInParent<Part>();
        if (part == null || part.FindModuleImplementing<KDASuspension>() == null)
            return collider.ClosestPoint(probe);
        // Takes the wheel centre at full suspension droop in world space, then steps the wheel
        // radius along world -Z; the probe position is not used for these wheels.
        Vector3 center = wheel.transform.TransformPoint(
            wheel.center + Vector3.down * wheel.suspensionDistance);
        Vector3 point = center - Vector3.forward * wheel.radius;
        // For example, radius 0.4 with no shim component moves z by -0.4 and then +0.55, which
        // leaves it 0.15 above the centre's z.
        if (collider.gameObject.name.Contains("WheelCollider"))
        {
            VehiclePhysics.VPWheelCollider shim =
                collider.GetComponent<VehiclePhysics.VPWheelCollider>();
            point.z += (shim == null ? wheel.radius : shim.radius) + .15f;
        }
        return point;
    }
}
