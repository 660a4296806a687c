// Stand-in for Unity's UnityEngine.GUIStyle, written from the game's callers. Nothing is rendered: the style is
// stored, and CalcSize/CalcHeight measure text simply (about 0.5 x fontSize a character, 1.2 x fontSize a line, rich
// text tags not counted), which is what the game's layouts read back.
using System;
using System.Text;

namespace UnityEngine
{
    public class GUIStyle
    {
        // The font size a style with fontSize 0 is measured at (the default font's size).
        internal const int DefaultFontSize = 13;

        static GUIStyle s_None;
        public static GUIStyle none => s_None ?? (s_None = new GUIStyle());

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            padding = other.padding?.Copy() ?? new RectOffset();
            margin = other.margin?.Copy() ?? new RectOffset();
            normal = other.normal?.Copy() ?? new GUIStyleState();
            hover = other.hover?.Copy() ?? new GUIStyleState();
            active = other.active?.Copy() ?? new GUIStyleState();
            focused = other.focused?.Copy() ?? new GUIStyleState();
        }

        float FontPx => fontSize > 0 ? fontSize : DefaultFontSize;
        float CharWidth => 0.5f * FontPx;
        float LineHeight => 1.2f * FontPx;

        // The size of the content on one line per explicit line break (no wrapping), padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = Plain(content?.text);
            int longest = 0, lines = 1, run = 0;
            foreach (char c in text)
            {
                if (c == '\n') { lines++; run = 0; continue; }
                run++;
                if (run > longest) longest = run;
            }
            float w = longest * CharWidth + (padding?.horizontal ?? 0);
            float h = lines * LineHeight + (padding?.vertical ?? 0);
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
            return new Vector2(w, h);
        }

        // The height of the content laid out in the given width (wrapped at words when wordWrap), padding included.
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string text = Plain(content?.text);
            int lines = wordWrap ? WrappedLines(text, width - (padding?.horizontal ?? 0)) : text.Split('\n').Length;
            return lines * LineHeight + (padding?.vertical ?? 0);
        }

        // Greedy word wrap at CharWidth a character; a word longer than the line is broken.
        int WrappedLines(string text, float width)
        {
            int perLine = Math.Max(1, (int)Math.Floor(width / CharWidth));
            int total = 0;
            foreach (string paragraph in text.Split('\n'))
            {
                int lines = 1, used = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int len = word.Length;
                    int need = used == 0 ? len : used + 1 + len;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) { lines++; used = 0; }
                    while (len > perLine) { lines++; len -= perLine; }
                    used = len;
                }
                total += lines;
            }
            return total;
        }

        // The text as shown: rich text tags (<b>, <color=#fff>, <size=20> ...) are not drawn.
        internal string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return richText ? StripTags(text) : text;
        }

        static readonly string[] TagNames = { "b", "i", "color", "size", "material", "quad" };

        internal static string StripTags(string text)
        {
            if (text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i && IsTag(text, i + 1, end)) { i = end + 1; continue; }
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        static bool IsTag(string text, int start, int end)
        {
            if (start < end && text[start] == '/') start++;
            foreach (string name in TagNames)
            {
                if (end - start < name.Length) continue;
                if (string.CompareOrdinal(text, start, name, 0, name.Length) != 0) continue;
                int after = start + name.Length;
                if (after == end || text[after] == '=') return true;
            }
            return false;
        }
    }
}
