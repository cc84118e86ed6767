/*
 * Checks suit syncing from both sides. Switching the local player to an owned rack suit writes a
 * file named after the save slot. Starting that save again restores suit 1 and sends the client
 * RPC. The host applies a client's suit request only to that client's own player slot.
 */
using System.Collections.Generic;
using System.IO;
using MelvoDex.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class ProgressionSuitSyncTests
    {
        [Fact]
        public void RackSuitIsRememberedPerSaveAndRestoredWhenThatSaveLoads()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile3");
            var sent = new List<string>();
            void Watch(string name, ulong to, byte[] bytes) => sent.Add(name);
            CustomMessagingManager.Sent += Watch;
            try
            {
                EngineLoop.Tick();
                var rack = new GameObject("Rack").AddComponent<UnlockableSuit>();
                rack.suitID = 1;
                // The suit is added to the owned list before the switch that should be remembered.
                PlayerLevelStore.Get().suits.Add("Green suit");
                rack.SwitchSuitToThis(GameWorld.Local);
                Assert.True(File.Exists(Path.Combine(PlayerLevelStore.FolderPath, "LCSaveFile3.txt")));

                GameWorld.Start(saveFile: "LCSaveFile3");
                EngineLoop.Tick();
                Assert.Equal(1, GameWorld.Local.currentSuitID);
                Assert.Contains("ZENRIRIXProgression.SetSuitClientRpc", sent);
            }
            finally { CustomMessagingManager.Sent -= Watch; GameWorld.Stop(); }
        }

        [Fact]
        public void HostAppliesAClientsSuitToItsOwnSlotOnly()
        {
            Host.Load();
            GameWorld.Start();
            try
            {
                EngineLoop.Tick();
                GameWorld.Join(5);
                // ClientPlayerList maps client 5 to its slot. That slot is the only one the
                // request may change, and the host's own suit stays 0.
                int slot = GameWorld.Round.ClientPlayerList[5];
                // The request is a four-byte suit id followed by one byte, five bytes in all.
                using var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
                writer.WriteValueSafe(3);
                writer.WriteValueSafe((byte)0);
                GameWorld.Receive("ZENRIRIXProgression.SetSuitServerRpc", 5, writer.ToArray());
                Assert.Equal(3, GameWorld.Round.allPlayerScripts[slot].currentSuitID);
                Assert.Equal(0, GameWorld.Local.currentSuitID);

                // Neither client 9, which has no slot, nor a 2-byte payload too short for the id
                // moves the slot off suit 3.
                GameWorld.Receive("ZENRIRIXProgression.SetSuitServerRpc", 9, writer.ToArray());
                GameWorld.Receive("ZENRIRIXProgression.SetSuitServerRpc", 5, new byte[2]);
                Assert.Equal(3, GameWorld.Round.allPlayerScripts[slot].currentSuitID);
            }
            finally { GameWorld.Stop(); }
        }
    }
}
