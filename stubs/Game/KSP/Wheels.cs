// Stand-in for the game's wheels: ModuleWheelBase with its KSPWheelController, the ModuleWheels
// submodules (steering, motor, brakes, suspension) doing the stock plain work each fixed step,
// the VehiclePhysics wheel collider and tire friction, and Unity's WheelCollider.
// The controller integrates wheel spin from drive and brake torque over a fixed inertia; grounded
// wheels carry the vessel's surface speed. No tyre model, no suspension dynamics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using VehiclePhysics;
using ModuleWheels;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's WheelCollider, which runs its own suspension and tire contact, this one
    /// simulates nothing; it only adds a thin box as bounds and holds the values set on it.
    /// </summary>
    public class WheelCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, suspensionDistance = 0.3f, mass = 20f;
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(0.1f, radius * 2f, radius * 2f));
    }
}

namespace VehiclePhysics
{
    public class TireFriction
    {
        public enum Model { Linear, Parametric }
        public class Settings { public Vector2 adherent, peak, limit; }
        public Model model = Model.Linear;
        public Settings settings = new Settings();
        public int CurvesBuilt { get; private set; }
        /// <summary>
        /// Only the calls are counted and no friction curves are built from the settings, unlike
        /// the vehicle physics library, which builds them here.
        /// </summary>
        public void SetupFrictionCurves() { CurvesBuilt++; }
    }

    public struct WheelHit
    {
        public Vector3 point, normal;
        public Collider collider;
        public float forwardSlip, sidewaysSlip;
    }

    public class VehicleBase : MonoBehaviour
    {
        public class WheelState
        {
            public bool grounded;
            public float angularVelocity, steerAngle, driveTorque, brakeTorque, reactionTorque, downforce, contactDepth, contactSpeed, suspensionCompression, normalizedLoad, damperForce;
            public Vector2 localWheelVelocity, tireSlip, tireForce;
            public float combinedTireSlip;
            public Vector3 localSurfaceForce;
            public WheelHit hit;
        }
    }

    // The physical wheel: suspension values that the mod rewrites each step, and its transforms.
    public class VPWheelCollider : MonoBehaviour
    {
        public Vector3 center;
        public float radius = 0.5f, springRate = 35000f, damperRate = 2500f, suspensionAnchor = 0.5f;
        float travel = 0.3f;
        // The travel passes through to the Unity collider, as radius and center do.
        public float suspensionDistance { get => travel; set { travel = value; if (unityCollider != null) unityCollider.suspensionDistance = value; } }
        public float runtimeSpringRate, runtimeDamperRate, runtimeSuspensionTravel;
        public float suspensionOffset;
        public bool updateSuspension = true;
        public Transform suspensionTransform;
        public Transform cachedTransform => transform;
        public WheelCollider unityCollider;
    }
}

public class KSPWheelController
{
    public readonly ModuleWheelBase owner;
    public VPWheelCollider wheelCollider;
    public VehicleBase.WheelState currentState = new VehicleBase.WheelState();
    public TireFriction tireFriction = new TireFriction();
    public float maxSteerAngle = 30f, steerInput, steerState, steeringResponse = 10f;
    // A stock wheel brakes on the brakeInput its brakes module sets, not on the keyboard.
    public bool keyboardSteering = true, keyboardBrakes;
    public float brakeInput, brakeResponse = 10f, brakeState, maxBrakeTorque = 2f;
    public float driveInput, maxDriveTorque = 1f;
    bool slipping;
    public KSPWheelController(ModuleWheelBase owner, VPWheelCollider collider) { this.owner = owner; wheelCollider = collider; }
    public float WheelRadius => wheelCollider != null ? wheelCollider.radius : 0.5f;
    public bool IsGrounded => currentState.grounded;
    public Vector3 WheelCenter => wheelCollider != null ? wheelCollider.transform.TransformPoint(wheelCollider.center) : owner.transform.position;
    // The wheel's rotational inertia, t·m², from its mass and radius.
    float Inertia => Math.Max(1e-4f, 0.5f * owner.mass * WheelRadius * WheelRadius);
    Vector3 Forward => owner.vessel != null && owner.vessel.rootPart != null ? owner.vessel.rootPart.transform.up : owner.transform.forward;

    // Steering eases toward its input, then the wheel's physics block runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpdate()
    {
        float dt = Time.fixedDeltaTime;
        steerState = Mathf.MoveTowards(steerState, Mathf.Clamp(steerInput, -1f, 1f), steeringResponse * dt);
        currentState.steerAngle = steerState * maxSteerAngle;
        DoUpdateBlocks();
    }

    // Ground contact below the wheel, then spin from drive and brake torque. A grounded wheel
    // rolls with the ground and passes its torque on as force, up to its grip (load × friction
    // peak); beyond that it slips and spins on its own inertia.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoUpdateBlocks()
    {
        float dt = Time.fixedDeltaTime, r = Math.Max(0.05f, WheelRadius);
        Vessel v = owner.vessel;
        brakeState = Mathf.MoveTowards(brakeState, Mathf.Clamp01(brakeInput), brakeResponse * dt);
        Vector3 up = v != null ? (Vector3)v.upAxis : owner.transform.up, forward = Forward;
        float reach = r + (wheelCollider != null ? wheelCollider.suspensionDistance : 0.3f);
        RaycastHit hit = Physics.RaycastAll(WheelCenter, -up, reach).FirstOrDefault(h => h.collider == null || h.collider.GetComponentInParent<Part>() == null || h.collider.GetComponentInParent<Part>().vessel != v);
        currentState.grounded = hit.collider != null;
        currentState.hit = new WheelHit { point = hit.point, normal = hit.normal, collider = hit.collider };
        currentState.contactDepth = currentState.suspensionCompression = currentState.grounded ? reach - hit.distance : 0f;
        Vector3 velocity = v != null ? (Vector3)v.srf_velocity : Vector3.zero;
        Vector3 wheelForward = Quaternion.AngleAxis(currentState.steerAngle, up) * forward, right = Vector3.Cross(up, wheelForward);
        float ground = Vector3.Dot(velocity, wheelForward);
        currentState.localWheelVelocity = new Vector2(Vector3.Dot(velocity, right), ground);
        float drive = Mathf.Clamp(driveInput, -1f, 1f) * maxDriveTorque, brake = brakeState * maxBrakeTorque;
        currentState.driveTorque = drive; currentState.brakeTorque = brake;
        float w = currentState.angularVelocity, force = 0f;
        currentState.downforce = currentState.grounded ? owner.Load : 0f;
        if (currentState.grounded)
        {
            float grip = currentState.downforce * owner.frictionPeak * owner.frictionMultiplier;
            float rolling = ground / r;
            float held = Math.Abs(rolling) > 0.05f ? -Math.Sign(rolling) * brake : -Math.Sign(drive) * Math.Min(brake, Math.Abs(drive));
            float needed = (drive + held) / r;
            if (!slipping && Math.Abs(needed) <= grip) { force = needed; w = rolling; }
            else
            {
                float dir = slipping ? Math.Sign(w * r - ground) : 0f; if (dir == 0f) dir = Math.Sign(needed);
                force = grip * dir;
                w = Spin(w, drive - force * r, brake, dt);
                slipping = Math.Sign(w * r - ground) == dir && Math.Abs(w * r - ground) > 0.05f;
            }
        }
        else { slipping = false; w = Spin(w, drive, brake, dt); }
        currentState.angularVelocity = w;
        currentState.tireForce = new Vector2(0f, force);
        currentState.tireSlip = new Vector2(currentState.localWheelVelocity.x, w * r - ground);
        currentState.combinedTireSlip = currentState.tireSlip.magnitude;
        currentState.hit.forwardSlip = currentState.tireSlip.y; currentState.hit.sidewaysSlip = currentState.tireSlip.x;
    }
    float Spin(float w, float torque, float brake, float dt)
    {
        w += torque / Inertia * dt;
        float stop = brake / Inertia * dt;
        return Math.Abs(w) <= stop ? 0f : w - Math.Sign(w) * stop;
    }
    // After the vessel moved: a wheel that grips turns with the ground along its heading.
    internal void Roll(float ground) { if (currentState.grounded && !slipping) currentState.angularVelocity = ground * Mathf.Cos(currentState.steerAngle * Mathf.Deg2Rad) / Math.Max(0.05f, WheelRadius); }
}

public class ModuleWheelBase : PartModule
{
    [KSPField] public string wheelColliderTransformName = "wheelCollider";
    [KSPField] public string wheelTransformName = "wheel";
    [KSPField] public float radius = 0.5f, mass = 0.04f, center = 0f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Friction Control")] public float frictionMultiplier = 1f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Auto friction")] public bool autoFriction = true;
    [KSPField] public float frictionAdherent = 0.25f, frictionPeak = 1f, frictionLimit = 0.7f;
    [KSPField] public float adherentStart = 0.1f, peakStart = 1.5f, limitStart = 3f;
    public KSPWheelController Wheel { get; private set; }
    public WheelSubsystems InopSystems = new WheelSubsystems();
    public int FrictionUpdates { get; private set; }
    // The wheel's share of the vessel's weight and downforce, kN.
    internal float Load;

    [KSPEvent(guiActiveEditor = true, guiName = "Toggle auto friction")]
    public void EvtAutoFrictionToggle() { autoFriction = !autoFriction; }

    public override void OnStart(StartState state)
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        Transform colliderTransform = part.FindModelTransform(wheelColliderTransformName) ?? transform;
        VPWheelCollider collider = colliderTransform.GetComponent<VPWheelCollider>() ?? colliderTransform.gameObject.AddComponent<VPWheelCollider>();
        collider.radius = radius; collider.center = new Vector3(0f, center, 0f);
        collider.suspensionTransform = part.FindModelTransform(wheelTransformName);
        collider.unityCollider = colliderTransform.GetComponent<WheelCollider>() ?? colliderTransform.gameObject.AddComponent<WheelCollider>();
        collider.unityCollider.radius = radius; collider.unityCollider.center = collider.center; collider.unityCollider.suspensionDistance = collider.suspensionDistance;
        Wheel = new KSPWheelController(this, collider);
        UpdateFriction();
    }
    /// <summary>
    /// Only the calls are counted and the controller's tireFriction stays unchanged, unlike the
    /// game, which applies these friction fields to the wheel.
    /// </summary>
    public void UpdateFriction() { FrictionUpdates++; }
}

namespace ModuleWheels
{
    public class WheelSubsystem
    {
        public enum SystemTypes { WheelRotation, BRAKES, WheelInoperableCanSteer, WheelNoBrakes, Suspension, Steering, Motor }
    }

    public class WheelSubsystems
    {
        readonly List<WheelSubsystem.SystemTypes> list = new List<WheelSubsystem.SystemTypes>();
        public bool HasType(WheelSubsystem.SystemTypes type) => list.Contains(type);
        public void Add(WheelSubsystem.SystemTypes type) => list.Add(type);
    }

    public class ModuleWheelSubmodule : PartModule
    {
        public ModuleWheelBase wheelBase;
        public bool baseSetup;
        public override void OnStart(StartState state)
        {
            wheelBase = part.FindModuleImplementing<ModuleWheelBase>();
            baseSetup = wheelBase != null && (!HighLogic.LoadedSceneIsFlight || wheelBase.Wheel != null);
        }
    }

    public class ModuleWheelSteering : ModuleWheelSubmodule
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Steering")] public bool steeringEnabled = true;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Invert steering")] public bool steeringInvert;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Steering angle")] public float angleTweakable = 30f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Steering response")] public float responseTweakable = 10f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Auto steering adjust")] public bool autoSteeringAdjust = true;
        [KSPField] public float steeringRange = 30f;
        public float steeringInput, steerAngle;
        // Turns the vessel's steering input into the wheel's steer input: a positive wheelSteer
        // steers left, counter-clockwise about the wheel's up axis (a negative steer angle).
        public override void OnFixedUpdate()
        {
            if (!baseSetup || wheelBase.Wheel == null) return;
            KSPWheelController w = wheelBase.Wheel;
            steeringInput = steeringEnabled ? Mathf.Clamp(vessel.ctrlState.wheelSteer + vessel.ctrlState.wheelSteerTrim, -1f, 1f) * (steeringInvert ? -1f : 1f) : 0f;
            w.maxSteerAngle = angleTweakable; w.steeringResponse = responseTweakable;
            if (w.keyboardSteering) w.steerInput = -steeringInput;
            steerAngle = w.currentState.steerAngle;
        }
    }

    public class ModuleWheelMotor : ModuleWheelSubmodule
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Motor")] public bool motorEnabled = true;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Invert motor")] public bool motorInverted;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Auto torque")] public bool autoTorque = true;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Traction control")] public float tractionControlScale = 1f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Motor limiter")] public float driveLimiter = 100f;
        [KSPField] public float maxTorque = 100f;
        [KSPField] public int orientationSign = 1;
        public float driveOutput;
        protected float GetMotorOrientationSign() => orientationSign >= 0 ? 1f : -1f;
        // The drive input the wheel receives: the vessel's throttle, as this motor shapes it.
        protected virtual float OnDriveUpdate(float input) => input;
        public override void OnFixedUpdate()
        {
            if (!baseSetup || wheelBase.Wheel == null) return;
            float throttle = Mathf.Clamp(vessel.ctrlState.wheelThrottle + vessel.ctrlState.wheelThrottleTrim, -1f, 1f) * GetMotorOrientationSign() * (motorInverted ? -1f : 1f);
            wheelBase.Wheel.maxDriveTorque = maxTorque * driveLimiter * 0.01f;
            driveOutput = motorEnabled ? OnDriveUpdate(throttle) : 0f;
            wheelBase.Wheel.driveInput = driveOutput;
        }
    }

    public class ModuleWheelBrakes : ModuleWheelSubmodule
    {
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Brakes")] public float brakeTweakable = 100f;
        [KSPField] public float maxBrakeTorque = 200f;
        [KSPField] public float brakeResponse = 10f;
        public float brakeInput;
        protected float ApplyTorqueAdjustments(float input) => input;
        // The brakes action group sets the brake input.
        public override void OnFixedUpdate()
        {
            if (!baseSetup || wheelBase.Wheel == null) return;
            brakeInput = vessel.ActionGroups[KSPActionGroup.Brakes] ? 1f : 0f;
            wheelBase.Wheel.maxBrakeTorque = maxBrakeTorque;
            wheelBase.Wheel.brakeInput = ApplyTorqueAdjustments(brakeInput) * brakeTweakable * 0.01f;
            wheelBase.Wheel.brakeResponse = brakeResponse;
        }
    }

    /// <summary>
    /// No fixed-step work is done here, so springTweakable and damperTweakable never reach the
    /// collider's spring and damper rates, unlike the game's suspension module, which sets them
    /// each step.
    /// </summary>
    public class ModuleWheelSuspension : ModuleWheelSubmodule
    {
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Spring strength")] public float springTweakable = 1f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Damper strength")] public float damperTweakable = 1f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Auto spring/damper")] public bool autoSpringDamper = true;
        [KSPField] public string suspensionTransformName = "suspensionTraverse";
        public float suspCompression, suspMass;
        public Vector3 suspensionPos;
        [KSPEvent(guiActiveEditor = true, guiName = "Toggle auto spring/damper")]
        public void EvtAutoSpringDamperToggle() { autoSpringDamper = !autoSpringDamper; }
    }
}
