// E1-E9: the rover ECU (002_ECU) taking over a stock rover built in the SPH and launched.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ModuleWheels;
using UnityEngine;
using Xunit;
using ZalroNo.ECU;

public class EcuTests
{
    // The game's own stock parts (not the mod's): a rover body (axes as the car's: +Y forward, +Z
    // down, -X left) and a rover wheel with the stock wheel modules.
    const string StockParts = @"
PART
{
	name = roverBody
	module = Part
	title = Rover Body
	category = Ground
	mass = 0.3
	node_stack_FL = -0.8, 1, 0.2, 0, 0, 1
	node_stack_FR = 0.8, 1, 0.2, 0, 0, 1
	node_stack_ML = -0.8, 0, 0.2, 0, 0, 1
	node_stack_MR = 0.8, 0, 0.2, 0, 0, 1
	node_stack_RL = -0.8, -1, 0.2, 0, 0, 1
	node_stack_RR = 0.8, -1, 0.2, 0, 0, 1
	node_stack_RLhigh = -0.8, -1, -0.3, 0, 0, 1
	node_stack_RRhigh = 0.8, -1, -0.3, 0, 0, 1
	node_stack_top = 0, 0, -0.2, 0, 0, -1
}
PART
{
	name = roverWheel
	module = Part
	title = Rover Wheel
	category = Ground
	mass = 0.05
	MODULE
	{
		name = ModuleWheelBase
		radius = 0.3
		mass = 0.04
	}
	MODULE
	{
		name = ModuleWheelSuspension
	}
	MODULE
	{
		name = ModuleWheelSteering
	}
	MODULE
	{
		name = ModuleWheelMotor
		maxTorque = 0.3
	}
	MODULE
	{
		name = ModuleWheelBrakes
		maxBrakeTorque = 2
	}
}";

    // Boots with the stock parts installed, opens the SPH and builds the rover: the body, a wheel at
    // each node (FL, FR, RL, RR unless given), the ECU on top; the rotate tool stands each wheel and
    // the ECU upright, arrow forward. Returns the ECU part.
    static Part RoverInEditor(params string[] nodes)
    {
        string root = Harness.Boot();
        string dir = Path.Combine(root, "GameData", "Squad", "Parts", "Rover");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "rover.cfg"), StockParts);
        Host.Boot(root);
        Host.GoToEditor(EditorFacility.SPH);
        Part body = Host.Place("roverBody");
        foreach (string node in nodes.Length == 0 ? new[] { "FL", "FR", "RL", "RR" } : nodes)
            Host.Rotate(Host.Attach(body, node, "roverWheel"), new Vector3(-90f, 0f, 0f));
        Part ecu = Host.Attach(body, "top", "kda-rover-ecu");
        Host.Rotate(ecu, new Vector3(-90f, 0f, 0f));
        return ecu;
    }

    static DRALANIA Ecu(Part p) => p.FindModuleImplementing<DRALANIA>();
    static DRALANIA Ecu(Vessel v) => v.parts.Select(Ecu).First(m => m != null);
    static Part[] Wheels(Vessel v) => v.parts.Where(p => p.partInfo.name == "roverWheel").ToArray();
    static KSPWheelController Wheel(Part p) => p.FindModuleImplementing<ModuleWheelBase>().Wheel;
    static ModuleWheelSteering Steering(Part p) => p.FindModuleImplementing<ModuleWheelSteering>();
    const string TakenOver = "ECU: 2 steering / native power";

    // Holds W until the rover rolls at about the given speed, then coasts.
    static void Speed(Vessel v, float speed)
    {
        Host.Hold(KeyCode.W);
        for (int i = 0; i < 500 && v.srfSpeed < speed; i++) Host.Frames(1);
        Host.Release(KeyCode.W);
    }

    // E1: boot patches the wheel controller's OnUpdate and DoUpdateBlocks and PartModule.Save, so the ECU takes the rover over; with the hooks not ready it shows "ECU hook unavailable" and leaves the wheels native.
    [Fact]
    public void BootstrapPatchesTheHooks()
    {
        RoverInEditor();
        foreach (MethodInfo m in new[] { AccessTools.Method(typeof(KSPWheelController), "OnUpdate"), AccessTools.Method(typeof(KSPWheelController), "DoUpdateBlocks"), AccessTools.Method(typeof(PartModule), "Save") })
            Assert.Contains("ZalroNo.OptionalRoverECU", Harmony.GetPatchInfo(m).Owners);
        Vessel v = Host.Launch();
        DRALANIA ecu = Ecu(v);
        Assert.Equal(TakenOver, ecu.ecuStatus);
        FieldInfo ready = typeof(DRALANIA).Assembly.GetType("EcuHooks").GetField("Ready", BindingFlags.Static | BindingFlags.NonPublic);
        ready.SetValue(null, false);   // as a failed PatchAll leaves it
        try
        {
            Host.Seconds(0.6f);
            Assert.Equal("ECU hook unavailable", ecu.ecuStatus);
            Assert.All(Wheels(v), w => Assert.True(Steering(w).steeringEnabled));
        }
        finally { ready.SetValue(null, true); }
    }

    // E2: the part-menu event, a bound action group and the setup window's button switch the ECU; OFF gives every wheel back its native steering.
    [Fact]
    public void ToggleReleasesTheWheels()
    {
        RoverInEditor();
        Vessel v = Host.Launch();
        DRALANIA ecu = Ecu(v);
        Part[] wheels = Wheels(v);
        void Held() { Assert.False(Steering(wheels[2]).steeringEnabled); Assert.False(Steering(wheels[0]).autoSteeringAdjust); Assert.False(Wheel(wheels[0]).keyboardSteering); }
        void Native()
        {
            Assert.False(ecu.ecuEnabled);
            Assert.Equal("OFF - native rover restored", ecu.ecuStatus);
            Assert.All(wheels, w => { Assert.True(Steering(w).steeringEnabled); Assert.True(Steering(w).autoSteeringAdjust); Assert.True(Wheel(w).keyboardSteering); });
        }
        Held();
        Host.Event(ecu.part, "Toggle ECU / SC");
        Native();
        ecu.Actions["ToggleAction"].actionGroup = KSPActionGroup.Custom01;
        Host.ActionGroup(KSPActionGroup.Custom01);
        Host.Frames(1);
        Assert.Equal(TakenOver, ecu.ecuStatus);
        Held();
        Host.Event(ecu.part, "ECU setup / wheel groups");
        Assert.True(Host.Click("ECU / SC: ON"));
        Host.Frames(1);
        Native();
        Assert.Contains("ECU / SC: OFF", Host.Drawn);
    }

    // E3: the setup window lists the wheels; in the editor a group button cycles AUTO/FRONT/REAR/EXCLUDE, the hovered window locks the editor, CLOSE hides it; in flight the groups are fixed and REFRESH WHEELS releases and rescans.
    [Fact]
    public void SetupWindow()
    {
        Part part = RoverInEditor();
        Host.Event(part, "ECU setup / wheel groups");
        Assert.Contains("KDA - ROVER DRIVE-BY-WIRE ECU", Host.Drawn);
        Assert.Equal(4, Host.Drawn.Count(t => t.StartsWith("Rover Wheel #")));
        Assert.Equal(4, Host.Drawn.Count(t => t == "AUTO"));
        string[] cycle = { "AUTO", "FRONT", "REAR", "EXCLUDE" };
        for (int i = 0; i < 4; i++)
        {
            Assert.True(Host.Click(cycle[i]));
            Host.Frames(1);
            Assert.Contains(cycle[(i + 1) % 4], Host.Drawn);
        }
        Assert.Equal(4, Host.Drawn.Count(t => t == "AUTO"));
        try
        {
            Input.mousePosition = new Vector3(500f, Screen.height - 300f, 0f);
            Host.Frames(1);
            Assert.True(InputLockManager.IsLocked(ControlTypes.EDITOR_LOCK));
        }
        finally { Input.mousePosition = Vector3.zero; }
        Host.Frames(1);
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_LOCK));
        Assert.True(Host.Click("CLOSE"));
        Host.Frames(1);
        Assert.DoesNotContain("KDA - ROVER DRIVE-BY-WIRE ECU", Host.Drawn);

        Vessel v = Host.Launch();
        Host.Event(Ecu(v).part, "ECU setup / wheel groups");
        Assert.Contains(Host.Drawn, t => t.StartsWith(TakenOver + "\nWheel groups are editor-only."));
        Assert.False(Host.Click("AUTO"));
        ModuleWheelSteering rear = Steering(Wheels(v)[2]);
        Assert.True(Host.Click("REFRESH WHEELS"));
        Assert.True(rear.steeringEnabled);
        Host.Frames(1);
        Assert.False(rear.steeringEnabled);
    }

    // E4: a wheel's group set in the editor is saved with the craft as an ECU_WHEEL node and loaded at launch: the front-left wheel set REAR leaves no left steering wheel.
    [Fact]
    public void WheelGroupsSavedAndLoaded()
    {
        Part part = RoverInEditor();
        Host.Event(part, "ECU setup / wheel groups");
        Assert.True(Host.Click("AUTO"));
        Assert.True(Host.Click("FRONT"));
        Vessel v = Host.Launch();
        ConfigNode craft = ConfigNode.Load(Directory.GetFiles(ShipConstruction.GetCurrentGameShipsPathFor(EditorFacility.SPH), "*.craft").Single());
        ConfigNode saved = craft.GetNodes("PART").SelectMany(p => p.GetNodes("MODULE")).Single(m => m.GetValue("name") == "DRALANIA");
        Assert.Contains(saved.GetNodes("ECU_WHEEL"), n => n.GetValue("craftId") == Wheels(v)[0].craftID.ToString() && n.GetValue("group") == "2");
        Assert.Equal("Choose one front steering wheel on each side", Ecu(v).ecuStatus);
        Assert.True(Steering(Wheels(v)[2]).steeringEnabled);
    }

    // E5: the scan takes over a four-wheel rover and gives up, leaving the wheels native, to an ECU mounted before it, on a KDA car, and with fewer than four wheels.
    [Fact]
    public void TakeoverScan()
    {
        Part first = RoverInEditor();
        Host.Attach(first, "attach", "kda-rover-ecu");
        Vessel v = Host.Launch();
        DRALANIA[] ecus = v.parts.Select(Ecu).Where(m => m != null).ToArray();
        Assert.Equal(TakenOver, ecus[0].ecuStatus);
        Assert.Equal("Standby - another ECU owns this rover", ecus[1].ecuStatus);

        Host.Attach(Car.InEditor(), "attach", "kda-rover-ecu");
        Assert.Equal("Existing KDA car - ECU bypassed", Ecu(Host.Launch()).ecuStatus);

        RoverInEditor("FL", "FR", "RL");
        v = Host.Launch();
        Assert.Equal("Requires at least four stock rover wheels", Ecu(v).ecuStatus);
        Assert.All(Wheels(v), w => Assert.True(Wheel(w).keyboardSteering));
    }

    // E6: rolling on six wheels (the middle axle turns the rover tighter than the ECU's end-to-end wheelbase expects), the ECU bounds the driver's steer and steers only the front pair through the wheel controller; with adaptive steering off, yaw stability countersteers and brakes the outer front wheel; with both off the full lock passes.
    [Fact]
    public void AdaptiveSteeringAndYawStability()
    {
        RoverInEditor("FL", "FR", "ML", "MR", "RL", "RR");
        Vessel v = Host.Launch();
        DRALANIA ecu = Ecu(v);
        KSPWheelController[] w = Wheels(v).Select(Wheel).ToArray();
        Speed(v, 6f);
        Host.Hold(KeyCode.A);
        Host.Seconds(1f);
        float steer = v.ctrlState.wheelSteer;
        Assert.InRange(steer, 0.3f, 0.7f);
        Assert.False(w[0].keyboardSteering);
        Assert.Equal(40f, w[0].steeringResponse);
        Assert.Equal(-30f * steer, w[0].currentState.steerAngle, 2);
        Assert.All(w.Skip(2), x => Assert.Equal(0f, x.currentState.steerAngle));

        Host.SetField(ecu, "adaptiveSteering", false);
        float[] brake = new float[6];
        for (int i = 0; i < 50; i++) { Host.Frames(1); for (int j = 0; j < 6; j++) brake[j] = Math.Max(brake[j], w[j].brakeState); }
        Assert.InRange(v.ctrlState.wheelSteer, steer + 0.1f, 0.95f);
        Assert.True(brake[1] > 0.005f);
        Assert.Equal(0f, brake[0] + brake.Skip(2).Sum());

        Host.SetField(ecu, "yawStability", false);
        Host.Frames(5);
        Assert.Equal(1f, v.ctrlState.wheelSteer);
        Assert.Equal(-30f, w[0].currentState.steerAngle, 3);
        Host.Release(KeyCode.A);
    }

    // E7: each physics step the wheel brakes with the ECU's command, the native input back after it: a traction brake on wheels spun on low grip, ABS releasing wheels locked under B, and the front brakes eased while the rover stands nose-down with its rear wheels off the ground.
    [Fact]
    public void BrakeAids()
    {
        RoverInEditor();
        foreach (Part p in EditorLogic.fetch.ship.parts.Where(p => p.partInfo.name == "roverWheel"))
            Host.SetField(p.FindModuleImplementing<ModuleWheelBase>(), "frictionMultiplier", 0.5f);
        Vessel v = Host.Launch();
        KSPWheelController[] w = Wheels(v).Select(Wheel).ToArray();
        Host.Hold(KeyCode.W);
        Host.Seconds(0.5f);
        Assert.All(w, x => { Assert.InRange(x.brakeState, 0.03f, 0.12f); Assert.Equal(0f, x.brakeInput); });
        Speed(v, 5f);
        Host.Hold(KeyCode.B);
        float[] least = { 1f, 1f, 1f, 1f };
        for (int i = 0; i < 10; i++) { Host.Frames(1); for (int j = 0; j < 4; j++) least[j] = Math.Min(least[j], w[j].brakeState); }
        Assert.All(least, b => Assert.True(b < 0.1f));
        Assert.All(w, x => Assert.Equal(1f, x.brakeInput));
        Host.Release(KeyCode.B);

        // The ECU tilted 5° nose-down on a rover whose rear pair, mounted high, hangs free.
        Part part = RoverInEditor("FL", "FR", "RLhigh", "RRhigh");
        Host.Rotate(part, new Vector3(5f, 0f, 0f));
        v = Host.Launch();
        DRALANIA ecu = Ecu(v);
        w = Wheels(v).Select(Wheel).ToArray();
        Assert.False(w[2].IsGrounded);
        Speed(v, 4f);
        Host.Hold(KeyCode.B);
        Host.Frames(10);
        Assert.Equal("Early nose-dive relief", ecu.addonPitchStatus);
        Assert.InRange(ecu.addonBrakeScale, 0.1f, 0.2f);
        Assert.Equal(ecu.addonBrakeScale, w[0].brakeState, 3);
        Assert.Equal(1f, w[0].brakeInput);
        Host.Release(KeyCode.B);
    }

    // E8: saving the game while the ECU holds the wheels writes their native steering values, not the ECU's.
    [Fact]
    public void SaveKeepsNativeSteering()
    {
        RoverInEditor();
        Vessel v = Host.Launch();
        Part[] wheels = Wheels(v);
        Assert.False(Steering(wheels[2]).steeringEnabled);
        Assert.False(Steering(wheels[0]).autoSteeringAdjust);
        string path = GamePersistence.SaveGame("quicksave", HighLogic.SaveFolder, SaveMode.OVERWRITE);
        ConfigNode[] parts = ConfigNode.Load(path).GetNode("GAME").GetNode("FLIGHTSTATE").GetNode("VESSEL").GetNodes("PART");
        ConfigNode Saved(Part p) => parts[v.parts.IndexOf(p)].GetNodes("MODULE").Single(m => m.GetValue("name") == "ModuleWheelSteering");
        Assert.Equal("True", Saved(wheels[2]).GetValue("steeringEnabled"));
        Assert.Equal("True", Saved(wheels[0]).GetValue("autoSteeringAdjust"));
    }

    // E9: a fault inside the ECU's steering hook (a wheel left without its inoperable-systems list) hands the rover back: wheels native, the ECU switched off, its status and the error logged.
    [Fact]
    public void FaultFallsBackToNative()
    {
        RoverInEditor();
        Vessel v = Host.Launch();
        DRALANIA ecu = Ecu(v);
        Part[] wheels = Wheels(v);
        wheels[0].FindModuleImplementing<ModuleWheelBase>().InopSystems = null;
        Host.Frames(1);
        Assert.False(ecu.ecuEnabled);
        Assert.Equal("ECU steering error - native rover restored", ecu.ecuStatus);
        Assert.Contains(Host.Log, l => l.StartsWith("[ERR] [KDA ECU] System.NullReferenceException"));
        Assert.All(wheels, w => { Assert.True(Steering(w).steeringEnabled); Assert.True(Wheel(w).keyboardSteering); });
    }

    // E5 rules: the front pair is the furthest-forward steering wheel on each side of the centre; FRONT qualifies behind the centre, REAR, EXCLUDE and non-steering wheels never, and EXCLUDE wheels leave the centre alone; inputs are cleaned and the cornering budget bounded.
    [Fact]
    public void FrontPairAndBudgetRules()
    {
        WheelPoint P(double x, double z, int group = 0) => new WheelPoint { X = x, Z = z, Group = group, CanSteer = true };
        WheelPoint[] Rover(params WheelPoint[] more) => new[] { P(-.8, 1), P(.8, 1), P(-.8, -1), P(.8, -1) }.Concat(more).ToArray();
        Assert.Equal(new[] { 0, 1 }, EcuCore.FrontPair(Rover(P(-.8, 0), P(.8, 0))));
        WheelPoint[] w = Rover();
        w[0].Group = 2;
        Assert.Equal(new[] { -1, 1 }, EcuCore.FrontPair(w));
        w[0].Group = 0; w[0].CanSteer = false;
        Assert.Equal(new[] { -1, 1 }, EcuCore.FrontPair(w));
        w = Rover(P(0, 5, 3));
        w[0].Group = 3; w[2].Group = 1;
        Assert.Equal(new[] { 2, 1 }, EcuCore.FrontPair(w));

        Assert.Equal(7, EcuCore.Clean(double.NaN, 7, 0, 1));
        Assert.Equal(1, EcuCore.Clean(5, 7, 0, 1));
        Assert.Equal(.78, EcuCore.Budget(120, 1.2, .6), 6);
        Assert.Equal(.15 * 1.6, EcuCore.Budget(500, .2, 2), 6);
    }

    // E6 rules: below 4 m/s or airborne the driver's steer passes; adaptive steering bounds it to the cornering budget's share of the lock, scaled by the assistance; yaw stability countersteers only a yaw beyond the steer's own and reports the excess, which brakes the outer front wheel (Unstable up to 0.12, Normal 0.04); the traction brake by profile.
    [Fact]
    public void SteeringAndBrakeAidRules()
    {
        AddonSteering s = null;
        double Run(bool adaptive, bool yawAid, double strength, double raw, double speed, double yaw)
        {
            s = new AddonSteering(); double r = 0;
            for (int i = 0; i < 100; i++) r = s.Step(.02, 0, adaptive, yawAid, strength, raw, speed, 30, 2.5, 9.81, 0, yaw, 0, 0, 1, true);
            return r;
        }
        Assert.Equal(.8, Run(true, true, 1, .8, 3, -1.5));
        Assert.Equal(.8, s.Step(.02, 0, true, true, 1, .8, 20, 30, 2.5, 9.81, 0, -1.5, 0, 0, 1, false));
        Assert.Equal(.117, Run(true, false, 1, 1, 20, 0), 3);
        Assert.Equal(.558, Run(true, false, .5, 1, 20, 0), 3);
        Assert.Equal(.3, Run(false, true, 1, .3, 10, -.6), 3);
        Assert.InRange(Run(false, true, 1, .3, 10, -1.5), .05, .15);
        Assert.Equal(-.687, s.YawError, 3);
        Assert.Equal(.12, AddonProfile.YawBrake(0, s.YawError, .8, true), 6);
        Assert.Equal(.04, AddonProfile.YawBrake(1, s.YawError, .8, true), 6);
        Assert.Equal(0, AddonProfile.YawBrake(0, s.YawError, -.8, true));
        Assert.Equal(0, AddonProfile.YawBrake(0, s.YawError, .8, false));
        Assert.Equal(.068, AddonProfile.TractionBrake(0, 10, 12, true), 6);
        Assert.Equal(.06, AddonProfile.TractionBrake(1, 10, 12, true), 6);
    }

    // E7 rules: the pitch guard eases the front brakes only while braking above 2 m/s with front contact; Unstable acts early on a rear-load drop with the nose down, Normal only on a fully unloaded rear; the easing holds briefly after the signs clear, then recovers slowly.
    [Fact]
    public void PitchGuardRules()
    {
        var g = new AddonPitchGuard();
        double Run(int steps, int profile, double brake, double speed, double nose, double rear, bool unloaded, bool front = true)
        {
            double scale = 0;
            for (int i = 0; i < steps; i++) scale = g.Step(.02, profile, brake, speed, nose, 0, rear, .5, unloaded, front);
            return scale;
        }
        Assert.Equal(.312, Run(30, 0, 1, 10, 2, .2, false), 3);
        Assert.InRange(Run(5, 0, 1, 10, 0, .5, false), .3, .4);
        Assert.InRange(Run(20, 0, 1, 10, 0, .5, false), .7, .75);
        Run(30, 0, 1, 10, 2, .2, false);
        Assert.Equal(1, Run(1, 0, 0, 10, 2, .2, false));
        Run(30, 0, 1, 10, 2, .2, false);
        Assert.Equal(1, Run(1, 0, 1, 1, 2, .2, false));
        Run(30, 0, 1, 10, 2, .2, false);
        Assert.Equal(1, Run(1, 0, 1, 10, 2, .2, false, false));
        Assert.Equal(1, Run(30, 1, 1, 10, 2, .2, false));
        Assert.Equal(.6675, Run(30, 1, 1, 10, 5, .2, true), 3);
    }
}
