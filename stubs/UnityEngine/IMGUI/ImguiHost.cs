// Stand-in: the player's side of IMGUI and the input devices. Not Unity API.
// Owner: the IMGUI/input area (IMGUI/, InputSystem/). The player loop (Runtime/) calls these.
//
// The interactive start (no -batchmode) has a keyboard and a mouse, driven by lines on standard input that a
// background thread queues and BeginFrame applies, one device command a frame:
//   click TEXT          mouse down and up at the centre of what the last Repaint drew showing TEXT (exact text
//                       first, else a case-insensitive substring; the last drawn wins)
//   key NAME            one press of an Input System Key (or a KeyCode name), and the matching IMGUI KeyDown
//   hold NAME SECONDS   the key stays down that long (unscaled game time)
//   type TEXT           the characters, as IMGUI KeyDown events, for the focused text field
//   wait SECONDS        the next line waits that long (unscaled game time)
//   screen              prints what this frame's Repaint drew
//   quit                Application.Quit()
// After click, key and type, the next frame's Repaint is printed too. Lines starting with # are skipped; the end of
// input changes nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    internal static class ImguiHost
    {
        static bool interactive;
        static Keyboard keyboard;
        static Mouse mouse;
        static readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();

        // The mouse in GUI screen space (pixels from the top left); starts off the screen.
        static Vector2 mouseScreen = new Vector2(-1f, -1f);

        // IMGUI input events for this frame's OnGUI.
        static readonly List<Event> frameEvents = new List<Event>();

        static readonly List<KeyControl> releaseNext = new List<KeyControl>();
        static bool releaseMouseNext;
        static readonly List<KeyValuePair<KeyControl, float>> holds = new List<KeyValuePair<KeyControl, float>>();

        static float waitUntil = float.NegativeInfinity;
        static int nextCommandUpdate;
        static bool printThisFrame, printNextFrame;

        // What the last Repaint drew, repeated draws of one text (drop shadows, outlines) merged.
        static List<GUI.DrawItem> lastDrawn = new List<GUI.DrawItem>();

        sealed class Slot { public int id; public int depth; }
        static readonly ConditionalWeakTable<Behaviour, Slot> slots = new ConditionalWeakTable<Behaviour, Slot>();
        static int nextSlot = 1;

        // At start: interactive (no -batchmode) creates Keyboard.current/Mouse.current and reads device commands from stdin.
        internal static void Start(bool interactive)
        {
            ImguiHost.interactive = interactive;
            if (!interactive)
            {
                Keyboard.current = null;
                Mouse.current = null;
                return;
            }
            Keyboard.current = keyboard = new Keyboard();
            Mouse.current = mouse = new Mouse();
            mouse.position.value = new Vector2(mouseScreen.x, Screen.height - mouseScreen.y);
            var reader = new Thread(ReadInput) { IsBackground = true, Name = "stdin commands" };
            reader.Start();
        }

        static void ReadInput()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) input.Enqueue(line);
            }
            catch (Exception) { }
        }

        // Once a frame, before Update: apply queued device commands, update key and button states.
        internal static void BeginFrame()
        {
            if (!interactive) return;
            InputDevice.updateCount++;
            float now = Time.unscaledTime;

            for (int i = holds.Count - 1; i >= 0; i--)
            {
                if (now < holds[i].Value) continue;
                holds[i].Key.Release();
                holds.RemoveAt(i);
            }
            foreach (KeyControl k in releaseNext)
                if (!Held(k)) k.Release();
            releaseNext.Clear();
            if (releaseMouseNext) { mouse.leftButton.Release(); releaseMouseNext = false; }
            mouse.delta.value = Vector2.zero;
            mouse.scroll.value = Vector2.zero;

            frameEvents.Clear();
            printThisFrame = printNextFrame;
            printNextFrame = false;
            RunCommands(now);
        }

        static bool Held(KeyControl k)
        {
            foreach (var h in holds)
                if (h.Key == k) return true;
            return false;
        }

        static void RunCommands(float now)
        {
            while (now >= waitUntil && InputDevice.updateCount >= nextCommandUpdate && input.TryDequeue(out string raw))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int space = line.IndexOf(' ');
                string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                Console.Out.WriteLine("> " + line);
                switch (verb)
                {
                    case "screen":
                        // Printed as this frame draws it: the next line waits for the next frame.
                        printThisFrame = true;
                        return;
                    case "wait":
                        if (TryNumber(rest, out float wait)) waitUntil = now + wait;
                        else Console.Out.WriteLine("wait: give a number of seconds");
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    case "click":
                        if (Click(rest)) Acted();
                        break;
                    case "key":
                        if (Press(rest, 0f, now)) Acted();
                        break;
                    case "hold":
                    {
                        int cut = rest.LastIndexOf(' ');
                        if (cut > 0 && TryNumber(rest.Substring(cut + 1), out float seconds)) Press(rest.Substring(0, cut).Trim(), seconds, now);
                        else Console.Out.WriteLine("hold: give a key and a number of seconds");
                        break;
                    }
                    case "type":
                    {
                        // The text as typed after "type ", inner and trailing spaces kept.
                        string text = raw.TrimStart();
                        text = text.Length > 5 ? text.Substring(5) : "";
                        foreach (char c in text)
                            frameEvents.Add(new Event { type = EventType.KeyDown, keyCode = KeyCode.None, character = c, screenMouse = mouseScreen });
                        Acted();
                        break;
                    }
                    default:
                        Console.Out.WriteLine("commands: click TEXT, key NAME, hold NAME SECONDS, type TEXT, wait SECONDS, screen, quit");
                        break;
                }
            }
        }

        // A device command ends this frame's commands: the next one comes after the frame that releases its key or
        // button, so two presses of one key read as two presses. The frame after this one prints its screen.
        static void Acted()
        {
            printNextFrame = true;
            nextCommandUpdate = InputDevice.updateCount + 2;
        }

        static bool TryNumber(string s, out float value)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0f;
        }

        static bool Click(string text)
        {
            if (!Find(text, out GUI.DrawItem target))
            {
                Console.Out.WriteLine("click: nothing on the screen shows \"" + text + "\"");
                return false;
            }
            Vector2 p = target.screen.center;
            mouseScreen = p;
            mouse.position.value = new Vector2(p.x, Screen.height - p.y);
            mouse.leftButton.Press();
            releaseMouseNext = true;
            frameEvents.Add(new Event { type = EventType.MouseDown, button = 0, screenMouse = p });
            frameEvents.Add(new Event { type = EventType.MouseUp, button = 0, screenMouse = p });
            return true;
        }

        // The last drawn item showing exactly the text, else the last whose text contains it, ignoring case.
        static bool Find(string text, out GUI.DrawItem found)
        {
            found = default;
            if (text.Length == 0) return false;
            for (int i = lastDrawn.Count - 1; i >= 0; i--)
            {
                if (lastDrawn[i].kind == GUI.DrawKind.Slider || lastDrawn[i].text != text) continue;
                found = lastDrawn[i];
                return true;
            }
            for (int i = lastDrawn.Count - 1; i >= 0; i--)
            {
                if (lastDrawn[i].kind == GUI.DrawKind.Slider) continue;
                if (lastDrawn[i].text.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                found = lastDrawn[i];
                return true;
            }
            return false;
        }

        // key (seconds 0: down this frame, up the next) or hold (down for that long); both send one KeyDown.
        static bool Press(string name, float seconds, float now)
        {
            if (!TryKey(name, out Key key))
            {
                Console.Out.WriteLine("key: no key named \"" + name + "\" (Input System Key or KeyCode names: DownArrow, Enter, Escape, A, Digit1 ...)");
                return false;
            }
            KeyControl control = keyboard[key];
            control.Press();
            if (seconds > 0f) holds.Add(new KeyValuePair<KeyControl, float>(control, now + seconds));
            else releaseNext.Add(control);
            frameEvents.Add(new Event { type = EventType.KeyDown, keyCode = ToKeyCode(key), screenMouse = mouseScreen });
            return true;
        }

        static bool TryKey(string name, out Key key)
        {
            key = Key.None;
            if (name.Length == 0) return false;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            if (char.IsDigit(name[0]) || name[0] == '-' || name[0] == '+') return false;
            switch (name.ToLowerInvariant())
            {
                case "esc": key = Key.Escape; return true;
                case "up": key = Key.UpArrow; return true;
                case "down": key = Key.DownArrow; return true;
                case "left": key = Key.LeftArrow; return true;
                case "right": key = Key.RightArrow; return true;
            }
            if (Enum.TryParse(name, true, out key) && key > Key.None && key <= Key.OEM5) return true;
            if (Enum.TryParse(name, true, out KeyCode code) && code != KeyCode.None)
            {
                for (Key k = Key.Space; k <= Key.OEM5; k++)
                    if (ToKeyCode(k) == code) { key = k; return true; }
            }
            return false;
        }

        static KeyCode ToKeyCode(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return KeyCode.Keypad0 + (k - Key.Numpad0);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            switch (k)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Space: return KeyCode.Space;
                case Key.Enter: return KeyCode.Return;
                case Key.Tab: return KeyCode.Tab;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.Quote: return KeyCode.Quote;
                case Key.Semicolon: return KeyCode.Semicolon;
                case Key.Comma: return KeyCode.Comma;
                case Key.Period: return KeyCode.Period;
                case Key.Slash: return KeyCode.Slash;
                case Key.Backslash: return KeyCode.Backslash;
                case Key.LeftBracket: return KeyCode.LeftBracket;
                case Key.RightBracket: return KeyCode.RightBracket;
                case Key.Minus: return KeyCode.Minus;
                case Key.Equals: return KeyCode.Equals;
                case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift;
                case Key.LeftAlt: return KeyCode.LeftAlt;
                case Key.RightAlt: return KeyCode.RightAlt;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.ContextMenu: return KeyCode.Menu;
                case Key.Escape: return KeyCode.Escape;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.PageDown: return KeyCode.PageDown;
                case Key.PageUp: return KeyCode.PageUp;
                case Key.Home: return KeyCode.Home;
                case Key.End: return KeyCode.End;
                case Key.Insert: return KeyCode.Insert;
                case Key.Delete: return KeyCode.Delete;
                case Key.CapsLock: return KeyCode.CapsLock;
                case Key.NumLock: return KeyCode.Numlock;
                case Key.PrintScreen: return KeyCode.Print;
                case Key.ScrollLock: return KeyCode.ScrollLock;
                case Key.Pause: return KeyCode.Pause;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.NumpadDivide: return KeyCode.KeypadDivide;
                case Key.NumpadMultiply: return KeyCode.KeypadMultiply;
                case Key.NumpadPlus: return KeyCode.KeypadPlus;
                case Key.NumpadMinus: return KeyCode.KeypadMinus;
                case Key.NumpadPeriod: return KeyCode.KeypadPeriod;
                case Key.NumpadEquals: return KeyCode.KeypadEquals;
            }
            return KeyCode.None;
        }

        // Once a frame after LateUpdate (not under -batchmode): the OnGUI passes (Layout, input events, Repaint) over
        // the enabled behaviours that declare OnGUI, in the order given; Messages.Send(b, "OnGUI") for each.
        internal static void RunOnGUI(List<Behaviour> behaviours)
        {
            // Drawn back to front: the higher GUI.depth first, then in the order given. Input goes front to back.
            var drawOrder = new List<KeyValuePair<Behaviour, Slot>>(behaviours.Count);
            foreach (Behaviour b in behaviours)
            {
                if ((object)b == null) continue;
                Slot slot = slots.GetValue(b, _ => new Slot { id = nextSlot++ });
                drawOrder.Add(new KeyValuePair<Behaviour, Slot>(b, slot));
            }
            var indexed = new List<KeyValuePair<int, KeyValuePair<Behaviour, Slot>>>();
            for (int i = 0; i < drawOrder.Count; i++) indexed.Add(new KeyValuePair<int, KeyValuePair<Behaviour, Slot>>(i, drawOrder[i]));
            indexed.Sort((a, b) =>
            {
                int d = b.Value.Value.depth.CompareTo(a.Value.Value.depth);
                return d != 0 ? d : a.Key.CompareTo(b.Key);
            });
            drawOrder.Clear();
            foreach (var e in indexed) drawOrder.Add(e.Value);
            var inputOrder = new List<KeyValuePair<Behaviour, Slot>>(drawOrder);
            inputOrder.Reverse();

            foreach (Event ev in frameEvents)
            {
                Pass(NewEvent(EventType.Layout), drawOrder, false);
                EventType type = ev.type;
                Event e = ev.Clone();
                Pass(e, inputOrder, true);
                // A click that no control took takes the keyboard away from the text field that had it.
                if (type == EventType.MouseDown && e.type != EventType.Used) GUIUtility.keyboardControl = 0;
                if (type == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            frameEvents.Clear();

            Pass(NewEvent(EventType.Layout), drawOrder, false);
            var drawn = new List<GUI.DrawItem>();
            GUI.drawing = drawn;
            try { Pass(NewEvent(EventType.Repaint), drawOrder, false); }
            finally { GUI.drawing = null; }
            lastDrawn = Merge(drawn);

            if (printThisFrame)
            {
                printThisFrame = false;
                Print();
            }
        }

        static Event NewEvent(EventType type)
        {
            return new Event { type = type, screenMouse = mouseScreen };
        }

        static void Pass(Event e, List<KeyValuePair<Behaviour, Slot>> order, bool stopWhenUsed)
        {
            try
            {
                foreach (var entry in order)
                {
                    Behaviour b = entry.Key;
                    if (b == null || !b.isActiveAndEnabled) continue;
                    Event.current = e;
                    GUI.BeginCall(entry.Value.id, entry.Value.depth);
                    Messages.Send(b, "OnGUI");
                    entry.Value.depth = GUI.depth;
                    if (stopWhenUsed && e.type == EventType.Used) break;
                }
            }
            finally
            {
                Event.current = null;
                GUI.BeginCall(0, 0);
            }
        }

        // Text drawn again and again a few pixels apart (a drop shadow, an outline's taps, then the fill) is one item:
        // kept where it was first drawn in the order, with the rect and alpha of its last draw.
        static List<GUI.DrawItem> Merge(List<GUI.DrawItem> drawn)
        {
            var merged = new List<GUI.DrawItem>(drawn.Count);
            foreach (GUI.DrawItem item in drawn)
            {
                if (item.kind == GUI.DrawKind.Label && string.IsNullOrWhiteSpace(item.text)) continue;
                int same = -1;
                if (item.kind == GUI.DrawKind.Label)
                {
                    for (int i = merged.Count - 1; i >= 0 && i >= merged.Count - 12; i--)
                    {
                        GUI.DrawItem m = merged[i];
                        if (m.kind == GUI.DrawKind.Label && m.text == item.text
                            && Math.Abs(m.screen.x - item.screen.x) <= 6f && Math.Abs(m.screen.y - item.screen.y) <= 6f
                            && Math.Abs(m.screen.width - item.screen.width) <= 6f && Math.Abs(m.screen.height - item.screen.height) <= 6f)
                        { same = i; break; }
                    }
                }
                if (same >= 0) merged[same] = item;
                else merged.Add(item);
            }
            return merged;
        }

        static void Print()
        {
            var sb = new StringBuilder();
            sb.Append("--- screen: frame ").Append(Time.frameCount).Append(", ")
              .Append(Screen.width).Append('x').Append(Screen.height).Append(" ---\n");
            foreach (GUI.DrawItem item in lastDrawn)
            {
                sb.Append(item.kind.ToString().ToLowerInvariant());
                if (item.kind == GUI.DrawKind.Slider) sb.Append(' ').Append(item.text);
                else if (item.kind != GUI.DrawKind.Button || item.text.Length > 0) { sb.Append(' '); Quote(sb, item.text); }
                Rect r = item.screen;
                sb.Append(" @ ").Append(Num(r.x)).Append(',').Append(Num(r.y)).Append(' ')
                  .Append(Num(r.width)).Append('x').Append(Num(r.height));
                if (item.focused) sb.Append(" focused");
                if (!item.enabled) sb.Append(" disabled");
                if (item.alpha < 0.99f) sb.Append(" alpha=").Append(item.alpha.ToString("0.00", CultureInfo.InvariantCulture));
                sb.Append('\n');
            }
            sb.Append("--- end of screen ---\n");
            Console.Out.Write(sb.ToString());
            Console.Out.Flush();
        }

        static string Num(float v)
        {
            return Math.Round(v).ToString(CultureInfo.InvariantCulture);
        }

        static void Quote(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                if (c == '\n') sb.Append("\\n");
                else if (c == '"') sb.Append("\\\"");
                else if (c != '\r') sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
