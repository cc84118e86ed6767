// Stand-in for Unity's Input System: actions with bindings that the host presses and releases.
// No device is read; InputAction.Press/Release are the host's hooks.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public class InputAction
    {
        private readonly List<InputBinding> bindingList = new List<InputBinding>();
        private int pressedFrame = -1, releasedFrame = -1;
        private bool held;

        public InputAction(string name = null, string binding = null) { this.name = name; if (binding != null) bindingList.Add(new InputBinding { path = binding }); }
        public string name { get; }
        public bool enabled { get; private set; }
        public ReadOnlyBindings bindings => new ReadOnlyBindings(bindingList);
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> canceled;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public bool WasPressedThisFrame() => enabled && pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => enabled && releasedFrame == Time.frameCount;
        public bool IsPressed() => enabled && held;
        public bool triggered => WasPressedThisFrame();
        /// <summary>
        /// Only float is served: the boxed 1 or 0 is unboxed to T, so ReadValue&lt;Vector2&gt;()
        /// throws InvalidCastException here, while Unity returns the control's value of that type.
        /// </summary>
        public T ReadValue<T>() where T : struct => (T)(object)(held ? 1f : 0f);
        public void ApplyBindingOverride(int index, string path) { InputBinding b = bindingList[index]; b.overridePath = path; bindingList[index] = b; }
        public void AddBinding(string path) => bindingList.Add(new InputBinding { path = path });

        /// <summary>Host hooks: the bound key goes down or up this frame.</summary>
        public void Press() { held = true; pressedFrame = Time.frameCount + 1; if (enabled) { started?.Invoke(new CallbackContext(this)); performed?.Invoke(new CallbackContext(this)); } }
        public void Release() { held = false; releasedFrame = Time.frameCount + 1; if (enabled) canceled?.Invoke(new CallbackContext(this)); }

        public readonly struct CallbackContext
        {
            public CallbackContext(InputAction action) { this.action = action; }
            public InputAction action { get; }
            public bool performed => action != null && action.held;
            public bool canceled => action != null && !action.held;
            public T ReadValue<T>() where T : struct => action != null ? action.ReadValue<T>() : default;
            public bool ReadValueAsButton() => performed;
        }

        public readonly struct ReadOnlyBindings : IEnumerable<InputBinding>
        {
            private readonly List<InputBinding> list;
            public ReadOnlyBindings(List<InputBinding> list) { this.list = list; }
            public int Count => list.Count;
            public InputBinding this[int i] => list[i];
            public IEnumerator<InputBinding> GetEnumerator() => list.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => list.GetEnumerator();
        }
    }

    public static class InputControlPath
    {
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }
        /// <summary>"&lt;Keyboard&gt;/p" reads as "P"; "&lt;Mouse&gt;/leftButton" as "Left Button".</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, object control = null)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string last = path.Substring(path.LastIndexOf('/') + 1);
            if (last.Length == 1) return last.ToUpperInvariant();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < last.Length; i++)
            {
                char c = last[i];
                if (i > 0 && char.IsUpper(c)) sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }
    }
}
