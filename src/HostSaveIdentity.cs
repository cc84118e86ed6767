/*
 * Gives every hosted save a lasting identity and hands it to the clients, so that a client keeps
 * its progress for that host's save under "HOST#" plus the identity (SaveKey). The host creates the
 * identity on first use and keeps it in the save itself; it answers each request, pushes the
 * identity to a joining client and broadcasts it after a run reset. Every answer also carries the
 * save's crew run, which CrewRunNetwork compares with the client's ledger. A client asks at the
 * pace HostSaveHandshakeState sets and falls back to its local save when the host never answers.
 */
using System;
using MelvoDex.Patches;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex
{
    internal static class HostSaveIdentity
    {
        private const string MsgRequestServer = "MelvoDex.HostSaveIdentity.RequestServerRpc";
        private const string MsgIdentityClient = "MelvoDex.HostSaveIdentity.IdentityClientRpc";
        internal const string Es3IdentityKey = "MelvoDex_SaveIdentity";

        private static readonly HostSaveHandshakeState State = new HostSaveHandshakeState();

        /// <summary>True once a joined client has given up waiting for the host and uses its own save.</summary>
        internal static bool UsingLocalSave { get; private set; }

        internal static void RegisterNetworkMessages(NetworkManager network)
        {
            Clear();
            CustomMessagingManager messages = network.CustomMessagingManager;
            if (network.IsServer) messages.RegisterNamedMessageHandler(MsgRequestServer, OnRequestServerRpc);
            messages.RegisterNamedMessageHandler(MsgIdentityClient, OnIdentityClientRpc);
        }

        /// <summary>The hosted save's identity, created and stored in the save on first use; null without a save slot.</summary>
        internal static string CurrentIdentity()
        {
            string slot = GameNetworkManager.Instance?.currentSaveFileName;
            if (!SaveIdentityCleanupPolicy.TryGetManagedSlotName(slot, out _)) return null;
            string identity = ES3.Load(Es3IdentityKey, slot, string.Empty);
            if (!FiredCrewResetPolicy.IsJoinedHostKey("HOST#" + identity))
            {
                identity = Guid.NewGuid().ToString("N");
                ES3.Save(Es3IdentityKey, identity, slot);
            }
            return identity;
        }

        internal static void RequestIdentityFromHost()
        {
            if (IsJoinedRemoteClient(NetworkManager.Singleton)) State.RequestReverify();
        }

        internal static void BroadcastIdentityToClients()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || !NamedMessageSetup.EnsureRegistered()) return;
            foreach (ulong clientId in network.ConnectedClientsIds)
                if (clientId != NetworkManager.ServerClientId) SendIdentity(network, clientId);
        }

        internal static void PushIdentityToJoiningClient(ulong clientId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || clientId == NetworkManager.ServerClientId
                || !NamedMessageSetup.EnsureRegistered()) return;
            SendIdentity(network, clientId);
        }

        internal static void Tick()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (!IsJoinedRemoteClient(network) || !NamedMessageSetup.EnsureRegistered()) return;
            bool ready = StartOfRound.Instance?.localPlayerController != null;
            // After an identity arrived only a reverify asks again; before, the handshake paces the requests.
            if (SaveKey.AppliedHostKey != null)
            {
                if (State.ConsumeReverifyIfReady(ready)) SendRequest(network);
                return;
            }

            HostSaveScope scope = State.EvaluatePending(Time.unscaledTime, ready, out bool send, out bool fallback);
            if (send) SendRequest(network);
            UsingLocalSave = scope == HostSaveScope.UseLocalSave;
            if (fallback) Plugin.Log?.LogWarning("[HostSaveIdentity] the host did not answer; progress stays in the local save.");
        }

        internal static void Clear()
        {
            State.Reset();
            UsingLocalSave = false;
            CrewRunNetwork.Lobby.Reset();
        }

        /// <summary>Whether this machine is a client joined to another machine's lobby.</summary>
        internal static bool IsJoinedRemoteClient(NetworkManager network) =>
            HostSaveHandshakeState.IsJoinedRemoteClient(network != null, network != null && network.IsListening,
                network != null && network.ShutdownInProgress, network != null && network.IsClient, network != null && network.IsServer);

        private static void SendRequest(NetworkManager network)
        {
            using FastBufferWriter writer = new FastBufferWriter(0, Allocator.Temp);
            network.CustomMessagingManager.SendNamedMessage(MsgRequestServer, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }

        private static void SendIdentity(NetworkManager network, ulong clientId)
        {
            string identity = CurrentIdentity() ?? string.Empty;
            int run = identity.Length == 0 ? -1 : CrewRunNetwork.HostRun(identity);
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp);
            writer.WriteValueSafe(identity);
            writer.WriteValueSafe(run);
            network.CustomMessagingManager.SendNamedMessage(MsgIdentityClient, clientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void OnRequestServerRpc(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network != null && network.IsServer && senderClientId != NetworkManager.ServerClientId)
                SendIdentity(network, senderClientId);
        }

        private static void OnIdentityClientRpc(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.IsServer || senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out string identity);
                reader.ReadValueSafe(out int run);
                // A host without a save slot speaks the protocol but names no save.
                if (!FiredCrewResetPolicy.IsJoinedHostKey("HOST#" + identity))
                {
                    State.MarkHostSpokeProtocol();
                    return;
                }

                SaveKey.OfferHostIdentity(identity);
                State.MarkIdentityApplied();
                UsingLocalSave = false;
                CrewRunNetwork.Lobby.Stash.Stash(identity, run);
            }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.HostSaveIdentity.reply", LogScope.Round))
                    Plugin.Log?.LogWarning("[HostSaveIdentity] malformed identity from host: " + ex.Message);
            }
        }
    }
}
