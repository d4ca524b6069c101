// Stand-in for the Unity Input System: keyboard, mouse and actions, whose state the Host sets each frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button: held now, and whether it went down or up during the current frame.</summary>
    public class ButtonControl
    {
        internal ButtonControl(string name)
        {
            this.name = name;
        }

        /// <summary>The control's name, as in binding paths ("e", "escape", "leftButton").</summary>
        public string name { get; }

        public bool isPressed { get; private set; }

        public bool wasPressedThisFrame { get; private set; }

        public bool wasReleasedThisFrame { get; private set; }

        /// <summary>Host: the button goes down (this frame, if it was up).</summary>
        public void Press()
        {
            if (!isPressed) wasPressedThisFrame = true;
            isPressed = true;
        }

        /// <summary>Host: the button comes up (this frame, if it was down).</summary>
        public void Release()
        {
            if (isPressed) wasReleasedThisFrame = true;
            isPressed = false;
        }

        internal void NextFrame()
        {
            wasPressedThisFrame = false;
            wasReleasedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) : base(ControlName(key))
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        /// <summary>A key's control name: "Digit1" is "1", other keys their name with a small first letter.</summary>
        internal static string ControlName(Key key)
        {
            string n = key.ToString();
            if (n.StartsWith("Digit")) return n.Substring(5);
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }
    }

    /// <summary>A two-axis value such as the mouse position.</summary>
    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space,
        Enter,
        Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        LeftCtrl,
        RightCtrl,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>The keyboard. The Host sets it each frame: Press/Release keys, Type characters, then
    /// NextFrame once the frame is over (which ends the "this frame" flags).</summary>
    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None) keys[k] = new KeyControl(k);
            }
        }

        /// <summary>The keyboard in use (one is attached from the start).</summary>
        public static Keyboard current { get; private set; } = new Keyboard();

        /// <summary>Characters typed, one call per character.</summary>
        public event Action<char> onTextInput;

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl k) ? k : throw new ArgumentOutOfRangeException(nameof(key));

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];

        /// <summary>The key control of a binding-path name ("e", "escape", "1"), or null.</summary>
        internal KeyControl FindKey(string controlName)
        {
            foreach (KeyControl k in keys.Values)
            {
                if (string.Equals(k.name, controlName, StringComparison.OrdinalIgnoreCase)) return k;
            }
            return null;
        }

        /// <summary>Host: the key goes down.</summary>
        public void Press(Key key) => this[key].Press();

        /// <summary>Host: the key comes up.</summary>
        public void Release(Key key) => this[key].Release();

        /// <summary>Host: characters typed this frame, sent to onTextInput one by one.</summary>
        public void Type(string characters)
        {
            foreach (char c in characters ?? "") onTextInput?.Invoke(c);
        }

        /// <summary>Host: the frame is over; no key was pressed or released "this frame" any more.</summary>
        public void NextFrame()
        {
            foreach (KeyControl k in keys.Values) k.NextFrame();
        }
    }

    /// <summary>The mouse. The Host presses buttons, then calls NextFrame once the
    /// frame is over (which ends the "this frame" flags and zeroes delta and scroll).</summary>
    public class Mouse
    {
        private Mouse()
        {
        }

        public static Mouse current { get; private set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");

        /// <summary>Screen pixels from the bottom-left.</summary>
        public Vector2Control position { get; } = new Vector2Control();

        /// <summary>How far it moved this frame.</summary>
        public Vector2Control delta { get; } = new Vector2Control();

        /// <summary>How far the wheel turned this frame.</summary>
        public Vector2Control scroll { get; } = new Vector2Control();

        /// <summary>Host: the frame is over.</summary>
        public void NextFrame()
        {
            leftButton.NextFrame();
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }

        internal ButtonControl FindButton(string controlName)
        {
            return string.Equals(controlName, leftButton.name, StringComparison.OrdinalIgnoreCase) ? leftButton : null;
        }
    }

    public struct InputBinding
    {
        [Flags]
        public enum DisplayStringOptions
        {
            DontIncludeInteractions = 1
        }

        /// <summary>The control path, such as "&lt;Keyboard&gt;/e" or "&lt;Mouse&gt;/leftButton".</summary>
        public string path;

        /// <summary>The control the path names on the current keyboard or mouse, or null.</summary>
        internal ButtonControl Control()
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.IndexOf('/');
            if (slash < 0) return null;
            string device = path.Substring(0, slash).Trim('<', '>'), control = path.Substring(slash + 1);
            if (device == "Keyboard") return Keyboard.current?.FindKey(control);
            if (device == "Mouse") return Mouse.current?.FindButton(control);
            return null;
        }
    }

    /// <summary>A named action bound to keyboard or mouse buttons.</summary>
    public class InputAction
    {
        private readonly List<InputBinding> bindings = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) bindings.Add(new InputBinding { path = binding });
        }

        public string name { get; }

        /// <summary>A bound button went down this frame.</summary>
        public bool WasPressedThisFrame() => bindings.Exists(b => b.Control()?.wasPressedThisFrame == true);

        /// <summary>A bound button is held.</summary>
        public bool IsPressed() => bindings.Exists(b => b.Control()?.isPressed == true);

        /// <summary>The bound buttons' names for display, joined by " | ": a key by its key name ("E",
        /// "Escape"), the left mouse button as "LMB".</summary>
        public string GetBindingDisplayString(InputBinding.DisplayStringOptions options = default, string group = null)
        {
            var names = new List<string>();
            foreach (InputBinding b in bindings)
            {
                ButtonControl c = b.Control();
                if (c is KeyControl k) names.Add(k.keyCode.ToString());
                else if (c != null) names.Add("LMB");
            }
            return string.Join(" | ", names);
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public InputAction AddAction(string name, string binding = null)
        {
            var action = new InputAction(name, binding);
            actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return found;
        }
    }

    /// <summary>The action maps of a game's controls.</summary>
    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            maps.Add(map);
            return map;
        }

        /// <summary>The action by name ("Interact") or map and name ("Movement/Interact").</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            foreach (InputActionMap map in maps)
            {
                if (slash >= 0 && !string.Equals(map.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase)) continue;
                InputAction found = map.FindAction(slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId);
                if (found != null) return found;
            }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in the asset");
            return null;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
