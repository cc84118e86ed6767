using System.Collections.Generic;
using System.IO;
using MelvoDex.Example;
using MelvoDex.Gui;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class MenuAudioTests
    {
        [Fact]
        public void MenuEventsPlayTheirBundledClipsOnTheHudAndMovesAlternate()
        {
            Host.Load();
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), PlayerMenuBundle.BundleName);
            File.WriteAllText(path, "");
            var assets = new Dictionary<string, Object>();
            foreach (string name in new[] { "menu01", "menu02", "click", "buy" }) assets[name] = new AudioClip { name = name };
            AssetBundle.Files[path] = assets;
            GameWorld.Start();
            var heard = new List<string>();
            void Listen(AudioSource source, AudioClip clip) { if (source == GameWorld.Hud.UIAudio) heard.Add(clip.name); }
            AudioSource.Played += Listen;
            try
            {
                MenuAudio.PlayNav();
                MenuAudio.PlayNav();
                MenuAudio.PlayPurchase();
                MenuAudio.PlayDeny();
                Assert.Equal(new[] { "menu01", "menu02", "buy" }, heard);
            }
            finally
            {
                AudioSource.Played -= Listen;
                GameWorld.Stop();
                AssetBundle.Files.Remove(path);
                File.Delete(path);
            }
        }
    }
}
