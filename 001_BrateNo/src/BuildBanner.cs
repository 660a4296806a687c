using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BrateNo
{
    // The full-screen moment a build lands on, in the house style — built entirely
    // from the comic assets.
    //   - letterbox bars snap in from both edges, with a coloured rule and a thin ink
    //     line on the bar edge, and retreat on the way out
    //   - a yellow kicker card drops in under the top bar
    //   - a starburst bursts behind the title
    //   - the title STAMPS in on a plate: outlined letters with an offset echo, the
    //     weapon's own sigil on a disc at the left end, and unlock stamps at the corner
    //   - the build's line follows on a torn-paper scrap
    //   - words pop up around the battle; they pop and fall away
    public static class BuildBanner
    {
        public struct Card
        {
            public string Title;    // "FIRELANCE"
            public string Kind;     // kicker text; "NAMED BUILD COMPLETE!" when empty
            public string Line;     // the build's flavour line
            public string Hero;     // "Fighter 1" — rides the kicker in its own tag
            public string[] Capstones;  // the unlocks this build delivered
            public Color Color;     // its colour — titled, flecked and stamped in it
            public Element Element; // picks the sigil
            public BladeSkin Skin;  // whose blade it is
        }
        public struct Word { public string Text; public Vector3 At; public float Born, Tilt; public bool Big; }

        private const float Bar = 92f;   // letterbox height at full width

        private static Color Ink { get { return ComicTheme.Ink; } }

        // The shared vocabulary with BuildCelebrations.
        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }
        private static float S(float a, float b, float x) { return BuildCelebrations.CelebrationStage.S(a, b, x); }
        private static float Back(float k) { return BuildCelebrations.CelebrationStage.EaseOutBack(k); }

        public static void Draw(Card c, float t, float climax, float length, float w, float h,
            Vector2? hero, float flash, Color flashColor, List<Word> words, Camera cam)
        {
            if (Event.current.type != EventType.Repaint) { return; }
            ComicTheme.EnsureStyles();
            bool calm = GameSettings.ReducedMotion;

            float inOut = S(0f, 0.28f, t) * (1f - S(length - 0.4f, length - 0.05f, t));
            Letterbox(w, h, inOut, c.Color);
            UIKit.Vignette(new Rect(0f, 0f, w, h), A(c.Color, 0.28f * inOut));
            if (!calm)
            {
                FocusLines(w, h, hero ?? new Vector2(w * 0.5f, h * 0.45f), t,
                    S(0.25f, 0.6f, t) * (1f - S(climax + 0.1f, climax + 0.45f, t)), c.Color);
            }
            Kicker(c, w, t, length, inOut, calm);
            Title(c, w, h, t, climax, length, calm);
            DrawWords(words, t, w, h, cam, calm);

            float since = t - climax;
            float washAlpha = since >= 0f && since < 0.24f ? (1f - since / 0.24f) * (calm ? 0.3f : 0.75f) : 0f;
            if (washAlpha > 0f) { UIKit.Fill(new Rect(0f, 0f, w, h), A(ComicTheme.Paper, washAlpha)); }
            if (flash > 0.01f) { UIKit.Fill(new Rect(0f, 0f, w, h), A(flashColor, flash)); }
        }

        // -- the comic stage: letterbox bars, focus lines, the kicker -------------

        // Letterbox bars with a coloured rule and a thin ink line on each inner edge.
        private static void Letterbox(float w, float h, float k, Color c)
        {
            if (k <= 0f) { return; }
            // Bar height scales with the fade, so at k = 0.5 each bar is 46 px; rounding keeps the
            // bar and its rules on whole pixels so the edge lines don't blur between rows.
            float bar = Mathf.Round(Bar * k);
            UIKit.Fill(new Rect(0f, 0f, w, bar), Ink);
            UIKit.Fill(new Rect(0f, h - bar, w, bar), Ink);
            // The coloured rule sits just inside each bar and the ink line just inside that, so
            // the bottom pair is placed at h - bar - 3 and h - bar - 5 to mirror the top pair.
            UIKit.Fill(new Rect(0f, bar, w, 3f), A(c, 0.85f * k));
            UIKit.Fill(new Rect(0f, h - bar - 3f, w, 3f), A(c, 0.85f * k));
            UIKit.Fill(new Rect(0f, bar + 3f, w, 2f), A(Ink, 0.6f * k));
            UIKit.Fill(new Rect(0f, h - bar - 5f, w, 2f), A(Ink, 0.6f * k));
        }

        // Zoom lines converging on the hero: tapered strokes that start clear of the
        // focus, regenerated on a stepped clock.
        private static void FocusLines(float w, float h, Vector2 focus, float t, float k, Color c)
        {
            if (k <= 0.01f) { return; }
            float reach = Mathf.Sqrt(w * w + h * h);
            // The seed steps sixteen times a second, so the lines hold still for about 62 ms and
            // then jump to a new pattern instead of crawling every frame.
            int seed = Mathf.FloorToInt(t * 16f);
            Color col = A(Color.Lerp(c, Color.white, 0.6f), 0.32f * k);
            for (int i = 0; i < 46; i++)
            {
                // Each line takes three consecutive hash inputs (s, s + 1, s + 2), so stepping by
                // 3 keeps neighbouring lines from sharing values within one seed.
                int s = seed * 1013 + i * 3;
                // The jitter is under one slot (0.7 of 2π/46), so lines wander inside their own
                // slice and the spread round the circle stays even.
                float a = (i + Hash(s) * 0.7f) * Mathf.PI * 2f / 46f;
                Vector2 n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Lines start between 30% and 46% of the screen height from the focus, which
                // leaves a clear hole around the hero.
                float start = h * Mathf.Lerp(0.30f, 0.46f, Hash(s + 1));
                float thick = Mathf.Lerp(3f, 11f, Hash(s + 2));
                // The reach is the screen diagonal, so the tip always lands off screen wherever
                // the focus sits.
                Vector2 tip = focus + n * reach;
                Vector2 mid = focus + n * Mathf.Lerp(start, reach, 0.45f);
                Vector2 near = focus + n * Mathf.Lerp(start, reach, 0.18f);
                Vector2 root = focus + n * start;
                // Three segments that get thinner towards the focus (full, 0.55, 0.25 of the
                // thickness) give the taper.
                ComicTheme.Line(tip, mid, col, thick);
                ComicTheme.Line(mid, near, col, thick * 0.55f);
                ComicTheme.Line(near, root, col, thick * 0.25f);
            }
        }

        /// <summary>
        /// This is a cheap sine-based fraction in [0, 1). It is deterministic for a given n, which
        /// keeps lines steady within one seed step.
        /// </summary>
        private static float Hash(int n) { float x = Mathf.Sin(n * 12.9898f) * 43758.547f; return x - Mathf.Floor(x); }

        // The yellow kicker card — snaps in just below the top bar and rides up and off
        // on the way out.
        private static void Kicker(Card c, float w, float t, float length, float bars, bool calm)
        {
            float appear = S(0.12f, 0.42f, t);
            float leave = S(length - 0.45f, length - 0.1f, t);
            // Nothing is drawn before the card starts to appear or after it has fully left.
            if (appear <= 0f || leave >= 1f) { return; }

            GUIStyle kicker = HudKit.Display(30, TextAnchor.MiddleCenter);
            string text = string.IsNullOrEmpty(c.Kind) ? "NAMED BUILD COMPLETE!" : c.Kind;
            float tw = HudKit.Width(text, kicker);

            // the hero's name rides in an ink tag on the right of the card
            GUIStyle heroStyle = HudKit.Display(20, TextAnchor.MiddleLeft);
            // The 40 px added to the hero width covers the disc and the padding inside the ink
            // tag. An empty hero drops the tag and its 14 px gap from the card width.
            float heroW = string.IsNullOrEmpty(c.Hero) ? 0f : HudKit.Width(c.Hero, heroStyle) + 40f;
            // The 64 px of card width leaves room for the two flanking stars and the text's 42 px
            // left inset.
            float cardW = tw + 64f + (heroW > 0f ? heroW + 14f : 0f);
            float cardH = 54f;

            // EaseOutBack overshoots, so the card dips a little below its rest line before it
            // settles. Reduced motion skips the drop entirely.
            float enter = calm ? 0f : (1f - Back(appear)) * -90f;   // snaps in from above
            // The card follows the animated bar height, so it stays 22 px under the top bar as the
            // bars grow and shrink.
            float cy = Bar * bars + 22f + enter - leave * 120f;     // rides up & off
            Rect card = new Rect(Mathf.Round((w - cardW) * 0.5f), Mathf.Round(cy), cardW, cardH);
            // Opacity reaches full a third of the way into the appear ramp, well before the
            // position settles.
            float o = Mathf.Min(1f, appear * 3f) * (1f - leave);

            Matrix4x4 save = GUI.matrix;
            if (!calm) { GUI.matrix = save * CollectorCards.Turn(-1.5f, card.center); }
            UIKit.Fill(new Rect(card.x + 6f, card.y + 7f, card.width, card.height), A(Ink, 0.55f * o));
            UIKit.Fill(card, A(Ink, o));
            Rect face = CollectorCards.Inset(card, 4f);
            UIKit.Fill(face, A(ComicTheme.Yellow, o));
            UIKit.Fill(new Rect(face.x, face.y, face.width, face.height * 0.3f), A(Color.white, 0.25f * o));
            ComicTheme.Tex(face, ComicTheme.Halftone, A(Color.Lerp(ComicTheme.Yellow, Color.white, 0.6f), 0.35f * o));

            // two little stars flanking the text
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                // The stars are spaced from the measured text width, so they bracket the kicker
                // text and not the hero tag.
                float sx = sgn < 0 ? face.x + 22f : face.x + 22f + tw + 20f;
                Rect star = new Rect(sx - 12f, face.center.y - 12f, 24f, 24f);
                ComicTheme.Tex(CollectorCards.Inset(star, -2.5f), ComicTheme.Star, A(Ink, o));
                ComicTheme.Tex(star, ComicTheme.Star, A(c.Color, o));
            }
            Color prior = GUI.color;
            GUI.color = A(Ink, o);
            GUI.Label(new Rect(face.x + 42f, face.y, tw, face.height), text, kicker);
            GUI.color = prior;

            if (heroW > 0f)
            {
                Rect hc = new Rect(face.xMax - heroW - 8f, face.y + 8f, heroW, face.height - 16f);
                UIKit.Fill(hc, A(Ink, o));
                ComicTheme.Disc(new Vector2(hc.x + 15f, hc.center.y), 7f, A(c.Color, o));
                GUI.color = A(ComicTheme.Paper, o);
                GUI.Label(new Rect(hc.x + 28f, hc.y, heroW - 30f, hc.height), c.Hero, heroStyle);
                GUI.color = prior;
            }
            GUI.matrix = save;
        }

        // -- the title ------------------------------------------------------------

        // The title plate stamps in big and tilted over a spinning starburst, shakes and
        // settles; the sigil disc rides its left end and the unlocks hang off its
        // bottom-right corner. The build's line follows on a torn paper scrap below.
        private static void Title(Card c, float w, float h, float t, float climax, float length, bool calm)
        {
            // The stamp starts 0.02 s before the climax, so it is already on screen when the paper
            // wash hits.
            float age = t - (climax - 0.02f);   // the stamp begins a breath before the hit
            if (age < 0f) { return; }

            float vanish = S(length - 0.55f, length - 0.05f, t);
            if (vanish >= 1f) { return; }
            float settled = S(0f, 0.26f, age);
            // The plate fades in over 0.07 s, which reads as an instant stamp but avoids a
            // one-frame pop.
            float life = Mathf.Min(1f, age / 0.07f) * (1f - vanish);

            int size = 112;
            GUIStyle title = HudKit.Display(size, TextAnchor.MiddleCenter);
            float tw = HudKit.Width(c.Title, title);
            float maxW = w * 0.70f;
            // Long titles shrink to fit 70% of the screen width, but never below 56 pt. Below that
            // floor the title may run past 70%.
            if (tw > maxW)
            {
                // Width scales roughly with point size. For example, a 1000 px title with a 700 px
                // limit gives 112 × 0.7 = 78 pt, and the width is then measured again at that
                // size.
                size = Mathf.Max(56, Mathf.FloorToInt(size * maxW / tw));
                title = HudKit.Display(size, TextAnchor.MiddleCenter);
                tw = HudKit.Width(c.Title, title);
            }

            // The plate is at least 560 px wide, and otherwise the title plus 210 px, which leaves
            // room for the sigil disc on the left.
            float pw = Mathf.Max(560f, tw + 210f);
            float ph = size * 1.2f + 18f;
            // The plate is nudged 30 px right of centre to balance the sigil hanging off its left
            // end.
            Vector2 center = new Vector2(w * 0.5f + 30f, 198f + ph * 0.5f);

            // The plate starts at 2.3× scale and overshoots below 1 through EaseOutBack before
            // settling, which is the "stamp".
            float shake = calm ? 1f : Mathf.LerpUnclamped(2.3f, 1f, Back(settled));
            float tilt = calm ? -2f : Mathf.Lerp(-10f, -3f, settled);
            Vector2 jitter = Vector2.zero;
            // The shake decays linearly to zero over 0.45 s. Its amplitude is at most 7 px on each
            // axis.
            if (!calm && age < 0.45f)
            {
                float shk = 7f * (1f - age / 0.45f);
                jitter = new Vector2(Mathf.PerlinNoise(t * 40f, 1.7f) - 0.5f, Mathf.PerlinNoise(3.1f, t * 40f) - 0.5f) * 2f * shk;
            }
            // The slide is quadratic in vanish, so the plate eases out to the right and then
            // speeds up off screen.
            Vector2 slide = new Vector2(calm ? 0f : w * 0.75f * vanish * vanish, 0f);

            Rect panel = new Rect(center.x - pw * 0.5f, center.y - ph * 0.5f, pw, ph);
            Matrix4x4 save = GUI.matrix;

            // the hit's burst behind the plate, spinning as it grows
            float burst = calm ? 1f : Back(S(0f, 0.32f, age));
            float bw = pw * 1.3f * burst, bh = ph * 2.1f * burst;
            Vector2 plateAt = center + jitter + slide;
            // The burst turns about its own centre. It starts at -6° and gains 7° per second of
            // age.
            GUI.matrix = save * CollectorCards.Turn(calm ? 0f : age * 7f - 6f, plateAt);
            Rect burstRect = new Rect(plateAt.x - bw * 0.5f, plateAt.y - bh * 0.5f, bw, bh);
            ComicTheme.Tex(CollectorCards.Inset(burstRect, -8f), ComicTheme.StarburstTex, A(Ink, life));
            ComicTheme.Tex(burstRect, ComicTheme.StarburstTex, A(Color.Lerp(c.Color, Color.white, 0.25f), life));
            ComicTheme.Tex(CollectorCards.Inset(burstRect, bw * 0.16f), ComicTheme.StarburstTex,
                A(Color.Lerp(c.Color, Color.white, 0.6f), 0.55f * life));

            // This translates to the centre, rotates and scales there, then moves back, so the
            // tilt and shake pivot on the plate centre and not on the screen origin.
            GUI.matrix = save * Matrix4x4.TRS(center + jitter + slide, Quaternion.Euler(0f, 0f, tilt), new Vector3(shake, shake, 1f))
                              * Matrix4x4.TRS(-center, Quaternion.identity, Vector3.one);

            // the plate: offset shadow, ink border, the build's colour darkened under a
            // halftone, a hatched sheen on top, a light top rule and a dark bottom rule
            UIKit.Fill(new Rect(panel.x + 12f, panel.y + 14f, panel.width, panel.height), A(Ink, 0.6f * life));
            UIKit.Fill(panel, A(Ink, life));
            Rect face = CollectorCards.Inset(panel, 6f);
            UIKit.Fill(face, A(Color.Lerp(c.Color, Ink, 0.38f), life));
            ComicTheme.Tex(face, ComicTheme.Halftone, A(Color.Lerp(c.Color, Color.white, 0.25f), 0.5f * life));
            HudKit.Hatch(new Rect(face.x, face.y, face.width, face.height * 0.42f), A(Color.white, 0.05f * life), calm ? 0f : t * 0.6f);
            UIKit.Fill(new Rect(face.x, face.y, face.width, 7f), A(Color.Lerp(c.Color, Color.white, 0.45f), life));
            UIKit.Fill(new Rect(face.x, face.yMax - 6f, face.width, 6f), A(Color.Lerp(c.Color, Ink, 0.65f), life));
            // The letters start 70 px in to clear the sigil disc. The outline stroke scales with
            // the font size, with a 4 px minimum.
            BigLetters(new Rect(face.x + 70f, face.y - 2f, face.width - 80f, face.height), c.Title, title,
                A(ComicTheme.Paper, life), A(Color.Lerp(c.Color, Color.white, 0.15f), life), Mathf.Max(4f, size * 0.055f));

            // the sigil disc riding the plate's left end
            Vector2 sigil = new Vector2(panel.x + 8f, panel.center.y);
            // The disc radius is 55% of the plate height, so the disc overhangs the plate's top
            // and bottom.
            float radius = ph * 0.55f;
            ComicTheme.Disc(sigil + new Vector2(6f, 8f), radius, A(Ink, 0.5f * life));
            ComicTheme.InkDisc(sigil, radius, A(ComicTheme.Paper, life), 5f);
            ComicTheme.Disc(sigil, radius * 0.78f, A(Color.Lerp(c.Color, Color.white, 0.55f), life));
            Mark(new Rect(sigil.x - radius * 0.62f, sigil.y - radius * 0.62f, radius * 1.24f, radius * 1.24f), c, t, life);

            // the unlock stamps, laid right to left along the plate's bottom edge
            if (c.Capstones != null && c.Capstones.Length != 0)
            {
                GUIStyle stampStyle = HudKit.Display(20, TextAnchor.MiddleCenter);
                float right = panel.xMax - 14f;
                // The stamps are walked from last to first, each placed left of the previous one,
                // so the array order reads left to right on screen. The "UNLOCKS" label then sits
                // left of the leftmost stamp.
                for (int k = c.Capstones.Length - 1; k >= 0; k--)
                {
                    string cap = c.Capstones[k];
                    float cw = HudKit.Width(cap, stampStyle) + 26f;
                    // The stamps straddle the plate's bottom edge, half above it and half below.
                    Rect stamp = new Rect(right - cw, panel.yMax - 16f, cw, 32f);
                    UIKit.Fill(new Rect(stamp.x + 4f, stamp.y + 5f, stamp.width, stamp.height), A(Ink, 0.5f * life));
                    UIKit.Fill(stamp, A(Ink, life));
                    UIKit.Fill(CollectorCards.Inset(stamp, 3f), A(ComicTheme.Yellow, life));
                    Color prim = GUI.color; GUI.color = A(Ink, life);
                    GUI.Label(new Rect(stamp.x, stamp.y - 1f, stamp.width, stamp.height), cap, stampStyle);
                    GUI.color = prim;
                    right = stamp.x - 8f;
                }
                GUIStyle unlocks = HudKit.Display(18, TextAnchor.MiddleRight);
                HudKit.Letter(new Rect(right - 120f, panel.yMax - 16f, 116f, 32f), "UNLOCKS", unlocks, A(ComicTheme.Paper, life), 2f);
            }
            // The matrix is restored before the scrap so the scrap takes its own small turn and
            // not the plate's tilt and scale. The scrap still follows the plate's jitter and slide
            // through its position.
            GUI.matrix = save;

            // the build's line on a torn paper scrap, dropping in under the plate
            if (!string.IsNullOrEmpty(c.Line))
            {
                float drop = calm ? 1f : S(0.12f, 0.4f, age);
                if (drop > 0f)
                {
                    GUIStyle ls = HudKit.Body(23, TextAnchor.MiddleCenter, true);
                    // Rich-text colour, size, bold and italic tags are stripped so the measured
                    // width matches the printed text.
                    string line = Markup.Replace(c.Line, "").Trim();
                    // The scrap is at least 420 px wide but never wider than 86% of the plate.
                    float lineW = Mathf.Min(pw * 0.86f, Mathf.Max(420f, HudKit.Width(line, ls) + 60f));
                    float lineH = Mathf.Max(54f, HudKit.Height(line, ls, lineW - 48f) + 24f);
                    Vector2 at = center + jitter + slide + new Vector2(10f, ph * 0.5f + lineH * 0.5f - 4f + (1f - drop) * -26f);
                    Rect scrap = new Rect(at.x - lineW * 0.5f, at.y - lineH * 0.5f, lineW, lineH);
                    GUI.matrix = save * CollectorCards.Turn(calm ? -1f : -1.5f, at);
                    float o = life * Mathf.Min(1f, drop * 2f);
                    UIKit.Fill(new Rect(scrap.x + 7f, scrap.y + 9f, scrap.width, scrap.height), A(Ink, 0.45f * o));
                    UIKit.Fill(new Rect(scrap.x, scrap.y + 6f, scrap.width, scrap.height - 6f), A(ComicTheme.Paper, o));
                    // The torn-edge seed comes from the title length, so each build gets a fixed
                    // tear that doesn't flicker from frame to frame.
                    ComicTheme.TornEdge(scrap.x, scrap.y - 5f, scrap.width, A(ComicTheme.Paper, o), (c.Title ?? "").Length * 0.137f);
                    ComicTheme.GrainIn(new Rect(scrap.x, scrap.y + 6f, scrap.width, scrap.height - 6f), A(ComicTheme.PaperShadow, 0.6f * o));
                    UIKit.Fill(new Rect(scrap.x, scrap.yMax - 3f, scrap.width, 3f), A(Ink, o));
                    Color prior = GUI.color;
                    GUI.color = A(Ink, o);
                    GUI.Label(new Rect(scrap.x + 24f, scrap.y + 8f, scrap.width - 48f, scrap.height - 10f), line, ls);
                    GUI.color = prior;
                    GUI.matrix = save;
                }
            }
        }

        // Poster lettering: an offset echo with its own ink outline, a two-ring ink
        // outline around the letters, then the fill on top.
        private static void BigLetters(Rect r, string text, GUIStyle style, Color fill, Color echo, float stroke)
        {
            // Labels are skipped when the text is empty or the fill is nearly transparent, which
            // saves the 37 calls per draw.
            if (string.IsNullOrEmpty(text) || fill.a <= 0.002f) { return; }
            Color prior = GUI.color;
            // The echo is offset diagonally by 1.6× the stroke. Its own ink ring is drawn first,
            // so the main outline sits over it.
            float off = stroke * 1.6f;
            GUI.color = A(Ink, fill.a);
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6f;
                GUI.Label(new Rect(r.x + off + Mathf.Cos(a) * stroke, r.y + off + Mathf.Sin(a) * stroke, r.width, r.height), text, style);
            }
            GUI.color = echo;
            GUI.Label(new Rect(r.x + off, r.y + off, r.width, r.height), text, style);
            GUI.color = A(Ink, fill.a);
            for (int ring = 1; ring <= 2; ring++)
            {
                float d = stroke * ring * 0.5f;
                for (int i = 0; i < 12; i++)
                {
                    // The second ring is turned half a step (15°) so its samples fall between the
                    // first ring's, which fills gaps on sharp corners.
                    float a = (i + ring * 0.5f) * Mathf.PI / 6f;
                    GUI.Label(new Rect(r.x + Mathf.Cos(a) * d, r.y + Mathf.Sin(a) * d, r.width, r.height), text, style);
                }
            }
            GUI.color = fill;
            GUI.Label(r, text, style);
            GUI.color = prior;
        }

        // The weapon's own glyph where it has one; otherwise an inked star in the build's colour.
        private static void Mark(Rect r, Card c, float t, float a)
        {
            // Only these four elements have a weapon glyph. Every other element falls back to the
            // star.
            if (c.Element == Element.Fire || c.Element == Element.Shock || c.Element == Element.Holy || c.Element == Element.Steel)
            {
                Color prior = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, a);
                ComicTheme.WeaponGlyph(r, c.Element, c.Skin, c.Color, t);
                GUI.color = prior;
                return;
            }
            Rect star = CollectorCards.Inset(r, r.width * 0.08f);
            ComicTheme.Tex(CollectorCards.Inset(star, -4f), ComicTheme.Star, A(Ink, a));
            ComicTheme.Tex(star, ComicTheme.Star, A(c.Color, a));
        }

        // -- the words ------------------------------------------------------------

        // Words popping up over the battle: each pops in on a starburst above its world
        // point, drifts up, and fades; big ones sit off to the side and live longer.
        private static void DrawWords(List<Word> words, float t, float w, float h, Camera cam, bool calm)
        {
            if (words == null || cam == null) { return; }
            for (int i = 0; i < words.Count; i++)
            {
                Word word = words[i];
                float age = t - word.Born;
                float span = word.Big ? 1.7f : 0.75f;
                // Words outside their lifetime, including ones born in the future, are skipped.
                if (age < 0f || age > span) { continue; }

                Vector3 sp = cam.WorldToScreenPoint(word.At);
                // A point behind the camera has negative depth and would project mirrored, so it
                // is dropped.
                if (sp.z <= 0f) { continue; }

                // The screen point is flipped from bottom-up screen space to top-down GUI space
                // and divided by the UI scale to match the GUI's units.
                Vector2 at = new Vector2(sp.x / UIKit.Scale, (Screen.height - sp.y) / UIKit.Scale);
                at += word.Big ? new Vector2(190f, -150f) : new Vector2(0f, -70f);
                at.y -= calm ? 0f : age * (word.Big ? 14f : 40f);
                float size = word.Big ? 84f : 50f;
                GUIStyle style = HudKit.Display(Mathf.RoundToInt(size), TextAnchor.MiddleCenter);
                float tw = HudKit.Width(word.Text, style);
                // The word is clamped so the whole word stays 40 px inside the sides. This assumes
                // the screen is wider than the word plus 80 px.
                at.x = Mathf.Clamp(at.x, tw * 0.5f + 40f, w - tw * 0.5f - 40f);
                // The word is also kept between the full-height letterbox bars, with a margin of
                // one font size, even while the bars are still animating.
                at.y = Mathf.Clamp(at.y, Bar + size, h - Bar - size);
                // Words grow from 20% to full size, overshooting a little, over 0.22 s.
                float scale = calm ? 1f : Mathf.LerpUnclamped(0.2f, 1f, Back(S(0f, 0.22f, age)));
                // Each word fades over the last 0.3 s of its span.
                float o = 1f - S(span - 0.3f, span, age);

                Matrix4x4 save = GUI.matrix;
                GUI.matrix = save * Matrix4x4.TRS(at,
                    Quaternion.Euler(0f, 0f, calm ? 0f : word.Tilt + 3f * Mathf.Sin(age * 9f)), new Vector3(scale, scale, 1f));
                float bw = tw + size * 1.2f;
                float bh = size * 2f;
                Rect burst = new Rect(-bw * 0.5f, -bh * 0.5f, bw, bh);
                Color back = word.Big ? ComicTheme.Yellow : ComicTheme.Paper;
                ComicTheme.Tex(CollectorCards.Inset(burst, -6f), ComicTheme.StarburstTex, A(Ink, o));
                ComicTheme.Tex(burst, ComicTheme.StarburstTex, A(back, o));
                Rect label = new Rect(-tw * 0.5f - 20f, -size * 0.75f, tw + 40f, size * 1.5f);
                if (word.Big)
                {
                    BigLetters(label, word.Text, style, A(ComicTheme.CatchRed, o), A(Ink, 0.5f * o), 4f);
                }
                else
                {
                    Color prior = GUI.color;
                    GUI.color = A(Ink, o);
                    GUI.Label(label, word.Text, style);
                    GUI.color = prior;
                }
                GUI.matrix = save;
            }
        }

        /// <summary>
        /// Only colour, size, bold and italic tags, opening or closing, are matched. Other
        /// angle-bracket text is kept.
        /// </summary>
        private static readonly Regex Markup = new Regex("</?(color|size|b|i)[^>]*>", RegexOptions.Compiled);
    }
}
