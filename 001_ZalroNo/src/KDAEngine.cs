/*
 * Simulates a car engine and driveline as a part module. It reads throttle and drive selector
 * input, slews it into a pedal value, steps a gearbox and an engine core, and divides the
 * resulting torque across the vessel's wheel motors. EnsureStep is the one per-physics-step entry
 * point; OnFixedUpdate and the public torque and drag queries all call it, and a fixed-time stamp
 * means only the first caller in a step does the work. Per-wheel shares live in
 * differentialWeights, filled by passive axle pairing or by the four-corner active allocation,
 * then scaled by the AWD handbrake clutch. Editor fields and the part's prefab config are clamped
 * into the cores by Configure, while OnLoad and OnSave round-trip the gear ratios and the torque
 * and boost curves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Holds the editor-tunable setup as persistent fields, the per-step runtime state (pedal, motors,
/// weights), and the gearbox, engine, nitrous, clutch and active-driveline cores it drives.
/// </summary>
public class KDAEngine : PartModule {
  /// <summary>
  /// Option index: 0 is off and 1 is installed. StepNitrous only runs when this is exactly 1, and
  /// that is also when it creates the nitrous sound component.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Nitrous kit")]
  [UI_ChooseOption(options = new string[] { "Off", "Installed" })]
  public int nitrousKit = 0;
  /// <summary>
  /// Keeps no charge of its own between steps: StepNitrous copies the persisted nitrousCharge in
  /// before each Step and copies it back out afterward, so the charge survives save and load.
  /// </summary>
  private readonly ZalroNo.NitrousCore nitrous = new ZalroNo.NitrousCore();
  /// <summary>
  /// Shot size in steps of 25 between 25 and 300, passed unchanged to NitrousCore.Step together
  /// with the bottle index.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Nitrous shot", guiUnits = " hp")]
  [UI_FloatRange(minValue = 25f, maxValue = 300f, stepIncrement = 25f)]
  public float nitrousShotHp = 100f;
  // Bottle size: 0 small, 1 medium, 2 large.
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Nitrous bottle")]
  [UI_ChooseOption(options = new string[] { "Small", "Medium", "Large" })]
  public int nitrousBottle = 1;
  /// <summary>
  /// Created lazily by StepNitrous the first time the kit is installed during a step, and then
  /// reused for the rest of the part's life.
  /// </summary>
  private KDANitrousSound nitrousSound;
  // Which key fires the nitrous, persisted so a re-map survives the editor.
  [KSPField(isPersistant = true)]
  public int nitrousKey = (int)KeyCode.N;

  /// <summary>
  /// The body does nothing. The action exists so that it can be assigned to custom action groups,
  /// and NitrousHeld checks those assignments every step to see whether a bound key is down.
  /// </summary>
  [KSPAction("Nitrous (hold key)")]
  public void HoldNitrous(KSPActionParam p) { }

  // A key is read AS a key, not through the part action: the configured key
  // first, then the custom action group keys the action is bound to.
  private bool NitrousHeld() {
    // Returns false while any IMGUI control has keyboard focus or keyboard input is locked, so
    // typing into a text field cannot fire nitrous.
    if (GUIUtility.keyboardControl != 0 ||
        InputLockManager.IsLocked(ControlTypes.KEYBOARDINPUT)) return false;
    // The configured key is authoritative: read it directly, so what the
    // player sets is what they get.
    if (nitrousKey > 0 && nitrousKey < (int)KeyCode.Mouse0 &&
        Enum.IsDefined(typeof(KeyCode), nitrousKey) &&
        Input.GetKey((KeyCode)nitrousKey)) return true;
    // Fallback: the part action binding.
    BaseAction action = Actions["HoldNitrous"];
    // A missing action entry ends the check here, and only the directly configured key can still
    // fire nitrous.
    if (action == null) return false;
    // binds and groups are parallel arrays. Index i pairs the key for custom group i+1 with the
    // flag for Custom0(i+1), so both arrays must keep the same order and length.
    KeyBinding[] binds = { GameSettings.CustomActionGroup1, GameSettings.CustomActionGroup2,
      GameSettings.CustomActionGroup3, GameSettings.CustomActionGroup4, GameSettings.CustomActionGroup5,
      GameSettings.CustomActionGroup6, GameSettings.CustomActionGroup7, GameSettings.CustomActionGroup8,
      GameSettings.CustomActionGroup9, GameSettings.CustomActionGroup10 };
    KSPActionGroup[] groups = { KSPActionGroup.Custom01, KSPActionGroup.Custom02, KSPActionGroup.Custom03,
      KSPActionGroup.Custom04, KSPActionGroup.Custom05, KSPActionGroup.Custom06, KSPActionGroup.Custom07,
      KSPActionGroup.Custom08, KSPActionGroup.Custom09, KSPActionGroup.Custom10 };
    // The action's actionGroup is a bit mask. For example, if the action sits in Custom03 and
    // Custom07, holding either group's key returns true.
    for (int i = 0; i < binds.Length; i++)
      if ((action.actionGroup & groups[i]) != 0 && binds[i].GetKey()) return true;
    return false;
  }

  /// <summary>
  /// Called near the end of EnsureStep, after core.Step, so the nitrous torque is added on top of
  /// the values the core has just produced for this step.
  /// </summary>
  private void StepNitrous(double dt) {
    // Both readouts are cleared first, so any early return below leaves them false for this step.
    NitrousActive = NitrousDriftRecharge = false;
    // Nitrous only runs for the active, unpacked vessel at normal game speed, with the game
    // focused and the map closed. Any other state skips the whole step, including charge changes.
    if (nitrousKit != 1 || vessel != FlightGlobals.ActiveVessel || vessel.packed ||
        FlightDriver.Pause || Time.timeScale <= 0f || TimeWarp.CurrentRate > 1f ||
        !Application.isFocused || MapView.MapIsEnabled) return;
    // Flight gate: shifting, limiter or out of torque starves it. Drift
    // recovery needs TWO driven contacts.
    bool driftGrounded = false; int driftContacts = 0;
    // Counts driven contacts over every motor on the vessel, including motors that are not
    // enabled, because the foreach does not check motorEnabled.
    foreach (KDAWheelMotor p in motors) if (p.DriveGrounded) driftContacts++;
    // With one grounded driven wheel this is false and drift recharge is not offered. Two or more
    // make it true.
    driftGrounded = driftContacts >= 2;
    // Slip angle from the body-frame velocity.
    Vector3 local = part.transform.InverseTransformDirection(
        vessel.srf_velocity);
    // Angle between travel and the part's up axis, in degrees, folded to 0..90 by the two Abs
    // calls. Example: local x 3 and y 4 gives atan2(3,4) = 36.9 degrees, which is inside the 12 to
    // 70 window.
    double slipAngle = Math.Abs(Math.Atan2(local.x,
        Math.Abs(local.y)) * 180.0 / Math.PI);
    // 15/3.6 converts 15 km/h to about 4.17 m/s, because srfSpeed is in metres per second.
    bool recovery = driftGrounded && vessel.srfSpeed > 15.0 / 3.6 &&
        slipAngle >= 12.0 && slipAngle <= 70.0;
    // Charge is restored before Step and read back after it, so NitrousCore's charge change for
    // this step is what gets persisted.
    nitrous.Charge = nitrousCharge;
    // The long boolean is the power gate. The shot is only allowed when the engine runs with
    // driven wheels, a forward or reverse range is selected, requested throttle is above 0.15 at
    // 1500 rpm or more, and the core is not shifting, not on the limiter and has torque available.
    double trq = nitrous.Step(dt, nitrousKit == 1, nitrousBottle, nitrousShotHp, NitrousHeld(),
        engineRunning && drivenCount > 0 && driveSelector > 0 &&
        RequestedThrottle > 0.15f && !core.Shifting && !core.LimiterActive &&
        core.AvailableTorqueNm > 0.0 && core.Rpm >= 1500.0, recovery, core.Rpm);
    // nitrousCharge is the persisted field, so the updated charge is what gets written on save.
    nitrousCharge = (float)nitrous.Charge;
    NitrousActive = nitrous.Active;
    NitrousDriftRecharge = nitrous.DriftRecharge;
    // The returned torque is added straight to the core's figures after core.Step, so it only
    // affects readers of these values later in this step, including the torqueNm display set at
    // the end of EnsureStep.
    core.AvailableTorqueNm += trq;
    // Fuel flow is computed from the OUTPUT torque, so a shot must also
    // raise the output, or it would be consumed for no power.
    core.OutputTorqueNm += trq * core.Throttle;
    // nitrousSound.Engine is set right after AddComponent, so the sound component always has an
    // engine reference once it exists.
    if (nitrousKit == 1 && nitrousSound == null) {
      nitrousSound = part.gameObject.AddComponent<KDANitrousSound>();
      nitrousSound.Engine = this;
    }
  }

  /// <summary>
  /// Created on first access, and only in flight. Outside flight, and before any flight access,
  /// this returns null.
  /// </summary>
  public KDAAfterfire Afterfire {
    get {
      if (afterfire == null && HighLogic.LoadedSceneIsFlight) {
        afterfire = part.gameObject.AddComponent<KDAAfterfire>();
        afterfire.Engine = this;
      }
      return afterfire;
    }
  }

  /// <summary>
  /// Both flags are reset at the start of StepNitrous and set from NitrousCore only when the step
  /// passes its gates.
  /// </summary>
  public bool NitrousActive { get; private set; }
  public bool NitrousDriftRecharge { get; private set; }
  /// <summary>
  /// Persisted nitrous charge, starting full at 1. It is written back after every NitrousCore.Step.
  /// </summary>
  [KSPField(isPersistant = true)]
  public float nitrousCharge = 1f;
  // Service brake power scale.
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Service brake power (%)",
    guiFormat = "F0")]
  [UI_FloatRange(minValue = 0f, maxValue = 200f, stepIncrement = 5f)]
  public float brakePowerPercent = 100f;
  /// <summary>
  /// Multiplier from 0 to 3 in steps of 0.1. Nothing in this class reads it; it is kept alongside
  /// the afterfire settings that KDAAfterfire can reach through its Engine reference.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Pops / bangs multiplier",
    guiFormat = "F2")]
  [UI_FloatRange(minValue = 0f, maxValue = 3f, stepIncrement = 0.1f)]
  public float afterfireAmount = 1f;
  /// <summary>
  /// Volume from 0 to 1 in steps of 0.05. Like the other afterfire fields, it is not read inside
  /// this class.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Pops / bangs volume", guiFormat = "F2")]
  [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 0.05f)]
  public float afterfireVolume = 0.65f;
  // The CAR's own flame: size and length of the pipe fire.
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Flame size multiplier",
    guiFormat = "F2")]
  [UI_FloatRange(minValue = 0.25f, maxValue = 3f, stepIncrement = 0.05f)]
  public float flameSize = 1f;
  /// <summary>
  /// Multiplier from 0.5 to 3 in steps of 0.1, stored next to flameSize.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Flame duration multiplier",
    guiFormat = "F2")]
  [UI_FloatRange(minValue = 0.5f, maxValue = 3f, stepIncrement = 0.1f)]
  public float flameDuration = 1f;
  /// <summary>
  /// Option index into Stock, Crackle and Flame. It defaults to 0 because the field has no
  /// initializer.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Afterfire tune")]
  [UI_ChooseOption(options = new string[] { "Stock", "Crackle", "Flame" })]
  public int afterfireTune;
  /// <summary>
  /// Backing field for the Afterfire property, which fills it lazily in flight.
  /// </summary>
  private KDAAfterfire afterfire;

  // Slew-limited driver input: rise and release are configured separately.
  private double pedal = 0.0;
  /// <summary>
  /// Seconds for the pedal to rise. EnsureStep clamps the value to 0..0.8 again before passing it
  /// to DrivelineCore.Pedal, and road and sport assistance may replace it.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Throttle buildup (s)",
    guiFormat = "F2")]
  [UI_FloatRange(minValue = 0f, maxValue = 0.8f, stepIncrement = 0.05f)]
  public float throttleRiseSeconds = 0.25f;
  /// <summary>
  /// Seconds for the pedal to release, clamped to 0..0.2 in EnsureStep. It is tuned separately from
  /// the rise so that lifting can be quicker than pressing.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Throttle release (s)",
    guiFormat = "F2")]
  [UI_FloatRange(minValue = 0f, maxValue = 0.2f, stepIncrement = 0.02f)]
  public float throttleReleaseSeconds = 0.06f;

  // Differential and active driveline tuning.
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Differential")]
  [UI_ChooseOption(options = new string[] { "Open", "Mild LSD", "Sport LSD", "Drift LSD" })]
  public int differentialMode = 1;
  /// <summary>
  /// Effective drive weight per wheel motor, used by TorqueForWheel and DriveFractionForWheel. The
  /// passive pairing, the active allocation and the AWD clutch all rewrite it, and a wheel with no
  /// entry falls back to its own DriveWeight.
  /// </summary>
  private readonly Dictionary<KDAWheelMotor, double> differentialWeights =
    new Dictionary<KDAWheelMotor, double>();
  /// <summary>
  /// Slewed passive-differential state that carries over between steps for paired wheels only.
  /// Entries are dropped together with differentialWeights when a wheel stops being drivable.
  /// </summary>
  private readonly Dictionary<KDAWheelMotor, double> passiveDifferentialWeights =
    new Dictionary<KDAWheelMotor, double>();
  /// <summary>
  /// Active centre and vectoring tunables are not persistent, so OnStart's prefab copy refreshes
  /// them from the part config, and TryActiveDifferential passes them into ActiveDrivelineConfig.
  /// </summary>
  [KSPField]
  public float activeCenterOffset = 0.2f;
  [KSPField]
  public float activeCenterRate = 1.5f;
  [KSPField]
  public float activeCenterSpeedThreshold = 10f;
  [KSPField]
  public float activeCenterDifferenceThreshold = 1f;
  // Imported active-hardware flags; only honoured on imported vehicles.
  [KSPField]
  public bool importedActiveCenter = false;
  /// <summary>
  /// Like importedActiveCenter, LoadActiveDriveline sets this from the prefab MODULE node, and it
  /// is false when the value is missing or cannot be parsed.
  /// </summary>
  [KSPField]
  public bool importedFrontVectoring = false;
  [KSPField]
  public bool importedRearVectoring = false;
  [KSPField]
  public float frontVectoringOffset = 0.2f;
  [KSPField]
  public float rearVectoringOffset = 0.2f;
  [KSPField]
  public float frontVectoringRate = 1.5f;
  [KSPField]
  public float rearVectoringRate = 1.5f;
  // The editor reports what driveline hardware the vehicle actually has.
  [KSPField(guiActiveEditor = true, guiActive = true, guiName = "Imported driveline")]
  public string drivelineHardware = "";
  /// <summary>
  /// A readout, not a setting. The active allocation writes it from alloc.RearShare, and
  /// UpdateAllocationReadouts writes it from the summed rear wheel fractions.
  /// </summary>
  [KSPField(guiActive = true, guiName = "Rear drive allocation", guiFormat = "P0")]
  public float rearDriveFraction = 0.5f;
  /// <summary>
  /// Left share of the front axle's drive. UpdateAllocationReadouts sets it to 0.5 when the front
  /// axle has no drive.
  /// </summary>
  [KSPField]
  public float frontLeftDriveFraction = 0.5f;
  /// <summary>
  /// Left share of the rear axle's drive, which also falls back to 0.5 when the rear axle has no
  /// drive.
  /// </summary>
  [KSPField]
  public float rearLeftDriveFraction = 0.5f;
  /// <summary>
  /// These three are published each step by TryActiveDifferential and zeroed by the passive path,
  /// so they read 0 whenever no active allocation ran.
  /// </summary>
  public float ActiveYawTarget { get; private set; }
  public float DriftRearMinimum { get; private set; }
  public float PoweredRearMinimum { get; private set; }
  /// <summary>
  /// Holds state between steps. The passive path calls Reset on it each time it takes over, so a
  /// later return to active allocation starts fresh.
  /// </summary>
  private readonly ZalroNo.ActiveDrivelineCore activeDriveline =
    new ZalroNo.ActiveDrivelineCore();
  /// <summary>
  /// Yaw error reported by the last active allocation, and zero on the passive path.
  /// </summary>
  [KSPField]
  public float vectorYawError = 0f;
  /// <summary>
  /// The coupling runs from 0 to 1. At 1 the clutch is fully engaged, and UpdateAwdClutch,
  /// ApplyAwdClutchAllocation and DriveClutchForWheel then make no changes.
  /// </summary>
  public float RearDrivelineCoupling =>
    (float)awdHandbrakeClutch.Coupling;
  private readonly ZalroNo.AwdHandbrakeClutch awdHandbrakeClutch =
    new ZalroNo.AwdHandbrakeClutch();
  /// <summary>
  /// True only on an imported vehicle whose direct child parts carry enabled, weighted motors both
  /// ahead of and behind this part along its local y axis.
  /// </summary>
  public bool ImportedAwdDriveline {
    get {
      if (!importedVehicle || vessel == null) return false;
      bool front = false, rear = false;
      foreach (Part candidate in vessel.parts) {
        // Only direct children count. Wheels attached further down the tree are ignored here and
        // in DriveClutchForWheel.
        if (candidate.parent != part) continue;
        var m = candidate.FindModuleImplementing<KDAWheelMotor>();
        if (m == null || !m.motorEnabled || m.DriveWeight <= 0.0) continue;
        // Positive local y counts as front and zero or negative as rear, the same split used
        // everywhere else in the class.
        if (part.transform.InverseTransformPoint(candidate.transform.position).y > 0f) front = true;
        else rear = true;
      }
      return front && rear;
    }
  }
  /// <summary>
  /// Gives the clutch attenuation for a wheel. Example: with coupling 0.3, a rear wheel that is a
  /// direct child gets 0.3, while front wheels, other wheels and any wheel at full coupling get 1.
  /// </summary>
  public float DriveClutchForWheel(KDAWheelMotor motor) {
    return awdHandbrakeClutch.Coupling < 1.0 && motor != null && motor.part.parent == part &&
      part.transform.InverseTransformPoint(motor.part.transform.position).y <= 0f
        ? (float)awdHandbrakeClutch.Coupling : 1f;
  }
  /// <summary>
  /// Each hardware flag needs both importedVehicle and its imported flag, so a non-imported car
  /// never uses active hardware even if the config sets the flag.
  /// </summary>
  public bool ActiveCenterHardware {
    get { return importedVehicle && importedActiveCenter; }
  }
  public bool FrontVectoringHardware {
    get { return importedVehicle && importedFrontVectoring; }
  }
  public bool RearVectoringHardware {
    get { return importedVehicle && importedRearVectoring; }
  }

  /// <summary>
  /// Persisted, so a car saved with the engine on is still running after a load. StartEngine,
  /// StopEngine, ToggleEngine and fuel exhaustion are the code paths here that change it.
  /// </summary>
  [KSPField(isPersistant = true)]
  public bool engineRunning;
  /// <summary>
  /// Persisted switch that locks the editor setup events, reads the setups from the prefab and
  /// enables the imported driveline and boost paths.
  /// </summary>
  [KSPField(isPersistant = true)]
  public bool importedVehicle;
  /// <summary>
  /// Raises the boost ceiling from 2 to 8 bar in Configure and in each step, and gates
  /// ImportedBoostMap and TwinCharged.
  /// </summary>
  [KSPField(isPersistant = true)]
  public bool importedBoostCalibration;
  [KSPField]
  public float importedPeakBoostBar;
  /// <summary>
  /// Persisted. When set, SetupGearing stops generating a ratio table and keeps whatever
  /// gearbox.Ratios already holds.
  /// </summary>
  [KSPField(isPersistant = true, guiName = "Keep imported ratios")]
  public bool preserveImportedRatios;
  /// <summary>
  /// Setup index 0 automatic, 1 manual, 2 sequential. SetupGearing clamps it to that range.
  /// </summary>
  [KSPField(isPersistant = true)]
  public int transmissionSetup;
  /// <summary>
  /// Index 0 to 2. Each step raises FullFuelRate by 10 percent, and NextInternals raises the rev
  /// limit by 1000 rpm per step.
  /// </summary>
  [KSPField(isPersistant = true)]
  public int engineInternals;
  [KSPField]
  public float mechanicalBoostMaxBar;
  [KSPField]
  public float superchargerEngageRpm;
  [KSPField]
  public float superchargerDisengageRpm;
  /// <summary>
  /// Index into the induction table: 0 to 5 for normal cars and up to 6 on imported cars.
  /// ApplyInduction clamps it.
  /// </summary>
  [KSPField(isPersistant = true)]
  public int inductionSetup;
  /// <summary>
  /// Only affects turbo setups. Each step sets SpoolExponent to 1 + 2 * boostKick, so 0.5 gives 2.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Boost kick", guiFormat = "F2")]
  [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 0.05f)]
  public float boostKick;
  /// <summary>
  /// These four readouts are refreshed at the end of every EnsureStep from the core and the vessel.
  /// </summary>
  [KSPField(guiActive = true, guiName = "Engine RPM", guiFormat = "F0")]
  public float engineRpm;
  [KSPField(guiActive = true, guiName = "Turbo boost", guiUnits = " bar", guiFormat = "F2")]
  public float boostBar;
  [KSPField(guiActive = true, guiName = "Speed", guiUnits = " km/h", guiFormat = "F1")]
  public float speedKmh;
  [KSPField(guiActive = true, guiName = "Engine torque", guiUnits = " Nm", guiFormat = "F0")]
  public float torqueNm;
  /// <summary>
  /// Found once in OnStart. A null value makes BurnoutActive and BurnoutLaunching false.
  /// </summary>
  private KDABurnout burnout;
  /// <summary>
  /// Weighted mean driven-wheel rpm from the last step, used by ManualShift for its over-rev check.
  /// </summary>
  private double currentWheelRpm;
  /// <summary>
  /// Recounted each step. UpdateAwdClutch may lower it by excluding fully open clutch legs.
  /// </summary>
  private int drivenCount;
  /// <summary>
  /// Sum of DriveWeight over drivable motors. It is the denominator for the wheel rpm mean, the
  /// per-wheel torque and every drive fraction.
  /// </summary>
  private double driveWeights;

  /// <summary>
  /// Persisted. Nothing in this class reads or writes it beyond the editor display.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Imported engine")]
  public string importedEngineName = "";
  [KSPField]
  public float idleRpm = 900f;
  [KSPField]
  public float launchRpm = 2400f;
  /// <summary>
  /// The torque curve is authored against this rpm. Configure scales curve lookups by referenceRpm
  /// divided by LimitRpm, and OnStart shows the preserve switch only when this is not 6500.
  /// </summary>
  [KSPField]
  public float referenceRpm = 6500f;
  /// <summary>
  /// Upper bound for the rev limit slider and for every rev-limit clamp in Configure and
  /// SetupGearing.
  /// </summary>
  [KSPField]
  public float maximumSupportedRpm = 9000f;
  [KSPField]
  public float drivenWheelRadius = 0.296f;
  /// <summary>
  /// Range 5500 to 9000 in the attribute, but OnStart replaces the editor slider's maximum with
  /// maximumSupportedRpm.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "RPM limit", guiFormat = "F0")]
  [UI_FloatRange(minValue = 5500f, maxValue = 9000f, stepIncrement = 250f)]
  public float revLimitRpm = 6500f;
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Race rev limiter")]
  public bool raceLimiter = true;
  /// <summary>
  /// Stored as a float for the slider and rounded to an int before being passed to
  /// TuningCore.Ratios.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Forward gears", guiFormat = "F0")]
  [UI_FloatRange(minValue = 4f, maxValue = 6f, stepIncrement = 1f)]
  public float forwardGears = 5f;
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Gear spacing", guiFormat = "F2")]
  [UI_FloatRange(minValue = 2f, maxValue = 6f, stepIncrement = 0.25f)]
  public float gearSpacing = 3.7f;
  [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Geared top speed", guiUnits = " km/h", guiFormat = "F0")]
  [UI_FloatRange(minValue = 140f, maxValue = 420f, stepIncrement = 10f)]
  public float gearedTopSpeed = 200f;
  [KSPField(guiActiveEditor = true, guiName = "Gearbox setup")]
  public string gearboxSetupName = "Automatic";
  [KSPField(guiActiveEditor = true, guiName = "Engine internals")]
  public string internalsName = "Stock";
  [KSPField(guiActiveEditor = true, guiName = "Ratios")]
  public string ratioSummary = "";
  /// <summary>
  /// Starting gear ratio for the core. The gearbox overwrites core.GearRatio every step.
  /// </summary>
  [KSPField]
  public float fixedGearRatio = 0.95f;
  [KSPField]
  public float finalDrive = 3.89f;
  [KSPField]
  public float drivetrainEfficiency = 0.9f;
  /// <summary>
  /// Base boost ceiling. ApplyInduction overwrites it for non-imported cars, and each step
  /// multiplies it by the boost controller percentage.
  /// </summary>
  [KSPField]
  public float maxBoostBar = 0.8f;
  [KSPField]
  public float boostStartRpm = 1800f;
  [KSPField]
  public float boostFullRpm = 3600f;
  [KSPField]
  public float spoolSeconds = 1.1f;
  [KSPField]
  public float boostReleaseSeconds = 0.28f;
  [KSPField]
  public float boostTorqueGain = 0.75f;
  [KSPField]
  public float shiftBoostRetention = 0.4f;
  [KSPField]
  public float shiftBoostReleaseSeconds = 0.12f;
  [KSPField]
  public float rpmResponseSeconds = 0.22f;
  /// <summary>
  /// Configure makes the full rate at least the idle rate, then scales it by the engine internals.
  /// </summary>
  [KSPField]
  public float idleFuelRate = 0.0015f;
  [KSPField]
  public float fullFuelRate = 0.024f;
  /// <summary>
  /// Passed through FuelConsumptionCore.Multiplier before reaching the core.
  /// </summary>
  [KSPField(isPersistant = true, guiActiveEditor = true, guiActive = false, guiName = "Fuel consumption",
    guiUnits = " x", guiFormat = "F1")]
  [UI_FloatRange(minValue = 0.1f, maxValue = 3f, stepIncrement = 0.1f)]
  public float fuelConsumptionMultiplier = 1f;
  /// <summary>
  /// Electric charge added per second while the engine runs, through a negative resource request.
  /// </summary>
  [KSPField]
  public float alternatorRate = 0.2f;
  [KSPField]
  public float engineBrakingScale = 1f;
  /// <summary>
  /// Persisted gear, copied back from the gearbox after each step, shift and range change. During a
  /// burnout OnSave writes the burnout's previous gear instead.
  /// </summary>
  [KSPField(isPersistant = true)]
  public int selectedGear = 1;
  /// <summary>
  /// Sign of this value is the range: positive drive, zero neutral, negative reverse. Configure
  /// passes Math.Sign of it into the gearbox.
  /// </summary>
  [KSPField(isPersistant = true)]
  public int driveSelector = 1;
  [KSPField(isPersistant = true)]
  public bool automaticShifting = true;
  [KSPField(guiActiveEditor = true, guiName = "Induction")]
  public string inductionName = "Stock turbo";
  [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Boost controller",
    guiUnits = "%", guiFormat = "F0")]
  [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 5f)]
  public float boostController = 100f;
  [KSPField]
  public float reverseRatio = 3.4f;
  [KSPField]
  public float shiftSeconds = 0.3f;
  [KSPField]
  public float minimumShiftInterval = 0.85f;
  [KSPField(guiActive = true, guiName = "Gear")]
  public string gearDisplay = "D1";
  [KSPField(guiActive = true, guiName = "Transmission")]
  public string transmissionDisplay = "Automatic";
  [KSPField(guiActive = true, guiName = "Engine")]
  public string status = "Off";
  /// <summary>
  /// Engine and gearbox cores are stepped in that order after the gearbox, so core.GearRatio and
  /// Shifting always come from the current step's gearbox state.
  /// </summary>
  private readonly ZalroNo.EngineCore core = new ZalroNo.EngineCore();
  private readonly ZalroNo.GearboxCore gearbox = new ZalroNo.GearboxCore();
  /// <summary>
  /// Starts at -1 so the first EnsureStep always runs, because Time.fixedTime is never negative.
  /// </summary>
  private float lastStep = -1f;
  /// <summary>
  /// Rebuilt from every part of the vessel at the start of each step. It includes motors that are
  /// disabled or cannot drive, which other methods filter out.
  /// </summary>
  private readonly List<KDAWheelMotor> motors = new List<KDAWheelMotor>();

  /// <summary>
  /// OnLoad reads the saved node. OnStart may then re-read the prefab's MODULE node through the
  /// same LoadEngineData.
  /// </summary>
  public override void OnLoad(ConfigNode node) {
    base.OnLoad(node);
    LoadEngineData(node);
  }

  /// <summary>
  /// Parses up to three optional blocks: forward ratios, a boost curve and a torque curve. Each one
  /// is independent, so a missing block keeps the current values.
  /// </summary>
  private void LoadEngineData(ConfigNode node) {
    // Forward ratios saved with the craft override the part's defaults.
    string ratios = node.GetValue("forwardRatios");
    // Example: "3.5,2.1,abc,9" keeps 3.5 and 2.1, because abc fails to parse and 9 is outside the
    // 0.1 to 8 window. Two survivors are enough to replace the ratios; with fewer, the gearbox
    // keeps its current list.
    if (ratios != null) {
      var parsed = new List<double>();
      foreach (string item in ratios.Split(',')) {
        double v;
        if (double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0.1 && v < 8.0)
          parsed.Add(v);
      }
      if (parsed.Count >= 2) { gearbox.Ratios = parsed.ToArray(); ratiosLoaded = true; }
    }
    // Imported boost curve: rpm and gauge bar pairs.
    ConfigNode boostNode = node.GetNode("importedBoostCurve");
    // A node that is present but has no valid keys still replaces the boost arrays, leaving them
    // empty.
    if (boostNode != null) {
      var boostPoints = new SortedDictionary<double, double>();
      foreach (string value in boostNode.GetValues("key")) {
        // Keys are "rpm bar" separated by spaces or tabs. Extra tokens after the second are
        // ignored.
        string[] pair = value.Split(new char[] { ' ', '\t' },
          StringSplitOptions.RemoveEmptyEntries);
        if (pair.Length < 2) continue;
        double rpm, bar;
        if (!double.TryParse(pair[0], NumberStyles.Float,
              CultureInfo.InvariantCulture, out rpm) ||
            !double.TryParse(pair[1], NumberStyles.Float,
              CultureInfo.InvariantCulture, out bar)) continue;
        if (double.IsNaN(rpm) || double.IsInfinity(rpm) ||
            double.IsNaN(bar) || double.IsInfinity(bar)) continue;
        // Negative rpm or negative bar are dropped, like non-numbers.
        if (rpm < 0.0 || bar < 0.0) continue;
        // SortedDictionary sorts and de-duplicates the keys.
        boostPoints[rpm] = bar;
      }
      // Copying in key order gives the core arrays sorted by ascending rpm.
      core.BoostRpm = new double[boostPoints.Count];
      core.BoostGauge = new double[boostPoints.Count];
      int bIndex = 0;
      foreach (var pair in boostPoints) {
        core.BoostRpm[bIndex] = pair.Key;
        core.BoostGauge[bIndex++] = pair.Value;
      }
    }
    // Without this node the method ends here and curveLoaded stays false, which makes OnStart fall
    // back to the prefab config.
    ConfigNode curveNode = node.GetNode("engineTorqueCurve");
    if (curveNode == null) return;
    var points = new SortedDictionary<double, double>();
    foreach (string value in curveNode.GetValues("key")) {
      string[] pair = value.Split(new char[] { ' ', '\t' },
        StringSplitOptions.RemoveEmptyEntries);
      if (pair.Length < 2) continue;
      double rpm, nm;
      // Reject NaN/Infinity explicitly. A stray token must never reach the
      // sorted dictionary.
      if (!double.TryParse(pair[0], NumberStyles.Float,
            CultureInfo.InvariantCulture, out rpm) ||
          !double.TryParse(pair[1], NumberStyles.Float,
            CultureInfo.InvariantCulture, out nm)) continue;
      if (double.IsNaN(rpm) || double.IsInfinity(rpm) ||
          double.IsNaN(nm) || double.IsInfinity(nm)) continue;
      // Example: keys "1000 150" and "1000 160" collapse to 1000 -> 160, because a repeated rpm
      // overwrites the earlier value.
      if (rpm < 0.0 || nm < 0.0) continue;
      points[rpm] = nm;
    }
    // Fewer than two distinct valid points leave the existing curve in place and curveLoaded
    // unchanged.
    if (points.Count < 2) return;
    curveLoaded = true;
    core.CurveRpm = new double[points.Count];
    core.CurveTorque = new double[points.Count];
    int index = 0;
    foreach (var pair in points) {
      core.CurveRpm[index] = pair.Key;
      core.CurveTorque[index++] = pair.Value;
    }
  }
  /// <summary>
  /// curveLoaded says the saved data supplied a torque curve, and ratiosLoaded says it supplied at
  /// least two valid ratios. OnStart uses both to choose between saved and prefab data.
  /// </summary>
  private bool curveLoaded, ratiosLoaded;

  /// <summary>
  /// OnStart fills in prefab data, applies the imported-vehicle rules, and only then configures the
  /// cores, so Configure sees the final field values.
  /// </summary>
  public override void OnStart(StartState state) {
    base.OnStart(state);
    burnout = part.FindModuleImplementing<KDABurnout>();
    // The prefab is read for imported cars every time, and for others only when the save had no
    // usable torque curve.
    if ((importedVehicle || !curveLoaded) && part.partInfo != null && part.partInfo.partConfig != null) {
      foreach (ConfigNode module in part.partInfo.partConfig.GetNodes("MODULE")) {
        if (module.GetValue("name") != "KDAEngine") continue;
        LoadActiveDriveline(module);
        // Reflection copies each non-persistent float KSPField whose value parses in the prefab
        // node. Persistent fields, other types and unparseable values keep their current values.
        foreach (FieldInfo field in typeof(KDAEngine).GetFields()) {
          var attributes = field.GetCustomAttributes(typeof(KSPField), true);
          if (attributes.Length == 0 || ((KSPField)attributes[0]).isPersistant || field.FieldType != typeof(float)) continue;
          float value;
          if (float.TryParse(module.GetValue(field.Name), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            field.SetValue(this, value);
        }
        // The copy is changed so that removing forwardRatios cannot alter the part's prefab
        // config.
        ConfigNode builtIn = module.CreateCopy();
        // Saved ratios define a tuned gearbox and win over the part's list;
        // an imported vehicle preserving its originals takes the part's list.
        if ((!importedVehicle || !preserveImportedRatios) && ratiosLoaded)
          builtIn.RemoveValues("forwardRatios");
        // A prefab curve replaces a saved one here only if the prefab has at least two valid
        // points.
        LoadEngineData(builtIn);
      }
    }
    // The slider maximum follows the part's maximumSupportedRpm instead of the 9000 in the
    // attribute.
    var maxRpmControl = Fields["revLimitRpm"].uiControlEditor as UI_FloatRange;
    if (maxRpmControl != null) maxRpmControl.maxValue = maximumSupportedRpm;
    // The exact-preserve switch only means anything on an authored tune. A
    // standard 6500 rpm engine does not show it.
    Fields["preserveImportedRatios"].guiActiveEditor = referenceRpm != 6500f;
    if (importedVehicle) {
      // Imported cars take both setups from the prefab, keeping the current value when the key is
      // absent, and always run stock internals.
      transmissionSetup = (int)PrefabValue("transmissionSetup", transmissionSetup);
      inductionSetup = (int)PrefabValue("inductionSetup", inductionSetup);
      engineInternals = 0;
      foreach (string name in new string[] { "NextTransmission", "NextInduction", "NextInternals" })
        Events[name].guiActiveEditor = false;
      Fields["boostKick"].guiActiveEditor = false;
      Fields["internalsName"].guiActiveEditor = false;
    }
    // ApplyInduction must run before Configure, because Configure reads the boost values it
    // writes. RefreshEvents then sets the event buttons from engineRunning.
    ApplyInduction(); Configure(); RefreshEvents();
    // The driveline hardware readouts only show on vehicles with active hardware.
    Fields["drivelineHardware"].guiActive =
      Fields["drivelineHardware"].guiActiveEditor =
      ActiveCenterHardware || FrontVectoringHardware || RearVectoringHardware;
    // The rear allocation readout is shown in flight only when an active centre is present.
    Fields["rearDriveFraction"].guiActive = ActiveCenterHardware;
    if (FrontVectoringHardware || RearVectoringHardware)
      Fields["differentialMode"].guiName = "Passive axle differential";
    Debug.Log("[KDA] RPM/turbo engine ready on " + part.name);
  }

  /// <summary>
  /// The save refreshes the generated ratios first, so the forwardRatios written below match the
  /// current editor sliders.
  /// </summary>
  public override void OnSave(ConfigNode node) {
    // Refresh the editor ratio table before it is saved.
    if (HighLogic.LoadedSceneIsEditor) SetupGearing();
    base.OnSave(node);
    // Old torque curve nodes are removed before the fresh copy is added at the end, so repeated
    // saves never stack duplicate curves.
    node.RemoveNodes("engineTorqueCurve");
    // A burnout forces first gear, so the gear it replaced is saved instead and a reload does not
    // keep the forced gear.
    if (BurnoutActive) node.SetValue("selectedGear",
      burnout.PreviousGear.ToString(CultureInfo.InvariantCulture), true);
    // Ratios are written invariant-culture and comma-separated, which is the format LoadEngineData
    // parses.
    node.SetValue("forwardRatios", string.Join(",", Array.ConvertAll(
      gearbox.Ratios, r => r.ToString(CultureInfo.InvariantCulture))), true);
    node.RemoveNodes("importedBoostCurve");
    // Writes "rpm bar" keys, so an empty boost array still saves an empty node.
    ConfigNode boostSave = node.AddNode("importedBoostCurve");
    for (int i = 0; i < core.BoostRpm.Length; i++)
      boostSave.AddValue("key", core.BoostRpm[i].ToString(CultureInfo.InvariantCulture) +
        " " + core.BoostGauge[i].ToString(CultureInfo.InvariantCulture));
    ConfigNode curve = node.AddNode("engineTorqueCurve");
    for (int i = 0; i < core.CurveRpm.Length; i++)
      curve.AddValue("key", core.CurveRpm[i].ToString(CultureInfo.InvariantCulture) + " " + core.CurveTorque[i].ToString(CultureInfo.InvariantCulture));
  }

  /// <summary>
  /// Copies the tunable fields into the gearbox and engine cores with range clamps. SetupGearing
  /// runs first so that gearbox.Ratios is final before the gear is clamped against it.
  /// </summary>
  private void Configure() {
    SetupGearing();
    core.IdleRpm = ZalroNo.EngineCore.ConfiguredIdle(idleRpm, importedVehicle);
    // Example: revLimitRpm 9500 with maximumSupportedRpm 9000 gives a 9000 limit, and launch rpm
    // is then held between idle and 8500.
    core.LimitRpm = Mathf.Clamp(revLimitRpm, 5500f, maximumSupportedRpm);
    core.LaunchRpm = Mathf.Clamp(launchRpm, CoreIdle(), (float)core.LimitRpm - 500f);
    core.GearRatio = Mathf.Clamp(fixedGearRatio, 0.2f, 5f);
    core.FinalDrive = Mathf.Clamp(finalDrive, 1f, 8f);
    core.Efficiency = Mathf.Clamp(drivetrainEfficiency, 0.1f, 1f);
    // This ceiling holds only until the first step, because EnsureStep recomputes MaxBoost every
    // step with the boost controller applied.
    core.MaxBoost = Mathf.Clamp(maxBoostBar, 0f, importedBoostCalibration ? 8f : 2f);
    core.BoostStartRpm = Mathf.Max(500f, boostStartRpm);
    // Uses the raw boostStartRpm, so start 1800 and full 1500 give full boost at 1900.
    core.BoostFullRpm = Mathf.Max(boostStartRpm + 100f, boostFullRpm);
    core.SpoolSeconds = Mathf.Clamp(spoolSeconds, 0.05f, 10f);
    core.ReleaseSeconds = Mathf.Clamp(boostReleaseSeconds, 0.05f, 5f);
    core.ShiftBoostRetention = Mathf.Clamp01(shiftBoostRetention);
    core.ShiftReleaseSeconds = Mathf.Clamp(shiftBoostReleaseSeconds, 0.05f, 1f);
    core.BoostTorqueGain = Mathf.Clamp(boostTorqueGain, 0f, 2f);
    core.RpmResponseSeconds = Mathf.Clamp(rpmResponseSeconds, 0.05f, 2f);
    core.IdleFuelRate = Mathf.Max(0f, idleFuelRate);
    // Example: idle 0.0015 and full 0.024 with Race internals (2) give 0.024 * 1.2 = 0.0288.
    core.FullFuelRate = Mathf.Max(
      idleFuelRate, fullFuelRate) * (1.0 + 0.10 *
      Math.Max(0, Math.Min(2, engineInternals)));
    core.FuelConsumptionMultiplier =
      ZalroNo.FuelConsumptionCore.Multiplier(fuelConsumptionMultiplier);
    // The selected RPM limit changes the whole redline.
    core.TorqueRpmScale = referenceRpm / core.LimitRpm;
    core.RaceLimiter = raceLimiter;
    // Runs after the clamped values are in place, so anything InductionCore sets for this setup
    // takes precedence over them.
    ZalroNo.InductionCore.Configure(core, inductionSetup);
    // Imported boost maps apply only to setups 0, 4 and 6, and twin charging only to 6.
    core.ImportedBoostMap = importedBoostCalibration &&
      (inductionSetup == 0 || inductionSetup == 4 || inductionSetup == 6);
    core.ImportedPeakBoost = importedPeakBoostBar;
    core.TwinCharged = importedBoostCalibration && inductionSetup == 6;
    core.MechanicalMaxBoost = Mathf.Clamp(mechanicalBoostMaxBar, 0f, 8f);
    core.MechanicalEngageRpm = Mathf.Max(0f, superchargerEngageRpm);
    core.MechanicalDisengageRpm = Mathf.Max(0f, superchargerDisengageRpm);
    // The gearbox shares the core's clamped final drive, so the two cannot disagree.
    gearbox.FinalDrive = core.FinalDrive;
    gearbox.ReverseRatio = Mathf.Clamp(reverseRatio, 0.2f, 6f);
    // Sequential is intentionally quicker and can be ordered again almost
    // immediately; automatic and H-pattern keep the deliberate shift setting.
    gearbox.ShiftSeconds = transmissionSetup == 2 ? 0.06
      : Mathf.Clamp(shiftSeconds, 0.1f, 1f);
    // Sequential uses fixed 0.06 s shifts and a 0.12 s interval, and ignores the two fields.
    gearbox.MinimumShiftInterval = transmissionSetup == 2 ? 0.12
      : Mathf.Clamp(minimumShiftInterval, 0.3f, 3f);
    // Any positive or negative saved selector is reduced to +1 or -1.
    gearbox.Selector = Math.Sign(driveSelector);
    // A saved gear above the current ratio count is pulled down. With 4 ratios, gear 6 becomes 4.
    gearbox.Gear = Math.Max(1, Math.Min(gearbox.Ratios.Length, selectedGear));
    gearbox.Automatic = automaticShifting;
  }

  // Idle as configured in the core, for clamping the launch RPM.
  private float CoreIdle() { return (float)core.IdleRpm; }

  /// <summary>
  /// Unity message, called every frame. In the editor it re-derives the gearing, which keeps names,
  /// ratios and the ratio summary current while sliders move.
  /// </summary>
  private void Update() {
    // KSP can change these click targets while its editor UI is being rebuilt,
    // so reapply the selected setup until the stock UI finishes reporting it.
    if (HighLogic.LoadedSceneIsEditor) SetupGearing();
  }

  /// <summary>
  /// Works out the transmission and internals names, the automatic flag and, unless originals are
  /// preserved, a new ratio table from the gear count, spacing, top speed, rev limit, wheel radius
  /// and final drive.
  /// </summary>
  private void SetupGearing() {
    // Selectors are dynamic per car, but saved configs contain the selected
    // setup as their own arithmetic data rather than as mutable selector state.
    transmissionSetup = Math.Max(0, Math.Min(2, transmissionSetup));
    engineInternals = Math.Max(0, Math.Min(2, engineInternals));
    // Indexing is safe only because of the clamps on the two lines above.
    gearboxSetupName = new string[] { "Automatic", "Manual", "Sequential" }[transmissionSetup];
    internalsName = new string[] { "Stock", "Sport", "Race" }[engineInternals];
    // Only Automatic shifts by itself. Manual and Sequential both leave automatic shifting off.
    automaticShifting = transmissionSetup == 0;
    // Spacing/top-speed targets only target a new forward gear table. Once
    // preserving originals is enabled, hide them like any other unused field.
    foreach (string name in new string[] { "forwardGears", "gearSpacing", "gearedTopSpeed" })
      Fields[name].guiActiveEditor = !preserveImportedRatios;
    // The preserve checkbox changes which ratios are live. Re-run this in the
    // same editor pass both when it is switched and on a save/flight refresh.
    if (!preserveImportedRatios)
      gearbox.Ratios = ZalroNo.TuningCore.Ratios(
        (int)Math.Round(forwardGears), gearSpacing,
        gearedTopSpeed, Mathf.Clamp(revLimitRpm, 5500f, maximumSupportedRpm), drivenWheelRadius,
        Mathf.Clamp(finalDrive, 1f, 8f));
    // Example: ratios 3.5 and 2.1 display as "3.50 / 2.10".
    ratioSummary = string.Join(" / ", Array.ConvertAll(gearbox.Ratios,
      r => r.ToString("F2", CultureInfo.InvariantCulture)));
  }
  /// <summary>
  /// The three Next events work only in the editor and only on non-imported cars, and each ends
  /// with Configure so the cores pick up the change at once.
  /// </summary>
  [KSPEvent(guiActiveEditor = true, guiName = "Next gearbox type", active = true)]
  public void NextTransmission() {
    if (importedVehicle || !HighLogic.LoadedSceneIsEditor) return;
    // Cycles 0 -> 1 -> 2 -> 0.
    transmissionSetup = (transmissionSetup + 1) % 3;
    Configure();
  }
  [KSPEvent(guiActiveEditor = true, guiName = "Next engine internals", active = true)]
  public void NextInternals() {
    if (importedVehicle || !HighLogic.LoadedSceneIsEditor) return;
    // Cycles 0 -> 1 -> 2 -> 0.
    engineInternals = (engineInternals + 1) % 3;
    // The explicit meaning of choosing better block/head components is higher
    // allowable RPM. Keep the selected starting point inside the new band.
    revLimitRpm = Mathf.Min(maximumSupportedRpm, referenceRpm + 1000 * engineInternals);
    // Example: referenceRpm 6500 with Race internals gives 8500, and any result above
    // maximumSupportedRpm is capped there.
    Configure();
  }
  [KSPEvent(guiActiveEditor = true, guiName = "Next induction setup", active = true)]
  public void NextInduction() {
    if (importedVehicle || !HighLogic.LoadedSceneIsEditor) return;
    // Cycles 0 to 5 only, so the twincharged setup 6 can only come from an imported car's prefab.
    inductionSetup = (inductionSetup + 1) % 6; ApplyInduction(); Configure();
  }
  /// <summary>
  /// Writes the induction name and, for normal cars, the four boost fields. Configure has to run
  /// afterwards for them to reach the core.
  /// </summary>
  private void ApplyInduction() {
    inductionSetup = Math.Max(0, Math.Min(importedVehicle ? 6 : 5, inductionSetup));
    if (importedVehicle) {
      // Imported cars only get a name. Their boost fields stay as the prefab copy left them.
      // Setups 1 to 3 also show as "Stock turbo".
      inductionName = inductionSetup == 6 ? "Stock twincharged" : inductionSetup == 4 ? "Stock supercharger" : inductionSetup == 5 ? "Naturally aspirated" : "Stock turbo";
      return;
    }
    inductionName = new string[] { "Stock turbo", "Small single turbo",
      "Twin turbo", "Big single turbo", "Supercharger", "Naturally aspirated" }[inductionSetup];
    // Setup 0 goes back to the prefab's values, or to the defaults when the prefab lacks them, so
    // switching back after a tuned setup undoes the tuning.
    if (inductionSetup == 0) {
      maxBoostBar = PrefabValue("maxBoostBar", 0.8f);
      boostStartRpm = PrefabValue("boostStartRpm", 1800f);
      boostFullRpm = PrefabValue("boostFullRpm", 3600f);
      spoolSeconds = PrefabValue("spoolSeconds", 1.1f);
      return;
    }
    // Max boost, start RPM, full boost RPM, spool seconds.
    float[][] values = new float[][] {
      new float[] { 0.55f, 1300f, 2600f, 0.5f },
      new float[] { 1.02f, 1800f, 3400f, 0.65f },
      new float[] { 1.56f, 3200f, 3550f, 0.75f },
      new float[] { 0.55f, 900f, 1200f, 0.1f },
      new float[] { 0f, 1800f, 3600f, 1.1f }
    };
    // Row index is the setup minus 1, so setup 5 (Naturally aspirated) uses the last row with 0
    // bar maximum boost.
    float[] item = values[inductionSetup - 1];
    maxBoostBar = item[0]; boostStartRpm = item[1];
    boostFullRpm = item[2]; spoolSeconds = item[3];
  }
  /// <summary>
  /// Returns the first parseable value for key from any KDAEngine MODULE node in the part's prefab
  /// config, or fallback when there is no prefab or no such value.
  /// </summary>
  private float PrefabValue(string key, float fallback) {
    if (part.partInfo != null && part.partInfo.partConfig != null)
      foreach (ConfigNode module in part.partInfo.partConfig.GetNodes("MODULE")) {
        float value;
        if (module.GetValue("name") == "KDAEngine" && float.TryParse(module.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
          return value;
      }
    return fallback;
  }
  /// <summary>
  /// Absolute effective throttle from the last step, so reverse throttle reads as a positive value.
  /// </summary>
  public float RequestedThrottle { get; private set; }
  /// <summary>
  /// Setups 0 to 3 and 6 have a turbo. Supercharger (4) and naturally aspirated (5) do not.
  /// </summary>
  public bool HasTurbo { get { return inductionSetup < 4 || inductionSetup == 6; } }

  [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Engine ON", active = true)]
  public void StartEngine() { engineRunning = true; RefreshEvents(); }
  [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Engine OFF", active = true)]
  public void StopEngine() { engineRunning = false; RefreshEvents(); }
  [KSPAction("Toggle engine")]
  public void ToggleEngine(KSPActionParam p) { engineRunning = !engineRunning; RefreshEvents(); }
  /// <summary>
  /// Hidden in both scenes by its attribute. When invoked it flips Automatic and Manual, and turns
  /// Sequential into Automatic.
  /// </summary>
  [KSPEvent(guiActive = false, guiActiveEditor = false, guiName = "Toggle automatic/manual", active = false)]
  public void ToggleAutomatic() {
    if (importedVehicle || !HighLogic.LoadedSceneIsEditor) return;
    transmissionSetup = transmissionSetup == 0 ? 1 : 0;
    Configure();
  }
  [KSPEvent(guiActive = true, guiName = "Shift UP (manual)", active = true)]
  public void ShiftUp() { ManualShift(1); }
  [KSPEvent(guiActive = true, guiName = "Shift DOWN (manual)", active = true)]
  public void ShiftDown() { ManualShift(-1); }
  /// <summary>
  /// The gear is copied back whether or not the gearbox accepted the shift, so selectedGear always
  /// mirrors the gearbox.
  /// </summary>
  private void ManualShift(int direction) {
    // Shifting is ignored during a burnout, because the burnout holds first gear itself.
    if (BurnoutActive) return;
    // The gearbox rejects the shift at its gear bounds, inside the shift
    // cooldown, or when a downshift would pass the rev limit.
    if (!gearbox.RequestManualShift(direction, currentWheelRpm, core.LimitRpm))
      ScreenMessages.PostScreenMessage("Shift unavailable: gear limit, shift delay or RPM protection",
        2f, ScreenMessageStyle.UPPER_CENTER);
    selectedGear = gearbox.Gear;
  }
  [KSPEvent(guiActive = true, guiName = "Resume automatic shifting", active = true)]
  public void ResumeAutomatic() { gearbox.ResumeAutomatic(); }
  [KSPAction("Resume automatic shifting")]
  public void ResumeAutomaticAction(KSPActionParam p) { ResumeAutomatic(); }
  [KSPEvent(guiActive = true, guiName = "Select DRIVE", active = true)] public void SelectDrive() { SelectRange(1); }
  [KSPEvent(guiActive = true, guiName = "Select NEUTRAL", active = true)] public void SelectNeutral() { SelectRange(0); }
  [KSPEvent(guiActive = true, guiName = "Select REVERSE", active = true)] public void SelectReverse() { SelectRange(-1); }
  /// <summary>
  /// Without a vessel the speed passed is 0, so the gearbox sees the car as stationary. Selector
  /// and gear are copied back on success and on refusal alike.
  /// </summary>
  private void SelectRange(int value) {
    if (!gearbox.Select(value, vessel == null ? 0.0 : vessel.srfSpeed))
      ScreenMessages.PostScreenMessage("Slow below 3.6 km/h before selecting Drive or Reverse", 3f, ScreenMessageStyle.UPPER_CENTER);
    driveSelector = gearbox.Selector;
    selectedGear = gearbox.Gear;
  }
  [KSPAction("Shift up")] public void ShiftUpAction(KSPActionParam p) { ShiftUp(); }
  [KSPAction("Shift down")] public void ShiftDownAction(KSPActionParam p) { ShiftDown(); }
  [KSPAction("Toggle automatic/manual")] public void ToggleAutoAction(KSPActionParam p) { ToggleAutomatic(); }
  [KSPAction("Select Drive")] public void DriveAction(KSPActionParam p) { SelectDrive(); }
  [KSPAction("Select Neutral")] public void NeutralAction(KSPActionParam p) { SelectNeutral(); }
  [KSPAction("Select Reverse")] public void ReverseAction(KSPActionParam p) { SelectReverse(); }
  /// <summary>
  /// Re-enables all flight buttons, limits the editor to the engine buttons, then shows only
  /// whichever of ON or OFF matches engineRunning.
  /// </summary>
  private void RefreshEvents() {
    foreach (string name in new string[] { "StartEngine", "StopEngine", "ShiftUp", "ShiftDown", "ResumeAutomatic", "SelectDrive", "SelectNeutral", "SelectReverse" }) {
      BaseEvent ev = Events[name];
      ev.guiActive = true;
      // In the editor only Engine ON/Engine OFF are shown; the shift and
      // selector buttons need a running engine core and would do nothing.
      ev.guiActiveEditor = name == "StartEngine" || name == "StopEngine";
      ev.active = true;
    }
    Events["StartEngine"].active = !engineRunning;
    Events["StopEngine"].active = engineRunning;
  }

  /// <summary>
  /// OnFixedUpdate is only one of the callers. TorquePerWheel, TorqueForWheel and DragPerWheel call
  /// EnsureStep too, so the step happens whenever the first of them runs in a physics frame.
  /// </summary>
  public override void OnFixedUpdate() {
    // One engine step per physics step; a step already run this physics
    // step by another caller is not repeated.
    EnsureStep();
  }

  /// <summary>
  /// Order matters in this method. Wheel data feeds the clutch and differential, the pedal feeds
  /// the gearbox, the gearbox ratio feeds the core, and fuel, nitrous and readouts use the core's
  /// result.
  /// </summary>
  public void EnsureStep() {
    // Runs once per physics step: burnout and car controls first, then the
    // driveline, gearbox and engine core.
    if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed ||
        lastStep == Time.fixedTime) return;
    // The stamp is set before any work, so a nested call from a controls or burnout module during
    // this step returns at once.
    lastStep = Time.fixedTime;
    // Burnout and controls run first, so their flags and inputs apply to this same step.
    if (burnout != null) burnout.Evaluate();
    var controls = part.FindModuleImplementing<KDACarControls>();
    if (controls != null) controls.Apply();
    motors.Clear();
    drivenCount = 0; driveWeights = 0;
    // wheels builds a weight-sum of DriveRatio-scaled wheel rpm, and awdLoad builds a sum of
    // estimated loads.
    double wheels = 0, awdLoad = 0;
    foreach (Part p in vessel.parts)
      foreach (var m in p.FindModulesImplementing<KDAWheelMotor>()) {
        motors.Add(m);
        if (m.motorEnabled && m.CanDrive) {
          // Only enabled, drive-capable motors count toward drivenCount and driveWeights.
          drivenCount++; driveWeights += m.DriveWeight;
          wheels += m.WheelRpm * m.DriveRatio * m.DriveWeight;
          awdLoad += m.EstimatedLoad;
        }
      }
    // Every step uses dt capped at 0.1 s, so a long frame cannot move the slews and cores too far
    // at once.
    UpdateAwdClutch(Math.Min(0.1, TimeWarp.fixedDeltaTime), controls,
      ref wheels, ref awdLoad);
    // Turns the sum into a weighted mean. Example: four weight-1 wheels at 1000, 1000, 1200 and
    // 1200 rpm with ratio 1 give 4400 / 4 = 1100.
    if (driveWeights > 0) wheels /= driveWeights;
    // Runs before ApplyAwdClutchAllocation, which scales the weights the differential has just
    // written.
    UpdateDifferential(Math.Min(0.1, TimeWarp.fixedDeltaTime));
    // Publish the AWD coupling's attenuation into the effective per-wheel
    // weights so TorquePerWheel/TorqueForWheel and the UI match.
    ApplyAwdClutchAllocation();
    // Stored for ManualShift's over-rev check until the next step.
    currentWheelRpm = wheels;
    // Wheel throttle plus trim, clamped to -1..1.
    double keyboard = Mathf.Clamp(vessel.ctrlState.wheelThrottle + vessel.ctrlState.wheelThrottleTrim, -1f, 1f);
    // With no driven wheel the input is ignored, so the pedal slews toward zero.
    if (drivenCount == 0) keyboard = 0;
    double dt = Math.Min(0.1, TimeWarp.fixedDeltaTime);
    // The selected gear/direction decides whether the pedal is throttle or
    // brake. Preserve the sign on reverse, while neutral coasts (no drag yet).
    double requested = gearbox.Selector == 0 ? keyboard : gearbox.Selector > 0 ?
      Math.Max(0.0, keyboard) : Math.Min(0.0, keyboard);
    // A burnout requests full throttle whatever the keys say.
    if (BurnoutActive) requested = 1.0;
    // Slew-limited pedal; road/sport stability assistance may shape the rise.
    var roadSportController = part.FindModuleImplementing<KDAController>();
    // Road and sport shaping applies only with stability on, assistance above zero and no burnout.
    bool roadSportActive = roadSportController != null &&
      RoadSportCore.Applies(roadSportController.driveMode) &&
      roadSportController.stabilityEnabled &&
      roadSportController.assistance > 0f && !BurnoutActive && !BurnoutLaunching;
    double riseSec = Mathf.Clamp(throttleRiseSeconds, 0f, 0.8f);
    if (roadSportActive) riseSec = RoadSportCore.ThrottleRise(
      roadSportController.driveMode, true, riseSec);
    // The pedal keeps its value between steps and slews toward the request. With the engine off
    // the target is 0, so it releases at the release rate.
    pedal = ZalroNo.DrivelineCore.Pedal(pedal,
      engineRunning ? requested : 0.0, dt, riseSec,
      Mathf.Clamp(throttleReleaseSeconds, 0f, 0.2f));
    // During a burnout full throttle bypasses the slew, while the slewed pedal still runs
    // underneath.
    double effective = BurnoutActive ? 1.0 : pedal;
    // Traction control scales the throttle only while stability is enabled, the controls report
    // TCS active and no burnout is running.
    KDAController driveController = part.FindModuleImplementing<KDAController>();
    if (driveController != null && driveController.stabilityEnabled && controls != null &&
        controls.TcsActive && !BurnoutActive && !BurnoutLaunching) effective *= driveController.ThrottleScale;
    // Automatic shifting pauses for a burnout or launch and resumes on its own once both end,
    // because this line re-evaluates every step.
    gearbox.Automatic = automaticShifting && !BurnoutActive && !BurnoutLaunching;
    if (BurnoutActive) gearbox.Gear = 1;
    // The gearbox gets the engine's rpm from the previous core step, and the core then gets this
    // step's ratio, torque factor and shifting flag.
    gearbox.Step(dt, engineRunning, effective, wheels, core.Rpm, core.LimitRpm);
    core.GearRatio = gearbox.Ratio;
    core.TransmissionScale = gearbox.TorqueFactor;
    core.Shifting = gearbox.Shifting;
    RequestedThrottle = (float)Math.Abs(effective);
    core.SpoolExponent = HasTurbo ? 1f + 2f * Mathf.Clamp01(boostKick) : 1f;
    // Stock supercharger: driven off the crank, it takes a fixed share of
    // the mechanical output.
    core.ParasiticFactor = inductionSetup == 4 && !importedBoostCalibration ? 0.9 : 1.0;
    // Boost controller 0..100% scales the ceiling.
    core.MaxBoost = Mathf.Clamp(maxBoostBar, 0f,
      importedBoostCalibration ? 8f : 2f) *
      Mathf.Clamp01(boostController * 0.01f);
    // Mean load per driven wheel. Example: loads 2, 2, 3 and 3 over four wheels give 2.5.
    core.EngineLoad = drivenCount > 0 ? awdLoad / drivenCount : 0.0;
    // In a burnout, example: launch 2400 and full boost at 3600 rpm give max(2400, 3900) = 3900
    // rpm, capped at the limit minus 500. During a launch the burnout's floor is used, capped at
    // the limit.
    core.LaunchRpm = BurnoutActive ?
      Math.Min(core.LimitRpm - 500.0, Math.Max(launchRpm, boostFullRpm + 300f)) :
      BurnoutLaunching ?
        Math.Min(core.LimitRpm, burnout.LaunchFloor) :
        Mathf.Clamp(launchRpm, CoreIdle(), (float)core.LimitRpm - 500f);
    // Runs after the gearbox so the core uses this step's ratio, shift state and launch rpm.
    core.Step(dt, engineRunning, effective, wheels);
    selectedGear = gearbox.Gear;
    driveSelector = gearbox.Selector;
    gearDisplay = (gearbox.Selector > 0 ? "D" + gearbox.Display : gearbox.Display);
    transmissionDisplay = gearboxSetupName + (gearbox.ManualOverride ? " (manual override)" : "") +
      (gearbox.Shifting ? " (shifting)" : "");
    if (engineRunning) {
      // The fuel taken is the core's rate times the capped dt.
      double wants = core.FuelRate * dt;
      double got = wants > 0.0 ? part.RequestResource("LiquidFuel", wants) : wants;
      // A return under 99 percent of the request counts as empty. A zero request never stops the
      // engine, because got then equals wants.
      if (wants > 0.0 && got < wants * 0.99) {
        // Exhausted: stop for real.
        engineRunning = false;
        core.AvailableTorqueNm = 0.0; core.OutputTorqueNm = 0.0;
        status = "Out of fuel";
        RefreshEvents();
      } else {
        // A negative request puts electric charge into the part's resources.
        if (alternatorRate > 0f) part.RequestResource("ElectricCharge", -alternatorRate * dt);
        status = core.LimiterActive ? "Rev limiter" :
          (drivenCount == 0 ? "No driven wheels" : "Running");
      }
    } else if (status != "Out of fuel") status = "Off";
    // Nitrous runs after fuel, so fuel is computed before the shot's torque is added this step,
    // while the readouts below include it.
    StepNitrous(dt);
    engineRpm = (float)core.Rpm; boostBar = (float)core.Boost;
    torqueNm = (float)core.OutputTorqueNm; speedKmh = (float)(vessel.srfSpeed * 3.6);
  }

  /// <summary>
  /// Spreads the core's wheel torque over the current driven count, running the step first if it
  /// has not run yet.
  /// </summary>
  public float TorquePerWheel() { EnsureStep(); return (float)core.WheelTorqueKnM(drivenCount); }
  public float RoadSportPedal => (float)Math.Abs(pedal);
  /// <summary>
  /// Per-wheel torque from the core's single-wheel figure, the wheel's weight share and its ratio.
  /// Example: driveWeights 4 and share 1.2 give 30 percent of that figure times DriveRatio.
  /// </summary>
  public float TorqueForWheel(KDAWheelMotor m) {
    EnsureStep();
    double share;
    if (!differentialWeights.TryGetValue(m, out share)) share = m.DriveWeight;
    // Zero with no drive weight, which avoids dividing by zero.
    return driveWeights > 0 ?
      (float)(core.WheelTorqueKnM(1) * share * m.DriveRatio / driveWeights) : 0f;
  }
  /// <summary>
  /// Passive path: each ready wheel is paired with the closest ready wheel on the other side within
  /// 0.5 units of local y, and the pair's total weight is split by DrivelineCore.LeftShare, slewed
  /// over time.
  /// </summary>
  private void UpdateDifferential(double dt) {
    // Active hardware takes over when it can; otherwise each driven wheel is
    // paired with its opposite wheel on the same axle through the passive
    // differential.
    if (ActiveCenterHardware || FrontVectoringHardware || RearVectoringHardware) {
      // A false return (missing quadrant, extra wheel, burnout) falls through to the passive path
      // in the same step.
      if (TryActiveDifferential(dt)) return;
    }
    // Active state and yaw readouts are cleared so stale active values never show on the passive
    // path.
    activeDriveline.Reset();
    vectorYawError = ActiveYawTarget = DriftRearMinimum = PoweredRearMinimum = 0f;
    var ready = new HashSet<KDAWheelMotor>();
    var visited = new HashSet<KDAWheelMotor>();
    // A wheel seen for the first time gets its own DriveWeight as a starting weight.
    foreach (KDAWheelMotor m in motors)
      if (m.motorEnabled && m.CanDrive) {
        ready.Add(m);
        if (!differentialWeights.ContainsKey(m))
          differentialWeights[m] = m.DriveWeight;
      }
    // Wheels already visited as someone's partner are skipped, so each wheel joins at most one
    // pair.
    foreach (KDAWheelMotor m in motors) {
      if (!ready.Contains(m) || visited.Contains(m)) continue;
      Vector3 local = part.transform.InverseTransformPoint(m.part.transform.position);
      KDAWheelMotor partner = null; float best = 0.5f;  // axle match tolerance
      foreach (KDAWheelMotor other in motors) {
        if (other == m || !ready.Contains(other) || visited.Contains(other)) continue;
        Vector3 otherLocal = part.transform.InverseTransformPoint(
          other.part.transform.position);
        // The product of the x positions is negative only when the wheels are on opposite sides. A
        // wheel at exactly x = 0 never pairs.
        if (local.x * otherLocal.x >= 0f) continue;  // the same axle, the other side only
        // Example: left at y 1.3 and right at y 1.25 give a gap of 0.05 and pair up, while a rear
        // wheel at y -1.3 is 2.6 away and is skipped.
        float gap = Mathf.Abs(local.y - otherLocal.y);
        if (gap < best) { best = gap; partner = other; }
      }
      visited.Add(m);
      // A wheel with no partner takes its own DriveWeight and no passive state.
      if (partner == null) {
        differentialWeights[m] = m.DriveWeight;
        continue;
      }
      visited.Add(partner);
      double total = m.DriveWeight + partner.DriveWeight;
      // LeftShare returns a fraction of the pair total for wheel m. The partner always gets the
      // remainder, so the pair's sum is kept.
      double target = total * ZalroNo.DrivelineCore.LeftShare(
        m.DriveWeight, partner.DriveWeight, m.LongitudinalSlip,
        partner.LongitudinalSlip, differentialMode);
      // Slew toward the target, never snap; the drift diff moves faster.
      double current;
      if (!passiveDifferentialWeights.TryGetValue(m, out current))
        current = m.DriveWeight;
      current = ZalroNo.EngineCore.Clamp(current, 0.0, total);
      // Example: total 2 and dt 0.02 allow a change of 0.2 per step, or 0.5 with the Drift LSD.
      // From 1.0 toward a target of 1.6 the next value is 1.2, and the partner gets 0.8.
      double rate = total * dt / (differentialMode == 3 ? 0.08 : 0.2);
      double next = ZalroNo.EngineCore.Clamp(current +
        Math.Max(-rate, Math.Min(rate, target - current)), 0.0, total);
      passiveDifferentialWeights[m] = next;
      passiveDifferentialWeights[partner] = total - next;
      differentialWeights[m] = next;
      differentialWeights[partner] = total - next;
    }
    // Wheels that stopped being ready are removed from both maps, so their next entry starts from
    // DriveWeight again.
    var stale = new List<KDAWheelMotor>();
    foreach (KDAWheelMotor w in differentialWeights.Keys)
      if (!ready.Contains(w)) stale.Add(w);
    foreach (KDAWheelMotor w in stale) {
      differentialWeights.Remove(w);
      passiveDifferentialWeights.Remove(w);
    }
    // The readouts are refreshed here and again after the clutch scaling, so they always reflect
    // the final weights.
    UpdateAllocationReadouts();
  }

  /// <summary>
  /// Steps the handbrake clutch, and while it is not fully coupled replaces the wheel rpm and load
  /// sums with clutch-weighted ones. EnsureStep divides them by driveWeights and drivenCount as it
  /// would the normal sums.
  /// </summary>
  private void UpdateAwdClutch(double dt, KDACarControls controls,
      ref double wheelRpm, ref double axleLoad) {
    // The clutch only acts on imported AWD cars outside a burnout, driven by the handbrake state.
    awdHandbrakeClutch.Step(dt, ImportedAwdDriveline && !BurnoutActive && !BurnoutLaunching,
      controls != null && controls.HandbrakeActive);
    // At full coupling the normal sums from EnsureStep stand unchanged.
    if (awdHandbrakeClutch.Coupling >= 1.0) return;
    // Handbrake opening: weighted average over drive-capable legs only,
    // weight axle load by leg attenuation; a fully open leg is excluded.
    double rpmWeight = 0, weightedRpm = 0, load = 0, loadWeight = 0; drivenCount = 0;
    foreach (KDAWheelMotor m in motors) {
      if (!m.motorEnabled || !m.CanDrive) continue;
      double k = DriveClutchForWheel(m);
      // A fully open leg drops out of drivenCount, which changes the divisor for torque per wheel
      // and mean load.
      if (k <= 0.0) continue;
      drivenCount++;
      rpmWeight += m.DriveWeight * k;
      weightedRpm += m.WheelRpm * m.DriveRatio * m.DriveWeight * k;
      load += m.EstimatedLoad * k;
      loadWeight += k;
    }
    // Multiplying by driveWeights cancels EnsureStep's later division. Example: front pair at 1000
    // rpm with k 1 and rear pair at 1200 with k 0.5 give 3200 / 3 = 1066.7 as the final mean.
    wheelRpm = rpmWeight > 0 ? weightedRpm / rpmWeight * driveWeights : 0.0;
    // Scaled by drivenCount so that EnsureStep's division by drivenCount yields the k-weighted
    // mean load.
    axleLoad = loadWeight > 0 ? load / loadWeight * drivenCount : 0.0;
  }

  /// <summary>
  /// Gates the front and rear weight totals through AwdHandbrakeClutch.Gate and scales every wheel
  /// by its axle's gated-to-old ratio, which keeps the left and right split within each axle.
  /// </summary>
  private void ApplyAwdClutchAllocation() {
    if (awdHandbrakeClutch.Coupling >= 1.0) return;
    double front = 0, rear = 0;
    foreach (KDAWheelMotor m in motors) {
      if (!m.motorEnabled || !m.CanDrive) continue;
      double weight;
      if (!differentialWeights.TryGetValue(m, out weight)) weight = m.DriveWeight;
      if (part.transform.InverseTransformPoint(m.part.transform.position).y > 0f)
        front += weight;
      else rear += weight;
    }
    // Without drive weight on both axles there is nothing to split, and the weights are left as
    // they are.
    if (front <= 0 || rear <= 0) return;
    var gated = ZalroNo.AwdHandbrakeClutch.Gate(front, 0.0, rear, 0.0,
      awdHandbrakeClutch.Coupling);
    foreach (KDAWheelMotor m in motors) {
      if (!m.motorEnabled || !m.CanDrive) continue;
      double weight;
      if (!differentialWeights.TryGetValue(m, out weight)) weight = m.DriveWeight;
      // Front wheels scale by gated.FL / front and rear wheels by gated.RL / rear.
      double scale = part.transform.InverseTransformPoint(m.part.transform.position).y > 0f ? gated.FL / front : gated.RL / rear;
      differentialWeights[m] = weight * scale;
    }
    UpdateAllocationReadouts();
  }
  /// <summary>
  /// Reads the three hardware flags from a MODULE node, where a missing or unparseable value means
  /// false, and builds the readout text from the importedVehicle-gated properties.
  /// </summary>
  private void LoadActiveDriveline(ConfigNode node) {
    bool value;
    // importedVehicle is persisted, so it is already loaded when OnStart calls this and the
    // readout text sees it.
    importedActiveCenter = !bool.TryParse(node.GetValue("importedActiveCenter"), out value) ? false : value;
    importedFrontVectoring = !bool.TryParse(node.GetValue("importedFrontVectoring"), out value) ? false : value;
    importedRearVectoring = !bool.TryParse(node.GetValue("importedRearVectoring"), out value) ? false : value;
    drivelineHardware = ActiveCenterHardware ? "Active AWD center" : "Fixed axle split";
    if (FrontVectoringHardware) drivelineHardware += " / front vectoring";
    if (RearVectoringHardware) drivelineHardware += " / rear vectoring";
  }
  /// <summary>
  /// A disabled motor has weight 0, and both shaft speeds are scaled to the final drive and wheel
  /// ratio.
  /// </summary>
  private ZalroNo.DrivelineWheelState ActiveWheel(KDAWheelMotor m) {
    return new ZalroNo.DrivelineWheelState {
      Weight = m.motorEnabled ? m.DriveWeight : 0.0,
      Grounded = m.DriveGrounded,
      Slip = m.LongitudinalSlip,
      ShaftSpeed = m.DriveAngularSpeed * finalDrive * m.DriveRatio,
      ExpectedShaftSpeed = m.DriveRoadAngularSpeed * finalDrive * m.DriveRatio
    };
  }
  /// <summary>
  /// Runs the four-corner active allocation when exactly one drive-capable direct-child motor sits
  /// in each quadrant, and otherwise returns false for the passive path.
  /// </summary>
  private bool TryActiveDifferential(double dt) {
    if (BurnoutActive || BurnoutLaunching || part.rb == null) return false;
    KDAWheelMotor fl = null, fr = null, rl = null, rr = null;
    foreach (KDAWheelMotor m in motors) {
      // Any motor that is not a direct child, cannot drive, or is weighted but disabled rules out
      // the whole active path.
      if (m.part.parent != part || !m.CanDrive || (m.DriveWeight > 0.0 && !m.motorEnabled)) return false;
      Vector3 local = part.transform.InverseTransformPoint(m.part.transform.position);
      if (local.y > 0f) {
        // A second wheel in a quadrant also rules it out. Negative local x is left and zero or
        // positive is right.
        if (local.x < 0f && fl != null || local.x >= 0f && fr != null) return false;
        if (local.x < 0f) fl = m; else fr = m;
      } else {
        if (local.x < 0f && rl != null || local.x >= 0f && rr != null) return false;
        if (local.x < 0f) rl = m; else rr = m;
      }
    }
    if (fl == null || fr == null || rl == null || rr == null || driveWeights <= 0.0) return false;
    var controller = part.FindModuleImplementing<KDAController>();
    var controls = part.FindModuleImplementing<KDACarControls>();
    // Power is placed only with the engine running, a range selected, pedal above 1 percent and no
    // handbrake.
    bool placePower = engineRunning && gearbox.Selector != 0 &&
      Math.Abs(pedal) > 0.01 && (controls == null || !controls.HandbrakeActive);
    // Velocity along the part's up axis. Throughout this method it is used as forward speed in
    // m/s.
    double vertical = Vector3.Dot(vessel.srf_velocity, part.transform.up);
    double yawRate = Vector3.Dot(part.rb.angularVelocity, -part.transform.forward);
    // Wheelbase along local y, at least 1, so a very short or inverted wheelbase cannot blow up
    // the yaw target.
    double axle = Math.Max(1f, part.transform.InverseTransformPoint(fl.part.transform.position).y -
      part.transform.InverseTransformPoint(rl.part.transform.position).y);
    double steerInput = Mathf.Clamp(vessel.ctrlState.wheelSteer + vessel.ctrlState.wheelSteerTrim, -1f, 1f);
    // Without stability assistance the yaw target comes from the steering geometry. Example: steer
    // 0.5 with a 30 degree range gives tan 15° = 0.268, and at 20 m/s over a 2.5 wheelbase that is
    // about -2.14 rad/s.
    double yaw = controller != null && controller.stabilityEnabled && controller.assistance > 0f
      ? controller.DesiredYaw
      : -Math.Tan(steerInput * Math.Max(fl.DriveSteeringRange, fr.DriveSteeringRange) * Math.PI / 180.0) *
        Math.Max(0.0, vertical) / axle;
    // Example: 9.81 m/s² at 20 m/s gives 2.5 * 9.81 / 20 = 1.23, so the -2.14 above is held to
    // -1.23. Below 3 m/s the divisor stays at 3, and the limit never exceeds 1.5.
    double yawLimit = Math.Min(1.5, 2.5 * FlightGlobals.getGeeForceAtPosition(part.transform.position).magnitude / Math.Max(3.0, vertical));
    yaw = Math.Max(-yawLimit, Math.Min(yawLimit, yaw));
    // Every yaw-driven allocation needs all four wheels on the ground.
    bool allGrounded = fl.DriveGrounded && fr.DriveGrounded && rl.DriveGrounded && rr.DriveGrounded;
    // AWD drift demand needs drive mode 3 with stability and assistance, at least 4 m/s, all
    // wheels grounded and the clutch fully coupled.
    bool awdDriftDemand = ImportedAwdDriveline && controller != null &&
      controller.driveMode == 3 && controller.stabilityEnabled &&
      controller.assistance > 0f && vertical >= 4.0 && allGrounded &&
      awdHandbrakeClutch.Coupling >= 1.0;
    // Slip angle in degrees from lateral and forward speed, computed only for drift demand.
    double slip = awdDriftDemand ? Math.Atan2(Vector3.Dot(
      vessel.srf_velocity, part.transform.right), vertical) * 180.0 / Math.PI : 0.0;
    if (awdDriftDemand) yaw = ZalroNo.AwdDriftDemand.YawTarget(
      yawRate, controller.AwdRotationIntent, yawLimit);
    // In drive mode 3 active allocation is allowed only under drift demand. Other modes need only
    // placed power, speed and grounding.
    bool allow = placePower && vertical >= 4.0 && allGrounded &&
      (controller == null || controller.driveMode != 3 || awdDriftDemand);
    var config = new ZalroNo.ActiveDrivelineConfig {
      Center = ActiveCenterHardware, FrontVectoring = FrontVectoringHardware, RearVectoring = RearVectoringHardware,
      PassiveMode = differentialMode, CenterOffset = activeCenterOffset,
      CenterRate = activeCenterRate, SpeedThreshold = activeCenterSpeedThreshold,
      SpeedDifferenceThreshold = activeCenterDifferenceThreshold,
      FrontOffset = frontVectoringOffset, RearOffset = rearVectoringOffset,
      FrontRate = frontVectoringRate, RearRate = rearVectoringRate
    };
    if (controller != null && controller.stabilityEnabled) {
      // Extreme speed governor: damp the vectoring offsets and the yaw
      // demand with speed; fully governed means no active allocation.
      if (ExtremeSpeedGovernor.Applies(importedVehicle, controller.driveMode, BurnoutActive || BurnoutLaunching, controller.assistance)) {
        // The yaw target is blended toward the measured yaw rate by the governor weight. Example:
        // weight 0.25 keeps 75 percent of the gap between target and measured rate.
        double esWeight = ExtremeSpeedGovernor.Weight(vertical);
        config.FrontOffset = ExtremeSpeedGovernor.VectorOffset(config.FrontOffset, vertical);
        config.RearOffset = ExtremeSpeedGovernor.VectorOffset(config.RearOffset, vertical);
        yaw = yawRate + (yaw - yawRate) * (1.0 - esWeight);
        // At full weight the target equals the measured rate and allocation is switched off.
        if (esWeight >= 1.0) allow = false;
      }
      if (awdDriftDemand) {
        // AWD drift: raise the powered rear floor with slip angle and
        // rotation intent.
        if (placePower && ActiveCenterHardware) {
          // Base rear share from static weights. Example: rear weights 1 + 1 out of 4 give 0.5,
          // and RearFloor raises it from there.
          double baseRear = (rl.DriveWeight + rr.DriveWeight) / driveWeights;
          config.DriftRearMinimum = ZalroNo.AwdDriftDemand.RearFloor(
            baseRear, slip, controller.AwdRotationIntent);
        }
      }
      // Road modes: powered cornering rear assist through the active centre.
      if (!awdDriftDemand && controller.driveMode >= 0 && controller.driveMode <= 2 &&
          controller.stabilityEnabled &&
          controller.assistance > 0f && ImportedAwdDriveline) {
        // Cornering rear assist needs at least 12 m/s, a coupled clutch, no brakes and throttle
        // above 5 percent.
        if (placePower && allGrounded && vertical >= 12.0 &&
            awdHandbrakeClutch.Coupling >= 1.0 && ActiveCenterHardware &&
            !vessel.ActionGroups[KSPActionGroup.Brakes] &&
            vessel.ctrlState.wheelThrottle + vessel.ctrlState.wheelThrottleTrim > 0.05 &&
            controller.AwdCorneringRearAssist > 0.0) {
          double baseRear = (rl.DriveWeight + rr.DriveWeight) / driveWeights;
          config.PoweredRearMinimum = baseRear +
            controller.AwdCorneringRearAssist;
        }
      }
    }
    // The targets are published before stepping, so other modules can read what was requested this
    // step.
    ActiveYawTarget = (float)yaw; DriftRearMinimum = (float)config.DriftRearMinimum;
    PoweredRearMinimum = (float)config.PoweredRearMinimum;
    ZalroNo.ActiveDriveAllocation alloc = activeDriveline.Step(dt, config,
      ActiveWheel(fl), ActiveWheel(fr), ActiveWheel(rl), ActiveWheel(rr), yaw, yawRate, placePower, allow);
    // The map is cleared and refilled with the four quadrant wheels only, so entries for any other
    // motors are dropped.
    differentialWeights.Clear();
    differentialWeights[fl] = alloc.FL * driveWeights; differentialWeights[fr] = alloc.FR * driveWeights;
    differentialWeights[rl] = alloc.RL * driveWeights; differentialWeights[rr] = alloc.RR * driveWeights;
    // Readouts come straight from the allocation's shares. The AWD clutch allocation is skipped
    // whenever the clutch is coupled, which is the only state in which drift and cornering assist
    // act.
    rearDriveFraction = (float)alloc.RearShare;
    frontLeftDriveFraction = (float)alloc.FrontLeftShare;
    rearLeftDriveFraction = (float)alloc.RearLeftShare;
    vectorYawError = (float)alloc.YawError;
    return true;
  }
  /// <summary>
  /// Fraction of the total drive weight for one wheel, and 0 for a null, disabled or non-driving
  /// motor or when there is no drive weight.
  /// </summary>
  public double DriveFractionForWheel(KDAWheelMotor m) {
    if (m == null || !m.motorEnabled || !m.CanDrive || driveWeights <= 0.0) return 0.0;
    double w; return (differentialWeights.TryGetValue(m, out w) ? w : m.DriveWeight) / driveWeights;
  }
  /// <summary>
  /// Sums the wheel fractions by quadrant, using the same signs as TryActiveDifferential, to
  /// produce the rear share and the left share of each axle.
  /// </summary>
  private void UpdateAllocationReadouts() {
    double fl = 0, fr = 0, rl = 0, rr = 0;
    foreach (KDAWheelMotor m in motors) {
      double share = DriveFractionForWheel(m);
      Vector3 local = part.transform.InverseTransformPoint(m.part.transform.position);
      if (local.y > 0f) { if (local.x < 0f) fl += share; else fr += share; }
      else { if (local.x < 0f) rl += share; else rr += share; }
    }
    // An axle with no drive shows a 0.5 left share instead of dividing by zero.
    rearDriveFraction = (float)(rl + rr); frontLeftDriveFraction = (float)((fl + fr) > 0.0 ? fl / (fl + fr) : 0.5);
    rearLeftDriveFraction = (float)((rl + rr) > 0.0 ? rl / (rl + rr) : 0.5);
  }

  public int ShiftSerial { get { return gearbox.ShiftSerial; } }
  /// <summary>
  /// Both burnout flags are false without a burnout module, so cars without one never take the
  /// burnout paths.
  /// </summary>
  public bool BurnoutActive {
    get { return burnout != null && burnout.Active; }
  }
  public bool BurnoutLaunching {
    get { return burnout != null && burnout.Launching; }
  }
  public KDABurnout DrivingEffects { get { return burnout; } }
  /// <summary>
  /// Clamps the gear to the current ratio count and gives control back to the configured automatic
  /// setting after a burnout.
  /// </summary>
  public void RestoreBurnoutGear(int gear) {
    gearbox.Gear = Math.Max(1, Math.Min(gearbox.Ratios.Length, gear));
    selectedGear = gearbox.Gear;
    gearbox.Automatic = automaticShifting;
  }

  /// <summary>
  /// Engine-braking drag for a wheel. It runs the step first, then takes the drag from
  /// TuningCore.Drag, scaled by the strength of the torque curve.
  /// </summary>
  public float DragPerWheel(double rpm, bool enabled) {
    // Engine braking scales with the torque curve's peak; neutral or a
    // shift in progress gives no drag.
    EnsureStep();
    // 190 Nm is both the floor and the reference, so weaker curves never drag less than the
    // reference.
    double peakTorque = 190.0;
    foreach (double torque in core.CurveTorque) { peakTorque = Math.Max(peakTorque, torque); }
    // Example: a 380 Nm peak gives sqrt(2) = 1.41 times the braking scale. A 760 Nm peak at
    // braking scale 2 gives 4, which the call below caps at 2.3.
    double torqueScale = Math.Sqrt(peakTorque / 190.0) *
      Mathf.Clamp(engineBrakingScale, 0f, 2f);
    // The pedal counts only while the engine runs, and drag is enabled only in a range and outside
    // a shift.
    return (float)ZalroNo.TuningCore.Drag(rpm, gearbox.Ratio,
      core.FinalDrive, core.LimitRpm, core.IdleRpm, engineRunning ? Math.Abs(pedal) : 0.0,
      enabled && gearbox.Selector != 0 && !gearbox.Shifting,
      drivenCount, Math.Min(2.3, torqueScale));
  }

  public float AudioThrottle { get { return (float)core.Throttle; } }
  public bool IsShifting { get { return gearbox.Shifting; } }
  public bool AtRevLimiter { get { return core.Limiter; } }
  public bool LimiterEngaged { get { return core.LimiterActive; } }
  public float TurboRotor { get { return (float)core.Rotor; } }
  public float EstimatedEngineLoad { get { return (float)core.EngineLoad; } }
  /// <summary>
  /// Requires a running engine, a selected range, and no cut from the core's Limiter flag.
  /// </summary>
  public bool ProducingPower { get { return engineRunning && !core.Limiter && gearbox.Selector != 0; } }
  /// <summary>
  /// True in a burnout, or when the key direction matches the selected range. Neutral always gives
  /// false outside a burnout.
  /// </summary>
  public bool AllowsDriveInput {
    get {
      float keyboard = vessel.ctrlState.wheelThrottle + vessel.ctrlState.wheelThrottleTrim;
      return BurnoutActive || (gearbox.Selector > 0 ? keyboard > 0f : gearbox.Selector < 0 && keyboard < 0f);
    }
  }
  /// <summary>
  /// The unscaled ceiling, without the boost controller percentage that the step applies.
  /// </summary>
  public float HudMaximumBoost { get { return maxBoostBar; } }
  /// <summary>
  /// Editor info text shown for the part.
  /// </summary>
  public override string GetInfo() {
    return "Editor tuning: 4-6 gears, spacing/top speed, Automatic/Manual/Sequential, engine internals, RPM limit and induction.\nEngine ON, Drive + W; Reverse + S. Gear/RPM/boost in the body menu.";
  }
}
