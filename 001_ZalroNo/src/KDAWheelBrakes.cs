/*
 * Drives the brakes of each wheel in a car build (KDAWheelBrakes) and runs a W+S burnout mode for
 * the whole vessel (KDABurnout). Every physics tick the brake module finds the vessel's engine and
 * scales brake torque by the engine's brake power. It then adds engine drag, traction and
 * stability aid pressure and an anti-lock release factor, and writes the result to the wheel
 * controller. The burnout module steps a burnout state machine. On entry it saves each wheel motor
 * and grip setting and changes them; on exit it restores them and may run a launch phase with a
 * decaying rpm floor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using ZalroNo;
/// <summary>
/// Replaces the stock brake output: maxBrakeTorque, brakeInput and brakeResponse are rewritten
/// every FixedUpdate, so other writers are overridden each tick.
/// </summary>
public class KDAWheelBrakes : ModuleWheels.ModuleWheelBrakes {
    public float AidPressure { get { return aidPressure; } }
    public float AppliedDrag { get; private set; }
    public float AbsScale { get { return (float)abs.Scale; } }
    readonly AntiLockCore abs = new AntiLockCore();
    readonly AidBrakeCore aids = new AidBrakeCore();
    KDAWheelMotor motor;
    KDAEngine engine;
    float aidPressure;
    object capacityWheel;
    float baseBrakeTorque;
    float lastBrakeCapacity;
    public override void OnStart(StartState state) {
        base.OnStart(state);
        motor = part.FindModuleImplementing<KDAWheelMotor>();
        // In flight, every field or event visible in the editor on any module of this part is
        // hidden from the flight UI.
        if (HighLogic.LoadedSceneIsFlight)
            foreach (PartModule module in part.Modules) {
                foreach (BaseField field in module.Fields)
                    if (field.guiActiveEditor) field.guiActive = false;
                foreach (BaseEvent action in module.Events)
                    if (action.guiActiveEditor) action.guiActive = false;
            }
    }
    void FixedUpdate() {
        if (!HighLogic.LoadedSceneIsFlight || !baseSetup || part.packed || wheelBase == null || wheelBase.Wheel == null) return;
        KSPWheelController wheel = wheelBase.Wheel;
        // The engine is looked up again after docking or decoupling changes the vessel. The first
        // part that has a KDAEngine wins.
        if (engine == null || engine.vessel != vessel) {
            engine = null;
            foreach (Part part in vessel.parts) {
                engine = part.FindModuleImplementing<KDAEngine>();
                if (engine != null) break;
            }
        }
        // maxBrakeTorque is overwritten below each tick. The base is only re-read when the wheel
        // object changes or someone else changed the torque, so the scaling does not compound.
        if (!ReferenceEquals(capacityWheel, wheel) || Mathf.Abs(wheel.maxBrakeTorque - lastBrakeCapacity) > 0.001f) {
            capacityWheel = wheel;
            baseBrakeTorque = wheel.maxBrakeTorque;
        }
        float capacity = engine == null ? 1 : Mathf.Clamp(engine.brakePowerPercent, 0, 200) * .01f;
        float capacitySupply = Mathf.Max(1, capacity);
        wheel.maxBrakeTorque = lastBrakeCapacity = baseBrakeTorque * capacitySupply;
        // rad/s to rpm: 10 rad/s × 60 / 2π ≈ 95.5 rpm.
        double angularSpeed = Math.Abs(wheel.currentState.angularVelocity), revolutionsPerMinute = angularSpeed * 60 / (2 * Math.PI);
        float dragTorque = engine == null ? 0 : engine.DragPerWheel(revolutionsPerMinute, motor != null && motor.motorEnabled && motor.CanDrive);
        if (engine != null && engine.RearDrivelineCoupling < 1) dragTorque *= engine.DriveClutchForWheel(motor);
        // An airborne wheel whose motor is off keeps only a quarter of the drag.
        if (!wheel.IsGrounded && motor != null && !motor.motorEnabled) dragTorque *= 0.25f;
        AppliedDrag = dragTorque;
        if (engine != null && engine.BurnoutActive) {
            // During a burnout, front wheels get 1/supply input, which gives exactly the base
            // torque. Rear wheels are left free, and all aids are cleared.
            wheel.brakeInput = engine.DrivingEffects.IsFront(part) ? 1 / capacitySupply : 0;
            wheel.brakeResponse = 100; AppliedDrag = 0; aidPressure = 0; aids.Reset(); return;
        }
        bool brakesOk = !wheelBase.InopSystems.HasType(ModuleWheels.WheelSubsystem.SystemTypes.BRAKES);
        // Pedal input goes through the torque adjustments and the brakeTweakable percent and is
        // clamped to 0..1. It is zero when the brake subsystem is inoperable.
        float basePressure = brakesOk ? Mathf.Clamp01(ApplyTorqueAdjustments(brakeInput) * brakeTweakable * .01f) : 0;
        KDACarControls driver = engine == null ? null : engine.part.FindModuleImplementing<KDACarControls>();
        KDAController controller = engine == null ? null : engine.part.FindModuleImplementing<KDAController>();
        bool serviceFront = driver != null ? driver.Front(part) : engine != null && engine.DrivingEffects.IsFront(part);
        // With no controller, drive mode 2 is assumed.
        basePressure = (float)DriverAidsCore.ServiceBrake(basePressure, controller == null ? 2 : controller.driveMode, serviceFront);
        basePressure *= capacity / capacitySupply;
        // Drag is expressed as a share of the current torque; the .01 floor avoids dividing by
        // zero. Drag 50 on a 500 torque wheel adds 0.1.
        float pressure = Mathf.Clamp01(basePressure + dragTorque / Mathf.Max(.01f, wheel.maxBrakeTorque));
        bool tcsAvailable = brakesOk && driver != null && driver.TcsActive && motor != null && motor.motorEnabled && motor.CanDrive && engine.ProducingPower && engine.AllowsDriveInput;
        float tcs = tcsAvailable ? (float)DriverAidsCore.TractionBrake(wheel.currentState.localWheelVelocity.y, angularSpeed * wheel.WheelRadius, wheel.IsGrounded, controller == null ? 2 : controller.driveMode) : 0;
        // For drive modes RoadSportCore applies to, its traction brake replaces the generic one.
        if (tcsAvailable && controller != null && RoadSportCore.Applies(controller.driveMode))
            tcs = (float)RoadSportCore.TractionBrake(wheel.currentState.localWheelVelocity.y, angularSpeed * wheel.WheelRadius, wheel.IsGrounded, controller.driveMode);
        if (engine != null && engine.BurnoutLaunching) tcs *= engine.DrivingEffects.LaunchTcsBlend;
        float stability = brakesOk && wheel.IsGrounded && controller != null ? controller.StabilityBrake(part) : 0;
        // Stability aid is excluded in drive mode 3 and when assistance is zero.
        bool aidAvailable = brakesOk && controller != null && controller.stabilityEnabled && controller.assistance > 0 && controller.driveMode != 3;
        aidPressure = (float)aids.Step(Time.fixedDeltaTime, tcsAvailable, aidAvailable, tcs, stability);
        // Aid pressure is divided by supply so aid requests stay in base-torque terms; the larger
        // of pedal and aid is kept.
        pressure = Mathf.Max(pressure, aidPressure / capacitySupply);
        // The anti-lock step yields a factor that multiplies the final pressure.
        float release = (float)abs.Step(Time.fixedDeltaTime, driver != null && driver.absEnabled, wheel.IsGrounded, wheel.currentState.localWheelVelocity.y, angularSpeed * wheel.WheelRadius, pressure);
        wheel.brakeInput = pressure * release;
        // Response is 100 under aid pressure or ABS braking, the module's brakeResponse under
        // plain pedal, and 8 when released.
        wheel.brakeResponse = aidPressure > 0 || driver != null && driver.absEnabled && basePressure > 0 ? 100 : basePressure > 0 ? brakeResponse : 8;
        // The handbrake overrides rear wheels only, with full base torque.
        if (brakesOk && driver != null && driver.HandbrakeActive && !driver.Front(part)) { wheel.brakeInput = 1 / capacitySupply; wheel.brakeResponse = 100; }
    }
}
/// <summary>
/// Tracks burnout and launch state for a vessel and supplies the rpm floor and TCS blend used
/// during a launch.
/// </summary>
public class KDABurnout : PartModule {
    public bool Active { get { return state.Active; } }
    public bool Launching { get; private set; }
    public double LaunchFloor { get { return Launching ? launchFloor : 0; } }
    public float LaunchTcsBlend { get { return tcsBlend; } }
    double launchFloor;
    float tcsBlend;
    readonly ZalroNo.BurnoutCore state = new ZalroNo.BurnoutCore();
    readonly List<Saved> saved = new List<Saved>();
    public Func<bool> ReadBothKeys;
    KDAEngine engine;
    int previousGear;

    public override void OnStart(StartState s) {
        base.OnStart(s);
        engine = part.FindModuleImplementing<KDAEngine>();
        // The default key check is W and S held together. The public delegate can be replaced
        // before OnStart.
        if (ReadBothKeys == null) ReadBothKeys = () => Input.GetKey(KeyCode.W) && Input.GetKey(KeyCode.S);
    }
    public void Evaluate() {
        if (engine == null) return;
        bool grounded = false;
        if (vessel != null) foreach (Part part in vessel.parts) {
            ModuleWheelBase wheel = part.FindModuleImplementing<ModuleWheelBase>();
            // Grounded means at least one non-front wheel touches the ground.
            if (wheel != null && wheel.Wheel != null && wheel.Wheel.IsGrounded && !IsFront(part)) { grounded = true; break; }
        }
        bool wasActive = Active;
        bool context = burnoutEnabled && HighLogic.LoadedSceneIsFlight && vessel != null && vessel == FlightGlobals.ActiveVessel && !vessel.packed && !FlightDriver.Pause && Time.timeScale > 0 && !MapView.MapIsEnabled && !InputLockManager.IsLocked(ControlTypes.EDITOR_SOFT_LOCK);
        state.Step(ReadBothKeys != null && ReadBothKeys(), context, engine.engineRunning, engine.driveSelector == 1, grounded, vessel == null ? 0 : vessel.srfSpeed);
        if (!wasActive && Active) { Launching = false; Begin(); }
        else if (wasActive && !Active) {
            // Leaving a burnout becomes a launch only if conditions still hold in drive 1 with
            // throttle above 0.1. The floor starts at the current engine rpm.
            bool launch = context && engine.engineRunning && engine.driveSelector == 1 && vessel.ctrlState.wheelThrottle > 0.1;
            launchFloor = engine.engineRpm; tcsBlend = 0; Restore(); Launching = launch; if (Launching) engine.RestoreBurnoutGear(1);
        }
        if (!Launching) return;
        double slip = 0; foreach (Part part in vessel.parts) { KDAWheelMotor motor = part.FindModuleImplementing<KDAWheelMotor>(); if (motor != null && motor.motorEnabled) slip = Math.Max(slip, motor.LongitudinalSlip); }
        // The launch ends once slip falls below 0.12, the rear wheels leave the ground, throttle
        // drops, or the gear or context changes.
        if (!context || !engine.engineRunning || engine.driveSelector != 1 || vessel.ctrlState.wheelThrottle <= 0.1 || !grounded || slip < 0.12) { Launching = false; launchFloor = 0; return; }
        launchFloor = Math.Min(launchFloor, engine.engineRpm);
        // The floor falls 900 rpm/s divided by (1 + 3·slip) and never below launchRpm. At slip 0.5
        // it falls 360 rpm/s.
        launchFloor = Math.Max(engine.launchRpm, launchFloor - TimeWarp.fixedDeltaTime * 900 / (1 + slip * 3));
        // Ramps from 0 to 1 in about a third of a second.
        tcsBlend = Mathf.MoveTowards(tcsBlend, 1, TimeWarp.fixedDeltaTime * 3);
    }
    void Begin() {
        previousGear = engine.selectedGear;
        foreach (Part part in vessel.parts) {
            KDAWheelMotor motor = part.FindModuleImplementing<KDAWheelMotor>();
            if (motor == null) continue;
            KDAGrip grip = part.FindModuleImplementing<KDAGrip>();
            saved.Add(new Saved { motor = motor, grip = grip, enabled = motor.motorEnabled, auto = motor.autoTorque, traction = motor.tractionControlScale, limiter = motor.driveLimiter });
            // Front motors are disabled and front grip is raised to 1.25. Rear motors run with
            // traction control off and the limiter at 100, with grip cut to 0.35.
            bool front = IsFront(part); motor.motorEnabled = !front; if (grip != null) grip.BurnoutScale = front ? 1.25f : 0.35f;
            if (!front) { motor.autoTorque = false; motor.tractionControlScale = 0; motor.driveLimiter = 100; }
        }
    }
    /// <summary>
    /// Front is decided by positive local y relative to this part's transform.
    /// </summary>
    public bool IsFront(Part wheel) { return part.transform.InverseTransformPoint(wheel.transform.position).y > 0; }
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Enable W+S burnout")] public bool burnoutEnabled = true;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Tire smoke")] public bool smokeEnabled = true;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Smoke density", guiFormat = "F2"), UI_FloatRange(minValue = 0, maxValue = 1, stepIncrement = .05f)] public float smokeDensity = .75f;
    public int PreviousGear { get { return previousGear; } }
    /// <summary>
    /// Reports pre-burnout motor settings while a burnout is in effect. With no entry it returns
    /// false with zeroed outputs.
    /// </summary>
    public bool OriginalMotor(KDAWheelMotor motor, out bool enabled, out bool auto, out float traction, out float limiter) {
        foreach (Saved entry in saved) if (entry.motor == motor) { enabled = entry.enabled; auto = entry.auto; traction = entry.traction; limiter = entry.limiter; return true; }
        enabled = auto = false; traction = limiter = 0; return false;
    }
    void Restore() {
        // The gear is only restored if Begin saved at least one motor.
        bool shifted = saved.Count > 0;
        foreach (Saved entry in saved) {
            if (entry.motor != null) {
                entry.motor.motorEnabled = entry.enabled;
                entry.motor.autoTorque = entry.auto;
                entry.motor.tractionControlScale = entry.traction;
                entry.motor.driveLimiter = entry.limiter;
            }
            if (entry.grip != null) entry.grip.BurnoutScale = 1;
        }
        saved.Clear();
        if (shifted && engine != null) engine.RestoreBurnoutGear(previousGear);
    }
    public override void OnFixedUpdate() { if (engine != null) engine.EnsureStep(); }
    /// <summary>
    /// Stepping with all-false inputs clears the state machine. Restore is repeatable because the
    /// saved list is emptied after use.
    /// </summary>
    void OnDisable() { Launching = false; state.Step(false, false, false, false, false, 0); Restore(); } void OnDestroy() { Restore(); }
    /// <summary>
    /// Snapshot of one motor's settings taken in Begin.
    /// </summary>
    sealed class Saved {
        public KDAWheelMotor motor; public KDAGrip grip; public bool enabled, auto; public float traction, limiter;
    }
}
