/*
 * Registers the plug-in's named-message handlers with the running session's messaging manager,
 * once per session: a new host or client session brings a new manager, which is registered again.
 */
using System;
using Unity.Netcode;

namespace MelvoDex
{
    internal static class NamedMessageSetup
    {
        /// <summary>
        /// The messaging manager that registration last fully succeeded on; comparing by reference
        /// spots a new session's manager.
        /// </summary>
        private static CustomMessagingManager _registered;

        internal static bool EnsureRegistered()
        {
            NetworkManager network = NetworkManager.Singleton;
            CustomMessagingManager messages = network?.CustomMessagingManager;
            // Returns false without registering while no session is listening or one is shutting
            // down.
            if (network == null || messages == null || !network.IsListening || network.ShutdownInProgress) return false;
            if (ReferenceEquals(messages, _registered)) return true;
            try
            {
                ProgressionSuitSync.RegisterNetworkMessages(network);
                HostSaveIdentity.RegisterNetworkMessages(network);
                CompanyQuotaTokenIntegration.RegisterNetworkMessages(network);
                UpgradeTreeSettingsSync.RegisterNetworkMessages(network);
                TokenCoins.TokenCoinNet.RegisterNetworkMessages(network);
                Patches.ForemanPingPatch.RegisterNetworkMessages(network);
                Patches.WorklightBeaconPatch.RegisterNetworkMessages(network);
                // Set only after all seven registrations succeed; if one throws, the field keeps
                // its old value and the next call runs every registration again, including the
                // earlier ones.
                _registered = messages;
                return true;
            }
            catch (Exception ex)
            {
                // The warning appears once per game session, but each failing call still returns
                // false.
                if (LogGate.Once("MelvoDex.NamedMessages.register", LogScope.Session))
                    Plugin.Log?.LogWarning("[NamedMessageSetup] registration failed: " + ex.Message);
                return false;
            }
        }
    }
}
