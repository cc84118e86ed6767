/*
 * The crew run: a counter the host keeps in its save and raises each time the crew is fired and the
 * save wiped, when the host's own progress for that save is wiped too. It reaches the clients with the save identity (HostSaveIdentity). A client compares
 * it with the last run its ledger saw for that host key: a run that moved forward means the crew
 * it played with was fired, so the client wipes its progress for that save and shows a notice once
 * the HUD can show it; otherwise the run is adopted into the ledger.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;

namespace MelvoDex.Patches
{
    [HarmonyPatch]
    internal static class CrewRunNetwork
    {
        internal static readonly CrewRunLobby Lobby = new CrewRunLobby();
        private static string _resetSlot;

        internal static string LedgerPath => Path.Combine(Paths.ConfigPath, Plugin.Name, FiredCrewResetPolicy.LedgerFileName);

        /// <summary>The host's run for its save, read from the save once per identity.</summary>
        internal static int HostRun(string identity)
        {
            string slot = GameNetworkManager.Instance?.currentSaveFileName;
            return Lobby.HostCache.TryGet(identity, (string key, out int value) => TryReadRun(slot, key, out value), out int run) ? run : -1;
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        [HarmonyPrefix]
        private static void BeforeResetSavedGameValues(GameNetworkManager __instance, bool __runOriginal)
        {
            FiredCrewResetPolicy.TryGetHostResetKey(__instance.isHostingGame, __runOriginal, __instance.currentSaveFileName, out _resetSlot);
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        [HarmonyPostfix]
        private static void AfterResetSavedGameValues()
        {
            string slot = _resetSlot;
            _resetSlot = null;
            if (slot == null) return;
            PlayerLevelStore.Delete(slot);
            SaveIdentityApi.RaiseStoresRepointed();
            if (!FiredCrewResetPolicy.TryRaiseRun((string key, out int value) => TryReadRun(slot, key, out value),
                    (key, value) => TryWriteRun(slot, key, value), out int run, out string failedStep))
            {
                Plugin.Log?.LogWarning($"[CrewRun] the crew run could not be raised ({failedStep}).");
                return;
            }

            Lobby.HostCache.Set(HostSaveIdentity.CurrentIdentity(), run);
            Plugin.Log?.LogInfo($"[CrewRun] crew fired; run {run} for {slot}.");
        }

        internal static void Tick()
        {
            if (!HostSaveIdentity.IsJoinedRemoteClient(NetworkManager.Singleton)) return;
            SaveKey.TryGetCurrent(out _);
            string hostKey = SaveKey.AppliedHostKey;
            if (hostKey != null && Lobby.Stash.TryTake(hostKey.Substring(5), out int run, out _)) Apply(hostKey, run);
            if (Lobby.Notice.TryTake(HUDManager.Instance != null))
                HUDManager.Instance.DisplayTip("CREW FIRED", "The host's crew was fired. Your progress on this save was reset.", true);
        }

        private static void Apply(string hostKey, int run)
        {
            string path = LedgerPath;
            if (!CrewRunLedger.TryRead(path, hostKey, out bool found, out int lastSeen))
            {
                Plugin.Log?.LogWarning("[CrewRun] the crew run ledger could not be read.");
                return;
            }

            CrewRunDecision decision = FiredCrewResetPolicy.Decide(true, hostKey, hostKey.Substring(5), run, found, lastSeen);
            if (decision == CrewRunDecision.Ignore) return;
            if (decision == CrewRunDecision.Wipe)
            {
                PlayerLevelStore.Delete(hostKey);
                SaveIdentityApi.RaiseStoresRepointed();
                Lobby.Notice.Raise();
                Plugin.Log?.LogInfo($"[CrewRun] run {lastSeen} -> {run}: progress for {hostKey} wiped.");
            }
            if (!CrewRunLedger.TryWriteRun(path, hostKey, run))
                Plugin.Log?.LogWarning("[CrewRun] the crew run ledger could not be written.");
        }

        private static bool TryReadRun(string slot, string key, out int value)
        {
            value = 0;
            if (slot == null) return false;
            try { value = ES3.Load(key, slot, 0); return true; }
            catch (Exception) { return false; }
        }

        private static bool TryWriteRun(string slot, string key, int value)
        {
            try { ES3.Save(key, value, slot); return true; }
            catch (Exception) { return false; }
        }
    }
}
