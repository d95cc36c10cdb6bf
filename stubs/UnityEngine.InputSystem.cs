/*
 * Stand-in for Unity's Input System (UnityEngine.InputSystem), which this machine lacks; not a
 * rebuild of it. The host presses keys on Keyboard.current; at the start of the next frame those
 * keys report wasPressedThisFrame and every enabled action bound to one of them fires performed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class KeyControl
    {
        internal KeyControl(Key key) { this.key = key; name = char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1); }
        public Key key { get; }
        /// <summary>The control's name in binding paths, e.g. "f6" or "leftArrow".</summary>
        public string name { get; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = Enum.GetValues(typeof(Key)).Cast<Key>()
            .Where(key => key != Key.None).ToDictionary(key => key, key => new KeyControl(key));
        private readonly HashSet<Key> pressed = new HashSet<Key>();

        /// <summary>
        /// Settable and null until the host assigns one; in Unity it is read-only and set by the
        /// input system when a keyboard is added.
        /// </summary>
        public static Keyboard current { get; set; }

        public KeyControl this[Key key] => keys.TryGetValue(key, out var control) ? control : null;
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];

        /// <summary>The host presses a key; it counts as pressed during the next frame only.</summary>
        public void Press(Key key) => pressed.Add(key);

        internal void BeginFrame()
        {
            foreach (var control in keys.Values) control.wasPressedThisFrame = pressed.Contains(control.key);
            var paths = pressed.Select(key => "<Keyboard>/" + keys[key].name).ToList();
            pressed.Clear();
            foreach (var action in InputAction.Enabled.ToArray())
                if (action.bindings.Any(binding => paths.Contains(binding.effectivePath, StringComparer.OrdinalIgnoreCase)))
                    action.Perform();
        }
    }

    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        private readonly List<InputBinding> bindingList = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value)
        {
            this.name = name;
            this.type = type;
        }

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
        }

        public string name { get; }
        public InputActionType type { get; }
        public IReadOnlyList<InputBinding> bindings => bindingList;
        public bool enabled => Enabled.Contains(this);
        public event Action<CallbackContext> performed;

        public void AddBinding(string path) => bindingList.Add(new InputBinding { path = path });

        public void ApplyBindingOverride(int bindingIndex, string path) =>
            bindingList[bindingIndex] = new InputBinding { path = bindingList[bindingIndex].path, overridePath = path };

        public void Enable() { if (!enabled) Enabled.Add(this); }
        public void Disable() => Enabled.Remove(this);

        /// <summary>The first binding's control, e.g. "F6" for "&lt;Keyboard&gt;/f6".</summary>
        public string GetBindingDisplayString()
        {
            if (bindingList.Count == 0) return "";
            // Only the first letter of the path's last segment is raised, so
            // "<Keyboard>/leftArrow" gives "LeftArrow", where Unity shows the key's display name,
            // "Left Arrow".
            var control = bindingList[0].effectivePath.Substring(bindingList[0].effectivePath.LastIndexOf('/') + 1);
            return control.Length == 0 ? "" : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }

        internal void Perform() => performed?.Invoke(new CallbackContext { action = this });
    }
}
