// The start: does the game's part. Boots the stand-in at a fresh root holding a copy of the
// repo's GameData and the three mod assemblies, then plays one session as a player would.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Main finds the repository by walking up from the executable's folder, installs and boots there,
/// then steps through the main menu, space center, SPH editor, garage and flight, printing after
/// each step. Each of Show, Garage and Drive prints only the Host.Log lines past logShown and then
/// moves logShown to the log's count, so lines appear once, under the step that produced them.
/// Garage must run in the editor before Host.Launch, because its clicks act on the ship EditorLogic
/// holds; Drive then works on the vessel Launch returns.
/// </summary>
static class Program
{
    /// <summary>
    /// Count of Host.Log lines already printed; skipping this many gives only the lines not yet
    /// shown.
    /// </summary>
    static int logShown;

    static void Main()
    {
        string repo = AppContext.BaseDirectory;
        while (repo != null && !Directory.Exists(Path.Combine(repo, "001_ZalroNo"))) repo = Path.GetDirectoryName(repo);
        // Each mod assembly is found through a type it defines, and Install copies it into
        // GameData/KDAVehicles/Plugins.
        string root = Host.Install(Path.Combine(repo, "GameData"), "KDAVehicles",
            typeof(KDAEngine).Assembly.Location, typeof(DRALANIA).Assembly.Location, typeof(KDARaceSeat).Assembly.Location);

        Console.WriteLine("Root: " + root);
        Host.Boot(root);
        // Boot has already passed through LOADING into the main menu, so LOADING's addons are
        // listed without the log, whose lines so far print under MAINMENU.
        Console.WriteLine("== " + GameScenes.LOADING);
        Console.WriteLine("   addons created: " + string.Join(", ", Host.AddonsCreatedIn(GameScenes.LOADING)));
        Show(GameScenes.MAINMENU);
        Host.GoTo(GameScenes.SPACECENTER);
        Show(GameScenes.SPACECENTER);
        Host.GoToEditor(EditorFacility.SPH);
        Show(GameScenes.EDITOR);
        Garage();
        Vessel car = Host.Launch();
        Show(GameScenes.FLIGHT);
        Drive(car);
    }

    // The garage from the toolbar: prebuild the car from its body, load it, add a race seat from
    // the BUILD palette, then leave for launch.
    static void Garage()
    {
        Host.Toolbar("KDA garage toolbar");
        Console.WriteLine("== toolbar menu: " + string.Join(" | ", Host.Drawn));
        Host.Click("GO TO KDA GARAGE");
        // Drawn still holds the frame in which the click was taken, so one more frame lets the
        // garage draw what the click opened.
        Host.Frames(1);
        Console.WriteLine("== garage: " + string.Join(" | ", Host.Drawn.Take(8)));
        Host.Click("PREBUILD CAR");
        Host.Frames(1);
        Console.WriteLine("   prebuild: " + string.Join(" | ", Host.Drawn.Where(t => t.StartsWith("CHASSIS: ") || t.StartsWith("COMPLETE: ") || t.StartsWith("LOAD SAVED: "))));
        Host.Click("CHASSIS: KDA Coupe");
        Host.Frames(1);
        // First throws if no drawn text starts with "LOAD ", which ends the run there.
        Console.WriteLine("   " + Host.Drawn.First(t => t.StartsWith("LOAD ")));
        Host.Click("LOAD CAR");
        Host.Frames(5);
        Console.WriteLine("   " + Host.Drawn.First(t => t.StartsWith("Loaded ")));
        Host.Click("BUILD");
        Host.Frames(1);
        Host.Click("KDA Race Seat\nCrew equipment");
        Console.WriteLine("   parts: " + string.Join(", ", EditorLogic.fetch.ship.parts.Select(p => p.partInfo.name)));
        Host.Click("CREW / LAUNCH");
        foreach (string line in Host.Log.Skip(logShown)) Console.WriteLine("   log: " + line);
        logShown = Host.Log.Count;
    }

    static void Drive(Vessel car)
    {
        KDAEngine engine = car.rootPart.FindModuleImplementing<KDAEngine>();
        Host.Event(car.rootPart, "Engine ON");
        Console.WriteLine("== driving: engine " + engine.status + ", holding W");
        Host.Hold(KeyCode.W);
        // Each step runs ceil(0.5 / fixedDeltaTime) frames, for example 25 when fixedDeltaTime is
        // 0.02, so the loop covers six seconds; t is printed from the step count, not measured.
        for (int i = 1; i <= 12; i++)
        {
            Host.Seconds(0.5f);
            Console.WriteLine($"   t={i * 0.5f,4:F1}s  {engine.status,-12} rpm {engine.engineRpm,5:F0}  gear {engine.gearDisplay,-3}  speed {engine.speedKmh,5:F1} km/h");
        }
        Console.WriteLine("   HUD: " + string.Join(" | ", Host.Drawn));
        Host.Release(KeyCode.W);
        foreach (string line in Host.Log.Skip(logShown)) Console.WriteLine("   log: " + line);
        logShown = Host.Log.Count;
    }

    static void Show(GameScenes scene)
    {
        Console.WriteLine("== " + scene);
        Console.WriteLine("   addons created: " + string.Join(", ", Host.AddonsCreatedIn(scene)));
        string toolbar = string.Join(", ", Host.ToolbarButtons.Select(b => b.texture.name));
        if (toolbar.Length > 0) Console.WriteLine("   toolbar: " + toolbar);
        foreach (string line in Host.Log.Skip(logShown)) Console.WriteLine("   log: " + line);
        logShown = Host.Log.Count;
    }
}
