// Stand-in for the Input System's UnityEngine.InputSystem.Keyboard, written from the game's callers (RawInput.cs,
// KeyBindings.cs). current is null under -batchmode (the game reads that as nothing pressed); in the interactive start
// the player's standard-input commands (key, hold) press its keys.
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Builds one key control for each Key from Space to OEM5, stored at index Key - 1, and offers
    /// only the Escape, Backspace, Delete, digit and numpad shortcuts out of the Input System's
    /// many key properties. Display names are fixed US-layout text rather than names read from the
    /// device's layout, so PageDown gives "Page Down", Numpad5 gives "Numpad 5", LeftCtrl gives
    /// "Left Ctrl", and F10 stays "F10" because a digit after F starts no new word.
    /// </summary>
    public class Keyboard : InputDevice
    {
        const int KeyCount = (int)Key.OEM5;   // allKeys holds Key.Space .. Key.OEM5, indexed by Key - 1

        public static Keyboard current { get; internal set; }

        readonly KeyControl[] keys = new KeyControl[KeyCount];

        internal Keyboard()
        {
            displayName = "Keyboard";
            for (int i = 0; i < KeyCount; i++)
            {
                Key k = (Key)(i + 1);
                keys[i] = new KeyControl { keyCode = k, displayName = DisplayName(k) };
            }
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key - 1;
                if (i < 0 || i >= KeyCount) throw new System.ArgumentOutOfRangeException(nameof(key));
                return keys[i];
            }
        }

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];

        // The US layout's text for a key: the character for letters, digits and punctuation, else the name spaced
        // out ("Left Shift", "Page Down", "Numpad 5").
        static string DisplayName(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return k.ToString();
            if (k >= Key.Digit1 && k <= Key.Digit0) return k.ToString().Substring(5);
            switch (k)
            {
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
            }
            string n = k.ToString();
            var sb = new StringBuilder(n.Length + 4);
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                bool boundary = i > 0 && (char.IsUpper(c) && !char.IsUpper(n[i - 1])
                                          || char.IsDigit(c) && !char.IsDigit(n[i - 1]) && n[i - 1] != 'F');
                if (boundary) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
