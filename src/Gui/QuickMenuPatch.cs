/*
 * Each of the three Harmony prefixes returns false while MenuController.IsOpen is true, which
 * makes Harmony skip the game's method. When the menu is closed they return true and the original
 * runs unchanged.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace MelvoDex.Gui;

// Keeps the game's own quick menu from opening or closing while the upgrades
// menu is open.
public class QuickMenuPatch {
    [HarmonyPatch(typeof(PlayerControllerB), "OpenMenu_performed")]
    class Patch_OpenMenuPerformed
    {
        static bool Prefix()
        {
            return !MenuController.IsOpen;
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), "CloseQuickMenu")]
    class Patch_CloseQuickMenu {
        static bool Prefix() {
            return !MenuController.IsOpen;
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    class Patch_OpenQuickMenu
    {
        static bool Prefix()
        {
            return !MenuController.IsOpen;
        }
    }
}
