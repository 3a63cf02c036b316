/*
 * Runs a wheel suspension that stands in for the stock spring and damper settings. It works only
 * while the parent part carries KDAEngine. In the editor it migrates older saved tunings, applies
 * hardware presets and suggests a spring rate from the craft's mass split. Each physics step it
 * sizes travel, ride height, spring, damper and track offset on the VehiclePhysics collider.
 * ApplyBar, called on the -X wheel, couples it to the +X wheel on the same end through preload
 * shifts of the collider centres. LateUpdate smooths the visible wheel toward the height
 * FixedUpdate targets.
 */
using UnityEngine;
using KSP.Localization;
using ModuleWheels;
using VehiclePhysics;

public class KDASuspension : ModuleWheelSuspension
{
    /// <summary>
    /// The slider's minimum and step are rewritten by RefreshTravelControls (5 N/mm and step 1 for
    /// long-travel kits), and FixedUpdate clamps the value again before use.
    /// </summary>
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Spring rate (N/mm)", guiFormat = "F0"), UI_FloatRange(minValue = 93.75f, maxValue = 280f, stepIncrement = 2.5f)]
    public float springRateNmm = 65.0f;

    /// <summary>
    /// Index 0 is the standard setup; any other index turns on the long-travel path (LongTravel).
    /// </summary>
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Suspension hardware"), UI_ChooseOption(options = new string[] { "Standard 160", "Rally", "Desert" })]
    public int suspensionKit = 0;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Wheel travel (mm)", guiFormat = "F0"), UI_FloatRange(minValue = 200f, maxValue = 700f, stepIncrement = 10f)]
    public float travelMm = 300f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Sag ceiling for spring calculator (%)", guiFormat = "F0"), UI_FloatRange(minValue = 20f, maxValue = 55f, stepIncrement = 1f)]
    public float targetSagPercent = 35f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Track extension per side (mm)", guiFormat = "F0"), UI_FloatRange(minValue = 0f, maxValue = 350f, stepIncrement = 10f)]
    public float trackExtensionMm = 0f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Bump stop starts at (%)", guiFormat = "F0"), UI_FloatRange(minValue = 60f, maxValue = 95f, stepIncrement = 1f)]
    public float bumpStopStart = 80f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Bump stop strength", guiFormat = "F2"), UI_FloatRange(minValue = 0f, maxValue = 6f, stepIncrement = 0.1f)]
    public float bumpStopStrength = 3.0f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Position damping gain", guiFormat = "F2"), UI_FloatRange(minValue = 0f, maxValue = 3f, stepIncrement = 0.1f)]
    public float bypassDamping = 1.0f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Droop damping gain", guiFormat = "F2"), UI_FloatRange(minValue = 0f, maxValue = 3f, stepIncrement = 0.1f)]
    public float droopDamping = 1.0f;

    /// <summary>
    /// Fed once per physics step by ObserveTravel with compression as a fraction of travel.
    /// </summary>
    private readonly SuspensionTravelMonitor travelMonitor = new SuspensionTravelMonitor();
    /// <summary>
    /// Kit last applied by AcceptGarageSetup; Update calls SelectHardware when the UI choice
    /// differs from it.
    /// </summary>
    private int observedKit = 0;
    /// <summary>
    /// Speed from the previous step, handed to the monitor one step late.
    /// </summary>
    private float lastDownSpeed = 0f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Bump damping", guiFormat = "F2"), UI_FloatRange(minValue = 0.3f, maxValue = 2.1f, stepIncrement = 0.025f)]
    public float bumpDamping = 0.45f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Rebound damping", guiFormat = "F2"), UI_FloatRange(minValue = 0.45f, maxValue = 2.6f, stepIncrement = 0.025f)]
    public float reboundDamping = 0.7f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Fast bump damping", guiFormat = "F2"), UI_FloatRange(minValue = 0.25f, maxValue = 2.1f, stepIncrement = 0.025f)]
    public float fastBumpDamping = 0.3f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Fast rebound damping", guiFormat = "F2"), UI_FloatRange(minValue = 0.375f, maxValue = 2.6f, stepIncrement = 0.025f)]
    public float fastReboundDamping = 0.5f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Ride height offset (mm)", guiFormat = "F0"), UI_FloatRange(minValue = -20f, maxValue = 30f, stepIncrement = 2f)]
    public float rideHeightMm = 0.0f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Anti-roll rate (N/mm)", guiFormat = "F0"), UI_FloatRange(minValue = 0f, maxValue = 120f, stepIncrement = 1f)]
    public float antiRollRate = 12.0f;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Toe (deg/wheel)", guiFormat = "F2"), UI_FloatRange(minValue = -0.5f, maxValue = 0.5f, stepIncrement = 0.05f)]
    public float toeIn = 0.15f;

    /// <summary>
    /// Migration marker: OnStart rescales standard tunings saved below version 2, and presets and
    /// resets set it to 2 so they are not rescaled.
    /// </summary>
    [KSPField(isPersistant = true)] public int suspensionVersion = 0;
    [KSPField(isPersistant = true)] public bool axleInitialized = false;

    /// <summary>
    /// Share of vessel mass on this wheel, recomputed each physics step with a floor of 0.01.
    /// </summary>
    private float supportedMass = 0f;
    /// <summary>
    /// Collider suspension offset and centre captured once when calibrated, so later offsets are
    /// applied from them rather than added up each step.
    /// </summary>
    private float originalVisualOffset = 0f;
    private Vector3 originalCenter = Vector3.zero;
    /// <summary>
    /// Collider centre after ride-height and lateral offsets, before bar preload; SetBarPreload
    /// shifts from it.
    /// </summary>
    private Vector3 baseCenter = Vector3.zero;
    private bool calibrated = false;
    /// <summary>
    /// Grounded compression less the bar preload, clamped to [0, travel]; ApplyBar compares it
    /// between the two wheels.
    /// </summary>
    private float physicalDepth = 0.0f;
    public bool LongTravel { get { return suspensionKit != 0; } }
    public float Travel { get { return (float)LongTravelCore.Travel(suspensionKit, travelMm); } }
    public float EffectiveRate { get; private set; }
    public float BumpStopForce { get; private set; }
    public float LateralOffset { get; private set; }
    public float StaticSag { get; private set; }
    public SuspensionTravelMonitor TravelMonitor { get { return travelMonitor; } }
    /// <summary>
    /// Component added only in flight and destroyed with this module.
    /// </summary>
    private KDASuspensionBar barRunner;
    /// <summary>
    /// Target is set each physics step, smoothed copy each frame; visualReady makes the first
    /// target a snap instead of a blend from zero.
    /// </summary>
    private float targetVisualHeight = 0f;
    private float visualHeight = 0f;
    private bool visualReady = false;

    public void AcceptGarageSetup()
    {
        // Clamps out-of-range saved kits into the three options before anything reads LongTravel.
        suspensionKit = Mathf.Clamp(suspensionKit, 0, 2);
        observedKit = suspensionKit;
        RefreshTravelControls();
    }

    private void RefreshTravelControls()
    {
        var rate = Fields["springRateNmm"].uiControlEditor as UI_FloatRange;
        var height = Fields["rideHeightMm"].uiControlEditor as UI_FloatRange;
        // Long-travel kits widen spring and ride-height limits; standard kits get the narrow
        // ranges back.
        if (rate != null) { rate.minValue = LongTravel ? 5f : 93.75f; rate.stepIncrement = LongTravel ? 1f : 2.5f; }
        if (height != null) { height.maxValue = LongTravel ? 350f : 30f; height.stepIncrement = LongTravel ? 5f : 2f; }
        // Long-travel-only tunables and the spring calculator are hidden for the standard kit.
        foreach (string f in new[] { "travelMm","targetSagPercent","bumpStopStart","bumpStopStrength","bypassDamping","droopDamping","trackExtensionMm" })
            Fields[f].guiActiveEditor = LongTravel;
        Events["SuggestSpring"].guiActiveEditor = LongTravel;
    }

    public float EditorCornerLoad()
    {
        // Without a body or an editor ship it returns the fixed 2.5 fallback.
        if (Body == null || EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return 2.5f;
        float total = 0f, axialMoment = 0f, front = float.MinValue, rear = float.MaxValue;
        int fc = 0, rc = 0;
        foreach (Part p in EditorLogic.fetch.ship.parts)
        {
            // Weight includes resources; negative totals count as zero.
            float m = Mathf.Max(0f, p.mass + (float)p.GetResourceMass()); total += m;
            axialMoment += m * Body.transform.InverseTransformPoint(p.transform.TransformPoint(p.CoMOffset)).y;
        }
        foreach (Part p in Body.children)
        {
            KDASuspension s = p.FindModuleImplementing<KDASuspension>(); if (s == null) continue;
            float ax = Body.transform.InverseTransformPoint(p.transform.position).y;
            // Counts wheel parts, not axles, per side and keeps the frontmost and rearmost
            // positions along body Y.
            if (ax > 0f) { front = Mathf.Max(front, ax); fc++; } else { rear = Mathf.Min(rear, ax); rc++; }
        }
        // The CoM's position between the extreme axles, clamped to 0.1–0.9; 0.5 when a side has no
        // wheel or there is no mass. Example: rear -1, front 2, CoM 0.5 gives (0.5+1)/3 = 0.5.
        float frac = total > 0f && front > rear ? Mathf.Clamp((axialMoment / total - rear) / (front - rear), 0.1f, 0.9f) : 0.5f;
        // Side share of weight divided by that side's wheel count. Example: total 2, frac 0.6,
        // front with 2 wheels gives 2×9.80665×0.6/2 ≈ 5.88.
        return total * 9.80665f * (Front ? frac : 1f - frac) / Mathf.Max(1, Front ? fc : rc);
    }

    [KSPEvent(guiActiveEditor = true, guiName = "Calculate rough-ground spring")]
    public void SuggestSpring()
    {
        if (!HighLogic.LoadedSceneIsEditor || !LongTravel) return;
        // Uses the current travel and sag ceiling, so those must be set before this call.
        springRateNmm = (float)LongTravelCore.SuggestedSpring(EditorCornerLoad(), Travel, targetSagPercent);
    }

    public void SelectHardware(int mode)
    {
        if (!HighLogic.LoadedSceneIsEditor) return;
        suspensionKit = Mathf.Clamp(mode, 0, 2);
        // Standard kit copies the chassis preset for this end of the car, using mode 1 when no
        // KDAController is found.
        if (suspensionKit == 0)
        {
            KDAController c = Body == null ? null : Body.FindModuleImplementing<KDAController>();
            var p = KDACore.Preset(c == null ? 1 : c.chassisMode);
            springRateNmm = Front ? (float)p.FrontSpring : (float)p.RearSpring;
            rideHeightMm = (float)p.Height; antiRollRate = Front ? (float)p.FrontBar : (float)p.RearBar;
            bumpDamping = (float)p.Bump; reboundDamping = (float)p.Rebound; fastBumpDamping = (float)p.FastBump; fastReboundDamping = (float)p.FastRebound;
        }
        else
        {
            bool rally = suspensionKit == 2;
            // Kit 2 gets the longer travel, higher ride and wider track values; kit 1 the milder
            // set.
            travelMm = rally ? 550f : 300f; rideHeightMm = rally ? 180f : 80f; targetSagPercent = rally ? 40f : 35f;
            trackExtensionMm = rally ? 150f : 0f; bumpStopStart = rally ? 75f : 80f; bumpStopStrength = rally ? 3.5f : 3f;
            bypassDamping = rally ? 1.7f : 1f; droopDamping = 1f; antiRollRate = Front ? (rally ? 3f : 5f) : (rally ? 2f : 3f);
            bumpDamping = .65f; reboundDamping = .9f; fastBumpDamping = .7f; fastReboundDamping = .8f;
            // Runs after travelMm and targetSagPercent are set, since the suggestion depends on
            // both.
            SuggestSpring();
        }
        // Version 2 stops OnStart from rescaling these values, and AcceptGarageSetup syncs
        // observedKit so Update does not reapply the preset.
        suspensionVersion = 2; AcceptGarageSetup();
    }

    private void ObserveTravel(float dt, bool grounded, float depth, float downSpeed)
    {
        // Depth becomes a fraction of travel, paired with the speed stored on the previous call.
        travelMonitor.Step(dt, grounded, depth / Travel, lastDownSpeed);
        lastDownSpeed = downSpeed;
    }

    // Anti-roll bar and damper state of the last physics step.
    public float AppliedAntiRoll { get; private set; }
    public float AppliedDamper { get; private set; }
    public float BarSampleTime { get; private set; }
    public bool BarComputed { get; private set; }
    public bool BarForceApplied { get; private set; }
    public float BarRequested { get; private set; }
    public float BarForceCap { get; private set; }
    public float BarCapped { get; private set; }
    public string BarGate { get; private set; }
    public uint BarPartnerId { get; private set; }

    // True when this wheel sits ahead of the body's origin (+Y).
    public bool Front
    {
        // False whenever Body is null, so such wheels count as rear.
        get { return Body != null && Body.transform.InverseTransformPoint(part.transform.position).y > 0f; }
    }

    public float BarPreload { get; private set; }
    public float PhysicalCompression { get; private set; }
    public float SupportedMass { get { return supportedMass; } }

    /// <summary>
    /// Body is null unless the parent carries KDAEngine, and most logic stops there.
    /// </summary>
    private Part Body { get { return (part.parent != null && part.parent.FindModuleImplementing<KDAEngine>() != null) ? part.parent : null; } }

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
    
        // Standard setups saved before version 1 are scaled by 1.5 within clamps; a version-0 part
        // then also takes the version-2 step. Example: spring 65 → 97.5 → 121.875.
        if (!LongTravel && suspensionVersion < 1)
        {
            // Outside the editor and flight the version is left as is, so migration waits for a
            // later load.
            if (HighLogic.LoadedSceneIsEditor || HighLogic.LoadedSceneIsFlight)
            {
                springRateNmm = Mathf.Clamp(springRateNmm * 1.5f, 75f, 210f);
                antiRollRate = Mathf.Clamp(antiRollRate * 1.5f, 0f, 90f);
                bumpDamping = Mathf.Clamp(bumpDamping * 1.5f, 0.3f, 1.8f);
                reboundDamping = Mathf.Clamp(reboundDamping * 1.5f, 0.45f, 2.25f);
                fastBumpDamping = Mathf.Clamp(fastBumpDamping * 1.5f, 0.25f, 1.8f);
                fastReboundDamping = Mathf.Clamp(fastReboundDamping * 1.5f, 0.375f, 2.25f);
                suspensionVersion = 1;
            }
        }
        if (!LongTravel && suspensionVersion < 2)
        {
            if (HighLogic.LoadedSceneIsEditor || HighLogic.LoadedSceneIsFlight)
            {
                KDAController carController = Body == null ? null : Body.FindModuleImplementing<KDAController>();
                // Chassis mode 2 scales springs and bars by 1.30, others by 1.25; damping scales
                // by the square root, about 1.118 for 1.25.
                float factor = (carController != null && carController.chassisMode == 2) ? 1.30f : 1.25f;
                float dampingFactor = Mathf.Sqrt(factor);
                springRateNmm = Mathf.Clamp(springRateNmm * factor, 93.75f, 280f);
                antiRollRate = Mathf.Clamp(antiRollRate * factor, 0f, 120f);
                bumpDamping = Mathf.Clamp(bumpDamping * dampingFactor, 0.3f, 2.1f);
                reboundDamping = Mathf.Clamp(reboundDamping * dampingFactor, 0.45f, 2.6f);
                fastBumpDamping = Mathf.Clamp(fastBumpDamping * dampingFactor, 0.25f, 2.1f);
                fastReboundDamping = Mathf.Clamp(fastReboundDamping * dampingFactor, 0.375f, 2.6f);
                suspensionVersion = 2;
            }
        }

        // Hides stock spring/damper tweakables and the auto toggle when present, so only this
        // module's settings show.
        foreach (string f in new[] { "springTweakable", "damperTweakable", "autoSpringDamper", "autoBoost", "useAutoBoost" })
        {
            BaseField field = Fields[f]; if (field != null) { field.guiActive = false; field.guiActiveEditor = false; }
        }
        BaseEvent ev = Events["EvtAutoSpringDamperToggle"];
        if (ev != null) { ev.guiActive = false; ev.guiActiveEditor = false; }
        // Re-clamps the kit and sets control ranges after migration.
        AcceptGarageSetup();

        if (HighLogic.LoadedSceneIsFlight)
        {
            // In flight a separate component is attached and given this module as owner.
            barRunner = gameObject.AddComponent<KDASuspensionBar>();
            barRunner.Owner = this;
        }
    }

    // axleInitialized keeps the per-axle toe, anti-roll and steering defaults to a one-time setup.
    private void Update()
    {
        // Editor-only, and only once the wheel is attached to a part with KDAEngine.
        if (!HighLogic.LoadedSceneIsEditor || Body == null) return;
        // A kit changed through the UI triggers the full preset.
        if (observedKit != suspensionKit) SelectHardware(suspensionKit);
        RefreshTravelControls();
        Fields["toeIn"].guiName = Front ? "Front toe (deg/wheel)" : "Rear toe (deg/wheel)";
        // axleInitialized is persistent, so these defaults are written once per part and never
        // again after saving.
        if (!axleInitialized)
        {
            axleInitialized = true;
            toeIn = Front ? 0f : 0.15f;
            antiRollRate = Front ? 26.25f : 18.75f;
            ModuleWheelSteering s = part.FindModuleImplementing<ModuleWheelSteering>();
            // Only wheels ahead of the body origin keep steering.
            if (s != null) s.steeringEnabled = Front;
        }
    }

    [KSPEvent(guiActiveEditor = true, guiName = "Reset suspension setup")]
    public void ResetSetup()
    {
        // Values equal the standard defaults after both migration steps, e.g. 81.25×1.5 = 121.875
        // N/mm and bump 0.45×1.5×√1.25 ≈ 0.755; the kit itself is not changed.
        springRateNmm = 81.25f * 1.5f; rideHeightMm = 0f; bumpDamping = .45f * 1.5f * Mathf.Sqrt(1.25f);
        reboundDamping = .7f * 1.5f * Mathf.Sqrt(1.25f); fastBumpDamping = .3f * 1.5f * Mathf.Sqrt(1.25f); fastReboundDamping = .5f * 1.5f * Mathf.Sqrt(1.25f);
        antiRollRate = Front ? 26.25f : 18.75f; toeIn = Front ? 0f : 0.15f;
        // Marks the reset values as already migrated.
        suspensionVersion = 2;
    }

    private void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || !baseSetup || part.packed || wheelBase == null || wheelBase.Wheel == null) return;
        KSPWheelController controller = wheelBase.Wheel;
        VPWheelCollider col = controller.wheelCollider;
        if (col == null) return;

        // Spring floor depends on the kit: 5 N/mm for long travel, 93.75 for standard.
        float rateN = LongTravel ? Mathf.Clamp(springRateNmm, 5f, 280f) : Mathf.Clamp(springRateNmm, 93.75f, 280f);
        float travel = Travel;

        // A wheel without an engine body is left to the stock suspension.
        if (Body == null) return;
        if (!calibrated)
        {
            // Captured once per module instance, before any offset is written.
            originalCenter = col.center;
            originalVisualOffset = col.suspensionOffset;
            calibrated = true;
        }

        // Supported mass: the vessel's mass split between the axles by the CoM's
        // longitudinal position, shared among the wheels of each axle.
        float frontMax = float.MinValue, rearMin = float.MaxValue;
        int frontAxles = 0, rearAxles = 0;
        if (Body == null) return;
        // Same side split as EditorCornerLoad but using the live vessel CoM and total mass.
        foreach (Part p in Body.children)
        {
            if (p.FindModuleImplementing<KDASuspension>() == null) continue;
            float ax = Body.transform.InverseTransformPoint(p.transform.position).y;
            if (ax > 0f) { frontMax = Mathf.Max(frontMax, ax); frontAxles++; }
            else { rearMin = Mathf.Min(rearMin, ax); rearAxles++; }
        }
        float comAxial = Body.transform.InverseTransformPoint(vessel.CoM).y;
        float frac = frontMax > rearMin ? Mathf.Clamp((comAxial - rearMin) / (frontMax - rearMin), 0.1f, 0.9f) : 0.5f;
        supportedMass = Mathf.Max(0.01f, (float)vessel.totalMass * (Front ? frac : 1f - frac) / Mathf.Max(1, Front ? frontAxles : rearAxles));

        col.suspensionDistance = travel;
        col.runtimeSuspensionTravel = travel;
        // Anchor 0.25 matches the visual clamp below, which allows a quarter of travel below
        // centre and three quarters above.
        col.suspensionAnchor = 0.25f;

        // Local gravitational acceleration at the wheel.
        float geeMag = (float)FlightGlobals.getGeeForceAtPosition(part.transform.position).magnitude;

        // Ride-height reference offset from static weight (supported mass times local gravity),
        // spring rate and, for long travel, travel; standard ride height is clamped to -20..30.
        float offset = LongTravel ? (float)LongTravelCore.Reference(LongTravelCore.Height(suspensionKit, rideHeightMm), supportedMass * geeMag, rateN, travel) : (float)SuspensionCore.ReferenceOffset(Mathf.Clamp(rideHeightMm, -20f, 30f), supportedMass * geeMag, rateN);
        // Long-travel compression measures contact depth against the current collider centre and
        // is clamped to travel; standard kits leave it 0.
        float physical = LongTravel && controller.IsGrounded ? Mathf.Clamp(controller.currentState.contactDepth - col.center.y, 0f, travel) : 0f;
        // The current bar preload is subtracted, so the depth ApplyBar compares excludes the bar's
        // own shift.
        physicalDepth = controller.IsGrounded ? Mathf.Clamp((LongTravel ? physical : controller.currentState.contactDepth) - BarPreload, 0f, travel) : 0f;
        PhysicalCompression = LongTravel ? physical : physicalDepth;
        baseCenter = originalCenter + Vector3.down * offset;
        StaticSag = (float)LongTravelCore.StaticDepth(supportedMass * geeMag, rateN, travel);
        LateralOffset = LongTravel ? (float)LongTravelCore.Lateral(travel, rideHeightMm, StaticSag, physicalDepth, trackExtensionMm) : 0f;
        if (LongTravel)
        {
            // Mathf.Sign returns 1 at zero, so a wheel on the centreline is treated as +X.
            float side = Mathf.Sign(Body.transform.InverseTransformPoint(part.transform.position).x);
            // Track extension pushes the centre outward along the body's right axis, converted
            // into collider space.
            baseCenter += col.cachedTransform.InverseTransformDirection(Body.transform.right * (side * LateralOffset));
        }
        col.center = baseCenter;
        col.suspensionOffset = originalVisualOffset + offset;

        // Target height of the visible wheel, smoothed in LateUpdate.
        col.updateSuspension = false;
        if (controller.IsGrounded)
        {
            // Height of the wheel centre along collider up: hit point distance plus wheel radius.
            targetVisualHeight = Vector3.Dot(controller.currentState.hit.point - col.cachedTransform.position, col.cachedTransform.up)
                + controller.WheelRadius;
        }
        else targetVisualHeight = col.center.y - travel * 0.25f;
        if (LongTravel) targetVisualHeight = Mathf.Clamp(targetVisualHeight, col.center.y - travel * .25f, col.center.y + travel * .75f);
        if (!visualReady) { visualHeight = targetVisualHeight; visualReady = true; }
        // Bump stop force and effective rate are recomputed from the long-travel compression each
        // step; standard kits use the plain rate with no bump stop.
        BumpStopForce = LongTravel ? (float)LongTravelCore.BumpForce(rateN, travel, physical, bumpStopStart, bumpStopStrength) : 0f;
        EffectiveRate = LongTravel ? (float)LongTravelCore.EffectiveRate(rateN, travel, physical, BumpStopForce) : rateN;
        col.springRate = EffectiveRate;
        col.runtimeSpringRate = EffectiveRate;

        // Bump/rebound damping is chosen by suspension velocity.
        AppliedDamper = (float)SuspensionCore.Damper(rateN, supportedMass, controller.currentState.contactSpeed,
            Mathf.Clamp(bumpDamping, .3f, 2.1f), Mathf.Clamp(reboundDamping, .45f, 2.6f), Mathf.Clamp(fastBumpDamping, .25f, 2.1f),
            Mathf.Clamp(fastReboundDamping, .375f, 2.6f));
        // Long travel scales the base damper by position and droop gains from travel, compression
        // and contact speed.
        if (LongTravel) AppliedDamper *= (float)LongTravelCore.DampingGain(travel, physical, controller.currentState.contactSpeed, bypassDamping, droopDamping);
        col.damperRate = AppliedDamper;
        col.runtimeDamperRate = AppliedDamper;

        // Inherited fields are refreshed so the base module's own reporting sees these values.
        suspCompression = controller.currentState.suspensionCompression;
        suspMass = supportedMass;
        ObserveTravel(Time.fixedDeltaTime, controller.IsGrounded, PhysicalCompression,
            (Body.rb == null ? 0f : Vector3.Dot(Body.rb.GetPointVelocity(part.transform.position), Body.transform.forward)));

        // Return the steering to centre while steering input and trim are idle.
        if (Mathf.Abs(vessel.ctrlState.wheelSteer + vessel.ctrlState.wheelSteerTrim) < 0.002f)
            controller.steerState = Mathf.MoveTowards(controller.steerState, 0f, Time.fixedDeltaTime * 6f);
    }

    private void LateUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || !visualReady || part.packed || wheelBase == null || wheelBase.Wheel == null) return;
        VPWheelCollider col = wheelBase.Wheel.wheelCollider; if (col == null || col.suspensionTransform == null) return;
        // Exponential blend with rate 40/s, independent of frame rate: at 60 fps each frame covers
        // about 49% of the gap.
        visualHeight = Mathf.Lerp(visualHeight, targetVisualHeight, 1f - Mathf.Exp(-Time.deltaTime * 40f));
        col.suspensionTransform.position = col.cachedTransform.position + col.cachedTransform.up * visualHeight;
        // Adds the centre's component off the up axis, so the visible wheel follows the track
        // extension.
        if (LongTravel) col.suspensionTransform.position += Vector3.ProjectOnPlane(col.cachedTransform.TransformVector(col.center), col.cachedTransform.up);
        suspensionPos = col.suspensionTransform.localPosition;
    }

    public void ApplyBar()
    {
        if (!HighLogic.LoadedSceneIsFlight || part.packed || Body == null || wheelBase == null || wheelBase.Wheel == null || !calibrated) return;
        // Only the -X wheel runs the bar, so each pair is computed once; a wheel at exactly x = 0
        // neither drives nor partners.
        if (Body.transform.InverseTransformPoint(part.transform.position).x >= 0f) return; // the bar is driven from the -X side
        // Diagnostics and this wheel's preload are cleared first, so an early return leaves no
        // stale force or shift.
        BarSampleTime = Time.fixedTime; BarComputed = BarForceApplied = false; BarRequested = BarForceCap = BarCapped = 0f;
        BarPartnerId = 0u; BarGate = "no_partner"; AppliedAntiRoll = 0f; SetBarPreload(0f);
        KSPWheelController own = wheelBase.Wheel;
        foreach (Part p in Body.children)
        {
            // Partners must be on +X and on the same end (Front); the first match is used and
            // others are ignored.
            if (p == part || Body.transform.InverseTransformPoint(p.transform.position).x <= 0f) continue;
            KDASuspension other = p.FindModuleImplementing<KDASuspension>();
            if (other == null || other.Front != Front || !other.calibrated || other.wheelBase == null || other.wheelBase.Wheel == null) continue;

            KSPWheelController opp = other.wheelBase.Wheel;
            BarPartnerId = p.flightID;
            // The partner's preload is cleared before either gate can return.
            other.AppliedAntiRoll = 0f; other.SetBarPreload(0f);
            // With both wheels airborne no force is applied and both preloads stay zero.
            if (!own.IsGrounded && !opp.IsGrounded) { BarGate = "both_airborne"; return; }
            float ownSpring = (float)LongTravelCore.Rate(suspensionKit, springRateNmm), otherSpring = (float)LongTravelCore.Rate(other.suspensionKit, other.springRateNmm), travel = Mathf.Min(Travel, other.Travel);
            // Reported request only; the applied force comes from CoupledBar below.
            BarRequested = (physicalDepth - other.physicalDepth) * Mathf.Clamp(antiRollRate, 0f, 120f);
            // Long-travel pairs cap from both rates, the shorter travel and each wheel's weight;
            // standard pairs use a fixed 0.16 factor.
            BarForceCap = LongTravel || other.LongTravel ? (float)LongTravelCore.BarCap(ownSpring, otherSpring, travel, supportedMass * 9.80665, other.supportedMass * 9.80665) : (float)SuspensionCore.BarCapacity(ownSpring, otherSpring, .16);
            float force = (float)SuspensionCore.CoupledBar(physicalDepth, other.physicalDepth, antiRollRate, ownSpring, otherSpring, travel);
            force = Mathf.Clamp(force, -BarForceCap, BarForceCap);
            // Equal and opposite force on the two wheels.
            BarComputed = BarForceApplied = true; BarCapped = AppliedAntiRoll = force; other.AppliedAntiRoll = -force;
            // Force becomes a centre shift by dividing by stiffness; long travel uses the stiffer
            // of spring and bump-stop-raised rate, so a stiffened wheel moves less.
            SetBarPreload(force / (LongTravel ? Mathf.Max(ownSpring, EffectiveRate) : ownSpring));
            other.SetBarPreload(-force / (other.LongTravel ? Mathf.Max(otherSpring, other.EffectiveRate) : otherSpring));
            BarGate = own.IsGrounded && opp.IsGrounded ? "spring_coupled" : "one_contact_spring_coupled";
            return;
        }
    }

    private void SetBarPreload(float offset)
    {
        // Callers must ensure wheelBase.Wheel exists; the shift is measured from baseCenter, so
        // repeated calls replace rather than add.
        BarPreload = offset; VPWheelCollider col = wheelBase.Wheel.wheelCollider;
        col.center = baseCenter + Vector3.down * offset;
        // The visual offset follows ride height (original minus base centre height) plus the
        // preload.
        col.suspensionOffset = originalVisualOffset + (originalCenter.y - baseCenter.y) + offset;
    }

    public override void OnDestroy()
    {
        // Removes the bar component added in OnStart.
        if (barRunner != null) Destroy(barRunner);
        base.OnDestroy();
    }

    public override string GetInfo()
    {
        // Static text shown in the part's editor info.
        return "Axle-linked coilovers: independent spring rate and ride height, bump/rebound damping, fast-shaft damping, anti-roll and toe-in. Tune in SPH/VAB.";
    }
}
