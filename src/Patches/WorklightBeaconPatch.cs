/*
 * The worklight beacon throw as the crew sees it. The thrower's key sends the throw to the host,
 * which serves it on the throw cooldown (WorklightBeaconThrowRules.HostAcceptsThrow) and relays it
 * to everyone; every other player then sees the thrower throw (WorklightObserverThrow), through the
 * third-person pack registered from its manifest beside the DLL (WorklightPackRegistration). The
 * thrower's held item is stowed for the length of a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using MelvoDex.Interactive;
using MelvoDex.Upgrades;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Y4NGZInteractions.InteractionAnimationApi;

namespace MelvoDex.Patches
{
    internal static class WorklightBeaconPatch
    {
        private const string MsgThrowServer = "MelvoDex.WorklightBeacon.ThrowServerRpc";
        private const string MsgThrowClient = "MelvoDex.WorklightBeacon.ThrowClientRpc";
        /// <summary>The third-person clips, shared by the manifest pack and the observer overlay.</summary>
        internal const string ThirdPersonBundleFile = "y4ngz-worklightbeacon-thirdperson.bundle";
        /// <summary>The body animator's trigger for the stock item throw.</summary>
        private const string VanillaThrowTrigger = "ThrowItem";

        private static readonly WorklightPackRegistration ThirdPersonPack = new WorklightPackRegistration(
            WorklightBeaconThrowRules.PackId, WorklightBeaconThrowRules.InteractionId, WorklightBeaconThrowRules.ManifestFileName,
            InteractionAnimationPresentationKind.TransientTool, "third-person throw");

        /// <summary>
        /// Set on the first load attempt and never cleared, so the bundle file is read at most
        /// once. If that load yields null, later calls return the same null.
        /// </summary>
        private static bool _bundleAttempted;
        private static AssetBundle _thirdPersonBundle;
        /// <summary>On the host: when each client's next throw is due.</summary>
        private static readonly Dictionary<ulong, float> ThrowDueAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Each stowed held item, paired with the time its stow ends. Tick disposes the handle once
        /// Time.time reaches that time, and a new throw replaces the older entry.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, (HeldItemStowHandle Handle, float Until)> Stowed =
            new Dictionary<PlayerControllerB, (HeldItemStowHandle, float)>();

        internal static void RegisterNetworkMessages(NetworkManager network)
        {
            var messages = network.CustomMessagingManager;
            // Only the host handles throw requests, while every peer handles relayed throws.
            if (network.IsServer) messages.RegisterNamedMessageHandler(MsgThrowServer, OnThrowServerRpc);
            messages.RegisterNamedMessageHandler(MsgThrowClient, OnThrowClientRpc);
        }

        internal static void Tick()
        {
            // Iterates over a copy of the entries, since expired stows are removed during the
            // loop.
            foreach (var stowed in new List<KeyValuePair<PlayerControllerB, (HeldItemStowHandle Handle, float Until)>>(Stowed))
            {
                if (Time.time < stowed.Value.Until) continue;
                stowed.Value.Handle.Dispose();
                Stowed.Remove(stowed.Key);
            }
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            var network = NetworkManager.Singleton;
            // Sending needs all of these: a living, controlled local player, a connected client, a
            // press of the throw key this frame, and worklight_beacon rank 1 or higher. If any
            // check fails, the tick ends after the stow cleanup above.
            if (local == null || !local.isPlayerControlled || local.isPlayerDead || Plugin.Keybinds == null || network == null || !network.IsClient
                || !UpgradeRuntime.UpgradeInput.WasPressed(Plugin.Keybinds.WorklightBeaconThrow) || ZENRIRIXUpgradeManager.GetLevel("worklight_beacon") < 1
                || !NamedMessageSetup.EnsureRegistered()) return;
            using var writer = new FastBufferWriter(4, Allocator.Temp);
            // The whole payload is the sender's own player id, 4 bytes. The host compares it with
            // the slot it maps from the sender's client id.
            writer.WriteValueSafe(StartOfRound.Instance.thisClientPlayerId);
            network.CustomMessagingManager.SendNamedMessage(MsgThrowServer, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void OnThrowServerRpc(ulong senderClientId, FastBufferReader reader)
        {
            var network = NetworkManager.Singleton;
            var round = StartOfRound.Instance;
            if (network == null || !network.IsServer || round == null) return;
            try
            {
                reader.ReadValueSafe(out int playerId);
                // found holds only when the sender's mapped slot equals the claimed player id, so
                // a throw claimed for another player is refused.
                var found = ProgressionSuitRules.TryMapSenderToPlayerSlot(round.ClientPlayerList, round.allPlayerScripts.Length, senderClientId, out var slot) && slot == playerId;
                // A client with no entry yet gets dueAt 0, the default that TryGetValue leaves.
                ThrowDueAt.TryGetValue(senderClientId, out var dueAt);
                // Refused when the sender is unknown or mismatched, when the thrower is dead, or
                // when HostAcceptsThrow rejects the time. Each refusal is logged, with no
                // once-only gate.
                if (!found || round.allPlayerScripts[slot].isPlayerDead || !WorklightBeaconThrowRules.HostAcceptsThrow(Time.time, dueAt, out var nextDueAt))
                {
                    Plugin.Log?.LogInfo($"[WorklightBeacon] throw from client {senderClientId} refused.");
                    return;
                }
                // The next due time is stored only when a throw is accepted, so refused presses do
                // not move the cooldown.
                ThrowDueAt[senderClientId] = nextDueAt;
                using var writer = new FastBufferWriter(4, Allocator.Temp);
                writer.WriteValueSafe(playerId);
                // Relayed to every client, the host's own included; the thrower's copy comes back
                // to it here as well.
                network.CustomMessagingManager.SendNamedMessageToAll(MsgThrowClient, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.WorklightBeacon.server:" + senderClientId, LogScope.Round))
                    Plugin.Log?.LogWarning($"[WorklightBeacon] Malformed throw from {senderClientId}: {ex.Message}");
            }
        }

        private static void OnThrowClientRpc(ulong senderClientId, FastBufferReader reader)
        {
            var round = StartOfRound.Instance;
            try
            {
                reader.ReadValueSafe(out int playerId);
                if (round == null || playerId < 0 || playerId >= round.allPlayerScripts.Length) return;
                var thrower = round.allPlayerScripts[playerId];
                // On the thrower's own machine the relay only stows the held item. The
                // third-person animation plays only for the other players.
                if (thrower == round.localPlayerController)
                {
                    StowHeldItemForThrow(thrower);
                    Plugin.Log?.LogInfo("[WorklightBeacon] beacon thrown.");
                    return;
                }
                // The third-person pack is registered on the first observed throw, before
                // WorklightObserverThrow plays it.
                ThirdPersonPack.TryEnsure();
                WorklightObserverThrow.Play(thrower);
            }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.WorklightBeacon.client", LogScope.Round))
                    Plugin.Log?.LogWarning("[WorklightBeacon] Malformed relayed throw: " + ex.Message);
            }
        }

        internal static AssetBundle LoadSharedThirdPersonBundle()
        {
            if (_bundleAttempted) return _thirdPersonBundle;
            _bundleAttempted = true;
            // If the assembly location has no directory, the empty fallback makes the path just
            // the bundle file name.
            var directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
            // AssetBundle.LoadFromFile returns null when the file cannot be loaded, and that null
            // is what gets cached.
            _thirdPersonBundle = AssetBundle.LoadFromFile(Path.Combine(directory, ThirdPersonBundleFile));
            return _thirdPersonBundle;
        }

        /// <summary>
        /// A null bundle or an empty clip name gives null without a lookup. LoadAsset itself
        /// returns null when no clip of that name exists.
        /// </summary>
        internal static AnimationClip ResolveBundleClip(AssetBundle bundle, string clipName) =>
            bundle != null && !string.IsNullOrEmpty(clipName) ? bundle.LoadAsset<AnimationClip>(clipName) : null;

        internal static void PlayVanillaThrow(PlayerControllerB player)
        {
            // Without a player or a body animator, nothing is triggered.
            if (player != null && player.playerBodyAnimator != null) player.playerBodyAnimator.SetTrigger(VanillaThrowTrigger);
        }

        /// <summary>Hides the held item until the throw is over.</summary>
        internal static void StowHeldItemForThrow(PlayerControllerB player)
        {
            // A stow still running for this player is released before a new one is acquired, so a
            // repeated throw does not leave the older handle open.
            if (Stowed.TryGetValue(player, out var previous)) previous.Handle.Dispose();
            // The item stays stowed for ThrowCooldownSeconds from now, and Tick releases it
            // afterwards.
            Stowed[player] = (HeldItemStowService.Acquire(player), Time.time + WorklightBeaconThrowRules.ThrowCooldownSeconds);
        }

        internal static void Reset()
        {
            // Releases every stow before clearing the table, then forgets all host cooldowns and
            // resets the pack registration and the observer throw. The bundle cache is left as it
            // is.
            foreach (var stowed in Stowed.Values) stowed.Handle.Dispose();
            Stowed.Clear();
            ThrowDueAt.Clear();
            ThirdPersonPack.Reset();
            WorklightObserverThrow.OnDisconnected();
        }
    }

    /// <summary>The beacon lamp: a small light that a hand or the ground holds.</summary>
    internal static class WorklightBeaconProjectile
    {
        /// <summary>
        /// Returns null without a parent. Otherwise it returns a child object carrying a Light with
        /// Unity's default settings. Passing false to SetParent keeps the zero local position, so
        /// the lamp sits at the parent's origin.
        /// </summary>
        internal static GameObject TryCreateLamp(Transform parent)
        {
            if (parent == null) return null;
            var lamp = new GameObject("WorklightBeaconLamp");
            lamp.transform.SetParent(parent, false);
            lamp.AddComponent<Light>();
            return lamp;
        }
    }
}
