using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The HUD's shared drawing toolkit. It is a printed comic frame over the battlefield:
    /// ink slabs, big bold lettering and flat colour. Everything a mode draws goes through
    /// here so the whole HUD shares one face.
    /// </summary>
    public static class HudKit
    {
        // The palette is the comic's (see ComicTheme) - HUD-only tints stay below.
        public static readonly Color Ink = ComicTheme.Ink, Paper = ComicTheme.Paper;
        public static readonly Color Slab = new Color(0.085f, 0.075f, 0.105f, 0.9f);
        public static readonly Color Well = new Color(0.035f, 0.03f, 0.045f, 0.94f);
        public static readonly Color Health = Hex(0xE2404E);
        public static readonly Color Shield = Hex(0x6CC9FF);
        public static readonly Color Gold = Hex(0xFFC93D);
        public static readonly Color Alarm = Hex(0xFF6A5A);
        public static readonly Color Header = Hex(0xFF5B4C);
        public static readonly Color Dim = new Color(1f, 0.94f, 0.82f, 0.62f);

        // Diagonal hatch rules and the soft corner shade, both baked on first use.
        private static Texture2D hatch;
        private static Texture2D shade;

        private const int ArcSteps = 240;

        private static Color Hex(int rgb) =>
            new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

        public static Color A(Color c, float a) => new(c.r, c.g, c.b, c.a * a);

        public static Rect Inset(Rect r, float d) => CollectorCards.Inset(r, d);

        /// <summary>
        /// Runs before scene load so the caches start empty even when the domain is not reloaded
        /// between play sessions. The textures are only dropped here, not destroyed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            display.Clear();
            body.Clear();
            cells.Clear();
            arcs.Clear();
            shade = null;
            hatch = null;
            hintTitle = null;
        }

        // -- text -------------------------------------------------------------------------

        // GUIStyle isn't free, and the HUD asks for a handful each frame. Cached, and every
        // style carries its own anchor so a size+anchor pair is one shared style.
        private static readonly Dictionary<int, GUIStyle> display = new();
        private static readonly Dictionary<int, GUIStyle> body = new();

        /// <summary>The display face - bold by default, the script face when one is installed.</summary>
        public static GUIStyle Display(int size, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // TextAnchor has nine values (0 to 8), so size * 16 + anchor gives each pair its own
            // key. For example, size 24 with MiddleLeft (3) gives 387.
            var key = size * 16 + (int)anchor;
            if (display.TryGetValue(key, out var s)) return s;
            // Built once per key and then shared. Any caller that mutates the returned style
            // changes it for every other user of that size and anchor.
            s = GameFonts.Shout(new GUIStyle(UIKit.Label)
            {
                fontSize = size, alignment = anchor, wordWrap = false,
                clipping = TextClipping.Overflow, richText = false
            });
            // Decided when the style is first cached, so the font check runs once per key rather
            // than every frame.
            if (GameFonts.Display == null) s.fontStyle = FontStyle.Bold;    // no face of its own -> fake it
            return display[key] = s;
        }

        /// <summary>
        /// For copy you read rather than celebrate - hints, subtitles, tag lines. Rich text
        /// is on, and only a wrapping block clips.
        /// </summary>
        public static GUIStyle Body(int size, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
        {
            // Same packing as Display, doubled, with the low bit holding wrap. Body and Display
            // keep separate dictionaries, so equal keys never collide.
            var key = (size * 16 + (int)anchor) * 2 + (wrap ? 1 : 0);
            if (body.TryGetValue(key, out var s)) return s;
            s = new GUIStyle(UIKit.Label)
            {
                fontSize = size, alignment = anchor, wordWrap = wrap,
                clipping = wrap ? TextClipping.Clip : TextClipping.Overflow, richText = true
            };
            return body[key] = s;
        }

        private static readonly GUIContent measure = new();

        /// <summary>Width of <paramref name="text"/> under <paramref name="style"/>.</summary>
        public static float Width(string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            measure.text = text;
            return style.CalcSize(measure).x;
        }

        public static float Height(string text, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            measure.text = text;
            return style.CalcHeight(measure, width);
        }

        /// <summary>
        /// Outlined lettering: a soft shadow down-right, ink stamped round the fill in eight
        /// taps, then the fill on top.
        /// </summary>
        public static void Letter(Rect r, string text, GUIStyle style, Color fill, float stroke = 2f)
        {
            // Fully transparent text is skipped, which saves ten Label calls.
            if (string.IsNullOrEmpty(text) || fill.a <= 0.002f) return;
            var saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, fill.a * 0.5f);
            // The shadow sits half a stroke plus 1 px right and a full stroke plus 1.5 px down, at
            // half the fill's alpha.
            GUI.Label(new Rect(r.x + stroke * 0.5f + 1f, r.y + stroke + 1.5f, r.width, r.height), text, style);
            GUI.color = A(Ink, fill.a);
            for (var i = 0; i < 8; i++)
            {
                // Eight taps at 45° steps on a circle of radius stroke. All of them are drawn in
                // ink before the fill covers the middle.
                var t = i * Mathf.PI * 0.25f;
                GUI.Label(new Rect(r.x + Mathf.Cos(t) * stroke, r.y + Mathf.Sin(t) * stroke, r.width, r.height),
                    text, style);
            }
            GUI.color = fill;
            GUI.Label(r, text, style);
            GUI.color = saved;
        }

        /// <summary>
        /// ASCII characters reuse one cached string each, so per-frame counters do not allocate a
        /// string per glyph.
        /// </summary>
        private static readonly string[] chars = new string[128];
        private static readonly Dictionary<GUIStyle, float> cells = new();

        private static string Char(char ch) =>
            ch < 128 ? chars[ch] ??= ch.ToString() : ch.ToString();

        private static float Advance(char ch, GUIStyle style)
        {
            measure.text = Char(ch);
            // CalcSize includes the style's padding. Removing it leaves just the glyph advance, so
            // consecutive characters sit at their true spacing.
            return style.CalcSize(measure).x - style.padding.horizontal;
        }

        /// <summary>
        /// A run of <b>digits</b> through one advance, each cell holding exactly one at the
        /// width of the widest - so a number counts up in place (1042 ticks to 1043 without
        /// the whole label re-centring).
        /// </summary>
        public static void Numerals(Rect r, string text, GUIStyle style, Color fill, float stroke = 2f)
        {
            if (!cells.TryGetValue(style, out var cell))
            {
                // The widest digit is measured once per style instance and cached. A new GUIStyle
                // object with identical settings is measured again.
                for (var c = '0'; c <= '9'; c++) cell = Mathf.Max(cell, Advance(c, style));
                cells[style] = cell;
            }
            var run = 0f;
            foreach (var ch in text) run += char.IsDigit(ch) ? cell : Advance(ch, style);
            // Centres the whole run in r, with non-digits keeping their own advance.
            var x = r.x + (r.width - run) * 0.5f;
            foreach (var ch in text)
            {
                var a = char.IsDigit(ch) ? cell : Advance(ch, style);
                // Each glyph is drawn in a rect three cells wide centred on its own cell, with
                // overflow clipping, so the outline taps never clip. For example, with a cell of
                // 12 the label rect is 36 wide, centred at x + a/2.
                Letter(new Rect(x + a * 0.5f - cell * 1.5f, r.y, cell * 3f, r.height), Char(ch), style, fill, stroke);
                x += a;
            }
        }

        /// <summary>The shadow every element casts - thrown down-right.</summary>
        public static void Drop(Rect r, float a = 1f) =>
            UIKit.Fill(new Rect(r.x + 3f, r.y + 4f, r.width, r.height), new Color(0, 0, 0, 0.42f * a));

        // -- shapes -----------------------------------------------------------------------

        /// <summary>
        /// The basic comic frame: a shadow cast down-right, an ink border and a filled well
        /// with a faint light rule along its top. Returns the well.
        /// </summary>
        public static Rect Panel(Rect r, Color fill, float border = 3f, float a = 1f)
        {
            Drop(r, a);
            UIKit.Fill(r, A(Ink, a));
            var well = Inset(r, border);
            UIKit.Fill(well, A(fill, a));
            UIKit.Fill(new Rect(well.x, well.y, well.width, 1f), new Color(1, 1, 1, 0.08f * a));
            return well;
        }

        /// <summary>A banner / popup sheet: a loud accent cap over a warm slab.</summary>
        public static Rect Sheet(Rect r, Color accent, float a = 1f)
        {
            var well = Panel(r, Slab, 3f, a);
            UIKit.Fill(new Rect(well.x, well.y, well.width, 5f), A(accent, a));
            ComicTheme.GrainIn(well, new Color(1, 1, 1, 0.035f * a));
            return well;
        }

        /// <summary>
        /// A HUD block: an ink border holding a well, with a thin accent on the left spine.
        /// </summary>
        public static Rect Strip(Rect r, Color accent, float a = 1f)
        {
            var well = Panel(r, Well, 2.5f, a);
            UIKit.Fill(new Rect(well.x, well.y, 4f, well.height), A(accent, 0.8f * a));
            return well;
        }

        /// <summary>
        /// The meter: a shadowed ink frame with a lit fill 0..1 and optional tick notches.
        /// </summary>
        public static Rect Gauge(Rect r, float t, Color fill, float border = 3f, float notch = 0f, float a = 1f)
        {
            Drop(r, a);
            UIKit.Fill(r, A(Ink, a));
            var well = Inset(r, border);
            UIKit.Fill(well, A(Well, a));
            Lit(well, 0, t, fill, a);
            if (notch > 0f) Notches(well, notch, a);
            return well;
        }

        /// <summary>
        /// Flat lit fill with a light rim and shade rim - print set, deliberately not a soft
        /// 3D ramp.
        /// </summary>
        public static void Lit(Rect well, float from, float to, Color fill, float a = 1f, bool edge = true)
        {
            // Both ends are clamped to 0..1. An empty or reversed span draws nothing.
            from = Mathf.Clamp01(from); to = Mathf.Clamp01(to);
            if (to <= from) return;
            var bar = new Rect(well.x + well.width * from, well.y, well.width * (to - from), well.height);
            // The light band is 30% and the dark rule 22% of the well, each at least 1 px. For
            // example, an 18 px well gives a 5 px top band and a 4 px bottom rule.
            var top = Mathf.Max(1, Mathf.Round(well.height * 0.3f));
            var rule = Mathf.Max(1, Mathf.Round(well.height * 0.22f));
            UIKit.Fill(bar, A(fill, a));
            UIKit.Fill(new Rect(bar.x, bar.y, bar.width, top), A(Color.Lerp(fill, Color.white, 0.38f), a));
            UIKit.Fill(new Rect(bar.x, bar.yMax - rule, bar.width, rule), A(Color.Lerp(fill, Color.black, 0.3f), a));
            // The bright leading edge is only drawn while the bar is short of full and wide enough
            // to hold 2 px.
            if (edge && to < 1f && bar.width > 3f)
                UIKit.Fill(new Rect(bar.xMax - 2f, bar.y, 2f, bar.height), A(Color.Lerp(fill, Color.white, 0.75f), a));
        }

        /// <summary>Tick notches through a well at a fixed step.</summary>
        public static void Notches(Rect well, float step, float a = 1f)
        {
            // Steps below 0.02 return early, which caps the loop at about 50 notches.
            if (step < 0.02f) return;
            var col = new Color(Ink.r, Ink.g, Ink.b, 0.5f * a);
            // The < 0.999 bound stops a notch landing on the right border when the step divides 1.
            // For example, a step of 0.1 gives 9 notches.
            for (var k = 1; k * step < 0.999f; k++)
                UIKit.Fill(new Rect(Mathf.Round(well.x + well.width * k * step) - 1f, well.y, 2, well.height), col);
        }

        /// <summary>
        /// A soft falloff filling <paramref name="r"/> - opaque in the middle, smoothing to
        /// clear over the outer quarter on each axis.
        /// </summary>
        public static void Shade(Rect r, Color c)
        {
            if (shade == null)
            {
                shade = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    name = "HUD shade",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                var pixels = new Color32[64 * 64];
                for (var y = 0; y < 64; y++)
                    for (var x = 0; x < 64; x++)
                    {
                        var u = (x + 0.5f) / 64f;
                        var v = (y + 0.5f) / 64f;
                        // Dividing by 0.25 makes the falloff span the outer quarter on each side.
                        // The middle half of the texture stays opaque.
                        var fu = Mathf.SmoothStep(0f, 1f, Mathf.Min(u, 1f - u) / 0.25f);
                        var fv = Mathf.SmoothStep(0f, 1f, Mathf.Min(v, 1f - v) / 0.25f);
                        pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(fu * fv * 255f));
                    }
                shade.SetPixels32(pixels);
                shade.Apply();
            }
            var saved = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, shade, ScaleMode.StretchToFill);
            GUI.color = saved;
        }

        /// <summary>
        /// A soft corner shade - full set at a screen corner, clear by
        /// <paramref name="solidW"/>x<paramref name="solidH"/> in.
        /// </summary>
        public static void Corner(float w, float h, bool right, bool bottom, float solidW, float solidH, Color c) =>
            Shade(new Rect(right ? w - 1.5f * solidW : -0.5f * solidW, bottom ? h - 1.5f * solidH : -0.5f * solidH,
                2f * solidW, 2f * solidH), c);

        private static Texture2D HatchTex
        {
            get
            {
                if (hatch != null) return hatch;
                hatch = new Texture2D(16, 16, TextureFormat.RGBA32, false)
                {
                    name = "HUD hatch",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };

                // The diagonal ink rules: a wrapping 45° grid, falling off across a texel
                // so the result anti-aliases.
                var pixels = new Color32[16 * 16];
                for (var y = 0; y < 16; y++)
                    for (var x = 0; x < 16; x++)
                    {
                        // d is the wrapped diagonal distance in 0.5..15.5. Alpha is non-zero only
                        // while d is roughly in 0.5..8.5, so about half of each 16-texel period is
                        // inked, with soft edges.
                        var d = Mathf.Repeat(x - y, 16f) + 0.5f;
                        pixels[y * 16 + x] = new Color32(255, 255, 255,
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.Min(d - 1f, 8f - d) + 0.5f) * 255));
                    }
                hatch.SetPixels32(pixels);
                hatch.Apply();
                return hatch;
            }
        }

        /// <summary>
        /// Diagonal ink rules tiled over <paramref name="r"/>, one tile per 16 px;
        /// <paramref name="scroll"/> shifts the grid sideways in tiles.
        /// </summary>
        public static void Hatch(Rect r, Color c, float scroll = 0f)
        {
            if (r.width <= 0.5f || r.height <= 0.5f) return;
            // UVs come from screen position in tiles, so hatched rects side by side continue one
            // pattern. Scroll offsets it sideways.
            CollectorCards.Tex(r, HatchTex, new Rect(r.x / 16f - scroll, r.y / 16f, r.width / 16f, r.height / 16f), c);
        }

        // Ring arcs, cached per key.
        private sealed class Arc
        {
            public Texture2D Tex;
            public int Size;
            public float Ratio;
            public int Step = -1;
        }

        private static readonly Dictionary<int, Arc> arcs = new();

        /// <summary>
        /// An anti-aliased thick arc baked into a transparent texture. Centre
        /// <paramref name="c"/>, outer <paramref name="radius"/>, wall
        /// <paramref name="thickness"/>, swept <paramref name="t"/> from 12 o'clock, white,
        /// for colour by tint. The texture is repainted only when its size, wall or step
        /// changes.
        /// </summary>
        public static void Ring(int key, Vector2 c, float radius, float thickness, float t, Color col)
        {
            if (col.a <= 0.002f) return;
            // One cached texture per key. Rings drawn under the same key with different sizes or
            // sweeps repaint it every time they alternate.
            if (!arcs.TryGetValue(key, out var arc)) arcs[key] = arc = new Arc();
            // Texture edge in device pixels, including a 1 px margin on each side. For example,
            // radius 20 at UIKit.Scale 1.5 gives ceil(63) = 63, held within 16..512.
            var n = Mathf.Clamp(Mathf.CeilToInt((radius + 1f) * 2f * UIKit.Scale), 16, 512);
            var ratio = Mathf.Clamp01(thickness / Mathf.Max(1f, radius));
            // The sweep is quantised to 1/240 turn so a slowly filling ring repaints only when it
            // crosses a step. For example, t = 0.5 gives step 120.
            var steps = Mathf.RoundToInt(Mathf.Clamp01(t) * ArcSteps);
            // An empty ring returns before any texture is made or painted.
            if (steps <= 0) return;
            if (arc.Tex == null || arc.Size != n)
            {
                // HideAndDontSave textures are not unloaded with the scene, so the old one has to
                // be destroyed here or it stays in memory.
                if (arc.Tex != null) Object.Destroy(arc.Tex);
                arc.Tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                {
                    name = "HUD ring",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                arc.Size = n;
                // Forces a repaint below, since the new texture is blank.
                arc.Step = -1;
            }
            // Approximately avoids repainting on float jitter in the wall ratio.
            if (arc.Step != steps || !Mathf.Approximately(arc.Ratio, ratio))
            {
                PaintArc(arc.Tex, n, ratio, steps / (float)ArcSteps);
                arc.Step = steps;
                arc.Ratio = ratio;
            }
            var saved = GUI.color;
            GUI.color = col;
            // The 1 px margin here matches outer = c - 1 in PaintArc, so the anti-aliased rim is
            // not cut off at the texture edge.
            GUI.DrawTexture(new Rect(c.x - radius - 1f, c.y - radius - 1f, (radius + 1f) * 2, (radius + 1f) * 2), arc.Tex);
            GUI.color = saved;
        }

        // The allocation a paint would otherwise repeat per step crossing.
        private static Color32[] arcPixels;

        private static void PaintArc(Texture2D tex, int n, float ratio, float t)
        {
            // One buffer is shared by every ring. That works because each paint finishes before
            // the next starts, and the buffer is reallocated only when the pixel count changes.
            if (arcPixels == null || arcPixels.Length != n * n) arcPixels = new Color32[n * n];
            var c = n * 0.5f;
            var outer = c - 1f;
            var inner = outer * (1f - ratio);
            // Length of the wall's middle circle, so the sweep's edge softens over about a pixel.
            var span = 2f * Mathf.PI * (outer + inner) * 0.5f;
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    var dx = x + 0.5f - c;
                    var dy = y + 0.5f - c;
                    var r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Coverage across the wall: 1 well inside, 0 more than half a pixel outside
                    // either edge.
                    var wall = Mathf.Clamp01(Mathf.Min(r - inner, outer - r) + 0.5f);
                    var a = 0f;
                    if (wall > 0f)
                    {
                        // Atan2(dx, dy) is zero along +y, the top row of the texture as drawn, and
                        // grows toward +x. So u is the clockwise turn fraction from 12 o'clock, in
                        // 0..1.
                        var u = Mathf.Atan2(dx, dy) / (Mathf.PI * 2f);
                        if (u < 0f) u += 1f;
                        // (t - u) * span turns the angular distance past the sweep end into pixels
                        // along the mid-circle, so the cut edge fades over about one pixel. A full
                        // sweep skips this so no seam shows at 12 o'clock.
                        a = t >= 1f ? wall : wall * Mathf.Clamp01((t - u) * span + 0.5f);
                    }
                    arcPixels[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            tex.SetPixels32(arcPixels);
            tex.Apply(false);
        }

        /// <summary>One icon, plain tint.</summary>
        public static void Icon(MapIcon icon, Rect r, Color tint)
        {
            if (tint.a <= 0.002f) return;
            var saved = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(r, MapIcons.Get(icon));
            // Flames get their bright core drawn untinted on top.
            if (icon == MapIcon.Flame)
            {
                GUI.color = new Color(1, 1, 1, tint.a);
                GUI.DrawTexture(r, MapIcons.Get(MapIcon.FlameCore));
            }
            GUI.color = saved;
        }

        /// <summary>A key slab the width of its cap.</summary>
        public static float KeyWidth(string cap, float h) =>
            Mathf.Max(h, Width(cap, Display(Mathf.RoundToInt(h * 0.56f))) + 14f);

        public static float Key(float x, float y, float h, string cap, bool lit = false, float a = 1f, Color face = default)
        {
            var w = KeyWidth(cap, h);
            var key = new Rect(x, y, w, h - 3f);
            UIKit.Fill(new Rect(key.x + 2f, key.y + 4f, key.width, key.height), new Color(0, 0, 0, 0.5f * a));
            UIKit.Fill(key, A(Ink, a));
            // The cap is 3 px shorter than h to leave room for the offset shadow. A default face
            // (alpha 0) falls back to yellow when lit and paper otherwise.
            var inner = Inset(key, 2.5f);
            UIKit.Fill(inner, A(face.a > 0 ? face : lit ? ComicTheme.Yellow : Paper, a));
            UIKit.Fill(new Rect(inner.x, inner.yMax - 3f, inner.width, 3f),
                A(face.a > 0 ? Color.Lerp(face, Ink, 0.22f) : ComicTheme.PaperShadow, a));
            var saved = GUI.color;
            GUI.color = A(Ink, a);
            GUI.Label(new Rect(key.x, key.y - 1, key.width, key.height), cap,
                Display(Mathf.RoundToInt(h * 0.56f)));
            GUI.color = saved;
            // Returns the right edge so callers can chain keys across a row.
            return x + w;
        }

        // -- standard layouts -------------------------------------------------------------

        /// <summary>A press prompt near the bottom: a key cap beside its action, red when it can't be done.</summary>
        public static void Prompt(float w, float h, string key, string text, bool ok)
        {
            if (string.IsNullOrEmpty(text)) return;
            var style = Display(26, TextAnchor.MiddleLeft);
            var textW = Width(text, style);
            var keyW = KeyWidth(key, 36f);
            // Plate width is the padding, key and gap around the text: 14 + key + 14 + text + 20.
            var plateW = 14f + keyW + 14f + textW + 20f;
            var plate = new Rect(Mathf.Round((w - plateW) * 0.5f), h - 232f, plateW, 50f);
            Panel(plate, Slab);
            Key(plate.x + 14f, plate.y + 8f, 36f, key, ok);
            Letter(new Rect(plate.x + 14f + keyW + 14f, plate.y, textW + 10f, 50f), text, style, ok ? Paper : Alarm);
        }

        /// <summary>A centred line of hint copy over a soft dark glow.</summary>
        public static void Hint(float w, float y, string text, Color c)
        {
            if (string.IsNullOrEmpty(text)) return;
            var style = Body(20, TextAnchor.MiddleCenter);
            var textW = Width(text, style);
            UIKit.Glow(new Rect((w - textW) * 0.5f - 70f, y - 16f, textW + 140f, 66f), new Color(0, 0, 0, 0.5f * c.a));
            UIKit.Shadow(new Rect(0f, y, w, 34f), text, style, c);
        }

        /// <summary>
        /// The top bar: a notched meter with an optional trailing fill, a title plate above it
        /// and a subtitle below that flashes when <paramref name="alarm"/> is set.
        /// </summary>
        public static void TopBar(float w, string title, string sub, float t, Color color, MapIcon icon = MapIcon.Count,
            float trail = -1f, bool alarm = false, float width = 0.46f)
        {
            var barW = Mathf.Round(w * width);
            var x = Mathf.Round((w - barW) * 0.5f);
            var bar = new Rect(x, 140f, barW, 24f);
            var well = Gauge(bar, 0f, color);
            // The trail is drawn before the main fill, which then covers the part below t. Gauge
            // is given t = 0 so it does not paint the fill itself.
            if (trail > t) Lit(well, t, trail, new Color(1f, 0.93f, 0.8f, 0.85f), 1f, false);
            Lit(well, 0f, t, color);
            Notches(well, 0.1f, 0.8f);

            var label = Display(24);
            var labelW = Width(title, label);
            var iconW = icon != MapIcon.Count ? 30f : 0f;
            var plateW = labelW + iconW + 36f;
            var plate = new Rect(Mathf.Round(w * 0.5f - plateW * 0.5f), bar.y - 30f, plateW, 33f);
            Panel(plate, Slab);
            if (iconW > 0f)
                Icon(icon, new Rect(plate.x + 12f, plate.y + 3f, 28f, 28f),
                    icon == MapIcon.Horned || icon == MapIcon.Skull ? color : Color.white);
            Letter(new Rect(plate.x + 18f + iconW, plate.y, labelW + 4f, plate.height), title,
                Display(24, TextAnchor.MiddleLeft), Color.Lerp(color, Color.white, 0.55f));

            if (string.IsNullOrEmpty(sub)) return;
            // The subtitle flashes 0.3 s on and 0.3 s off on unscaled time, so it keeps flashing
            // while the game is paused.
            var flash = alarm && Mathf.Repeat(Time.unscaledTime, 0.6f) < 0.3f;
            UIKit.Shadow(new Rect(x - 120f, bar.yMax + 4f, barW + 240f, 26f), sub, Body(18, TextAnchor.MiddleCenter),
                flash ? Alarm : new Color(1f, 0.96f, 0.88f, 0.9f));
        }

        /// <summary>Back-out, for things that should land with a little life in them.</summary>
        private static float EaseOutBack(float k)
        {
            k = Mathf.Clamp01(k);
            const float s = 1.70158f;
            var u = k - 1f;
            // Back-out ease: 0 at k = 0 and 1 at k = 1, overshooting to about 1.1 between. Lerped
            // unclamped from 1.6, the card briefly dips below full scale before settling.
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        // Screen-space rotation and scale about a pivot.
        private static Matrix4x4 Around(Vector2 pivot, float angle, float s) =>
            Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), new Vector3(s, s, 1f))
            * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);

        // First-seen stamp per title, so each new hint slams in on its own clock.
        private static string hintTitle;
        private static float hintSince = -10f;
        private static float hintSeen = -10f;

        /// <summary>
        /// The event marquee at the top of the screen: an icon stripe and title on a yellow
        /// card, an optional line on a paper slip tucked under it, and key tags below.
        /// Slammed in on a back-out zoom the first frame a title shows; the tags drop in
        /// after it one by one.
        /// </summary>
        public static void TopHint(float w, string title, string line, Color color, MapIcon icon = MapIcon.Count, string[] tags = null, Color[] tagColors = null)
        {
            if (string.IsNullOrEmpty(title)) return;
            var now = Time.unscaledTime;
            // The slam restarts when the title changes or when it has not been drawn for over 2 s.
            // That gap is measured in scaled time, so a pause does not count as absence, while the
            // animation clock runs on unscaled time.
            if (title != hintTitle || Time.time - hintSeen > 2f) { hintTitle = title; hintSince = now; }
            hintSeen = Time.time;
            var t = now - hintSince;
            var reduced = GameSettings.ReducedMotion;
            // Fades in over 0.05 s, or 0.2 s with reduced motion, which also drops the zoom and
            // swing.
            var alpha = Mathf.Clamp01(t / (reduced ? 0.2f : 0.05f));
            var settle = Mathf.Clamp01(t / 0.22f);
            var scale = reduced ? 1f : Mathf.LerpUnclamped(1.6f, 1f, EaseOutBack(settle));
            // A -2° resting tilt, plus up to 7° more that unwinds over the 0.22 s settle.
            var angle = -2f - (reduced ? 0f : 7f * (1f - settle));

            var label = Display(34, TextAnchor.MiddleLeft);
            // The icon stripe gives up its width when there's no icon to show.
            var stripe = icon != MapIcon.Count;
            var labelW = Width(title, label);
            var stripeW = stripe ? 50f : 12f;
            var blockW = stripeW + 16f + labelW + 22f;
            var panel = new Rect(Mathf.Round((w - blockW) * 0.5f), 108f, blockW, 50f);
            var m = GUI.matrix;
            // Appended to the current matrix, so the card turns and scales about its own centre
            // inside whatever transform the caller has set.
            GUI.matrix = m * Around(panel.center, angle, scale);
            // Kept so the slip and each chip can add their own turn to the card's transform and
            // then return to it.
            var card = GUI.matrix;

            // The line, on a tilted paper slip tucked under the card.
            if (!string.IsNullOrEmpty(line))
            {
                var st = Body(18, TextAnchor.MiddleCenter);
                var barW = Width(line, st) + 34f;
                var bar = new Rect(Mathf.Round((w - barW) * 0.5f + 16f), panel.yMax - 5f, barW, 36f);
                // The slip is drawn first so the card's block covers its top edge.
                GUI.matrix = card * CollectorCards.Turn(2.5f, bar.center);
                UIKit.Fill(new Rect(bar.x + 5, bar.y + 6, bar.width, bar.height), A(Ink, 0.5f * alpha));
                UIKit.Fill(bar, A(Ink, alpha));
                var well = Inset(bar, 2.5f);
                UIKit.Fill(well, A(Paper, alpha));
                ComicTheme.GrainIn(well, A(ComicTheme.PaperShadow, 0.6f * alpha));
                ComicTheme.Label(new Rect(bar.x, bar.y + 5f, bar.width, bar.height - 5f), line, st, A(Ink, alpha));
                GUI.matrix = card;
            }

            // The primary block, over the slip.
            UIKit.Fill(new Rect(panel.x + 6, panel.y + 7, panel.width, panel.height), A(Ink, 0.55f * alpha));
            UIKit.Fill(panel, A(Ink, alpha));
            var ink = Inset(panel, 3f);
            UIKit.Fill(ink, A(ComicTheme.Yellow, alpha));
            UIKit.Fill(new Rect(ink.x, ink.y, stripeW, ink.height), A(color, alpha));
            UIKit.Fill(new Rect(ink.x + stripeW, ink.y, 3f, ink.height), A(Ink, alpha));
            if (stripe)
                Icon(icon, new Rect(ink.x + stripeW * 0.5f - 19f, ink.center.y - 19f, 38f, 38f), new Color(1, 1, 1, alpha));
            ComicTheme.Label(new Rect(ink.x + stripeW + 16f, panel.y + 1, labelW + 4f, panel.height), title, label, A(Ink, alpha));

            // The how, as key chips, each in its own colour.
            var count = tags != null ? tags.Length : 0;
            if (count > 0)
            {
                var chip = Display(18, TextAnchor.MiddleCenter);
                // Eight px gaps between chips, none after the last.
                var wide = 8f * (count - 1);
                for (var i = 0; i < count; i++) wide += Width(tags[i], chip) + 22f;
                var x = Mathf.Round((w - wide) * 0.5f);
                // The chips sit lower when the slip is present so they clear it.
                var y = panel.yMax + (string.IsNullOrEmpty(line) ? 10f : 40f);
                for (var i = 0; i < count; i++)
                {
                    var tw = Width(tags[i], chip) + 22f;
                    var r = new Rect(x, y, tw, 28f);
                    x += tw + 8f;
                    // Each chip is its own beat: the card lands, then the tags drop in a
                    // little apart, leaning one way then the other.
                    var lag = t - 0.16f - i * 0.06f;
                    var drop = reduced ? 1f : EaseOutBack(lag / 0.16f);
                    var show = reduced ? alpha : alpha * Mathf.Clamp01(lag / 0.05f);
                    // Chips not yet due are skipped without touching the matrix.
                    if (show <= 0f) continue;
                    GUI.matrix = card * Around(r.center, i % 2 == 0 ? -2f : 2f, drop);
                    UIKit.Fill(new Rect(r.x + 3, r.y + 4, r.width, r.height), A(Ink, 0.5f * show));
                    UIKit.Fill(r, A(Ink, show));
                    var face = tagColors != null && i < tagColors.Length ? tagColors[i] : Paper;
                    UIKit.Fill(Inset(r, 2.5f), A(Color.Lerp(face, Color.white, 0.12f), show));
                    ComicTheme.Label(new Rect(r.x, r.y, r.width, r.height - 1f), tags[i], chip, A(Ink, show));
                }
            }
            // Restores the caller's matrix, which every exit path after the transform was set
            // passes through.
            GUI.matrix = m;
        }
    }
}
