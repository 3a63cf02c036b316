// Boots the host as the game would: a fresh root holding a copy of the repo's GameData with the
// three mod assemblies installed under it.
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    public static readonly string Repo = FindRepo();

    static string FindRepo()
    {
        string dir = AppContext.BaseDirectory;
        while (dir != null && !Directory.Exists(Path.Combine(dir, "001_ZalroNo"))) dir = Path.GetDirectoryName(dir);
        return dir ?? throw new InvalidOperationException("repository not found");
    }

    public static string Boot()
    {
        string root = Path.Combine(Path.GetTempPath(), "kda-test-" + Guid.NewGuid().ToString("N"));
        Copy(Path.Combine(Repo, "GameData"), Path.Combine(root, "GameData"));
        string plugins = Path.Combine(root, "GameData", "KDAVehicles", "Plugins");
        Directory.CreateDirectory(plugins);
        foreach (Type t in new[] { typeof(KDAEngine), typeof(DRALANIA), typeof(KDARaceSeat) })
            File.Copy(t.Assembly.Location, Path.Combine(plugins, Path.GetFileName(t.Assembly.Location)), true);
        Host.Boot(root);
        return root;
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

    public static T Addon<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();
}
