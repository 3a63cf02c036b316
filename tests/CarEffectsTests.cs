// Car systems in flight (X8-X13): telemetry, engine audio, afterfire and exhaust, tire smoke, the
// cockpit screens and steering wheel, the suspension visuals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ZalroNo;

static class GroundBlastFxSession
{
    // The test run is one game session, and the tire smoke looks for GroundBlastFx once per
    // session, when the first car's smoke starts, whichever test launches it: the session starts
    // with GroundBlastFx loaded, as for a player who has it installed.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Load() => System.Reflection.Assembly.LoadFrom(Dll());
    internal static string Dll() => Directory.GetFiles(Path.Combine(Harness.Repo, "stubs", "GroundBlastFx", "bin"), "GroundBlastFx.dll", SearchOption.AllDirectories)[0];
}

public class CarEffectsTests
{
    static Vessel Running(Vessel v)
    {
        Host.Event(v.rootPart, "Engine ON");
        Host.Event(v.rootPart, "Select DRIVE");
        return v;
    }

    // A finished log's summary, once the writer thread has written it.
    static string[] Summary(string folder)
    {
        string path = Path.Combine(folder, "summary.txt");
        for (int i = 0; i < 100 && !File.Exists(path); i++) System.Threading.Thread.Sleep(50);
        System.Threading.Thread.Sleep(100);
        return File.ReadAllLines(path);
    }

    // X8: RECORD, MARK and STOP RECORDING on the HUD write the telemetry folder under the game's
    // root: setup, README, one CSV row per fixed step holding the car's values, the marker and
    // the summary; a second recording stops itself when the player switches to another vessel.
    [Fact]
    public void TelemetryRecordMarkStop()
    {
        Vessel v = Running(Car.Launched());
        var engine = v.Module<KDAEngine>();
        var telemetry = v.rootPart.GetComponent<KDATelemetry>();
        Assert.True(Host.Click("RECORD"));
        Host.Hold(KeyCode.W); Host.Seconds(1);
        Assert.True(Host.Click("MARK"));
        Host.Seconds(1);
        double speed = v.srfSpeed;
        Assert.True(Host.Click("STOP RECORDING"));
        string folder = telemetry.Folder;
        Assert.Equal(Path.Combine(Host.Root, "KDATelemetry"), Path.GetDirectoryName(folder));
        Assert.Equal("Stop reason: HUD stop", Summary(folder)[0]);
        Assert.Contains("vessel = " + v.vesselName, File.ReadAllLines(Path.Combine(folder, "setup.cfg")));
        Assert.StartsWith("KDA driving telemetry schema 10", File.ReadAllText(Path.Combine(folder, "README.txt")));
        string[] rows = File.ReadAllLines(Path.Combine(folder, "vehicle.csv"));
        Assert.Equal(telemetry.Samples + 1, rows.Length);
        string[] header = rows[0].Split(','), last = rows[rows.Length - 1].Split(',');
        string Column(string name) => last[Array.IndexOf(header, name)];
        Assert.Equal(engine.engineRpm.ToString("R"), Column("rpm"));
        Assert.Equal(engine.selectedGear.ToString(), Column("gear"));
        Assert.Equal(speed * 3.6, double.Parse(Column("speed_kmh")), 3);
        Assert.Equal(4 * telemetry.Samples + 1, File.ReadAllLines(Path.Combine(folder, "wheels.csv")).Length);
        Assert.Equal(new[] { "START", "MARK", "STOP" }, File.ReadAllLines(Path.Combine(folder, "events.csv")).Skip(1).Select(l => l.Split(',')[1]));
        Assert.Contains("Saved " + telemetry.Samples + " samples", Host.Drawn);

        // Another vessel parked in the scene; the focus key (]) switches to it.
        FlightGlobals.Vessels.Add(new GameObject("parked rover").AddComponent<Vessel>());
        Assert.True(Host.Click("RECORD"));
        Assert.True(telemetry.Recording);
        Host.Press(KeyCode.RightBracket);
        Assert.False(telemetry.Recording);
        Assert.Equal("Stop reason: Vessel/scene changed", Summary(telemetry.Folder)[0]);
    }

    // The engine rpm at which each one-second placeholder loop of the bank plays at pitch 1.
    static readonly double[] LoopRpm = { 600, 960, 1560, 2520, 3840, 5880, 8640, 12480 };

    // X9: the engine's voices play the shipped bank's loops pitched by the engine rpm, the turbo
    // whistle follows the rotor, and lifting off with boost fires the blow-off valve.
    [Fact]
    public void EngineAudio()
    {
        Vessel v = Running(Car.Launched());
        var engine = v.Module<KDAEngine>();
        var audio = v.Module<KDAAudio>();
        AudioSource[] voices = v.rootPart.transform.Find("KDA hybrid combustion").GetComponents<AudioSource>();
        AudioSource[] effects = v.rootPart.transform.Find("KDA hybrid detail").GetComponents<AudioSource>();
        AudioSource turbo = effects.Single(s => s.clip.name == "KDAVehicles/Sounds/kda_turbo"), bov = effects.Single(s => s.clip.name == "KDAVehicles/Sounds/kda_bov");
        void Pitched(double tolerance)
        {
            AudioSource[] playing = voices.Where(s => s.isPlaying).ToArray();
            Assert.Equal(6, playing.Count(s => s.volume > .01f));
            foreach (AudioSource s in playing)
            {
                Assert.StartsWith("KDAVehicles/Sounds/Hybrid/stems/i4/", s.clip.name);
                int series = int.Parse(Regex.Match(s.clip.name, @"rpm_(\d)_\d$").Groups[1].Value);
                Assert.InRange(s.pitch * LoopRpm[series] / engine.engineRpm, 1 - tolerance, 1 + tolerance);
            }
        }
        Host.Seconds(2);
        Pitched(.001);
        Host.Hold(KeyCode.W); Host.Seconds(3);
        Pitched(.03);
        Assert.True(turbo.isPlaying);
        Assert.Equal(.65f + engine.TurboRotor * .95f, turbo.pitch, 4);
        int blowOffs = audio.BovEvents, shots = bov.OneShots;
        Assert.True(engine.boostBar > .3f);
        Host.Release(KeyCode.W); Host.Frames(3);
        Assert.True(audio.BovEvents > blowOffs && bov.OneShots > shots);
    }

    // X9: only the four cars nearest the camera are heard (here four bodies riding on the car,
    // nearer the flight camera than its root); a voice whose bank is not installed is logged and
    // stays silent.
    [Fact]
    public void AudibleCarLimitAndMissingBank()
    {
        Part body = Car.InEditor();
        Part[] riders = Enumerable.Range(0, 4).Select(_ => Host.Attach(body, "attach", Car.Body)).ToArray();
        Host.SetField(riders[0].FindModuleImplementing<KDAAudio>(), "engineVoice", 9);
        Vessel v = Host.Launch();
        Part[] bodies = v.parts.Where(p => p.partInfo.name == Car.Body).ToArray();
        foreach (Part p in bodies) Host.Event(p, "Engine ON");
        Host.Seconds(1);
        Assert.Equal(4, KDAHybridAudio.AudibleCars);
        Assert.Equal(new[] { false, false, true, true, true }, bodies.Select(p => p.FindModuleImplementing<KDAAudio>().LoopsPlaying));
        Assert.Contains(Host.Log, l => l.StartsWith("[ERR] [KDA Hybrid Audio] Missing shared v12 bank."));
    }

    static ParticleSystem Flames(Vessel v) => v.rootPart.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "DORVOLIA exhaust flame");
    static Color FirstColour(ParticleSystem p) => p.colorOverLifetime.color.gradient.colorKeys[0].color;

    // X10: lifting off at high rpm pops in the exhaust: the pop counts, plays its sound and throws
    // a burst from the integrated outlet; a nitrous shot burns blue; the Flame tune keeps a plume
    // burning while the throttle is open.
    [Fact]
    public void AfterfireAndExhaustFlames()
    {
        Car.InEditor();
        Host.SetField(EditorLogic.fetch.ship.parts[0].FindModuleImplementing<KDAEngine>(), "nitrousKit", 1);
        Vessel v = Running(Host.Launch());
        var engine = v.Module<KDAEngine>();
        var exhaust = v.Module<DORVOLIAExhaust>();
        ParticleSystem flames = Flames(v);
        Assert.True((flames.transform.position - v.rootPart.transform.TransformPoint(new Vector3(.45f, -2.15f, .25f))).magnitude < 1e-4f);
        Host.Hold(KeyCode.W); Host.Seconds(3);
        KDAAfterfire afterfire = engine.Afterfire;
        Assert.Equal((0, 0), (afterfire.Serial, exhaust.ParticleCount));
        Host.Release(KeyCode.W);
        for (int i = 0; i < 10 && afterfire.Serial == 0; i++) Host.Frames(1);
        Host.Frames(1);
        Assert.Equal((1, 1, 1), (afterfire.Serial, afterfire.SoundEvents, exhaust.FlameEvents));
        Assert.Equal(1, v.rootPart.GetComponents<AudioSource>().Sum(s => s.OneShots));
        Assert.Equal(afterfire.Bang ? 16 : 12, exhaust.ParticleCount);
        Assert.Equal(new Color(.25f, .45f, 1), FirstColour(flames));

        Host.Hold(KeyCode.W); Host.Seconds(1);
        Host.Hold(KeyCode.N); Host.Seconds(.5f);
        Assert.True(engine.NitrousActive);
        Assert.Equal(new Color(.6f, .9f, 1), FirstColour(flames));
        Assert.True(exhaust.ParticleCount > 5);
        Host.Release(KeyCode.N); Host.Release(KeyCode.W);

        Car.InEditor();
        Host.SetField(EditorLogic.fetch.ship.parts[0].FindModuleImplementing<KDAEngine>(), "afterfireTune", 2);
        v = Running(Host.Launch());
        exhaust = v.Module<DORVOLIAExhaust>();
        Host.Hold(KeyCode.W); Host.Seconds(2);
        Assert.True(v.Module<KDAEngine>().Afterfire.FlamePlume > .9f);
        Assert.Equal(new Color(1, .95f, .6f), FirstColour(Flames(v)));
        int events = exhaust.FlameEvents;
        Host.Seconds(.5f);
        Assert.True(exhaust.FlameEvents > events + 10 && exhaust.ParticleCount > 5);
    }

    // X11: a burnout smokes the spinning rear tires, not the held front ones, and heats them (the
    // "Smoke tire temp" field); the smoke drifts with GroundBlastFx's wind (toward +X, heading 90°
    // in its settings); a slide smokes the front tires.
    [Fact]
    public void TireSmoke()
    {
        string root = Harness.Boot();
        string plugins = Path.Combine(root, "GameData", "GroundBlastFx", "Plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(GroundBlastFxSession.Dll(), Path.Combine(plugins, "GroundBlastFx.dll"));
        Host.Boot(root);
        Host.GoToEditor(EditorFacility.SPH);
        Car.Build();
        Vessel v = Running(Host.Launch());
        Host.Event(v.rootPart, "Disable all driver aids");
        KDATireSmoke[] smoke = new[] { "FL", "FR", "RL", "RR" }.Select(c => v.Wheel(c).FindModuleImplementing<KDATireSmoke>()).ToArray();
        Host.Hold(KeyCode.W); Host.Hold(KeyCode.S); Host.Seconds(3);
        Assert.Equal(new[] { false, false, true, true }, smoke.Select(s => s.EmittedCount > 100 && s.ParticleCount == s.EmittedCount));
        Assert.Equal(new[] { false, false, true, true }, smoke.Select(s => s.smokeTireTemperature > 50f));

        Host.Release(KeyCode.S); Host.Seconds(2);
        var puffs = new ParticleSystem.Particle[1000];
        int n = smoke[2].GetComponentInChildren<ParticleSystem>().GetParticles(puffs);
        Assert.True(puffs.Take(n).Average(p => p.velocity.x) > .2f);
        Assert.Equal(0, smoke[0].EmittedCount);
        Host.Hold(KeyCode.A); Host.Seconds(1.5f);
        Assert.True(smoke[0].EmittedCount > 10);
    }

    // The text drawn on the cockpit screen from (x, y), counted from the top left, in cells of the
    // given size, read with the screen's own 5x7 font up to the first blank cell.
    static string ScreenText(Color32[] pixels, int x, int y, int cell)
    {
        var font = (Dictionary<char, string>)typeof(DORVOLIAInterior).Assembly.GetType("CockpitRaster").GetField("Font", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        string text = "";
        for (; ; x += 6 * cell)
        {
            string glyph = string.Concat(Enumerable.Range(0, 35).Select(i => pixels[(255 - y - i / 5 * cell - cell / 2) * 512 + x + i % 5 * cell + cell / 2].r > 150 ? '1' : '0'));
            if (!glyph.Contains('1')) return text;
            text += font.Single(f => f.Value == glyph).Key;
        }
    }

    // X12: the dash screen shows the engine's rpm (bar and number), the speed and the gear, drawn
    // into its texture; the steering wheel named by DORVOLIA_VEHICLE_INTERIOR turns with the front
    // wheels; in the driver's view the interior carries copies of both, and the steering column
    // prop turns with the steering; the cut-out windscreen gets its shadow-casting depth copy.
    [Fact]
    public void CockpitScreensAndSteeringWheel()
    {
        Car.InEditor();
        Vessel v = Running(Host.Launch());
        Part seat = v.parts.Single(p => p.partInfo.name == "kda-race-seat");
        var engine = v.Module<KDAEngine>();
        var interior = v.Module<DORVOLIAInterior>();
        Host.Event(v.rootPart, "SC DISABLE");
        Host.Hold(KeyCode.W); Host.Seconds(2);
        for (int draws = interior.DrawCount; interior.DrawCount == draws;) Host.Frames(1);
        Color32[] screen = interior.DisplayTexture.GetPixels32();
        Assert.Equal(Mathf.RoundToInt(engine.speedKmh).ToString(), ScreenText(screen, 20, 60, 10));
        Assert.Equal(Mathf.RoundToInt(engine.engineRpm).ToString(), ScreenText(screen, 20, 185, 3));
        Assert.Equal(engine.gearDisplay, ScreenText(screen, 366, 82, 7));
        // The rpm bar's unlit segments are dim grey (36, 52, 62).
        Assert.Equal(Enumerable.Range(0, 24).Count(i => i / 24f < engine.engineRpm / engine.revLimitRpm), Enumerable.Range(0, 24).Count(i => screen[(255 - 26) * 512 + 96 + i * 16].b != 62));
        Material dash = v.rootPart.FindModelTransform("abscreen_dash").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Same(interior.DisplayTexture, dash.GetTexture("_Emissive"));

        Host.Event(seat, "Enter driver view");
        Host.Hold(KeyCode.A); Host.Seconds(1);
        KSPWheelController fl = v.Wheel("FL").FindModuleImplementing<ModuleWheelBase>().Wheel;
        Assert.Equal(fl.maxSteerAngle, -fl.currentState.steerAngle, 3);
        Assert.Equal(-360f, interior.SteeringDegrees, 2);
        Transform wheel = v.rootPart.FindModelTransform("steeringWheel");
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(interior.SteeringDegrees, Vector3.up), wheel.localRotation) < .01f);
        Transform iva = seat.internalModel.transform.Find("DORVOLIA live cockpit IVA");
        Assert.True(interior.IvaVisible);
        Assert.True(Quaternion.Angle(Quaternion.Inverse(v.rootPart.transform.rotation) * wheel.rotation, iva.Find("DORVOLIA IVA steering wheel").localRotation) < .01f);
        Assert.Same(dash, iva.Find("DORVOLIA IVA live display").GetComponent<MeshRenderer>().sharedMaterial);
        Transform column = seat.internalModel.props.Single().FindModelTransform("SteeringTurn");
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(540f * v.ctrlState.wheelSteer, Vector3.up), column.localRotation) < .01f);

        MeshRenderer depth = v.rootPart.FindModelTransform("windscreen").Find("KDA masked exterior depth").GetComponent<MeshRenderer>();
        Assert.Equal("KDA masked depth windscreen", depth.sharedMaterial.name);
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, depth.shadowCastingMode);
    }

    // X13: each wheel's shock follows its travel: a kerb under the left wheels lifts the front
    // shock's moving end by the wheel's rise; the long-travel (Rally) kit on the rear axle draws the
    // articulated rig instead, its lower pivot on the wheel hub.
    [Fact]
    public void SuspensionVisualsFollowTravel()
    {
        Part body = Car.InEditor();
        Host.SetField(body.children.First(p => p.partInfo.name == "kda-coupe-RL").FindModuleImplementing<KDASuspension>(), "suspensionKit", 1);
        Vessel v = Host.Launch();
        Host.Frames(10);
        Transform shock = v.rootPart.FindModelTransform("shockFL"), frame = shock.parent, bone = frame.Find("shockFL_travel");
        Transform pivot = v.Wheel("FL").FindModelTransform("suspensionPivot");
        Assert.True(shock.GetComponentInChildren<SkinnedMeshRenderer>().enabled && !shock.GetComponent<MeshRenderer>().enabled);
        Assert.Equal(0f, bone.localPosition.z, 3);
        var kerb = new GameObject("kerb").AddComponent<BoxCollider>();
        kerb.transform.position = new Vector3(.78f, .025f, 0f); kerb.size = new Vector3(.5f, .05f, 10f);
        Host.Frames(10);
        Assert.Equal(-.05f, bone.localPosition.z, 2);
        Assert.Equal(frame.InverseTransformPoint(pivot.position).z - .12f, bone.localPosition.z, 3);

        Transform rig = frame.Find("KDA Rally articulated suspension");
        Vector3 hub = frame.InverseTransformPoint(v.Wheel("RL").FindModelTransform("suspensionPivot").position);
        Assert.True((rig.Find("Lower pivot").localPosition - (hub + new Vector3(-.06f, 0f, .07f))).magnitude < 1e-4f);
        Assert.False(v.rootPart.FindModelTransform("shockRL").GetComponentInChildren<SkinnedMeshRenderer>().enabled);
    }
}

public class CarEffectsRuleTests
{
    // X8 rules: CSV values are written in the invariant culture whatever the player's, booleans as
    // 1/0, null blank, and a field holding a comma or quote is quoted with inner quotes doubled.
    [Fact]
    public void TelemetryCsvRows()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal("1.5,2.25,1,,\"a,b\",\"say \"\"hi\"\"\"\n", TelemetryCsv.Row(1.5f, 2.25, true, null, "a,b", "say \"hi\"")); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    // X9 rules: the band keeps a boundary rpm low and stops at the last pair of loops; the blend
    // within it is clamped; the voice is picked by menu choice or read from the layout or engine
    // name (a bare V8 is cross-plane, unknown layouts fall back to i4); pitch is clamped to 0.4-2.
    [Fact]
    public void HybridVoiceRules()
    {
        Assert.Equal(new[] { 0, 1, 2, 6 }, new double[] { 100, 2000, 2001, 30000 }.Select(r => HybridAudioCore.Band(r)));
        Assert.Equal(1000.0 / 1200, HybridAudioCore.Blend(3000, 2), 9);
        Assert.Equal(1, HybridAudioCore.Blend(20000, 6));
        Assert.Equal(new[] { "v8_cross", "boxer4", "i6", "boxer6", "i4", "i4", "v8_flat" },
            new[] { ("", "5.0L V8"), ("Boxer 4", ""), ("I-6", ""), ("", "F6 twin"), ("", "AV8R"), ("V7", ""), ("", "V8") }.Select((t, i) => HybridAudioCore.Resolve(t.Item1, t.Item2, i == 6 ? 7 : 0)));
        Assert.Equal(new[] { 1.5, 2, .4 }, new double[] { 900, 5000, 100 }.Select(r => HybridAudioCore.Pitch(r, 0, 44100, 44100)));
    }

    // X10 rules: pops need a lift from above 0.3 to below 0.1 throttle over 3500 rpm (the first
    // step only records), then come while the 1.8 s overrun window lasts, 0.45 s apart; a
    // downshift over 3000 rpm pops, an upshift does not; the tuned modes pop more often.
    [Fact]
    public void PopTriggers()
    {
        var c = new ExhaustCore();
        Assert.False(c.Step(.02, true, 1, 4000, 0, 3, false, 0, 0));
        Assert.False(c.Step(.02, true, 0, 3400, 0, 3, false, 0, 0));
        Assert.False(c.Step(.02, true, 1, 4000, 0, 3, false, 0, 0));
        Assert.True(c.Step(.02, true, 0, 4000, 0, 3, false, 0, 0));
        Assert.Equal(3, Enumerable.Range(0, 25).Count(i => c.Step(i == 0 ? .02 : .1, true, 0, 4000, 0, 3, false, 0, 0)));

        c = new ExhaustCore();
        c.Step(.02, true, .5, 3500, 0, 3, false, 0, 0);
        Assert.False(c.Step(.02, true, .5, 3500, 1, 4, false, 0, 0));
        Assert.True(c.Step(.02, true, .5, 3500, 2, 3, false, 0, .7));
        foreach (var (tune, pops) in new[] { (0, false), (1, true) })
        {
            c = new ExhaustCore();
            c.Step(.02, true, 1, 4000, 0, 3, false, 0, 0, 1, tune);
            Assert.Equal(pops, c.Step(.02, true, 0, 4000, 0, 3, false, 0, .6, 1, tune));
        }
    }

    // X11 rules: no smoke below 4 m/s on every speed; smoke starts at 2 m/s of slip and is full
    // at 14; spinning in place is a burnout, spinning 7 m/s faster than a straight roll a rolling
    // one; leaving the ground clears both.
    [Fact]
    public void SmokeStrengthAndBurnout()
    {
        Assert.Equal(new[] { 0, 0, 10.0 / 12, 1, 4.0 / 12 }, new[] { (3.9, 0.0, 0.0), (10, 8, 0), (20, 8, 0), (30, 8, 0), (10, 10, 10) }.Select(t => TireSmokeCore.Strength(true, t.Item1, t.Item2, t.Item3)));
        var e = new TireSmokeEnvelope();
        e.Step(.02, true, 12, 1, 0);
        Assert.True(e.Burnout && !e.RollingBurnout);
        e.Step(.02, true, 20, 10, 1);
        Assert.True(e.RollingBurnout && !e.Burnout);
        e.Step(.02, true, 20, 10, 4);
        Assert.False(e.RollingBurnout);
        e.Step(.02, true, 12, 1, 0);
        e.Step(.02, false, 12, 1, 0);
        Assert.False(e.Burnout || e.Strength > 0);
    }
}
