/*
 * Stability and steering control for a stock rover, run from one ECU part that is mounted arrow
 * forward. At startup the bootstrap applies the assembly's Harmony patches and records whether
 * that worked in EcuHooks.Ready. In flight, Update keeps the module subscribed to the vessel's
 * fly-by-wire event and calls Scan every half second. Scan elects one ECU, gathers stock wheels,
 * picks a front steering pair and measures track, wheelbase and CG height. Drive then rewrites the
 * steering input through AddonSteering, while PrepareAddonPhysics uses AddonPitchGuard to limit
 * front braking. Release undoes all of this whenever a precondition fails, and wheel group choices
 * persist as ECU_WHEEL nodes keyed by craftID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using ZalroNo.ECU;
using UnityEngine;

/// <summary>
/// Runs once, as soon as the game starts; if patching throws, Ready stays false and Scan later
/// refuses to take over any rover.
/// </summary>
[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class DRALANIABootstrap : MonoBehaviour
{
    void Awake()
    {
        try
        {
            // PatchAll applies every patch class in this assembly, and Ready is set only after it
            // returns without an exception.
            new Harmony("ZalroNo.OptionalRoverECU").PatchAll(typeof(DRALANIABootstrap).Assembly);
            EcuHooks.Ready = true;
        }
        catch (Exception e)
        {
            EcuHooks.Ready = false;
            Debug.LogError("[KDA ECU] Hook installation failed; native rovers remain untouched: " + e);
        }
    }
}

public sealed class DRALANIA : PartModule
{
    /// <summary>
    /// Group values match the setup button labels: 0 AUTO, 1 FRONT, 2 REAR, 3 EXCLUDE. It is a
    /// class so that Choice can hand out a shared entry that callers edit in place.
    /// </summary>
    public sealed class WheelChoice { public int Group; }
    [UI_ChooseOption(options = new[] { "Unstable", "Normal" })]
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "SC profile")]
    public int addonProfile = 0;
    readonly AddonSteering addonSteering = new AddonSteering();
    readonly AddonPitchGuard addonPitch = new AddonPitchGuard();
    /// <summary>
    /// A value of -1 never equals a valid profile, so the next active AddonPresentation call resets
    /// the addon controllers.
    /// </summary>
    int lastAddonProfile = -1;
    /// <summary>
    /// Holds the Time.fixedTime of the last PrepareAddonPhysics run; -1 guarantees that the next
    /// call runs.
    /// </summary>
    float addonPhysicsStep = -1f;
    bool baselineReady;
    /// <summary>
    /// Share of wheel load on the rear wheels, learned while the rover is not braking; 0.5 is used
    /// until baselineReady.
    /// </summary>
    double baselineRearShare = 0.5;
    /// <summary>
    /// Smoothed ground normal; the zero vector means no contact has been seen since the last reset.
    /// </summary>
    Vector3 addonGroundNormal = Vector3.zero;
    [KSPField(guiActive = true, guiName = "Pitch support")]
    public string addonPitchStatus = "Standby";
    [KSPField(guiActive = true, guiName = "Front brake allowance", guiFormat = "P0")]
    public float addonBrakeScale = 1f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "ECU / SC enabled")]
    public bool ecuEnabled = true;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Adaptive steering")]
    public bool adaptiveSteering = true;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Yaw stability / brake aid")]
    public bool yawStability = true;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "ABS")]
    public bool absEnabled = true;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Brake traction aid")]
    public bool brakeTraction = true;
    [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 0.05f)]
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Assistance", guiFormat = "P0")]
    public float assistance = 1f;
    [UI_FloatRange(minValue = 60f, maxValue = 160f, stepIncrement = 5f)]
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Cornering allowance", guiUnits = "%", guiFormat = "F0")]
    public float corneringPercent = 100f;
    [KSPField(guiActive = true, guiName = "Effective cornering budget", guiUnits = " g", guiFormat = "F2")]
    public float effectiveBudget;
    [KSPField(guiActive = true, guiName = "ECU status")]
    public string ecuStatus = "Mount arrow forward; open ECU setup";

    /// <summary>
    /// Filled by Scan and emptied by Release only after each wheel has been restored.
    /// </summary>
    internal readonly List<EcuWheel> Wheels = new List<EcuWheel>();
    readonly Dictionary<uint, WheelChoice> choices = new Dictionary<uint, WheelChoice>();
    /// <summary>
    /// Geometry defaults, used until a successful Scan measures the real wheel layout.
    /// </summary>
    Vessel subscribed; float nextScan; float wheelbase = 2f; float track = 1f; float cgHeight = .5f; float midZ;
    internal bool Active;
    /// <summary>
    /// Indices into Wheels of the chosen left and right steering wheels; -1 until EcuCore.FrontPair
    /// finds them.
    /// </summary>
    int leftSteering = -1, rightSteering = -1;
    internal float YawError;
    internal float SteeringDegrees;

    /// <summary>
    /// Returns +1 when the wheel collider's up axis lies within 60 degrees of the ECU's up axis
    /// (dot of at least 0.5), -1 when it is flipped by the same margin, and 0 when it is tilted in
    /// between or has no collider. For example, a dot of 0.87 gives 1 and a dot of 0.3 gives 0.
    /// </summary>
    internal float SteeringOrientation(EcuWheel wheel)
    {
        if (wheel.Wheel.wheelCollider == null || wheel.Wheel.wheelCollider.cachedTransform == null) return 0f;
        float alignment = Vector3.Dot(wheel.Wheel.wheelCollider.cachedTransform.up, part.transform.up);
        return Mathf.Abs(alignment) < .5f ? 0f : Mathf.Sign(alignment);
    }

    /// <summary>
    /// Called from Update and from each DriveAddon pass. The pitch readouts are shown only while
    /// the ECU is enabled, and a profile change while active clears the controllers' history.
    /// </summary>
    void AddonPresentation()
    {
        addonProfile = AddonProfile.Normalize(addonProfile);
        Fields["addonPitchStatus"].guiActive = Fields["addonBrakeScale"].guiActive = ecuEnabled;
        if (!Active) return;
        if (lastAddonProfile != addonProfile)
        {
            ResetAddonState();
            lastAddonProfile = addonProfile;
        }
    }

    void ResetAddonState()
    {
        addonSteering.Reset(); addonPitch.Reset();
        SteeringDegrees = 0f; addonBrakeScale = 1f; addonPitchStatus = "Standby"; addonPhysicsStep = -1f; lastAddonProfile = -1; baselineReady = false; baselineRearShare = .5; addonGroundNormal = Vector3.zero;
    }

    /// <summary>
    /// Runs in the fly-by-wire callback. Velocity is split along the ECU part's forward and right
    /// axes, which is why the mounting direction matters.
    /// </summary>
    void DriveAddon(FlightCtrlState state)
    {
        AddonPresentation();
        Vector3 velocity = vessel.srf_velocity;
        float longitudinal = Vector3.Dot(velocity, part.transform.forward);
        float lateral = Vector3.Dot(velocity, part.transform.right);
        // controlAngle ends as the smallest ControlAngle among FrontSteer wheels, or stays 180
        // when there are none.
        float controlAngle = 180f; float front = 0f, rear = 0f; int grounded = 0; Vector3 slopeNormal = Vector3.zero;
        foreach (EcuWheel w in Wheels)
        {
            if (w.FrontSteer) controlAngle = Mathf.Min(controlAngle, w.ControlAngle);
            // Wheels without state or off the ground still set controlAngle above, but add no load
            // and no ground normal.
            if (w.Wheel.currentState == null || !w.Wheel.IsGrounded) continue;
            grounded++; slopeNormal += w.Wheel.currentState.hit.normal;
            float load = Mathf.Max(0f, w.Wheel.currentState.downforce);
            if (Local(w.Part).x < SteeringCentreX) front += load; else rear += load;
        }
        float geeForce = (float)FlightGlobals.getGeeForceAtPosition(part.transform.position).magnitude;
        effectiveBudget = (float)EcuCore.Budget(corneringPercent, track, cgHeight);
        // Atan2 gives the slip angle in degrees, with 0 at standstill; for example, 1 m/s lateral
        // at 10 m/s forward gives about 5.7 degrees.
        float sideslip = Mathf.Atan2(lateral, longitudinal) * Mathf.Rad2Deg;
        float yawRate = part.rb == null ? 0f : Vector3.Dot(part.rb.angularVelocity, part.transform.up);
        // The sum of contact normals must have a squared length above 0.01 before it is
        // normalised; otherwise the terrain angle is 0.
        float terrainAngle = slopeNormal.sqrMagnitude > .01f ? Vector3.Angle(part.transform.up, slopeNormal.normalized) : 0f;
        // Pilot input is steer plus trim, and the load imbalance is |front-rear|/(front+rear) with
        // a denominator of at least 0.01; front 6 and rear 4 give 0.2. Trim is subtracted from the
        // result so that wheelSteer plus trim equals the Step output. Ground contact counts only
        // with two or more grounded wheels.
        state.wheelSteer = (float)addonSteering.Step(Time.fixedDeltaTime, AddonProfile.Normalize(addonProfile), adaptiveSteering, yawStability, assistance, state.wheelSteer + state.wheelSteerTrim, longitudinal, controlAngle, wheelbase, geeForce, sideslip, yawRate, terrainAngle, Math.Abs(front - rear) / Math.Max(.01, front + rear), effectiveBudget, grounded >= 2)
            - state.wheelSteerTrim;
        // Steering in degrees is total steer times the tightest front angle; for example, 0.5 × 30
        // gives 15 degrees.
        SteeringDegrees = (state.wheelSteer + state.wheelSteerTrim) * controlAngle;
        YawError = yawStability ? (float)addonSteering.YawError : 0f;
    }

    /// <summary>
    /// Fixed-time guard: extra calls within the same physics step return at once, so the load and
    /// pitch estimate is made once per step.
    /// </summary>
    internal void PrepareAddonPhysics()
    {
        if (!Active || addonPhysicsStep == Time.fixedTime) return;
        addonPhysicsStep = Time.fixedTime;
        int rearWheels = 0, groundedRearWheels = 0, loadedFrontWheels = 0; double rearLoad = 0, totalLoad = 0, maxDemand = 0; bool unloaded = false; Vector3 surfaceNormal = Vector3.zero;
        foreach (EcuWheel w in Wheels)
        {
            VehiclePhysics.VehicleBase.WheelState state = w.Wheel.currentState; if (state == null) continue;
            bool front = IsFront(w), grounded = w.Wheel.IsGrounded;
            // Airborne wheels add zero load but still count toward rearWheels below.
            double load = grounded ? Math.Max(0f, state.downforce) : 0;
            totalLoad += load;
            if (!front)
            {
                rearWheels++; rearLoad += load;
                if (grounded) groundedRearWheels++;
                // A single rear wheel that is airborne or at near-zero load marks the rear as
                // unloaded.
                if (!grounded || load <= .0001) unloaded = true;
            }
            else if (grounded && load > .0001) loadedFrontWheels++;
            if (grounded) surfaceNormal += state.hit.normal;
            // Wheels driven by keyboard brakes read the Space key directly as 0 or 1; the others
            // report their own brakeInput. The largest value is the brake demand.
            maxDemand = Math.Max(maxDemand, w.Wheel.keyboardBrakes ? (Input.GetKey(KeyCode.Space) ? 1 : 0) : w.Wheel.brakeInput);
        }
        if (surfaceNormal.sqrMagnitude > .01f)
        {
            Vector3 unitNormal = surfaceNormal.normalized;
            // The first normal is adopted directly; after that it moves toward the new one by
            // fixedDeltaTime × 4 per step, which is 8% at 0.02 s.
            addonGroundNormal = addonGroundNormal.sqrMagnitude < .01f ? unitNormal : Vector3.Slerp(addonGroundNormal, unitNormal, Mathf.Clamp01(Time.fixedDeltaTime * 4f));
        }
        double rearShare = totalLoad > .001 ? rearLoad / totalLoad : 0;
        // The baseline learns only while the rover is almost not braking, with every rear wheel
        // grounded and a loaded front wheel. The first sample is taken whole, and later samples
        // are low-passed at dt × 2, which is 4% at 0.02 s.
        if (maxDemand < .02 && rearWheels > 0 && groundedRearWheels == rearWheels && loadedFrontWheels > 0 && totalLoad > .001)
        { baselineRearShare = baselineReady ? baselineRearShare + (rearShare - baselineRearShare) * Math.Min(1f, Time.fixedDeltaTime * 2f) : rearShare; baselineReady = true; }
        float longitudinal = Vector3.Dot(vessel.srf_velocity, part.transform.forward);
        // The dot product is clamped to [-1, 1] to keep Asin defined. Facing uphill makes
        // forward·normal negative and the pitch positive; a dot of 0.1 gives about -5.7 degrees.
        double terrainPitch = addonGroundNormal.sqrMagnitude > .01f ? -Math.Asin(Math.Max(-1, Math.Min(1, Vector3.Dot(part.transform.forward, addonGroundNormal)))) * 180 / Math.PI : 0;
        double pitchRate = part.rb == null ? 0 : Vector3.Dot(part.rb.angularVelocity, part.transform.right);
        // With no rear wheels the guard is skipped and the allowance stays at 1.
        addonBrakeScale = rearWheels == 0 ? 1f : (float)addonPitch.Step(Time.fixedDeltaTime, AddonProfile.Normalize(addonProfile), maxDemand, longitudinal, terrainPitch, pitchRate, rearShare, baselineRearShare, unloaded, loadedFrontWheels > 0);
        addonPitchStatus = addonBrakeScale < .99 ? (addonProfile == 0 ? "Early nose-dive relief" : "Reactive: rear wheel unloaded") : (addonProfile == 0 ? "Watching pitch / rear load" : "Waiting for full rear-wheel unloading");
    }

    /// <summary>
    /// Only front wheels get the reduced allowance; rear wheels always get 1.
    /// </summary>
    internal float AddonBrakeAllowance(EcuWheel wheel) { return IsFront(wheel) ? addonBrakeScale : 1f; }

    /// <summary>
    /// The instance ID makes the input-lock name unique, so that two ECU modules never remove each
    /// other's lock.
    /// </summary>
    string LockName { get { return "KDA.ECU." + GetInstanceID(); } }
    Rect setupRect = new Rect(240, 130, 790, 530); Vector2 wheelScroll; bool windowOpen; bool windowLocked;
    /// <summary>
    /// Lateral midpoint of the two steering wheels in the ECU frame, or 0 before a pair has been
    /// chosen.
    /// </summary>
    internal float SteeringCentreX
    {
        get
        {
            return leftSteering >= 0 && rightSteering >= 0
                ? (Local(Wheels[leftSteering].Part).x + Local(Wheels[rightSteering].Part).x) * .5f
                : 0f;
        }
    }
    /// <summary>
    /// The window is drawn only in the editor or flight and is clamped to fit the screen. Game
    /// input is locked while the mouse is over it and unlocked when the mouse leaves.
    /// </summary>
    void OnGUI()
    {
        if (!windowOpen || (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight)) { UnlockSetup(); return; }
        setupRect.width = Mathf.Min(790, Screen.width - 20); setupRect.height = Mathf.Min(530, Screen.height - 20);
        setupRect.x = Mathf.Clamp(setupRect.x, 0, Screen.width - setupRect.width); setupRect.y = Mathf.Clamp(setupRect.y, 0, Screen.height - setupRect.height);
        setupRect = GUI.Window(GetInstanceID(), setupRect, DrawSetup, "KDA - ROVER DRIVE-BY-WIRE ECU");
        // Input.mousePosition has its origin at the bottom left and GUI rectangles at the top
        // left, so y is flipped.
        Vector2 p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        if (setupRect.Contains(p) && !windowLocked) { InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK | ControlTypes.FLIGHTINPUT | ControlTypes.TIMEWARP | ControlTypes.MAIN_MENU, LockName); windowLocked = true; }
        else if (!setupRect.Contains(p)) UnlockSetup();
    }
    void UnlockSetup() { if (windowLocked) { InputLockManager.RemoveControlLock(LockName); windowLocked = false; } }
    void DrawSetup(int id)
    {
        float W = setupRect.width;
        GUI.Label(new Rect(16, 27, W - 32, 42), "Mount the ECU flat with its arrow pointing forwards and its top facing up.\nON: exactly two front steering wheels. OFF: native wheel settings are restored.");
        if (GUI.Button(new Rect(W - 78, 3, 68, 22), "CLOSE")) { windowOpen = false; UnlockSetup(); }
        if (GUI.Button(new Rect(16, 77, 235, 31), ecuEnabled ? "ECU / SC: ON" : "ECU / SC: OFF")) ToggleEcu();
        if (GUI.Button(new Rect(266, 77, 205, 31), "REFRESH WHEELS")) { Release(); nextScan = 0; }
        GUI.Label(new Rect(16, 116, W - 32, 52), "Unstable / Normal profiles, adaptive steering, yaw brake support and ABS.\nNative motors, resource use, suspension and tire grip are always retained.");
        GUI.Label(new Rect(16, 174, W - 32, 25), "WHEEL                                      GROUP");
        List<Part> wheels = new List<Part>();
        // In the editor this lists the ship being built; in flight it lists the vessel, or nothing
        // if there is none.
        foreach (Part p in HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null ? EditorLogic.fetch.ship.parts : vessel == null ? new List<Part>() : vessel.parts)
            if (p.FindModuleImplementing<ModuleWheelBase>() != null) wheels.Add(p);
        float viewH = Mathf.Max(90, setupRect.height - 268);
        wheelScroll = GUI.BeginScrollView(new Rect(12, 204, W - 24, viewH), wheelScroll, new Rect(0, 0, Mathf.Max(660, W - 48), Mathf.Max(viewH, wheels.Count * 42)));
        for (int i = 0; i < wheels.Count; i++)
        {
            Part p = wheels[i]; WheelChoice c = Choice(p); string name = p.partInfo == null ? p.name : p.partInfo.title;
            GUI.Label(new Rect(6, i * 42, 300, 34), name + " #" + p.craftID + "\n" + Local(p).z.ToString("F2") + "m forward / " + Local(p).x.ToString("F2") + "m right");
            // Group buttons can be clicked only in the editor; in flight they are greyed out.
            GUI.enabled = HighLogic.LoadedSceneIsEditor;
            // Cycles AUTO, FRONT, REAR, EXCLUDE and back to AUTO. Setting nextScan to 0 makes the
            // next Update scan again.
            if (GUI.Button(new Rect(310, i * 42, 150, 34), new[] { "AUTO", "FRONT", "REAR", "EXCLUDE" }[c.Group])) { c.Group = (c.Group + 1) % 4; nextScan = 0; }
        }
        GUI.enabled = true; GUI.EndScrollView();
        GUI.Label(new Rect(16, setupRect.height - 54, W - 32, 46), HighLogic.LoadedSceneIsEditor ? "Save the craft to keep ECU tuning and wheel groups. Front pair: one steering-capable wheel on each side.\nAdditional axles may be driven; they do not steer while the ECU is ON." : ecuStatus + "\nWheel groups are editor-only. Toggle ECU OFF to restore the native rover.");
        GUI.DragWindow(new Rect(0, 0, W - 90, 24));
    }
    /// <summary>
    /// A wheel counts as front if it is forced to FRONT, or if it is AUTO and its local z is at or
    /// ahead of midZ from the last Scan.
    /// </summary>
    internal bool IsFront(EcuWheel w) { WheelChoice c = Choice(w.Part); return c.Group == 1 || (c.Group == 0 && Local(w.Part).z >= midZ); }
    /// <summary>
    /// The first lookup creates an AUTO entry, so any wheel that is viewed or scanned is also
    /// written out by OnSave.
    /// </summary>
    internal WheelChoice Choice(Part p) { WheelChoice c; if (!choices.TryGetValue(p.craftID, out c)) { c = new WheelChoice(); choices[p.craftID] = c; } return c; }
    internal Vector3 Local(Part p) { return part.transform.InverseTransformPoint(p.transform.position); }

    /// <summary>
    /// Rebuilds the group choices from ECU_WHEEL nodes. Nodes whose values fail to parse are
    /// skipped, and groups are clamped to 0..3.
    /// </summary>
    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        addonProfile = AddonProfile.Normalize(addonProfile);
        choices.Clear(); uint id; int group;
        foreach (ConfigNode n in node.GetNodes("ECU_WHEEL"))
            if (uint.TryParse(n.GetValue("craftId"), out id) && int.TryParse(n.GetValue("group"), out group)) choices[id] = new WheelChoice { Group = Mathf.Clamp(group, 0, 3) };
    }
    public override void OnSave(ConfigNode node)
    {
        base.OnSave(node);
        // Old nodes are removed first, so that saving twice does not leave duplicate entries.
        node.RemoveNodes("ECU_WHEEL");
        foreach (KeyValuePair<uint, WheelChoice> kv in choices) { ConfigNode n = node.AddNode("ECU_WHEEL"); n.AddValue("craftId", kv.Key); n.AddValue("group", kv.Value.Group); }
    }
    public override void OnStart(PartModule.StartState state) { base.OnStart(state); Subscribe(); AddonPresentation(); }
    /// <summary>
    /// Only acts in flight and when the part's vessel has changed. It releases the wheels, moves
    /// the fly-by-wire handler to the new vessel and forces a rescan.
    /// </summary>
    void Subscribe()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == subscribed) return;
        Release(); if (subscribed != null) subscribed.OnFlyByWire -= Drive;
        subscribed = vessel; if (subscribed != null) subscribed.OnFlyByWire += Drive; nextScan = 0;
    }
    [KSPAction("Toggle ECU / stability control")]
    public void ToggleAction(KSPActionParam p) { ToggleEcu(); }
    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Toggle ECU / SC")]
    public void ToggleEcu() { ecuEnabled = !ecuEnabled; if (!ecuEnabled) Release(); nextScan = 0; }
    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "ECU setup / wheel groups")]
    public void OpenSetup() { windowOpen = !windowOpen; if (!windowOpen) UnlockSetup(); }
    void Update()
    {
        Subscribe(); AddonPresentation();
        if (!HighLogic.LoadedSceneIsFlight) return;
        // Any failed precondition releases the wheels on every frame, not only when Scan next
        // runs.
        if (!ecuEnabled || !EcuHooks.Ready || vessel == null || vessel.packed || vessel != FlightGlobals.ActiveVessel) Release();
        // Uses real time, so scanning continues at 0.5 s intervals while time is warped or paused.
        if (Time.realtimeSinceStartup >= nextScan) { nextScan = Time.realtimeSinceStartup + .5f; Scan(); }
    }
    void Scan()
    {
        if (!ecuEnabled || !EcuHooks.Ready || vessel == null || vessel.packed || vessel != FlightGlobals.ActiveVessel) { Release(); ecuStatus = !EcuHooks.Ready ? "ECU hook unavailable" : (!ecuEnabled ? "OFF - native rover restored" : "Standby"); return; }
        DRALANIA owner = null;
        foreach (Part p in vessel.parts)
        {
            // If any part carries a KDAEngine or KDAController, the whole vessel is left alone.
            if (p.FindModuleImplementing<KDAEngine>() != null || p.FindModuleImplementing<KDAController>() != null) { Release(); ecuStatus = "Existing KDA car - ECU bypassed"; return; }
            // The enabled ECU with the lowest flightID wins, so only one module drives a vessel
            // that carries several.
            foreach (PartModule m in p.Modules) { DRALANIA ecu = m as DRALANIA; if (ecu != null && ecu.ecuEnabled && (owner == null || ecu.part.flightID < owner.part.flightID)) owner = ecu; }
        }
        if (owner != this) { Release(); ecuStatus = "Standby - another ECU owns this rover"; return; }
        List<ModuleWheelBase> found = new List<ModuleWheelBase>();
        // Only modules whose exact type is ModuleWheelBase are taken; subclasses are ignored.
        foreach (Part p in vessel.parts) foreach (PartModule m in p.Modules) { ModuleWheelBase wb = m as ModuleWheelBase; if (wb != null && wb.GetType() == typeof(ModuleWheelBase) && wb.Wheel != null) found.Add(wb); }
        // Any difference in count, or any tracked wheel that was detached, removed or given a new
        // Wheel object, triggers a full rebuild.
        bool changed = found.Count != Wheels.Count;
        foreach (EcuWheel w in Wheels) if (w.Part == null || w.Part.vessel != vessel || !found.Contains(w.Base) || w.Base.Wheel != w.Wheel) changed = true;
        if (changed)
        {
            Release(); foreach (ModuleWheelBase wheelBase in found) Wheels.Add(new EcuWheel(this, wheelBase));
        }
        if (Wheels.Count < 4) { Release(); ecuStatus = "Requires at least four stock rover wheels"; return; }
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        WheelPoint[] points = new WheelPoint[Wheels.Count];
        for (int i = 0; i < Wheels.Count; i++)
        {
            EcuWheel w = Wheels[i]; Vector3 p = Local(w.Part); WheelChoice c = Choice(w.Part);
            // Wheel positions and groups are copied into plain points for EcuCore.FrontPair.
            points[i] = new WheelPoint { X = p.x, Z = p.z, CanSteer = w.Steering != null, Group = c.Group };
            minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x); minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
        }
        int[] pair = EcuCore.FrontPair(points); leftSteering = pair[0]; rightSteering = pair[1];
        if (leftSteering < 0 || rightSteering < 0) { Release(); ecuStatus = "Choose one front steering wheel on each side"; return; }
        // Track and wheelbase have a floor of 0.2 m; midZ is the dividing line that IsFront uses
        // for AUTO wheels.
        track = Mathf.Max(.2f, maxX - minX); wheelbase = Mathf.Max(.2f, maxZ - minZ); midZ = (maxZ + minZ) * .5f;
        // Contact height per wheel is its local y minus its radius. CG height is the CoM's local y
        // above the mean contact height, at least 0.15 m; for example, a CoM at 0.4 and mean
        // contacts at -0.6 give 1.0.
        float contactHeights = 0f; foreach (EcuWheel w in Wheels) contactHeights += Local(w.Part).y - w.Wheel.WheelRadius;
        cgHeight = Mathf.Max(.15f, part.transform.InverseTransformPoint(vessel.CoM).y - contactHeights / Wheels.Count);
        Active = true;
        // Only the chosen pair is activated as steering; every other wheel is activated with
        // steering off.
        for (int i = 0; i < Wheels.Count; i++) Wheels[i].Activate(i == leftSteering || i == rightSteering);
        ecuStatus = "ECU: 2 steering / native power";
    }
    void Drive(FlightCtrlState state)
    {
        // The checks are repeated because the callback can fire between the half-second scans.
        if (!Active || !ecuEnabled || vessel == null || vessel.packed || vessel != FlightGlobals.ActiveVessel) return;
        DriveAddon(state);
    }
    /// <summary>
    /// Each wheel's native setup is restored before the list is cleared, and all addon history is
    /// reset.
    /// </summary>
    internal void Release() { Active = false; foreach (EcuWheel w in Wheels) w.Restore(); Wheels.Clear(); YawError = 0; ResetAddonState(); }
    /// <summary>
    /// Unhooks the vessel event and drops the input lock, so that neither outlives the part.
    /// </summary>
    void OnDestroy() { Release(); if (subscribed != null) subscribed.OnFlyByWire -= Drive; UnlockSetup(); }
    public override string GetInfo() { return "Rover ECU: Unstable and Normal stability profiles, adaptive steering, yaw braking, ABS and brake traction. Native motors, tires and suspension are retained. Mount arrow forward/up. Exactly two front wheels steer while ON; OFF restores their original steering setup."; }
}
