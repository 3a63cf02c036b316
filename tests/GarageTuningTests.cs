// G9-G15, G17: the garage's tuning sections, graphs, presets, cameras and cinematic look, and the
// stance preview in the stock editor.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class GarageTuningTests
{
    static T M<T>(Part p) where T : class => p.FindModuleImplementing<T>();
    static Part Wheel(Part body, string corner) => body.children.First(p => p.partInfo.name == "kda-coupe-" + corner);
    static float[] Corners(Part body, Func<Part, float> value) => new[] { "FL", "FR", "RL", "RR" }.Select(c => value(Wheel(body, c))).ToArray();
    // The value field of a tuning row, named by axle and setting.
    static string Field(bool front, string name) => "DORVOLIA.Text." + front + name;
    // The value field's text in the first drawn row with this label.
    static string RowValue(string label) => Host.Drawn[Host.Drawn.ToList().IndexOf(label) + 3];
    // The number in the last drawn text that starts with this.
    static double Read(string start) => double.Parse(Regex.Match(Host.Drawn.Last(t => t.StartsWith(start)).Substring(start.Length), @"-?\d+(\.\d+)?").Value, CultureInfo.InvariantCulture);

    // The garage opened from the toolbar on the editor car.
    static void Open()
    {
        Host.Toolbar("KDA garage toolbar");
        Assert.True(Host.Click("GO TO KDA GARAGE"));
    }
    static void OpenTune()
    {
        Open();
        Assert.True(Host.Click("TUNE"));
    }

    // G9: per-axle rows (a loaded car's differing front springs shown mixed), the live stance
    // preview, input out of range blocking APPLY, APPLY writing every wheel, DISCARD.
    [Fact]
    public void TuningPreviewApplyDiscard()
    {
        Car.InEditor();
        EditorLogic.fetch.shipNameField.text = "Mixed";
        string path = EditorLogic.fetch.SaveShip();
        ConfigNode craft = ConfigNode.Load(path);
        craft.GetNodes("PART").First(p => p.GetValue("part").StartsWith("kda-coupe-FL")).GetNodes("MODULE")
            .First(m => m.GetValue("name") == "KDASuspension").SetValue("springRateNmm", 150);
        craft.Save(path);
        Host.LoadCraft(path);
        Part body = EditorLogic.fetch.ship.parts[0];
        OpenTune();
        Assert.Contains("Spring rate (mixed)", Host.Drawn);

        // Front ride height +20 mm: the model pitches about the body origin (axles at +1.3 / -1.25).
        Host.Type(Field(true, "rideHeightMm"), "20");
        Host.Frames(1);
        Transform model = body.transform.Find("model");
        float heave = 0.02f * 1.25f / 2.55f;
        Assert.Equal(-heave, model.localPosition.z, 5);
        Assert.Equal(Mathf.Atan(0.02f / 2.55f) * Mathf.Rad2Deg, Quaternion.Angle(Quaternion.identity, model.localRotation), 3);

        Host.Slide("Spring rate", 201f);   // the rear row's slider, snapped to its 2.5 steps from 93.75
        Host.Type(Field(true, "springRateNmm"), "999");
        Assert.False(Host.Click("APPLY TO CAR"));
        Assert.Contains("Enter a value within the slider limits.", Host.Drawn);
        Host.Type(Field(true, "springRateNmm"), "130");
        Assert.True(Host.Click("APPLY TO CAR"));
        Assert.Equal(new[] { 130f, 130f, 201.25f, 201.25f }, Corners(body, p => M<KDASuspension>(p).springRateNmm));
        Assert.Equal(new[] { 20f, 20f, 0f, 0f }, Corners(body, p => M<KDASuspension>(p).rideHeightMm));

        Host.Type(Field(true, "rideHeightMm"), "-10");
        Assert.True(Host.Click("DISCARD"));
        Host.Frames(1);
        Assert.Contains("Unapplied changes discarded.", Host.Drawn);
        Assert.Equal("20", RowValue("Ride height offset"));
        Assert.Equal(-heave, model.localPosition.z, 5);
        Assert.Equal(20f, M<KDASuspension>(Wheel(body, "FL")).rideHeightMm);
    }

    // G10: the travel kit: DESERT 550 sets the front drafts and suggests a spring; a too-soft spring
    // is refused with its reason; SUGGEST restores it; FULL BUMP raises the wheel by the bump travel;
    // the clearance text; APPLY writes the kit to the front wheels only.
    [Fact]
    public void TravelKit()
    {
        Part body = Car.InEditor();
        OpenTune();
        Assert.True(Host.Click("TRAVEL / KIT"));
        Assert.Contains("Travel 160 mm", Host.DrawnText);
        Assert.False(Host.Click("SUGGEST STIFFER OFF-ROAD SPRING"));   // standard hardware
        Assert.True(Host.Click("DESERT 550"));
        Host.Frames(30);
        Assert.Contains("Travel 550 mm · estimated sag 27%\nDroop 149 / bump 401 mm", Host.Drawn);
        Assert.Contains("No body overlap in sampled travel / steering sweep. Approximate tire boxes; inspect visually.", Host.Drawn);
        string suggested = RowValue("Spring rate");

        Host.Type(Field(true, "springRateNmm"), "5");
        Assert.False(Host.Click("APPLY TO CAR"));
        Assert.Contains("Front: too little bump travel; use a stronger spring.", Host.Drawn);
        Assert.True(Host.Click("SUGGEST STIFFER OFF-ROAD SPRING"));
        Host.Frames(1);
        Assert.Equal(suggested, RowValue("Spring rate"));

        Transform pivot = Wheel(body, "FL").FindModelTransform("suspensionPivot");
        Vector3 ride = pivot.localPosition;
        Assert.True(Host.Click("FULL BUMP"));
        Host.Frames(1);
        Assert.Equal(0.401f, Vector3.Distance(ride, pivot.localPosition), 2);
        Assert.True(Host.Click("RIDE"));
        Host.Frames(1);
        Assert.Equal(ride, pivot.localPosition);

        Assert.True(Host.Click("APPLY TO CAR"));
        Assert.Equal(new[] { 2f, 2f, 0f, 0f }, Corners(body, p => M<KDASuspension>(p).suspensionKit));
        Assert.Equal(new[] { 550f, 550f }, Corners(body, p => M<KDASuspension>(p).travelMm).Take(2));
        // The garage's suggestion is the part's own rough-ground calculator.
        float spring = M<KDASuspension>(Wheel(body, "FL")).springRateNmm;
        Host.Event(Wheel(body, "FL"), "Calculate rough-ground spring");
        Assert.Equal(spring, M<KDASuspension>(Wheel(body, "FL")).springRateNmm, 3);
    }

    // G10: the long-travel rules: travel fixed without the kit, clamped with it; the bump stop
    // builds as a cube from its start up to strength/2 x spring x travel; position damping near full
    // bump, droop damping only while extending; the arm swing gives the track extension at zero
    // offset and stays real beyond the arm's reach.
    [Fact]
    public void LongTravelRules()
    {
        Assert.Equal(0.16, LongTravelCore.Travel(0, 550), 9);
        Assert.Equal(0.7, LongTravelCore.Travel(2, 900), 9);
        Assert.Equal(0.2, LongTravelCore.Travel(1, 100), 9);
        Assert.Equal(0.0, LongTravelCore.BumpForce(100, 0.5, 0.39, 80, 2), 9);
        Assert.Equal(6.25, LongTravelCore.BumpForce(100, 0.5, 0.45, 80, 2), 9);
        Assert.Equal(50.0, LongTravelCore.BumpForce(100, 0.5, 0.5, 80, 2), 9);
        Assert.Equal(1.5, LongTravelCore.DampingGain(0.5, 0.4, 1, 2, 3), 9);
        Assert.Equal(4.0, LongTravelCore.DampingGain(0.5, 0, -1, 2, 3), 9);
        Assert.Equal(1.0, LongTravelCore.DampingGain(0.5, 0, 1, 2, 3), 9);
        Assert.Equal(0.1, LongTravelCore.Lateral(0.3, 0, 0.1, 0.1, 100), 9);
        double a = 0.4 + 0.1;   // arm 0.4 m (its floor) plus the 100 mm extension
        Assert.Equal(0.1 + Math.Sqrt(a * a * (1 - 0.96 * 0.96)) - a, LongTravelCore.Lateral(0.3, 350, 0.1, -2, 100), 9);
    }

    // G11: the spring page follows the draft spring, the damping page the test speed slider, the
    // roll page the roll-axis slider; the rest-position button stays off without a travel kit.
    [Fact]
    public void Graphs()
    {
        Car.InEditor();
        OpenTune();
        Assert.True(Host.Click("SHOW GRAPHS"));
        Host.Frames(1);
        Assert.Contains("Spring: 121.875 N/mm", Host.Drawn);
        Assert.Contains("Wheel travel: 160 mm", Host.Drawn);
        double sag = Read("Estimated parked sag: ");
        Host.Type(Field(true, "springRateNmm"), "250");
        Host.Frames(1);
        Assert.Contains("Spring: 250 N/mm", Host.Drawn);
        Assert.True(Read("Estimated parked sag: ") < sag);

        Assert.True(Host.Click("DAMPING"));
        Host.Frames(1);
        Assert.Contains("Standard: no position gain", Host.Drawn);
        Assert.False(Host.Click("AT REST"));
        double compression = Read("At 250 mm/s: ");
        Host.Slide("Test wheel speed", 0.5f);
        Host.Frames(1);
        Assert.Contains("Test wheel speed: 500 mm/s", Host.Drawn);
        Assert.InRange(Read("At 500 mm/s: "), 2 * compression - 1, 2 * compression + 1);

        Assert.True(Host.Click("BODY ROLL"));
        Host.Frames(1);
        Assert.Contains("STEADY CORNERING ESTIMATE", Host.Drawn);
        double roll = Read("At 1 g: ");
        Host.Slide("Assumed roll-axis height", 0.2f);
        Host.Frames(1);
        Assert.Contains("Assumed roll-axis height: 0.20 m", Host.Drawn);
        Assert.InRange(Read("At 1 g: "), 0.01, roll - 0.1);
    }

    // G11: the roll estimate balances the springs' roll moment against the sprung weight's; a bar
    // lowers it; a roll axis at the CG or springs too soft for the tipping moment give none; the
    // light wheel lifting at high g marks the point invalid; the long kit caps bar force.
    [Fact]
    public void RollEstimateRules()
    {
        var p = new GarageRollCore.Input { Mass = 1.2, SprungMass = 1.1, Height = 0.45, FrontShare = 0.55, FrontTrack = 1.5, RearTrack = 1.5, FrontSpring = 120, RearSpring = 120, Gravity = 9.80665 };
        GarageRollCore.Point one = GarageRollCore.Estimate(p, 1);
        double phi = one.Degrees * Math.PI / 180, k = 2 * GarageRollCore.Stiffness(120, 0, 1.5);
        Assert.True(one.Valid);
        Assert.Equal(1.1 * 9.80665 * 0.45 * (Math.Cos(phi) + Math.Sin(phi)), k * Math.Sin(phi) * Math.Cos(phi), 6);
        GarageRollCore.Input barred = p; barred.FrontBar = 40;
        Assert.InRange(GarageRollCore.Estimate(barred, 1).Degrees, 0.1, one.Degrees - 0.1);
        GarageRollCore.Input axis = p; axis.RollAxis = 0.45;
        GarageRollCore.Input soft = p; soft.FrontSpring = soft.RearSpring = 1;
        Assert.False(GarageRollCore.Estimate(axis, 1).Valid || GarageRollCore.Estimate(soft, 1).Valid);
        GarageRollCore.Point hard = GarageRollCore.Estimate(p, 3);
        Assert.False(hard.Valid);
        Assert.True(hard.Degrees > one.Degrees);
        Assert.Equal(0.9, GarageRollCore.Bar(0.1, 120, 200, 1.5, 2, 0.5, true), 9);
    }

    // G12: a preset is refused while drafts are pending; RACE writes the race springs, ride
    // height and grip to every wheel and rebinds the rows.
    [Fact]
    public void Presets()
    {
        Part body = Car.InEditor();
        OpenTune();
        Host.Type(Field(true, "springRateNmm"), "250");
        Assert.False(Host.Click("DRIFT"));
        Assert.Contains("Apply or discard drafts before choosing a preset.", Host.Drawn);
        Assert.True(Host.Click("DISCARD"));
        Assert.True(Host.Click("RACE"));
        Host.Frames(2);
        Assert.Equal(2, M<KDAController>(body).chassisMode);
        Assert.Equal(new[] { 263.25f, 263.25f, 234f, 234f }, Corners(body, p => M<KDASuspension>(p).springRateNmm));
        Assert.Equal(new[] { -12f, -12f, -12f, -12f }, Corners(body, p => M<KDASuspension>(p).rideHeightMm));
        Assert.Equal(new[] { 2f, 2f, 2f, 2f }, Corners(body, p => M<KDAGrip>(p).gripMultiplier));
        Assert.Contains("Existing chassis preset applied, including its tire grip multiplier.", Host.Drawn);
        Assert.Contains("263.25", Host.Drawn);
    }

    // G13: brake power (out of range refused), afterfire tune, the nitrous kit and its key picker
    // (a mouse button is not taken), front tire grip: one APPLY writes them all.
    [Fact]
    public void BrakesSoundNitrousTires()
    {
        Part body = Car.InEditor();
        KDAEngine engine = M<KDAEngine>(body);
        OpenTune();
        Assert.True(Host.Click("BRAKES"));
        Host.Type(Field(false, "brakePowerPercent"), "250");
        Assert.False(Host.Click("APPLY TO CAR"));
        Assert.Contains("Enter a value within the slider limits.", Host.Drawn);
        Host.Type(Field(false, "brakePowerPercent"), "150");
        Assert.True(Host.Click("SOUND / FX"));
        Assert.True(Host.Click("CRACKLE"));
        Assert.True(Host.Click("NITROUS"));
        Assert.True(Host.Click("INSTALLED"));
        Assert.True(Host.Click("HOLD KEY: N  /  CHANGE"));
        Host.Press(KeyCode.Mouse0);
        Assert.Contains("PRESS A KEY / ESC TO CANCEL", Host.Drawn);
        Host.Press(KeyCode.M);
        Assert.Contains("HOLD KEY: M  /  CHANGE", Host.Drawn);
        Assert.True(Host.Click("TIRES"));
        Host.Type(Field(true, "gripMultiplier"), "1.5");
        Assert.True(Host.Click("APPLY TO CAR"));
        Assert.Equal((150f, 1, 1, (int)KeyCode.M), (engine.brakePowerPercent, engine.afterfireTune, engine.nitrousKit, engine.nitrousKey));
        Assert.Equal(new[] { 1.5f, 1.5f, 1f, 1f }, Corners(body, p => M<KDAGrip>(p).gripMultiplier));
    }

    // G14: the showroom spins the SPH camera about the car, PAUSE stops it, FRAME CAR brings back
    // the framed view; in TUNE the six cameras look from their sides.
    [Fact]
    public void Cameras()
    {
        Part body = Car.InEditor();
        Open();
        SPHCamera sph = EditorDriver.fetch.sphCamera;
        Assert.True(Vector3.Distance(body.transform.position, sph.pivotPosition) < 0.15f);
        float heading = sph.camHdg;
        Host.Frames(50);
        Assert.Equal(50 * 0.02f * 9f * Mathf.Deg2Rad, sph.camHdg - heading, 4);
        Assert.True(Host.Click("PAUSE ROTATION"));
        Assert.True(Host.Click("FRAME CAR"));
        Host.Frames(10);
        Assert.Equal(heading, sph.camHdg, 5);
        Assert.Equal(12f * Mathf.Deg2Rad, sph.camPitch, 5);

        Assert.True(Host.Click("TUNE"));
        // Pitch and heading in degrees from each tuning camera.
        void View(string name, float pitch, float heading)
        {
            Assert.True(Host.Click(name));
            Assert.Equal(pitch, sph.camPitch * Mathf.Rad2Deg, 3);
            Assert.Equal(heading, sph.camHdg * Mathf.Rad2Deg, 3);
        }
        View("LEFT", 0f, 90f); View("RIGHT", 0f, -90f); View("FRONT", 0f, -180f); View("REAR", 0f, 0f); View("TOP", 90f, 0f);
        Assert.True(Vector3.Distance(body.transform.position, sph.pivotPosition) < 0.15f);
    }

    // G15: without TUFX the look button asks for it and nothing is graded; with TUFX installed the
    // garage adds a global colour grade on the editor camera's volume layer, the button switches it
    // off and on (a garage reopened on the original look still offers it), and leaving the garage
    // removes it.
    [Fact]
    public void CinematicLook()
    {
        Car.InEditor();
        Open();
        Assert.True(Host.Click("LOOK: TUFX NEEDED"));
        Host.Frames(1);
        Assert.Contains("LOOK: TUFX NEEDED", Host.Drawn);
        Assert.Null(GameObject.Find("KDA Garage cinematic look"));

        string plugins = Path.Combine(Host.Root, "GameData", "TUFX", "Plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(Harness.Repo, "stubs", "TUFX", "bin", "Debug", "net10.0", "TUFX.dll"), Path.Combine(plugins, "TUFX.dll"));
        Host.Boot(Host.Root);
        Host.GoToEditor(EditorFacility.SPH);
        Host.BuildCar(Car.Body);
        Open();
        GameObject look = GameObject.Find("KDA Garage cinematic look");
        Component volume = look.GetComponents<Component>().First(c => c.GetType().Name == "PostProcessVolume");
        float Weight() => (float)volume.GetType().GetField("weight").GetValue(volume);
        Assert.Equal((3, 1f), (look.layer, Weight()));
        object profile = volume.GetType().GetField("sharedProfile").GetValue(volume);
        object grade = ((System.Collections.IList)profile.GetType().GetField("settings").GetValue(profile))[0];
        object contrast = grade.GetType().GetField("contrast").GetValue(grade);
        Assert.Equal(12f, contrast.GetType().GetField("value").GetValue(contrast));
        Assert.True(Host.Click("LOOK: CINEMATIC"));
        Assert.Equal(0f, Weight());
        Assert.True(Host.Click("RETURN TO SPH"));
        Host.Frames(1);
        Open();
        look = GameObject.Find("KDA Garage cinematic look");
        volume = look.GetComponents<Component>().First(c => c.GetType().Name == "PostProcessVolume");
        Assert.Equal(0f, Weight());
        Assert.True(Host.Click("LOOK: ORIGINAL"));
        Assert.Equal(1f, Weight());
        Assert.True(Host.Click("RETURN TO SPH"));
        Host.Frames(1);
        Assert.Null(GameObject.Find("KDA Garage cinematic look"));
    }

    // G17: with the garage closed, a ride height set in the part menu poses the model in the stock
    // editor; a garage draft left unapplied is dropped from that pose when the garage closes.
    [Fact]
    public void StockStancePreview()
    {
        Part body = Car.InEditor();
        Transform model = body.transform.Find("model");
        Host.SetField(M<KDASuspension>(Wheel(body, "RL")), "rideHeightMm", 20f);
        // The rear raised 20 mm: the line through both axle heights, taken at the body origin.
        Assert.Equal(-(0.02f - 0.02f * 1.25f / 2.55f), model.localPosition.z, 5);
        Assert.Equal(Mathf.Atan(0.02f / 2.55f) * Mathf.Rad2Deg, Quaternion.Angle(Quaternion.identity, model.localRotation), 3);

        Vector3 pose = model.localPosition;
        OpenTune();
        Host.Type(Field(false, "rideHeightMm"), "-20");
        Host.Frames(1);
        Assert.NotEqual(pose, model.localPosition);
        Assert.True(Host.Click("RETURN TO SPH"));
        Host.Frames(1);
        Assert.Equal(pose, model.localPosition);
    }
}
