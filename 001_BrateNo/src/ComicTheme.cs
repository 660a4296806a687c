/*
 * Holds the shared palette, text styles, display font and text helpers used by the other
 * ComicTheme parts. Colours are built from 0xRRGGBB integers. The GUIStyles are created together
 * in EnsureStyles, which treats a non-null Title as built, so callers must run it before using any
 * style. ResetStatics clears Title at subsystem registration, which forces a rebuild. The display
 * font is looked up only once, and its result is cached, even when it is null.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class ComicTheme
    {
        public static readonly Color Ink = Hex(0x17151C);
        public static readonly Color Paper = Hex(0xFFF0CD);
        public static readonly Color PaperShadow = Hex(0xDEC99B);
        public static readonly Color Backdrop = Hex(0x141322);
        public static readonly Color Yellow = Hex(0xFFD63D);
        public static readonly Color CatchRed = Hex(0xA52A35);
        public static readonly Color Muted = Hex(0x5B5163);

        /// <summary>
        /// Indexed by the Rarity enum's integer value.
        /// </summary>
        public static readonly Color[] Rarity = {
            Hex(0xC9CDD2), Hex(0x59B3FF), Hex(0xBF66FF), Hex(0xFFB333),
        };

        /// <summary>
        /// All null until EnsureStyles runs.
        /// </summary>
        public static GUIStyle Title, Ribbon, Chip, Benefit, Text, Small, Tab, Badge, BadgeSmall, Key, Sticker, Catch;

        static readonly Color Red = Hex(0xE8483B);
        static readonly Color Heart = Hex(0xE84A5F);
        static readonly Color Steel = Hex(0xA9B4C2);
        static readonly Color Teal = Hex(0x4FD1A5);
        static readonly Color Blue = Hex(0x59B3FF);
        static readonly Color Gold = Hex(0xFFC93D);

        /// <summary>
        /// Out-of-range values are clamped to the first or last entry instead of throwing.
        /// </summary>
        public static Color RarityColor(Rarity r) { return Rarity[Mathf.Clamp((int)r, 0, Rarity.Length - 1)]; }
        /// <summary>
        /// Splits the three bytes into 0..1 channels with alpha 1; 0x0000FF gives (0, 0, 1).
        /// </summary>
        static Color Hex(int rgb) { return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f); }
        /// <summary>
        /// Multiplies the existing alpha instead of replacing it, so A(A(c, 0.5), 0.5) has a
        /// quarter of c's alpha.
        /// </summary>
        public static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Title = null; }

        // Display face: Resources/Fonts/ComicDisplay, else the game's display
        // font, else the first installed OS font from a short list.
        static Font display; static bool displayTried;
        public static Font Display
        {
            get
            {
                // A failed lookup is cached as well, so later reads return null without searching
                // again.
                if (displayTried) return display;
                displayTried = true;

                display = Resources.Load<Font>("Fonts/ComicDisplay");
                if (display == null) display = GameFonts.Display;
                if (display != null) return display;

                try
                {
                    string[] names = Font.GetOSInstalledFontNames();
                    var have = new System.Collections.Generic.HashSet<string>(names);
                    // The first listed name that is installed wins, at size 32; an exception is
                    // logged and display stays null.
                    foreach (string n in new[] { "Bangers", "Komika Axis", "Impact", "Arial Black" })
                        if (have.Contains(n)) { display = Font.CreateDynamicFontFromOSFont(n, 32); break; }
                }
                catch (System.Exception e) { Debug.LogWarning("[Cards] No system display face: " + e.Message); }
                return display;
            }
        }

        // Display weight is baked into a bold font, so faux-bold on top of it
        // only smears the ink.
        public static void EnsureStyles()
        {
            if (Title != null) return;
            Font face = Display;
            // Without a display face, the default font is used with Bold to make up the weight.
            FontStyle heavy = face != null ? FontStyle.Normal : FontStyle.Bold;

            // Display styles: no rich text, and overflow clipping so large glyphs aren't cut off.
            GUIStyle D(int size, TextAnchor anchor, bool wrap)
            {
                return new GUIStyle(UIKit.Label)
                {
                    font = face, fontSize = size, fontStyle = heavy,
                    alignment = anchor, wordWrap = wrap, richText = false, clipping = TextClipping.Overflow,
                };
            }
            // Body styles keep the default font and allow rich text and wrapping.
            GUIStyle S(int size, FontStyle style, TextAnchor anchor)
            {
                return new GUIStyle(UIKit.Label)
                {
                    fontSize = size, fontStyle = style, alignment = anchor, wordWrap = true, richText = true,
                };
            }

            Title = D(34, TextAnchor.MiddleLeft, true);
            Ribbon = D(22, TextAnchor.MiddleLeft, false);
            Tab = D(15, TextAnchor.MiddleCenter, false);
            Badge = D(22, TextAnchor.MiddleCenter, false);
            BadgeSmall = D(12, TextAnchor.MiddleCenter, false);
            Key = D(22, TextAnchor.MiddleCenter, false);

            Chip = new GUIStyle(UIKit.Label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
            // Sticker copies Chip and changes only its alignment.
            Sticker = new GUIStyle(Chip) { fontSize = 13, alignment = TextAnchor.MiddleLeft };

            Benefit = S(24, FontStyle.Bold, TextAnchor.UpperLeft);
            Text = S(20, FontStyle.Normal, TextAnchor.UpperLeft);
            Small = S(18, FontStyle.Normal, TextAnchor.UpperLeft);
            Catch = S(19, FontStyle.Normal, TextAnchor.UpperLeft);
        }

        // Shared content used for text measurement.
        static readonly GUIContent measure = new GUIContent();

        public static float Height(string s, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            // Empty strings return 0 without measuring; the one shared GUIContent is reused on
            // each call.
            measure.text = s;
            return style.CalcHeight(measure, width);
        }

        public static float Width(string s, GUIStyle style)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            measure.text = s;
            return style.CalcSize(measure).x;
        }

        // No-op on blanks.
        public static void Label(Rect r, string s, GUIStyle style, Color c)
        {
            if (string.IsNullOrEmpty(s)) return;
            // GUI.color is restored so the tint doesn't carry over to later drawing.
            Color prev = GUI.color; GUI.color = c; GUI.Label(r, s, style); GUI.color = prev;
        }

        public static void Fit(GUIStyle style, string s, float width, int size, int min)
        {
            // Measures at the requested size, then shrinks in one proportional step without
            // measuring again, never below min. For size 22, width 100 and a measured 150, it sets
            // floor(22 × 100 / 150) = 14.
            style.fontSize = size;
            float w = Width(s, style);
            if (w > width && w > 0f)
                style.fontSize = Mathf.Max(min, Mathf.FloorToInt(size * width / w));
        }
    }
}
