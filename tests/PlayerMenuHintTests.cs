/*
 * Checks that the control tips list the player menu key while the menu may open. Typing in chat
 * removes the tip and makes CanOpenPurchaseMenu refuse with that reason.
 */
using MelvoDex.Example;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class PlayerMenuHintTests
    {
        [Fact]
        public void ControlTipsOfferThePlayerMenuKeyOnlyWhileTheMenuMayOpen()
        {
            Host.Load();
            GameWorld.Start();
            try
            {
                // One tick lets the tips refresh before they are read.
                EngineLoop.Tick();
                Assert.Contains(GameWorld.Hud.controlTipLines, line => line.text == "Player Menu : [P]");
                GameWorld.Local.isTypingChat = true;
                EngineLoop.Tick();
                Assert.DoesNotContain(GameWorld.Hud.controlTipLines, line => line.text == "Player Menu : [P]");
                Assert.False(Plugin.CanOpenPurchaseMenu(out string reason));
                Assert.Equal("typing in chat", reason);
            }
            finally { GameWorld.Stop(); }
        }
    }
}
