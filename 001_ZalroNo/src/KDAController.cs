/*
 * Runs a steering and stability assist for a wheeled vessel built around this part. Each
 * fly-by-wire frame, Drive surveys the wheels whose parent is this part and gets steering limits
 * for the current mode from KDACore or RoadSportCore. It then smooths and blends the driver's
 * steering and writes the result back into the control state. The helper objects declared at the
 * end of the class carry filter state between frames, and each is reset whenever its mode or
 * conditions stop applying. Update keeps the OnFlyByWire subscription pointed at the current
 * vessel, and in the editor it pushes chassis presets to the child suspension and grip modules.
 */
using System;
using ZalroNo;
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Mode indices follow ModeName: 0 Road, 1 Sport, 2 Race, 3 Drift. Both chassisMode and driveMode
/// use that order.
/// </summary>
public class KDAController:PartModule
{
    /// <summary>
    /// In the editor, Update compares this against previousPreset and calls ApplyPreset when it
    /// changes, so picking a preset rewrites the child tires at once.
    /// </summary>
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Chassis preset"), UI_ChooseOption(options = new[] { "Road", "Sport", "Race", "Drift" })]
    public int chassisMode = 1;

    /// <summary>
    /// Drive branches on this index in many places, so it must stay within 0..3; SelectDriveMode
    /// clamps it.
    /// </summary>
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "SC mode"), UI_ChooseOption(options = new[] { "Road", "Sport", "Race", "Drift" })]
    public int driveMode = 1;

    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Drift steering lock (deg)", guiFormat = "F0"), UI_FloatRange(minValue = 25f, maxValue = 75f, stepIncrement = 1f)]
    public float driftSteeringLock = 50f;

    /// <summary>
    /// Update calls this every frame, so the stored value is always whatever KDACore.DriftLock
    /// returns for the slider value.
    /// </summary>
    public void SetDriftSteeringLock(float degrees)
    {
        driftSteeringLock = (float)KDACore.DriftLock(degrees);
    }

    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Stability control (SC)")]
    public bool stabilityEnabled = true;

    [KSPAction("Toggle stability control")]
    public void ToggleSc(KSPActionParam p)
    {
        stabilityEnabled = !stabilityEnabled;
    }

    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "SC ENABLE")]
    public void EnableSc()
    {
        stabilityEnabled = true;
    }

    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "SC DISABLE")]
    public void DisableSc()
    {
        stabilityEnabled = false;
    }

    /// <summary>
    /// Drive treats an assistance of 0 the same as SC being disabled: the local a becomes 0 and the
    /// early standby path is taken.
    /// </summary>
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "SC assistance", guiFormat = "P0"), UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = .05f)]
    public float assistance = 1f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Cornering allowance +/- (%)", guiFormat = "F0"), UI_FloatRange(minValue = -40f, maxValue = 60f, stepIncrement = 5f)]
    public float corneringAdjustmentPercent = 0f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Allowed oversteer (deg)", guiFormat = "F0"), UI_FloatRange(minValue = 0f, maxValue = 18f, stepIncrement = 1f)]
    public float allowedOversteer = 5f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Stability throttle aid", guiFormat = "P0"), UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = .05f)]
    public float throttleAid = 1f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Keyboard steering smoothing (s)", guiFormat = "F2"), UI_FloatRange(minValue = .05f, maxValue = .35f, stepIncrement = .01f)]
    public float keyboardSmoothing = .16f;
    /// <summary>
    /// Recomputed by Drive from the mode and the cornering grip. The airborne extreme-speed path
    /// uses it as its budget, falling back to .95 while it is still 0.
    /// </summary>
    [KSPField(guiActive = true, guiName = "SC cornering budget", guiUnits = " g", guiFormat = "F2")]
    public float corneringBudgetG;
    [KSPField(guiActive = true, guiName = "SC status")]
    public string status = "Ready";

    /// <summary>
    /// Reads as 1 unless SC is enabled, a KDACarControls module exists and its TcsActive is true;
    /// only then is the filtered cut exposed.
    /// </summary>
    public float ThrottleScale
    {
        get
        {
            KDACarControls c = part == null ? null : part.FindModuleImplementing<KDACarControls>();
            return stabilityEnabled && c != null && c.TcsActive ? throttleScale : 1f;
        }
        // The setter always stores the value, even while the getter is reporting 1.
        private set { throttleScale = value; }
    }

    public float SteeringLimit { get; private set; }
    public float SteeringCorrection { get; private set; }
    public float RawSteering { get; private set; }
    public float LastRecoveryLimit { get; private set; }
    public double DesiredYaw { get; private set; }
    public bool ObserverActive { get { return observer.Active; } }
    public double ObservedSlip { get { return observer.Slip; } }
    public double ObservedYaw { get { return observer.Yaw; } }
    public double ObservedSlipRate { get { return observer.SlipRate; } }
    public double ObservedYawRate { get { return observer.YawRate; } }
    public double RaceRecoveryBias { get { return raceKeyboard.Bias; } }
    public float DriverSteering { get { return driverSteer; } }
    public float YawBrakeDemand { get { return yawBrake; } }
    public double DriftBias { get { return driftKeyboard.Bias; } }
    /// <summary>
    /// True only after Drive has produced output, and only while SC is enabled and some blend,
    /// observer or governor for the current mode is steering.
    /// </summary>
    public bool RecoveryActive { get { return stabilityEnabled && hasOutput && (extremeGovernorActive || observer.Active || (driveMode == 3 && (driftIntent.Active || driftKeyboard.Blending)) || (driveMode == 2 && raceKeyboard.Blending) || (RoadSportCore.Applies(driveMode) && roadKeyboard.Blending)); } }
    public float RecoveryCommand { get { return outputSteer; } }
    public string ModeName { get { return driveMode == 3 ? "Drift" : (driveMode == 2 ? "Race" : (driveMode == 1 ? "Sport" : "Road")); } }
    public double AwdRotationIntent { get { return awdDriftTrim.RotationIntent; } }
    public double AwdAddedSteering { get { return awdDriftTrim.AddedSteering; } }
    public double AwdCorneringSteer { get { return awdCornering.AddedSteering; } }
    public double AwdCorneringYawDeficit { get { return awdCornering.YawDeficit; } }
    public double AwdCorneringRearAssist { get { return awdCornering.RearAssist; } }
    public double AwdCorneringSupport { get { return awdCornering.Support; } }
    /// <summary>
    /// engine is looked up once in OnStart. outputSteer is the last final steering command, and
    /// driverSteer is the smoothed driver input that Drive carries across frames.
    /// </summary>
    private KDAEngine engine; private float outputSteer, driverSteer;
    /// <summary>
    /// hasOutput records that the previous frame wrote steering. While it is false, Drive restarts
    /// driverSteer at 0 and uses fresh values instead of the previous output.
    /// </summary>
    private bool hasOutput, extremeGovernorActive;
    /// <summary>
    /// These persistent fields are diagnostic values that Drive overwrites each frame with the Race
    /// and Road/Sport settling and turn-in results.
    /// </summary>
    [KSPField]
    public float raceTurnInScale = 1f;
    [KSPField]
    public float roadSportTurnScale = 1f;
    [KSPField]
    public float raceSettlingWeight;
    [KSPField]
    public float roadSportSettlingWeight;
    [KSPField]
    public float roadSportRecoveryBias;
    /// <summary>
    /// Clears the Road/Sport blend, settling and cornering state and returns their diagnostic
    /// fields to neutral. Drive calls it whenever the Road/Sport path does not apply.
    /// </summary>
    private void ResetRoad()
    {
        roadKeyboard.Reset();
        roadSettling.Reset();
        roadCornering.Reset();
        roadSportTurnScale = 1f;
        roadSportSettlingWeight = roadSportRecoveryBias = 0f;
    }
    /// <summary>
    /// Yaw-brake demand computed late in Drive from the observer's excess yaw; StabilityBrake turns
    /// it into a per-wheel value.
    /// </summary>
    private float yawBrake;
    /// <summary>
    /// Returns 0 when SC is off, assistance is 0 or a burnout is running. Otherwise it locates the
    /// wheel in this part's frame (x as side, y &gt; 0 as front) and passes the mode to
    /// DriverAidsCore, with Road/Sport modes mapped to 2.
    /// </summary>
    public float StabilityBrake(Part wheel)
    { if (!stabilityEnabled || assistance <= 0f || (engine != null && (engine.BurnoutActive || engine.BurnoutLaunching))) return 0f; Vector3 p = part.transform.InverseTransformPoint(wheel.transform.position); return (float)DriverAidsCore.YawBrake(yawBrake, p.x, p.y > 0f, RoadSportCore.Applies(driveMode) ? 2 : driveMode); }
    private float throttleScale = 1f;
    /// <summary>
    /// The throttle cut after rate limiting, kept between frames so that the cut ramps instead of
    /// jumping.
    /// </summary>
    private float filteredThrottle = 1f;
    /// <summary>
    /// Seeding previousPreset with the loaded chassisMode keeps Update from reapplying the preset
    /// the moment the part starts.
    /// </summary>
    public override void OnStart(PartModule.StartState s)
    { base.OnStart(s); engine = part.FindModuleImplementing<KDAEngine>(); ThrottleScale = SteeringLimit = 1f; previousPreset = chassisMode; Subscribe(); }

    private int previousPreset = -1;
    /// <summary>
    /// Moves the Drive handler from the previous vessel to the current one. Drive must be attached
    /// to exactly one vessel, or it would run twice or not at all.
    /// </summary>
    private void Subscribe()
    {
        // Outside flight, or when the vessel has not changed, nothing is done; calling this every
        // frame is therefore cheap.
        if (!HighLogic.LoadedSceneIsFlight || vessel == subscribed)
        {
            return;
        }
        if (subscribed != null)
        {
            subscribed.OnFlyByWire -= Drive;
        }
        subscribed = vessel;
        if (subscribed != null)
        {
            subscribed.OnFlyByWire += Drive;
        }
    }
    private void Update()
    {
        // Runs each frame so that docking, undocking or staging that changes this part's vessel
        // re-hooks Drive.
        Subscribe();
        SetDriftSteeringLock(driftSteeringLock);
        // The drift lock slider is shown only in Drift mode.
        Fields["driftSteeringLock"].guiActive = Fields["driftSteeringLock"].guiActiveEditor = driveMode == 3;
        Fields["corneringBudgetG"].guiActive = stabilityEnabled && assistance > 0f;
        if (HighLogic.LoadedSceneIsEditor && previousPreset != chassisMode)
        {
            previousPreset = chassisMode;
            ApplyPreset();
        }
    }

    /// <summary>
    /// Only parts whose direct parent is this part are touched, and front is decided by local y
    /// &gt; 0. All suspension values are written before the second loop has each axle Capture them.
    /// </summary>
    [KSPEvent(guiActiveEditor = true, guiName = "Apply chassis preset to all tires")]
    public void ApplyPreset()
    {
        if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null) { return; }
        KDACore.Setup s=KDACore.Preset(chassisMode);
        // Each suspension is reset to kit 0 and AcceptGarageSetup is called before the preset
        // values overwrite it. Toe-in is 0 at the front and .15 at the rear, or .05 at the rear in
        // Drift.
        foreach(Part p in EditorLogic.fetch.ship.parts)
        { if(p.parent!=part)continue; KDASuspension suspension=p.FindModuleImplementing<KDASuspension>(); if(suspension==null)continue; Vector3 local=part.transform.InverseTransformPoint(p.transform.position); bool front=local.y>0f; suspension.suspensionKit=0;suspension.AcceptGarageSetup();suspension.springRateNmm=(float)(front?s.FrontSpring:s.RearSpring);suspension.rideHeightMm=(float)s.Height;suspension.antiRollRate=(float)(front?s.FrontBar:s.RearBar);suspension.bumpDamping=(float)s.Bump;suspension.reboundDamping=(float)s.Rebound;suspension.fastBumpDamping=(float)s.FastBump;suspension.fastReboundDamping=(float)s.FastRebound;suspension.toeIn=front?0f:chassisMode == 3?.05f:.15f;suspension.axleInitialized=true;suspension.suspensionVersion=2; KDAGrip grip=p.FindModuleImplementing<KDAGrip>(); if(grip!=null)grip.gripMultiplier=(float)s.Grip; }
        foreach(Part p in EditorLogic.fetch.ship.parts) if(p.parent==part){KDAAxle a=p.FindModuleImplementing<KDAAxle>();if(a!=null)a.Capture();}
    }
    /// <summary>
    /// Clamps to 0..3 and then has KDACarControls re-apply its settings for the new mode.
    /// </summary>
    public void SelectDriveMode(int mode)
    {
        driveMode = Mathf.Clamp(mode, 0, 3);
        KDACarControls c = part.FindModuleImplementing<KDACarControls>();
        if (c != null)
        {
            c.Apply();
        }
    }
    [KSPEvent(guiActive = true, guiName = "Next driving mode")]
    public void NextDriveMode()
    {
        // Wraps forward, so Drift (3) goes to (3 + 1) % 4 = 0, Road.
        SelectDriveMode((Mathf.Clamp(driveMode, 0, 3) + 1) % 4);
    }
    [KSPAction("Next driving mode")]
    public void NextDriveModeAction(KSPActionParam p)
    {
        NextDriveMode();
    }
    [KSPAction("Previous driving mode")]
    public void PreviousDriveModeAction(KSPActionParam p)
    {
        // Adding 3 modulo 4 steps back one mode, so Road (0) goes to (0 + 3) % 4 = 3, Drift.
        SelectDriveMode((Mathf.Clamp(driveMode, 0, 3) + 3) % 4);
    }

    /// <summary>
    /// The fly-by-wire hook. It reads the driver's steer plus trim, writes the assisted steering
    /// back into state.wheelSteer, and updates the yaw-brake, throttle and status outputs that
    /// other members expose.
    /// </summary>
    public void Drive(FlightCtrlState state)
    {
        // The governor flag is cleared every frame and set again only by one of the governor paths
        // below.
        extremeGovernorActive=false;
        // Captured before any reset so that last frame's AWD cornering addition can be subtracted
        // from outputSteer when the blends reuse it.
        float priorAutomaticSteering=(float)awdCornering.AddedSteering;
        // The AWD drift trim applies only in Drift mode with an imported AWD driveline; AWD
        // cornering applies only outside Drift with that driveline.
        if (driveMode != 3 || engine == null || !engine.ImportedAwdDriveline)
        {
            awdDriftTrim.Reset();
        }
        if (driveMode == 3 || engine == null || !engine.ImportedAwdDriveline)
        {
            awdCornering.Reset();
        }
        RawSteering = Mathf.Clamp(state.wheelSteer + state.wheelSteerTrim, -1, 1); DesiredYaw = 0; LastRecoveryLimit = 1; raceSettlingWeight = 0; raceTurnInScale = 1;
        float a = stabilityEnabled ? assistance : 0f; bool roadSport=RoadSportCore.Applies(driveMode); if(!roadSport)ResetRoad();
        bool imported=engine!=null&&engine.importedVehicle;
        // Outputs start each frame at neutral values, so an early return leaves no limit,
        // correction or yaw brake active.
        ThrottleScale = SteeringLimit = 1; SteeringCorrection = 0; yawBrake=0;
        // When this is not the active, unpacked vessel with a rigidbody, every filter is reset and
        // steering is left unchanged.
        if(vessel==null||vessel.packed||vessel!=FlightGlobals.ActiveVessel||part.rb==null)
        { awdCornering.Reset(); status="Standby"; hasOutput=false; observer.Reset(); driftIntent.Reset(); driftKeyboard.Reset(); raceKeyboard.Reset(); raceSettling.Reset(); raceCornering.Reset(); ResetRoad(); return; }
        // The part's up axis is taken as the driving direction and right as the lateral one. The
        // yaw-rate axis is -transform.forward.
        Vector3 forward=-part.transform.forward,up=part.transform.up,right=part.transform.right,vel=vessel.srf_velocity; float forwardSpeed=Vector3.Dot(vel,up), sideSpeed=Vector3.Dot(vel,right);
        double frontSlip=0,rearSlip=0,awdFrontPower=0,awdRearPower=0;
        int grounded = 0, wheels=0,awdFront=0;
        // Keyboard/gamepad left/right, plus user trim, remains the raw driver input.
        float front=-100,rear=100,maxSteer=0,frontLoad=0,rearLoad=0,frontFriction=0;
        // The front and rear sentinels start at -100 and 100 so that the first wheel replaces
        // them. After the loop, front - rear is the wheelbase along local y.
        Vector3 normal=Vector3.zero;
        // For each wheel, this counts wheels and front wheels, sums front friction, and for AWD
        // outside Drift records the peak lateral slip and motor slip per axle. It gives each
        // steered wheel a KDARecoverySteering component linked to this controller and records its
        // native steering settings once, with the angle floored at 40.
        foreach(var wp in vessel.parts){if(wp.parent!=part)continue;var wb=wp.FindModuleImplementing<ModuleWheelBase>(); if(wb==null||wb.Wheel==null)continue;var wh=wb.Wheel;wheels++;var l=part.transform.InverseTransformPoint(wp.transform.position);front=Mathf.Max(front,l.y);rear=Mathf.Min(rear,l.y);if(l.y>0){frontFriction+=wb.frictionPeak*wb.frictionMultiplier;awdFront++;}if(engine!=null&&engine.ImportedAwdDriveline&&driveMode!=3&&wh.currentState!=null){double slip=Math.Abs(wh.currentState.localWheelVelocity.x)/Math.Max(.1,wb.peakStart);var motor=wp.FindModuleImplementing<KDAWheelMotor>();double power=motor==null?0:motor.LongitudinalSlip;if(l.y>0f){frontSlip=Math.Max(frontSlip,slip);awdFrontPower=Math.Max(awdFrontPower,power);}else{rearSlip=Math.Max(rearSlip,slip);awdRearPower=Math.Max(awdRearPower,power);}}var ms=wp.FindModuleImplementing<ModuleWheels.ModuleWheelSteering>();if(ms!=null&&ms.steeringEnabled){var recoverySteering=wp.gameObject.GetComponent<KDARecoverySteering>();if(recoverySteering==null)recoverySteering=wp.gameObject.AddComponent<KDARecoverySteering>();recoverySteering.Controller=this;recoverySteering.Steering=ms;recoverySteering.Wheel=wh;if(!originalSteering.ContainsKey(ms))originalSteering.Add(ms,new NativeSteering(){Auto=ms.autoSteeringAdjust,Response=ms.responseTweakable,Angle=Mathf.Max(40,ms.angleTweakable)});
            // In Drift with assistance, the steering angle becomes at least 60 or the drift lock
            // plus 15. With assistance or an imported vehicle, native auto-adjust is turned off
            // and the response is set to 10; otherwise the saved values are restored. Ground
            // normals and downforce are summed for grounded wheels.
            ms.angleTweakable = a>0f && driveMode==3?Mathf.Max(60f,(float)KDACore.DriftLock(driftSteeringLock)+15f):originalSteering[ms].Angle;ms.steeringRange=ms.angleTweakable;wh.maxSteerAngle=ms.angleTweakable;if(a>0f || imported){ms.autoSteeringAdjust=false;ms.responseTweakable=10;}else{var n=originalSteering[ms];ms.autoSteeringAdjust=n.Auto;ms.responseTweakable=n.Response;}maxSteer=Mathf.Max(maxSteer,Mathf.Abs(wh.maxSteerAngle));}if(wh.IsGrounded){grounded++;normal+=wh.currentState.hit.normal;float dn=Mathf.Max(0,wh.currentState.downforce);if(l.x<0)frontLoad+=dn;else rearLoad+=dn;}}
        float rawSteer=Mathf.Clamp(state.wheelSteer+state.wheelSteerTrim,-1f,1f);
        bool burnout=engine!=null&&(engine.BurnoutActive||engine.BurnoutLaunching);
        // Without assistance, at least two grounded wheels, four wheels and some steering angle,
        // no stability evaluation runs.
        if(a<=0f||grounded<2||wheels<4||maxSteer<.01f)
        {
            awdDriftTrim.Reset();
            awdCornering.Reset();
            status=grounded<2?"Airborne / standby":a<=0f?"Disabled":"Standby";
            filteredThrottle=1f;
            observer.Reset(); driftIntent.Reset(); driftKeyboard.Reset(); raceKeyboard.Reset(); raceSettling.Reset(); raceCornering.Reset(); ResetRoad();
            // For an airborne fast vessel (over 65 m/s) the governor still bounds steering, so
            // wheels touching down at speed cannot arrive at full lock.
            if(ExtremeSpeedGovernor.Applies(imported,driveMode,burnout,a)&&grounded<2&&wheels>=4&&maxSteer>.01f&&vel.magnitude>65f)
            {
                float liftedLimit=(float)ExtremeSpeedGovernor.Limit(vel.magnitude,maxSteer,front-rear,FlightGlobals.getGeeForceAtPosition(part.transform.position).magnitude,corneringBudgetG>0f?corneringBudgetG:.95);
                outputSteer=driverSteer=Mathf.Clamp(rawSteer,-liftedLimit,liftedLimit);
                SteeringLimit=LastRecoveryLimit=liftedLimit;
                // Subtracting the trim makes wheelSteer plus trim equal the bounded command.
                state.wheelSteer=outputSteer-state.wheelSteerTrim;
                hasOutput=extremeGovernorActive=true;
                status="Airborne / bounded steering";
                return;
            }
            // An imported vehicle with SC off still gets keyboard smoothing: driverSteer moves
            // toward the raw input by 1 - exp(-dt/tau) each frame.
            if(imported&&a<=0f&&grounded>=2){if(!hasOutput)driverSteer=0;float offTau=(float)KDACore.SteeringTau(driverSteer,rawSteer,keyboardSmoothing,driveMode);driverSteer=Mathf.Lerp(driverSteer,rawSteer,1f-Mathf.Exp(-Time.fixedDeltaTime/offTau));state.wheelSteer=driverSteer-state.wheelSteerTrim;hasOutput=true;return;}
            hasOutput=false;
            return;
        }
        // yaw is the slip angle in degrees, for example side 2 m/s at forward 20 m/s gives about
        // 5.7. slope is the angle between the drive axis and the mean ground normal.
        float yaw=Mathf.Atan2(sideSpeed,forwardSpeed)*Mathf.Rad2Deg; float slope=normal.sqrMagnitude>.01f?Vector3.Angle(forward,normal.normalized):0f; float crossTerrain=Mathf.Abs(frontLoad-rearLoad)/Mathf.Max(.01f,frontLoad+rearLoad);
        float gee=(float)FlightGlobals.getGeeForceAtPosition(part.transform.position).magnitude;
        KDAAero aero=imported?part.FindModuleImplementing<KDAAero>():null;
        // Average front peak friction (peak times multiplier), or 1.15 when no front wheel was
        // counted.
        double peakMu=awdFront>0?frontFriction/awdFront:1.15;
        double corneringGrip=imported?KDACore.ImportedCapacity(peakMu,aero==null?0:aero.downforceN,vessel.totalMass*1000d,gee):1d;
        corneringGrip=KDACore.CorneringScale(imported,driveMode,corneringGrip,corneringAdjustmentPercent);
        // Race and Drift allow .95 g, Sport .7 g and Road .48 g, each scaled by the cornering
        // grip. With grip 1.2, Sport gives .84 g.
        corneringBudgetG=(float)((driveMode>=2?.95:driveMode==1?.7:.48)*corneringGrip);
        // Outside Road/Sport, Road subtracts 2 degrees and Drift adds 7, so 5 becomes 12 in Drift.
        // Road/Sport modes take RoadSportCore's tolerance instead.
        float allowedDrift=allowedOversteer+(driveMode==0?-2f:driveMode==3?7f:0f); if(roadSport)allowedDrift=(float)RoadSportCore.Tolerance(driveMode,allowedOversteer);
        double settling=raceSettling.Step(Time.fixedDeltaTime,driveMode==2&&!burnout&&forwardSpeed>=12f,rawSteer,yaw,Vector3.Dot(part.rb.angularVelocity,forward),observer.Active);
        raceSettlingWeight=(float)settling;
        if(roadSport){settling=roadSettling.Step(Time.fixedDeltaTime,!burnout&&forwardSpeed>=8f,rawSteer,yaw,Vector3.Dot(part.rb.angularVelocity,forward),observer.Active);roadSportSettlingWeight=(float)settling;}
        // Settling pulls the tolerance toward at most 1.5 degrees. With settling .5 and 12 degrees
        // this gives 6.75.
        allowedDrift=Mathf.Lerp(allowedDrift,Mathf.Min(allowedDrift,1.5f),(float)settling);
        // This first pass uses the raw input and raw slip to find the steering limit and the limit
        // for the driver; the second pass below uses observer values.
        KDACore.Result c=roadSport?RoadSportCore.Evaluate(driveMode,a,allowedDrift,forwardSpeed,rawSteer,maxSteer,front-rear,gee,yaw,Vector3.Dot(part.rb.angularVelocity,forward),slope,crossTerrain,true,burnout,corneringGrip,0d,double.NaN,0d,0d):KDACore.Evaluate(driveMode,a,allowedDrift,forwardSpeed,rawSteer,maxSteer,front-rear,gee,yaw,Vector3.Dot(part.rb.angularVelocity,forward),slope,crossTerrain,true,burnout,corneringGrip,driftSteeringLock,0d,double.NaN,0d,0d);
        SteeringLimit=(float)c.Limit;
        SteeringCorrection=(float)c.Correction;
        if(observer.Active) c.RecoveryLimit=Math.Max(c.Limit,roadSport?RoadSportCore.RecoveryLock(maxSteer,a):KDACore.RecoveryLock(driveMode,maxSteer,a,driftSteeringLock));
        if(burnout||forwardSpeed<4f)driftIntent.Reset();
        else driftIntent.Step(Time.fixedDeltaTime,driveMode,observer.Active);
        // The driver limit comes from KDACore; Race and Road/Sport, and Drift while intent or
        // blending is active, use the plain evaluated limit instead.
        float driverLimit=(float)KDACore.DriverLimit(rawSteer,observer.Slip,observer.Yaw,observer.Active,c);
        if(driveMode==2||roadSport)driverLimit=(float)c.Limit;
        if(driveMode==3&&(driftIntent.Active||driftKeyboard.Blending))driverLimit=(float)c.Limit;
        float command=Mathf.Clamp(rawSteer,-driverLimit,driverLimit);
        // In Race and Road/Sport, the turn-in guard scales the command by an amount that grows
        // with assistance: at a = 1 the full guard factor applies, and at a = 0 none of it.
        double turnIn=raceCornering.Step(Time.fixedDeltaTime,driveMode==2&&!burnout&&forwardSpeed>=12f,rawSteer,yaw,observer.SlipRate,allowedOversteer);raceTurnInScale=(float)turnIn;if(roadSport){turnIn=roadCornering.Step(Time.fixedDeltaTime,!burnout&&forwardSpeed>=8f,rawSteer,yaw,observer.SlipRate,allowedDrift);roadSportTurnScale=(float)turnIn;}if(driveMode==2||roadSport)command*=Mathf.Lerp(1f,(float)turnIn,a);if(!hasOutput)driverSteer=0;
        // Exponential smoothing toward the command. With dt .02 and tau .16, each frame closes
        // about 11.8% of the gap. The final test snaps tiny residues to exactly 0 once the stick
        // is centred.
        float tau=(float)(roadSport?RoadSportCore.SteeringTau(driveMode,driverSteer,command,keyboardSmoothing):KDACore.SteeringTau(driverSteer,command,keyboardSmoothing,driveMode)); driverSteer=Mathf.Lerp(driverSteer,command,1f-Mathf.Exp(-Time.fixedDeltaTime/tau)); if(Mathf.Abs(rawSteer)<.002f&&Mathf.Abs(driverSteer)<.0005f)driverSteer=0;
        float limitedDriver=driveMode==2||roadSport?Mathf.Clamp(driverSteer,-SteeringLimit,SteeringLimit):driverSteer;
        // Expected yaw rate from steering geometry. For example, input .5, 30 degrees of lock, 20
        // m/s and a 2.5 m wheelbase give -.5 × .577 × 20 / 2.5 ≈ -2.31 rad/s. Drift takes the
        // tangent of the scaled angle instead.
        double desired=-(driveMode==3?Math.Tan(limitedDriver*maxSteer*Mathf.Deg2Rad):limitedDriver*Math.Tan(maxSteer*Mathf.Deg2Rad))*Math.Max(0f,forwardSpeed)/Math.Max(1f,front-rear);DesiredYaw=desired;
        // Below 4 m/s or during a burnout the observer is cleared, so it never reports a slide at
        // low speed.
        if(burnout||forwardSpeed<4f)observer.Reset();else observer.Step(Time.fixedDeltaTime,yaw,Vector3.Dot(part.rb.angularVelocity,forward),desired,allowedDrift);
        float yawRate=Vector3.Dot(part.rb.angularVelocity,forward);
        // This second pass feeds the smoothed steering and the observer's slip, yaw and rates, and
        // its correction is used only while the observer is active.
        c=roadSport?RoadSportCore.Evaluate(driveMode,a,allowedDrift,forwardSpeed,driverSteer,maxSteer,front-rear,gee,observer.Slip,observer.Yaw,slope,crossTerrain,true,burnout,corneringGrip,observer.SlipRate,yawRate,observer.YawRate,settling):KDACore.Evaluate(driveMode,a,allowedDrift,forwardSpeed,driverSteer,maxSteer,front-rear,gee,observer.Slip,observer.Yaw,slope,crossTerrain,true,burnout,corneringGrip,driftSteeringLock,observer.SlipRate,yawRate,observer.YawRate,settling);
        SteeringCorrection=observer.Active?(float)c.Correction:0f;
        c.RecoveryLimit=observer.Active||(driveMode==3&&driftIntent.Active)?Math.Max(c.Limit,roadSport?RoadSportCore.RecoveryLock(maxSteer,a):KDACore.RecoveryLock(driveMode,maxSteer,a,driftSteeringLock)):c.Limit;
        LastRecoveryLimit=(float)c.RecoveryLimit;
        // The smoothed input plus correction is clamped to the recovery limit. That limit widens
        // to the recovery lock only during an observed slide or drift intent.
        float recoveryInput=Mathf.Clamp(driverSteer+SteeringCorrection,-(float)c.RecoveryLimit,(float)c.RecoveryLimit);
        if(driveMode==2&&!burnout&&forwardSpeed>=4f)
        {
            driftKeyboard.Reset();
            float normalRecovery=Mathf.Clamp(driverSteer,-(float)c.Limit,(float)c.Limit);
            // Race blends the recovery toward the previous output minus last frame's AWD cornering
            // addition, so that the addition is not counted twice.
            outputSteer=(float)raceKeyboard.Step(Time.fixedDeltaTime,observer.Active,rawSteer,SteeringCorrection,normalRecovery,hasOutput?outputSteer-priorAutomaticSteering:normalRecovery,maxSteer,Math.Max(c.Limit,KDACore.RecoveryLock(2,maxSteer,a,50)),yaw,yawRate,desired);
        }
        else if(driveMode==3&&!burnout)
        {
            raceKeyboard.Reset();
            bool keyboardAwdDrift=observer.Active||driftIntent.Active;
            // The starting point for the drift blend is last frame's output, or the current
            // recovery input when there was none.
            float priorCommand=hasOutput?outputSteer:recoveryInput;
            if(engine!=null&&engine.ImportedAwdDriveline&&hasOutput)
            {
                // Remove last frame's AWD steering trim before blending; the new trim is added afterward.
                priorCommand-=(float)awdDriftTrim.AddedSteering;
            }
            // The 15d/maxSteer argument is 15 degrees expressed as a fraction of full lock, for
            // example .5 at 30 degrees.
            outputSteer=(float)driftKeyboard.Step(Time.fixedDeltaTime,keyboardAwdDrift,rawSteer,SteeringCorrection,KDACore.RecoveryLock(driveMode,maxSteer,a,driftSteeringLock),recoveryInput,priorCommand,15d/maxSteer,vel.magnitude);
            if(engine!=null&&engine.ImportedAwdDriveline)
            {
                outputSteer=(float)awdDriftTrim.Step(
                    Time.fixedDeltaTime,true,keyboardAwdDrift,rawSteer,SteeringCorrection,outputSteer,yaw,forwardSpeed,maxSteer,
                    KDACore.DriftLock(driftSteeringLock));
            }
        }
        else if(roadSport&&!burnout&&forwardSpeed>=4f)
        {
            driftKeyboard.Reset();raceKeyboard.Reset();
            float normalRecovery=Mathf.Clamp(driverSteer,-(float)c.Limit,(float)c.Limit);
            // The same blend type as Race, with its own state instance and RoadSportCore's
            // recovery lock.
            outputSteer=(float)roadKeyboard.Step(Time.fixedDeltaTime,observer.Active,rawSteer,SteeringCorrection,normalRecovery,hasOutput?outputSteer-priorAutomaticSteering:normalRecovery,maxSteer,Math.Max(c.Limit,RoadSportCore.RecoveryLock(maxSteer,a)),yaw,yawRate,desired);
            roadSportRecoveryBias=(float)roadKeyboard.Bias;
        }
        else {driftKeyboard.Reset();raceKeyboard.Reset();if(roadSport)ResetRoad();outputSteer=recoveryInput;}
        KDACarControls cc=part.FindModuleImplementing<KDACarControls>();
        // Powered AWD cornering help is allowed only with all four wheels grounded, forward
        // throttle above .05, no brake or handbrake, no observed slide, and a settled Race or
        // Road/Sport blend.
        bool allowDisturbance=engine!=null && engine.ImportedAwdDriveline && engine.engineRunning && engine.driveSelector>0 && engine.RearDrivelineCoupling>=1 && a>0f && !burnout && driveMode!=3 && grounded==4 && wheels==4
            && Math.Abs(state.wheelThrottle+state.wheelThrottleTrim)>.05 && state.wheelThrottle+state.wheelThrottleTrim>0f && engine.RequestedThrottle>.05 && !vessel.ActionGroups[KSPActionGroup.Brakes] && (cc==null || !cc.HandbrakeActive)
            && !observer.Active && (driveMode==2 ? !raceKeyboard.Blending && raceTurnInScale>.98f : roadSport && !roadKeyboard.Blending && roadSportTurnScale>.98f);
        // Runs every frame even when help is not allowed, so the step can use the same call
        // whether it is adding steering or not.
        outputSteer=(float)awdCornering.Step(Time.fixedDeltaTime,allowDisturbance,driveMode,a,rawSteer,outputSteer,desired,yawRate,observer.YawRate,forwardSpeed,front-rear,maxSteer,yaw,observer.SlipRate,allowedDrift,crossTerrain,slope,frontSlip,rearSlip,awdFrontPower,awdRearPower);
        if(ExtremeSpeedGovernor.Applies(imported,driveMode,burnout,a)&&ExtremeSpeedGovernor.Weight(forwardSpeed)>0)
        {
            outputSteer=(float)ExtremeSpeedGovernor.Command(outputSteer,driverSteer,forwardSpeed,maxSteer,front-rear,c.Limit,yawRate,desired,observer.YawRate,a);
            // Prevent the displayed correction and heading brake from acting against the bounded morphing result.
            SteeringCorrection=outputSteer-driverSteer;
            extremeGovernorActive=true;
        }
        // Marks that outputSteer is valid for the next frame's blends and smoothing.
        hasOutput=true;
        state.wheelSteer=outputSteer-state.wheelSteerTrim;
        bool tcs=cc!=null&&cc.TcsActive;
        // The brake acts only on excess yaw during an observed slide, and the governor's weight
        // fades it out at extreme speed.
        yawBrake=observer.Active&&!burnout?(float)DriverAidsCore.ExcessYaw(observer.Yaw,desired):0f;
        if(extremeGovernorActive)yawBrake*=1f-(float)ExtremeSpeedGovernor.Weight(forwardSpeed);
        // With TCS active, the target is lerped from 1 toward the slope-based power cut by
        // throttleAid. Without TCS the filter snaps back to 1.
        float powerCut=(float)DriverAidsCore.RollPower(slope,driveMode); float target=tcs?Mathf.Lerp(1f,powerCut,Mathf.Clamp01(throttleAid)):1f;
        // The cut deepens at .5 per second and recovers at .7 per second. At dt .02, dropping from
        // 1 to .6 takes 40 frames.
        filteredThrottle=tcs?Mathf.MoveTowards(filteredThrottle,target,Time.fixedDeltaTime*(target<filteredThrottle?.5f:.7f)):1f; ThrottleScale=filteredThrottle;
        bool corrective=observer.Active&&Mathf.Abs(SteeringCorrection*maxSteer)>.15f,limiter=Mathf.Abs(rawSteer)>driverLimit+.02f;
        // Status priority runs from burnout through AWD cornering, throttle cut, drift blending,
        // slide correction and race balancing to the cornering limit.
        status=burnout?"Burnout / steering safety":Math.Abs(awdCornering.AddedSteering)*maxSteer>.03?"AWD "+ModeName+" / powered cornering":ThrottleScale<.98f?"Stability / throttle cut":driveMode==3&&driftKeyboard.Blending&&Mathf.Abs(rawSteer)>.02f?"Drift / progressive steering":corrective?"SC / correcting slide":driveMode==2&&raceTurnInScale<.98f?"Race / balancing corner":limiter?"SC / cornering limit":"Monitoring";
    }
    /// <summary>
    /// The vessel Drive is currently attached to; Subscribe and OnDestroy use it to detach.
    /// </summary>
    private Vessel subscribed;
    /// <summary>
    /// Native steering settings are recorded once per steering module, so they can be restored
    /// whenever assistance is off on a vehicle that is not imported.
    /// </summary>
    private readonly Dictionary<ModuleWheels.ModuleWheelSteering,NativeSteering> originalSteering=new Dictionary<ModuleWheels.ModuleWheelSteering,NativeSteering>();private struct NativeSteering{public bool Auto;public float Response,Angle;}
    /// <summary>
    /// All filter objects persist across frames. Road/Sport and Race use separate instances of the
    /// same types so that switching modes does not inherit the other mode's state.
    /// </summary>
    private readonly StabilityObserver observer=new StabilityObserver();
    private readonly DriftSteeringIntent driftIntent=new DriftSteeringIntent();
    private readonly DriftKeyboardBlend driftKeyboard=new DriftKeyboardBlend();
    private readonly ZalroNo.AwdDriftTrim awdDriftTrim=new ZalroNo.AwdDriftTrim();
    private readonly ZalroNo.AwdCorneringCore awdCornering=new ZalroNo.AwdCorneringCore();
    private readonly RaceRecoveryBlend raceKeyboard=new RaceRecoveryBlend();
    private readonly RaceNeutralSettling raceSettling=new RaceNeutralSettling();
    private readonly RaceCorneringGuard raceCornering=new RaceCorneringGuard();
    private readonly RaceRecoveryBlend roadKeyboard=new RaceRecoveryBlend();
    private readonly RaceNeutralSettling roadSettling=new RaceNeutralSettling();
    private readonly RaceCorneringGuard roadCornering=new RaceCorneringGuard();
    /// <summary>
    /// Detaches Drive so the vessel does not keep calling into a destroyed module.
    /// </summary>
    private void OnDestroy()
    {
        if (subscribed != null) { subscribed.OnFlyByWire -= Drive; }
    }
}
