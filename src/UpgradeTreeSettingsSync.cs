/*
 * Carries the host's skill-tree settings to the clients, so every machine places and prices the
 * upgrades by the host's rules. A joined client asks the host for its snapshot at the handshake's
 * retry pace until one is accepted; the host answers with its active settings, encoded by
 * UpgradeTreeSettings. Reset drops the host's rules when the session ends.
 */
using System;
using MelvoDex.Upgrades;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex
{
    /// <summary>
    /// A joined client keeps asking from Tick, which runs each frame after StartOfRound.Update. It
    /// stops once the settings source no longer reports purchases waiting for the host. The request
    /// is an empty message. The reply is a length-prefixed byte array that the client accepts only
    /// from the server and only if it decodes. _nextRequestAt paces the retries, and both
    /// RegisterNetworkMessages and Reset set it back to zero.
    /// </summary>
    internal static class UpgradeTreeSettingsSync
    {
        private const string MsgRequestServer = "MelvoDex.UpgradeTreeSync.RequestServerRpc";
        private const string MsgSnapshotClient = "MelvoDex.UpgradeTreeSync.SnapshotClientRpc";
        /// <summary>
        /// The unscaled time before which no further request is sent; zero means the next Tick may
        /// send one at once.
        /// </summary>
        private static float _nextRequestAt;

        internal static void RegisterNetworkMessages(NetworkManager network)
        {
            _nextRequestAt = 0f;
            CustomMessagingManager messages = network.CustomMessagingManager;
            if (network.IsServer) messages.RegisterNamedMessageHandler(MsgRequestServer, OnRequestServerRpc);
            messages.RegisterNamedMessageHandler(MsgSnapshotClient, OnSnapshotClientRpc);
        }

        internal static void Tick()
        {
            if (!UpgradeTreeSettingsSource.PurchasesWaitingForHost || Time.unscaledTime < _nextRequestAt
                || !NamedMessageSetup.EnsureRegistered()) return;
            // If a request goes at t = 10 with a retry time of R seconds, the next one waits until
            // 10 + R, even while frames keep ticking.
            _nextRequestAt = Time.unscaledTime + HostSaveHandshakeState.RequestRetrySeconds;
            using FastBufferWriter writer = new FastBufferWriter(0, Allocator.Temp);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(MsgRequestServer, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }

        internal static void Reset()
        {
            _nextRequestAt = 0f;
            UpgradeTreeSettingsSource.State.Reset();
        }

        private static void OnRequestServerRpc(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            // The host sends the settings it is actually using, selected from a fresh capture of
            // the upgrade catalog.
            byte[] snapshot = UpgradeTreeSettingsSource.Select(ZENRIRIXUpgradeCatalog.Capture()).Encode();
            using FastBufferWriter writer = new FastBufferWriter(snapshot.Length + sizeof(int), Allocator.Temp);
            // The length goes first so the client can check that the whole snapshot arrived before
            // it reads any bytes.
            writer.WriteValueSafe(snapshot.Length);
            foreach (byte b in snapshot) writer.WriteValueSafe(b);
            // Fragmented delivery lets a snapshot larger than a single packet still arrive whole
            // and in order.
            network.CustomMessagingManager.SendNamedMessage(MsgSnapshotClient, senderClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static void OnSnapshotClientRpc(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Ignored on the host and from any sender other than the server.
            if (network == null || network.IsServer || senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out int length);
                // A negative length, or one longer than the bytes left, throws into the catch
                // below instead of reading past the message.
                if (length < 0 || !reader.TryBeginRead(length)) throw new OverflowException("the snapshot is cut short");
                var snapshot = new byte[length];
                for (int i = 0; i < length; i++) reader.ReadValueSafe(out snapshot[i]);
                if (UpgradeTreeSettings.TryDecode(snapshot, out UpgradeTreeSettings settings, out string error))
                {
                    // Logged only when Publish reports that the rules took effect.
                    if (UpgradeTreeSettingsSource.Publish(settings)) Plugin.Log?.LogInfo("[UpgradeTreeSync] the host's skill-tree rules are active.");
                }
                else if (LogGate.Once("MelvoDex.UpgradeTreeSync.decode", LogScope.Round))
                    Plugin.Log?.LogWarning("[UpgradeTreeSync] the host's skill-tree rules were refused: " + error);
            }
            catch (Exception ex)
            {
                // Each kind of failure is logged at most once per round.
                if (LogGate.Once("MelvoDex.UpgradeTreeSync.receive", LogScope.Round))
                    Plugin.Log?.LogWarning("[UpgradeTreeSync] malformed rules from host: " + ex.Message);
            }
        }
    }
}
