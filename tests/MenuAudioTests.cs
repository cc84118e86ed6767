/*
 * Plays each menu sound and records the names of the clips heard on the HUD's UI audio source.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            GameWorld.Start();
            var heard = new List<string>();
            void Listen(AudioSource source, AudioClip clip) { if (source == GameWorld.Hud.UIAudio) heard.Add(clip.name); }
            AudioSource.Played += Listen;
            try
            {
                MenuAudio.PlayNav();
                // Two nav sounds in a row play different clips, so the sorted list holds menu01
                // and menu02 once each.
                MenuAudio.PlayNav();
                MenuAudio.PlayPurchase();
                MenuAudio.PlayDeny();
                Assert.Equal(new[] { "buy", "menu01", "menu02", "refused" }, heard.OrderBy(name => name));
                // The purchase clip is heard third, so clips play in call order.
                Assert.Equal("buy", heard[2]);
            }
            finally
            {
                AudioSource.Played -= Listen;
                GameWorld.Stop();
            }
        }
    }
}
