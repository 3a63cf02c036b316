// The car's engine and gearbox in flight (F1-F4), their persistence (F19) and the gearbox/engine
// rules they rest on.
using System.Linq;
using UnityEngine;
using Xunit;
using ZalroNo;

public class EngineTests
{
    static string[] Shown(Vessel car) => Host.EventsShown(car.rootPart).ToArray();
    static ConfigNode EngineNode(ConfigNode parent) =>
        parent.GetNodes("PART").SelectMany(p => p.GetNodes("MODULE")).First(m => m.GetValue("name") == "KDAEngine");

    // F1: Engine ON / Engine OFF and the "Toggle engine" action switch the engine, its status and the one event shown.
    [Fact]
    public void EngineOnOffByEventsAndAction()
    {
        Car.InEditor().FindModuleImplementing<KDAEngine>().Actions["ToggleEngine"].actionGroup = KSPActionGroup.Custom01;
        Vessel car = Host.Launch();
        var engine = car.Module<KDAEngine>();
        Host.Event(car.rootPart, "Engine ON");
        Assert.True(engine.engineRunning);
        Assert.Equal("Running", engine.status);
        Assert.Contains("Engine OFF", Shown(car));
        Assert.DoesNotContain("Engine ON", Shown(car));
        Host.Event(car.rootPart, "Engine OFF");
        Assert.False(engine.engineRunning);
        Assert.Equal("Off", engine.status);
        Assert.DoesNotContain("Engine OFF", Shown(car));
        Host.ActionGroup(KSPActionGroup.Custom01);
        Assert.True(engine.engineRunning);
        Assert.Equal("Running", engine.status);
        Assert.Contains("Engine OFF", Shown(car));
    }

    // F2: R/N/D by part-menu events and an action group; Drive refused while rolling faster than 1 m/s.
    [Fact]
    public void DriveSelectorRefusedWhileMoving()
    {
        Car.InEditor().FindModuleImplementing<KDAEngine>().Actions["NeutralAction"].actionGroup = KSPActionGroup.Custom02;
        Vessel car = Host.Launch();
        var engine = car.Module<KDAEngine>();
        Host.Event(car.rootPart, "Engine ON");
        Host.Event(car.rootPart, "Select REVERSE");
        Assert.Equal(-1, engine.driveSelector);
        Assert.Equal("R", engine.gearDisplay);
        Host.Hold(KeyCode.S); Host.Seconds(1); Host.Release(KeyCode.S);
        Assert.True(car.srfSpeed > 1);
        Host.Event(car.rootPart, "Select DRIVE");
        Assert.Contains("Slow below 3.6 km/h before selecting Drive or Reverse", Host.Messages);
        Assert.Equal(-1, engine.driveSelector);
        Host.ActionGroup(KSPActionGroup.Custom02);
        Assert.Equal(0, engine.driveSelector);
        Assert.Equal("N", engine.gearDisplay);
        Host.Hold(KeyCode.B); Host.Seconds(3); Host.Release(KeyCode.B);
        Host.Event(car.rootPart, "Select DRIVE");
        Assert.Equal(1, engine.driveSelector);
        Assert.Equal("D1", engine.gearDisplay);
    }

    // F3: automatic shifts up with speed and down as it falls; manual Shift UP/DOWN override, Resume automatic, refused at the gear bound with a message; a shift asked during a burnout is dropped without a message, first gear held.
    [Fact]
    public void GearboxShiftsAutomaticManualAndBurnout()
    {
        Vessel car = Car.Launched();
        var engine = car.Module<KDAEngine>();
        Host.Event(car.rootPart, "Engine ON");
        Host.Hold(KeyCode.W); Host.Seconds(4); Host.Release(KeyCode.W);
        Assert.Equal("D3", engine.gearDisplay);
        Host.Hold(KeyCode.B); Host.Seconds(5); Host.Release(KeyCode.B);
        Assert.Equal("D1", engine.gearDisplay);

        Host.Event(car.rootPart, "Shift UP (manual)"); Host.Seconds(1);
        Assert.Equal("D2", engine.gearDisplay);
        Assert.Equal("Automatic (manual override)", engine.transmissionDisplay);
        Host.Event(car.rootPart, "Shift DOWN (manual)");
        Assert.Equal("D1", engine.gearDisplay);
        Host.Seconds(0.5f); Host.Event(car.rootPart, "Shift UP (manual)");
        Host.Event(car.rootPart, "Resume automatic shifting"); Host.Seconds(1.5f);
        Assert.Equal("D1", engine.gearDisplay);
        Assert.Equal("Automatic", engine.transmissionDisplay);
        Host.Event(car.rootPart, "Shift DOWN (manual)");
        Assert.Contains("Shift unavailable", Host.Messages.Last());

        Host.Hold(KeyCode.W); Host.Hold(KeyCode.S); Host.Frames(5);
        Assert.True(engine.BurnoutActive);
        int messages = Host.Messages.Count;
        Host.Event(car.rootPart, "Shift UP (manual)"); Host.Frames(5);
        Assert.Equal("D1", engine.gearDisplay);
        Assert.Equal(messages, Host.Messages.Count);
        Assert.Equal("Automatic", engine.transmissionDisplay);
    }

    // F4: hold W: rpm, boost, torque, speed and gear rise, fuel is drawn and charge added; Rev limiter, No driven wheels, Out of fuel.
    [Fact]
    public void EngineStepUnderThrottle()
    {
        Vessel car = Car.Launched();
        var engine = car.Module<KDAEngine>();
        PartResource fuel = car.rootPart.Resources["LiquidFuel"], charge = car.rootPart.Resources["ElectricCharge"];
        Host.Event(car.rootPart, "Engine ON");
        Host.Hold(KeyCode.W); Host.Seconds(3);
        Assert.Equal("Running", engine.status);
        Assert.InRange(engine.engineRpm, 3000f, 6500f);
        Assert.True(engine.boostBar > 0.2f && engine.torqueNm > 200f && engine.speedKmh > 50f);
        Assert.Matches("^D[2-5]$", engine.gearDisplay);
        Assert.True(fuel.amount < 45 && charge.amount > 50);

        Host.Event(car.rootPart, "Select NEUTRAL"); Host.Seconds(1);
        Assert.Equal("Rev limiter", engine.status);
        Host.Release(KeyCode.W);
        foreach (string corner in new[] { "FL", "FR", "RL", "RR" })
            Host.SetField(car.Wheel(corner).FindModuleImplementing<KDAWheelMotor>(), "motorEnabled", false);
        Assert.Equal("No driven wheels", engine.status);
        fuel.amount = 0; Host.Frames(1);
        Assert.Equal("Out of fuel", engine.status);
        Assert.False(engine.engineRunning);
    }

    // F19: tuning saved with the craft (forwardRatios, engineTorqueCurve, importedBoostCurve) survives reload and launch; a save mid-burnout keeps the earlier gear.
    [Fact]
    public void EngineTuningAndGearPersist()
    {
        var engine = Car.InEditor().FindModuleImplementing<KDAEngine>();
        Host.SetField(engine, "forwardGears", 6f);
        Host.SetField(engine, "gearSpacing", 4.5f);
        string ratios = engine.ratioSummary;
        string path = EditorLogic.fetch.SaveShip();
        ConfigNode craft = EngineNode(ConfigNode.Load(path));
        Assert.Equal(6, craft.GetValue("forwardRatios").Split(',').Length);
        Assert.Equal(new[] { "900 190", "2500 265", "4200 300", "5600 285", "6500 250" }, craft.GetNode("engineTorqueCurve").GetValues("key"));
        Assert.NotNull(craft.GetNode("importedBoostCurve"));

        Host.LoadCraft(path);
        Assert.Equal(ratios, EditorLogic.fetch.ship.parts[0].FindModuleImplementing<KDAEngine>().ratioSummary);
        Vessel car = Host.Launch();
        Assert.Equal(ratios, car.Module<KDAEngine>().ratioSummary);
        Host.Event(car.rootPart, "Engine ON");
        Host.Event(car.rootPart, "Shift UP (manual)");
        Host.Hold(KeyCode.W); Host.Hold(KeyCode.S); Host.Frames(5);
        ConfigNode flight = EngineNode(ConfigNode.Load(GamePersistence.SaveGame("persistent", "default", SaveMode.OVERWRITE)).GetNode("GAME").GetNode("FLIGHTSTATE").GetNode("VESSEL"));
        Assert.Equal(1, car.Module<KDAEngine>().selectedGear);
        Assert.Equal("2", flight.GetValue("selectedGear"));
        Assert.Equal(craft.GetValue("forwardRatios"), flight.GetValue("forwardRatios"));
        Assert.Equal(craft.GetNode("engineTorqueCurve").GetValues("key"), flight.GetNode("engineTorqueCurve").GetValues("key"));
    }

    // F2/F3 rules: Drive/Reverse refused only above 1 m/s, Neutral always; a downshift refused within 250 rpm of the limit; the full-throttle upshift point.
    [Fact]
    public void GearboxSelectionAndShiftRules()
    {
        var g = new GearboxCore();
        Assert.True(g.Select(-1, 1.0));
        Assert.False(g.Select(1, 1.01));
        Assert.Equal(-1, g.Selector);
        Assert.True(g.Select(0, 30));
        Assert.True(g.Select(1, 0.5));
        g.Gear = 2;
        Assert.False(g.RequestManualShift(-1, 462, 6500));
        Assert.Equal(2, g.Gear);
        Assert.True(g.RequestManualShift(-1, 457, 6500));
        Assert.Equal(1, g.Gear);

        var a = new GearboxCore();
        a.Step(0.02, true, 1, 0, 5990, 6500);
        Assert.Equal(1, a.Gear);
        a.Step(0.02, true, 1, 0, 6010, 6500);
        Assert.Equal(2, a.Gear);
    }

    // F4 rules: the race limiter engages at the limit and holds until 80 rpm below it; a closed-throttle coast cuts the fuel.
    [Fact]
    public void EngineLimiterAndFuelCutRules()
    {
        var e = new EngineCore { RaceLimiter = true, GearRatio = 1, FinalDrive = 1 };
        e.Step(0.02, true, 0, 6499);
        Assert.False(e.LimiterActive);
        e.Step(0.02, true, 0, 6500);
        Assert.True(e.LimiterActive);
        e.Step(0.02, true, 0, 6421);
        Assert.True(e.LimiterActive);
        e.Step(0.02, true, 0, 6419);
        Assert.False(e.LimiterActive);
        Assert.Equal(0, e.FuelRate);
        e.Step(0.02, true, 0, 1000);
        Assert.True(e.FuelRate > 0);
    }
}
