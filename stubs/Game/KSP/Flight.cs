// Stand-in for the game's flight step: held keys give the FlightCtrlState (W/S throttle, A/D
// steer, B brakes), vessel.OnFlyByWire runs on it each fixed step, then every wheel controller
// updates and grounded wheels give the vessel its surface speed along its forward axis.
using System;
using System.Linq;
using UnityEngine;

public static class Flight
{
    internal static void BeforeFixedStep()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || v.packed) return;
        bool locked = InputLockManager.IsLocked(ControlTypes.WHEEL_THROTTLE);
        var st = new FlightCtrlState
        {
            wheelThrottle = locked ? 0f : (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f),
            wheelSteer = InputLockManager.IsLocked(ControlTypes.WHEEL_STEER) ? 0f : (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f),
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

    static void Step(Vessel v, float dt)
    {
        Vector3 forward = v.rootPart.transform.up;
        float speed = Vector3.Dot((Vector3)v.srf_velocity, forward);
        var wheels = v.parts.Select(p => p.FindModuleImplementing<ModuleWheelBase>()).Where(w => w != null && w.Wheel != null).Select(w => w.Wheel).ToList();
        foreach (KSPWheelController w in wheels)
        {
            // A wheel without drive rolls with the ground before its brakes act.
            if (w.IsGrounded && Math.Abs(w.driveInput * w.maxDriveTorque) < 1e-4f) w.currentState.angularVelocity = speed / Math.Max(0.05f, w.WheelRadius);
            w.OnUpdate();
        }
        var grounded = wheels.Where(w => w.IsGrounded).ToList();
        if (grounded.Count > 0) speed = grounded.Average(w => w.currentState.angularVelocity * w.WheelRadius);
        Vector3 velocity = forward * speed;
        v.rootPart.transform.position += velocity * dt;
        v.srf_velocity = velocity;
        v.srfSpeed = Math.Abs(speed);
        v.CoM = v.rootPart.transform.position;
        v.altitude = v.rootPart.transform.position.y;
        v.terrainAltitude = Physics.GroundHeight ?? 0f;
        v.Landed = grounded.Count > 0 || wheels.Count == 0 && v.altitude - v.terrainAltitude < 2.0;
        foreach (Part p in v.parts) if (p.rb != null) { p.rb.velocity = velocity; p.rb.AccumulatedForce = Vector3.zero; }
        v.CheckKill();
    }
}
