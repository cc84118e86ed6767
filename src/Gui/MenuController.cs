/*
 * Opens and closes the player menu. Each frame the menu keybind toggles it: opening asks
 * Plugin.CanOpenPurchaseMenu, completes the prepared build (PlayerMenuPrewarm) and shows the
 * shell on its last section, scaled to fit; while open, the menu's keys are handled, its root fades
 * in and its panel settles to full size; closing fades it out, then hides it and lets preparation
 * resume. The game's own menu key (Escape)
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
        private static readonly PlayerMenuSettle Settle = new PlayerMenuSettle();
        private static bool _closing;

        private static bool ReduceMotion => Plugin.ReduceMenuMotion?.Value == true;

        /// <summary>One frame of the root's fade and the panel's settle.</summary>
        private static void StepMotion()
        {
            Fade.Advance(Time.unscaledDeltaTime, Time.frameCount, ReduceMotion);
            Settle.Advance(Time.unscaledDeltaTime);
            PurchaseMenu.SetRootAlpha(Fade.Alpha);
            PurchaseMenu.SetPanelSettle(Settle.Scale);
        }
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
            if (_closing)
            {
                StepMotion();
                if (!Fade.Running) FinishClose();
                return;
            }
            if (!IsOpen) return;
            StepMotion();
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
                // A menu reopened while it fades out fades back in from where it is.
                Fade.Begin(true, _closing ? Fade.Alpha : 0f, ReduceMotion, Time.frameCount);
                _closing = false;
                if (PlayerMenuSettle.Enabled(ReduceMotion, PurchaseMenu.IsHudSurfaceThemed)) Settle.Begin(true);
                else Settle.Rest();
                PurchaseMenu.SetRootAlpha(Fade.Alpha);
                PurchaseMenu.SetPanelSettle(Settle.Scale);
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
            MenuAudio.PlayClose();
            PurchaseMenu.FireRootClose();
            Fade.Begin(false, Fade.Alpha, ReduceMotion, Time.frameCount);
            if (PlayerMenuSettle.Enabled(ReduceMotion, PurchaseMenu.IsHudSurfaceThemed)) Settle.Begin(false);
            _closing = Fade.Running;
            if (!_closing) FinishClose();
        }

        /// <summary>Hides the faded-out menu and lets preparation resume.</summary>
        private static void FinishClose()
        {
            _closing = false;
            Settle.Rest();
            PurchaseMenu.HidePrepared();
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
