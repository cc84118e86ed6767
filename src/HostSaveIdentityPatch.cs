/*
 * Harmony postfixes pass game events to HostSaveIdentity. When the local client's player object
 * connects, it asks the host for the identity. When a client connects to the round object, the
 * host pushes the identity to that client. Each round update ticks the identity and then the crew
 * run network. OnRunReset and OnDisconnected are not patched; they are plain entry points for
 * round reset and disconnect. Every method except the per-frame one catches its own exceptions and
 * logs them behind LogGate.Once keys.
 */
using HarmonyLib;
using UnityEngine;

namespace MelvoDex
{
    /// <summary>
    /// Harmony hooks that keep the host's save identity in step with connected clients.
    /// </summary>
    [HarmonyPatch]
    internal static class HostSaveIdentityPatch
    {
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "ConnectClientToPlayerObject")]
        [HarmonyPostfix]
        private static void AfterConnectClientToPlayerObject()
        {
            try { HostSaveIdentity.RequestIdentityFromHost(); }
            catch (System.Exception ex)
            {
                // The warning is written only when LogGate.Once allows this key in round scope, so
                // a hook that keeps failing doesn't repeat the log line.
                if (LogGate.Once("MelvoDex.HostSaveIdentity.connect", LogScope.Round))
                    Plugin.Log?.LogWarning($"[HostSaveIdentity] AfterConnectClientToPlayerObject: {ex}");
            }
        }

        internal static void OnRunReset()
        {
            try
            {
                // The broadcast comes first and shares one try with the request, so if
                // broadcasting throws, the request is skipped for this reset.
                HostSaveIdentity.BroadcastIdentityToClients();
                HostSaveIdentity.RequestIdentityFromHost();
            }
            catch (System.Exception ex)
            {
                if (LogGate.Once("MelvoDex.HostSaveIdentity.runReset", LogScope.Round))
                    Plugin.Log?.LogWarning($"[HostSaveIdentity] AfterResetShip: {ex}");
            }
        }

        /// <summary>
        /// Host-side hook: pushes the current save identity to each client as it connects.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnClientConnect")]
        [HarmonyPostfix]
        private static void AfterOnClientConnect(ulong clientId)
        {
            // Harmony fills clientId from the patched method's parameter of the same name.
            try { HostSaveIdentity.PushIdentityToJoiningClient(clientId); }
            catch (System.Exception ex)
            {
                if (LogGate.Once("MelvoDex.HostSaveIdentity.clientConnect", LogScope.Round))
                    Plugin.Log?.LogWarning($"[HostSaveIdentity] AfterOnClientConnect: {ex}");
            }
        }

        /// <summary>
        /// Per-frame hook that drives the save identity and crew run network ticks.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Update")]
        [HarmonyPostfix]
        private static void AfterStartOfRoundUpdate()
        {
            HostSaveIdentity.Tick();
            MelvoDex.Patches.CrewRunNetwork.Tick();
        }

        internal static void OnDisconnected()
        {
            // Each step has its own try, so a failed tree sync reset still lets Clear run.
            try { UpgradeTreeSettingsSync.Reset(); }
            catch (System.Exception ex)
            {
                if (LogGate.Once("MelvoDex.HostSaveIdentity.disconnect.treeSync", LogScope.Session))
                    Plugin.Log?.LogError($"[UpgradeTreeSync] AfterDisconnect: {ex}");
            }
            try { HostSaveIdentity.Clear(); }
            catch (System.Exception ex)
            {
                if (LogGate.Once("MelvoDex.HostSaveIdentity.disconnect.clear", LogScope.Session))
                    Plugin.Log?.LogError($"[HostSaveIdentity] AfterDisconnect: {ex}");
            }
            finally
            {
                try
                {
                    string capturedToken;
                    SaveKey.TryGetCurrent(out capturedToken);
                }
                catch (System.Exception ex)
                {
                    if (LogGate.Once("MelvoDex.HostSaveIdentity.promote", LogScope.Round))
                        Plugin.Log?.LogWarning("[HostSaveIdentity] pending save identity could not be promoted: " + ex.Message);
                }
                // This call sits outside the inner try, so pending identities are cleared even
                // when TryGetCurrent throws.
                SaveKey.ClearPendingIdentities();
            }
        }
    }
}
