/*
 * Hooks three HUDManager control-tip methods with Harmony postfixes, each of which, once the
 * original method has returned, passes the HUD instance to PlayerMenuHint.AfterVanillaWrite.
 */
using HarmonyLib;

namespace MelvoDex.Gui;

// Every vanilla control-tip write lets the hint re-sync afterwards.
[HarmonyPatch]
internal static class PlayerMenuHintPatch
{
    /// <summary>
    /// The type array selects the overload taking an int, a string and a bool.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ChangeControlTip),
                  new[] { typeof(int), typeof(string), typeof(bool) })]
    [HarmonyPostfix]
    private static void ChangeControlTipPostfix(HUDManager __instance)
        => PlayerMenuHint.AfterVanillaWrite(__instance);

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ClearControlTips))]
    [HarmonyPostfix]
    private static void ClearControlTipsPostfix(HUDManager __instance)
        => PlayerMenuHint.AfterVanillaWrite(__instance);

    /// <summary>
    /// Bound only to the overload taking a string array, a bool and an Item.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ChangeControlTipMultiple),
                  new[] { typeof(string[]), typeof(bool), typeof(Item) })]
    [HarmonyPostfix]
    private static void ChangeControlTipMultiplePostfix(HUDManager __instance)
        => PlayerMenuHint.AfterVanillaWrite(__instance);
}
