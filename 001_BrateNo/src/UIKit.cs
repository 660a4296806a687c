using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // One drawing vocabulary for every screen: condensed display type against a near-black page, thin rules and
    // plenty of room. Everything is drawn through a single GUI matrix that scales to the current screen height,
    // so the design sizes stay readable on any monitor.
    public static class UIKit
    {
        /// <summary>
        /// Design units are measured against this height. At 1440 pixels tall, Scale becomes 1440 /
        /// 1080 = 1.333.
        /// </summary>
        public const float RefHeight = 1080;
        public static float Scale { get; private set; } = 1;

        static readonly Dictionary<int, float> eased = new Dictionary<int, float>();
        static readonly GUIContent measure = new GUIContent();
        static readonly Dictionary<string, string[]> splitKeys = new Dictionary<string, string[]>();
        static readonly Dictionary<string, string> caps = new Dictionary<string, string>();
        static readonly string[] chars = new string[128];
        static readonly Color Disabled = new Color(0.36f, 0.34f, 0.38f);
        // An opaque plate: a semitransparent button is muddy over a world that moves.
        static readonly Color ButtonFace = new Color(0.085f, 0.075f, 0.105f, 0.96f);

        /// <summary>
        /// Runs before scene load even when the domain is not reloaded. Nulling Label forces
        /// EnsureStyles to rebuild everything, and clearing eased drops animation state left over
        /// from the last play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Label = null;
            eased.Clear();
        }

        public static GUIStyle Label, Right, Center, Small, Big, Huge, Title, Popup, Card, Wrap, Thumb, SliderBar;
        public static GUIStyle BigHorror, HugeHorror;
        static GUIStyle buttonText;
        static Texture2D cardNormal, cardHover, cardActive, thumb, sliderBg, vignette;
        // Horizontal and vertical alpha ramps, one per solid side.
        static Texture2D fadeLeft, fadeRight, fadeTop, fadeBottom, glow;

        public enum Side { Left, Right, Top, Bottom }

        public static float Begin()
        {
            EnsureStyles();
            // Design: 1 unit = 1 pixel at 1080p.
            Scale = Screen.height / RefHeight;
            GUI.matrix = Matrix4x4.Scale(new Vector3(Scale, Scale, 1));
            // Returns the screen width in design units, e.g. 2560 / 1.333 = 1920, so layouts can
            // lay out horizontally without the matrix.
            return Screen.width / Scale;
        }

        static void EnsureStyles()
        {
            // Not styles-only: the textures can be destroyed while the statics survive, so each is probed.
            if (Label != null && cardNormal != null && fadeLeft != null)
            {
                return;
            }
            // Order matters: each style below is cloned from one built above it, so Label must
            // come first.
            Label        = new GUIStyle(GUI.skin.label) { font = GameFonts.Body, fontSize = 22, richText = true };
            Label.normal.textColor = Color.white;
            Wrap         = new GUIStyle(Label) { wordWrap = true };
            Right        = new GUIStyle(Label) { alignment = TextAnchor.MiddleRight };
            Small        = new GUIStyle(Wrap) { fontSize = 18 };
            Center       = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            Big          = GameFonts.Shout(new GUIStyle(Center) { fontSize = 32, fontStyle = FontStyle.Bold });
            Huge         = GameFonts.Shout(new GUIStyle(Center) { fontSize = 56, fontStyle = FontStyle.Bold });
            Title        = GameFonts.Shout(new GUIStyle(Label) { fontSize = 96, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft });
            Popup        = GameFonts.Shout(new GUIStyle(Center) { fontStyle = FontStyle.Bold, wordWrap = false });
            BigHorror = GameFonts.In(new GUIStyle(Big) { clipping = TextClipping.Overflow }, GameFonts.Horror);
            HugeHorror = GameFonts.In(new GUIStyle(Huge) { clipping = TextClipping.Overflow }, GameFonts.Horror);
            // Its fontSize is rewritten by every DrawButton call, so the 32 set through Big is
            // only a starting value.
            buttonText   = new GUIStyle(Big) { wordWrap = false, clipping = TextClipping.Overflow };
            fadeLeft = Ramp(true, false);
            fadeRight = Ramp(true, true);
            fadeBottom = Ramp(false, false);
            fadeTop = Ramp(false, true);
            glow = MakeGlow(64);
            cardNormal = SolidTexture(new Color(0.12f, 0.12f, 0.16f, 0.95f));
            cardHover = SolidTexture(new Color(0.22f, 0.22f, 0.30f, 0.95f));
            cardActive = SolidTexture(new Color(0.30f, 0.30f, 0.40f, 0.95f));
            Card         = GameFonts.Shout(new GUIStyle(GUI.skin.button) { fontSize = 26, fontStyle = FontStyle.Bold, richText = true });
            Card.normal.background = cardNormal;
            Card.hover.background = cardHover;
            Card.active.background = cardActive;
            Card.hover.textColor = Card.active.textColor = Card.normal.textColor = Color.white;
            // The volume rail.
            sliderBg = SolidTexture(new Color(0.05f, 0.05f, 0.08f, 0.9f));
            thumb    = SolidTexture(new Color(1f, 0.85f, 0.35f));
            SliderBar = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 16,
                margin = new RectOffset(0, 0, 10, 10)
            };
            SliderBar.normal.background = sliderBg;
            Thumb = new GUIStyle(GUI.skin.horizontalSliderThumb) { fixedWidth = 22, fixedHeight = 30 };
            // Every state, or the thumb falls back to the skin's plates while dragging.
            Thumb.normal.background = Thumb.hover.background = Thumb.active.background = Thumb.focused.background = thumb;
        }

        public static Texture2D SolidTexture(Color c)
        {
            // HideAndDontSave keeps the texture across scene loads and out of automatic unloading,
            // so it lives until destroyed explicitly.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        public static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            // The white texture takes its colour entirely from GUI.color, which is restored
            // afterwards so later draws are not tinted.
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }


        // A foreground film: edges sink, the middle stays readable. Drawn before text so words stay crisp.
        public static void Vignette(Rect r, Color c)
        {
            if (vignette == null)
            {
                vignette = MakeVignette(128);
            }
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, vignette, ScaleMode.StretchToFill);
            GUI.color = prev;
        }

        static Texture2D MakeVignette(int size)
        {
            // No mipmaps and clamped wrapping, so a stretched edge never samples the opposite
            // side.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Superellipse radius (r^4, not r^2): the field's corners are square, so a circular one left
                    // a square un-darkened patch in each corner.
                    float nx = Mathf.Abs((x + 0.5f) / size * 2 - 1);
                    float ny = Mathf.Abs((y + 0.5f) / size * 2 - 1);
                    // At the centre of a corner texel (nx = ny ≈ 1), d ≈ 2^0.25 ≈ 1.19. That is
                    // past 1.05, so corners are fully dark. Anything with d below 0.6 stays clear.
                    float d = Mathf.Pow(nx * nx * nx * nx + ny * ny * ny * ny, 0.25f);
                    float a = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.6f, 1.05f, d));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
                }
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }

        // A soft round pool, brightest in the middle.
        static Texture2D MakeGlow(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2 - 1;
                    float dy = (y + 0.5f) / size * 2 - 1;
                    // Alpha is squared for a soft falloff. Texels beyond the inscribed circle
                    // clamp to zero, so the square's corners are empty.
                    float a = Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * a * 255));
                }
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }

        // An alpha ramp: opaque on one side, transparent on the other. 128 texels so a wide fade doesn't band.
        static Texture2D Ramp(bool horizontal, bool reverse)
        {
            var n = 128;
            var t = new Texture2D(horizontal ? n : 1, horizontal ? 1 : n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            // One array of n serves both orientations, because the texture is n×1 or 1×n.
            var pixels = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                // i = 0 is fully opaque and i = n-1 fully transparent. reverse mirrors the index,
                // so the opaque end moves to the right or top texel.
                float a = 1 - Mathf.SmoothStep(0, 1, i / (float)(n - 1));
                pixels[reverse ? n - 1 - i : i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }

        public static void Fade(Rect r, Side solid, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            Texture2D ramp = solid == Side.Left ? fadeLeft : solid == Side.Right ? fadeRight : solid == Side.Top ? fadeTop : fadeBottom;
            GUI.DrawTexture(r, ramp, ScaleMode.StretchToFill);
            GUI.color = prev;
        }

        // A soft pool of light behind a focal object.
        public static void Glow(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, glow, ScaleMode.StretchToFill);
            GUI.color = prev;
        }

        // A hairline border of `t` design units; the sides are inset by one weight so the corners stay square.
        public static void Frame(Rect r, Color c, float t = 1)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y + t, t, r.height - 2 * t), c);
            Fill(new Rect(r.xMax - t, r.y + t, t, r.height - 2 * t), c);
        }

        // Both passes in one call. Screens with a backdrop can draw the back pass under it and the front on top.
        public static void Outlined(Rect r, string text, GUIStyle style, Color fill, Color stroke,
            float width = 2, Color bevel = default)
        {
            // The back pass only needs the fill's alpha, not its colour.
            OutlinedBack(r, text, style, fill.a, stroke, width);
            OutlinedFront(r, text, style, fill, bevel);
        }

        public static void OutlinedBack(Rect r, string text, GUIStyle style, float alpha, Color stroke,
            float width = 2)
        {
            Color prev = GUI.color;
            // A soft offset drop under the stroke.
            GUI.color = new Color(0, 0, 0, alpha * 0.55f);
            // The drop sits below and right of the stroke ring, and uses the fill's alpha so a
            // fading label fades its shadow too.
            GUI.Label(new Rect(r.x + width + 3, r.y + width + 5, r.width, r.height), text, style);

            GUI.color = stroke;
            // Eight copies at 45° steps. Diagonal offsets also have length `width`, so the stroke
            // is round rather than square.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 0.25f;
                GUI.Label(new Rect(r.x + Mathf.Cos(a) * width, r.y + Mathf.Sin(a) * width, r.width, r.height), text, style);
            }
            GUI.color = prev;
        }

        public static void OutlinedFront(Rect r, string text, GUIStyle style, Color fill, Color bevel = default)
        {
            Color prev = GUI.color;
            // The default bevel has zero alpha, so omitting it skips the highlight pass entirely.
            if (bevel.a > 0)
            {
                GUI.color = bevel;
                GUI.Label(new Rect(r.x - 1.5f, r.y - 2, r.width, r.height), text, style);
            }
            GUI.color = fill;
            GUI.Label(r, text, style);
            GUI.color = prev;
        }

        // A key drawn as a key cap rather than typeset.
        public static float KeyCap(float x, float y, float h, string cap, float alpha = 1f,
            Color face = default) => HudKit.Key(x, y, h, Caps(cap), false, alpha, face);

        // All-caps with a memo, so the per-frame calls don't allocate a new string each pass.
        static string Caps(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (!caps.TryGetValue(s, out string c))
            {
                // Past 256 distinct strings the memo starts over, which bounds its size at the
                // cost of re-uppercasing.
                if (caps.Count > 256) caps.Clear();
                caps[s] = c = s.ToUpperInvariant();
            }
            return c;
        }

        public static float KeyCapWidth(string cap, float h) => HudKit.KeyWidth(Caps(cap), h);

        // Key caps followed by the action, left to right. `h` is the cap height; `style` is the action's type.
        // Returns the x after the hint.
        public static float KeyHint(float x, float y, float h, string keys, string action, GUIStyle style,
            Color color, float alpha = 1f)
        {
            foreach (string key in SplitKeys(keys))
            {
                x = KeyCap(x, y, h, key, alpha) + 5;
            }
            // measure is one shared scratch GUIContent, so its text is only valid until the next
            // measuring call.
            measure.text = action;
            float aw = style.CalcSize(measure).x;
            Shadow(new Rect(x + 3, y - 2, aw + 4, h), action, style,
                new Color(color.r, color.g, color.b, color.a * alpha));
            // 26 design units of trailing gap separate this hint from the next one.
            return x + 3 + aw + 26;
        }

        public static float KeyHintWidth(float h, string keys, string action, GUIStyle style)
        {
            float w = 0;
            foreach (string key in SplitKeys(keys))
            {
                w += KeyCapWidth(key, h) + 5;
            }
            measure.text = action;
            // Must mirror KeyHint's arithmetic exactly (5 per cap, 3 before and 26 after the
            // action), or right-aligned hints will drift.
            return w + 3 + style.CalcSize(measure).x + 26;
        }

        // Memoised split: the results are only read, so one split per distinct key description is enough.
        static string[] SplitKeys(string keys)
        {
            if (!splitKeys.TryGetValue(keys, out var v))
            {
                splitKeys[keys] = v = keys.Split('/');
            }
            return v;
        }

        // Screen-space motion: eased toward `on`, advanced only on Repaint so other events see a stable value.
        // `key` is any caller-chosen int.
        public static float Ease(int key, bool on, float speed = 7f)
        {
            // An unknown key reads as 0, so a new animation starts fully off.
            eased.TryGetValue(key, out float v);
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                // With speed 7, a full 0→1 transition takes about 1/7 s regardless of time scale,
                // so it still animates while the game is paused.
                v = Mathf.MoveTowards(v, on ? 1f : 0f, Time.unscaledDeltaTime * speed);
                // Stale keys must not accumulate.
                if (eased.Count > 512)
                {
                    // Clearing snaps every in-flight animation back to 0 for one frame.
                    eased.Clear();
                }
                eased[key] = v;
            }
            // Smoothstep of the linear value, e.g. v = 0.25 gives 0.15625 and v = 0.5 gives 0.5.
            return v * v * (3 - 2 * v);
        }


        // A progress rail in a design rect.
        public static void Bar(Rect r, float t, Color fill, Color background)
        {
            Fill(r, background);
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(t), r.height), fill);
        }

        // Text over a soft black drop; `color`'s own alpha scales the drop.
        public static void Shadow(Rect r, string text, GUIStyle style, Color color)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0, 0, 0, color.a * 0.8f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
            GUI.color = color;
            GUI.Label(r, text, style);
            GUI.color = prev;
        }

        // Tabular numerals: in a proportional face a count visibly jitters, so every digit gets the widest
        // digit's advance.
        public static void Numerals(Rect r, string text, GUIStyle style, Color color)
        {
            float zero = 0, width = 0;
            // The widest digit sets the cell width for every digit, so "1" and "8" take the same
            // room.
            for (char c = '0'; c <= '9'; c++)
            {
                zero = Mathf.Max(zero, Advance(c, style));
            }
            foreach (char c in text)
            {
                width += char.IsDigit(c) ? zero : Advance(c, style);
            }
            float x = r.x + (r.width - width) * 0.5f;
            foreach (char c in text)
            {
                float a = char.IsDigit(c) ? zero : Advance(c, style);
                // Each glyph gets a box three cells wide, centred on the middle of its advance, so
                // a centred style places it there. With a = zero = 20, the box starts 20 units
                // left of x and is 60 wide.
                Shadow(new Rect(x + a * 0.5f - zero * 1.5f, r.y, zero * 3, r.height), Char(c), style, color);
                x += a;
            }
        }

        // Interned single-character strings for ASCII.
        static string Char(char ch) => ch < 128 ? chars[ch] ?? (chars[ch] = ch.ToString()) : ch.ToString();

        static float Advance(char c, GUIStyle style)
        {
            measure.text = Char(c);
            // Padding is subtracted so only the glyph's own advance is summed.
            return style.CalcSize(measure).x - style.padding.horizontal;
        }

        // Wrapped text with a drop; returns its height.
        public static float Paragraph(float x, float y, float width, string text, GUIStyle style, Color color)
        {
            float height = style.CalcHeight(new GUIContent(text), width);
            Shadow(new Rect(x, y, width, height), text, style, color);
            return height;
        }

        public static bool Button(Rect r, string text, Color accent, bool highlighted = false, string key = null)
        {
            // An invisible button supplies click and focus handling; the visible plate is drawn
            // separately and only on Repaint.
            bool hit = GUI.Button(r, GUIContent.none, GUIStyle.none);
            bool live = GUI.enabled;
            // A disabled button never counts as hovered, so it never animates.
            bool inside = live && r.Contains(Event.current.mousePosition);
            // The ease key mixes text, y and width. Two buttons that agree on all three share one
            // hover animation.
            float k = Ease(text.GetHashCode() ^ Mathf.RoundToInt(r.y) * 397 ^ Mathf.RoundToInt(r.width) * 7919, inside, 9f);
            if (Event.current.type == EventType.Repaint)
            {
                DrawButton(r, text, live ? accent : Color.Lerp(accent, Disabled, 0.75f), highlighted, key, k, live);
            }
            if (hit)
            {
                Sfx.Play(SfxId.Click, 0.6f, 1f, 0.06f);
            }
            return hit;
        }

        // An ink-bordered plate: highlighted plates are filled with the accent, others show an accent bar on
        // the left that widens on hover.
        static void DrawButton(Rect r, string text, Color accent, bool highlighted, string key, float k, bool live)
        {
            Color ink = HudKit.Ink;
            HudKit.Drop(r, 1f);
            Fill(r, ink);
            Rect inner = HudKit.Inset(r, 3f);
            float bar = 0;

            if (highlighted)
            {
                Fill(inner, Color.Lerp(accent, Color.white, 0.2f * k));
                Fill(new Rect(inner.x, inner.y, inner.width, 2), new Color(1, 1, 1, 0.28f));
                Fill(new Rect(inner.x, inner.yMax - 4, inner.width, 4), Color.Lerp(accent, ink, 0.3f));
            }
            else
            {
                Fill(inner, ButtonFace);
                Fade(inner, Side.Left, new Color(accent.r, accent.g, accent.b, 0.06f + 0.24f * k));
                Fill(new Rect(inner.x, inner.y, inner.width, 1), new Color(1, 1, 1, 0.08f));
                // The accent bar grows from 6 to 12 units as hover eases in.
                bar = Mathf.Round(6 + 6 * k);
                Fill(new Rect(inner.x, inner.y, bar, inner.height), accent);
                Fill(new Rect(inner.x + bar, inner.y, 2, inner.height), ink);
            }

            // The key cap's height follows the plate, within 24-36 design units.
            float cap = Mathf.Clamp(Mathf.Round(r.height * 0.6f), 24, 36);
            float pad = 0;
            if (key != null)
            {
                pad = KeyCapWidth(key, cap) + 14;
                KeyCap(r.xMax - pad, r.y + (r.height - cap) * 0.5f + 1, cap, key,
                    live ? 1f : 0.6f);
            }

            // Type sized to the plate, shrunk to fit when the label is too long.
            buttonText.fontSize = Mathf.Min(32, Mathf.RoundToInt(r.height * 0.42f));
            measure.text = text;
            float needed = buttonText.CalcSize(measure).x;
            float usable = r.width - 32 - bar - pad;
            if (needed > usable)
            {
                // Scales proportionally, with a floor of 12. For example, needed 300 against
                // usable 240 turns 27 into floor(21.6) = 21.
                buttonText.fontSize = Mathf.Max(12, Mathf.FloorToInt(buttonText.fontSize * usable / needed));
            }
            // The label slides right by up to 6 units on hover.
            Rect label = new Rect(r.x + bar + 6 * k, r.y - 1, r.width - bar - pad, r.height);
            if (highlighted)
            {
                Color prev = GUI.color;
                GUI.color = ink;
                GUI.Label(label, text, buttonText);
                GUI.color = prev;
                return;
            }
            HudKit.Letter(label, text, buttonText,
                live ? Color.Lerp(HudKit.Paper, Color.Lerp(accent, Color.white, 0.2f), k)
                     : new Color(0.62f, 0.6f, 0.62f), 2f);
        }

        public static float Slider(Rect r, float value, float min, float max)
        {
            return GUI.HorizontalSlider(r, value, min, max, SliderBar, Thumb);
        }

        // Five pips in a row, the first `value` of them lit.
        public static void Pips(Rect r, int value, Color on, float alpha = 1f)
        {
            float gap = 5;
            // Five pips with four gaps share the width, e.g. 120 wide gives (120 - 20) / 5 = 20
            // per pip.
            float width = (r.width - 4 * gap) / 5;
            float border = r.height >= 12 ? 2 : 1.5f;
            for (int i = 0; i < 5; i++)
            {
                Rect pip = new Rect(r.x + i * (width + gap), r.y, width, r.height);
                Fill(pip, HudKit.A(HudKit.Ink, alpha));
                Rect inner = HudKit.Inset(pip, border);
                // A value of 0 or less lights none, and 5 or more lights all five.
                if (i < value)
                {
                    HudKit.Lit(inner, 0, 1, on, alpha, false);
                }
                else
                {
                    Fill(inner, HudKit.A(HudKit.Well, alpha));
                }
            }
        }

        public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        // Popups are world-space, so this pass reads the live camera and restates their pixel positions in
        // design units for the same matrix.
        public static void DrawPopups(Camera cam)
        {
            // Only Repaint runs, so expiry and drawing happen once per frame rather than once per
            // GUI event.
            if (cam == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            float now = Time.time;
            List<DamagePopups.Popup> popups = DamagePopups.Active;
            // Walking backwards keeps indices valid across RemoveAt. Popups older than 0.8 s, or
            // stamped after the current time, are dropped.
            for (int i = popups.Count - 1; i >= 0; i--)
            {
                if (now - popups[i].StartTime > 0.8f || popups[i].StartTime > now)
                {
                    popups.RemoveAt(i);
                }
            }
            foreach (DamagePopups.Popup p in popups)
            {
                float fade = Mathf.Clamp01((now - p.StartTime) / 0.8f);
                // The anchor rises 1.2 world units over the popup's lifetime.
                Vector3 sp = cam.WorldToScreenPoint(p.Position + Vector3.up * fade * 1.2f);
                // Points behind the camera project with z ≤ 0 and would appear mirrored, so they
                // are skipped.
                if (sp.z <= 0)
                {
                    continue;
                }
                // Design units, top-left origin. The popup starts at 135% of its size and eases back to 100%.
                float x = sp.x / Scale;
                // Screen points have a bottom-left origin, while GUI uses top-left, hence the flip
                // before dividing by Scale.
                float y = (Screen.height - sp.y) / Scale;
                // At fade 0 the size is 1.35×; it reaches 1× once fade hits 1/6, about 0.13 s in.
                float pop = 1f + 0.35f * Mathf.Clamp01(1f - fade * 6f);
                // Popup is a shared style, so each popup sets its own size just before drawing.
                Popup.fontSize = Mathf.RoundToInt(26 * p.Size * pop);
                Color c = p.Color;
                // Alpha falls as 1 - fade², e.g. 0.75 at 0.4 s, so text stays solid early and
                // drops out late.
                c.a = 1 - fade * fade;
                // A 500×50 box centred on the projected point, and wide enough that the unwrapped
                // Popup style fits long text.
                UIKit.Shadow(new Rect(x - 250, y - 25f, 500f, 50), p.Text, Popup, c);
            }
        }
    }
}
