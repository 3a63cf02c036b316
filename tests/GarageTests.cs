// G1-G8, G16: the garage in the editor: the toolbar menu, the overlay, the car collection, loading,
// saving, deleting and prebuilding cars, the build view, and the craft identity kept on save.
using System.IO;
using System.Linq;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

public class GarageTests
{
    const string Icon = "KDA garage toolbar";
    static string SphShips => Path.Combine(Host.Root, "saves", "default", "Ships", "SPH");
    static string Craft(string name) => Path.Combine(SphShips, name + ".craft");
    static ControlTypes Lock(string id) => InputLockManager.GetControlLock(id);

    // The toolbar menu's GO TO KDA GARAGE; returns the open garage.
    static KDAGarage OpenGarage()
    {
        Host.Toolbar(Icon);
        Host.Click("GO TO KDA GARAGE");
        Host.Frames(1);
        return KDAGarage.Instance;
    }
    // The editor's own name field and save button.
    static void EditorSave(string name) { EditorLogic.fetch.shipNameField.text = name; EditorLogic.fetch.SaveShip(); }
    // A car card is a button without text; this clicks the first one shown.
    static void ClickFirstCard() => Host.Click("");

    // G1: the toolbar button in the space center, SPH and VAB opens the KDA GARAGE menu, which
    // locks the scene; Escape and CLOSE dismiss it, GO TO KDA GARAGE opens the garage in the SPH.
    [Fact]
    public void ToolbarMenuOpensTheGarage()
    {
        Harness.Boot();
        Host.GoTo(GameScenes.SPACECENTER);
        Host.Toolbar(Icon);
        Assert.Contains("KDA GARAGE", Host.Drawn);
        Assert.Equal(ControlTypes.KSC_FACILITIES, Lock("KDA.Garage.Launcher"));
        Host.Press(KeyCode.Escape);
        Host.Frames(1);
        Assert.DoesNotContain("KDA GARAGE", Host.Drawn);
        Assert.Equal(ControlTypes.None, Lock("KDA.Garage.Launcher"));
        Host.Toolbar(Icon);
        Assert.True(Host.Click("CLOSE"));
        Host.Frames(1);
        Assert.DoesNotContain("KDA GARAGE", Host.Drawn);

        Host.Toolbar(Icon);
        Host.Click("GO TO KDA GARAGE");
        Host.Frames(3);
        Assert.Equal((GameScenes.EDITOR, EditorFacility.SPH), (Host.Scene, EditorDriver.editorFacility));
        Assert.True(KDAGarage.Instance.IsOpen);

        Host.GoToEditor(EditorFacility.VAB);
        Host.Toolbar(Icon);
        Assert.Equal(ControlTypes.EDITOR_LOCK, Lock("KDA.Garage.Launcher") & ControlTypes.EDITOR_LOCK);
        Host.Click("GO TO KDA GARAGE");
        Host.Frames(1);
        Assert.True(KDAGarage.Instance.IsOpen);
        Assert.Contains("RETURN TO VAB", Host.Drawn);
        Assert.Equal(ControlTypes.None, Lock("KDA.Garage.Launcher"));
    }

    // G2: the overlay opens on the editor's car: stock UI and part list hidden, input shield and
    // locks in place, header, tabs and footer drawn; Escape and RETURN TO SPH close and restore.
    [Fact]
    public void OverlayOpensOnTheEditorCarAndCloses()
    {
        Part body = Car.InEditor();
        KDAGarage garage = OpenGarage();
        UIMasterController ui = UIMasterController.Instance;
        Assert.True(garage.IsOpen);
        Assert.Same(body, garage.Body);
        foreach (string text in new[] { "GARAGE   /   Untitled Space Craft", "CARS", "BUILD", "TUNE", "RETURN TO SPH", "SAVE CAR", "CREW / LAUNCH",
            "Preview changes, then Apply to car. Save the craft normally in the editor." })
            Assert.Contains(text, Host.Drawn);
        Assert.True(garage.StockUIHidden);
        Assert.False(ui.mainCanvas.enabled || ui.appCanvas.enabled);
        Assert.Contains(EditorPartList.Instance.ExcludeFilters, f => f.FilterName == "KDA.Garage.Parts");
        Assert.NotNull(Harness.Addon<KDAGarageInputShield>());
        Assert.NotEqual(ControlTypes.None, Lock("KDA.Garage") & ControlTypes.EDITOR_LOCK);
        Assert.NotEqual(ControlTypes.None, Lock("KDA.Garage.Navigation"));

        Host.Press(KeyCode.Escape);
        Assert.False(garage.IsOpen);
        Assert.True(ui.mainCanvas.enabled && ui.appCanvas.enabled);
        Assert.Empty(EditorPartList.Instance.ExcludeFilters);
        Assert.Null(Harness.Addon<KDAGarageInputShield>());
        Assert.Equal((ControlTypes.None, ControlTypes.None), (Lock("KDA.Garage"), Lock("KDA.Garage.Navigation")));
        Host.Frames(1);
        Assert.DoesNotContain("CARS", Host.Drawn);

        OpenGarage();
        Assert.True(garage.IsOpen);
        Host.Click("RETURN TO SPH");
        Assert.False(garage.IsOpen);
        Assert.True(ui.mainCanvas.enabled);
    }

    // G3: the collection lists the cars in the save's craft folders (not other craft), filters them
    // by the typed search, makes their thumbnails, and shows the loaded car's specifications and
    // power graph.
    [Fact]
    public void CollectionListsSearchesAndDescribesCars()
    {
        Car.InEditor();
        EditorSave("Red Coupe");
        EditorSave("Blue Coupe");
        File.WriteAllText(Craft("Crate"), "ship = Crate\nPART\n{\n\tpart = kda-doorway-marker_1\n}\n");
        KDAGarage garage = OpenGarage();
        foreach (string text in new[] { "2 saved / included cars", "Red Coupe", "Blue Coupe", "Your save / 6 parts", "KDA Coupe", "AWD" })
            Assert.Contains(text, Host.Drawn);
        Assert.DoesNotContain("Crate", Host.Drawn);

        Host.Type("DORVOLIA.Text.CarSearch", "red");
        Host.Frames(1);
        Assert.Contains("Red Coupe", Host.Drawn);
        Assert.DoesNotContain("Blue Coupe", Host.Drawn);

        Host.Frames(10);
        Assert.Equal(2, garage.PreviewCount);
        Assert.DoesNotContain("Loading preview…", Host.Drawn);

        Host.Click("POWER GRAPH");
        Host.Frames(1);
        Assert.Contains("FULL-BOOST CRANK CURVES", Host.Drawn);
        Assert.Contains(Host.Drawn, t => t.EndsWith(" Nm") && t.Contains(" kW / "));
    }

    // G4: a car chosen from the collection is loaded after the confirmation; the replaced car is
    // kept as a recovery copy in KDA-Garage-Recovery.
    [Fact]
    public void LoadCarKeepsARecoveryCopy()
    {
        Part body = Car.InEditor();
        Host.Attach(body, "attach", "kda-doorway-marker");
        EditorSave("Blue Coupe");
        Host.GoToEditor(EditorFacility.SPH);
        Host.BuildCar(Car.Body);
        EditorLogic.fetch.ship.shipName = "Work Car";
        OpenGarage();
        ClickFirstCard();
        Host.Frames(1);
        Assert.Contains("LOAD Blue Coupe?", Host.Drawn);
        Assert.Contains(Host.Drawn, t => t.Contains("KDA-Garage-Recovery folder"));
        Host.Click("LOAD CAR");
        Host.Frames(5);
        Assert.Equal(("Blue Coupe", 7), (EditorLogic.fetch.ship.shipName, EditorLogic.fetch.ship.parts.Count));
        Assert.Contains("Loaded Blue Coupe.", Host.Drawn);
        string recovery = Directory.GetFiles(Path.Combine(Host.Root, "saves", "default", "KDA-Garage-Recovery")).Single();
        Assert.Equal("Work Car", ConfigNode.Load(recovery).GetValue("ship"));
    }

    // G5: SAVE CAR refuses a name with a path symbol, asks before replacing another craft, and
    // writes the car under the typed name.
    [Fact]
    public void SaveCarChecksTheNameAndOverwrite()
    {
        Car.InEditor();
        EditorSave("Rival");
        OpenGarage();
        Host.Click("SAVE CAR");
        Host.Click("SAVE");
        Host.Frames(1);
        Assert.Contains("A craft with this name already exists. Confirm to replace it.", Host.Drawn);
        Host.Click("REPLACE SAVED CAR");
        Host.Frames(1);
        Assert.Contains("Saved Rival to this save's SPH craft folder.", Host.Drawn);

        Host.Click("SAVE CAR");
        Host.Type("DORVOLIA.Text.SaveName", "Track/Car");
        Host.Click("SAVE");
        Host.Frames(1);
        Assert.Contains("Use a car name without filename symbols.", Host.Drawn);
        Host.Type("DORVOLIA.Text.SaveName", "Track Car");
        Host.Click("SAVE");
        Host.Frames(1);
        Assert.Contains("Saved Track Car to this save's SPH craft folder.", Host.Drawn);
        Assert.Equal("Track Car", ConfigNode.Load(Craft("Track Car")).GetValue("ship"));
        Assert.Equal("Track Car", EditorLogic.fetch.ship.shipName);
    }

    // G5: a blank name and "..", which the invalid-character list lets through, are refused and
    // write nothing.
    [Fact]
    public void SaveCarRefusesBlankAndDotNames()
    {
        Car.InEditor();
        OpenGarage();
        Host.Click("SAVE CAR");
        foreach (string name in new[] { "   ", ".." })
        {
            Host.Type("DORVOLIA.Text.SaveName", name);
            Host.Click("SAVE");
            Host.Frames(1);
            Assert.Contains("Use a car name without filename symbols.", Host.Drawn);
        }
        Assert.False(Directory.Exists(SphShips) && Directory.GetFiles(SphShips).Length > 0);
    }

    // G6: DELETE CAR asks with the file's path, then deletes the craft file.
    [Fact]
    public void DeleteCarRemovesTheCraftFile()
    {
        Car.InEditor();
        EditorSave("Red Coupe");
        EditorSave("Blue Coupe");
        OpenGarage();
        Host.Click("DELETE CAR");
        Host.Frames(1);
        Assert.Contains("DELETE SAVED CAR?", Host.Drawn);
        Assert.Contains(Path.Combine("saves", "default", "Ships", "SPH", "Blue Coupe.craft"), Host.Drawn);
        Host.Click("DELETE CRAFT FILE");
        Host.Frames(1);
        Assert.False(File.Exists(Craft("Blue Coupe")));
        Assert.True(File.Exists(Craft("Red Coupe")));
        Assert.Contains("1 saved / included cars", Host.Drawn);
        Assert.Contains("Deleted saved craft: Blue Coupe. Installed vehicle parts are still available.", Host.Drawn);
    }

    // G6: a craft that leads outside the Ships folders (a link to another file) and a craft changed
    // after it was reviewed are not deleted.
    [Fact]
    public void DeleteCarRefusesOutsideAndChangedFiles()
    {
        Car.InEditor();
        EditorSave("Red Coupe");
        string outside = Path.Combine(Host.Root, "Borrowed.craft");
        File.WriteAllText(outside, File.ReadAllText(Craft("Red Coupe")).Replace("ship = Red Coupe", "ship = Borrowed"));
        File.CreateSymbolicLink(Craft("Borrowed"), outside);
        OpenGarage();
        Host.Click("DELETE CAR");
        Host.Frames(1);
        Assert.Contains("This saved craft cannot be deleted from the garage.", Host.Drawn);
        Assert.True(File.Exists(outside));

        Host.Type("DORVOLIA.Text.CarSearch", "red");
        Host.Click("DELETE CAR");
        File.AppendAllText(Craft("Red Coupe"), "\n");
        Host.Click("DELETE CRAFT FILE");
        Host.Frames(1);
        Assert.Contains("Could not delete saved craft: The saved craft changed. Cancel and select Delete Car again to review it.", Host.Drawn);
        Assert.True(File.Exists(Craft("Red Coupe")));
    }

    // G7: PREBUILD CAR lists the imported car as complete and the coupe as a chassis. The coupe's
    // chassis gets its four wheels and the doorway marker at the door of its KDA_PREBUILD metadata,
    // saved under a free "Name (n)" and offered in the load dialog; the imported car is copied from
    // its template with its seat.
    [Fact]
    public void PrebuildBuildsTheChassisAndLoadsIt()
    {
        Harness.Boot();
        Host.GoToEditor(EditorFacility.SPH);
        Directory.CreateDirectory(SphShips);
        File.WriteAllText(Craft("KDA Coupe"), "ship = Crate\nPART\n{\n\tpart = kda-doorway-marker_1\n}\n");
        OpenGarage();
        Host.Click("PREBUILD CAR");
        Host.Click("CHASSIS: KDA Coupe");
        Host.Frames(1);
        Assert.True(File.Exists(Craft("KDA Coupe (2)")));
        Assert.Contains("LOAD KDA Coupe?", Host.Drawn);
        Assert.Contains(Host.Drawn, t => t.Contains("Chassis created. Check the door marker and add a seat."));
        Host.Click("LOAD CAR");
        Host.Frames(5);
        Part body = EditorLogic.fetch.ship.parts[0];
        Assert.Equal(Car.Body, body.partInfo.name);
        Assert.Equal(new[] { "kda-coupe-FL", "kda-coupe-FR", "kda-coupe-RL", "kda-coupe-RR", "kda-doorway-marker" }, body.children.Select(p => p.partInfo.name));
        Assert.True(Vector3.Distance(new Vector3(-0.86f, 0.85f, 0f), body.children[4].transform.localPosition) < 1e-3f);
        Assert.Contains("Loaded KDA Coupe.", Host.Drawn);

        Host.Click("PREBUILD CAR");
        Host.Click("COMPLETE: KDA Imported AWD");
        Host.Frames(1);
        Assert.Contains(Host.Drawn, t => t.Contains("Complete car created from its supplied template."));
        Host.Click("LOAD CAR");
        Host.Frames(5);
        Assert.Contains("kda-race-seat", EditorLogic.fetch.ship.parts.Select(p => p.partInfo.name));
        Assert.Equal("kda-imported-body", EditorLogic.fetch.ship.parts[0].partInfo.name);
    }

    // G8: the BUILD view lists the KDA parts, filters them by the typed search (typing holds the
    // editor's keys), places the clicked part on the car and switches the construction tools.
    [Fact]
    public void BuildViewPlacesPartsAndSwitchesTools()
    {
        Car.InEditor();
        OpenGarage();
        Host.Click("BUILD");
        Host.Frames(1);
        Assert.Contains("KDA Coupe\nVehicle body", Host.Drawn);
        Assert.Contains("KDA Coupe wheel (front left)\nWheel & suspension", Host.Drawn);
        ControlTypes idle = Lock("KDA.Garage.Navigation");
        Host.Type("DORVOLIA.Text.PartSearch", "marker");
        Host.Frames(1);
        Assert.Equal(new[] { "KDA Doorway Marker\nCrew equipment" }, Host.Drawn.Where(t => t.Contains('\n') && t.StartsWith("KDA ")));
        Assert.NotEqual(idle, Lock("KDA.Garage.Navigation"));
        Host.Click("KDA Doorway Marker\nCrew equipment");
        Assert.Equal(7, EditorLogic.fetch.ship.parts.Count);
        Assert.Equal("kda-doorway-marker", EditorLogic.fetch.ship.parts[6].partInfo.name);

        Host.Click("2  MOVE");
        Assert.Equal(ConstructionMode.Move, EditorLogic.fetch.EditorConstructionMode);
        Host.Click("SYMMETRY");
        Host.Click("ANGLE SNAP");
        Assert.True(EditorLogic.fetch.symmetryOn && EditorLogic.fetch.snapOn);
    }

    // G16: a loaded car saved from the editor keeps its file, whatever its ship name, and its
    // ship name.
    [Fact]
    public void LoadedCarKeepsItsFileAndName()
    {
        Car.InEditor();
        EditorSave("Street Car");
        File.Move(Craft("Street Car"), Craft("old-file"));
        Host.GoToEditor(EditorFacility.SPH);
        Host.LoadCraft(Craft("old-file"));
        Assert.Equal("Street Car", EditorLogic.fetch.shipNameField.text);
        Assert.Equal(Craft("old-file"), ShipConstruction.GetSavePath("Street Car"));
        EditorLogic.fetch.SaveShip();
        Assert.Equal(new[] { Craft("old-file") }, Directory.GetFiles(SphShips));
        Assert.Equal("Street Car", ConfigNode.Load(Craft("old-file")).GetValue("ship"));
    }
}
