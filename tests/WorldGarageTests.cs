// W1-W7: the world garage: garages placed through Kerbal Konstructs found, the space-center hover
// and list, the drive-in, the workshop room, the drive-out, leaving the garage, the toolbar.
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;
using ZalroNo;

public class WorldGarageTests : IDisposable
{
    static KDAWorldGarage World => KDAWorldGarage.Instance;
    static Type KK(string name) => Type.GetType("KerbalKonstructs.Core." + name + ", KerbalKonstructs");
    static IList Statics => (IList)KK("StaticDatabase")?.GetField("allStaticInstances").GetValue(null);
    static object Get(object o, string field) => o.GetType().GetField(field).GetValue(o);
    static GameObject Mesh(object instance) => (GameObject)Get(instance, "mesh");

    // Boots with Kerbal Konstructs installed.
    static string Boot()
    {
        string root = Harness.Boot(), output = Path.GetRelativePath(Path.Combine(Harness.Repo, "tests"), AppContext.BaseDirectory);
        string plugins = Path.Combine(root, "GameData", "KerbalKonstructs", "Plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(Harness.Repo, "stubs", "KerbalKonstructs", output, "KerbalKonstructs.dll"), Path.Combine(plugins, "KerbalKonstructs.dll"));
        Host.Boot(root);
        return root;
    }

    // A static placed as Kerbal Konstructs loads it: its model (name, prefab), its mesh, an unscaled
    // root with the 10 x 6 x 10 m building as a child, at this pose, and the planet it stands on.
    static object Place(Vector3 position, float heading = 0f, string model = "KDAGarage")
    {
        object staticModel = Activator.CreateInstance(KK("StaticModel")), instance = Activator.CreateInstance(KK("StaticInstance"));
        KK("StaticModel").GetField("name").SetValue(staticModel, model);
        KK("StaticModel").GetField("prefab").SetValue(staticModel, Building(false));
        GameObject mesh = Building(true);
        mesh.transform.position = position; mesh.transform.rotation = Quaternion.Euler(0f, heading, 0f);
        foreach (var (field, value) in new (string, object)[] { ("model", staticModel), ("mesh", mesh), ("CelestialBody", FlightGlobals.Bodies[0]) })
            KK("StaticInstance").GetField(field).SetValue(instance, value);
        Statics.Add(instance);
        return instance;
    }
    static GameObject Building(bool active)
    {
        var root = new GameObject("KDAGarage");
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.transform.SetParent(root.transform, false); box.transform.localPosition = new Vector3(0f, 3f, 0f); box.transform.localScale = new Vector3(10f, 6f, 10f);
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.SetActive(active);
        return root;
    }

    // Each test leaves no static placed and the world garage out of its session.
    public void Dispose()
    {
        if (Statics == null) return;
        foreach (object s in Statics) { UnityEngine.Object.Destroy(Mesh(s)); UnityEngine.Object.Destroy((GameObject)Get(Get(s, "model"), "prefab")); }
        Statics.Clear();
        Host.GoTo(GameScenes.MAINMENU);
    }

    // Discovery runs once a second.
    static void Discover() => Host.Seconds(1.1f);
    static void OpenGarage() { Host.Toolbar("KDA garage toolbar"); Host.Click("GO TO KDA GARAGE"); Host.Frames(1); }
    static string Session(string root, object garage) => Path.Combine(root, "saves", "default", "KDA-Garage", (string)Get(garage, "UUID"));
    static Color Tint(Renderer r) { var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block); return block.GetColor("_Color"); }

    // W1: the placed KDAGarage statics become the locations, by their normalized UUID; other models,
    // destroyed statics and statics without a mesh do not.
    [Fact]
    public void PlacedGaragesAreDiscovered()
    {
        Boot();
        Host.GoTo(GameScenes.SPACECENTER);
        object garage = Place(new Vector3(0f, 0f, 100f));
        string id = (string)Get(garage, "UUID");
        KK("StaticInstance").GetField("UUID").SetValue(garage, id.ToUpperInvariant());
        Place(new Vector3(0f, 0f, 200f), 0f, "KKHangar");
        KK("StaticInstance").GetField("isDestroyed").SetValue(Place(new Vector3(0f, 0f, 300f)), true);
        KK("StaticInstance").GetField("mesh").SetValue(Place(new Vector3(0f, 0f, 400f)), null);
        Discover();
        KDAWorldGarage.Location found = Assert.Single(World.Locations);
        Assert.Equal((id, Mesh(garage).transform), (found.Id, found.Mesh));
    }

    // W2: in the space center the garage under the mouse is tinted green and its tooltip drawn, until
    // the mouse leaves it; a click opens the "KDA workshop" list, whose ENTER GARAGE 1 opens the
    // garage in the SPH.
    [Fact]
    public void SpaceCenterHoverAndWorkshopList()
    {
        Boot();
        Host.GoTo(GameScenes.SPACECENTER);
        Renderer building = Mesh(Place(new Vector3(0f, 0f, 200f))).GetComponentInChildren<Renderer>();
        Discover();
        Vector3 atGarage = Camera.main.WorldToScreenPoint(building.bounds.center);
        Host.Mouse(atGarage);
        Assert.Contains("KDA Garage", Host.Drawn);
        Assert.True(Tint(building).g > Tint(building).r);
        Host.Mouse(Vector3.zero);
        Assert.DoesNotContain("KDA Garage", Host.Drawn);
        Assert.Equal(Color.clear, Tint(building));

        Host.Mouse(atGarage);
        Host.MouseClick();
        Assert.Contains("KDA workshop", Host.Drawn);
        Assert.True(Host.Click("ENTER GARAGE 1"));
        Host.Frames(5);
        Assert.Equal(GameScenes.EDITOR, Host.Scene);
        Assert.True(KDAGarage.Instance.IsOpen && KDAWorldGarage.ActiveSession);
    }

    // W3: the launched car stopped at a garage's entrance is offered "Press F8"; F8 keeps the session
    // craft and a recovery backup, opens the SPH on the car in the workshop with the garage open,
    // removes the vessel from the game, makes its crew available and saves the game.
    [Fact]
    public void DriveInWithF8()
    {
        string root = Boot();
        Host.GoToEditor(EditorFacility.SPH);
        Car.Build();
        Vessel car = Host.Launch();
        Guid vessel = car.id;
        object garage = Place(new Vector3(0f, 0f, -10f));
        Discover();
        Assert.Contains(Host.Drawn, t => t.Contains("Press F8 to enter"));

        Host.Press(KeyCode.F8);
        Host.Frames(5);
        string session = Session(root, garage);
        Assert.True(File.Exists(Path.Combine(session, "Current.craft")));
        Assert.Single(Directory.GetFiles(Path.Combine(session, "Recovery"), "*.cfg"));
        Assert.Single(Directory.GetFiles(Path.Combine(session, "Recovery"), "*.craft"));
        Assert.Equal((GameScenes.EDITOR, 6), (Host.Scene, EditorLogic.fetch.ship.parts.Count));
        Assert.True(KDAGarage.Instance.IsOpen && World.InteriorVisible);
        Assert.DoesNotContain(HighLogic.CurrentGame.flightState.protoVessels, v => v.vesselID == vessel);
        Assert.Equal(ProtoCrewMember.RosterStatus.Available, HighLogic.CurrentGame.CrewRoster["Jebediah Kerman"].rosterStatus);
        string save = File.ReadAllText(Path.Combine(root, "saves", "default", "persistent.sfs"));
        Assert.DoesNotContain(vessel.ToString("N"), save);
        Assert.DoesNotContain("Assigned", save);
    }

    // W3 rule: the entrance zone is 0.25 to 18 m out from the door, less than 6 m above or below it,
    // and within the door's half-width plus 3 m to each side; NaN is outside.
    [Fact]
    public void EntranceZone()
    {
        Assert.True(GarageEntranceCore.Contains(5.5, 0.25, -5.9, 2.5) && GarageEntranceCore.Contains(-3, 18, 0, 0));
        Assert.False(GarageEntranceCore.Contains(0, 0.2, 0, 2.5) || GarageEntranceCore.Contains(0, 18.1, 0, 2.5));
        Assert.False(GarageEntranceCore.Contains(5.6, 1, 0, 2.5) || GarageEntranceCore.Contains(-3.1, 1, 0, 0));
        Assert.False(GarageEntranceCore.Contains(0, 1, 6, 2.5) || GarageEntranceCore.Contains(double.NaN, 1, 0, 2.5));
    }

    // W4: the garage opened in the SPH with a garage placed builds the workshop room under the car
    // and hides the hangar; RETURN TO SPH removes the room and shows the hangar again.
    [Fact]
    public void WorkshopRoomHidesTheHangar()
    {
        Boot();
        Host.GoToEditor(EditorFacility.SPH);
        Part body = Host.BuildCar(Car.Body);
        Place(new Vector3(0f, 0f, 300f));
        Renderer hangar = EditorDriver.fetch.editorSceneryRoot.GetComponentInChildren<Renderer>();
        OpenGarage();
        GameObject room = GameObject.Find("KDA Motorsport Workshop");
        Assert.True(room != null && room.transform.position.y < body.transform.position.y);
        Assert.False(hangar.enabled);

        Host.Click("RETURN TO SPH");
        Host.Frames(1);
        Assert.True(hangar.enabled);
        Assert.Null(GameObject.Find("KDA Motorsport Workshop"));
    }

    // W5: DRIVE OUT launches the car, with an available kerbal in its seat, at the garage's launch
    // point: 7 m out from the door (5.65 m from the garage's origin), heading away from the garage;
    // the drive-out done (4 s on), the car stopped there can drive in again (W3). A car left parked
    // in the driveway refuses the next drive-out from the garage.
    [Fact]
    public void DriveOutLaunchesAtTheGarageDoor()
    {
        Boot();
        Host.GoToEditor(EditorFacility.SPH);
        Car.Build();
        Place(new Vector3(50f, 0f, 80f), 90f);
        OpenGarage();
        Assert.True(Host.Click("DRIVE OUT"));
        Host.Frames(2);
        Vessel car = FlightGlobals.ActiveVessel;
        Assert.Equal(GameScenes.FLIGHT, Host.Scene);
        Assert.True(Vector3.Distance(car.transform.position, new Vector3(62.65f, car.transform.position.y, 80f)) < 0.01f);
        Assert.True(Vector3.Angle(car.rootPart.transform.up, Vector3.right) < 0.1f);
        Assert.Equal("Jebediah Kerman", Assert.Single(car.GetVesselCrew()).name);
        Host.Seconds(5);
        Assert.Contains(Host.Drawn, t => t.Contains("Press F8 to enter"));
        Host.Press(KeyCode.F8);
        Host.Frames(5);
        Assert.True(Host.Scene == GameScenes.EDITOR && KDAGarage.Instance.IsOpen);

        Host.Click("DRIVE OUT");
        Host.Seconds(5);
        Host.GoTo(GameScenes.SPACECENTER);
        OpenGarage();
        Host.Frames(5);
        Host.Click("DRIVE OUT");
        Host.Frames(1);
        Assert.Equal(GameScenes.EDITOR, Host.Scene);
        Assert.Contains("Move the vehicle parked in the driveway before launching.", Host.Drawn);
    }

    // W6: RETURN TO SPH saves the session craft and stays in the SPH with the garage closed and the
    // session over; EXIT GARAGE saves it again and goes to the space center.
    [Fact]
    public void ReturnToSphAndExitGarageSaveTheCar()
    {
        string root = Boot();
        Host.GoToEditor(EditorFacility.SPH);
        Host.BuildCar(Car.Body);
        string craft = Path.Combine(Session(root, Place(new Vector3(0f, 0f, 300f))), "Current.craft");
        OpenGarage();
        Host.Click("RETURN TO SPH");
        Assert.True(File.Exists(craft));
        Assert.Equal((GameScenes.EDITOR, false, false), (Host.Scene, KDAGarage.Instance.IsOpen, KDAWorldGarage.ActiveSession));

        OpenGarage();
        Host.Click("EXIT GARAGE");
        Host.Frames(1);
        Assert.Equal(GameScenes.SPACECENTER, Host.Scene);
        Assert.True(File.Exists(craft + ".previous"));
    }

    // W7: GO TO KDA GARAGE in the space center enters the placed garage: the SPH with the garage open
    // in its session.
    [Fact]
    public void ToolbarEntersThePlacedGarage()
    {
        Boot();
        Host.GoTo(GameScenes.SPACECENTER);
        Place(new Vector3(0f, 0f, 300f));
        OpenGarage();
        Host.Frames(5);
        Assert.Equal(GameScenes.EDITOR, Host.Scene);
        Assert.True(KDAGarage.Instance.IsOpen && KDAWorldGarage.ActiveSession);
        Assert.Contains("EXIT GARAGE", Host.Drawn);
    }
}
