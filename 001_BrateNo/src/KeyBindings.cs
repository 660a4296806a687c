using UnityEngine;
using UnityEngine.InputSystem;

namespace BrateNo
{
    /// <summary>
    /// The keys the game actually reads, two slots per action, saved in PlayerPrefs as
    /// <c>bonk.bind.&lt;action&gt;</c> holding "Key,Key". Either slot triggers the action. A captured key
    /// that another action was using moves over, and that action gets this slot's old key in return.
    /// Escape, Enter and the number keys stay with the menus and cards.
    ///
    /// Reads go through <see cref="Held"/>/<see cref="Pressed"/>, and <see cref="Name"/> gives the key's
    /// name as the player sees it.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>How many keys each action can be bound with.</summary>
        public const int Slots = 2;

        /// <summary>
        /// Callers can check this flag before showing rebinding options.
        /// </summary>
        public const bool Supported = true;

        /// <summary>Bumps on every change, so a menu can notice its strings went stale and redo them.</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// The Labels, Descriptions and Defaults arrays are indexed by action number, so they must
        /// have one entry per GameAction, in enum order.
        /// </summary>
        public static readonly int Count = System.Enum.GetValues(typeof(GameAction)).Length;

        /// <summary>The player-facing name of each <see cref="GameAction"/>, in enum order.</summary>
        public static readonly string[] Labels =
        {
            "Move Forward", "Move Left", "Move Back", "Move Right", "Jump", "Slide",
            "Movement Ability", "Open / Interact", "Stats & Build", "Inventory", "World Map", "Pause",
            "Restart / Reroll", "Banish a Card", "Skip the Hand"
        };

        /// <summary>One line of plain words per action, for the settings tooltip and the binds page.</summary>
        public static readonly string[] Descriptions =
        {
            "Walks the hero forward.", "Walks the hero left.", "Walks the hero back.", "Walks the hero right.",
            "Jumps (again in the air, if your hero can). Held, it also skips through a card pack opening.",
            "Hold to slide. Downhill it builds speed.",
            "Your hero's movement ability.",
            "Opens chests and shops, buys from vendors and works whatever is in reach. Also skips and collects on the chest's slot machine.",
            "Hold to see your stats and what your build is turning into.",
            "Opens the inventory: what every item is doing for you this run.",
            "Tap to open the world map, hold to peek at it.",
            "Pauses the game. Esc always pauses too.",
            "Restarts after a run, rerolls a hand of level-up cards and rerolls a chest's prize.",
            "On the level-up cards: banish one for the rest of the run (then press its number).",
            "On the level-up cards: skip the hand for a little cash."
        };

        // The shipped keys; a null second slot starts unbound.
        static readonly string[,] Defaults =
        {
            { "W", "UpArrow" }, { "A", "LeftArrow" }, { "S", "DownArrow" }, { "D", "RightArrow" },
            { "Space", null },  { "LeftShift", "LeftCtrl" },
            { "E", "MouseRight" },
            { "F", null }, { "Tab", null }, { "I", null }, { "M", null }, { "P", null }, { "R", null }, { "B", null }, { "X", null }
        };

        // 0 = unbound. A Key value, or one of 1000+ for the mouse buttons (Key has no codes up there).
        const int MouseRight = 1001, MouseMiddle = 1002, MouseBack = 1003, MouseForward = 1004;

        /// <summary>
        /// Indexed as [action, slot]. Every read goes through Codes so the defaults are filled in
        /// before first use.
        /// </summary>
        static readonly int[,] codes = new int[Count, Slots];
        static bool ready;

        static int[,] Codes
        {
            get
            {
                if (!ready) ResetDefaults();
                return codes;
            }
        }

        static bool Down(int code, bool thisFrame)
        {
            if (code <= 0) return false;
            // Codes from 1001 up are mouse buttons. Any code at 1004 or above is read as the
            // forward button.
            if (code >= MouseRight)
            {
                var mouse = Mouse.current;
                if (mouse == null) return false;
                var button = code == MouseRight ? mouse.rightButton
                    : code == MouseMiddle ? mouse.middleButton
                    : code == MouseBack ? mouse.backButton : mouse.forwardButton;
                return thisFrame ? button.wasPressedThisFrame : button.isPressed;
            }
            var keyboard = Keyboard.current;
            if (keyboard == null) return false;
            // The code must be a valid Key. Load and Parse only ever store 0, a parsed Key or a
            // mouse code.
            var control = keyboard[(Key)code];
            return thisFrame ? control.wasPressedThisFrame : control.isPressed;
        }

        public static bool Held(GameAction a)
        {
            // While a slot is waiting for a key, every action reads as not pressed, so the key the
            // player presses doesn't also trigger gameplay.
            if (Capturing) return false;
            int[,] c = Codes;
            return Down(c[(int)a, 0], false) || Down(c[(int)a, 1], false);
        }

        public static bool Pressed(GameAction a)
        {
            if (Capturing) return false;
            int[,] c = Codes;
            return Down(c[(int)a, 0], true) || Down(c[(int)a, 1], true);
        }

        /// <summary>
        /// One slot's key, as the player reads it ("W", "Right Click", "Mouse 5"), or null when that slot is
        /// empty.
        /// </summary>
        public static string Name(GameAction a, int slot)
        {
            // Slot must be 0 or 1, or the array access throws.
            return CodeName(Codes[(int)a, slot]);
        }

        static string CodeName(int code)
        {
            switch (code)
            {
                case 0: return null;
                case MouseRight: return "Right Click";
                case MouseMiddle: return "Middle Click";
                case MouseBack: return "Mouse 4";
                case MouseForward: return "Mouse 5";
            }
            var key = (Key)code;
            switch (key)
            {
                case Key.Space: return "Space";
                case Key.LeftShift: return "Shift";
                case Key.RightShift: return "R Shift";
                case Key.LeftCtrl: return "Ctrl";
                case Key.RightCtrl: return "R Ctrl";
                case Key.LeftAlt: return "Alt";
                case Key.RightAlt: return "R Alt";
                case Key.UpArrow: return "Up";
                case Key.DownArrow: return "Down";
                case Key.LeftArrow: return "Left";
                case Key.RightArrow: return "Right";
                case Key.CapsLock: return "Caps";
                case Key.Backquote: return "`";
                case Key.PageUp: return "PgUp";
                case Key.PageDown: return "PgDn";
                case Key.Insert: return "Ins";
            }
            // Letters and digits as the layout prints them, so an AZERTY keyboard lists the A where it is.
            var kb = Keyboard.current;
            if (kb != null)
            {
                string label = kb[key].displayName;
                // Only one-character display names are used. Longer layout names fall through to
                // the enum name.
                if (!string.IsNullOrEmpty(label) && label.Length == 1) return label.ToUpperInvariant();
            }
            string n = key.ToString();
            // Example: "Numpad5" becomes "Num 5".
            if (n.StartsWith("Numpad", System.StringComparison.Ordinal)) return "Num " + n.Substring(6);
            return n.Length == 1 ? n : SpaceOut(n);  // "NumLock" reads better as "Num Lock" in a tooltip
        }

        static string SpaceOut(string name)
        {
            var sb = new System.Text.StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes before an uppercase letter that follows a lowercase one, so
                // "NumLock" becomes "Num Lock", while a run of capitals stays together.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }

        // Unrecognised or reserved names come back 0 ("none"), so a saved bind that can't be read leaves
        // its slot unbound.
        static int Parse(string s)
        {
            // "None" is the word Format writes for an empty slot, so the two must stay in step.
            if (string.IsNullOrEmpty(s) || s == "None") return 0;
            switch (s)
            {
                case "MouseRight": return MouseRight;
                case "MouseMiddle": return MouseMiddle;
                case "MouseBack": return MouseBack;
                case "MouseForward": return MouseForward;
            }
            Key k;
            // Parsing is case-sensitive. A reserved key read from saved prefs becomes unbound
            // rather than being restored.
            return System.Enum.TryParse(s, out k) && k != Key.None && !Reserved((int)k) ? (int)k : 0;
        }

        static string Format(int code)
        {
            switch (code)
            {
                case 0: return "None";
                case MouseRight: return "MouseRight";
                case MouseMiddle: return "MouseMiddle";
                case MouseBack: return "MouseBack";
                case MouseForward: return "MouseForward";
            }
            // Writes the Key enum name, which Parse reads back with Enum.TryParse.
            return ((Key)code).ToString();
        }

        /// <summary>
        /// Keys the game keeps for itself and can't be given to a run action: Escape, Enter (both of them)
        /// and the number keys, on the top row and the numpad.
        /// </summary>
        static bool Reserved(int code)
        {
            // Mouse codes and empty slots are never reserved.
            if (code <= 0 || code >= MouseRight) return false;
            Key k = (Key)code;
            // The range checks depend on Digit1 through Digit0 and Numpad0 through Numpad9 having
            // consecutive values in the Key enum.
            return k == Key.Escape || k == Key.Enter || k == Key.NumpadEnter
                || ((int)k >= (int)Key.Digit1 && (int)k <= (int)Key.Digit0)
                || ((int)k >= (int)Key.Numpad0 && (int)k <= (int)Key.Numpad9);
        }

        /// <summary>Applies the saved binds (or the defaults where there's none saved).</summary>
        public static void Load()
        {
            int[,] c = Codes;
            for (int i = 0; i < Count; i++)
            {
                string v = PlayerPrefs.GetString("bonk.bind." + ((GameAction)i).ToString(), null);
                // An action with nothing saved keeps its current binding, which is the default if
                // nothing else changed it.
                if (string.IsNullOrEmpty(v)) continue;
                string[] parts = v.Split(',');
                for (int s = 0; s < Slots; s++)
                    c[i, s] = s < parts.Length ? Parse(parts[s]) : 0;
            }
            Version++;
        }

        public static void Save()
        {
            int[,] c = Codes;
            for (int i = 0; i < Count; i++)
                PlayerPrefs.SetString("bonk.bind." + ((GameAction)i).ToString(), Format(c[i, 0]) + "," + Format(c[i, 1]));
        }

        public static void ResetDefaults()
        {
            // Set before the loop, since the loop writes to codes directly and this method is also
            // what the Codes getter calls the first time.
            ready = true;
            for (int i = 0; i < Count; i++)
                for (int s = 0; s < Slots; s++)
                    codes[i, s] = Parse(Defaults[i, s]);
            Version++;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Only the capture is reset here. Bindings and the ready flag stay as they are.
            captureAction = -1;      // a capture is a menu thing, never the next boot's
        }

        // --- capture -------------------------------------------------------------------------------------

        // The slot being filled, -1 when idle. A frame counter keeps "the key I pressed to start the capture"
        // from landing as the new bind, and a capture that isn't polled for more than two frames ends, so an
        // action doesn't go dead under a page someone clicked away from.
        static int captureAction = -1;
        static int captureSlot;
        static int captureFrame, polledFrame;

        /// <summary>True while a slot waits for a key; gameplay reads see no input meanwhile.</summary>
        public static bool Capturing => captureAction >= 0 && Time.frameCount - polledFrame <= 2;
        /// <summary>
        /// Also returns false once the two-frame timeout has run out, even before PollCapture
        /// clears the capture.
        /// </summary>
        public static bool IsCapturing(GameAction a, int slot) { return Capturing && captureAction == (int)a && captureSlot == slot; }

        public static void BeginCapture(GameAction a, int slot)
        {
            captureAction = (int)a; captureSlot = slot;
            // The start frame is remembered so the click or key that opened the capture is
            // ignored.
            captureFrame = polledFrame = Time.frameCount;
        }

        public static void CancelCapture() { captureAction = -1; }

        /// <summary>
        /// The line for the binds page once a key was pressed: the new key, a clear (backspace or delete),
        /// "" for a cancel (Esc), or a refusal of a reserved key. Null while nothing was pressed this frame.
        /// </summary>
        public static string PollCapture()
        {
            if (captureAction < 0) return null;
            // If more than two frames pass without a poll, the capture ends and the action reads
            // input again.
            if (Time.frameCount - polledFrame > 2) { CancelCapture(); return null; }   // the page went away under it
            polledFrame = Time.frameCount;            // keep the timeout away while a page is reading it
            // Nothing is taken on the frame the capture began.
            if (Time.frameCount <= captureFrame) return null;

            var kb = Keyboard.current;
            var mouse = Mouse.current;
            var action = (GameAction)captureAction;
            // Escape is checked first, so it cancels the capture instead of being refused as a
            // reserved key.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { CancelCapture(); return ""; }
            if (kb != null && (kb.backspaceKey.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame))
            {
                // Writes to the slot directly, without the swap that Assign performs.
                Codes[(int)action, captureSlot] = 0;
                CancelCapture(); Version++;
                return Labels[(int)action] + ": that key is cleared.";
            }
            int code = 0;
            if (kb != null)
            {
                // Only the first key pressed this frame in allKeys order is taken. The keyboard
                // wins over the mouse in the same frame.
                foreach (var key in kb.allKeys)
                    if (key != null && key.wasPressedThisFrame) { code = (int)key.keyCode; break; }
            }
            if (code == 0 && mouse != null)
            {
                // Left click isn't captured, so the click that presses a menu button can't become
                // a binding.
                if (mouse.rightButton.wasPressedThisFrame) code = MouseRight;
                else if (mouse.middleButton.wasPressedThisFrame) code = MouseMiddle;
                else if (mouse.backButton.wasPressedThisFrame) code = MouseBack;
                else if (mouse.forwardButton.wasPressedThisFrame) code = MouseForward;
            }
            if (code == 0) return null;

            // The capture stays open after a refusal, so the player can press another key.
            if (Reserved(code))
                return "Esc, Enter and the number keys belong to the menus and cards: pick another key.";
            CancelCapture();
            return Assign(action, captureSlot, code);
        }

        static string Assign(GameAction a, int slot, int code)
        {
            int[,] c = Codes;
            int old = c[(int)a, slot];
            // Returns null, which the caller treats as "nothing pressed". The capture has already
            // been cancelled.
            if (old == code) return null;                     // rebinding a slot to what it already had

            string note = null;
            // Only one slot can hold the key after a rebind. A duplicate in the same action is
            // cleared, and one in another action is swapped with this slot's old key.
            for (int o = 0; o < Count; o++)
                for (int s = 0; s < Slots; s++)
                    if (c[o, s] == code && (o != (int)a || s != slot))
                    {
                        if (o == (int)a) c[o, s] = 0;                 // the same action's other slot: clear it
                        else
                        {
                            c[o, s] = old;                            // give it what this slot had
                            // If this slot was empty, the other action is left unbound and the
                            // note tells the player so. If several slots held the key, only the
                            // last one found is reported.
                            note = old != 0
                                ? CodeName(code) + " was on " + Labels[o] + ": that's on " + CodeName(old) + " now."
                                : CodeName(code) + " was on " + Labels[o] + ": give that a new key.";
                        }
                    }
            c[(int)a, slot] = code;
            Version++;
            return note ?? Labels[(int)a] + ": " + CodeName(code) + ".";
        }

        /// <summary>
        /// The key to show for an action on signs and hints: its first bound slot, else its second, else
        /// the fallback.
        /// </summary>
        public static string Prompt(GameAction a, string fallback = "?")
        {
            // Slot 0 is shown first. Slot 1 is used only when slot 0 is empty.
            return Name(a, 0) ?? Name(a, 1) ?? fallback;
        }
    }
}
