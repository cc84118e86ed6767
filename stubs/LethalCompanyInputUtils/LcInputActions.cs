// Stand-in for LethalCompanyInputUtils, the keybind library: a subclass of LcInputActions declares
// InputAction properties with their default keys, and gets them created, bound and enabled. No
// device is read; PressPath is the host's hook that presses every action bound to a key.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
        public string KbmPath { get; }
        public string Name { get; set; }
        public string GamepadPath { get; set; }
    }

    public abstract class LcInputActions
    {
        private static readonly List<InputAction> All = new List<InputAction>();

        protected LcInputActions()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction)) continue;
                var action = new InputAction(attribute.Name ?? property.Name, attribute.KbmPath);
                if (!string.IsNullOrEmpty(attribute.GamepadPath)) action.AddBinding(attribute.GamepadPath);
                action.Enable();
                property.SetValue(this, action);
                All.Add(action);
            }
        }

        /// <summary>Host hook: the key at <paramref name="path"/> goes down (or up) on every action bound to it.</summary>
        public static int PressPath(string path, bool down = true)
        {
            int pressed = 0;
            foreach (InputAction action in All)
                foreach (InputBinding binding in action.bindings)
                    if (string.Equals(binding.effectivePath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        if (down) action.Press(); else action.Release();
                        pressed++;
                        break;
                    }
            return pressed;
        }
    }
}
