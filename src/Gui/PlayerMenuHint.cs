/*
 * Adds a "Player Menu : [key]" prompt to the HUD control tip lines while the local player is
 * alive, is not spectating, and is allowed to open the menu. One component on the host syncs in
 * every LateUpdate and again right after the game writes its own tips through AfterVanillaWrite.
 * Line texts are copied into arrays, edited by PlayerMenuHintLines, and written back only when it
 * reports a change. When the tip array changes, or the component is disabled or destroyed, the
 * earlier lines are released first. Nothing runs while the ZENRIRIXUi capability flag is set.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MelvoDex.UpgradeRuntime;
using TMPro;
using UnityEngine;

namespace MelvoDex.Gui
{
    /// <summary>
    /// Adds the player menu prompt to the HUD control tips while the menu can be
    /// opened; stays inactive when the companion UI plugin is present.
    /// </summary>
    public sealed class PlayerMenuHint : MonoBehaviour
    {
        internal static void Initialize(MonoBehaviour host)
        {
            // A component already on the host is reused rather than adding a second one.
            if (OptionalPluginCapabilities.ZENRIRIXUi || _instance != null) return;
            _instance = host.GetComponent<PlayerMenuHint>();
            if (_instance == null) _instance = host.gameObject.AddComponent<PlayerMenuHint>();
        }

        internal static void Shutdown()
        {
            var instance = _instance;
            _instance = null;
            if (instance == null) return;
            instance.enabled = false;
            // Disabling, Release and OnDestroy all go through the same release path, which does
            // nothing once the lines are cleared.
            instance.Release();
            Destroy(instance);
        }

        internal static string GetPromptText()
        {
            string path = UpgradeInput.EffectivePath(Plugin.Keybinds?.PurchaseMenu);
            // The prompt is cached and rebuilt only when the effective binding path changes, so a
            // rebind updates it; "P" is the label fallback passed in.
            if (_promptText == null || !string.Equals(path, _bindingPath, StringComparison.Ordinal))
            {
                _bindingPath = path;
                _promptText = "Player Menu : [" +
                    UpgradeInput.DisplayLabel(Plugin.Keybinds?.PurchaseMenu, "P") + "]";
            }
            return _promptText;
        }

        internal static void AfterVanillaWrite(HUDManager hud)
        {
            // Writes from any HUD other than the current instance are ignored.
            if (OptionalPluginCapabilities.ZENRIRIXUi || _instance == null || hud != HUDManager.Instance) return;
            _instance.Sync(hud, true);
        }

        private static PlayerMenuHint _instance;
        private static string _bindingPath;
        private static string _promptText;

        private TextMeshProUGUI[] _tipLines;
        private string[] _texts;
        private bool[] _writable;
        private PlayerMenuHintLines.State _state;

        private void LateUpdate()
        {
            if (OptionalPluginCapabilities.ZENRIRIXUi) return;
            Sync(HUDManager.Instance, false);
        }

        private void Sync(HUDManager hud, bool vanillaWrite)
        {
            var lines = hud != null ? hud.controlTipLines : null;
            // A new or missing tip array first releases the old array's edits, and the buffers are
            // resized to the new length.
            if (_tipLines != lines)
            {
                Release();
                _tipLines = lines;
                if (lines != null)
                {
                    _texts = new string[lines.Length];
                    _writable = new bool[lines.Length];
                }
            }
            if (_tipLines == null) return;

            // Reading the live texts on every sync means changes the game made since the last sync
            // are seen before editing.
            Capture();
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            bool due = player != null && !player.isPlayerDead && !player.hasBegunSpectating &&
                Plugin.CanOpenPurchaseMenu(out var _);
            // When the prompt is not due, null is passed as the prompt text; the out value from
            // CanOpenPurchaseMenu is discarded.
            if (PlayerMenuHintLines.Sync(_texts, due ? GetPromptText() : null, due, vanillaWrite, ref _state, _writable))
                Apply();
        }

        private void Capture()
        {
            for (int i = 0; i < _tipLines.Length; i++)
            {
                var line = _tipLines[i];
                _writable[i] = line != null;
                _texts[i] = line != null ? line.text : null;
            }
        }

        private void Apply()
        {
            // Writing starts at index 1, so the first tip line is never changed here, and lines
            // whose text already matches are not assigned again.
            for (int i = 1; i < _tipLines.Length; i++)
            {
                var line = _tipLines[i];
                if (line != null && !string.Equals(line.text, _texts[i], StringComparison.Ordinal))
                    line.text = _texts[i];
            }
        }

        private void Release()
        {
            if (_tipLines != null)
            {
                Capture();
                // Texts are written back only when PlayerMenuHintLines.Release reports a change;
                // the state below is reset either way.
                if (!OptionalPluginCapabilities.ZENRIRIXUi && PlayerMenuHintLines.Release(_texts, ref _state)) Apply();
            }
            _tipLines = null;
            _texts = null;
            _writable = null;
            _state = default(PlayerMenuHintLines.State);
        }

        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
            // The static is cleared only if it still points here, so a newer instance is kept.
            if (_instance == this) _instance = null;
        }
    }
}
