/*
 * Drives the gesture patches through a running host world with client 5 joined. A local ping key
 * press starts a point and relays it to clients. Relayed remote gestures play only when their
 * payload passes the host's checks. A remote player speaking without a walkie in hand gets an
 * overlay pose that ends once one is held. A relayed beacon throw shows a lamp in the thrower's
 * hand, and the cooldown refuses a repeat. Message and ThrowBy build payloads with Netcode's
 * FastBufferWriter, and Tick advances the engine loop.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using MelvoDex.Example;
using MelvoDex.Patches;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Walkie = ZENRIRIXInteractions.InteractionAnimationApi;
using Throw = Y4NGZInteractions.InteractionAnimationApi;

namespace MelvoDex.Tests
{
    public class GesturePatchTests
    {
        /// <summary>
        /// Writes the first value as one byte and each later value as a four-byte int, so
        /// Message(kind, 1, 0) is 1 + 4 + 4 = 9 bytes, well inside the 64-byte capacity.
        /// </summary>
        private static byte[] Message(params int[] values)
        {
            using var writer = new FastBufferWriter(64, Allocator.Temp);
            writer.WriteValueSafe((byte)values[0]);
            for (int i = 1; i < values.Length; i++) writer.WriteValueSafe(values[i]);
            return writer.ToArray();
        }

        /// <summary>
        /// The throw payload is only the player id as a four-byte int, which fills the 4-byte
        /// writer exactly.
        /// </summary>
        private static byte[] ThrowBy(int playerId)
        {
            using var writer = new FastBufferWriter(4, Allocator.Temp);
            writer.WriteValueSafe(playerId);
            return writer.ToArray();
        }

        private static void Tick(int frames) { for (int i = 0; i < frames; i++) EngineLoop.Tick(); }

        [Fact]
        public void PingKeyPointsAndIsRelayedARemotePointPlaysAndAnotherActionCancelsIt()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile9");
            var relayed = new List<string>();
            void Sent(string name, ulong to, byte[] bytes) => relayed.Add(name);
            CustomMessagingManager.Sent += Sent;
            try
            {
                GameWorld.Join(5);
                Tick(1);
                // Level 1 in ping unlocks the gesture for the local player, and the finally block
                // removes the entry so later tests see no level.
                PlayerLevelStore.Get().levels["ping"] = 1;
                // The key is held for one tick and then released, which counts as a single press.
                LethalCompanyInputUtils.Api.LcInputActions.PressPath("<Keyboard>/g");
                Tick(1);
                LethalCompanyInputUtils.Api.LcInputActions.PressPath("<Keyboard>/g", false);
                Assert.True(ForemanGesturePack.IsActive(GameWorld.Local));
                Assert.Contains("MelvoDex.ForemanGesture.ClientRpc", relayed);

                PlayerControllerB remote = GameWorld.Round.allPlayerScripts[1];
                // Of the three messages from client 5, only Point followed by 1 and 1 activates
                // the remote player. Inspire, and Point with a leading 0, do not.
                GameWorld.Receive("MelvoDex.ForemanGesture.ServerRpc", 5, Message((int)ForemanPingPatch.Gesture.Inspire, 1, 0));
                Assert.False(ForemanGesturePack.IsActive(remote));
                GameWorld.Receive("MelvoDex.ForemanGesture.ServerRpc", 5, Message((int)ForemanPingPatch.Gesture.Point, 0, 1));
                Assert.False(ForemanGesturePack.IsActive(remote));
                GameWorld.Receive("MelvoDex.ForemanGesture.ServerRpc", 5, Message((int)ForemanPingPatch.Gesture.Point, 1, 1));
                Assert.True(ForemanGesturePack.IsActive(remote));
                // Switching item slot counts as another action and cancels the running point.
                remote.SwitchToItemSlot(1);
                Assert.False(ForemanGesturePack.IsActive(remote));
            }
            finally { CustomMessagingManager.Sent -= Sent; PlayerLevelStore.Get().levels.Remove("ping"); GameWorld.Stop(); }
        }

        [Fact]
        public void WalkieRaisesForAPlayerSpeakingWithoutOneInHandAndEndsOnceLowered()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile9");
            try
            {
                PlayerControllerB talker = GameWorld.Round.allPlayerScripts[1];
                talker.isPlayerControlled = true;
                talker.speakingToWalkieTalkie = true;
                // Thirty ticks let the overlay start. Once the player holds a walkie, forty more
                // ticks let it end.
                Tick(30);
                Assert.True(Walkie.LCInteractionAnimationAPI.TryGetActiveInteraction(talker, Walkie.InteractionAnimationPresentationKind.Overlay, out _));
                talker.holdingWalkieTalkie = true;
                Tick(40);
                Assert.False(Walkie.LCInteractionAnimationAPI.TryGetActiveInteraction(talker, Walkie.InteractionAnimationPresentationKind.Overlay, out _));
            }
            finally { GameWorld.Stop(); }
        }

        [Fact]
        public void ObserversSeeARelayedBeaconThrowWithALampInHandAndTheCooldownRefusesARepeat()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile9");
            try
            {
                GameWorld.Join(5);
                Tick(1);
                PlayerControllerB thrower = GameWorld.Round.allPlayerScripts[1];
                GameWorld.Receive("MelvoDex.WorklightBeacon.ThrowServerRpc", 5, ThrowBy(1));
                // This API takes the handle by ref rather than out, so it is initialised before
                // the call.
                var active = default(Throw.InteractionAnimationHandle);
                Assert.True(Throw.LCInteractionAnimationAPI.TryGetActiveInteraction(thrower, Throw.InteractionAnimationPresentationKind.TransientTool, ref active));
                Transform hand = WorklightObserverThrow.FindBodyRightHand(thrower);
                Assert.Equal("WorklightBeaconLamp", hand.GetChild(0).name);

                // Stopping as an external replacement and ticking once must empty the hand. A
                // second throw straight after is refused by the cooldown.
                Throw.LCInteractionAnimationAPI.TryStopInteraction(active, Throw.InteractionAnimationStopReason.ExternalReplacement);
                Tick(1);
                Assert.Equal(0, hand.childCount);
                GameWorld.Receive("MelvoDex.WorklightBeacon.ThrowServerRpc", 5, ThrowBy(1));
                Assert.False(Throw.LCInteractionAnimationAPI.TryGetActiveInteraction(thrower, Throw.InteractionAnimationPresentationKind.TransientTool, ref active));
            }
            finally { GameWorld.Stop(); }
        }
    }
}
