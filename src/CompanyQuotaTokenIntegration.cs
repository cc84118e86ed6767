/*
 * Lets the host grant progression tokens to every connected player: the grant goes out as a named
 * message to each client, the host's own included, and each pays it into its current save once per
 * grant id. A request that names a milestone or action keeps the same id when repeated, so it pays
 * once; one without gets a fresh id. Only a host with its messages registered can grant.
 */
using System;
using Unity.Collections;
using Unity.Netcode;

namespace MelvoDex
{
    internal static class CompanyQuotaTokenIntegration
    {
        private const string MsgGrantClient = "MelvoDex.TokenGrant.GrantClientRpc";
        internal static bool IsCompanyProviderRegistered
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                return network != null && network.IsServer && !network.ShutdownInProgress && NamedMessageSetup.EnsureRegistered();
            }
        }

        internal static void RegisterNetworkMessages(NetworkManager network)
        {
            network.CustomMessagingManager.RegisterNamedMessageHandler(MsgGrantClient, OnGrantClientRpc);
        }

        internal static bool TryGrantConnectedPlayers(ExternalTokenGrantRequest request)
        {
            if (request.AmountPerPlayer <= 0 || !IsCompanyProviderRegistered) return false;
            NetworkManager network = NetworkManager.Singleton;
            string grantId = request.MilestoneId.Length > 0 || request.ActionId.Length > 0
                ? "external:" + request.Source + ":" + request.MilestoneId + ":" + request.ActionId
                : "external:" + request.Source + ":" + Guid.NewGuid().ToString("N");
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp);
            writer.WriteValueSafe(grantId);
            writer.WriteValueSafe(request.AmountPerPlayer);
            network.CustomMessagingManager.SendNamedMessageToAll(MsgGrantClient, writer, NetworkDelivery.ReliableSequenced);
            return true;
        }

        private static void OnGrantClientRpc(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out string grantId);
                reader.ReadValueSafe(out int tokens);
                if (tokens > 0) ProgressionApi.TryApplyGrant(grantId, tokens);
            }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.TokenGrant.receive", LogScope.Round))
                    Plugin.Log?.LogWarning("[TokenGrant] malformed grant from host: " + ex.Message);
            }
        }
    }
}
