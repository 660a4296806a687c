/*
 * Draws collectible cards in a comic style with Unity's immediate-mode GUI: the full card front,
 * the art window alone, the card back with a charge effect, small collection tiles, and a few
 * overlays. Most public entry points return unless the event is Repaint, build their styles once,
 * copy the caller's alpha into the shared static fade, and reset fade to 1 when they finish. The
 * drawing helpers multiply every colour by fade through F, so one alpha value fades a whole
 * composition. Sizes are written in pixels for a reference width and multiplied by s, which is the
 * rect width divided by that reference. Finish tiers index fixed colour tables, and Mythic
 * computes a hue from time and position instead.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BrateNo
{
    /// Collector moments drawn as pop-art: ink bands, speed lines,
    /// halftone and daylight paper around the same real artwork.
    public static class ComicCollector
    {
        /// <summary>
        /// Main finish colours, indexed by the integer value of CardFinish. Every lookup of the
        /// form Finish[(int)f] depends on that value staying inside these four entries.
        /// </summary>
        private static readonly Color[] Finish =
        {
            Hex(0xD8CBA8), Hex(0x9FE4F0), Hex(0xFFC23D), Hex(0xE9B8FF),
        };
        /// <summary>
        /// Darker companions to Finish, using the same index. PaperPanel uses them for the offset
        /// shadow behind the card name on non-Mythic cards.
        /// </summary>
        private static readonly Color[] FinishDeep =
        {
            Hex(0x8C7F62), Hex(0x3E9FB5), Hex(0xB8801A), Hex(0x8E4FC2),
        };
        private static readonly Color GoldTrim = Hex(0xFFE9A8);
        private static readonly Color GoldGlint = Hex(0xFFD98A);
        private static readonly Color Red = Hex(0xE8483B);
        private static readonly Color Blue = Hex(0x59B3FF);
        private static readonly Color Violet = Hex(0x3B1E66);
        private static readonly Color VioletLight = Hex(0x8C5CD6);
        /// <summary>
        /// Shared alpha multiplier that F applies to every helper's colour. Each public draw sets
        /// it to the caller's alpha and puts it back to 1 at the end, so nested helper calls need
        /// no alpha parameter.
        /// </summary>
        private static float fade = 1f;
        private static Color Ink => ComicTheme.Ink;
        private static Color Paper => ComicTheme.Paper;
        private static Color PaperShadow => ComicTheme.PaperShadow;
        /// <summary>
        /// When reduced motion is on, every time-driven offset below is replaced by a constant,
        /// which freezes scrolling textures and hue cycling.
        /// </summary>
        private static bool Calm => GameSettings.ReducedMotion;

        // Frame grammar shared by masthead, frame and paper panel so the card
        // reads as one body: outer ink edge, colour band, ink rule, paper with
        // a torn boundary. Sizes are in card pixels at unit scale.
        private const float Outer = 4f;
        private const float Band = 7f;
        private const float Rule = 2f;
        /// <summary>
        /// 13 equals Outer + Band + Rule (4 + 7 + 2), so content inset by Edge starts right inside
        /// the inner ink rule that Frame draws.
        /// </summary>
        private const float Edge = 13f;
        private const float Mast = 36f;
        private const float ArtH = 280f;
        private const float Pad = 16f;
        private const float PaperTop = 18f;

        /// <summary>
        /// Splits a packed 0xRRGGBB integer into 0–1 channels with alpha 1. For example, 0xFF8000
        /// becomes (1, 0.502, 0).
        /// </summary>
        private static Color Hex(int rgb)
        {
            return new Color(
                ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }
        /// <summary>
        /// Scales an existing alpha instead of replacing it, so A(A(c, 0.5), 0.5) gives a quarter
        /// of c's alpha.
        /// </summary>
        private static Color A(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);
        // Every component below threads the flourish fade through here — a
        // re-skinned draw method that skips it breaks the acknowledgment.
        private static Color F(Color c) => new Color(c.r, c.g, c.b, c.a * fade);

        /// <summary>
        /// Runs when the runtime starts up, before the first scene loads. Clearing title makes
        /// EnsureStyles rebuild every style on the next draw, and clearing meters drops parses
        /// cached in an earlier play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            title = null;
            meters.Clear();
        }

        private static GUIStyle title, ribbon, chip, badge, badgeSmall, sticker,
            sub, flavor, meter, mini, number;

        /// <summary>
        /// Uses title as the marker for whether the styles are built, so all of them are created
        /// together on first use. Each style is a copy of a shared theme style, because this class
        /// changes fontSize on its copies every frame and those changes must not leak back into the
        /// theme.
        /// </summary>
        private static void EnsureStyles()
        {
            if (title != null) return;
            ComicTheme.EnsureStyles();
            title = new GUIStyle(ComicTheme.Title) { wordWrap = false };
            ribbon = new GUIStyle(ComicTheme.Ribbon);
            chip = new GUIStyle(ComicTheme.Chip);
            badge = new GUIStyle(ComicTheme.Badge);
            badgeSmall = new GUIStyle(ComicTheme.BadgeSmall);
            sticker = new GUIStyle(ComicTheme.Sticker);
            number = new GUIStyle(ComicTheme.BadgeSmall);
            sub = new GUIStyle(UIKit.Label)
            {
                fontSize = 19, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, wordWrap = false,
                clipping = TextClipping.Overflow, richText = false,
            };
            flavor = new GUIStyle(UIKit.Label)
            {
                fontSize = 17, alignment = TextAnchor.UpperLeft, wordWrap = true,
                clipping = TextClipping.Overflow, richText = false,
            };
            meter = new GUIStyle(UIKit.Label)
            {
                fontSize = 12, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, wordWrap = false,
                clipping = TextClipping.Overflow, richText = false,
            };
            mini = new GUIStyle(UIKit.Label)
            {
                fontSize = 12, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter, wordWrap = true,
                clipping = TextClipping.Overflow, richText = false,
            };
        }

        /// <summary>
        /// Scales a font size and keeps it at 8 or more. Px(32, 0.75) gives 24, while Px(12, 0.5)
        /// gives 6 and is raised to 8.
        /// </summary>
        private static int Px(float size, float s)
        {
            return Mathf.Max(8, Mathf.RoundToInt(size * s));
        }

        private static void Text(Rect r, string s, GUIStyle st, Color c)
        {
            ComicTheme.Label(r, s, st, F(c));
        }
        private static void Fill(Rect r, Color c) => UIKit.Fill(r, F(c));

        /// <summary>
        /// Fills the whole rect with ink, then fills an inset rect with the fill colour. When the
        /// border is 0 and the fill is Ink, the second fill is skipped, which leaves one solid ink
        /// block.
        /// </summary>
        private static void Plate(Rect r, Color fill, float border)
        {
            UIKit.Fill(r, F(Ink));
            if (border > 0 || fill != Ink) UIKit.Fill(CollectorCards.Inset(r, border), F(fill));
        }

        private static void Disc(Vector2 c, float radius, Color col)
        {
            ComicTheme.Disc(c, radius, F(col));
        }

        /// <summary>
        /// Draws an ink disc with a smaller fill disc on top, so the visible rim is rim pixels
        /// thick.
        /// </summary>
        private static void InkDisc(Vector2 c, float radius, Color fill, float rim)
        {
            Disc(c, radius, Ink);
            Disc(c, radius - rim, fill);
        }

        private static void Diamond(Vector2 c, float size, Color col)
        { CollectorCards.Diamond(c, size, F(col)); }

        private static void Tex(Rect r, Texture tex, Rect uv, Color c)
        {
            CollectorCards.Tex(r, tex, uv, F(c));
        }

        /// <summary>
        /// Draws the starburst texture grown by rim in ink first, then the fill colour at the real
        /// size on top, which gives the burst an ink outline.
        /// </summary>
        private static void Starburst(Rect r, Color fill, float rim)
        {
            ComicTheme.Tex(CollectorCards.Inset(r, -rim), ComicTheme.StarburstTex, F(Ink));
            ComicTheme.Tex(r, ComicTheme.StarburstTex, F(fill));
        }

        /// <summary>
        /// Draws a tear strip 20·s tall. The texture repeats every 128 card pixels: at s = 1 a
        /// 374-wide strip shows about 2.92 repeats. Clamping s to at least 0.35 keeps small cards
        /// from packing in so many repeats that the tear turns to noise. The phase shifts where the
        /// pattern starts.
        /// </summary>
        private static void TornEdge(float x, float y, float width, Color c, float phase, float s)
        {
            CollectorCards.Tex(new Rect(x, y, width, 20f * s),
                ComicTheme.Torn,
                new Rect(phase, 0f, width / (128f * Mathf.Max(s, 0.35f)), 1f),
                F(c));
        }

        // Mythic cycles hue; every other finish has one fixed colour.
        public static Color FinishColor(CardFinish f, float t = 0f, float along = 0f)
        {
            // Non-Mythic finishes ignore t and along. The Mythic hue is along plus 0.08·t, wrapped
            // into 0–1, with saturation 0.42. For example, along 0.25 at t = 5 gives hue 0.65, and
            // one full cycle takes 12.5 units of t.
            if (f != CardFinish.Mythic) return Finish[(int)f];
            return Color.HSVToRGB(Mathf.Repeat(along + (Calm ? 0f : t * 0.08f), 1f), 0.42f, 1f);
        }

        // alpha fades the whole full card — the finish flourish's acknowledgment.
        // count folds repeats into the paper panel ("×3"), like sticker albums.
        public static void Draw(Rect r, Collectible c, CardFinish f, float t, float alpha = 1f, int count = 0)
        {
            // Drawing only happens during Repaint. A null card or an alpha of zero or less draws
            // nothing and leaves fade untouched.
            if (c == null || alpha <= 0f || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            // The layout is written for a 400-pixel-wide card. At width 200, s = 0.5, so the
            // masthead is 18 tall and the art is 140 tall.
            float s = r.width / 400f;

            // Deck-edge shadow, hard.
            UIKit.Fill(new Rect(r.x + 7f * s, r.y + 9f * s, r.width, r.height),
                new Color(0f, 0f, 0f, 0.45f * alpha));

            // Ink edge.
            Fill(r, Ink);
            Rect edge = CollectorCards.Inset(r, Edge * s);

            Rect mast = new Rect(edge.x, edge.y, edge.width, Mast * s);
            Rect art = new Rect(edge.x, mast.yMax, edge.width, ArtH * s);
            // The paper panel takes whatever height the inset edge rect leaves below the masthead
            // and art, so a taller card gets a taller panel and the art keeps its size.
            Rect panel = new Rect(edge.x, art.yMax, edge.width, edge.yMax - art.yMax);

            // Art window.
            ArtWindow(art, c, f, t, s, false);

            // Masthead.
            Masthead(mast, c, f, t, s);

            // Paper panel.
            PaperPanel(panel, c, f, t, s, count);

            // Sheen sweep across the whole card above common.
            if (f != CardFinish.Common)
            {
                Rect full = r;
                // The UV height is scaled by the card's aspect ratio so the sheen texture is not
                // stretched. Its x offset scrolls with time unless Calm is on. Legendary gets
                // alpha 0.2, Shiny 0.14, and the remaining non-Common finishes 0.18.
                Tex(full, CardArt.Sheen,
                    new Rect(Calm ? 0.2f : -t * 0.3f, 0f, 0.8f, 0.8f * r.height / r.width),
                    A(Color.white, f == CardFinish.Legendary ? 0.2f : f == CardFinish.Shiny ? 0.14f : 0.18f));
            }
            // Frame is drawn after the sheen so the border keeps solid colours over the wash.
            Frame(r, f, t, s);

            // The plate is drawn last so it sits on top of the frame. It straddles the bottom edge
            // of the card.
            EdgePlate(r, s, "COLLECTOR  CARD");
            fade = 1f;
        }

        // Holo texture laid along the four sides of a band.
        private static void FoilFrame(Rect r, float thick, float t, float a)
        {
            // Frozen at 0 under Calm. Otherwise the foil drifts 0.06 UV per unit of t.
            float ph = Calm ? 0f : t * 0.06f;
            // The top and bottom strips cover the full width. The side strips fit between them, so
            // the corners are not drawn twice.
            foreach (Rect b in new[]
            {
                new Rect(r.x, r.y, r.width, thick),
                new Rect(r.x, r.yMax - thick, r.width, thick),
                new Rect(r.x, r.y + thick, thick, r.height - 2f * thick),
                new Rect(r.xMax - thick, r.y + thick, thick, r.height - 2f * thick),
            })
                Tex(b, CardArt.Holo,
                    new Rect(ph + (b.x - r.x) / 220f, -(b.y - r.y) / 220f, b.width / 220f, b.height / 220f),
                    A(Color.white, a));
        }

        // Per-slice hues roll along the border. Side math stays in world order
        // (top→right→bottom→left) so parameterization and the dir switch agree.
        private static void RainbowFrame(Rect r, float t, float thick)
        {
            const int SEG = 20;
            // The perimeter turns each slice's distance along the border into a 0–1 hue position.
            // On a 400×600 band it is 2000, and the right side starts at 400/2000 = 0.2.
            float per = 2f * (r.width + r.height);
            void Side(Rect side, float from, float len, int dir)
            {
                for (int i = 0; i < SEG; i++)
                {
                    float p0 = i / (float)SEG, p1 = (i + 1) / (float)SEG;
                    // The hue comes from the slice midpoint. For top slice 0, the midpoint is
                    // 0.025 of 400 px, giving 10/2000 = 0.005 along the perimeter.
                    Color col = FinishColor(CardFinish.Mythic, t, (from + len * (p0 + p1) * 0.5f) / per);
                    // dir sets the direction slices are laid out: 0 goes left to right, 1 top to
                    // bottom, 2 right to left, 3 bottom to top. With these, the hue runs clockwise
                    // without a jump at the corners. The extra 0.5 pixel on each slice hides seams
                    // between neighbouring slices.
                    switch (dir)
                    {
                        case 0: Fill(new Rect(side.x + side.width * p0, side.y,
                            side.width * (p1 - p0) + 0.5f, side.height), col); break;
                        case 1: Fill(new Rect(side.x, side.y + side.height * p0,
                            side.width, side.height * (p1 - p0) + 0.5f), col); break;
                        case 2: Fill(new Rect(side.x + side.width * (1 - p1), side.y,
                            side.width * (p1 - p0) + 0.5f, side.height), col); break;
                        default: Fill(new Rect(side.x, side.y + side.height * (1 - p1),
                            side.width, side.height * (p1 - p0) + 0.5f), col); break;
                    }
                }
            }
            Side(new Rect(r.x, r.y, r.width, thick), 0f, r.width, 0);
            // The side strips are shortened by thick at both ends so they do not overlap the top
            // and bottom strips. Their perimeter length still uses the full r.height.
            Side(new Rect(r.xMax - thick, r.y + thick, thick, r.height - 2f * thick),
                r.width, r.height, 1);
            Side(new Rect(r.x, r.yMax - thick, r.width, thick), r.width + r.height, r.width, 2);
            Side(new Rect(r.x, r.y + thick, thick, r.height - 2f * thick),
                2f * r.width + r.height, r.height, 3);
        }

        private static void Frame(Rect c, CardFinish f, float t, float s)
        {
            // Outer ink line.
            UIKit.Frame(c, F(Ink), Outer * s);

            // Finish band.
            Rect band = CollectorCards.Inset(c, Outer * s);
            // Mythic gets a rolling rainbow. The other finishes get a flat band in their Finish
            // colour.
            if (f == CardFinish.Mythic) RainbowFrame(band, t, Band * s);
            else UIKit.Frame(band, F(Finish[(int)f]), Band * s);

            // Shine on the metal finishes. A constant finish colour does not
            // move — it has to move through the surface material instead.
            if (f == CardFinish.Shiny) FoilFrame(band, Band * s, t, 0.55f);
            // Legendary adds a thin gold line partway into the band, at least 1 pixel wide.
            if (f == CardFinish.Legendary)
                UIKit.Frame(CollectorCards.Inset(band, Band * 0.45f * s), F(GoldTrim), Mathf.Max(1f, 1.2f * s));

            // Specular top edge.
            Fill(new Rect(band.x, band.y, band.width, Mathf.Max(1f, 2f * s)), A(Color.white, 0.35f));

            // Inner ink rule with a diamond at each corner.
            Rect rule = CollectorCards.Inset(band, Band * s);
            UIKit.Frame(rule, F(Ink), Mathf.Max(1f, Rule * s));
            // The corner diamonds reuse the PaperTop size, 18 card pixels, centred on the corners
            // of the inner rule.
            float d = PaperTop * s;
            foreach (Vector2 v in new[]
            {
                new Vector2(rule.x, rule.y), new Vector2(rule.xMax, rule.y),
                new Vector2(rule.x, rule.yMax), new Vector2(rule.xMax, rule.yMax),
            }) Diamond(v, d, Ink);

            if (f == CardFinish.Legendary)
            {
                // Gold corner ornaments outside the frame.
                foreach (Vector2 v in new[]
                {
                    new Vector2(c.x + 6f * s, c.y + 6f * s), new Vector2(c.xMax - 6f * s, c.y + 6f * s),
                    new Vector2(c.x + 6f * s, c.yMax - 6f * s), new Vector2(c.xMax - 6f * s, c.yMax - 6f * s),
                })
                {
                    // Each ornament stacks three diamonds: an ink base, a gold body using
                    // Finish[2], and a small white glint nudged up and left.
                    Diamond(v, 20f * s, Ink);
                    Diamond(v, 13f * s, Finish[2]);
                    Diamond(new Vector2(v.x - 1.5f * s, v.y - 1.5f * s), 5f * s,
                        A(Color.white, 0.85f));
                }
            }
            if (f == CardFinish.Mythic)
            {
                // Twinkle stars just outside the corners.
                for (int i = 0; i < 4; i++)
                {
                    // For i = 0..3, even i goes to the left side and odd i to the right; i < 2
                    // goes to the top and the rest to the bottom. The four stars land 4·s
                    // outside... inside the card's corners and are phased a quarter hue apart.
                    Vector2 v = new Vector2(i % 2 == 0 ? c.x + 4f * s : c.xMax - 4f * s,
                        i < 2 ? c.y + 4f * s : c.yMax - 4f * s);
                    float sz = 30f * s;
                    Starburst(new Rect(v.x - sz * 0.5f, v.y - sz * 0.5f, sz, sz),
                        FinishColor(CardFinish.Mythic, t, i * 0.25f), 2.5f * s);
                }
            }
        }

        private static void Masthead(Rect m, Collectible c, CardFinish f, float t, float s)
        {
            if (f == CardFinish.Mythic)
            {
                // Sixteen strips span only half a hue cycle (along 0 to about 0.47) and are
                // lightened 25% toward white, so the masthead shows a softer gradient than the
                // frame.
                for (int i = 0; i < 16; i++)
                    Fill(new Rect(m.x + m.width * i / 16f, m.y, m.width / 16 + 0.5f, m.height),
                        Color.Lerp(FinishColor(f, t, i / 16f * 0.5f), Color.white, 0.25f));
            }
            else Fill(m, Finish[(int)f]);
            if (f == CardFinish.Shiny)
                Tex(m, CardArt.Holo,
                    new Rect(Calm ? 0f : t * 0.06f, 0f, m.width / 220f, m.height / 220f),
                    A(Color.white, 0.45f));
            // A white fade over the top 60% of the masthead gives it a glossy highlight. A 3·s ink
            // rule then closes its bottom edge.
            UIKit.Fade(new Rect(m.x, m.y, m.width, m.height * 0.6f), UIKit.Side.Top, F(A(Color.white, 0.22f)));
            Fill(new Rect(m.x, m.yMax - 3f * s, m.width, 3f * s), Ink);

            // Category chip, top right.
            string cat = Collectibles.CategoryName(c.Category);
            chip.fontSize = Px(13f, s);
            // The chip width is the category text's width plus 34·s, which leaves room for the
            // accent dot on its left and padding.
            float catW = ComicTheme.Width(cat, chip) + 34f * s;
            Rect catRect = new Rect(m.xMax - 8f * s - catW, m.y + 6f * s, catW, 22f * s);

            // A solid ink chip on every finish.
            Plate(catRect, Ink, 0f);
            InkDisc(new Vector2(catRect.x + 13f * s, catRect.center.y), 7f * s, c.Accent, 2f * s);
            Text(new Rect(catRect.x + 22f * s, catRect.y, catW - 26f * s, catRect.height), cat, chip, Paper);

            // Finish ribbon in ink, fitted to the space left of the chip.
            string finish = Collectibles.FinishName(f);
            // The finish name gets the width between the masthead's left edge and the chip, minus
            // 18·s. Fit is given a size range from Px(22) down to Px(11).
            ComicTheme.Fit(ribbon, finish, catRect.x - m.x - 18f * s, Px(22, s), Px(11, s));
            Text(new Rect(m.x + 10f * s, m.y, m.width, m.height - 2f * s), finish, ribbon, Ink);
        }

        private static void ArtWindow(Rect a, Collectible c, CardFinish f, float t, float s, bool silhouette)
        {
            // A silhouette ignores the card's accent and uses a grey halfway between paper shadow
            // and ink. Its background is only 20% away from ink instead of 42%, so locked art
            // stays dark.
            Color artBase = silhouette ? Color.Lerp(PaperShadow, Ink, 0.5f) : c.Accent;
            Fill(a, Color.Lerp(Ink, artBase, silhouette ? 0.2f : 0.42f));
            if (f == CardFinish.Mythic && !silhouette)
                Tex(a, CardArt.Stars,
                    new Rect(Calm ? 0f : t * 0.01f, Calm ? 0f : t * 0.004f, a.width / 140f, a.height / 140f),
                    A(Color.white, 0.9f));

            // Speed-line burst behind the subject.
            Vector2 bc = new Vector2(a.center.x, a.y + a.height * 0.58f);
            // Speed lines radiate from 58% of the way down the window. Legendary, and any finish
            // ordered after it, get a wider radius (1.9 × width) and stronger lines.
            ComicTheme.BurstIn(a, bc,
                a.width * (f >= CardFinish.Legendary ? 1.9f : 1.6f),
                F(A(Color.Lerp(artBase, Color.white, 0.35f),
                    silhouette ? 0.12f : f >= CardFinish.Legendary ? 0.42f : 0.3f)));

            // Halftone dust across the window.
            ComicTheme.Tex(a, ComicTheme.Halftone,
                F(A(Color.Lerp(artBase, Color.white, 0.55f), silhouette ? 0.18f : 0.42f)));

            // The subject goes above the background layers and below the holo stripe and vignette,
            // so those two shade the subject as well.
            Subject(a, c, s, silhouette);

            // Holo stripe on the art of every finish above common.
            if (!silhouette && f != CardFinish.Common)
            {
                // Legendary gets a gold glint at 0.34, Shiny a white one at 0.42, and the other
                // finishes above Common 0.55.
                Color g = f == CardFinish.Legendary ? GoldGlint : Color.white;
                Tex(a, CardArt.Holo,
                    new Rect(Calm ? 0f : t * 0.12f, Calm ? 0f : t * 0.05f, a.width / 260f, a.height / 260f),
                    A(g, f == CardFinish.Legendary ? 0.34f : f == CardFinish.Shiny ? 0.42f : 0.55f));
            }
            UIKit.Vignette(a, F(A(Ink, 0.5f)));
        }

        private static void Subject(Rect a, Collectible c, float s, bool silhouette)
        {
            Texture art = CardArt.Get(c);
            // Without art, the initials emblem stands in for it. Silhouettes show it at 30% alpha.
            if (art == null) { Emblem(a, c, s, silhouette ? 0.3f : 1f); return; }

            float w = 3f * s; // ink outline offset
            // Full-bleed art is scaled and cropped to cover the whole window. A silhouette of such
            // art becomes a question mark, since its shape would fill the window.
            if (CardArt.Fills(c))
            {
                // Full-bleed in its window.
                if (silhouette) { Question(a); return; }
                // GUI.color is saved and restored around the draw, because DrawTexture tints with
                // it and later GUI drawing would otherwise pick up the faded white.
                Color gc = GUI.color;
                GUI.color = F(Color.white);
                GUI.DrawTexture(a, art, ScaleMode.ScaleAndCrop);
                GUI.color = gc;
                return;
            }
            // An item with ItemId at or below zero counts as a glyph. It gets less padding (8%
            // instead of 17%) and no ink outline.
            bool glyph = c.Category == CardCategory.Item && c.ItemId <= 0;
            Rect ir;
            if (c.Category == CardCategory.Hero || c.Category == CardCategory.Boss)
            {
                // Foot on the band: their masses catch the line they stand on.
                float ar = (float)art.width / Mathf.Max(1, art.height);
                // ih becomes the drawn width: the smaller of 98% of the window width and the width
                // that 96% of the window height gives at this aspect. iw is the matching height.
                // The rect is centred horizontally, and its bottom sits 4·s below the window's
                // bottom so the figure stands on the band.
                float ih = Mathf.Min(a.width * 0.98f, a.height * 0.96f * ar);
                float iw = ih / ar;
                ir = new Rect(a.center.x - ih * 0.5f, a.yMax - iw + 4f * s, ih, iw);
            }
            else
            {
                float pad = a.width * (glyph ? 0.08f : 0.17f);
                ir = CollectorCards.Inset(a, pad);
            }
            // Silhouettes and glyphs are drawn without an outline offset.
            Inked(ir, art, silhouette || glyph ? 0f : w, silhouette);
        }

        // GUI.color tints multiply the color they draw; alpha does fade silhouettes.
        private static void Inked(Rect r, Texture tex, float w, bool silhouette)
        {
            Color gc = GUI.color;
            if (w > 0f)
            {
                GUI.color = F(Ink);
                // The outline comes from drawing the texture eight times in ink, offset by w at
                // 45° steps. The texture's own alpha forms the shape, and the final full draw
                // covers the middle.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI * 0.25f;
                    GUI.DrawTexture(new Rect(r.x + Mathf.Cos(a) * w, r.y + Mathf.Sin(a) * w,
                        r.width, r.height), tex, ScaleMode.ScaleToFit);
                }
            }
            // A silhouette keeps the texture's alpha shape but is tinted near-solid ink.
            GUI.color = silhouette ? F(A(Ink, 0.9f)) : F(Color.white);
            GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
            GUI.color = gc;
        }

        private static void Question(Rect a)
        {
            // The question mark is sized to 60% of the window height, with a floor of 10.
            badge.fontSize = Mathf.Max(10, Mathf.RoundToInt(a.height * 0.6f));
            Text(new Rect(a.x, a.y + a.height * 0.04f, a.width, a.height), "?", badge, A(Ink, 0.85f));
        }

        private static void Emblem(Rect a, Collectible c, float s, float alpha)
        {
            Vector2 ec = new Vector2(a.center.x, a.y + a.height * 0.52f);
            // The disc radius is 30% of the window's shorter side. The accent disc is 4·s smaller,
            // which leaves an ink rim. The initials are set at 90% of the radius.
            float r = Mathf.Min(a.width, a.height) * 0.30f;
            Disc(ec, r, A(Ink, alpha));
            Disc(ec, r - 4f * s, A(c.Accent, alpha));
            badge.fontSize = Mathf.Max(10, Mathf.RoundToInt(r * 0.9f));
            Text(new Rect(ec.x - r, ec.y - r, r * 2, r * 2), c.Initials, badge, A(Ink, alpha));
        }

        // Numbered badge: ink-rimmed yellow disc (gold on legendary), or a
        // rainbow ring of dots around a paper core on mythic.
        private static void NumberBadge(Vector2 ce, int n, CardFinish f, float t, float s)
        {
            // The badge radius is 27·s. A 45% ink disc offset down and right serves as a drop
            // shadow.
            float br = 27f * s;
            Disc(new Vector2(ce.x + 3f * s, ce.y + 4f * s), br, A(Ink, 0.45f));
            if (f == CardFinish.Mythic)
            {
                Disc(ce, br + 1f, Ink);
                for (int i = 0; i < 18; i++)
                {
                    // Eighteen dots sit evenly on a circle of radius br − 4.5·s. Unless Calm is
                    // on, the ring turns 0.6 radians per unit of t, and each dot keeps its own hue
                    // position i/18.
                    float aa = i / 18f * Mathf.PI * 2f + (Calm ? 0f : t * 0.6f);
                    Disc(new Vector2(ce.x + Mathf.Cos(aa) * (br - 4.5f * s),
                        ce.y + Mathf.Sin(aa) * (br - 4.5f * s)), 4.2f * s,
                        FinishColor(f, t, (float)i / 18));
                }
                // An ink disc and then a paper disc cover the inner part of the dot ring, which
                // leaves a paper core for the number.
                Disc(ce, br - 8.5f * s, Ink);
                Disc(ce, br - 10.5f * s, Paper);
            }
            else
            {
                InkDisc(ce, br, f == CardFinish.Legendary ? Finish[2] : ComicTheme.Yellow, 3f * s);
                if (f == CardFinish.Legendary)
                {
                    Disc(ce, br - 6f * s, GoldTrim);
                    Disc(ce, br - 7.5f * s, Finish[2]);
                }
            }
            badgeSmall.fontSize = Px(11f, s);
            Text(new Rect(ce.x - br, ce.y - 19f * s, br * 2, 14f * s), "NO.", badgeSmall, Ink);
            badge.fontSize = Px(24f, s);
            // The number is zero-padded to at least two digits: 7 shows as "07", and 123 stays
            // "123".
            Text(new Rect(ce.x - br, ce.y - 7f * s, br * 2, 26f * s), n.ToString("00"), badge, Ink);
        }

        // The format for a meter line: four NAME n pairs starting at column 0.
        // Anything else is drawn as plain stats text.
        private static readonly Regex MeterLine = new Regex(@"^([A-Z]+) (\d) +([A-Z]+) (\d) +([A-Z]+) (\d) +([A-Z]+) (\d)$", RegexOptions.Compiled);
        /// <summary>
        /// Caches parsed meters by card key. A failed parse is cached as null, so cards with plain
        /// stats text also skip the regex after their first draw.
        /// </summary>
        private static readonly Dictionary<string, (string, int)[]> meters = new Dictionary<string, (string, int)[]>();

        // Meter lines parsed once per card — draws run every frame of every
        // reveal, so the result is cached by the card's key.
        private static (string, int)[] Meters(Collectible c)
        {
            if (meters.TryGetValue(c.Key, out var parsed)) return parsed;
            // A null Stats is treated as empty, and surrounding spaces are trimmed before
            // matching. For example, "ATK 3  DEF 4 SPD 2 LUK 5" gives four pairs. Each value is
            // one digit, taken as its character minus '0'.
            var m = MeterLine.Match((c.Stats ?? "").Trim());
            if (m.Success)
            {
                parsed = new (string, int)[4];
                for (int i = 0; i < 4; i++)
                    parsed[i] = (m.Groups[1 + i * 2].Value, m.Groups[2 + i * 2].Value[0] - '0');
            }
            // parsed is still null here when the match failed, and that null is what gets stored.
            return meters[c.Key] = parsed;
        }

        private static void PaperPanel(Rect p, Collectible c, CardFinish f, float t, float s, int count)
        {
            // The tear phase comes from the card number, so a card always tears the same way.
            float phase = Mathf.Repeat(c.Number * 0.137f, 1f);
            // Paper with a torn boundary above it.
            Fill(new Rect(p.x, p.y + 6f * s, p.width, p.height - 6f * s), Paper);
            // The shadow strip starts Edge·s above the panel and the paper strip 10·s above it, so
            // about 3·s of shadow shows under the tear.
            TornEdge(p.x, p.y - Edge * s, p.width, PaperShadow, phase, s); // shade under the tear
            TornEdge(p.x, p.y - 10f * s, p.width, Paper, phase, s); // the tear itself
            ComicTheme.GrainIn(new Rect(p.x, p.y + 6f * s, p.width, p.height - 6f * s),
                F(A(PaperShadow, 0.6f)));
            if (f == CardFinish.Legendary)
                Tex(p, CardArt.Sheen, new Rect(0.2f, 0f, 1.2f, 1.2f * p.height / p.width), A(Hex(0xFFE29A), 0.25f));

            float px = p.x + Pad * s;
            // pw removes Pad on both sides, 32 card pixels in total.
            float pw = p.width - 32f * s;
            float ty = p.y + PaperTop * s;
            Color fc = f == CardFinish.Mythic ? FinishColor(f, t, 0.6f) : FinishDeep[(int)f];
            // The name gets pw − 66·s, which keeps it clear of the number badge on the right.
            ComicTheme.Fit(title, c.Name, pw - 66f * s, Px(32f, s), Px(20f, s));
            Rect namer = new Rect(px, ty, pw - 66f * s, 44f * s);
            Text(new Rect(namer.x + 2.5f * s, namer.y + 2.5f * s, namer.width, namer.height),
                c.Name, title, A(fc, 0.9f)); // offset shadow in the finish colour
            Text(namer, c.Name, title, Ink);

            // The badge centre sits Pad plus its own 27·s radius in from the right, so its rim
            // lines up with the text padding.
            NumberBadge(new Vector2(p.xMax - Pad * s - 27f * s, ty + 20f * s), c.Number, f, t, s);
            // ty advances down the panel in fixed steps: 48 after the name, 9 after the rule, 29
            // after the subtitle, then 34 for meters or 28 for the stats line.
            ty += 48f * s;

            Fill(new Rect(px, ty, pw, 3f * s), Ink);
            ty += 9f * s;
            ComicTheme.Fit(sub, c.Subtitle, pw, Px(19f, s), Px(13f, s));
            Text(new Rect(px, ty, pw, 26f * s), c.Subtitle, sub, Ink);
            ty += 29f * s;

            var meters = Meters(c);
            if (meters != null)
            {
                // Four labelled meters.
                float seg = pw / 4f;
                meter.fontSize = Px(12f, s);
                for (int i = 0; i < 4; i++)
                {
                    float mx = px + i * seg;
                    Text(new Rect(mx, ty, seg, 14f * s), meters[i].Item1, meter, ComicTheme.Muted);
                    for (int k = 0; k < 5; k++)
                    {
                        // A dot is lit when k is below the meter's value. So 0 leaves all five as
                        // paper, and any value of 5 to 9 lights all five.
                        Rect dot = new Rect(mx + k * 12.5f * s, ty + 15f * s, 10f * s, 10f * s);
                        Fill(dot, Ink);
                        // Unlit dots are paper.
                        Fill(CollectorCards.Inset(dot, 1.8f * s), k < meters[i].Item2
                            ? Color.Lerp(c.Accent, Ink, 0.12f) : Paper);
                    }
                }
                ty += 34f * s;
            }
            else
            {
                ComicTheme.Fit(sticker, c.Stats, pw - 22f * s, Px(13, s), Px(10, s));
                Diamond(new Vector2(px + 8f * s, ty + 10f * s), 14f * s, Ink);
                Diamond(new Vector2(px + 8f * s, ty + 10f * s), 8f * s, c.Accent);
                Text(new Rect(px + 21f * s, ty, pw - 21f * s, 20f * s),
                    c.Stats, sticker, Ink);
                ty += 28f * s;
            }

            // The footer line is fixed 28·s above the panel bottom, and the flavor text gets the
            // space between ty and that line.
            float fy = p.yMax - 28f * s;
            flavor.fontSize = Px(17, s);
            // If the flavor text does not fit at size 17, it is drawn once at 15. There is no
            // smaller step, so longer text can still spill past fy.
            if (ComicTheme.Height(c.Flavor, flavor, pw) > fy - ty) flavor.fontSize = Px(15, s);
            Text(new Rect(px, ty, pw, fy - ty), c.Flavor, flavor, ComicTheme.Muted);

            sticker.fontSize = Px(11, s);
            Text(new Rect(px, fy, pw, PaperTop * s),
                count > 1 ? $"VELRALIA  ·  SERIES I  ·  ×{count}" : "VELRALIA  ·  SERIES I",
                sticker, ComicTheme.Muted);
            // Draws one diamond more than the finish's integer value, placed right to left 17·s
            // apart. Common cards get a single diamond in paper shadow.
            for (int i = 0; i <= (int)f; i++)
            {
                Vector2 v = new Vector2(p.xMax - Pad * s - 7f * s - i * 17f * s, fy + 9f * s);
                Diamond(v, Pad * s, Ink);
                Diamond(v, 9.5f * s, f == CardFinish.Common ? PaperShadow : FinishColor(f, t, i * 0.2f));
            }
        }

        private static void EdgePlate(Rect c, float s, string text)
        {
            chip.fontSize = Px(12f, s);
            // The plate is as wide as the text plus 26·s and centred on the card. Its top is
            // Edge·s above the bottom, and its 24·s height runs below the card's edge.
            float w = ComicTheme.Width(text, chip) + 26f * s;
            // Flush with the band rather than floating off the corner.
            Rect r = new Rect(c.center.x - w * 0.5f, c.yMax - Edge * s, w, 24f * s);
            Fill(new Rect(r.x + 3f * s, r.y + 4f * s, r.width, r.height), A(Ink, 0.55f));
            Plate(r, Ink, 0f);
            // Yellow highlight along the top of the plate.
            Fill(new Rect(r.x + 3f * s, r.y + 3f * s, r.width - 6f * s, Mathf.Max(1f, 1.5f * s)),
                A(ComicTheme.Yellow, 0.9f));
            Text(new Rect(r.x, r.y + 1f * s, r.width, r.height), text, chip, Paper);
        }

        // Just the framed art window — no paper panel, frame, or masthead.
        public static void DrawArt(Rect art, Collectible c, float t, float alpha, bool silhouette)
        {
            if (c == null || alpha <= 0f || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            // 374 is 400 less twice Edge. At the same s, art drawn here matches the art window
            // inside Draw.
            float s = art.width / 374f;
            Fill(CollectorCards.Inset(art, -3f * s), Ink); // the window's ink mat
            // Common is always passed here, so this view never gets the Mythic stars or the holo
            // stripe.
            ArtWindow(art, c, CardFinish.Common, t, s, silhouette);
            fade = 1f;
        }

        // Back alphas travel through `fade` like Draw's.
        public static void DrawBack(Rect r, float t, float charge, float alpha = 1f)
        {
            // The back needs no collectible, so only the event type and alpha are checked.
            if (alpha <= 0f || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            float s = r.width / 400f;
            // tt is time frozen at 0 under Calm. The glow hue further down still uses raw t, while
            // the final sheen is skipped entirely under Calm.
            float tt = Calm ? 0f : t;

            // The drop shadow uses alpha directly, not through F, because F would apply the fade a
            // second time.
            UIKit.Fill(new Rect(r.x + 7f * s, r.y + 9f * s, r.width, r.height),
                new Color(0f, 0f, 0f, 0.45f * alpha));
            Fill(r, Ink);
            Rect paper = CollectorCards.Inset(r, 4f * s);
            Fill(paper, Paper);
            // A charge from 0 to 1 raises the holo alpha from 0.75 to 1.
            Tex(paper, CardArt.Holo,
                new Rect(tt * 0.05f, 0f, paper.width / 200f, paper.height / 200f),
                A(Color.white, 0.75f + 0.25f * charge));
            // Ink panel; the violet field sits in from it.
            Rect panel = CollectorCards.Inset(r, 15f * s);
            Fill(panel, Ink);
            Rect field = CollectorCards.Inset(panel, 3f * s);
            Fill(field, Violet);
            Tex(field, CardArt.Stars,
                new Rect(tt * 0.005f, 0f, field.width / 120f, field.height / 120f),
                A(Color.white, 0.7f));
            Vector2 ov = r.center;
            // Charge lightens the burst toward white and raises its alpha from 0.3 to 0.6.
            ComicTheme.BurstIn(field, ov, field.height * 1.4f,
                F(A(Color.Lerp(VioletLight, Color.white, charge * 0.5f), 0.3f + 0.3f * charge)));
            ComicTheme.Tex(new Rect(field.x, field.y + field.height * 0.55f, field.width, field.height * 0.45f),
                ComicTheme.Halftone, F(A(Ink, 0.35f)));
            foreach (Vector2 v in new[]
            {
                new Vector2(panel.x, panel.y), new Vector2(panel.xMax, panel.y),
                new Vector2(panel.x, panel.yMax), new Vector2(panel.xMax, panel.yMax),
            }) Diamond(v, 30f * s, Ink);

            // Charge glow behind the seal.
            if (charge > 0f)
                UIKit.Glow(new Rect(ov.x - 190f * s, ov.y - 190f * s, 380f * s, 380f * s),
                    F(A(Color.HSVToRGB(Mathf.Repeat(t * 0.3f, 1f), 0.5f, 1f), 0.6f * charge)));

            // Ink seal with a rainbow ring of dots and an ink-outlined paper star.
            float cr = 104f * s;
            // Seal layers, from the bottom up: an ink disc, a ring of 24 dots at radius 104·s, an
            // ink disc and a violet disc that cover the ring's inside, then an ink star and a
            // slightly offset paper star.
            Disc(ov, cr + 14f * s, Ink);
            for (int i = 0; i < 24; i++)
            {
                // The dot ring turns 0.35 radians per unit of tt, and its hues drift 0.05 per
                // unit, so both stop under Calm.
                float aa = i / 24f * Mathf.PI * 2f + tt * 0.35f;
                Disc(new Vector2(ov.x + Mathf.Cos(aa) * cr, ov.y + Mathf.Sin(aa) * cr), 11f * s,
                    Color.HSVToRGB(Mathf.Repeat(i / 24f + tt * 0.05f, 1f), 0.55f, 1f));
            }
            Disc(ov, cr - 12f * s, Ink);
            Disc(ov, cr - 15f * s, Violet);
            float star = (cr - 14f * s) * 2f;
            ComicTheme.Tex(new Rect(ov.x - star * 0.5f - 4f * s, ov.y - star * 0.5f - 6f * s,
                star + 8f * s, star + 8f * s), ComicTheme.Star, F(Ink));
            ComicTheme.Tex(new Rect(ov.x - star * 0.5f + 2f * s, ov.y - star * 0.5f,
                star - 4f * s, star - 4f * s), ComicTheme.Star, F(Paper));
            // Ink lettering with a violet offset shadow.
            badge.fontSize = Px(56f, s);
            Text(new Rect(ov.x - 60f * s + 2.5f * s, ov.y - 26f * s + 2.5f * s, 120f * s, 60f * s),
                "GB", badge, A(VioletLight, 0.9f));
            Text(new Rect(ov.x - 60f * s, ov.y - 26f * s, 120f * s, 60f * s), "GB", badge, Ink);

            // Ink stamp plate, the back's masthead.
            Rect plate = new Rect(ov.x - 96f * s, ov.y + 136f * s, 192f * s, 28f * s);
            Fill(new Rect(plate.x + 3f * s, plate.y + 4f * s, plate.width, plate.height), A(Ink, 0.5f));
            Plate(plate, Ink, 0f);
            Fill(new Rect(plate.x + 3f * s, plate.y + 3f * s, plate.width - 6f * s, Mathf.Max(1f, 1.5f * s)),
                A(ComicTheme.Yellow, 0.9f));
            // The plate's text is only drawn at readable scales.
            chip.fontSize = Px(14f, s);
            // s of at least 0.3 means a card 120 or more pixels wide. Below that the plate is
            // drawn without text.
            if (s >= 0.3f) Text(plate, "COLLECTOR  CARD", chip, Paper);

            // The sheen phase includes r.x, so backs at different x positions do not shimmer in
            // step.
            if (!Calm) Tex(r, CardArt.Sheen, new Rect(-t * 0.3f + r.x * 0.002f, 0f, 1f, r.height / r.width),
                A(Color.white, 0.1f + 0.2f * charge));

            // Commit punch.
            if (charge > 0f) Fill(r, A(Color.white, 0.25f * charge * charge));
            fade = 1f;
        }

        public static void DrawMini(Rect r, Collectible c, int finish, float t, float hover, float alpha = 1f)
        {
            if (c == null || alpha <= 0f || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            float s = r.width / 110f;
            // A negative finish means the card is not collected. It is then clamped to 0 so the
            // table lookups stay in range, and met controls the locked styling.
            bool met = finish >= 0;
            CardFinish f = (CardFinish)Mathf.Max(0, finish);
            Color locked = Color.Lerp(PaperShadow, Ink, 0.25f);

            // The shadow gets deeper as hover rises from 0 to 1, going from 0.4 to 0.55 alpha.
            UIKit.Fill(new Rect(r.x + 3f * s, r.y + 4f * s, r.width, r.height),
                new Color(0f, 0f, 0f, (0.4f + 0.15f * hover) * alpha));
            Fill(r, Ink);
            Rect band = CollectorCards.Inset(r, 1.5f * s);
            // Locked tiles get a muted band.
            if (!met) UIKit.Frame(band, F(Color.Lerp(PaperShadow, Ink, 0.45f)), 3.5f * s);
            else if (f == CardFinish.Mythic) RainbowFrame(band, t, 3.5f * s);
            else UIKit.Frame(band, F(Finish[(int)f]), 3.5f * s);
            if (met && f == CardFinish.Shiny) FoilFrame(band, 3.5f * s, t, 0.55f);

            Rect inner = CollectorCards.Inset(r, 6f * s);
            Rect art = new Rect(inner.x, inner.y, inner.width, inner.height * 0.66f);
            Rect panel = new Rect(inner.x, art.yMax, inner.width, inner.yMax - art.yMax);
            // Locked tiles draw their art as a Common silhouette. The art is scaled at 0.6·s
            // because the tile's art window is far smaller than a card's.
            ArtWindow(art, c, met ? f : CardFinish.Common, t, s * 0.6f, !met);

            Color paperCol = met ? Paper : locked;
            Fill(new Rect(panel.x, panel.y + 2f * s, panel.width, panel.height - 2f * s), paperCol);
            // The tear uses the same number-based phase as the full card's PaperPanel. It is
            // scaled by 0.4·s, so on a tile it is shorter.
            TornEdge(panel.x, panel.y - 5f * s, panel.width, paperCol,
                Mathf.Repeat(c.Number * 0.137f, 1f), s * 0.4f);
            // One ink outline around art and paper together.
            UIKit.Frame(CollectorCards.Inset(r, 5f * s), F(Ink), Mathf.Max(1f, s));

            // Number stamp on the art, then name and finish diamonds on paper.
            string stamp = "#" + c.Number.ToString("00");
            number.fontSize = Px(11, s);
            float nw = ComicTheme.Width(stamp, number) + 8f * s;
            Rect num = new Rect(art.x, art.y, nw, 15f * s);
            Fill(num, Ink);
            Text(num, stamp, number, met ? Paper : A(Paper, 0.55f));

            // Names longer than 15 characters drop one size, from 11 to 10. Locked tiles show "? ?
            // ?" in place of the name.
            mini.fontSize = Px(c.Name.Length > 15 ? 10 : 11, s);
            Text(new Rect(panel.x + 2 * s, panel.y + s, panel.width - 4 * s, panel.height - 12 * s),
                met ? c.Name : "? ? ?", mini, met ? Ink : A(Ink, 0.45f));
            if (met)
            {
                float cx = panel.center.x, cy = inner.yMax - 5.5f * s;
                for (int i = 0; i <= (int)f; i++)
                {
                    // The diamonds are centred on the panel. With f equal to 2, the offsets are
                    // −1, 0 and 1 times 10·s.
                    Vector2 v = new Vector2(cx + (i - (int)f * 0.5f) * 10f * s, cy);
                    Diamond(v, 9f * s, Ink);
                    Diamond(v, 5f * s, f == CardFinish.Common ? PaperShadow : FinishColor(f, t, i * 0.25f));
                }
            }

            // Adding the card number to the phase keeps a grid of tiles from shimmering in unison.
            if (met && f != CardFinish.Common && !Calm)
                Tex(r, CardArt.Sheen, new Rect(-t * 0.3f + c.Number * 0.13f, 0f, 0.8f, 0.8f * r.height / r.width), A(Color.white, 0.16f));

            // Corner stars.
            if (met && f == CardFinish.Mythic)
            {
                // The same corner-star layout as Frame, at tile scale: 13·s stars placed 2·s in
                // from the corners.
                for (int i = 0; i < 4; i++)
                {
                    Vector2 v = new Vector2(i % 2 == 0 ? r.x + 2f * s : r.xMax - 2f * s,
                        i < 2 ? r.y + 2f * s : r.yMax - 2f * s);
                    float sz = 13f * s;
                    Starburst(new Rect(v.x - sz * 0.5f, v.y - sz * 0.5f, sz, sz),
                        FinishColor(f, t, i * 0.25f), 1.5f * s);
                }
            }
            // Hover: a drawn ink beat rather than the focus ring's keyboard
            // signature — the mouse has its own language.
            if (hover > 0f)
                UIKit.Frame(CollectorCards.Inset(r, -2.5f * s), F(A(Ink, hover)), 2.5f * s);
            fade = 1f;
        }

        /// <summary>
        /// FocusRing skips EnsureStyles and the shared fade; its alpha goes straight into the two
        /// fills. The ink fill reaches 9 px outside r and the yellow 6.5 px, which leaves a
        /// 2.5-pixel ink border. The yellow also covers r itself.
        /// </summary>
        public static void FocusRing(Rect r, float alpha = 1f)
        {
            if (Event.current.type != EventType.Repaint) return;
            UIKit.Fill(CollectorCards.Inset(r, -9f), A(Ink, alpha));
            UIKit.Fill(CollectorCards.Inset(r, -6.5f), A(ComicTheme.Yellow, alpha));
        }

        public static void Sticker(Rect r, string text, float alpha = 1f)
        {
            if (alpha <= 0f || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            // The rotation is multiplied onto the current GUI matrix so it works inside
            // transformed groups. The matrix is put back before returning.
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = prev * CollectorCards.Turn(-6f, r.center);
            Fill(new Rect(r.x + 2f, r.y + 3f, r.width, r.height), A(Ink, 0.5f));
            // A red plate inside a 2-pixel ink border. The text is set at 72% of the rect height.
            Plate(r, Red, 2f);
            badge.fontSize = Mathf.RoundToInt(r.height * 0.72f);
            Text(new Rect(r.x, r.y + 1f, r.width, r.height), text, badge, Paper);
            GUI.matrix = prev;
            fade = 1f;
        }

        // A starburst stamp on the card's upper corner, NEW! or the repeat count,
        // scaled by k.
        public static void RevealStamp(Rect card, bool isNew, int count, float k, float alpha = 1f)
        {
            if (alpha <= 0f || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            float s = card.width / 400f;
            // The stamp is centred on the card's right edge, 24% of the way down, so half of it
            // hangs outside the card.
            Vector2 c = new Vector2(card.xMax - 4f * s, card.y + card.height * 0.24f);
            // The size is 132·s scaled by k, with k held at 0.01 or more for the size only. The
            // font sizes use k directly, with a floor of 8.
            float size = 132f * s * Mathf.Max(0.01f, k);
            Matrix4x4 saved = GUI.matrix;
            // Tilted 12 degrees around the stamp centre. Both text passes are drawn while the tilt
            // is applied.
            GUI.matrix = saved * CollectorCards.Turn(-12f, c);
            Starburst(new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size), isNew ? Red : Blue, 4f * s);
            string burstText = isNew ? "NEW!" : "×" + count;
            badge.fontSize = Mathf.Max(8, Mathf.RoundToInt((isNew ? 34f : 38f) * s * k));
            Text(new Rect(c.x - 70f * s * k + 2.5f * s, c.y - 24f * s * k + 2.5f * s, 140f * s * k, 48f * s * k),
                burstText, badge, A(Ink, 0.6f));
            Text(new Rect(c.x - 70f * s * k, c.y - 24f * s * k, 140f * s * k, 48f * s * k),
                burstText, badge, Paper);
            GUI.matrix = saved;
            fade = 1f;
        }

        // Big call-out under a full card when the finish is rolled.
        public static void FinishLine(Rect r, CardFinish f, float t, float alpha)
        {
            if (alpha <= 0f || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            fade = alpha;
            string name = Collectibles.FinishName(f) + " FINISH";
            // The colour is a Mythic hue, paper for Common, or the finish's table colour for the
            // rest. The name gets a 3-pixel ink outline.
            GUIStyle sp = HudKit.Display(48, TextAnchor.MiddleCenter);
            Color c = f == CardFinish.Mythic ? FinishColor(f, t, 0.1f)
                : f == CardFinish.Common ? Paper : Finish[(int)f];
            UIKit.Outlined(r, name, sp, F(c), F(Ink), 3f, default);
            // w is half the text width plus 26. Each finish level adds a pair of diamonds at ±(w +
            // 26·i) from the centre.
            float w = ComicTheme.Width(name, sp) * 0.5f + 26f;
            // Stars run center outward, so the name keeps an expanding margin.
            for (int i = 0; i <= (int)f; i++)
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector2 v = new Vector2(r.center.x + side * (w + i * 26f), r.center.y + 2f);
                    Diamond(v, 24f, Ink);
                    // Right-hand diamonds add 0.5 to the hue position, so on Mythic the two sides
                    // show opposite hues.
                    Diamond(v, 15f, f == CardFinish.Common ? PaperShadow : FinishColor(f, t, i * 0.2f + (side > 0 ? 0.5f : 0f)));
                }
            fade = 1f;
        }
    }
}
