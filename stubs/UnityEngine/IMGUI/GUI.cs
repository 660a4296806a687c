// Stand-in for Unity's UnityEngine.GUI, written from the game's callers. Nothing is rendered, but the controls work
// as IMGUI's do where the game reads their results: a Button returns true on the MouseUp of a click that went down
// on it (MouseDown then MouseUp inside its rect, while GUI.enabled), a TextField/PasswordField takes the keyboard on
// a click and then typed characters and Backspace up to maxLength, a HorizontalSlider takes its value from where it
// is clicked or dragged. Groups and scroll views offset and clip what is inside them; GUI.matrix applies to hit tests
// and to the rects of the printed screen (ImguiHost). The Repaint pass records what it draws for that screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        static GUISkin s_Skin;
        public static GUISkin skin => s_Skin ?? (s_Skin = GUISkin.CreateDefault());

        // ---- Groups and scroll views: each opens a clip with the offset of its contents and its screen rect.

        struct Clip
        {
            public Vector2 offset;      // added to local coordinates inside it, before GUI.matrix
            public Rect screen;         // what stays visible, in screen space
        }

        static readonly List<Clip> clips = new List<Clip>();
        static readonly Rect Unclipped = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);

        internal static Vector2 ClipOffset => clips.Count > 0 ? clips[clips.Count - 1].offset : Vector2.zero;
        static Rect ClipScreen => clips.Count > 0 ? clips[clips.Count - 1].screen : Unclipped;

        public static void BeginGroup(Rect position)
        {
            PushClip(position, position.position);
        }

        public static void EndGroup()
        {
            if (clips.Count > 0) clips.RemoveAt(clips.Count - 1);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            float maxX = Mathf.Max(0f, viewRect.width - position.width);
            float maxY = Mathf.Max(0f, viewRect.height - position.height);
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Hit(position, e))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            PushClip(position, position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            EndGroup();
        }

        static void PushClip(Rect position, Vector2 contentOrigin)
        {
            Rect screen = Intersect(ClipScreen, LocalToScreen(position));
            clips.Add(new Clip { offset = ClipOffset + contentOrigin, screen = screen });
        }

        // ---- Coordinates: screen = GUI.matrix * (clip offset + local), with the matrix taken as a 2D affine map.

        internal static Vector2 LocalToScreen(Vector2 p)
        {
            Matrix4x4 m = matrix;
            p += ClipOffset;
            return new Vector2(m.m00 * p.x + m.m01 * p.y + m.m03, m.m10 * p.x + m.m11 * p.y + m.m13);
        }

        internal static Vector2 ScreenToLocal(Vector2 s)
        {
            Matrix4x4 m = matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (Math.Abs(det) < 1e-12f) return new Vector2(-1e7f, -1e7f);
            float dx = s.x - m.m03, dy = s.y - m.m13;
            var p = new Vector2((m.m11 * dx - m.m01 * dy) / det, (-m.m10 * dx + m.m00 * dy) / det);
            return p - ClipOffset;
        }

        // The screen-space bounds of a local rect.
        internal static Rect LocalToScreen(Rect r)
        {
            Vector2 a = LocalToScreen(new Vector2(r.xMin, r.yMin)), b = LocalToScreen(new Vector2(r.xMax, r.yMin));
            Vector2 c = LocalToScreen(new Vector2(r.xMin, r.yMax)), d = LocalToScreen(new Vector2(r.xMax, r.yMax));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin);
            float x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        // The mouse is over a local rect and inside the open clips.
        static bool Hit(Rect position, Event e)
        {
            return position.Contains(e.mousePosition) && ClipScreen.Contains(e.screenMouse);
        }

        // ---- Control ids: counted per behaviour per pass, so a control has the same id in every pass and frame
        // while the behaviour draws the same controls in the same order.

        internal static int ownerSlot;
        static int controlCounter;
        static string nextControlName;
        static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();
        static Event tabEvent, layoutEvent;
        static readonly List<int> layoutFields = new List<int>();
        static int tabFrom;

        static int NextControlID()
        {
            int id = (ownerSlot << 16) + ++controlCounter;
            if (nextControlName != null) controlNames[id] = nextControlName;
            else controlNames.Remove(id);
            nextControlName = null;
            return id;
        }

        public static void SetNextControlName(string name)
        {
            nextControlName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            return controlNames.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";
        }

        // Before each behaviour's OnGUI, as Unity starts every OnGUI call afresh.
        internal static void BeginCall(int slot, int behaviourDepth)
        {
            ownerSlot = slot;
            controlCounter = 0;
            nextControlName = null;
            clips.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            depth = behaviourDepth;
        }

        // ---- What the Repaint pass draws (ImguiHost prints it and finds `click` targets in it).

        internal enum DrawKind { Label, Button, TextField, PasswordField, Slider }

        internal struct DrawItem
        {
            public DrawKind kind;
            public string text;
            public Rect screen;
            public float alpha;
            public bool enabled;
            public bool focused;
        }

        // Set by ImguiHost for the Repaint pass.
        internal static List<DrawItem> drawing;

        static void Record(DrawKind kind, string text, Rect position, bool focused = false)
        {
            Event e = Event.current;
            if (drawing == null || e == null || e.type != EventType.Repaint) return;
            Rect screen = LocalToScreen(position);
            Rect clip = ClipScreen;
            // Wholly outside an open group or scroll view: not drawn.
            if (screen.xMax < clip.xMin || screen.xMin > clip.xMax || screen.yMax < clip.yMin || screen.yMin > clip.yMax) return;
            drawing.Add(new DrawItem
            {
                kind = kind, text = text ?? "", screen = screen, alpha = color.a, enabled = enabled, focused = focused,
            });
        }

        // ---- Controls.

        public static void Label(Rect position, string text)
        {
            Label(position, text, skin.label);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record(DrawKind.Label, (style ?? GUIStyle.none).Plain(text), position);
        }

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextControlID();
            Event e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position, e))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return false;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return enabled && Hit(position, e);
                case EventType.Repaint:
                    Record(DrawKind.Button, (style ?? GUIStyle.none).Plain(content?.text), position);
                    return false;
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return DoTextField(position, text, '\0', maxLength);
        }

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            return DoTextField(position, password, maskChar, maxLength);
        }

        static string DoTextField(Rect position, string text, char maskChar, int maxLength)
        {
            text ??= "";
            int id = NextControlID();
            Event e = Event.current;
            if (e == null) return text;
            bool focused = GUIUtility.keyboardControl == id;
            switch (e.type)
            {
                case EventType.Layout:
                    if (!ReferenceEquals(layoutEvent, e)) { layoutEvent = e; layoutFields.Clear(); }
                    layoutFields.Add(id);
                    break;
                case EventType.MouseDown:
                    if (enabled && Hit(position, e))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (e.keyCode == KeyCode.Tab && enabled)
                    {
                        // Tab moves keyboard focus to the next text field of this pass, or to the first one when no
                        // text field has it.
                        if (!ReferenceEquals(tabEvent, e)) { tabEvent = e; tabFrom = 0; }
                        if (focused) { tabFrom = id; break; }
                        if (tabFrom != 0 || !layoutFields.Contains(GUIUtility.keyboardControl))
                        {
                            GUIUtility.keyboardControl = id;
                            tabFrom = 0;
                            e.Use();
                        }
                        break;
                    }
                    if (!focused || !enabled) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.Delete)
                    {
                        e.Use();   // the caret is at the end: nothing after it to delete
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record(maskChar != '\0' ? DrawKind.PasswordField : DrawKind.TextField,
                        maskChar != '\0' ? new string(maskChar, text.Length) : text, position, focused);
                    break;
            }
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = NextControlID();
            Event e = Event.current;
            if (e == null) return value;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position, e))
                    {
                        GUIUtility.hotControl = id;
                        value = SliderValue(position, e, leftValue, rightValue, thumb);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = SliderValue(position, e, leftValue, rightValue, thumb);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    Record(DrawKind.Slider, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                        + " (" + leftValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".."
                        + rightValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")", position);
                    break;
            }
            return value;
        }

        // The value under the mouse: the thumb's centre travels from half a thumb in from the left end to half a
        // thumb in from the right end.
        static float SliderValue(Rect position, Event e, float leftValue, float rightValue, GUIStyle thumb)
        {
            float tw = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 12f;
            float travel = Mathf.Max(1f, position.width - tw);
            float t = Mathf.Clamp01((e.mousePosition.x - position.x - tw * 0.5f) / travel);
            return leftValue + t * (rightValue - leftValue);
        }
    }
}
