// Boots the host as the game would: a fresh root holding a copy of the repo's GameData with the
// three mod assemblies installed under it.
using System;
using System.IO;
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
        string root = Host.Install(Path.Combine(Repo, "GameData"), "KDAVehicles",
            typeof(KDAEngine).Assembly.Location, typeof(DRALANIA).Assembly.Location, typeof(KDARaceSeat).Assembly.Location);
        Host.Boot(root);
        return root;
    }

    public static T Addon<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();
}
