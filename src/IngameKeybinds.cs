/*
 * The plug-in's keybinds, created through the keybind library: the key that opens the player menu,
 * the suit-compare key, and the menu's movement, section, select and inspector keys. Their
 * defaults match the key labels the menu's footer falls back to.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace MelvoDex
{
    /// <summary>
    /// Each InputAction property marked with the attribute becomes a bind of the keybind library,
    /// defaulting to the keyboard path given first and, where GamepadPath is set, to that gamepad
    /// control.
    /// </summary>
    internal sealed class IngameKeybinds : LcInputActions
    {
        [InputAction("<Keyboard>/p", Name = "Open player menu", GamepadPath = "<Gamepad>/select")]
        public InputAction PurchaseMenu { get; set; }

        /// <summary>
        /// No GamepadPath is given, so this bind has only its keyboard default.
        /// </summary>
        [InputAction("<Keyboard>/c", Name = "Compare suit")]
        public InputAction PlayerMenuCompareSuit { get; set; }

        [InputAction("<Keyboard>/w", Name = "Menu up", GamepadPath = "<Gamepad>/dpad/up")]
        public InputAction PlayerMenuUp { get; set; }

        [InputAction("<Keyboard>/s", Name = "Menu down", GamepadPath = "<Gamepad>/dpad/down")]
        public InputAction PlayerMenuDown { get; set; }

        [InputAction("<Keyboard>/a", Name = "Menu left", GamepadPath = "<Gamepad>/dpad/left")]
        public InputAction PlayerMenuLeft { get; set; }

        [InputAction("<Keyboard>/d", Name = "Menu right", GamepadPath = "<Gamepad>/dpad/right")]
        public InputAction PlayerMenuRight { get; set; }

        [InputAction("<Keyboard>/q", Name = "Previous section", GamepadPath = "<Gamepad>/leftShoulder")]
        public InputAction PlayerMenuPreviousSection { get; set; }

        [InputAction("<Keyboard>/e", Name = "Next section", GamepadPath = "<Gamepad>/rightShoulder")]
        public InputAction PlayerMenuNextSection { get; set; }

        [InputAction("<Keyboard>/enter", Name = "Select", GamepadPath = "<Gamepad>/buttonSouth")]
        public InputAction PlayerMenuSelect { get; set; }

        [InputAction("<Keyboard>/tab", Name = "Inspector", GamepadPath = "<Gamepad>/buttonNorth")]
        public InputAction PlayerMenuInspector { get; set; }

        /// <summary>
        /// The ping and inspire gestures and the beacon throw below also have only keyboard
        /// defaults.
        /// </summary>
        [InputAction("<Keyboard>/g", Name = "Ping gesture")]
        public InputAction ForemanPing { get; set; }

        [InputAction("<Keyboard>/h", Name = "Inspire gesture")]
        public InputAction ForemanInspire { get; set; }

        [InputAction("<Keyboard>/t", Name = "Throw worklight beacon")]
        public InputAction WorklightBeaconThrow { get; set; }

        /// <summary>The keys these binds claim, by their shown names, each once.</summary>
        internal string[] KeyNames()
        {
            // Collects the labels in the fixed order of the array, so the result lists them in
            // that order.
            var names = new System.Collections.Generic.List<string>();
            foreach (InputAction action in new[] { PurchaseMenu, PlayerMenuCompareSuit, PlayerMenuUp, PlayerMenuDown, PlayerMenuLeft,
                         PlayerMenuRight, PlayerMenuPreviousSection, PlayerMenuNextSection, PlayerMenuSelect, PlayerMenuInspector,
                         ForemanPing, ForemanInspire, WorklightBeaconThrow })
            {
                // A null label is skipped, and a label already in the list is not added again, so
                // two binds on the same key give one entry at the place of the first.
                string name = UpgradeRuntime.UpgradeInput.DisplayLabel(action);
                if (name != null && !names.Contains(name)) names.Add(name);
            }
            return names.ToArray();
        }
    }
}
