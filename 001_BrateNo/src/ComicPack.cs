using System;
using UnityEngine;

namespace BrateNo
{
    // Booster pack printed in the same comic language as the cards.
    public static class ComicPack
    {
        public struct Stock { public Color Base, Dark, Light; }

        // Band height above the card's top edge.
        public const float TearLine = 64;

        static GUIStyle gone, bonking, number, word, plateName, stamp, banner, mark, sticker;

        // Alpha the pack multiplies into every colour it draws.
        static float fade = 1;
        static Color Ink => ComicTheme.Ink;
        static Color A(Color c, float a) => ComicTheme.A(c, a);
        static bool Calm => GameSettings.ReducedMotion;
        static Color F(Color c) => new Color(c.r, c.g, c.b, c.a * fade);
        static Color Hex(int rgb) => new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

        static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            // Smoothstep of the clamped input: 0.5 gives 0.5 and 0.25 gives 0.15625.
            return k * k * (3 - 2 * k);
        }
        static float EaseOutCubic(float k) { k = Mathf.Clamp01(k); float r = 1 - k; return 1 - r * r * r; }
        static float EaseOutBack(float k)
        {
            k = Mathf.Clamp01(k);
            const float s = 1.70158f;
            float r = k - 1;
            // This overshoots above 1 before settling. With s = 1.70158, the peak is about 10%
            // past the target.
            return 1 + (s + 1) * r * r * r + s * r * r;
        }

        // Scale and turn around a screen point.
        static Matrix4x4 Around(Vector2 pivot, float angle, float s, Vector2 offset)
        {
            Quaternion q = Quaternion.Euler(0, 0, angle);
            return Matrix4x4.TRS(pivot + offset, q, new Vector3(s, s, 1))
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }

        public static Stock StockFor(string title)
        {
            title = title ?? "";
            // The matches are checked in order, so a title containing both LEGENDARY and LEVEL
            // gets the LEGENDARY stock. A title matching none gets blue.
            if (title.Contains("LEGENDARY")) return new Stock { Base = Hex(0x2A1420), Dark = Hex(0x0E0509), Light = Hex(0xFFB23A) };
            if (title.Contains("CHEST")) return new Stock { Base = Hex(0xE3A21F), Dark = Hex(0x8A5508), Light = Hex(0xFFE27A) };
            if (title.Contains("LEVEL")) return new Stock { Base = Hex(0xC8213A), Dark = Hex(0x6E0E1E), Light = Hex(0xFF7A62) };
            return new Stock { Base = Hex(0x2B66CC), Dark = Hex(0x112F73), Light = Hex(0x86C8FF) };
        }

        // The colour a listed card flashes: its milestone's, else its rarity's,
        // and yellow when it completes something.
        public static Color FlairColor(UpgradeOption o)
        {
            CardFace f = ComicCards.Face(o);
            if (f.Milestone != CardMilestone.None) return ComicCards.EventColor(f.Milestone);
            return o.Completes == null ? ComicTheme.RarityColor(f.Rarity) : ComicTheme.Yellow;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { gone = null; }

        static void EnsureStyles()
        {
            if (gone != null) return;
            ComicTheme.EnsureStyles();
            GUIStyle D(int size) => new GUIStyle(ComicTheme.Badge) { fontSize = size, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
            gone = D(38);
            bonking = D(62);
            number = D(66);
            word = D(17);
            plateName = D(26);
            stamp = D(50);
            banner = D(54);
            mark = D(92);
            sticker = D(12);
        }

        // One alpha mask per shape, cached.
        static Texture2D dots, slap;
        /// <summary>
        /// Both masks are built lazily on first use, then reused. They are hidden and kept across
        /// scene loads.
        /// </summary>
        static Texture2D Dots => dots != null ? dots : dots = MakeDots(16, 3.3f);
        static Texture2D SlapTex => slap != null ? slap : slap = MakeStar(256, 16, 0.62f, 0.30f, 5);

        public const float TearDepth = 7;
        public const float StampTime = 0.42f;

        // Rasterises once; the pixels are white so the alpha is pure coverage.
        static Texture2D Mask(int n, TextureWrapMode wrap, Func<int, int, float> alpha)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            t.wrapMode = wrap;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255f));
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        // Halftone pips at the centre and the corners of each tile; Repeat tiles it.
        static Texture2D MakeDots(int n, float radius)
        {
            float h = n * 0.5f;
            return Mask(n, TextureWrapMode.Repeat, (x, y) =>
            {
                float px = x + 0.5f, py = y + 0.5f;
                float a = Mathf.Sqrt((px - h) * (px - h) + (py - h) * (py - h));
                float dx = Mathf.Min(px, n - px), dy = Mathf.Min(py, n - py);
                float b = Mathf.Sqrt(dx * dx + dy * dy);
                // The pip is the nearer of the centre pip and the nearest corner. The corners are
                // quarter pips, so Repeat wrapping joins four of them into a whole dot between
                // tiles.
                return radius - Mathf.Min(a, b) + 0.5f;         // ~1 texel of AA
            });
        }

        // Radial star with jittered tips.
        static Texture2D MakeStar(int n, int points, float inner, float jitter, int seed)
        {
            System.Random rng = new System.Random(seed);
            float[] tips = new float[points];
            // The fixed seed gives the same jagged star on every run. Each tip is shortened by up
            // to jitter (30%) of the outer radius.
            for (int i = 0; i < points; i++) tips[i] = 1f - jitter * (float)rng.NextDouble();
            float c = n * 0.5f, outer = c - 1.5f, step = 2 * Mathf.PI / points;
            return Mask(n, TextureWrapMode.Clamp, (x, y) =>
            {
                float dx = x + 0.5f - c, dy = y + 0.5f - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // The angle is shifted a quarter turn so tip 0 lands straight up. Dividing by step
                // puts a tip at every whole number.
                float ang = (Mathf.Atan2(dy, dx) - Mathf.PI * 0.5f) / step;
                int i = Mathf.RoundToInt(ang);
                float w = Mathf.Abs(ang - i) * 2f;              // 0 at a tip, 1 between
                // The double modulo keeps the index in range when ang is negative.
                return Mathf.Lerp(outer * tips[(i % points + points) % points], outer * inner, w) - r + 0.5f;
            });
        }

        static void Text(Rect r, string s, GUIStyle st, Color c) => ComicTheme.Label(r, s, st, F(c));

        // Solid fill with one ink outline.
        static void Inked(Rect r, string s, GUIStyle st, Color fill, float width) =>
            UIKit.Outlined(r, s, st, F(fill), F(Ink), width);

        // Ink panel with a flat colour inside: the eyebrow plate, the name
        // bar, the stamp.
        static void Plate(Rect r, Color fill, float border)
        {
            UIKit.Fill(r, F(Ink));
            UIKit.Fill(CollectorCards.Inset(r, border), F(fill));
        }

        static void Disc(Vector2 c, float radius, Color col) => ComicTheme.Disc(c, radius, F(col));

        // Inked disc: a dark ring with a colour inside, the roundel and "?" face.
        static void InkDisc(Vector2 c, float radius, Color fill, float rim)
        {
            Disc(c, radius, Ink);
            Disc(c, radius - rim, fill);
        }

        // Starburst with an ink rim.
        static void Starburst(Rect r, Color fill, float rim)
        {
            ComicTheme.Tex(CollectorCards.Inset(r, -rim), ComicTheme.StarburstTex, F(Ink));
            ComicTheme.Tex(r, ComicTheme.StarburstTex, F(fill));
        }

        // The little GB roundel on the plate.
        static void Roundel(Vector2 c, float radius)
        {
            InkDisc(c, radius, ComicTheme.Yellow, 3);
            // The shared word style is resized on every use, so each caller sets its own fontSize
            // before drawing.
            word.fontSize = Mathf.RoundToInt(radius * 0.82f);
            Text(new Rect(c.x - radius, c.y - radius - 1, radius * 2, radius * 2), "GB", word, Ink);
        }

        // Dark band with ink pips across it.
        static void Crimp(Rect band, Stock s)
        {
            PackClip.Fill(band, F(s.Dark));
            for (float x = band.x + 3; x < band.xMax - 2; x += 6)
                PackClip.Fill(new Rect(x, band.y + 4, 2, band.height - 8), F(A(Ink, 0.35f)));
        }

        // A fringe of diamonds: an ink outer row with a coloured inner row
        // nudged toward the body.
        static void Teeth(float x0, float x1, float y, Color fill, bool up)
        {
            for (float x = x0 + 6; x < x1 - 2; x += 12)
                PackClip.Diamond(new Vector2(x, y), 13, F(Ink));
            for (float x = x0 + 6; x < x1 - 2; x += 12)
                PackClip.Diamond(new Vector2(x, y + (up ? 1.5f : -1.5f)), 6.5f, F(fill));
        }

        static void Chevron(Vector2 c, Color col)
        {
            ComicTheme.Line(new Vector2(c.x - 4, c.y - 6), new Vector2(c.x + 3, c.y), F(col), 3.5f);
            ComicTheme.Line(new Vector2(c.x + 3, c.y), new Vector2(c.x - 4, c.y + 6), F(col), 3.5f);
        }

        // The yellow "TEAR HERE" plate, hanging off the band's left end just
        // above the tear line.
        public static Rect TabRect(Rect top) =>
            new Rect(top.x - 30, top.yMax - TearDepth - 31, 106, 25);

        public static void Top(Rect r, CardPack pack, float now,
                               Color best, int power, float tease, float alpha)
        {
            // Drawing happens only on Repaint; layout and input events return early, so these
            // calls never consume input or change layout.
            if (alpha <= 0 || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            // Every colour below passes through F, so this sets the alpha for the whole band; the
            // next pack call overwrites it, which is why each entry point sets fade first.
            fade = alpha;
            Stock s = StockFor(pack.Title);
            float bandY = r.yMax - TearDepth;
            Rect outer = new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 4);

            // Edge 1 draws the torn edge before the band so the band covers it. Edge 2 draws it
            // after. The three passes (ink, paper, stock) step 3 apart to layer a rim.
            if (PackClip.Edge == 1)
            {
                PackClip.TearEdge(r.x, r.xMax, bandY - 10, r.x, F(Ink), true);
                PackClip.TearEdge(outer.x, outer.xMax, bandY - 13, r.x, F(ComicTheme.Paper), true);
                PackClip.TearEdge(outer.x, outer.xMax, bandY - 16, r.x, F(s.Base), true);
            }

            PackClip.Fill(r, F(Ink));
            PackClip.Fill(outer, F(s.Base));
            PackClip.Fill(new Rect(outer.x + 5, outer.y, 5, outer.height), F(A(Color.white, 0.14f)));
            PackClip.Fill(new Rect(outer.xMax - 16, outer.y, 16, outer.height), F(A(Ink, 0.16f)));

            Crimp(new Rect(outer.x, outer.y, outer.width, 20), s);
            PackClip.Fill(new Rect(outer.x, outer.y + 20, outer.width, 3), F(A(s.Light, 0.6f)));

            Teeth(r.x, r.xMax, r.y, s.Dark, true);

            // Stitched seam flush on the tear line.
            for (float x = outer.x + 4; x < outer.xMax - 8; x += 13)
                PackClip.Fill(new Rect(x, bandY - 1.5f, 8, 3), F(Ink));

            // The foil inside answers the pendant: a colour smear at the seam,
            // growing as the pack comes closer to opening.
            if (power >= 1 && tease > 0)
                PackClip.Fill(new Rect(outer.x, bandY - 2, outer.width, 4),
                              F(A(Color.Lerp(best, Color.white, 0.5f), tease)));

            // === The yellow plate with "TEAR HERE" =================
            Rect tab = TabRect(r);
            for (int i = 0; i < 3; i++)
            {
                // Test the chevron's centre point itself against the clip.
                Vector2 c = new Vector2(tab.xMax + 13 + i * 14, tab.center.y);
                // A chevron whose centre lies outside the clip is skipped whole rather than drawn
                // half-cut.
                if (!PackClip.Owns(c)) continue;
                // A wave runs across the three chevrons: the phase repeats every 1/1.4 s and is
                // stretched by 4.5, so chevron i peaks when that value reaches i + 0.5. Once
                // tearing starts, or in Calm, they hold steady at 0.8.
                float p = pack.Tear > 0 || Calm ? 0.8f
                    : 0.3f + 0.7f * Mathf.Clamp01(1 - Mathf.Abs(Mathf.Repeat(now * 1.4f, 1) * 4.5f - i - .5f));
                Chevron(c, A(Ink, p));
            }
            if (PackClip.HoldsTab(tab))
            {
                // The tab's shadow is drawn with UIKit, not PackClip, so the plate can hang past
                // the clipped band. TopShadow fills the same tab rect to match it.
                UIKit.Fill(new Rect(tab.x + 3, tab.y + 4, tab.width, tab.height), F(A(Ink, 0.5f)));
                Plate(tab, ComicTheme.Yellow, 2.5f);
                word.fontSize = 15;
                Text(new Rect(tab.x, tab.y - 1, tab.width, tab.height), "TEAR HERE", word, Ink);
            }

            if (!Calm)
                PackClip.Tex(outer, CardArt.Sheen,
                             new Rect(-now * 0.25f, 0, 1.2f, 1.2f * outer.height / outer.width),
                             F(A(Color.white, 0.14f)));

            if (PackClip.Edge == 2)
            {
                // The offsets run the opposite way to the Edge 1 case (ink highest up, stock
                // lowest) because this edge is drawn over the band, not under it.
                PackClip.TearEdge(r.x, r.xMax, bandY - 13, r.x, F(Ink), false, r.yMax);
                PackClip.TearEdge(outer.x, outer.xMax, bandY - 10, r.x, F(ComicTheme.Paper), false, r.yMax);
                PackClip.TearEdge(outer.x, outer.xMax, bandY - 7, r.x, F(s.Base), false, r.yMax);
            }
        }

        // Drop shadow for the top band and its tab.
        public static void TopShadow(Rect r, float alpha)
        {
            if (alpha <= 0 || Event.current.type != EventType.Repaint) return;
            Color sh = new Color(0, 0, 0, 0.36f * alpha);
            PackClip.Fill(new Rect(r.x, r.y, r.width, r.height - TearDepth), sh);
            Rect tab = TabRect(r);
            if (PackClip.HoldsTab(tab)) UIKit.Fill(tab, sh);            // matches the plate's own drop shadow
        }

        public static void Body(Rect r, CardPack pack, float now,
                                Color best, float stripFrom, float alpha)
        {
            if (alpha <= 0 || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            Stock s = StockFor(pack.Title);
            Matrix4x4 gui0 = GUI.matrix;

            // Hard offset shadow, plus a strip under the band from stripFrom on.
            Color dim = F(new Color(0, 0, 0, 0.42f));
            // The shadow extends up by TearDepth so it also lies under the part of the band that
            // overlaps the body.
            UIKit.Fill(new Rect(r.x + 9, r.y - TearDepth + 11, r.width, r.height + TearDepth), dim);
            // The strip under the band starts at stripFrom, clamped to the pack's left edge. If
            // stripFrom is at or past r.xMax, no strip is drawn.
            float stripL = Mathf.Max(r.x, stripFrom);
            if (stripL < r.xMax)
                UIKit.Fill(new Rect(stripL + 9, r.y - TearLine + 11, r.xMax - stripL, TearLine - TearDepth), dim);

            // === Outer packet ======================================
            UIKit.Fill(r, F(Ink));
            Rect inner = new Rect(r.x + 4, r.y, r.width - 8, r.height - 4);
            UIKit.Fill(inner, F(s.Base));

            // The burst over a halftone floor, and the pack's side shading.
            Vector2 cDot = new Vector2(r.center.x, r.y + TearLine + 122);
            ComicTheme.BurstIn(inner, cDot, 560, F(A(s.Light, 0.32f)));
            ComicTheme.Tex(new Rect(inner.x, inner.yMax - 170, inner.width, 170), ComicTheme.Halftone,
                           F(A(s.Dark, 0.55f)));
            UIKit.Fill(new Rect(inner.x + 5, inner.y, 5, inner.height), F(A(Color.white, 0.14f)));
            UIKit.Fill(new Rect(inner.xMax - 16, inner.y, 16, inner.height), F(A(Ink, 0.16f)));
            if (pack.Best >= 1 || pack.HasChase)
                UIKit.Glow(new Rect(cDot.x - 135, cDot.y - 135, 270, 270), F(A(best, 0.55f)));

            // === The "?": roundel on a yellow starburst ============
            Color burst = pack.HasChase
                ? Color.HSVToRGB(Calm ? 0.83f : Mathf.Repeat(now * 0.5f, 1f), 0.5f, 1f)
                : ComicTheme.Yellow;
            Starburst(new Rect(cDot.x - 88, cDot.y - 88, 176, 176), burst, 4);
            InkDisc(cDot, 60, ComicTheme.Paper, 5);
            InkDisc(cDot, 51, ComicTheme.Paper, 2);
            // A level pack shows its level instead of the "?"; three digits
            // get a smaller size.
            bool levelPack = pack.Level > 0 && (pack.Title ?? "").Contains("LEVEL");
            string chip = levelPack ? pack.Level.ToString() : "?";
            // The "?" is drawn at 78. Level numbers use 66, or 48 from three digits (for example
            // 100) so they fit inside the radius-51 roundel.
            number.fontSize = !levelPack ? 78 : chip.Length >= 3 ? 48 : 66;
            float anchorY = levelPack ? cDot.y - 22 : cDot.y - 34;   // digits' ascent top
            if (levelPack)
            {
                word.fontSize = 17;
                Text(new Rect(cDot.x - 60, cDot.y - 45, 120, 22), "LEVEL", word, Ink);
            }
            // The base-coloured copy is drawn 3 right and 3 down first, so the ink text sits over
            // its own printed echo.
            Text(new Rect(cDot.x - 57, anchorY + 3, 120, 66), chip, number, A(s.Base, 0.9f));
            Text(new Rect(cDot.x - 60, anchorY, 120, 66), chip, number, Ink);

            // GUI.matrix is turned about the title's baseline point and restored from gui0
            // afterward. Any early return between the two calls would leave later GUI drawing
            // rotated.
            GUI.matrix = gui0 * CollectorCards.Turn(-4, new Vector2(r.center.x, r.y + TearLine + 2));
            Inked(new Rect(r.x, r.y + TearLine - 51, r.width, 44), "GONE", gone, ComicTheme.Yellow, 3);
            Inked(new Rect(r.x, r.y + TearLine - 14, r.width, 70), "BONKING", bonking, ComicTheme.Paper, 4);
            GUI.matrix = gui0;

            // "COLLECTOR INSIDE" badge for the chase card.
            if (pack.HasChase)
            {
                Vector2 sc = new Vector2(inner.xMax - 34, r.y + TearLine + 82);
                GUI.matrix = gui0 * CollectorCards.Turn(14, sc);
                Starburst(new Rect(sc.x - 40, sc.y - 40, 80, 80), Color.HSVToRGB(
                    Calm ? 0.55f : Mathf.Repeat(now * 0.5f + 0.4f, 1f), 0.45f, 1f), 3);
                sticker.fontSize = 12;
                Text(new Rect(sc.x - 40, sc.y - 15, 80, 16), "COLLECTOR", sticker, Ink);
                Text(new Rect(sc.x - 40, sc.y - 1, 80, 16), "INSIDE!", sticker, Ink);
                GUI.matrix = gui0;
            }

            // === Eyebrow plate: roundel + "BOOSTER PACK" ============
            Rect plate = new Rect(inner.x + 34, r.yMax - 98, inner.width - 58, 36);
            UIKit.Fill(new Rect(plate.x + 4, plate.y + 5, plate.width, plate.height), F(A(Ink, 0.55f)));
            Plate(plate, ComicTheme.Paper, 3);
            plateName.fontSize = 26;
            Text(new Rect(plate.x + 14, plate.y - 1, plate.width - 14, plate.height), "BOOSTER PACK", plateName, Ink);
            Roundel(new Vector2(plate.x - 2, plate.center.y), 23);

            // "N CARDS  ·  SERIES I" stuck under the nameplate.
            Rect count = new Rect(r.center.x - 84, r.yMax - 55, 168, 22);
            UIKit.Fill(count, F(Ink));
            GUIStyle chipStyle = ComicTheme.Chip;
            // The shared Chip style is changed in place, so its fontSize stays at 12 for any later
            // user of that style until someone sets it again.
            chipStyle.fontSize = 12;
            Text(count, string.Format("{0} CARDS  ·  SERIES I", pack.Count), chipStyle, ComicTheme.Paper);

            // Backing: a crimped band and the bottom fringe.
            Crimp(new Rect(inner.x, r.yMax - 26, inner.width, 22), s);
            Teeth(r.x, r.xMax, r.yMax, s.Dark, false);

            if (!Calm)
                CollectorCards.Tex(inner, CardArt.Sheen,
                                   new Rect(-now * 0.25f + 0.3f, 0, 1.2f, 1.2f * inner.height / inner.width),
                                   F(A(Color.white, 0.12f)));
        }

        public static void Back(Rect r, float now, Color glow, float glowK, bool dim)
        {
            if (Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = 1;
            // Every card back uses the LEVEL stock, regardless of which pack it came from.
            Stock s = StockFor("LEVEL");

            // Flat offset shadow, no blur.
            UIKit.Fill(new Rect(r.x + 7, r.y + 9, r.width, r.height), new Color(0, 0, 0, 0.45f));

            // === Printed stock: ink frame, glow-tinted paper rim, dotted field
            UIKit.Fill(r, Ink);
            UIKit.Fill(CollectorCards.Inset(r, 4), Color.Lerp(ComicTheme.Paper, glow, glowK * 0.8f));
            Rect field = CollectorCards.Inset(r, 15);
            UIKit.Fill(field, Ink);
            Rect printed = CollectorCards.Inset(field, 3);
            UIKit.Fill(printed, s.Base);
            // UVs of size/15 tile the 16-texel dot mask about once every 15 points. For example, a
            // 300-wide field repeats the dots 20 times.
            CollectorCards.Tex(printed, Dots, new Rect(0, 0, printed.width / 15f, printed.height / 15f), A(Ink, 0.2f));

            // Burst behind the mark, with the stock darkening toward the bottom.
            Vector2 c = r.center;
            ComicTheme.BurstIn(printed, c, printed.height * 1.4f,
                               A(Color.Lerp(s.Light, glow, glowK), 0.3f + 0.25f * glowK));
            UIKit.Fade(new Rect(printed.x, printed.yMax - printed.height * 0.30f, printed.width, printed.height * 0.30f),
                       UIKit.Side.Bottom, A(s.Dark, 0.6f));

            // Diamonds on the field's corners, drawn before the mark so the
            // roundel overlaps them.
            foreach (Vector2 cn in new[]
            {
                new Vector2(field.x, field.y), new Vector2(field.xMax, field.y),
                new Vector2(field.x, field.yMax), new Vector2(field.xMax, field.yMax)
            })
                CollectorCards.Diamond(cn, 30, Ink);

            if (glowK > 0)
                UIKit.Glow(new Rect(c.x - 190, c.y - 190, 380, 380), A(glow, 0.65f * glowK));

            // === Roundel: yellow starburst + "GB" + banner =========
            Starburst(new Rect(c.x - 122, c.y - 122, 244, 244), ComicTheme.Yellow, 5);
            InkDisc(c, 82, ComicTheme.Paper, 6);
            InkDisc(c, 71, ComicTheme.Paper, 2.5f);

            mark.fontSize = 92;
            Text(new Rect(c.x - 96, c.y - 52, 200, 104), "GB", mark, A(s.Base, 0.9f));   // echo
            Text(new Rect(c.x - 100, c.y - 56, 200, 104), "GB", mark, Ink);

            Rect band = new Rect(c.x - 86, c.y + 104, 172, 26);
            UIKit.Fill(new Rect(band.x + 3, band.y + 4, band.width, band.height), A(Ink, 0.5f));
            Plate(band, Ink, 0);
            GUIStyle chipS = ComicTheme.Chip;
            chipS.fontSize = 13;
            Text(band, "GONE  BONKING", chipS, ComicTheme.Paper);

            if (!Calm)
                CollectorCards.Tex(r, CardArt.Sheen,
                                   new Rect(-now * 0.30f + r.x * 0.002f, 0, 1, r.height / r.width),
                                   new Color(1, 1, 1, 0.08f + 0.20f * glowK));

            // Rarity wash only after the reveal: it's what makes the back read
            // as earned rather than a texture.
            if (glowK > 0) UIKit.Fill(r, A(glow, 0.2f * glowK * glowK));

            if (dim) UIKit.Fill(r, new Color(0, 0, 0, 0.35f));
        }

        // === Impact language ================================================
        // Lifetime grows with flair, capped at three steps.
        public static float SlapLife(int flair)
        {
            // The result ranges from 0.34 s (flair 0 or less) to 0.58 s (flair 3 or more).
            return 0.34f + 0.08f * Mathf.Clamp(flair, 0, 3);
        }

        public static void Slap(Rect card, Color c, int flair, float since)
        {
            float life = SlapLife(flair);
            if (since < 0 || since >= life || Event.current.type != EventType.Repaint) return;
            fade = 1;
            float k = since / life;
            // Alpha holds at 1 for the first 35% of the life, then eases to 0 by the end.
            float a = 1 - Smooth((k - 0.35f) / 0.65f);

            // With no flair, the effect is just two frames growing out from the card; the star
            // path below needs flair 1 or more.
            if (flair <= 0)
            {
                float grow = Calm ? 8 : 6 + 26 * EaseOutCubic(k);
                UIKit.Frame(CollectorCards.Inset(card, -grow), A(ComicTheme.Paper, 0.6f * a), 4);
                UIKit.Frame(CollectorCards.Inset(card, -grow - 4), A(Ink, 0.5f * a), 2);
                return;
            }

            // A star per flair step, growing in with an overshoot; the outer and
            // inner stars turn.  Calm holds the landed size and drops the turn.
            float size = Calm ? 1 : Mathf.LerpUnclamped(0.55f, 1, EaseOutBack(k / 0.30f));
            Vector2 center = card.center;
            // Stars widen with flair. At flair 2 the middle star is 1.75× the card's width and
            // 1.32× its height.
            float w = card.width * (1.25f + 0.25f * flair);
            float h = card.height * (1.08f + 0.12f * flair);
            if (flair >= 3) SlapStar(center, w * 1.16f * size, h * 1.12f * size,
                                     ComicTheme.Paper, a, Calm ? 0 : 11);
            SlapStar(center, w * size, h * size, c, a, 0);
            if (flair >= 2) SlapStar(center, w * .8f * size, h * .86f * size,
                                     Color.Lerp(c, Color.white, 0.55f), a * 0.9f,
                                     Calm ? 0 : -7);
        }

        // Ink-rimmed star, optionally turned about its centre.
        static void SlapStar(Vector2 c, float w, float h, Color col, float a, float angle)
        {
            Matrix4x4 gui = GUI.matrix;
            // The matrix is always restored afterward; the turn is applied only when an angle is
            // given.
            if (angle != 0)
                GUI.matrix = gui * CollectorCards.Turn(angle, c);
            Rect rr = new Rect(c.x - w * .5f, c.y - h * .5f, w, h);
            ComicTheme.Tex(CollectorCards.Inset(rr, -7), SlapTex, A(Ink, a));
            ComicTheme.Tex(rr, SlapTex, A(col, a));
            GUI.matrix = gui;
        }

        // A brief wash over the screen on a landing; Calm uses the backdrop
        // colour instead of paper.
        public static void LandingFlash(Rect r, float since)
        {
            if (Calm)
            {
                if (since < 0.2f)
                    UIKit.Fill(r, A(ComicTheme.Backdrop, 0.85f * (1 - since / 0.2f)));
                return;
            }
            if (since < 0.26f)
                UIKit.Fill(r, A(ComicTheme.Paper, 0.75f * (1 - since / 0.26f)));
        }

        // Level-up / chest-open banner: a pill with a pendant diamond that
        // slams in, drifts up and fades out.
        public static void Banner(string text, Color c, float cx, float bottom,
                                  float scale, float bt, float w)
        {
            if (Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = 1;
            bool still = Calm;
            // The banner fades in over 0.05 s (0.15 s in Calm), holds, then fades out between 1.1
            // s and 1.6 s.
            float show = Mathf.Clamp01(bt / (still ? 0.15f : 0.05f))
                       * (1 - Smooth((bt - 1.1f) / 0.5f));
            if (show <= 0) return;
            banner.fontSize = Mathf.RoundToInt(54 * scale);

            // Centred on the screen when it doesn't fit, otherwise cx clamped
            // inside a 12pt margin.
            float tw = ComicTheme.Width(text, banner);
            float pw = 72 * scale;
            float pillW = tw + 48 * scale;
            // The margin is 12 on each side. Once the pill plus 24 fills the width w, it is
            // centred at w/2 instead of clamped, which would otherwise push it past an edge.
            float fit = pillW + 24 >= w ? w * 0.5f :
                Mathf.Clamp(cx, pillW * 0.5f + 12, w - pillW * 0.5f - 12);
            Rect seal = new Rect(fit - pillW * 0.5f, bottom - pw, pillW, pw);
            float slam = Mathf.Clamp01(bt / 0.16f);
            // The banner starts at 1.9× and settles to 1× over the 0.16 s slam, with an overshoot.
            // Its tilt eases from −9° to −3°.
            float wink = still ? 1 : Mathf.LerpUnclamped(1.9f, 1f, EaseOutBack(slam));
            float tilt = still ? 0 : -3 - 6 * (1 - slam);

            Matrix4x4 gui = GUI.matrix;
            // Outside Calm, the pill drifts up 8 points per second of bt.
            GUI.matrix = gui * Around(seal.center, tilt, wink, new Vector2(0, still ? 0 : -8 * bt));

            float ring = 30 * scale;
            UIKit.Fill(new Rect(seal.x + 6, seal.y + 7, seal.width, seal.height), A(Ink, 0.6f * show));
            // The ink diamond is drawn 8 larger and 5 lower than the coloured one, which leaves an
            // ink rim around the pendant below the pill.
            CollectorCards.Diamond(new Vector2(fit, seal.yMax + 2), ring + 8, A(Ink, show));
            UIKit.Fill(seal, A(Ink, show));
            Rect pill = CollectorCards.Inset(seal, 4);
            UIKit.Fill(pill, A(c, show));
            CollectorCards.Diamond(new Vector2(fit, seal.yMax - 3), ring, A(c, show));
            UIKit.Fill(new Rect(pill.x, pill.y, pill.width, pill.height * 0.32f), A(Color.white, 0.25f * show));

            // Diagonal offset, not vertical: the light under-text sits down-right.
            Text(new Rect(seal.x + 3, seal.y + 3, seal.width, seal.height - 2), text, banner, A(Color.white, 0.55f * show));
            Text(new Rect(seal.x, seal.y, seal.width, seal.height - 2), text, banner, A(Ink, show));
            GUI.matrix = gui;
        }

        // === The pick: a stamp that lands with a slam ======================
        // Yellow frame with its shadow growing out, then the "PICKED!" stamp
        // slamming in over the card.
        public static void Stamp(Rect card, float since)
        {
            if (since < 0 || since >= StampTime || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = 1;
            bool still = Calm;
            float k = since / StampTime;
            // Alpha holds full through the first 45% of StampTime, then fades out by 0.42 s.
            float a = 1 - Smooth((k - 0.45f) / 0.55f);
            float grow = still ? 6 : 6 + 22 * EaseOutCubic(k);

            // Frame shadow + yellow frame
            UIKit.Frame(CollectorCards.Inset(card, -grow - 3), A(Ink, 0.8f * a), 3);
            UIKit.Frame(CollectorCards.Inset(card, -grow), A(ComicTheme.Yellow, 0.95f * a), 6);

            // One centered yellow card with ink border and a shadow block.
            // Instant in Calm: the wink is a transform, not a feature.
            Rect res = new Rect(card.center.x - 132, card.y + card.height * 0.30f - 44, 264, 88);
            // The stamp lands from 2.2× to 1× within 0.12 s. Since is clamped by EaseOutBack, so
            // it stays at 1 after that.
            float wink = still ? 1 : Mathf.LerpUnclamped(2.2f, 1f, EaseOutBack(since / 0.12f));
            Matrix4x4 gui = GUI.matrix;
            GUI.matrix = gui * Around(res.center, still ? 0 : -9, wink, Vector2.zero);
            UIKit.Fill(new Rect(res.x + 6, res.y + 7, res.width, res.height), A(Ink, 0.55f * a));
            UIKit.Fill(res, A(Ink, a));
            UIKit.Fill(CollectorCards.Inset(res, 5), A(ComicTheme.Yellow, a));
            UIKit.Frame(CollectorCards.Inset(res, 10), A(Ink, a), 2.5f);
            stamp.fontSize = 50;
            ComicTheme.Label(new Rect(res.x, res.y - 1, res.width, res.height), "PICKED!", stamp, A(Ink, a));
            GUI.matrix = gui;
        }
    }
}
