using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class WheelTests
{
    static readonly string[] Corners = { "FL", "FR", "RL", "RR" };
    static KSPWheelController Wheel(Vessel car, string corner) => car.Wheel(corner).FindModuleImplementing<ModuleWheelBase>().Wheel;
    static KDAWheelMotor Motor(Vessel car, string corner) => car.Wheel(corner).FindModuleImplementing<KDAWheelMotor>();

    // The editor's "Tire grip multiplier" on the given wheels: low grip, so that full throttle spins them.
    static void LowGrip(params string[] corners)
    {
        foreach (Part p in EditorLogic.fetch.ship.parts.Where(p => corners.Any(c => p.partInfo.name == "kda-coupe-" + c)))
            Host.SetField(p.FindModuleImplementing<KDAGrip>(), "gripMultiplier", 0.4f);
    }

    // The action group editor: binds a part action to a group.
    static void Bind(PartModule module, string action, KSPActionGroup group) => module.Actions[action].actionGroup |= group;

    static bool Within(int frames, Func<bool> condition)
    {
        for (int i = 0; i < frames; i++) { if (condition()) return true; Host.Frames(1); }
        return condition();
    }

    // F5: holding W, each wheel motor gives its wheel the pedal and its share of the engine torque, cut by traction control while the tyres spin; the car gains speed.
    [Fact]
    public void WheelMotorsDriveTheCarWithTractionControl()
    {
        Car.InEditor();
        LowGrip(Corners);
        Vessel car = Host.Launch();
        KDAEngine engine = car.Module<KDAEngine>();
        Host.Event(car.rootPart, "Engine ON");
        Host.Hold(KeyCode.W);
        Host.Seconds(1);
        foreach (string c in Corners)
        {
            KDAWheelMotor motor = Motor(car, c);
            KSPWheelController wheel = Wheel(car, c);
            Assert.Equal(1f, wheel.driveInput);
            Assert.Equal(0.25, engine.DriveFractionForWheel(motor), 6);
            Assert.InRange(motor.TcsTorqueScale, 0.3f, 0.95f);
            Assert.True(wheel.maxDriveTorque > 0.1f);
            Assert.Equal(engine.TorqueForWheel(motor) * motor.TcsTorqueScale, wheel.maxDriveTorque, 4);
        }
        Assert.True(engine.speedKmh > 5f);
    }

    // F6: passive split: with the Differential on Sport LSD, the rear axle keeps its half of the drive and moves torque from its low-grip, spinning left wheel to the right one.
    [Fact]
    public void PassiveDifferentialSplitsEachAxle()
    {
        Part body = Car.InEditor();
        Host.SetField(body.FindModuleImplementing<KDAEngine>(), "differentialMode", 2);
        Vessel car = Host.Launch();
        // The rear left tyre alone on a slippery patch: its grip lowered on that wheel only.
        car.Wheel("RL").FindModuleImplementing<KDAGrip>().gripMultiplier = 0.4f;
        KDAEngine engine = car.Module<KDAEngine>();
        Host.Event(car.rootPart, "Engine ON");
        Host.Hold(KeyCode.W);
        Host.Seconds(1);
        double rl = engine.DriveFractionForWheel(Motor(car, "RL")), rr = engine.DriveFractionForWheel(Motor(car, "RR"));
        Assert.Equal(0.5, rl + rr, 6);
        Assert.True(rl < rr);
        Assert.True(Wheel(car, "RL").maxDriveTorque < Wheel(car, "RR").maxDriveTorque);
        Assert.Equal(0.25, engine.DriveFractionForWheel(Motor(car, "FL")), 6);
        Assert.Equal(0.25, engine.DriveFractionForWheel(Motor(car, "FR")), 6);
        Assert.Equal(0.5f, engine.rearDriveFraction, 5);
    }

    // F6: the shipped imported car's four-corner hardware (importedVehicle, importedActiveCenter): the active centre sends drive rearward while the front tyres spin; the handbrake opens the AWD clutch (no rear drive) and it closes again on release.
    [Fact]
    public void ActiveAwdSplitAndHandbrakeClutch()
    {
        Part body = Car.ImportedInEditor();
        LowGrip("FL", "FR");
        Bind(body.FindModuleImplementing<KDACarControls>(), "HoldHandbrake", KSPActionGroup.Custom01);
        Vessel car = Host.Launch();
        KDAEngine engine = car.Module<KDAEngine>();
        Assert.Equal("Active AWD center", engine.drivelineHardware);
        Host.Event(car.rootPart, "Engine ON");
        Host.Hold(KeyCode.W);
        Host.Seconds(1);
        Assert.True(engine.rearDriveFraction > 0.52f);
        Assert.True(Wheel(car, "RL").maxDriveTorque > Wheel(car, "FL").maxDriveTorque);

        Host.Hold(KeyCode.Alpha1);
        Host.Frames(2);
        Assert.Equal(0f, engine.RearDrivelineCoupling);
        Assert.Equal(0f, engine.rearDriveFraction);
        Assert.Equal(0.5, engine.DriveFractionForWheel(Motor(car, "FL")), 6);
        Assert.Equal(0f, Wheel(car, "RR").maxDriveTorque);

        Host.Release(KeyCode.Alpha1);
        Host.Seconds(0.4f);
        Assert.Equal(1f, engine.RearDrivelineCoupling);
        Assert.True(engine.rearDriveFraction > 0.3f);
    }

    // F7: B gives the service brake scaled by the service brake power (%); W+S holds the fronts for a burnout; wheelspin draws the TCS brake; lifting off draws engine drag; braking at speed, ABS releases the locking wheels. (Rear handbrake: the F8 test.)
    [Fact]
    public void WheelBrakes()
    {
        Part body = Car.InEditor();
        Host.SetField(body.FindModuleImplementing<KDAEngine>(), "brakePowerPercent", 150f);
        LowGrip(Corners);
        Vessel car = Host.Launch();
        KSPWheelController[] wheels = Corners.Select(c => Wheel(car, c)).ToArray();
        KDAWheelBrakes[] brakes = Corners.Select(c => car.Wheel(c).FindModuleImplementing<KDAWheelBrakes>()).ToArray();

        Host.Hold(KeyCode.B);
        Host.Frames(2);
        Assert.All(wheels, w => { Assert.Equal(3.6f, w.maxBrakeTorque, 4); Assert.Equal(1f, w.brakeInput, 4); });
        Host.Release(KeyCode.B);

        Host.Event(car.rootPart, "Engine ON");
        Host.Hold(KeyCode.W); Host.Hold(KeyCode.S);
        Host.Frames(3);
        Assert.Equal(new[] { 1f / 1.5f, 1f / 1.5f, 0f, 0f }, wheels.Select(w => w.brakeInput));
        Assert.All(wheels, w => Assert.Equal(100f, w.brakeResponse));
        Host.Release(KeyCode.W); Host.Release(KeyCode.S);
        Host.Frames(5);

        Host.Hold(KeyCode.W);
        Host.Seconds(1);
        Assert.All(brakes, b => Assert.True(b.AidPressure > 0f));
        Assert.All(wheels, w => Assert.True(w.brakeInput > 0f));

        Host.Seconds(2);
        Host.Release(KeyCode.W);
        Assert.True(Within(50, () => brakes.All(b => b.AppliedDrag > 0.05f)));
        Assert.All(wheels, w => { Assert.True(w.brakeInput > 0f); Assert.Equal(8f, w.brakeResponse); });

        float speed = car.Module<KDAEngine>().speedKmh;
        Host.Hold(KeyCode.B);
        Assert.True(Within(30, () => brakes.All(b => b.AbsScale < 1f)));
        for (int i = 0; i < 4; i++) { Assert.Equal(brakes[i].AbsScale, wheels[i].brakeInput, 4); Assert.Equal(100f, wheels[i].brakeResponse); }
        Host.Seconds(0.5f);
        Assert.True(car.Module<KDAEngine>().speedKmh < speed - 5f);
    }

    // F8: TCS/ABS events and a bound action, Enable/Disable all (with SC), the rear handbrake held on a custom action group key, the stock motor override on every wheel motor.
    [Fact]
    public void CarControls()
    {
        Part body = Car.InEditor();
        KDACarControls built = body.FindModuleImplementing<KDACarControls>();
        Bind(built, "HoldHandbrake", KSPActionGroup.Custom01);
        Bind(built, "ToggleAbs", KSPActionGroup.Custom02);
        Bind(built, "DisableAction", KSPActionGroup.Custom03);
        Vessel car = Host.Launch();
        KDACarControls controls = car.Module<KDACarControls>();
        KDAController sc = car.Module<KDAController>();
        foreach (string c in Corners)
        {
            KDAWheelMotor m = Motor(car, c);
            Assert.False(m.autoTorque);
            Assert.Equal(0f, m.tractionControlScale);
            Assert.Equal(100f, m.driveLimiter);
        }

        Host.Event(car.rootPart, "TCS DISABLE");
        Assert.False(controls.TcsActive);
        Host.Event(car.rootPart, "TCS ENABLE");
        Assert.True(controls.TcsActive);
        Host.Event(car.rootPart, "ABS DISABLE");
        Assert.False(controls.absEnabled);
        Host.Event(car.rootPart, "ABS ENABLE");
        Assert.True(controls.absEnabled);
        Host.ActionGroup(KSPActionGroup.Custom02);
        Assert.False(controls.absEnabled);
        Host.ActionGroup(KSPActionGroup.Custom03);
        Assert.False(controls.tcsEnabled);
        Host.Event(car.rootPart, "Enable all driver aids");
        Assert.True(controls.tcsEnabled && controls.absEnabled && sc.stabilityEnabled);
        Host.Event(car.rootPart, "Disable all driver aids");
        Assert.False(controls.tcsEnabled || controls.absEnabled || sc.stabilityEnabled);

        Host.Hold(KeyCode.Alpha1);
        Host.Frames(2);
        Assert.True(controls.HandbrakeActive);
        Assert.Equal(new[] { 0f, 0f, 1f, 1f }, Corners.Select(c => Wheel(car, c).brakeInput));
        Assert.Equal(100f, Wheel(car, "RL").brakeResponse);
        Host.Release(KeyCode.Alpha1);
        Host.Frames(2);
        Assert.False(controls.HandbrakeActive);
        Assert.Equal(0f, Wheel(car, "RL").brakeInput);
    }

    // F7 rule: ABS releases past 14% slip (at most 2.2 m/s), keeps releasing down to half that, reapplies below; only grounded, above 3 m/s, with pressure; release 24/s, reapply 5/s.
    [Fact]
    public void AntiLockThresholds()
    {
        var abs = new AntiLockCore();
        Assert.Equal(1, abs.Step(.02, true, true, 10, 8.61, 1));
        Assert.Equal(.52, abs.Step(.02, true, true, 10, 8.59, 1), 9);
        Assert.Equal(.04, abs.Step(.02, true, true, 10, 9.2, 1), 9);
        Assert.Equal(.14, abs.Step(.02, true, true, 10, 9.4, 1), 9);

        abs = new AntiLockCore();
        Assert.Equal(1, abs.Step(.02, true, true, 30, 27.85, 1));
        Assert.Equal(.52, abs.Step(.02, true, true, -30, -27.75, 1), 9);
        Assert.Equal(0, abs.Step(1, true, true, 30, 0, 1));

        Func<bool, bool, double, double, double> afterRelease = (enabled, grounded, road, pressure) =>
        {
            var a = new AntiLockCore();
            a.Step(.02, true, true, 10, 8, 1);
            return a.Step(.02, enabled, grounded, road, road / 2, pressure);
        };
        Assert.Equal(1, afterRelease(false, true, 10, 1));
        Assert.Equal(1, afterRelease(true, false, 10, 1));
        Assert.Equal(1, afterRelease(true, true, 2.99, 1));
        Assert.Equal(1, afterRelease(true, true, 10, 0));
        Assert.Equal(.04, afterRelease(true, true, 3, 1), 9);
        abs = new AntiLockCore();
        abs.Step(.02, true, true, 10, 8, 1);
        abs.Step(.02, true, true, 2, 0, 1);
        Assert.Equal(1, abs.Step(.02, true, true, 10, 9.2, 1));
    }

    // F5 rule: the traction-control cut: target by mode (slack, gain, floor, airborne floor, Drift off), cut and restore rates, for Race (TractionCore) and Road/Sport (RoadSportTraction).
    [Fact]
    public void TractionCutByMode()
    {
        Assert.Equal(1, DriverAidsCore.Traction(.16, true, 2));
        Assert.Equal(.88, DriverAidsCore.Traction(.26, true, 2), 9);
        Assert.Equal(.7, DriverAidsCore.Traction(5, true, 2));
        Assert.Equal(1, DriverAidsCore.Traction(.10, true, 1));
        Assert.Equal(.75, DriverAidsCore.Traction(.2, true, 1), 9);
        Assert.Equal(.75, DriverAidsCore.Traction(.175, true, 0), 9);
        Assert.Equal(.35, DriverAidsCore.Traction(5, true, 0));
        Assert.Equal(new[] { .35, .45, .7, 1 }, new[] { 0, 1, 2, 3 }.Select(m => DriverAidsCore.Traction(0, false, m)));
        Assert.Equal(1, DriverAidsCore.Traction(5, true, 3));

        Assert.Equal(1, RoadSportCore.TractionTarget(.025, true, 0));
        Assert.Equal(.25, RoadSportCore.TractionTarget(.1, true, 0), 9);
        Assert.Equal(.03, RoadSportCore.TractionTarget(1, true, 0));
        Assert.Equal(.8, RoadSportCore.TractionTarget(.2, true, 1), 9);
        Assert.Equal(.5, RoadSportCore.TractionTarget(1, true, 1));
        Assert.Equal(new[] { .03, .5 }, new[] { 0, 1 }.Select(m => RoadSportCore.TractionTarget(0, false, m)));
        Assert.Equal(.88, RoadSportCore.TractionTarget(.26, true, 2), 9);

        var race = new TractionCore();
        Assert.Equal(.99, race.Step(.02, true, 5, true, 2), 9);
        var road = new TractionCore();
        Assert.Equal(.98, road.Step(.02, true, 5, true, 0), 9);
        Assert.Equal(.996, road.Step(.02, true, 0, true, 0), 9);
        Assert.Equal(.896, road.Step(1, true, 5, true, 0), 9);
        Assert.Equal(1, road.Step(.02, false, 5, true, 0));
        road.Step(.02, true, 5, true, 0);
        Assert.Equal(1, road.Step(.02, true, 5, true, 3));

        var rs = new RoadSportTraction();
        Assert.Equal(.94, rs.Step(.02, true, 1, true, 0), 9);
        Assert.Equal(.949, rs.Step(.02, true, 0, true, 0), 9);
        Assert.Equal(1, rs.Step(.02, true, 1, true, 2));
        Assert.Equal(.975, rs.Step(.02, true, 1, true, 1), 9);
        Assert.Equal(.99, rs.Step(.02, true, 0, true, 1), 9);
        Assert.Equal(1, rs.Step(.02, false, 1, true, 1));
    }

    // F7 rule: the aid brakes: TCS brake margins and caps by mode, the service brake (no rear brake in Drift), the stability (yaw) brake corner and caps, and the aid pressure's rise and release.
    [Fact]
    public void AidBrakeRules()
    {
        Assert.Equal(0, DriverAidsCore.TractionBrake(10, 10.2, true, 0));
        Assert.Equal(.08, DriverAidsCore.TractionBrake(10, 12.3, true, 0), 9);
        Assert.Equal(.12, DriverAidsCore.TractionBrake(10, 20, true, 0));
        Assert.Equal(.002, DriverAidsCore.TractionBrake(2, 2.25, true, 0), 9);
        Assert.Equal(.04, DriverAidsCore.TractionBrake(-10, -11.5, true, 1), 9);
        Assert.Equal(.08, DriverAidsCore.TractionBrake(10, 20, true, 1));
        Assert.Equal(0, DriverAidsCore.TractionBrake(10, 20, false, 0));
        Assert.Equal(0, DriverAidsCore.TractionBrake(10, 20, true, 2));
        Assert.Equal(.036, RoadSportCore.TractionBrake(20, 21, true, 0), 9);
        Assert.Equal(.18, RoadSportCore.TractionBrake(20, 30, true, 0));
        Assert.Equal(0, RoadSportCore.TractionBrake(20, 30, false, 0));
        Assert.Equal(.04, RoadSportCore.TractionBrake(10, 11.5, true, 1), 9);

        Assert.Equal(0, DriverAidsCore.ServiceBrake(.6, 3, false));
        Assert.Equal(.6, DriverAidsCore.ServiceBrake(.6, 3, true));
        Assert.Equal(1, DriverAidsCore.ServiceBrake(1.4, 1, false));
        Assert.Equal(0, DriverAidsCore.ServiceBrake(-.2, 1, true));

        Assert.Equal(new[] { .12, .08, .04, 0 }, new[] { 0, 1, 2, 3 }.Select(m => DriverAidsCore.YawBrake(1, -1, true, m)));
        Assert.Equal(.022, DriverAidsCore.YawBrake(.1, -1, true, 0), 9);
        Assert.Equal(0, DriverAidsCore.YawBrake(1, 1, true, 0));
        Assert.Equal(0, DriverAidsCore.YawBrake(1, -1, false, 0));
        Assert.Equal(.38, DriverAidsCore.ExcessYaw(1, .5), 9);
        Assert.Equal(.88, DriverAidsCore.ExcessYaw(1, -.5), 9);
        Assert.Equal(-.38, DriverAidsCore.ExcessYaw(-1, -.5), 9);
        Assert.Equal(0, DriverAidsCore.ExcessYaw(.5, .5));

        var aids = new AidBrakeCore();
        Assert.Equal(.04, aids.Step(1, true, true, 5, 0), 9);
        Assert.Equal(.016, aids.Step(.02, true, true, 0, .5), 9);
        Assert.Equal(.016, aids.Step(.02, false, true, 1, .5), 9);
        Assert.Equal(0, aids.Step(.02, true, false, 0, 0));
    }
}
