/*
 * The Foreman's Ping and Inspire gestures on their keys, seen by every player. The key starts the
 * gesture on the local player (ForemanGesturePack; without the gesture pack, Ping falls back to the
 * vanilla point, eased in and out by ForemanPingGestureMath) and sends it to the host, which checks
 * it with ForemanGestureRelayRules and relays it to everyone; the others play it on that player.
 * ForemanGestureCancelPatch cancels a gesture for another animation here, and the cancel travels
 * the same way.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using MelvoDex.Upgrades;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Patches
{
    internal static class ForemanPingPatch
    {
        internal enum Gesture : byte { Point, Inspire, Cancel }

        /// <summary>
        /// Named-message channels: clients send requests on the server channel, and the host
        /// answers every peer on the client channel.
        /// </summary>
        private const string MsgGestureServer = "MelvoDex.ForemanGesture.ServerRpc";
        private const string MsgGestureClient = "MelvoDex.ForemanGesture.ClientRpc";

        /// <summary>The body animator's arm layer that holds the vanilla point, and its timing.</summary>
        internal const int VanillaPointLayer = 1;
        /// <summary>
        /// Fade-in rate for easing toward full weight; a vanilla point lasts PointHoldSeconds +
        /// PointFadeOutSeconds = 1.2 s from its start, and the fade-in runs inside the hold.
        /// </summary>
        internal const float PointFadeInSeconds = 0.14f;
        internal const float PointHoldSeconds = 1f;
        internal const float PointFadeOutSeconds = 0.2f;

        /// <summary>Vanilla points running, by player, with the time each began.</summary>
        private static readonly Dictionary<PlayerControllerB, float> VanillaPoints = new Dictionary<PlayerControllerB, float>();

        /// <summary>
        /// Only the host registers the request handler, but every peer registers the relay handler.
        /// The host therefore also receives its own relays.
        /// </summary>
        internal static void RegisterNetworkMessages(NetworkManager network)
        {
            var messages = network.CustomMessagingManager;
            if (network.IsServer) messages.RegisterNamedMessageHandler(MsgGestureServer, OnGestureServerRpc);
            messages.RegisterNamedMessageHandler(MsgGestureClient, OnGestureClientRpc);
        }

        /// <summary>
        /// The null check keeps a null player away from the dictionary lookup, which would throw on
        /// a null key.
        /// </summary>
        internal static bool HasGestureToCancel(PlayerControllerB player) => ForemanGesturePack.IsActive(player) || (player != null && VanillaPoints.ContainsKey(player));

        internal static void CancelGestureForOtherAnimation(PlayerControllerB player)
        {
            ForemanGesturePack.Stop(player);
            StopVanillaPoint(player);
            // Only a cancel on the local player is sent, with tier 0. A cancel applied to a remote
            // body stays on this machine and is not echoed to the host.
            if (GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController) Send(Gesture.Cancel, 0);
        }

        internal static void Tick()
        {
            // Runs every frame ahead of the input checks, so it still runs while the local player
            // is missing or dead.
            ForemanGesturePack.Initialize();
            // Easing runs before the early return below, so remote players' points keep fading
            // even when there is no living local player.
            EaseVanillaPoints();
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || !local.isPlayerControlled || local.isPlayerDead || Plugin.Keybinds == null) return;
            // With no gesture pack registered, Ping needs only its upgrade and falls to the
            // vanilla point in Play. Because of the else-if, a frame starts at most one gesture,
            // and Ping wins when both keys are pressed.
            if (UpgradeRuntime.UpgradeInput.WasPressed(Plugin.Keybinds.ForemanPing) && ZENRIRIXUpgradeManager.GetLevel("ping") >= 1
                && (!ForemanGesturePack.IsRegistered || ForemanGesturePack.CanStart(local)))
            {
                // Played locally at once, then sent. OnGestureClientRpc skips the relayed copy for
                // the local player, so the gesture does not play twice.
                Play(local, Gesture.Point);
                Send(Gesture.Point, ZENRIRIXUpgradeManager.GetLevel("ping"));
            }
            else if (UpgradeRuntime.UpgradeInput.WasPressed(Plugin.Keybinds.ForemanInspire) && ZENRIRIXUpgradeManager.GetLevel("inspire") >= 1 && ForemanGesturePack.CanStart(local))
            {
                Play(local, Gesture.Inspire);
                Send(Gesture.Inspire, ZENRIRIXUpgradeManager.GetLevel("inspire"));
            }
        }

        internal static void Play(PlayerControllerB player, Gesture gesture)
        {
            switch (gesture)
            {
                case Gesture.Point:
                    // When the pack does not start a point and the body animator exists, a vanilla
                    // point begins at Time.time. A point already running restarts from now.
                    // EaseVanillaPoints handles its weight from then on.
                    if (!ForemanGesturePack.TryStartPoint(player) && player.playerBodyAnimator != null) VanillaPoints[player] = Time.time;
                    break;
                case Gesture.Inspire:
                    ForemanGesturePack.TryStartInspire(player);
                    break;
                // Cancel, and any byte outside the three members, lands here and stops both kinds
                // of gesture.
                default:
                    ForemanGesturePack.Stop(player);
                    StopVanillaPoint(player);
                    break;
            }
        }

        /// <summary>Eases each vanilla point in, holds it, eases it out and forgets it.</summary>
        private static void EaseVanillaPoints()
        {
            // Iterates over a copy because finished points are removed inside the loop, which
            // would break enumeration of the dictionary itself.
            foreach (var point in new List<KeyValuePair<PlayerControllerB, float>>(VanillaPoints))
            {
                var animator = point.Key != null ? point.Key.playerBodyAnimator : null;
                var elapsed = Time.time - point.Value;
                // A point ends when its animator is gone or once 1 + 0.2 = 1.2 s have passed. For
                // example, elapsed 1.25 s sets the layer to 0 and drops the entry.
                if (animator == null || elapsed >= PointHoldSeconds + PointFadeOutSeconds)
                {
                    if (animator != null) animator.SetLayerWeight(VanillaPointLayer, 0f);
                    VanillaPoints.Remove(point.Key);
                    continue;
                }
                // During the first second the weight eases from its current value toward 1 at the
                // fade-in rate. After that it eases from 1 to 0 over the fade-out; for example,
                // elapsed 1.1 s evaluates 0.1 s into the 0.2 s fade.
                var weight = elapsed < PointHoldSeconds
                    ? ForemanPingGestureMath.Evaluate(animator.GetLayerWeight(VanillaPointLayer), 1f, elapsed, PointFadeInSeconds)
                    : ForemanPingGestureMath.Evaluate(1f, 0f, elapsed - PointHoldSeconds, PointFadeOutSeconds);
                animator.SetLayerWeight(VanillaPointLayer, weight);
            }
        }

        private static void Send(Gesture gesture, int tier)
        {
            var network = NetworkManager.Singleton;
            var round = StartOfRound.Instance;
            if (network == null || round == null || !network.IsClient || !NamedMessageSetup.EnsureRegistered()) return;
            // 16 bytes hold the 9-byte payload: the gesture byte, the int player id and the int
            // tier, which OnGestureServerRpc reads back in that order.
            using var writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe((byte)gesture);
            writer.WriteValueSafe(round.thisClientPlayerId);
            writer.WriteValueSafe(tier);
            // ReliableSequenced keeps one client's gestures in send order, so a Point followed by
            // a Cancel arrives in that order.
            network.CustomMessagingManager.SendNamedMessage(MsgGestureServer, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void OnGestureServerRpc(ulong senderClientId, FastBufferReader reader)
        {
            var network = NetworkManager.Singleton;
            var round = StartOfRound.Instance;
            if (network == null || !network.IsServer || round == null) return;
            try
            {
                reader.ReadValueSafe(out byte gesture);
                reader.ReadValueSafe(out int playerId);
                reader.ReadValueSafe(out int tier);
                // The slot comes from the sender's network client id, not from the id in the
                // message. Both the slot and the claimed player id go to the relay rules, and the
                // tier is weighed only for Inspire.
                var found = ProgressionSuitRules.TryMapSenderToPlayerSlot(round.ClientPlayerList, round.allPlayerScripts.Length, senderClientId, out var slot);
                var sender = found ? round.allPlayerScripts[slot] : null;
                // Ping and the cancel need only the sender to be the gesture's player; Inspire also
                // a living sender who owns it.
                var relays = (Gesture)gesture == Gesture.Inspire
                    ? ForemanGestureRelayRules.EvaluateHostInspireGesture(found, found && sender.isPlayerControlled && !sender.isPlayerDead, slot, playerId, tier) == InspireGestureVerdict.Relay
                    : ForemanGestureRelayRules.EvaluateHostGestureCancel(found, slot, playerId) == GestureCancelVerdict.Relay;
                // A refused gesture is logged at most once per sender under the round scope, and
                // nothing is relayed.
                if (!relays)
                {
                    if (LogGate.Once("MelvoDex.ForemanGesture.refused:" + senderClientId, LogScope.Round))
                        Plugin.Log?.LogInfo($"[ForemanGesture] {(Gesture)gesture} from client {senderClientId} for player {playerId} not relayed.");
                    return;
                }
                // The tier is not relayed: clients get only the gesture byte and the player id, 5
                // bytes in an 8-byte buffer.
                using var writer = new FastBufferWriter(8, Allocator.Temp);
                writer.WriteValueSafe(gesture);
                writer.WriteValueSafe(playerId);
                // Sent to every client, including the host's own, and each client ignores the
                // relay for its local player.
                network.CustomMessagingManager.SendNamedMessageToAll(MsgGestureClient, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.ForemanGesture.server:" + senderClientId, LogScope.Round))
                    Plugin.Log?.LogWarning($"[ForemanGesture] Malformed gesture from {senderClientId}: {ex.Message}");
            }
        }

        private static void OnGestureClientRpc(ulong senderClientId, FastBufferReader reader)
        {
            var round = StartOfRound.Instance;
            try
            {
                reader.ReadValueSafe(out byte gesture);
                reader.ReadValueSafe(out int playerId);
                // Ids outside allPlayerScripts are dropped before indexing. A message too short to
                // read throws inside ReadValueSafe and ends in the catch.
                if (round == null || playerId < 0 || playerId >= round.allPlayerScripts.Length) return;
                var player = round.allPlayerScripts[playerId];
                // The local player already plays its own gesture.
                if (player != null && player != round.localPlayerController) Play(player, (Gesture)gesture);
            }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.ForemanGesture.client", LogScope.Round))
                    Plugin.Log?.LogWarning("[ForemanGesture] Malformed relayed gesture: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops every pack gesture and every vanilla point, setting each point's arm layer back to
        /// 0. The key list is copied because StopVanillaPoint removes entries.
        /// </summary>
        internal static void Reset()
        {
            ForemanGesturePack.StopAll();
            foreach (var player in new List<PlayerControllerB>(VanillaPoints.Keys)) StopVanillaPoint(player);
        }

        /// <summary>Ends a vanilla point at once, its arm layer back to 0.</summary>
        private static void StopVanillaPoint(PlayerControllerB player)
        {
            // When Remove finds no entry, no point was running, and the layer weight of that body
            // is left untouched.
            if (player != null && VanillaPoints.Remove(player) && player.playerBodyAnimator != null)
                player.playerBodyAnimator.SetLayerWeight(VanillaPointLayer, 0f);
        }
    }
}
