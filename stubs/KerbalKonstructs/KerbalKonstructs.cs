// Stand-in for the Kerbal Konstructs mod: a database of placed statics and a launch-site manager
// that creates (as game launch sites at a static's pad transform), opens and selects launch sites.
// A test or run places statics as the game loads them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbalKonstructs.Core
{
    public sealed class StaticModel
    {
        public string name;
        public GameObject prefab;
    }

    public sealed class StaticInstance
    {
        public StaticModel model;
        public GameObject mesh;
        public string UUID = Guid.NewGuid().ToString();
        public CelestialBody CelestialBody;
        public bool isDestroyed;
    }

    public static class StaticDatabase
    {
        public static List<StaticInstance> allStaticInstances = new List<StaticInstance>();
    }

    public sealed class LaunchSite
    {
        public string LaunchSiteName, LaunchPadTransform, LaunchSiteType, OpenCloseState;
        public StaticInstance staticInstance;
        public bool isOpen => OpenCloseState == "Open";
    }

    public static class LaunchSiteManager
    {
        static readonly List<LaunchSite> sites = new List<LaunchSite>();
        public static LaunchSite Current { get; private set; }
        public static LaunchSite GetLaunchSiteByName(string name) => sites.FirstOrDefault(s => s.LaunchSiteName == name);
        // The site is added to the game's launch sites, its craft spawning at the static's pad transform.
        public static void CreateLaunchSite(StaticInstance instance, ConfigNode cfg)
        {
            var site = new LaunchSite
            {
                LaunchSiteName = cfg.GetValue("LaunchSiteName"), LaunchPadTransform = cfg.GetValue("LaunchPadTransform"),
                LaunchSiteType = cfg.GetValue("LaunchSiteType"), OpenCloseState = cfg.GetValue("OpenCloseState") ?? "Closed", staticInstance = instance
            };
            sites.Add(site);
            Transform pad = instance.mesh == null ? null : instance.mesh.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == site.LaunchPadTransform);
            if (pad != null) LaunchSites.Add(site.LaunchSiteName, pad);
        }
        public static void OpenLaunchSite(LaunchSite site) { site.OpenCloseState = "Open"; }
        public static void setLaunchSite(LaunchSite site) { Current = site; }
    }
}
