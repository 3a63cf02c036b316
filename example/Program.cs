// The start: does the game's part. Boots the stand-in at a fresh root holding a copy of the
// repo's GameData and the three mod assemblies, then plays one session as a player would.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

static class Program
{
    static int logShown;

    static void Main()
    {
        string repo = AppContext.BaseDirectory;
        while (repo != null && !Directory.Exists(Path.Combine(repo, "001_ZalroNo"))) repo = Path.GetDirectoryName(repo);
        string root = Path.Combine(Path.GetTempPath(), "kda-example-" + Guid.NewGuid().ToString("N"));
        Copy(Path.Combine(repo, "GameData"), Path.Combine(root, "GameData"));
        string plugins = Path.Combine(root, "GameData", "KDAVehicles", "Plugins");
        Directory.CreateDirectory(plugins);
        foreach (Type t in new[] { typeof(KDAEngine), typeof(DRALANIA), typeof(KDARaceSeat) })
            File.Copy(t.Assembly.Location, Path.Combine(plugins, Path.GetFileName(t.Assembly.Location)), true);

        Console.WriteLine("Root: " + root);
        Host.Boot(root);
        Console.WriteLine("== " + GameScenes.LOADING);
        Console.WriteLine("   addons created: " + string.Join(", ", Host.AddonsCreatedIn(GameScenes.LOADING)));
        Show(GameScenes.MAINMENU);
        Host.GoTo(GameScenes.SPACECENTER);
        Show(GameScenes.SPACECENTER);
        Host.GoToEditor(EditorFacility.SPH);
        Show(GameScenes.EDITOR);
        Host.GoTo(GameScenes.FLIGHT);
        Show(GameScenes.FLIGHT);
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

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        if (!Directory.Exists(from)) return;
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }
}
