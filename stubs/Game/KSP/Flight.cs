// Stand-in for the game's flight step: held keys give the FlightCtrlState (W/S throttle, A/D
// steer with A (left) positive, B brakes), vessel.OnFlyByWire runs on it each fixed step, then
// every wheel controller updates and grounded wheels give the vessel its surface speed along its
// forward axis. The vessel is landed while a wheel is grounded or a part's collider touches the
// ground. The focus key (]) switches the active vessel.
using System;
using System.Linq;
using UnityEngine;

public static class Flight
{
    internal static void BeforeFixedStep()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        // The focus key switches to the next vessel in the scene.
        if (GameSettings.FOCUS_NEXT_VESSEL.GetKeyDown() && FlightGlobals.Vessels.Count > 1)
            FlightGlobals.SetActiveVessel(FlightGlobals.Vessels[(FlightGlobals.Vessels.IndexOf(FlightGlobals.ActiveVessel) + 1) % FlightGlobals.Vessels.Count]);
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || v.packed) return;
        bool locked = InputLockManager.IsLocked(ControlTypes.WHEEL_THROTTLE);
        var st = new FlightCtrlState
        {
            wheelThrottle = locked ? 0f : (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f),
            wheelSteer = InputLockManager.IsLocked(ControlTypes.WHEEL_STEER) ? 0f : (Input.GetKey(KeyCode.A) ? 1f : 0f) - (Input.GetKey(KeyCode.D) ? 1f : 0f),
            wheelThrottleTrim = v.ctrlState.wheelThrottleTrim, wheelSteerTrim = v.ctrlState.wheelSteerTrim
        };
        bool brakes = GameSettings.BRAKES.GetKey();
        if (brakes != v.ActionGroups[KSPActionGroup.Brakes]) v.ActionGroups.SetGroup(KSPActionGroup.Brakes, brakes);
        v.OnFlyByWire(st);
        v.ctrlState.CopyFrom(st);
    }

    internal static void AfterFixedStep()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        foreach (Vessel v in FlightGlobals.Vessels.ToList())
        {
            if (v == null || v.packed || v.rootPart == null) continue;
            Step(v, Time.fixedDeltaTime);
        }
    }

    // The vessel moves along its root part's up axis: the grounded wheels' forces and the
    // rigidbodies' forces accelerate its mass; it turns with the steered wheels.
    static void Step(Vessel v, float dt)
    {
        Transform root = v.rootPart.transform;
        Vector3 up = Vector3.up, forward = Vector3.ProjectOnPlane(root.up, up).normalized;
        float mass = Math.Max(0.01f, (float)v.totalMass);
        Vector3 external = Vector3.zero;
        foreach (Part p in v.parts) if (p.rb != null) { external += p.rb.AccumulatedForce; p.rb.AccumulatedForce = Vector3.zero; }
        var bases = v.parts.Select(p => p.FindModuleImplementing<ModuleWheelBase>()).Where(w => w != null && w.Wheel != null).ToList();
        int contact = Math.Max(1, bases.Count(b => b.Wheel.IsGrounded));
        float load = Math.Max(0f, mass * 9.81f - Vector3.Dot(external, up)) / contact;
        foreach (ModuleWheelBase b in bases) { b.Load = load; b.Wheel.OnUpdate(); }
        var grounded = bases.Where(b => b.Wheel.IsGrounded).Select(b => b.Wheel).ToList();
        float speed = Vector3.Dot((Vector3)v.srf_velocity, forward);
        float force = grounded.Sum(w => w.currentState.tireForce.y) + Vector3.Dot(external, forward);
        speed += force / mass * dt;
        foreach (KSPWheelController w in grounded) w.Roll(speed);
        float yawRate = 0f;
        var steered = grounded.Where(w => Math.Abs(w.currentState.steerAngle) > 0.01f).ToList();
        if (steered.Count > 0 && grounded.Count > steered.Count)
        {
            float front = steered.Average(w => Vector3.Dot(w.WheelCenter - root.position, forward));
            float rear = grounded.Except(steered).Average(w => Vector3.Dot(w.WheelCenter - root.position, forward));
            float wheelbase = Math.Max(0.5f, Math.Abs(front - rear));
            yawRate = speed * (float)Math.Tan(steered.Average(w => w.currentState.steerAngle) * Mathf.Deg2Rad) / wheelbase;
        }
        if (grounded.Count > 0) root.rotation = Quaternion.AngleAxis(yawRate * dt * Mathf.Rad2Deg, up) * root.rotation;
        Vector3 velocity = forward * speed;
        root.position += velocity * dt;
        v.srf_velocity = velocity;
        v.srfSpeed = Math.Abs(speed);
        v.CoM = root.TransformPoint(v.rootPart.CoMOffset);
        v.altitude = root.position.y;
        v.terrainAltitude = Physics.GroundHeight ?? 0f;
        v.Landed = grounded.Count > 0 || v.parts.Any(p => p.GetComponentsInChildren<Collider>().Any(c => c.enabled && !c.isTrigger && c.bounds.min.y <= v.terrainAltitude + 0.01));
        foreach (Part p in v.parts) if (p.rb != null) { p.rb.velocity = velocity; p.rb.angularVelocity = up * yawRate; }
        v.CheckKill();
    }
}
