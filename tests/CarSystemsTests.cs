// Car systems in flight: protection and flip recovery, the terrain-kill guard, warp grounding,
// lighting, the driving HUD with its toolbar button, and the driver camera.
using System;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;
using ZalroNo;

public class CarSystemsTests
{
    const string HudIcon = "DORVOLIA driving HUD", HudTitle = "DORVOLIA  /  DRIVE";

    // The car rolled onto its roof where it stands, resting on its body, or sunk by depth.
    static void Roll(Vessel v, float depth = 0f)
    {
        Transform body = v.rootPart.transform;
        v.SetRotation(Quaternion.AngleAxis(180f, body.up) * body.rotation, true);
        float low = body.GetComponentsInChildren<Collider>().Where(c => c.enabled).Min(c => c.bounds.min.y);
        v.SetPosition(v.GetWorldPos3D() - new Vector3d(0, low + depth, 0), true);
    }
    static void Sink(Vessel v, double metres) => v.SetPosition(v.GetWorldPos3D() - new Vector3d(0, metres, 0), true);
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);

    // X1: invincible raises the part limits and restores them when off; a sunk protected car is
    // lifted back; on its roof, landed and still, "Flip upright" (event, then the HUD button once the
    // cooldown passed) sets it on its wheels; a car sunk into the ground finds no ground to flip onto.
    [Fact]
    public void ProtectionAndFlipUpright()
    {
        Vessel v = Car.Launched();
        Part body = v.rootPart;
        var protection = v.Module<KDAProtection>();
        Assert.Equal(1e9f, v.Wheel("FL").crashTolerance);
        Host.SetField(protection, "invincible", false);
        Assert.Equal((9f, 22f), (v.Wheel("FL").crashTolerance, body.breakingForce));
        Host.SetField(protection, "invincible", true);
        Sink(v, 1); Host.Frames(2);
        Assert.Equal(1, protection.TerrainRecoveries);
        Assert.Equal(.08f, body.transform.position.y, 3);

        Roll(v); Host.Seconds(.5f);
        Assert.DoesNotContain("Flip upright", Host.EventsShown(body));
        Host.Seconds(.5f);
        Host.Event(body, "Flip upright");
        Assert.Equal("Car flipped upright", Host.Messages.Last());
        Assert.Equal(1f, Vector3.Dot(-body.transform.forward, Vector3.up), 4);
        Assert.Equal(.12f, v.parts.Select(p => p.FindModuleImplementing<ModuleWheelBase>()).Where(w => w != null).Select(w => w.Wheel).Min(w => w.WheelCenter.y - w.WheelRadius), 3);
        Assert.True(v.Landed);

        Roll(v); Host.Seconds(1);
        Assert.False(Host.Click("FLIP UPRIGHT"));
        Host.Seconds(1);
        Assert.True(Host.Click("FLIP UPRIGHT"));
        Assert.Equal(2, protection.FlipCount);

        Host.SetField(protection, "invincible", false);
        Roll(v, 1); Host.Seconds(2);
        Host.Event(body, "Flip upright");
        Assert.Equal("No ground found for flip recovery", Host.Messages.Last());
        Assert.Equal(2, protection.FlipCount);
    }

    // X2: the game's kill check spares a protected car 6 m under the terrain, counts and logs it and
    // lifts the car out; an unprotected car there is destroyed.
    [Fact]
    public void TerrainKillGuard()
    {
        Vessel v = Car.Launched();
        var protection = v.Module<KDAProtection>();
        Sink(v, 6); Host.Frames(1);
        Assert.Equal(1, protection.TerrainKillsPrevented);
        Assert.Contains(Host.Log, l => l.StartsWith("[KDA Protection] Prevented protected-car terrain kill; penetration=5.570m"));
        Host.Frames(3);
        Assert.Equal(.08f, v.rootPart.transform.position.y, 3);

        Host.SetField(protection, "invincible", false);
        Sink(v, 6); Host.Frames(1);
        Assert.Contains(Host.Log, l => l.EndsWith("crashed through terrain on Kerbin"));
        Assert.True(v == null);
        Assert.Equal(1, protection.TerrainKillsPrevented);
    }

    // X3: the game's lowest point of the car counts its wheels at full droop: the wheel centres,
    // 0.12 m under the body, lowered by the kit's travel, 0.16 m standard or 0.55 m desert.
    [Fact]
    public void WarpGroundingLowestPoint()
    {
        float standard = Car.Launched().getLowestPoint();
        Part body = Car.InEditor();
        foreach (Part wheel in body.children.Where(p => p.FindModuleImplementing<KDASuspension>() != null))
            Host.SetField(wheel.FindModuleImplementing<KDASuspension>(), "suspensionKit", 2);
        float desert = Host.Launch().getLowestPoint();
        Assert.Equal((-.28f, -.67f), ((float)Math.Round(standard, 3), (float)Math.Round(desert, 3)));
    }

    // X4: the shipped KDA_VEHICLE_LIGHTS node builds the lamps and glow surfaces; headlights (event,
    // Light group) with brightness, high beams (action), indicators and hazards blink (events,
    // action), brake and reverse lamps.
    [Fact]
    public void VehicleLighting()
    {
        Vessel v = Car.Launched();
        Part body = v.rootPart;
        var lights = v.Module<KDALighting>();
        Host.Frames(20);
        Assert.Equal("5 fixture lights / 2 glow surfaces", lights.lightingStatus);
        // In the node's order: headlamp, left and right indicator, brake, reverse.
        Light[] lamp = body.GetComponentsInChildren<Light>();
        Assert.Equal(0, lights.ActiveLights);

        Host.Event(body, "Toggle headlights");
        Assert.True(lamp[0].enabled && v.ActionGroups[KSPActionGroup.Light]);
        Assert.Equal((40f, 3f, .5f), (lamp[0].range, lamp[0].intensity, lights.GlowLevel));
        Host.SetField(lights, "brightness", 2f);
        Assert.Equal(6f, lamp[0].intensity);
        lights.Actions["HighAction"].actionGroup = KSPActionGroup.Custom01;
        Host.ActionGroup(KSPActionGroup.Custom01);
        Assert.Equal((90f, 8f, 1f), (lamp[0].range, lamp[0].intensity, lights.GlowLevel));
        Host.ActionGroup(KSPActionGroup.Light);
        Assert.Equal(0, lights.ActiveLights);

        // Lit 0.44 s of each 0.8 s: 22 of 40 frames, give or take the frame that the float clock
        // puts on an edge.
        int Lit(int n) => Math.Abs(n - 22) <= 1 ? 22 : n;
        (int, int) Blink() { int l = 0, r = 0; for (int i = 0; i < 40; i++) { Host.Frames(1); l += lamp[1].enabled ? 1 : 0; r += lamp[2].enabled ? 1 : 0; } return (Lit(l), Lit(r)); }
        Host.Event(body, "Left indicator");
        Assert.Equal((22, 0), Blink());
        Host.Event(body, "Right indicator");
        Assert.Equal((0, 22), Blink());
        lights.Actions["HazardAction"].actionGroup = KSPActionGroup.Custom02;
        Host.ActionGroup(KSPActionGroup.Custom02);
        Assert.Equal((22, 22), Blink());
        Host.Event(body, "Hazard lights");
        Assert.Equal((0, 0), Blink());

        Host.Hold(KeyCode.B); Host.Frames(1);
        Assert.True(lamp[3].enabled && !lamp[4].enabled);
        Assert.Equal(1f, lights.GlowLevel);
        Host.Release(KeyCode.B);
        Host.Event(body, "Select REVERSE");
        Assert.True(lamp[4].enabled && !lamp[3].enabled);
    }

    // X5: the HUD draws the engine's readouts and state line; its buttons work the engine, driver
    // aids, drive modes, drift lock and lights; "×" and the part menu hide and show it; Reset HUD
    // position; the left button held over it locks the flight controls until released.
    [Fact]
    public void DrivingHud()
    {
        Car.InEditor();
        var saved = EditorLogic.fetch.ship.parts[0].FindModuleImplementing<DORVOLIAHud>();
        saved.hudX = 40; saved.hudY = 30;
        Vessel v = Host.Launch();
        Part body = v.rootPart;
        var hud = v.Module<DORVOLIAHud>();
        var engine = v.Module<KDAEngine>();
        var aids = v.Module<KDACarControls>();
        var sc = v.Module<KDAController>();
        var lights = v.Module<KDALighting>();
        Host.Frames(20);
        Assert.True(Host.Click("ENGINE: START"));
        Host.Hold(KeyCode.W); Host.Seconds(2);
        PartResource fuel = body.Resources["LiquidFuel"];
        foreach (string shown in new[] { engine.speedKmh.ToString("F0"), engine.gearDisplay, engine.engineRpm.ToString("F0") + " rpm",
            engine.boostBar.ToString("F2") + " bar", engine.LimiterEngaged ? "REV LIMITER" : "Running   /   FUEL " + (fuel.amount / fuel.maxAmount * 100).ToString("F0") + "%" })
            Assert.Contains(shown, Host.Drawn);
        Assert.True(engine.speedKmh > 10f);

        Host.HoldMouse(new Vector2(140, Screen.height - 130)); Host.Frames(1);
        Assert.Equal(0f, v.ctrlState.wheelThrottle);
        Host.ReleaseMouse(); Host.Frames(1);
        Assert.Equal(1f, v.ctrlState.wheelThrottle);
        Host.Release(KeyCode.W);

        float driftLock = sc.driftSteeringLock;
        var clicks = new (string, Func<bool>)[] {
            ("TCS OFF", () => !aids.TcsActive), ("TCS ON", () => aids.TcsActive), ("ABS: ON", () => !aids.absEnabled),
            ("SC: ON", () => !sc.stabilityEnabled), ("ALL ON", () => aids.absEnabled && sc.stabilityEnabled),
            ("ALL OFF", () => !aids.TcsActive && !aids.absEnabled && !sc.stabilityEnabled), ("ALL ON", () => aids.TcsActive),
            ("DRIFT", () => sc.driveMode == 3), ("+", () => sc.driftSteeringLock == driftLock + 5), ("RACE", () => sc.driveMode == 2),
            ("ROAD", () => sc.driveMode == 0), ("SPORT", () => sc.driveMode == 1),
            ("LIGHTS: OFF", () => lights.HeadlightsOn), ("LOW BEAM", () => lights.highBeams), ("HIGH BEAM", () => !lights.highBeams),
            ("<", () => lights.indicators == 1), (">", () => lights.indicators == 2), ("HAZARDS", () => lights.indicators == 3),
            ("ENGINE: STOP", () => !engine.engineRunning) };
        foreach (var (button, done) in clicks)
            Assert.True(Host.Click(button) && done(), button);

        Assert.True(Host.Click("×")); Host.Frames(1);
        Assert.DoesNotContain(HudTitle, Host.Drawn);
        Host.Event(body, "Show/hide driving HUD");
        Assert.Contains(HudTitle, Host.Drawn);
        Assert.Equal((40f, 30f), (hud.hudX, hud.hudY));
        Host.Event(body, "Reset HUD position");
        Assert.Equal(Screen.width - 465f, hud.hudX);
        Assert.InRange(hud.hudY, Screen.height - 460f, Screen.height - 380f);
    }

    // X6: the HUD's toolbar button hides and shows it and follows the part menu's toggle; with no
    // HUD on the active vessel the button is greyed out.
    [Fact]
    public void HudToolbarButton()
    {
        Vessel v = Car.Launched();
        var hud = v.Module<DORVOLIAHud>();
        ApplicationLauncherButton button = Host.ToolbarButtons.Single(b => b.texture.name == HudIcon);
        Assert.True(button.IsOn && button.IsEnabled);
        Host.Toolbar(HudIcon);
        Assert.False(hud.showHud);
        Assert.DoesNotContain(HudTitle, Host.Drawn);
        Host.Toolbar(HudIcon);
        Assert.Contains(HudTitle, Host.Drawn);
        Host.Event(v.rootPart, "Show/hide driving HUD");
        Assert.False(button.IsOn);

        Host.GoToEditor(EditorFacility.SPH);
        Host.Place("kda-coupe-FL");
        Host.Launch();
        Assert.False(Host.ToolbarButtons.Single(b => b.texture.name == HudIcon).IsEnabled);
    }

    // X7: in IVA the driver camera moves by the offsets set on the HUD's camera panel (sliders and
    // buttons), in the car's axes, and the flight camera follows; outside IVA it stops, and after
    // RESET the camera is back at the seat.
    [Fact]
    public void DriverCameraOffset()
    {
        Host.Attach(Car.InEditor(), "driver", "kda-race-seat");
        Vessel v = Host.Launch();
        var hud = v.Module<DORVOLIAHud>();
        var driver = v.rootPart.GetComponent<DORVOLIADriverCamera>();
        Kerbal kerbal = v.GetVesselCrew()[0].KerbalRef;
        CameraManager.Instance.SetCameraIVA(kerbal, true); Host.Frames(1);
        Vector3 seat = InternalCamera.Instance.transform.position;
        Assert.True(driver.Applied);

        Assert.True(Host.Click("Driver camera settings"));
        Host.Slide("Left / right", .2f); Host.Slide("Back / forward", -.3f); Host.Slide("Lower / higher", .1f);
        Host.Click("+"); Host.Frames(1);
        Assert.Equal(new Vector3(.21f, -.3f, -.1f), hud.CameraPositionBody);
        Vector3 moved = seat + InternalSpace.WorldToInternal(v.rootPart.transform.rotation) * hud.CameraPositionBody;
        Near(moved, InternalCamera.Instance.transform.position);
        Near(InternalSpace.InternalToWorld(moved), FlightCamera.fetch.transform.position);

        CameraManager.Instance.SetCameraFlight(); Host.Frames(1);
        Assert.False(driver.Applied);
        Assert.True(Host.Click("RESET"));
        CameraManager.Instance.SetCameraIVA(kerbal, true); Host.Frames(1);
        Near(seat, InternalCamera.Instance.transform.position);
    }

    // X1: flip eligibility: roof down (up dot -0.5 to -1.001), at most 0.5 m/s and 0.2 rad/s, active,
    // landed, unpacked and dry; a NaN fails.
    [Fact]
    public void FlipEligibilityRule()
    {
        bool E(double up = -1, double speed = 0, double spin = 0, bool active = true, bool landed = true, bool packed = false, bool splashed = false) =>
            FlipRecoveryCore.Eligible(active, landed, packed, splashed, up, speed, spin);
        Assert.True(E() && E(up: -.5) && E(up: -1.001) && E(speed: .5) && E(spin: .2));
        Assert.False(E(up: -.49) || E(up: -1.002) || E(speed: .51) || E(spin: .21) || E(speed: -.01) || E(spin: -.01));
        Assert.False(E(up: double.NaN) || E(speed: double.NaN) || E(spin: double.NaN));
        Assert.False(E(active: false) || E(landed: false) || E(packed: true) || E(splashed: true));
    }

    // X4: light signals: beams with the headlights, high beam only with both; brake, reverse and
    // ignition follow their inputs; indicators lit for 0.44 s of each 0.8 s, left by 1, right by 2,
    // both and the hazard by 3; an unknown name is dark.
    [Fact]
    public void LightSignalRule()
    {
        int S(string name, bool head = false, bool high = false, bool brake = false, bool reverse = false, int indicator = 0, double t = 0, bool on = false) =>
            (int)LightingCore.Signal(name, head, high, brake, reverse, indicator, t, on);
        foreach (string beam in new[] { "lowbeam", "lowhighbeam", "running", "runninglights" })
            Assert.Equal((1, 0, 0), (S(beam, head: true), S(beam, high: true), S(beam)));
        Assert.Equal((1, 0, 0), (S("highbeam", true, true), S("highbeam", true), S("highbeam", high: true)));
        Assert.Equal((1, 1, 0), (S("brake", brake: true), S("brakelights", brake: true), S("brake", reverse: true)));
        Assert.Equal((1, 0, 1, 0), (S("reverse", reverse: true), S("reverse", brake: true), S("ignitionLevel", on: true), S("ignitionLevel")));
        Assert.Equal((1, 1, 0, 0), (S("signal_L", indicator: 1), S("signal_L", indicator: 3), S("signal_L", indicator: 2), S("signal_R", indicator: 1)));
        Assert.Equal((1, 1, 0, 0), (S("signal_R", indicator: 2), S("hazard", indicator: 3), S("hazard", indicator: 1), S("hazard", indicator: 2)));
        Assert.Equal((1, 0, 1, 0), (S("signal_L", indicator: 1, t: .43), S("signal_L", indicator: 1, t: .44), S("signal_L", indicator: 1, t: .8), S("signal_L", indicator: 1, t: 1.25)));
        Assert.Equal((0, 0), (S("fog", true, true, true, true, 3, 0, true), S(null, true)));
    }
}
