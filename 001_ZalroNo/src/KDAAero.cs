/*
 * Two KSP part modules live here. The first switches named child colliders on only in the editor
 * scene when the part starts. The second runs each physics step in flight. It computes downforce
 * that grows with speed squared and air density, applies it at two part-local points, and adds
 * drag that is quadratic on each axis, all to the part's rigidbody.
 */
using UnityEngine;

// A deliberately small wheel-collider selector. This part has no physics behaviour.
public class DORVOLIAWheelSelection : PartModule
{
    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        Apply();
    }

    void Apply()
    {
        // Passing true also finds colliders on inactive child objects, so they are switched as
        // well.
        foreach (Collider c in part.GetComponentsInChildren<Collider>(true))
        {
            if (c.gameObject.name == "dorvoliaSelectionCollider")
            {
                // Physics selection is edit-time only.
                c.enabled = HighLogic.LoadedSceneIsEditor;
            }
        }
    }
}

public class KDAAero : PartModule
{
    [KSPField(isPersistant = true)] public float referenceSpeedKmh = 200f;
    [KSPField(isPersistant = true)] public float referenceDensity = 1.2041f;
    [KSPField(isPersistant = true)] public float frontDownforceN;
    [KSPField(isPersistant = true)] public float rearDownforceN;
    [KSPField(isPersistant = true)] public float constantFrontN;
    [KSPField(isPersistant = true)] public float constantRearN;
    [KSPField(isPersistant = true)] public float dragArea;
    [KSPField(isPersistant = true)] public float sideDrag = 1.25f, verticalDrag = 1.5f;
    [KSPField(isPersistant = true)] public Vector3 frontPoint;
    [KSPField(isPersistant = true)] public Vector3 rearPoint;
    /// <summary>
    /// Shown in the flight UI only. It is rewritten every FixedUpdate and is not persisted.
    /// </summary>
    [KSPField(guiActive = true, guiName = "Aero downforce", guiUnits = " N", guiFormat = "F0")]
    public float downforceN;

    void FixedUpdate()
    {
        // Does nothing outside flight, without a vessel, while the vessel is packed, or without a
        // rigidbody.
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed || part.rb == null) return;
        Vector3 vel = vessel.srf_velocity;
        Vector3 local = part.transform.InverseTransformDirection(vel);
        float air = Mathf.Max(0f, (float)vessel.atmDensity);
        // Speed-dependent downforce only builds with forward airflow along the part's local Y axis.
        float speed = local.y;
        // Converts km/h to m/s and keeps it at least 1 so the division below stays finite. For
        // example, 200 km/h becomes 55.56 m/s.
        float refSpeed = Mathf.Max(1f, referenceSpeedKmh / 3.6f);
        // Ratio of live to reference dynamic pressure. At reference density and 27.78 m/s it gives
        // (27.78/55.56)² = 0.25, so a quarter of frontDownforceN and rearDownforceN.
        float pressure = air / Mathf.Max(.01f, referenceDensity) * speed * speed / (refSpeed * refSpeed);
        // Downforce fades out as the part turns away from the vessel's up axis.
        Vector3 dir = -part.transform.forward;
        float pointing = Mathf.Clamp01(Vector3.Dot(dir, vessel.upAxis));
        // Reverse or zero airflow removes the speed term. The constant terms below still scale
        // with pointing.
        pressure *= speed > 0f ? pointing : 0f;
        float front = frontDownforceN * pressure + constantFrontN * pointing, rear = rearDownforceN * pressure + constantRearN * pointing;
        downforceN = front + rear;
        // Both forces push along transform.forward at part-local points converted to world space.
        // The newton value is scaled by 0.001.
        part.rb.AddForceAtPosition(-dir * (front * 0.001f), part.transform.TransformPoint(frontPoint));
        part.rb.AddForceAtPosition(-dir * (rear * 0.001f), part.transform.TransformPoint(rearPoint));
        // Quadratic drag
        Vector3 dragVec = new Vector3(local.x * Mathf.Abs(local.x) * sideDrag, local.y * Mathf.Abs(local.y), local.z * Mathf.Abs(local.z) * verticalDrag);
        // Converts the drag back to world space so it opposes the velocity, then scales it by
        // density, dragArea and 0.0005.
        part.rb.AddForce(part.transform.TransformDirection(-dragVec) * (0.0005f * air * dragArea));
    }

    public override string GetInfo() { return "Imported aerodynamic balance and drag. Downforce scales with speed squared and air density."; }
}
