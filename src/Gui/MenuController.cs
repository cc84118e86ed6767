/*
 * Opens and closes the player menu. Each frame the menu keybind toggles it: opening asks
 * Plugin.CanOpenPurchaseMenu, completes the prepared build (PlayerMenuPrewarm) and shows the
 * shell on its last section; while open, the menu's keys are handled and its root fades in;
 * closing fades it out, hides it and lets preparation resume. The game's own menu key (Escape)
 * closes it too, since QuickMenuPatch keeps the quick menu from opening meanwhile.
 */
using GameNetcodeStuff;
using HarmonyLib;
using MelvoDex.UpgradeRuntime;
using UnityEngine;

namespace MelvoDex.Gui
{
    [HarmonyPatch]
    internal sealed class MenuController : MonoBehaviour
    {
        private static MenuController _instance;
        private static readonly PlayerMenuRootFade Fade = new PlayerMenuRootFade();
        private static int _openedFrame = -1;

        internal static bool IsOpen { get; private set; }

        internal static void Initialize(MonoBehaviour host)
        {
            if (_instance == null) _instance = host.gameObject.AddComponent<MenuController>();
        }

        private void Update()
        {
            if (UpgradeInput.WasPressed(Plugin.Keybinds?.PurchaseMenu))
            {
                if (IsOpen) Close();
                else Open();
                return;
            }
            if (!IsOpen) return;
            bool reduce = Plugin.ReduceMenuMotion?.Value == true;
            Fade.Advance(Time.unscaledDeltaTime, Time.frameCount, reduce);
            PurchaseMenu.SetRootAlpha(Fade.Alpha);
            PurchaseMenu.HandleKeyboardNavigation();
            PurchaseMenu.TickAppearanceState();
            PurchaseMenu.StepTierBarrier();
        }

        internal static bool Open()
        {
            if (IsOpen) return true;
            if (!Plugin.CanOpenPurchaseMenu(out string reason))
            {
                Plugin.ExtendedLogging("[PlayerMenu] not opened: " + reason);
                return false;
            }
            long started = PlayerMenuTiming.Start();
            try
            {
                if (!PlayerMenuPrewarm.CompleteForOpen(out bool prewarmed) || !PurchaseMenu.HasPreparedShell)
                {
                    Plugin.Log?.LogWarning("[PlayerMenu] the menu could not be built; it stays closed.");
                    PlayerMenuPrewarm.AbortOpen();
                    return false;
                }
                IsOpen = true;
                _openedFrame = Time.frameCount;
                long attach = PlayerMenuTiming.Start();
                PurchaseMenu.ShowPrepared();
                PlayerMenuTiming.FirstOpen(started, prewarmed, PlayerMenuTiming.Elapsed(attach));
                bool reduce = Plugin.ReduceMenuMotion?.Value == true;
                Fade.Begin(true, 0f, reduce, Time.frameCount);
                PurchaseMenu.SetRootAlpha(Fade.Alpha);
                UITheme.OptionalStationHudHold.Observe(true);
                Plugin.Log?.LogInfo("[PlayerMenu] opened" + (prewarmed ? " (prewarmed)." : "."));
                return true;
            }
            catch (System.Exception ex)
            {
                IsOpen = false;
                Plugin.Log?.LogWarning("[PlayerMenu] open failed: " + ex);
                PlayerMenuPrewarm.AbortOpen();
                return false;
            }
        }

        internal static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            PurchaseMenu.HidePrepared();
            MenuAudio.PlayClose();
            UITheme.OptionalStationHudHold.Observe(false);
            PlayerMenuPrewarm.AfterClose();
            Plugin.Log?.LogInfo("[PlayerMenu] closed.");
        }

        [HarmonyPatch(typeof(PlayerControllerB), "OpenMenu_performed")]
        [HarmonyPostfix]
        private static void AfterOpenMenuPerformed()
        {
            if (IsOpen && Time.frameCount != _openedFrame) Close();
        }
    }
}
