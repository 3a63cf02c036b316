// F12-F18, F20: the car's chassis: suspension, grip, wheel mount, mass balance, aero, axle
// mirroring, engine tuning and chassis presets.
using System.Linq;
using UnityEngine;
using Xunit;

public class ChassisTests
{
    static T M<T>(Part p) where T : class => p.FindModuleImplementing<T>();
    static Part Wheel(Part body, string corner) => body.children.First(p => p.partInfo.name == "kda-coupe-" + corner);

    // F12: kit choice, spring calculator and reset in the editor; in flight each step's spring,
    // damper, travel and centre in the collider, the anti-roll bar and the visible wheel.
    [Fact]
    public void SuspensionSetupAndFlightStep()
    {
        Part body = Car.InEditor();
        Part fl = Wheel(body, "FL");
        KDASuspension s = M<KDASuspension>(fl);
        Host.SetField(s, "suspensionKit", 1);
        Assert.Equal((300f, 80f), (s.travelMm, s.rideHeightMm));
        Host.SetField(s, "suspensionKit", 2);
        Assert.Equal((550f, 180f, 40f), (s.travelMm, s.rideHeightMm, s.targetSagPercent));
        float spring = s.springRateNmm;
        Host.SetField(s, "targetSagPercent", 50f);
        Host.Event(fl, "Calculate rough-ground spring");
        Assert.Equal(spring * 0.3f / 0.4f, s.springRateNmm, 3);
        Host.SetField(s, "suspensionKit", 0);
        Assert.Equal(135f * 1.25f, s.springRateNmm, 3);
        Assert.DoesNotContain("Calculate rough-ground spring", Host.EventsShown(fl));
        Host.Event(fl, "Reset suspension setup");
        Assert.Equal((121.875f, 26.25f, 0f), (s.springRateNmm, s.antiRollRate, s.rideHeightMm));

        // In flight: the body lifted 0.1 m, its left wheels on a 5 cm kerb.
        Vessel v = Host.Launch();
        v.rootPart.transform.position += Vector3.up * 0.1f;
        var kerb = new GameObject("kerb").AddComponent<BoxCollider>();
        kerb.transform.position = new Vector3(0.78f, 0.025f, 0f); kerb.size = new Vector3(0.5f, 0.05f, 10f);
        Host.Frames(10);
        var (l, r) = (M<KDASuspension>(v.Wheel("FL")), M<KDASuspension>(v.Wheel("FR")));
        var col = M<ModuleWheelBase>(v.Wheel("FL")).Wheel.wheelCollider;
        Assert.Equal((121.875f, 0.16f), (col.springRate, col.suspensionDistance));
        Assert.Equal(2f * Mathf.Sqrt(121.875f * l.SupportedMass) * l.bumpDamping, col.damperRate, 3);
        Assert.Equal(l.SupportedMass * 9.81f / 121.875f + 0.016f - 0.04f + l.BarPreload, -col.center.y, 4);
        Assert.Equal("spring_coupled", r.BarGate);
        Assert.Equal(26.25f * (l.PhysicalCompression - r.PhysicalCompression), l.AppliedAntiRoll, 3);
        Assert.True(l.AppliedAntiRoll > 1f && r.AppliedAntiRoll == -l.AppliedAntiRoll);
        Assert.Equal(0.05f + 0.31f, col.suspensionTransform.position.y, 2);
        Assert.Equal(0.31f, M<ModuleWheelBase>(v.Wheel("FR")).Wheel.wheelCollider.suspensionTransform.position.y, 2);
    }

    // F12: saved standard setups migrate by suspensionVersion (0 -> 1 -> 2, the Race chassis
    // stiffer), clamped; long-travel and current setups are left as saved.
    [Fact]
    public void SuspensionSaveMigration()
    {
        // An old save: a Race chassis whose wheels carry earlier setup versions.
        Part body = Car.InEditor();
        M<KDAController>(body).chassisMode = 2;
        void Old(string c, int version, int kit, float spring) { var s = M<KDASuspension>(Wheel(body, c)); s.suspensionVersion = version; s.suspensionKit = kit; s.springRateNmm = spring; }
        Old("FL", 0, 0, 100f); Old("FR", 0, 0, 200f); Old("RL", 1, 0, 100f); Old("RR", 0, 1, 50f);
        Vessel v = Host.Launch();
        float[] springs = new[] { "FL", "FR", "RL", "RR" }.Select(c => M<KDASuspension>(v.Wheel(c)).springRateNmm).ToArray();
        Assert.Equal(new[] { 195f, 273f, 130f, 50f }, springs);
        Assert.All(new[] { "FL", "FR", "RL" }, c => Assert.Equal(2, M<KDASuspension>(v.Wheel(c)).suspensionVersion));
    }

    // F12: the spring/damper and bar rules: damping ratio by shaft speed and direction, the bar
    // force capped by the softer spring, the rough-ground spring from load, travel and sag.
    [Fact]
    public void SpringDamperRules()
    {
        double c = 2 * System.Math.Sqrt(40000.0 * 400);
        Assert.Equal(c * 0.3, SuspensionCore.Damper(40000, 400, 0, 0.3, 0.5, 0.2, 0.4), 6);
        Assert.Equal(c * 0.5, SuspensionCore.Damper(40000, 400, -0.01, 0.3, 0.5, 0.2, 0.4), 6);
        Assert.Equal(c * 0.25, SuspensionCore.Damper(40000, 400, 0.15, 0.3, 0.5, 0.2, 0.4), 6);
        Assert.Equal(c * 0.4, SuspensionCore.Damper(40000, 400, -0.3, 0.3, 0.5, 0.2, 0.4), 6);
        Assert.Equal(2.0, SuspensionCore.CoupledBar(0.1, 0.05, 40, 100, 200, 0.16), 6);
        Assert.Equal(-4.0, SuspensionCore.CoupledBar(0, 0.16, 120, 100, 200, 0.16), 6);
        Assert.Equal(52.5, LongTravelCore.SuggestedSpring(3, 0.4, 35), 6);
        Assert.Equal(280.0, LongTravelCore.SuggestedSpring(30, 0.2, 10), 6);
    }

    // F13: the grip multiplier scales the wheel's friction; a burnout scales it and restores it.
    [Fact]
    public void GripScalesWheelFriction()
    {
        Part body = Car.InEditor();
        Host.SetField(M<KDAGrip>(Wheel(body, "FL")), "gripMultiplier", 2f);
        Vessel v = Host.Launch();
        Host.Frames(2);
        float Peak(string c) => M<ModuleWheelBase>(v.Wheel(c)).Wheel.tireFriction.settings.peak.y;
        Assert.Equal((2.4f, 2.4f, 1.2f), (Peak("FL"), Peak("FR"), Peak("RL")));
        Host.Event(v.rootPart, "Engine ON");
        Host.Hold(KeyCode.W); Host.Hold(KeyCode.S); Host.Frames(5);
        Assert.True(M<KDABurnout>(v.rootPart).Active);
        Assert.Equal(3f, Peak("FL"), 4); Assert.Equal(0.42f, Peak("RL"), 4);
        Host.Release(KeyCode.W); Host.Release(KeyCode.S); Host.Frames(5);
        Assert.Equal((2.4f, 1.2f), (Peak("FL"), Peak("RL")));
    }

    // F14: each wheel is aligned to the body, its front turned inward by the toe.
    [Fact]
    public void MountAlignsWheelsWithToe()
    {
        Part body = Car.InEditor();
        Host.SetField(M<KDASuspension>(Wheel(body, "RL")), "toeIn", 0.4f);
        Host.Frames(2);
        Vector3 forward = body.transform.up, up = -body.transform.forward;
        foreach (string c in new[] { "RL", "RR" })
        {
            Transform t = Wheel(body, c).transform;
            Vector3 front = t.forward * Mathf.Sign(Vector3.Dot(t.forward, forward));
            Vector3 inward = -Vector3.ProjectOnPlane(t.position - body.transform.position, forward).normalized;
            Assert.Equal(0.4f, Vector3.Angle(front, forward), 2);
            Assert.True(Vector3.Dot(front, inward) > 0f, c);
            Assert.Equal(0f, Vector3.Angle(t.up, up), 2);
        }
    }

    // F15: the body's centre of mass is set from the part's calibration.
    [Fact]
    public void ImportedMassSetsCentreOfMass()
    {
        Vessel v = Car.Launched();
        Assert.Equal(new Vector3(0f, 0.12f, -0.05f), v.rootPart.CoMOffset);
        Assert.Equal("Source node mass distribution", M<KDAImportedMass>(v.rootPart).status);
    }

    // F16: downforce and drag on the body's rigidbody grow with speed; the wheel selection
    // collider is on only in the editor.
    [Fact]
    public void AeroDownforceAndSelectionCollider()
    {
        Collider Selection(Part p) => p.GetComponentsInChildren<Collider>(true).First(x => x.gameObject.name == "dorvoliaSelectionCollider");
        Part body = Car.InEditor();
        Assert.True(Selection(Wheel(body, "FL")).enabled);
        Vessel v = Host.Launch();
        Assert.False(Selection(v.Wheel("FL")).enabled);
        Host.Event(v.rootPart, "Engine ON");
        Host.Hold(KeyCode.W); Host.Seconds(6);
        KDAAero aero = M<KDAAero>(v.rootPart);
        float speed = (float)v.srfSpeed;
        Host.Frames(1);
        Assert.True(speed > 15f);
        Assert.Equal(1400f * 1.225f / 1.2041f * speed * speed / (200f / 3.6f * 200f / 3.6f), aero.downforceN, 0);
        Assert.Equal(((float)v.totalMass * 9.81f + aero.downforceN * 0.001f) / 4f, M<ModuleWheelBase>(v.Wheel("FL")).Wheel.currentState.downforce, 3);
    }

    // F17: a tweakable changed on one wheel is copied to the other wheel of its axle only;
    // inversion settings are not.
    [Fact]
    public void AxleMirrorsTweakables()
    {
        Part body = Car.InEditor();
        Host.SetField(M<KDAGrip>(Wheel(body, "FL")), "gripMultiplier", 1.8f);
        Host.SetField(M<ModuleWheels.ModuleWheelSteering>(Wheel(body, "FL")), "steeringInvert", true);
        Host.Frames(1);
        Assert.Equal((1.8f, 1f), (M<KDAGrip>(Wheel(body, "FR")).gripMultiplier, M<KDAGrip>(Wheel(body, "RL")).gripMultiplier));
        Assert.False(M<ModuleWheels.ModuleWheelSteering>(Wheel(body, "FR")).steeringInvert);
        Assert.Equal("Front axle", M<KDAAxle>(Wheel(body, "FR")).axle);
    }

    // F18: the tuning events and sliders set the gearbox, internals, induction and ratio table.
    [Fact]
    public void EngineTuningInEditor()
    {
        Part body = Car.InEditor();
        KDAEngine e = M<KDAEngine>(body);
        double[] Ratios() => e.ratioSummary.Split(" / ").Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Host.Event(body, "Next gearbox type");
        Assert.Equal(("Manual", false), (e.gearboxSetupName, e.automaticShifting));
        double top = Ratios().Last();
        Host.Event(body, "Next engine internals");
        Assert.Equal(("Sport", 7500f), (e.internalsName, e.revLimitRpm));
        Assert.Equal(top * 7500 / 6500, Ratios().Last(), 1);
        Host.Event(body, "Next induction setup");
        Assert.Equal(("Small single turbo", 0.55f), (e.inductionName, e.HudMaximumBoost));
        Host.SetField(e, "forwardGears", 6f);
        Host.SetField(e, "gearSpacing", 3f);
        double[] six = Ratios();
        Host.SetField(e, "gearedTopSpeed", 400f);
        Assert.Equal(6, six.Length);
        Assert.Equal(3.0, six[0] / six[5], 1);
        Assert.Equal(six[5] / 2, Ratios()[5], 1);
    }

    // F20: a chassis preset writes every wheel's suspension fields and grip; the event re-applies it.
    [Fact]
    public void ChassisPresetWritesWheels()
    {
        Part body = Car.InEditor();
        Host.SetField(M<KDAController>(body), "chassisMode", 2);
        KDASuspension f = M<KDASuspension>(Wheel(body, "FR")), r = M<KDASuspension>(Wheel(body, "RL"));
        Assert.Equal((263.25f, 234f, -12f, 0.15f), (f.springRateNmm, r.springRateNmm, r.rideHeightMm, r.toeIn));
        Assert.Equal(2f, M<KDAGrip>(Wheel(body, "RR")).gripMultiplier);
        Host.SetField(f, "springRateNmm", 150f);
        Host.Event(body, "Apply chassis preset to all tires");
        Assert.Equal((263.25f, 263.25f), (f.springRateNmm, M<KDASuspension>(Wheel(body, "FL")).springRateNmm));
    }
}
