/*
 * Makes a car's vessel resist destruction and lets the player right it after a rollover. Each
 * physics step, ApplyProtection records every part's stock limits once in originals, then either
 * overrides them with extreme values or restores them, depending on invincible.
 * UpdateFlipAvailability tracks how long the root part has stayed upside down and still, and shows
 * FlipUpright once CanFlip holds. KDATerrainKillPatch rewrites Vessel.CheckKill at load so that
 * its terrain-crash branch first calls PreventTerrainKill, which lifts a protected car out of the
 * ground and skips the kill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Flipping needs this module's part to be the vessel root with a KDAEngine, while ApplyProtection
/// covers every part of the vessel that hosts the module.
/// </summary>
public class KDAProtection : PartModule {
    /// <summary>
    /// Persisted with the part; when cleared, the next ApplyProtection writes each part's recorded
    /// stock values back instead of the overrides.
    /// </summary>
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
        guiName = "Invincible car")]
    public bool invincible = true;

    /// <summary>
    /// Stock values for one part, captured before this module overrides them, so that turning
    /// invincibility off can restore them; Enhancer and Detection belong to the specific
    /// EnhancerObject and Body they were read from.
    /// </summary>
    class Original {
        public float Crash, Force, Torque, G, Pressure;
        public double Temperature, SkinTemperature;
        public bool Enhancer;
        public CollisionEnhancer EnhancerObject;
        public Rigidbody Body;
        public CollisionDetectionMode Detection;
    }

    /// <summary>
    /// Keyed by part; an entry is created the first time ApplyProtection sees a part, and its
    /// numeric limits are never re-read after that.
    /// </summary>
    readonly Dictionary<Part, Original> originals = new Dictionary<Part, Original>();
    /// <summary>
    /// Fixed time at which the car became flip-eligible in its current unbroken stretch, or -1
    /// while it is not eligible.
    /// </summary>
    float flipSettledSince = -1f;
    /// <summary>
    /// Fixed time before which no further flip is allowed; set to 2 s after each successful flip.
    /// </summary>
    float nextFlipAllowed;
    /// <summary>
    /// Real time after which PreventTerrainKill may log again.
    /// </summary>
    float nextTerrainLog;
    /// <summary>
    /// Fixed time of the last step in which ApplyProtection ran; negative infinity lets the first
    /// step through.
    /// </summary>
    float protectionStep = float.NegativeInfinity;
    public int FlipCount { get; private set; }
    /// <summary>
    /// Needs at least 0.75 s of continuous eligibility and an expired cooldown; for example,
    /// eligible since 10.00 allows a flip only from 10.75.
    /// </summary>
    public bool CanFlip => FlipEligible() && flipSettledSince >= 0f &&
        Time.fixedTime - flipSettledSince >= 0.75f && Time.fixedTime >= nextFlipAllowed;

    public override void OnStart(StartState state) {
        base.OnStart(state);
        // The event starts hidden; UpdateFlipAvailability shows it each step only while CanFlip
        // holds.
        Events["FlipUpright"].active = false;
    }

    bool FlipEligible() {
        if (!HighLogic.LoadedSceneIsFlight || part == null || vessel == null || part.rb == null ||
            part != vessel.rootPart || part.FindModuleImplementing<KDAEngine>() == null) return false;
        // The part's -forward axis serves as its up direction, since the flip aligns it with the
        // ground normal; a dot of -1 means fully inverted, and Eligible wants at most -0.5, that
        // is, tilted at least 120 degrees from upright.
        double uprightness = Vector3.Dot(-part.transform.forward, vessel.upAxis);
        return FlipRecoveryCore.Eligible(vessel == FlightGlobals.ActiveVessel, vessel.Landed,
            vessel.packed, vessel.Splashed, uprightness, vessel.srfSpeed,
            part.rb.angularVelocity.magnitude);
    }

    public int TerrainRecoveries { get; private set; }
    public int TerrainKillsPrevented { get; private set; }

    /// <summary>
    /// Availability is refreshed before protection runs, so the event reflects this step's
    /// attitude.
    /// </summary>
    void FixedUpdate() {
        if (!HighLogic.LoadedSceneIsFlight || part == null || vessel == null) return;
        UpdateFlipAvailability();
        ApplyProtection();
    }

    void UpdateFlipAvailability() {
        if (FlipEligible()) {
            // Only the first eligible step sets the timestamp, and any ineligible step resets it,
            // which restarts the 0.75 s wait.
            if (flipSettledSince < 0f) flipSettledSince = Time.fixedTime;
        } else flipSettledSince = -1f;
        Events["FlipUpright"].active = CanFlip;
    }

    [KSPEvent(guiActive = true, guiActiveEditor = false, guiName = "Flip upright", active = false)]
    public void FlipUpright() => TryFlipUpright();

    /// <summary>
    /// Returns false without moving anything unless ground is found, the car fits upright with at
    /// most 3 m of lift, and the target volume is free of other colliders.
    /// </summary>
    public bool TryFlipUpright() {
        if (!CanFlip) return false;
        HashSet<Collider> ownColliders = new HashSet<Collider>();
        // Collects the colliders of every part, inactive ones included, so the ray and overlap
        // tests can ignore the car itself.
        foreach (Part p in vessel.parts)
            foreach (Collider c in p.GetComponentsInChildren<Collider>(true)) ownColliders.Add(c);

        Vector3 rootPoint = part.transform.position;
        Vector3 upAxis = ((Vector3)vessel.upAxis).normalized;
        RaycastHit hit = default(RaycastHit);
        float bestDistance = 3f;
        bool foundGround = false;
        // The ray starts 3 m above the root and runs 6 m down, so it covers from 3 m above the
        // root to 3 m below it.
        foreach (RaycastHit candidate in Physics.RaycastAll(
            rootPoint + upAxis * 3f, -upAxis, 6f, ~0,
            QueryTriggerInteraction.Ignore)) {
            // Skips the car's own colliders and surfaces steeper than 60 degrees, whose normal is
            // less than half aligned with up.
            if (ownColliders.Contains(candidate.collider) ||
                Vector3.Dot(candidate.normal, upAxis) < 0.5f) continue;
            float distance = Vector3.Dot(rootPoint - candidate.point, upAxis);
            // Keeps the hit nearest below the root and allows one up to 0.1 m above it; for
            // example, hits 0.4 m and 2.5 m below select the 0.4 m one.
            if (distance < -0.1f || distance >= bestDistance) continue;
            bestDistance = distance;
            hit = candidate;
            foundGround = true;
        }
        if (!foundGround) {
            ScreenMessages.PostScreenMessage("No ground found for flip recovery", 3f,
                ScreenMessageStyle.UPPER_LEFT);
            return false;
        }

        Vector3 up = hit.normal.normalized;
        // The part's up axis projected onto the ground plane becomes the new forward; if that axis
        // points along the normal, the projection is near zero and the flip is refused.
        Vector3 forward = Vector3.ProjectOnPlane(part.transform.up, up).normalized;
        if (forward.sqrMagnitude < 0.5f) return false;
        // The target makes -forward match the ground normal; delta is the world rotation from the
        // current attitude to the target, applied about rootPoint in the checks below.
        Quaternion target = Quaternion.LookRotation(-up, forward);
        Quaternion delta = target * Quaternion.Inverse(part.transform.rotation);
        float lowest = float.PositiveInfinity;
        // Estimates the lowest point after rotation from the eight corners of each solid, enabled
        // collider's world bounds, measured along the normal from the hit point.
        foreach (Collider collider in ownColliders) {
            if (collider == null || !collider.enabled || collider.isTrigger ||
                collider is WheelCollider || !collider.gameObject.activeInHierarchy) continue;
            foreach (Vector3 corner in Corners(collider.bounds))
                lowest = Mathf.Min(lowest, Vector3.Dot(
                    rootPoint + delta * (corner - rootPoint) - hit.point, up));
        }
        // Wheel colliders are skipped above; each wheel instead contributes the height of its
        // rotated centre minus its radius.
        foreach (Part p in vessel.parts) {
            ModuleWheelBase wheel = p.FindModuleImplementing<ModuleWheelBase>();
            if (wheel == null || wheel.Wheel == null) continue;
            lowest = Mathf.Min(lowest, Vector3.Dot(
                rootPoint + delta * (wheel.Wheel.WheelCenter - rootPoint) - hit.point, up) -
                wheel.Wheel.WheelRadius);
        }
        if (float.IsInfinity(lowest) || float.IsNaN(lowest)) return false;
        const float requiredClearance = 0.12f;
        // Raises the car until its lowest point sits 0.12 m above the ground; a lowest point of
        // -0.3 gives a lift of 0.42, and 0.5 gives 0.
        float lift = Mathf.Max(0f, requiredClearance - lowest);
        if (lift > 3f) {
            ScreenMessages.PostScreenMessage("Not enough clearance for flip recovery", 3f,
                ScreenMessageStyle.UPPER_LEFT);
            return false;
        }
        Vector3 adjustment = up * lift;

        foreach (Collider collider in ownColliders) {
            if (collider == null || !collider.enabled || collider.isTrigger ||
                collider is WheelCollider || !collider.gameObject.activeInHierarchy) continue;
            Bounds b = collider.bounds;
            Vector3 center = rootPoint + delta * (b.center - rootPoint) + adjustment;
            // Tests each collider's bounds box at its rotated, lifted position against anything
            // that is not part of the car; triggers are ignored.
            foreach (Collider other in Physics.OverlapBox(center, b.extents, delta,
                ~0, QueryTriggerInteraction.Ignore)) {
                if (ownColliders.Contains(other)) continue;
                ScreenMessages.PostScreenMessage("Upright position is obstructed", 3f,
                    ScreenMessageStyle.UPPER_LEFT);
                return false;
            }
        }

        Vector3d rootPosition = vessel.GetWorldPos3D();
        Quaternion newRotation = delta * vessel.transform.rotation;
        // The rotation uses the same delta as the checks, and the position is the vessel's world
        // position raised by the lift.
        vessel.SetRotation(newRotation, true);
        vessel.SetPosition(rootPosition + (Vector3d)adjustment, true);
        // Cancels the car's velocity relative to the surface.
        vessel.ChangeWorldVelocity(-vessel.srf_velocity);
        // The set makes sure a body shared by rb and servoRb is zeroed once; wheel spin is stopped
        // as well.
        HashSet<Rigidbody> bodies = new HashSet<Rigidbody>();
        foreach (Part p in vessel.parts) {
            if (p.rb != null && bodies.Add(p.rb)) p.rb.angularVelocity = Vector3.zero;
            if (p.servoRb != null && bodies.Add(p.servoRb)) p.servoRb.angularVelocity = Vector3.zero;
            ModuleWheelBase wheel = p.FindModuleImplementing<ModuleWheelBase>();
            if (wheel != null && wheel.Wheel != null && wheel.Wheel.currentState != null)
                wheel.Wheel.currentState.angularVelocity = 0f;
        }
        // Pushes the moved transforms into the physics scene at once.
        Physics.SyncTransforms();
        // Resetting the settle time and starting a 2 s cooldown keep the event hidden until both
        // the 0.75 s wait and the cooldown have passed again.
        flipSettledSince = -1f;
        nextFlipAllowed = Time.fixedTime + 2f;
        Events["FlipUpright"].active = false;
        FlipCount++;
        ScreenMessages.PostScreenMessage("Car flipped upright", 2f,
            ScreenMessageStyle.UPPER_LEFT);
        return true;
    }

    /// <summary>
    /// Yields the eight corners of the box by applying every sign combination to its extents.
    /// </summary>
    static IEnumerable<Vector3> Corners(Bounds b) {
        for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    yield return b.center + Vector3.Scale(b.extents, new Vector3(x, y, z));
    }

    /// <summary>
    /// This is the per-part physics hook; the step guard in ApplyProtection stops it and
    /// FixedUpdate from applying twice in one step.
    /// </summary>
    public override void OnFixedUpdate() { ApplyProtection(); }

    void ApplyProtection() {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
        // FixedUpdate and OnFixedUpdate can both run in the same physics
        // step. Apply the protection once so snapshots always represent the
        // player's stock limits, not this module's temporary invincible values.
        if (protectionStep == Time.fixedTime) return;
        protectionStep = Time.fixedTime;
        // Terrain recovery runs before the limits are written.
        RecoverTerrainOverlap();
        foreach (Part p in vessel.parts) {
            // The snapshot is taken from the part's current values the first time this module sees
            // the part.
            if (!originals.ContainsKey(p)) originals[p] = new Original {
                Crash = p.crashTolerance, Temperature = p.maxTemp,
                SkinTemperature = p.skinMaxTemp, Force = p.breakingForce,
                Torque = p.breakingTorque, G = p.gExplodeChance,
                Pressure = p.presExplodeChance };
            Original o = originals[p];
            // Enhancer and rigidbody settings are captured again whenever the part gets a new
            // enhancer or body, because the new object carries its own setting.
            if (p.collisionEnhancer != null && o.EnhancerObject != p.collisionEnhancer) {
                o.EnhancerObject = p.collisionEnhancer;
                o.Enhancer = p.collisionEnhancer.enabled;
            }
            if (p.rb != null && o.Body != p.rb) {
                o.Body = p.rb;
                o.Detection = p.rb.collisionDetectionMode;
            }

            // While invincible, limits are set to 1e9 and explosion chances to 0; otherwise the
            // recorded values are written back.
            p.crashTolerance = invincible ? 1e9f : o.Crash;
            p.maxTemp = invincible ? 1e9 : o.Temperature;
            p.skinMaxTemp = invincible ? 1e9 : o.SkinTemperature;
            p.breakingForce = invincible ? 1e9f : o.Force;
            p.breakingTorque = invincible ? 1e9f : o.Torque;
            p.gExplodeChance = invincible ? 0f : o.G;
            p.presExplodeChance = invincible ? 0f : o.Pressure;
            // The collision enhancer is off while invincible and returns to its recorded state
            // otherwise; collision detection becomes continuous dynamic while invincible.
            if (p.collisionEnhancer != null && o.EnhancerObject == p.collisionEnhancer)
                p.collisionEnhancer.enabled = !invincible && o.Enhancer;
            if (p.rb != null && o.Body == p.rb)
                p.rb.collisionDetectionMode = invincible ?
                    CollisionDetectionMode.ContinuousDynamic : o.Detection;
        }
    }

    void RecoverTerrainOverlap() {
        // Skips unloaded or packed vessels, non-finite altitudes and terrain below sea level.
        if (!invincible || vessel == null || vessel.packed || !vessel.loaded ||
            vessel.terrainAltitude < 0 || double.IsNaN(vessel.altitude) ||
            double.IsInfinity(vessel.altitude) || double.IsNaN(vessel.terrainAltitude) ||
            double.IsInfinity(vessel.terrainAltitude)) return;
        // Lift a protected car that sank into the terrain back to a small
        // clearance above it, by at most 2 m per step.
        double correction = Math.Min(2.0,
            vessel.terrainAltitude + 0.08 - vessel.altitude);
        // A car already at least 0.08 m above the terrain is left alone; at altitude 99.5 over
        // terrain at 100 it is lifted 0.58 m, and a car sunk 5 m rises 2 m now and the rest on
        // later steps.
        if (correction <= 0.0) return;
        vessel.SetPosition(vessel.GetWorldPos3D() + vessel.upAxis * correction, true);
        // Counts lifts from both ApplyProtection and PreventTerrainKill.
        TerrainRecoveries++;
    }

    /// <summary>
    /// Called from the patched CheckKill, where true skips the terrain-crash kill; only a loaded,
    /// unpacked car whose root part has this module with invincible set and a KDAEngine qualifies.
    /// </summary>
    public static bool PreventTerrainKill(Vessel car) {
        if (!HighLogic.LoadedSceneIsFlight || car == null || !car.loaded || car.packed ||
            car.rootPart == null || car.terrainAltitude < 0 || double.IsNaN(car.altitude) ||
            double.IsInfinity(car.altitude) || double.IsNaN(car.terrainAltitude) ||
            double.IsInfinity(car.terrainAltitude)) return false;
        KDAProtection protection = car.rootPart.FindModuleImplementing<KDAProtection>();
        if (protection == null || !protection.invincible ||
            car.rootPart.FindModuleImplementing<KDAEngine>() == null) return false;
        // Depth is measured before the lift, so the log reports the sink that triggered the guard.
        double penetration = car.terrainAltitude - car.altitude;
        // The method returns true after this call whether or not the car was moved.
        protection.RecoverTerrainOverlap();
        protection.TerrainKillsPrevented++;
        // Uses real time, so the message appears about once per second however many physics steps
        // run.
        if (Time.realtimeSinceStartup >= protection.nextTerrainLog) {
            protection.nextTerrainLog = Time.realtimeSinceStartup + 1f;
            UnityEngine.Debug.Log("[KDA Protection] Prevented protected-car terrain kill; penetration=" +
                penetration.ToString("F3") + "m, speed=" + car.srfSpeed.ToString("F1") + "m/s");
        }
        return true;
    }
}

/// <summary>
/// Created once at the main menu and patches Vessel.CheckKill through Harmony; any failure,
/// including the transpiler's layout checks, is caught in Awake and logged.
/// </summary>
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class KDATerrainKillPatch : MonoBehaviour {
    void Awake() {
        try {
            new Harmony("kda.protected.car.terrain").Patch(
                AccessTools.Method(typeof(Vessel), "CheckKill"),
                transpiler: new HarmonyMethod(typeof(KDATerrainKillPatch), "GuardTerrainBranch"));
            UnityEngine.Debug.Log("[KDA Protection] Scoped terrain-kill guard enabled");
        } catch (Exception exception) {
            UnityEngine.Debug.LogError("[KDA Protection] Could not enable terrain-kill guard: " + exception);
        }
    }

    /// <summary>
    /// Finds the single instruction whose string operand contains the terrain-crash text, then the
    /// nearest bge.un or bge.un.s before it, and inserts a guard right after that branch which
    /// loads argument 0, calls PreventTerrainKill and, on true, jumps to the branch's own target.
    /// </summary>
    static IEnumerable<CodeInstruction> GuardTerrainBranch(
        IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        int marker = -1;
        for (int i = 0; i < list.Count; i++)
            if (list[i].operand is string && ((string)list[i].operand).Contains("crashed through terrain")) {
                // A second marker aborts the patch instead of choosing one.
                if (marker >= 0) throw new InvalidOperationException("Multiple native terrain-kill markers");
                marker = i;
            }
        int branch = -1;
        // With no marker this loop never runs, so branch stays -1 and the check below throws.
        for (int i = marker - 1; i >= 0; i--)
            if (list[i].opcode == System.Reflection.Emit.OpCodes.Bge_Un ||
                list[i].opcode == System.Reflection.Emit.OpCodes.Bge_Un_S) { branch = i; break; }
        if (marker < 0 || branch < 0 || !(list[branch].operand is System.Reflection.Emit.Label))
            throw new InvalidOperationException("Unexpected native terrain-kill layout");
        CodeInstruction loadVessel = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
        // Labels on the instruction after the branch move to the new first instruction, so jumps
        // that landed there now pass through the guard too.
        loadVessel.labels.AddRange(list[branch + 1].labels);
        list[branch + 1].labels.Clear();
        list.InsertRange(branch + 1, new[] {
            loadVessel,
            new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(KDAProtection), "PreventTerrainKill")),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Brtrue, list[branch].operand) });
        return list;
    }
}
