/*
 * Wraps one wheel part while the ECU drives it: it records the native steering settings once,
 * overrides steering and brake inputs each physics step, and writes the native values back in
 * Restore. Activate captures and registers with EcuHooks, after which the hooks call ApplySteering
 * before OnUpdate and CaptureFrame, Before and After around DoUpdateBlocks. The brake command is
 * the larger of the player's request and the AidBrakeCore total of the traction and yaw terms,
 * scaled by the owner's allowance and then by AntiLockCore's factor. ApplySteering and
 * CaptureFrame do nothing unless the owner is active, enabled and unpacked, and is the active
 * vessel holding this part.
 */
using UnityEngine;
using ZalroNo.ECU;

internal sealed class EcuWheel
{
    internal readonly DRALANIA Owner;
    internal readonly ModuleWheelBase Base;
    internal readonly Part Part;
    internal readonly KSPWheelController Wheel;
    internal readonly PartModule[] NativeModules;
    internal readonly ModuleWheels.ModuleWheelSteering Steering;
    internal readonly ModuleWheels.ModuleWheelMotor Motor;
    internal bool FrontSteer;
    /// <summary>
    /// The native fields below hold pre-ECU values only while captured is true.
    /// </summary>
    bool captured, nativeSteering, nativeAutoSteering, nativeKeyboard;
    float nativeAngle, nativeRange, nativeResponse, nativeMaxAngle, nativeServo;
    ConfigNode savedSteering;
    readonly AntiLockCore abs = new AntiLockCore();
    readonly AidBrakeCore brakes = new AidBrakeCore();

    /// <summary>
    /// The brake fields as the player set them; Applied false means Before changed nothing and
    /// After must not restore.
    /// </summary>
    internal struct Frame
    {
        internal bool Applied;
        internal float Brake;
        internal float BrakeResponse;
        internal bool KeyboardBrake;
    }

    internal EcuWheel(DRALANIA owner, ModuleWheelBase b)
    {
        Owner = owner;
        Base = b;
        Part = b.part;
        Wheel = b.Wheel;
        Steering = Part.FindModuleImplementing<ModuleWheels.ModuleWheelSteering>();
        Motor = Part.FindModuleImplementing<ModuleWheels.ModuleWheelMotor>();
        // Only this module's Save output is rewritten, so it is the sole entry, possibly null.
        NativeModules = new PartModule[] { Steering };
    }

    internal void Activate(bool steer)
    {
        // Capture runs only on the first Activate after construction or Restore, so later calls
        // never record ECU-modified values as native.
        if (!captured)
        {
            nativeKeyboard = Wheel.keyboardSteering;
            nativeServo = Wheel.steeringResponse;
            if (Steering != null)
            {
                savedSteering = new ConfigNode();
                // A full save snapshot that SaveNative copies from when the game saves.
                Steering.Save(savedSteering);
                nativeSteering = Steering.steeringEnabled;
                nativeAutoSteering = Steering.autoSteeringAdjust;
                nativeAngle = Steering.angleTweakable;
                nativeRange = Steering.steeringRange;
                nativeMaxAngle = Wheel.maxSteerAngle;
                nativeResponse = Steering.responseTweakable;
            }
            captured = true;
            EcuHooks.Register(this);
        }
        FrontSteer = steer;
        if (!steer)
        {
            Wheel.steerInput = 0f;
            Wheel.steerState = 0f;
        }
        if (Steering != null)
        {
            Steering.steeringEnabled = steer;
            // Auto steering adjust stays on only if it was natively on and adaptive steering is
            // off.
            Steering.autoSteeringAdjust = steer && !Owner.adaptiveSteering && nativeAutoSteering;
            // Response 10 while steering under adaptive steering or yaw stability, otherwise the
            // native response.
            Steering.responseTweakable = steer && (Owner.adaptiveSteering || Owner.yawStability) ? 10f : nativeResponse;
        }
    }

    internal float OriginalAngle {
        // Floored at 1 degree; 0 when the part has no steering module.
        get { return Steering == null ? 0f : Mathf.Max(1f, nativeAngle); }
    }

    internal float ControlAngle { get { return OriginalAngle; } }

    internal void ApplySteering()
    {
        if (!captured || !Owner.Active || !Owner.ecuEnabled || Owner.vessel == null ||
            Part.vessel != Owner.vessel || Owner.vessel.packed ||
            Owner.vessel != FlightGlobals.ActiveVessel)
        {
            return;
        }
        Wheel.keyboardSteering = false;
        float orientation = Owner.SteeringOrientation(this);
        float angle = FrontSteer ? Owner.SteeringDegrees : 0f;
        bool inoperative = Base.InopSystems.HasType(
            ModuleWheels.WheelSubsystem.SystemTypes.WheelInoperableCanSteer);
        // Input is the ECU angle normalised by the wheel's max angle, sign set by orientation:
        // angle 15, orientation 1, maxSteerAngle 30 gives -0.5. An inoperable subsystem or
        // orientation magnitude below 0.5 gives 0.
        Wheel.steerInput = inoperative || Mathf.Abs(orientation) < 0.5f
            ? 0f : Mathf.Clamp(-angle * orientation / Mathf.Max(1f, Wheel.maxSteerAngle), -1f, 1f);
        // Replaces the native servo response, which Restore puts back from nativeServo.
        Wheel.steeringResponse = 40f;
        // Zeroing steerState as well centres the wheel at once instead of easing back.
        if (!FrontSteer || inoperative || Mathf.Abs(orientation) < 0.5f)
            Wheel.steerState = 0f;
    }

    internal Frame CaptureFrame()
    {
        if (!captured || !Owner.Active || !Owner.ecuEnabled || Owner.vessel == null ||
            Part.vessel != Owner.vessel || Owner.vessel.packed ||
            Owner.vessel != FlightGlobals.ActiveVessel)
        {
            return default(Frame);
        }
        return new Frame { Applied = true, Brake = Wheel.brakeInput,
                           BrakeResponse = Wheel.brakeResponse,
                           KeyboardBrake = Wheel.keyboardBrakes };
    }

    internal void Before(Frame frame)
    {
        if (!frame.Applied) return;
        Owner.PrepareAddonPhysics();
        var state = Wheel.currentState;
        if (state == null) return;

        bool grounded = Wheel.IsGrounded;
        float roadSpeed = state.localWheelVelocity.y;
        float treadSpeed = Mathf.Abs(state.angularVelocity * Wheel.WheelRadius);
        // With keyboard brakes the request is read from Space directly, 0 or 1, since
        // keyboardBrakes is cleared below.
        float requested = Wheel.keyboardBrakes
            ? (Input.GetKey(KeyCode.Space) ? 1 : 0) : Mathf.Clamp01(Wheel.brakeInput);
        bool brakeModule = Part.FindModuleImplementing<ModuleWheels.ModuleWheelBrakes>() != null &&
                           !Base.InopSystems.HasType(
                                ModuleWheels.WheelSubsystem.SystemTypes.WheelNoBrakes);
        // The traction term needs a working brake module, the option on and an enabled motor.
        float traction = brakeModule && Owner.brakeTraction && Motor != null && Motor.motorEnabled
            ? (float)AddonProfile.TractionBrake(
                Owner.addonProfile, roadSpeed, treadSpeed, grounded) : 0f;
        // The yaw term uses the part's sideways offset from the steering centre.
        float yaw = brakeModule && Owner.yawStability && grounded
            ? (float)AddonProfile.YawBrake(
                Owner.addonProfile, Owner.YawError, Owner.Local(Part).x - Owner.SteeringCentreX, FrontSteer) : 0f;
        float total = (float)brakes.Step(Time.fixedDeltaTime, Owner.brakeTraction, Owner.yawStability, traction, yaw);
        // Requested 0.2, aid total 0.5 and allowance 0.8 give a command of 0.4.
        float command = Mathf.Max(requested, total) * Owner.AddonBrakeAllowance(this);

        float factor = (float)abs.Step(Time.fixedDeltaTime, Owner.absEnabled, grounded, roadSpeed, treadSpeed, command);
        // Cleared so the native update uses brakeInput rather than the keyboard.
        Wheel.keyboardBrakes = false;
        Wheel.brakeInput = command * factor;
        if (Owner.absEnabled || total > 0f || Owner.AddonBrakeAllowance(this) < 0.999f)
        {
            Wheel.brakeResponse = 100f;
            // Capping brakeState at the new input lets a reduction take effect in this update
            // instead of ramping down.
            Wheel.brakeState = Mathf.Min(Wheel.brakeState, Wheel.brakeInput);
        }
    }

    internal void After(Frame frame)
    {
        if (!frame.Applied) return;
        Wheel.brakeInput = frame.Brake;
        Wheel.brakeResponse = frame.BrakeResponse;
        Wheel.keyboardBrakes = frame.KeyboardBrake;
    }

    internal void SaveNative(PartModule module, ConfigNode node)
    {
        if (!captured || module != Steering || savedSteering == null) return;
        string[] names = { "steeringEnabled", "autoSteeringAdjust", "responseTweakable",
                           "angleTweakable", "steeringRange" };
        // The true argument creates keys that the node lacks.
        foreach (string name in names)
            if (savedSteering.HasValue(name))
                node.SetValue(name, savedSteering.GetValue(name), true);
    }

    internal void Restore()
    {
        // Unregisters even if never captured, so the hooks stop reaching this wheel.
        EcuHooks.Unregister(this);
        if (!captured) return;
        captured = false;
        // If the part is gone, nothing is written back to it.
        if (Part == null) return;
        if (Wheel != null) { Wheel.keyboardSteering = nativeKeyboard; Wheel.steeringResponse = nativeServo; }
        if (Steering != null)
        {
            Steering.steeringEnabled = nativeSteering;
            Steering.autoSteeringAdjust = nativeAutoSteering;
            Steering.angleTweakable = nativeAngle;
            Steering.steeringRange = nativeRange;
            Steering.responseTweakable = nativeResponse;
            Steering.steeringInput = 0f;
            if (Wheel != null)
            {
                Wheel.steerInput = 0f;
                Wheel.steerState = 0f;
                Wheel.maxSteerAngle = nativeMaxAngle;
            }
        }
        // Syncs brake state to input so no ECU-lowered state lingers.
        if (Wheel != null) Wheel.brakeState = Wheel.brakeInput;
        // The anti-lock core is stepped once with ABS off and all inputs zero, and the aid brake
        // core is reset.
        abs.Step(0, false, false, 0, 0, 0);
        brakes.Reset();
    }
}
