/*
 * Reads the plug-in's keybinds: whether one is held or was pressed this frame, the control path it
 * is bound to (an override wins over the default), and a short label for that control, such as
 * "P" for "<Keyboard>/p". An unbound or missing action reads as not pressed.
 */
using UnityEngine.InputSystem;

namespace MelvoDex.UpgradeRuntime
{
    internal static class UpgradeInput
    {
        internal static bool IsPressed(InputAction action) => action != null && action.IsPressed();

        internal static bool WasPressed(InputAction action) => action != null && action.WasPressedThisFrame();

        internal static string EffectivePath(InputAction action)
        {
            if (action == null || action.bindings.Count == 0) return null;
            return action.bindings[0].effectivePath;
        }

        internal static string DisplayLabel(InputAction action, string fallback = null)
        {
            string path = EffectivePath(action);
            if (string.IsNullOrEmpty(path)) return fallback;
            string control = path.Substring(path.LastIndexOf('/') + 1);
            return control.Length == 0 ? fallback : control.Length == 1 ? control.ToUpperInvariant() : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }
    }
}
