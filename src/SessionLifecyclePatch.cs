/*
 * Passes the game's session events to the parts that keep per-round or per-session state: a ship
 * reset starts a new run and round, leaving the lobby ends the session; each frame ticks the
 * settings sync, the gestures, the walkie pose and the beacon throw.
 */
using HarmonyLib;

namespace MelvoDex
{
    [HarmonyPatch]
    internal static class SessionLifecyclePatch
    {
        [HarmonyPatch(typeof(StartOfRound), "Update")]
        [HarmonyPostfix]
        private static void AfterStartOfRoundUpdate()
        {
            UpgradeTreeSettingsSync.Tick();
            Patches.ForemanPingPatch.Tick();
            Patches.CommandNetPatch.Tick(StartOfRound.Instance);
            Patches.WorklightBeaconPatch.Tick();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
        [HarmonyPostfix]
        private static void AfterResetShip()
        {
            LogGate.ResetRound();
            ProgressionSuitSync.OnRunReset();
            HostSaveIdentityPatch.OnRunReset();
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPostfix]
        private static void AfterDisconnect()
        {
            ProgressionSuitSync.OnDisconnected();
            HostSaveIdentityPatch.OnDisconnected();
            Patches.ForemanPingPatch.Reset();
            Patches.SupervisorWalkiePose.Clear();
            Patches.WorklightBeaconPatch.Reset();
        }
    }
}
