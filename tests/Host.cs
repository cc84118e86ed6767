/*
 * Gives tests one shared plug-in instance. The first Load writes a config into a per-run temp
 * folder, points BepInEx's config path there and adds the plug-in component. Later calls return
 * that same instance. Test parallelization is disabled so tests sharing it and the game world run
 * one at a time.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoDex.Tests
{
    /// <summary>Loads the plug-in once, as BepInEx would, with a config file written beforehand.</summary>
    internal static class Host
    {
        internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "melvodex-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly object Gate = new object();
        private static Plugin _plugin;

        internal static Plugin Load()
        {
            lock (Gate)
            {
                if (_plugin != null) return _plugin;
                Directory.CreateDirectory(ConfigDir);
                // SuitPrice 75 is the value PluginTests expects. Settings not written keep their
                // defaults.
                File.WriteAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"), "[Purchases]\nSuitPrice = 75\n");
                Paths.ConfigPath = ConfigDir;
                return _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            }
        }
    }
}
