// Stand-in for the game's vessels and flight globals: Vessel, FlightCtrlState, action groups,
// CelestialBody, ProtoVessel, FlightGlobals, Planetarium, TimeWarp. The flight scene has one flat landed
// ground; the body is a sphere whose pole is straight up from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public delegate void FlightInputCallback(FlightCtrlState st);

public class FlightCtrlState
{
    public float wheelSteer, wheelSteerTrim, wheelThrottle, wheelThrottleTrim, mainThrottle, pitch, yaw, roll;
    public void CopyFrom(FlightCtrlState s) { wheelSteer = s.wheelSteer; wheelSteerTrim = s.wheelSteerTrim; wheelThrottle = s.wheelThrottle; wheelThrottleTrim = s.wheelThrottleTrim; mainThrottle = s.mainThrottle; pitch = s.pitch; yaw = s.yaw; roll = s.roll; }
}

public class ActionGroupList
{
    readonly Vessel vessel;
    KSPActionGroup state;
    public ActionGroupList(Vessel vessel) { this.vessel = vessel; }
    public bool this[KSPActionGroup group] { get => (state & group) != 0; set => SetGroup(group, value); }
    public void SetGroup(KSPActionGroup group, bool active)
    {
        state = active ? state | group : state & ~group;
        var param = new KSPActionParam(group, active ? KSPActionType.Activate : KSPActionType.Deactivate);
        foreach (Part p in vessel.parts.ToList()) foreach (PartModule m in p.Modules) foreach (BaseAction a in m.Actions) if ((a.actionGroup & group) != 0) a.Invoke(param);
    }
    public void ToggleGroup(KSPActionGroup group) => SetGroup(group, !this[group]);
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName = "Kerbin";
    public double Radius = 600000;
    public Vector3d position => transform.position;
    // A point over the sphere at this latitude and longitude (degrees); the y axis is the pole.
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180, r = Radius + alt;
        return position + new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), r * Math.Cos(la) * Math.Sin(lo));
    }
}

public class Vessel : MonoBehaviour
{
    public Guid id = Guid.NewGuid();
    public string vesselName = "Untitled Space Craft";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public bool loaded = true, packed, Landed, Splashed;
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public FlightInputCallback OnFlyByWire = delegate { };
    public ActionGroupList ActionGroups;
    public double altitude, terrainAltitude, srfSpeed, atmDensity = 1.225;
    public Vector3d srf_velocity, CoM, upAxis = new Vector3d(0, 1, 0);
    public double totalMass => parts.Sum(p => p.physicsMass);
    public Vessel() { ActionGroups = new ActionGroupList(this); }

    public Vector3d GetWorldPos3D() => transform.position;
    public void SetPosition(Vector3d position, bool usePristineCoords)
    {
        // Only the root part's transform moves and usePristineCoords is ignored, while the game's
        // method places every part of the vessel.
        rootPart.transform.position = (Vector3)position;
    }
    public void SetRotation(Quaternion rotation, bool setPos)
    {
        // setPos is ignored and only the root part turns, while the game's method turns all parts
        // together.
        rootPart.transform.rotation = rotation;
    }
    public void ChangeWorldVelocity(Vector3d velocity) { foreach (Part p in parts) if (p.rb != null) p.rb.velocity += (Vector3)velocity; srf_velocity += velocity; srfSpeed = srf_velocity.magnitude; }
    public List<ProtoCrewMember> GetVesselCrew() => parts.SelectMany(p => p.protoModuleCrew).ToList();
    public ProtoVessel BackupVessel() => new ProtoVessel(this);

    // The lowest point of the vessel over the ground: every collider's closest point to a probe far below.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float getLowestPoint()
    {
        float lowest = float.MaxValue;
        Vector3 probe = transform.position - (Vector3)upAxis * 1000f;
        foreach (Part p in parts)
            foreach (Collider c in p.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                Vector3 point = c.ClosestPoint(probe);
                lowest = Math.Min(lowest, Vector3.Dot(point - transform.position, (Vector3)upAxis));
            }
        return lowest == float.MaxValue ? 0f : lowest;
    }

    // The game's check for a vessel under the terrain: it is destroyed when it crashed through it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckKill()
    {
        if (!loaded || packed) return;
        double depth = altitude - terrainAltitude;
        if (depth < -5.0)
        {
            Debug.Log("[Vessel]: " + vesselName + " crashed through terrain on " + (mainBody != null ? mainBody.bodyName : "?"));
            Die();
        }
    }
    public void Die()
    {
        FlightGlobals.Vessels.Remove(this);
        foreach (Part p in parts.ToList()) if (p != null) Destroy(p.gameObject);
        parts.Clear();
        Destroy(gameObject);
    }
}

public class OrbitSnapshot
{
    public int ReferenceBodyIndex;
}

public class ProtoVessel
{
    readonly ConfigNode node = new ConfigNode("VESSEL");
    public Guid vesselID;
    public double latitude, longitude, altitude;
    public OrbitSnapshot orbitSnapShot = new OrbitSnapshot();
    // Where the vessel stands on its body, the inverse of GetWorldSurfacePosition.
    public ProtoVessel(Vessel v)
    {
        vesselID = v.id;
        if (v.mainBody != null)
        {
            Vector3d d = (Vector3d)v.transform.position - v.mainBody.position;
            latitude = Math.Atan2(d.y, Math.Sqrt(d.x * d.x + d.z * d.z)) * 180 / Math.PI; longitude = Math.Atan2(d.z, d.x) * 180 / Math.PI;
            altitude = d.magnitude - v.mainBody.Radius; orbitSnapShot.ReferenceBodyIndex = FlightGlobals.Bodies.IndexOf(v.mainBody);
        }
        node.AddValue("pid", v.id.ToString("N")); node.AddValue("name", v.vesselName);
        foreach (Part p in v.parts) { ConfigNode pn = node.AddNode("PART"); pn.AddValue("name", p.partInfo?.name); foreach (PartModule m in p.Modules) m.Save(pn.AddNode("MODULE")); }
    }
    public void Save(ConfigNode into) { foreach (ConfigNode.Value v in node.values) into.AddValue(v.name, v.value); foreach (ConfigNode n in node.nodes) into.AddNode(n.CreateCopy()); }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; internal set; }
    public static void SetActiveVessel(Vessel v) { if (v != null && Vessels.Contains(v)) ActiveVessel = v; }
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    /// <summary>
    /// Gravity is a fixed 9.81 m/s² straight down for any position, unlike the game, which derives
    /// it from the bodies' masses and distances.
    /// </summary>
    public static Vector3d getGeeForceAtPosition(Vector3d position) => new Vector3d(0, -9.81, 0);
}

public static class Planetarium
{
    /// <summary>
    /// This stub returns Unity's fixed time since start, not the game's universal time kept with
    /// the save.
    /// </summary>
    public static double GetUniversalTime() => Time.fixedTime;
}

public static class TimeWarp
{
    public static float CurrentRate = 1f;
    public static float fixedDeltaTime => Time.fixedDeltaTime;
}
