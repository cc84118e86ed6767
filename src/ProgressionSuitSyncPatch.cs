/*
 * Harmony postfixes that hook suit sync into the game. Every StartOfRound.Update drives the
 * per-frame Tick, a player disconnect removes that slot from the suit cache, and a suit-rack
 * switch by the local player records its choice for the current save.
 */
using HarmonyLib;
using GameNetcodeStuff;

namespace MelvoDex;

[HarmonyPatch]
internal static class ProgressionSuitSyncPatch
{
    [HarmonyPatch(typeof(StartOfRound), "Update")]
    [HarmonyPostfix]
    private static void AfterStartOfRoundUpdate()
    {
        ProgressionSuitSync.Tick();
    }

    [HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
    [HarmonyPostfix]
    private static void AfterOnPlayerDC(int playerObjectNumber)
    {
        // The disconnected player's object number is the slot key that gets removed.
        ProgressionSuitSync.RemovePlayerSlot(playerObjectNumber);
    }

    // rack swaps that don't go through the menu still record the local player's
    // chosen suit, whichever way the swap entered.
    [HarmonyPatch(typeof(UnlockableSuit), "SwitchSuitToThis")]
    [HarmonyPostfix]
    private static void AfterRackSwitchSuitToThis(PlayerControllerB playerWhoTriggered)
    {
        PlayerControllerB? local = GameNetworkManager.Instance?.localPlayerController
            ?? StartOfRound.Instance?.localPlayerController;

        // A null trigger counts as the local player, and swaps triggered by other players are not
        // recorded.
        PlayerControllerB? triggered = playerWhoTriggered ?? local;
        if (local != null && triggered == local)
            ProgressionSuitSync.RecordLocalEquippedSuit(local.currentSuitID);
    }
}
