/*
 * Follows a save identity from host to joining client. The host sends client 4 one identity
 * message on join and another when the crew is fired. Replaying both as client 4 first adopts a
 * joined-host save key, then wipes the tokens and shows CREW FIRED.
 */
using System.Collections.Generic;
using MelvoDex.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class HostSaveIdentityTests
    {
        private const string IdentityMessage = "MelvoDex.HostSaveIdentity.IdentityClientRpc";

        [Fact]
        public void JoiningClientGetsTheHostsSaveAndWipesItWhenTheCrewIsFired()
        {
            Host.Load();
            var toClient = new List<byte[]>();
            // Only identity messages addressed to client 4 are kept, so toClient[0] is the join
            // message and toClient[1] the firing message.
            void Watch(string name, ulong to, byte[] bytes) { if (name == IdentityMessage && to == 4) toClient.Add(bytes); }
            CustomMessagingManager.Sent += Watch;
            try
            {
                GameWorld.Start(saveFile: "LCSaveFile7");
                EngineLoop.Tick();
                GameWorld.Join(4);
                ProgressionApi.AddTokens(7);
                // Resetting the saved values and the ship is what fires the crew here. It drops
                // the host's 7 tokens to 0 and sends the second message.
                GameWorld.Game.ResetSavedGameValues();
                GameWorld.Round.ResetShip();
                Assert.Equal(2, toClient.Count);
                Assert.Equal(0, ProgressionApi.AvailableTokens);

                GameWorld.Start(host: false, clientId: 4);
                Assert.Contains(GameWorld.Network.NetworkPrefabs, prefab => prefab.GetComponent<TokenCoins.TokenCoin>() != null);
                EngineLoop.Tick();
                GameWorld.Receive(IdentityMessage, 0, toClient[0]);
                EngineLoop.Tick();
                Assert.True(SaveKey.TryGetCurrent(out string key));
                Assert.True(FiredCrewResetPolicy.IsJoinedHostKey(key));
                ProgressionApi.AddTokens(5);
                Assert.Equal(5, ProgressionApi.AvailableTokens);

                GameWorld.Receive(IdentityMessage, 0, toClient[1]);
                EngineLoop.Tick();
                Assert.Equal(0, ProgressionApi.AvailableTokens);
                Assert.Equal("CREW FIRED", GameWorld.Hud.tipsPanelHeader.text);
            }
            finally { CustomMessagingManager.Sent -= Watch; GameWorld.Stop(); }
        }
    }
}
