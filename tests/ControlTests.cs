// Driving the car in flight: stability control and drive modes, burnout and launch, nitrous.
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalroNo;

public class ControlTests
{
    static ModuleWheelBase Base(Vessel v, string corner) => v.Wheel(corner).FindModuleImplementing<ModuleWheelBase>();
    static KDAWheelMotor Motor(Vessel v, string corner) => v.Wheel(corner).FindModuleImplementing<KDAWheelMotor>();

    // The launched car with its engine on in Drive.
    static Vessel InDrive(Vessel v)
    {
        Host.Event(v.rootPart, "Engine ON");
        Host.Event(v.rootPart, "Select DRIVE");
        return v;
    }

    // F9: SC bounds the driver's steering, catches a yaw beyond it through the recovery steering and
    // a front stability brake; SC events and action; drive mode event and action; the drift lock.
    [Fact]
    public void StabilityControlAndDriveModes()
    {
        Vessel v = InDrive(Car.Launched());
        Part body = v.rootPart;
        var sc = v.Module<KDAController>();
        KSPWheelController fl = Base(v, "FL").Wheel;
        Host.Hold(KeyCode.W); Host.Seconds(3);
        Host.Hold(KeyCode.A); Host.Frames(20);
        Assert.InRange(v.ctrlState.wheelSteer, .01f, .2f);
        Assert.Equal("SC / cornering limit", sc.status);

        Host.Event(body, "SC DISABLE"); Host.Frames(20);
        Assert.Equal(1f, v.ctrlState.wheelSteer);
        Assert.Equal("Disabled", sc.status);
        Assert.True(body.rb.angularVelocity.magnitude > 3f);

        Host.Event(body, "SC ENABLE");
        Assert.Equal("SC / correcting slide", sc.status);
        Assert.False(fl.keyboardSteering);
        Assert.Equal(Math.Abs(sc.RecoveryCommand), Math.Abs(fl.steerInput), 4);
        float[] brakes = new[] { "FL", "FR", "RL", "RR" }.Select(c => sc.StabilityBrake(v.Wheel(c))).ToArray();
        Assert.Single(brakes, b => b > 0f);
        Assert.Equal(0f, brakes[2] + brakes[3]);
        Host.Frames(30);
        Assert.False(sc.RecoveryActive);
        Assert.True(fl.keyboardSteering);
        Assert.True(body.rb.angularVelocity.magnitude < .5f);
        Host.Release(KeyCode.A); Host.Release(KeyCode.W);

        sc.Actions["ToggleSc"].actionGroup = KSPActionGroup.Custom01;
        Host.ActionGroup(KSPActionGroup.Custom01);
        Assert.Equal("Disabled", sc.status);
        Host.ActionGroup(KSPActionGroup.Custom01);
        Assert.True(sc.stabilityEnabled);

        var steering = v.Wheel("FL").FindModuleImplementing<ModuleWheels.ModuleWheelSteering>();
        Host.Event(body, "Next driving mode");
        Host.Event(body, "Next driving mode");
        Assert.Equal(3, sc.driveMode);
        Assert.False(v.Module<KDACarControls>().TcsActive);
        Host.SetField(sc, "driftSteeringLock", 55f);
        Assert.Equal(70f, steering.angleTweakable);
        Assert.Equal(70f, fl.maxSteerAngle);
        sc.Actions["PreviousDriveModeAction"].actionGroup = KSPActionGroup.Custom02;
        Host.ActionGroup(KSPActionGroup.Custom02);
        Assert.Equal(2, sc.driveMode);
        Assert.Equal(40f, steering.angleTweakable);
    }

    // F10: W+S in Drive holds the front wheels and spins the rear ones in first gear; releasing S
    // with W held launches with an rpm floor and traction control fading in; settings come back.
    [Fact]
    public void BurnoutAndLaunch()
    {
        Vessel v = InDrive(Car.Launched());
        var engine = v.Module<KDAEngine>();
        var burnout = v.Module<KDABurnout>();
        Host.Event(v.rootPart, "Shift UP (manual)");
        Assert.Equal(2, engine.selectedGear);
        Host.Hold(KeyCode.W); Host.Hold(KeyCode.S); Host.Seconds(1);
        Assert.True(burnout.Active);
        Assert.Equal(1, engine.selectedGear);
        Assert.False(Motor(v, "FL").motorEnabled || Motor(v, "FR").motorEnabled);
        Assert.True(Motor(v, "RL").motorEnabled && Motor(v, "RR").motorEnabled);
        Assert.Equal(1.2f * 1.25f, Base(v, "FR").frictionPeak, 4);
        Assert.Equal(1.2f * .35f, Base(v, "RL").frictionPeak, 4);
        Assert.True(Base(v, "RR").Wheel.currentState.angularVelocity * .31f > 10f && v.srfSpeed < 1.5);

        Host.Release(KeyCode.S); Host.Frames(1);
        Assert.True(burnout.Launching);
        Assert.InRange(burnout.LaunchFloor, engine.launchRpm, engine.revLimitRpm);
        Assert.InRange(burnout.LaunchTcsBlend, .01f, .99f);
        Assert.Equal(1, engine.selectedGear);
        Assert.True(Motor(v, "FL").motorEnabled && Motor(v, "FR").motorEnabled);
        Assert.Equal(1.2f, Base(v, "FR").frictionPeak, 4);
        Assert.Equal(1.2f, Base(v, "RL").frictionPeak, 4);
        Host.Seconds(1);
        Assert.False(burnout.Launching);
        Assert.Equal(0, burnout.LaunchFloor);
        Assert.True(v.srfSpeed > 3);
    }

    // F11: with the nitrous kit installed, holding N adds torque and plays the hiss while the
    // charge drains; released, the hiss stops and the charge refills.
    [Fact]
    public void NitrousShot()
    {
        Car.InEditor();
        Host.SetField(EditorLogic.fetch.ship.parts[0].FindModuleImplementing<KDAEngine>(), "nitrousKit", 1);
        Vessel v = InDrive(Host.Launch());
        var engine = v.Module<KDAEngine>();
        Host.Hold(KeyCode.W); Host.Seconds(1);
        float torque = engine.torqueNm;
        Host.Hold(KeyCode.N); Host.Frames(1);
        AudioSource hiss = v.rootPart.GetComponents<AudioSource>().Single(s => s.clip.name == "DORVOLIA nitrous spray");
        Assert.True(engine.NitrousActive);
        Assert.True(engine.torqueNm > torque + 150f);
        Assert.True(hiss.isPlaying);
        Host.Seconds(1);
        float drained = engine.nitrousCharge;
        Assert.InRange(drained, .9f, .95f);
        Host.Release(KeyCode.N); Host.Seconds(1);
        Assert.False(engine.NitrousActive);
        Assert.False(hiss.isPlaying);
        Assert.True(engine.nitrousCharge > drained);
    }
}

public class ControlRuleTests
{
    // F10 rules: a burnout starts below 1.5 m/s either way, holds below 3 m/s, and needs both keys,
    // the context, a running engine, Drive and a grounded rear wheel.
    [Fact]
    public void BurnoutConditions()
    {
        var b = new BurnoutCore();
        Assert.False(b.Step(true, true, true, true, true, 1.5));
        Assert.False(b.Step(true, true, true, true, true, -1.5));
        Assert.True(b.Step(true, true, true, true, true, -1.4));
        Assert.True(b.Step(true, true, true, true, true, 2.9));
        Assert.False(b.Step(true, true, true, true, true, 3));
        Assert.False(b.Step(true, true, true, true, true, 2));
        for (int i = 0; i < 5; i++)
        {
            bool[] c = { true, true, true, true, true };
            c[i] = false;
            Assert.True(b.Step(true, true, true, true, true, 0));
            Assert.False(b.Step(c[0], c[1], c[2], c[3], c[4], 0));
        }
    }

    // F11 rules: the shot drains by shot size over bottle size (dt, shot and rpm bounded); the last
    // of the charge gives torque pro rata; an empty or ineligible shot gives nothing and no refill.
    [Fact]
    public void NitrousDrain()
    {
        var n = new NitrousCore();
        double torque = n.Step(.02, true, 1, 100, true, true, false, 3000);
        Assert.Equal(745.699872 * 100 / 3000 * 60 / (2 * Math.PI), torque, 6);
        Assert.Equal(1 - .02 / 12, n.Charge, 9);
        Assert.Equal(2 * torque, n.Step(.02, true, 1, 100, true, true, false, 500), 6);
        foreach (var (bottle, shot, dt, drain) in new[] { (0, 100.0, .02, .02 / 6), (2, 100.0, .02, .02 / 24), (1, 1000.0, .02, .06 / 12), (1, 100.0, 1.0, .1 / 12) })
        {
            n = new NitrousCore();
            n.Step(dt, true, bottle, shot, true, true, false, 3000);
            Assert.Equal(1 - drain, n.Charge, 9);
        }
        n = new NitrousCore { Charge = .001 };
        Assert.Equal(.6 * torque, n.Step(.02, true, 1, 100, true, true, false, 3000), 6);
        Assert.True(n.Active);
        Assert.Equal(0, n.Step(.02, true, 1, 100, true, true, false, 3000));
        Assert.False(n.Active);
        Assert.Equal(0, n.Charge);
        n.Charge = .5;
        Assert.Equal(0, n.Step(.02, true, 1, 100, true, false, false, 3000));
        Assert.Equal(.5, n.Charge);
    }

    // F11 rules: released, the charge refills at 0.2 units/s, three times faster after 0.5 s of
    // drifting, never above full; switching the kit off clears the drift time.
    [Fact]
    public void NitrousRecharge()
    {
        var n = new NitrousCore { Charge = .5 };
        n.Step(.1, true, 1, 100, false, true, false, 3000);
        Assert.Equal(.5 + .1 * .2 / 12, n.Charge, 9);
        for (int i = 0; i < 4; i++) n.Step(.1, true, 1, 100, false, true, true, 3000);
        Assert.False(n.DriftRecharge);
        double before = n.Charge;
        n.Step(.1, true, 1, 100, false, true, true, 3000);
        Assert.True(n.DriftRecharge);
        Assert.Equal(before + .1 * .2 * 3 / 12, n.Charge, 9);
        n.Step(.1, false, 1, 100, false, true, true, 3000);
        n.Step(.1, true, 1, 100, false, true, true, 3000);
        Assert.False(n.DriftRecharge);
        n.Charge = .9999;
        n.Step(.1, true, 1, 100, false, true, false, 3000);
        Assert.Equal(1, n.Charge);
    }

    // F9 rules: the stability observer enters on 0.1 s of continuous yaw excess (at once on a large
    // one) and leaves only after 0.2 s of continuous calm.
    [Fact]
    public void StabilityObserverHysteresis()
    {
        var o = new StabilityObserver();
        for (int i = 0; i < 40; i++) o.Step(.05, 0, .25, .25, 3);
        o.Step(.05, 0, .25, .1, 3);
        o.Step(.05, 0, .25, .25, 3);
        o.Step(.05, 0, .25, .1, 3);
        Assert.False(o.Active);
        o.Step(.05, 0, .25, .1, 3);
        Assert.True(o.Active);

        o = new StabilityObserver();
        for (int i = 0; i < 40; i++) o.Step(.05, 0, 1, 1, 3);
        o.Step(.05, 0, 1, .5, 3);
        Assert.True(o.Active);
        for (int i = 0; i < 3; i++) o.Step(.05, 0, 1, 1, 3);
        o.Step(.05, 0, 1, .9, 3);
        for (int i = 0; i < 3; i++) o.Step(.05, 0, 1, 1, 3);
        Assert.True(o.Active);
        o.Step(.05, 0, 1, 1, 3);
        o.Step(.05, 0, 1, 1, 3);
        Assert.False(o.Active);
    }

    // F9 rules: the recovery blend's steering starts from the previous output, also when recovery
    // returns while the blend-out still decays: asked for the steering it still holds, it holds it.
    [Fact]
    public void RecoveryBlendContinuesFromTheOutput()
    {
        var b = new RaceRecoveryBlend();
        double output = 0;
        for (int i = 0; i < 20; i++) output = b.Step(.02, true, 0, .5, 0, output, 30, 1, 0, 0, 0);
        for (int i = 0; i < 5; i++) output = b.Step(.02, false, 0, 0, 0, output, 30, 1, 0, 0, 0);
        Assert.True(b.Blending && output > .1);
        Assert.Equal(output, b.Step(.02, true, 0, output, 0, output, 30, 1, 0, 0, 0), 6);
    }
}
