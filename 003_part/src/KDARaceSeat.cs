/*
 * Lets a crewed car take its crew in and out through a movable doorway marker. Each KDARaceSeat
 * pairs with the nearest KDADoorway on the same channel. It moves its "KDAAirlock" transform out
 * to that marker and steps it outward until the stock obstruction check passes. EVA through stock
 * requests or its own event is blocked until then. Seats re-resolve every 0.2 s of unscaled time
 * and on each EVA attempt, and re-aim the hatch every LateUpdate. KDAImportedCrew on the car body
 * zeroes wheel input while no other part holds crew, and moves crew out of the body once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// The Doorway marker points away from the cabin. Crew exits along that arrow.
public sealed class KDADoorway : PartModule
{
    [UI_FloatRange(minValue = 1f, maxValue = 8f, stepIncrement = 1f)]
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Seat / door channel")]
    public float channel = 1f;
    [UI_FloatRange(minValue = 0.2f, maxValue = 1.5f, stepIncrement = 0.05f)]
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Exit stand-off (m)")]
    public float standOff = 0.55f;
    [KSPField(guiActive = true, guiName = "Doorway")]
    public string status = "Place arrow pointing outside";
    /// <summary>
    /// Rounds, then clamps to 1..8: 2.6 gives 3, 0 gives 1, 12 gives 8.
    /// </summary>
    public int Channel => Mathf.Clamp(Mathf.RoundToInt(channel), 1, 8);
    public Vector3 ExitPoint => part.transform.position + part.transform.forward * standOff;
    /// <summary>
    /// Faces back toward the marker, along minus forward, with the marker's up.
    /// </summary>
    public Quaternion ExitRotation => Quaternion.LookRotation(-part.transform.forward, part.transform.up);
    /// <summary>
    /// Flips the arrow when it points back toward the seat. A marker 1 m in +x from the seat with
    /// forward -x gives a dot of -1, so +x is returned. The -0.02 margin leaves sideways arrows
    /// alone.
    /// </summary>
    public Vector3 OutwardDirection(Part seat)
    {
        Vector3 outward = part.transform.forward;
        if (seat != null && Vector3.Dot(outward, part.transform.position - seat.transform.position) < -0.02f)
            outward = -outward;
        return outward;
    }
    public override void OnStart(StartState s)
    {
        base.OnStart(s);
        // The marker is placement/channel data, not a structural panel.  Hide
        // both its model and collider in flight.
        if (HighLogic.LoadedSceneIsFlight)
        {
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>())
                r.enabled = false;
            foreach (Collider c in part.GetComponentsInChildren<Collider>())
                c.enabled = false;
            status = "Linked seat exits here";
        }
    }
}

public sealed class KDARaceSeat : PartModule
{
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Seat / door channel")]
    [UI_FloatRange(minValue = 1f, maxValue = 8f, stepIncrement = 1f)]
    public float channel = 1f;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Race seat")]
    public string status = "Place inside car; add doorway";

    private Transform hatch;
    private Collider hatchCollider;
    private KDADoorway doorway;
    private KDADoorway lastDoor;
    private float nextRefresh;
    private Vector3 resolvedDirection;
    private float resolvedStandOff;
    /// <summary>
    /// Extra stand-off found by the last outward probe; kept while the doorway and its stand-off
    /// stay the same.
    /// </summary>
    private float clearanceExtra;
    private float lastStandOff;
    /// <summary>
    /// Captured before flight overrides it, and restored in OnDestroy.
    /// </summary>
    private bool originalNoAuto;
    private AlveVoVisual visual;

    public int Channel => Mathf.Clamp(Mathf.RoundToInt(channel), 1, 8);
    public KDADoorway Door => doorway;
    public bool HatchReady { get; private set; }

    public override void OnStart(StartState s)
    {
        base.OnStart(s);
        originalNoAuto = part.noAutoEVAAny;
        hatch = part.FindModelTransform("KDAAirlock");
        hatchCollider = hatch == null ? null : hatch.GetComponent<Collider>();
        if (HighLogic.LoadedSceneIsFlight)
        {
            part.noAutoEVAAny = false;
            visual = gameObject.AddComponent<AlveVoVisual>();
            visual.Seat = this;
            GameEvents.onAttemptEva.Add(CheckExit);
            RefreshDoor();
        }
    }

    private void Update()
    {
        if (HighLogic.LoadedSceneIsEditor) { status = "1 real IVA crew slot / channel " + Channel; return; }
        // Packed vessels are skipped, so the hatch is not re-resolved while on rails.
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || part.packed) return;
        if (Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 0.2f;
            RefreshDoor();
        }
    }

    private void PlaceHatch()
    {
        // Needs doorway and hatch non-null; callers check both first.
        hatch.position = doorway.part.transform.position + resolvedDirection * resolvedStandOff;
        hatch.rotation = Quaternion.LookRotation(-resolvedDirection, doorway.part.transform.up);
    }

    // The marker can move between refreshes. Re-apply every frame so the hatch
    // always follows the doorway marker.
    private void LateUpdate()
    {
        if (HighLogic.LoadedSceneIsFlight && doorway != null && hatch != null)
        {
            // Only the direction is recomputed here; resolvedStandOff from the last refresh is
            // kept, so found clearance persists between refreshes.
            resolvedDirection = doorway.OutwardDirection(part);
            PlaceHatch();
        }
    }

    // Stock EVA requests for this part pass through onAttemptEva; block them
    // while the doorway is missing or obstructed.
    private void CheckExit(ProtoCrewMember crew, Part from, Transform exit)
    {
        // The event fires for every part, so only this part's requests are handled.
        if (from != part) return;
        RefreshDoor();
        if (!HatchReady)
        {
            FlightEVA.fetch.overrideEVA = true;
            // status holds the reason text set by RefreshDoor.
            ScreenMessages.PostScreenMessage(status, 4f, ScreenMessageStyle.UPPER_LEFT);
        }
    }

    public void RefreshDoor()
    {
        // Reset first so each early return leaves the hatch reported as not ready.
        doorway = null;
        HatchReady = false;
        part.noAutoEVAAny = false;
        if (hatch == null || vessel == null) return;
        float best = float.PositiveInfinity;
        foreach (Part candidate in vessel.parts)
        {
            KDADoorway d = candidate.FindModuleImplementing<KDADoorway>();
            if (d == null || d.Channel != Channel) continue;
            float distance = (candidate.transform.position - part.transform.position).sqrMagnitude;
            // Nearest by squared distance; on a tie the part met first in vessel.parts wins.
            if (distance < best) { best = distance; doorway = d; }
        }
        if (doorway == null)
        {
            if (hatchCollider != null) hatchCollider.enabled = false;
            status = "Add matching doorway marker";
            return;
        }
        // On the first refresh lastDoor is null, so this is true and a full probe runs.
        bool geometryChanged = lastDoor != doorway || lastStandOff != doorway.standOff;
        if (geometryChanged) clearanceExtra = 0f;
        lastDoor = doorway;
        lastStandOff = doorway.standOff;
        hatch.gameObject.SetActive(true);
        resolvedDirection = doorway.OutwardDirection(part);
        // First tries the clearance remembered from the last probe.
        resolvedStandOff = doorway.standOff + clearanceExtra;
        PlaceHatch();
        part.airlock = hatch;
        HatchReady = !FlightEVA.HatchIsObstructedMore(part, hatch);
        // When the geometry changed or crew is aboard, re-probe from the
        // canonical stand-off and step outward until the hatch is clear.
        if (geometryChanged || part.protoModuleCrew.Count > 0)
        {
            resolvedStandOff = doorway.standOff;
            PlaceHatch();
            HatchReady = !FlightEVA.HatchIsObstructedMore(part, hatch);
            // Steps of 0.15 m, up to six. With stand-off 0.55 it tries 0.70, 0.85 and so on up to
            // 1.45. If all fail, the hatch stays at 1.45 with HatchReady false.
            for (int i = 1; !HatchReady && i <= 6; ++i)
            {
                resolvedStandOff = doorway.standOff + i * 0.15f;
                PlaceHatch();
                HatchReady = !FlightEVA.HatchIsObstructedMore(part, hatch);
            }
            // Stored so the next refresh starts at the distance found, or at the furthest step
            // tried if none was clear.
            clearanceExtra = resolvedStandOff - doorway.standOff;
        }
        // Only the seat on this channel with a free slot nearest the doorway
        // keeps the boarding collider enabled.
        KDARaceSeat activeSeat = null;
        float bestCrewDistance = float.PositiveInfinity;
        foreach (Part candidate in vessel.parts)
        {
            KDARaceSeat other = candidate.FindModuleImplementing<KDARaceSeat>();
            // Full seats are skipped, this one included. Distance is measured to the doorway, not
            // to this seat.
            if (other == null || other.Channel != Channel || candidate.protoModuleCrew.Count >= candidate.CrewCapacity) continue;
            float d = (candidate.transform.position - doorway.part.transform.position).sqrMagnitude;
            if (d < bestCrewDistance) { bestCrewDistance = d; activeSeat = other; }
        }
        // A full seat never matches activeSeat, so its boarding collider is turned off.
        if (hatchCollider != null) hatchCollider.enabled = activeSeat == this;
        status = HatchReady ? "Door linked / stock B boarding + portrait EVA" : "Door exit obstructed; move marker outward";
    }

    [KSPEvent(guiActive = true, guiName = "Enter driver view")]
    public void DriverView()
    {
        if (part.protoModuleCrew.Count == 0) return;
        if (part.internalModel == null) part.SpawnIVA();
        if (part.internalModel != null && part.internalModel.seats.Count > 0)
        {
            Kerbal k = part.internalModel.seats[0].kerbalRef;
            // Only the kerbal in the first IVA seat is targeted.
            if (k != null) CameraManager.Instance.SetCameraIVA(k, true);
        }
    }

    [KSPEvent(guiActive = true, guiName = "Exit through doorway")]
    public void ExitDoor()
    {
        // Re-probes right before exit so a marker moved since the last refresh is honoured.
        RefreshDoor();
        if (!HatchReady)
        {
            ScreenMessages.PostScreenMessage(status, 4.0f, ScreenMessageStyle.UPPER_LEFT);
            return;
        }
        if (part.internalModel == null) part.SpawnIVA();
        if (part.internalModel != null && part.internalModel.seats.Count > 0)
        {
            Kerbal k = part.internalModel.seats[0].kerbalRef;
            if (k != null) FlightEVA.SpawnEVA(k);
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes the handler added in OnStart.
        GameEvents.onAttemptEva.Remove(CheckExit);
        if (part != null) part.noAutoEVAAny = originalNoAuto;
    }
}

// Vehicle body: zeroes wheel input while no other part carries crew, and moves
// crew left in the body itself to a race seat.
public sealed class KDAImportedCrew : PartModule
{
    private Vessel subscribed;
    private bool migrated;
    /// <summary>
    /// The body's own crew does not count; only crew in another part with crew capacity does.
    /// </summary>
    public bool HasDriver
    {
        get
        {
            if (vessel == null) return false;
            foreach (Part other in vessel.parts)
                if (other != part && other.CrewCapacity > 0 && other.protoModuleCrew.Count > 0)
                    return true;
            return false;
        }
    }

    public override void OnStart(StartState s)
    {
        base.OnStart(s);
        if (HighLogic.LoadedSceneIsFlight)
        {
            Subscribe();
            KDAInteriorShell shell = gameObject.AddComponent<KDAInteriorShell>();
            shell.Body = part;
        }
    }

    /// <summary>
    /// Re-binds when the module's vessel changes, so Guard stays on the current vessel and its old
    /// one is released.
    /// </summary>
    private void Subscribe()
    {
        if (vessel == subscribed) return;
        if (subscribed != null) subscribed.OnFlyByWire -= Guard;
        subscribed = vessel;
        if (subscribed != null) subscribed.OnFlyByWire += Guard;
    }

    private static void ClearDrive(FlightCtrlState state)
    {
        // Trims are zeroed as well, so a trimmed throttle or steer cannot move the car.
        state.wheelThrottle = state.wheelThrottleTrim = 0f;
        state.wheelSteer = state.wheelSteerTrim = 0f;
    }

    private void Guard(FlightCtrlState state)
    {
        if (!HasDriver) ClearDrive(state);
    }

    public override void OnFixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed) return;
        Subscribe();
        if (!migrated)
        {
            MigrateLegacyCrew();
            migrated = true;
        }
        // Also zeroes the vessel's stored control state, alongside the fly-by-wire hook.
        if (!HasDriver) ClearDrive(vessel.ctrlState);
    }

    // A body may already contain crew.  Move that crew to the first seat with a
    // free slot on the same vessel and disable direct body crewing.
    public void MigrateLegacyCrew()
    {
        // A copy is iterated because RemoveCrewmember changes protoModuleCrew.
        var crewed = new List<ProtoCrewMember>(part.protoModuleCrew);
        foreach (ProtoCrewMember crew in crewed)
        {
            Part target = null;
            foreach (Part other in vessel.parts)
            {
                // Takes the first seat in vessel.parts order with a free slot, not the nearest.
                // Re-checked per crew member, so seats fill in turn.
                if (other.FindModuleImplementing<KDARaceSeat>() != null && other.protoModuleCrew.Count < other.CrewCapacity)
                { target = other; break; }
            }
            // The crew member is removed before any add, so one no seat accepts leaves the body
            // either way.
            part.RemoveCrewmember(crew);
            if (target != null && target.AddCrewmember(crew))
            {
                target.SpawnIVA();
                Debug.Log("[ALVEVO] Legacy body crew moved to race seat: " + crew.name);
            }
            else
            {
                // No seat took the crew member; release it back to the roster.
                crew.rosterStatus = ProtoCrewMember.RosterStatus.Available;
                crew.seat = null;
                crew.seatIdx = -1;
                Debug.Log("[ALVEVO] Legacy body crew returned to roster: " + crew.name);
                ScreenMessages.PostScreenMessage(crew.name + " returned to roster; add and crew a KDA Race Seat.", 6f, ScreenMessageStyle.UPPER_LEFT);
            }
        }
        part.CrewCapacity = 0;
    }

    private void OnDestroy()
    {
        if (subscribed != null) subscribed.OnFlyByWire -= Guard;
    }
}
