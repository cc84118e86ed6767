/*
 * Checks BundledAudioClips against a bundle file that is missing and one that is present. A
 * missing name gives null from Get, and the test expects exactly one warning that names the file,
 * even after unscaled time moves on by 3 seconds. The test then writes an empty file next to the
 * plugin assembly and fills the AssetBundle.Files table with the clip. It expects Get to return
 * that same clip instance.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using MelvoDex.Effects;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class BundledAudioClipsTests
    {
        [Fact]
        public void MissingBundleIsLoggedOnceAndAPresentBundleServesItsClips()
        {
            Host.Load();
            var warnings = new List<string>();
            void Listen(ManualLogSource source, LogLevel level, object data) { if (level == LogLevel.Warning) warnings.Add(data.ToString()); }
            // Warnings are caught through the static Listeners event. The finally block detaches
            // the handler, so later tests add nothing to this list.
            ManualLogSource.Listeners += Listen;
            try
            {
                var missing = new BundledAudioClips("melvodex-test-missing.bundle", "Test");
                Assert.Null(missing.Get("ping"));
                Time.unscaledTime += 3f;
                Assert.Null(missing.Get("ping"));
                Assert.Single(warnings.FindAll(w => w.Contains("melvodex-test-missing.bundle")));

                string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "melvodex-test-sfx.bundle");
                File.WriteAllText(path, "");
                var clip = new AudioClip { name = "ping" };
                // The stub looks up assets by the bundle's full path, so this key must match the
                // path that was written above.
                AssetBundle.Files[path] = new Dictionary<string, Object> { ["ping"] = clip };
                Assert.Same(clip, new BundledAudioClips("melvodex-test-sfx.bundle", "Test").Get("ping"));
            }
            finally { ManualLogSource.Listeners -= Listen; }
        }
    }
}
