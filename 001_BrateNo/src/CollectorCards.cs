/*
 * Draws collectible cards with Unity's immediate-mode GUI: the full front, the back, and a compact
 * shelf version. Every public drawing entry hands off entirely to ComicCollector while
 * ComicCards.On is set, except Emblem. Layout is written in reference pixels times a scale s taken
 * from the target rect's width, so one routine serves any size. A shared set of GUIStyles is built
 * lazily and has its fontSize rewritten before each use. GUI.color and GUI.matrix are saved and
 * restored around every change. Time t drives all animation, and alpha multiplies every colour
 * drawn.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Renders a collectible card: the front, the back, and the compact shelf version.
    ///
    /// Everything is built from a handful of primitives (UIKit.Fill / Frame /
    /// Diamond / Tex). Nothing here touches live game objects.
    /// </summary>
    public static class CollectorCards
    {
        /// <summary>
        /// Reference card size; Draw derives its scale from width alone (s = r.width / RefW), so a
        /// rect that isn't 400:560 keeps the layout's vertical spacing tied to width.
        /// </summary>
        public const float RefW = 400f;
        public const float RefH = 560f;

        /// <summary>
        /// Shared by every draw call: each caller sets fontSize just before drawing, so a style's
        /// size is whatever the last user left.
        /// </summary>
        static GUIStyle name, small, smallRight, sub, stats, flavor, emblem, chip, tiny, miniName, back;

        // These hold GUIStyle instances; clearing name makes EnsureStyles rebuild them all.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            name = null;
        }

        static void EnsureStyles()
        {
            // All styles are assigned in one pass, so testing name alone is enough to know the
            // rest exist.
            if (name != null) return;
            name = Style(30, FontStyle.Bold, TextAnchor.MiddleLeft);
            small = Style(15, FontStyle.Bold, TextAnchor.MiddleLeft);
            smallRight = Style(15, FontStyle.Bold, TextAnchor.MiddleRight);
            sub = Style(18, FontStyle.Normal, TextAnchor.MiddleLeft);
            stats = Style(15, FontStyle.Bold, TextAnchor.MiddleLeft);
            flavor = Style(17, FontStyle.Normal, TextAnchor.UpperLeft, wrap: true);
            emblem = Style(120, FontStyle.Bold, TextAnchor.MiddleCenter);
            chip = Style(13, FontStyle.Bold, TextAnchor.MiddleCenter);
            tiny = Style(12, FontStyle.Bold, TextAnchor.MiddleLeft);
            miniName = Style(13, FontStyle.Bold, TextAnchor.MiddleCenter, wrap: true);
            back = Style(26, FontStyle.Bold, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Scales a reference font size and rounds it, with a floor of 8: Px(12, 0.5) gives 6,
        /// which is raised to 8.
        /// </summary>
        static int Px(float size, float s) => Mathf.Max(8, Mathf.RoundToInt(size * s));
        /// <summary>
        /// Multiplies the colour's own alpha rather than replacing it: a 0.6-alpha colour at a =
        /// 0.5 ends at 0.3.
        /// </summary>
        static Color A(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);

        /// <summary>
        /// along is a 0..1 position around a border and acts as a phase offset, so neighbouring
        /// segments or studs differ. Shiny swings hue by ±0.06 around 0.5; Legendary oscillates
        /// between two golds; Mythic turns the whole hue wheel once per 4 units of t, offset by
        /// along. Any other finish gets one fixed colour.
        /// </summary>
        public static Color FrameColor(CardFinish f, float t, float along = 0)
        {
            switch (f)
            {
                case CardFinish.Shiny: return Color.HSVToRGB(Mathf.Repeat(0.5f + 0.06f * Mathf.Sin(t * 1.3f + along * 6f), 1), 0.35f, 1);
                case CardFinish.Legendary: return Color.Lerp(new Color(1, 0.72f, 0.2f), new Color(1, 0.93f, 0.62f), 0.5f + 0.5f * Mathf.Sin(t * 2.4f + along * 9f));
                case CardFinish.Mythic: return Color.HSVToRGB(Mathf.Repeat(along + t * 0.25f, 1), 0.65f, 1);
                default: return new Color(0.8f, 0.76f, 0.68f);
            }
        }

        /// <summary>The card. <paramref name="r"/> decides the size; pass arena coordinates, logical pixels, whatever you like.</summary>
        public static void Draw(Rect r, Collectible c, CardFinish f, float t, float alpha = 1, int count = 0)
        {
            if (c == null || alpha <= 0) return;
            // Comic mode replaces the whole card; none of the drawing below runs.
            if (ComicCards.On) { ComicCollector.Draw(r, c, f, t, alpha, count); return; }
            EnsureStyles();
            // Example: a 200-wide rect gives s = 0.5, so the 11-unit border becomes 5.5 and the
            // 286-unit art becomes 143.
            float s = r.width / RefW;                  // =1 at life size
            Color accent = c.Accent;
            Color fc = Collectibles.FinishColor(f);

            // Outer glow, then the fill and the border.
            if (f >= CardFinish.Shiny) UIKit.Glow(new Rect(r.x - 50 * s, r.y - 50 * s, r.width + 100 * s, r.height + 100 * s),
                A(FrameColor(f, t), (f == CardFinish.Mythic ? 0.4f : 0.3f) * (0.75f + 0.25f * Mathf.Sin(t * 3f)) * alpha));

            // The glow above is drawn first so the opaque card body covers its centre; it only
            // exists for Shiny and higher, relying on the enum's ordering, and pulses between 75%
            // and 100% of its base strength.
            UIKit.Fill(r, A(new Color(0.02f, 0.02f, 0.03f), alpha));
            Border(r, f, t, 11 * s, alpha);
            // Everything inside is laid out within the border thickness.
            Rect inner = Inset(r, 11 * s);
            UIKit.Fill(inner, A(f == CardFinish.Mythic ? new Color(0.035f, 0.012f, 0.06f) : new Color(0.075f, 0.068f, 0.09f), alpha));
            // The uv offset scrolls with t, and the uv size makes the star texture repeat every
            // 160 units of card space at any scale.
            if (f == CardFinish.Mythic) Tex(inner, CardArt.Stars, new Rect(t * 0.01f, t * 0.004f, inner.width / 160f, inner.height / 160f), A(Color.white, 0.8f * alpha));

            // Thin slim accent wash behind the head.
            UIKit.Fade(new Rect(inner.x, inner.y, inner.width, inner.height * 0.5f), UIKit.Side.Top, A(accent, 0.12f * alpha));

            float pad = 14 * s;
            Rect head = new Rect(inner.x + pad, inner.y + 10 * s, inner.width - 2 * pad, 40 * s);

            // Category chip.
            string cat = Collectibles.CategoryName(c.Category);
            chip.fontSize = Px(12, s);
            measure.text = cat;
            // Chip width is the measured text width plus 7 units of padding each side; measure is
            // a single shared GUIContent reused for every measurement.
            float chipW = chip.CalcSize(measure).x + 14 * s;
            Rect chipR = new Rect(head.x, head.y + 9 * s, chipW, 22 * s);
            UIKit.Fill(chipR, A(accent, 0.9f * alpha));
            Label(chipR, cat, chip, A(new Color(0.06f, 0.03f, 0.03f), alpha));
            smallRight.fontSize = Px(15, s);
            // Two-digit number: 7 shows as "#07".
            Label(new Rect(head.xMax - 80 * s, head.y, 80 * s, head.height), $"#{c.Number:00}", smallRight, A(new Color(1, 1, 1, 0.6f), alpha), true);

            // Names over 18 characters start smaller. If the measured width still exceeds the
            // slot, the size is scaled by slot/measured and floored: 29 × 200 / 250 gives 23,
            // never below 10.
            name.fontSize = Px(c.Name.Length > 18 ? 24 : 29, s);
            // The slot starts after the chip and leaves 96 units on the right, enough for the
            // 80-unit number label plus gaps.
            Rect nr = new Rect(chipR.xMax + 10 * s, head.y, head.width - chipW - 96 * s, head.height);
            measure.text = c.Name;
            float ng = name.CalcSize(measure).x;
            if (ng > nr.width) name.fontSize = Mathf.Max(10, Mathf.FloorToInt(name.fontSize * nr.width / ng));
            Label(nr, c.Name, name, A(Color.white, alpha), true);

            // Art.
            Rect art = new Rect(inner.x + pad, head.yMax + 8 * s, inner.width - 2 * pad, 286 * s);
            DrawArt(art, c, t, alpha, false);
            // Non-common finishes get a moving holo layer over the art; Legendary is tinted gold
            // at lower opacity, Shiny sits at 0.6 and everything above at 0.75.
            if (f != CardFinish.Common) Tex(art, CardArt.Holo,
                new Rect(t * 0.12f, t * 0.05f, art.width / 260f, art.height / 260f),
                A(f == CardFinish.Legendary ? new Color(1, 0.85f, 0.45f) : Color.white, (f == CardFinish.Legendary ? 0.42f : f == CardFinish.Shiny ? 0.6f : 0.75f) * alpha));
            // A negative inset grows the rect, so the frame sits 2 units outside the art.
            UIKit.Frame(Inset(art, -2 * s), A(FrameColor(f, t, 0.3f), 0.85f * alpha), 2 * s);

            // Readout.
            float y = art.yMax + 10 * s;
            sub.fontSize = Px(18, s);
            Label(new Rect(art.x, y, art.width, 24 * s), c.Subtitle, sub, A(Color.Lerp(accent, Color.white, 0.3f), alpha), true);
            y += 26 * s;
            stats.fontSize = Px(14, s);
            Label(new Rect(art.x, y, art.width, 20 * s), c.Stats, stats, A(fc, 0.95f * alpha), true);
            y += 24 * s;
            UIKit.Fill(new Rect(art.x, y, art.width, Mathf.Max(1f, 1 * s)), A(Color.white, 0.12f * alpha));
            y += 6 * s;
            // Flavour text over 90 characters drops one point so longer lines still fit the box.
            flavor.fontSize = Px((c.Flavor != null && c.Flavor.Length > 90) ? 15 : 16, s);
            // The footer is a fixed 34-unit band at the bottom of the inner area; the flavour box
            // stretches to fill whatever height remains above it.
            float footerY = inner.yMax - 34 * s;
            Label(new Rect(art.x, y, art.width, footerY - y - 2 * s), c.Flavor, flavor, A(new Color(1, 1, 1, 0.78f), alpha));

            // Footer band: series line on the left, finish name right-anchored.
            UIKit.Fill(new Rect(inner.x, footerY, inner.width, 34 * s), A(new Color(0, 0, 0, 0.35f), alpha));
            tiny.fontSize = Px(12, s);
            // With more than one copy, the copy count replaces the series tag.
            Label(new Rect(art.x, footerY, 220 * s, 34 * s), count > 1 ? $"VELRALIA  ·  ×{count}" : "VELRALIA  ·  SERIES I", tiny, A(new Color(1, 1, 1, 0.5f), alpha));
            string raritySub = Collectibles.FinishName(f);
            small.fontSize = Px(14, s);
            measure.text = raritySub;
            float rw = small.CalcSize(measure).x;
            // The finish name is right-aligned to the art's right edge by measuring it; the extra
            // 4 units keep the last glyph from clipping.
            float rx = art.xMax - rw;
            Label(new Rect(rx, footerY, rw + 4, 34 * s), raritySub, small, A(FrameColor(f, t, 0.7f), alpha), true);
            // Draws (int)f + 1 pips leftward from the finish name, 14 units apart, each
            // phase-shifted by 0.2 along the colour animation.
            for (int i = 0; i <= (int)f; i++)
                Diamond(new Vector2(rx - 12 * s - i * 14 * s, footerY + 17 * s), 9 * s, A(FrameColor(f, t, 0.2f * i), alpha));

            // The light sweep is the cheapest true finish there is.
            if (f != CardFinish.Common) Tex(r, CardArt.Sheen, new Rect(-t * 0.35f, 0, 0.8f, 0.8f * r.height / r.width),
                A(Color.white, (f == CardFinish.Legendary ? 0.3f : f == CardFinish.Shiny ? 0.22f : 0.35f) * alpha));
            // Mythic gets a slow foil wash on top.
            if (f == CardFinish.Mythic) Tex(r, CardArt.Holo, new Rect(-t * 0.08f, t * 0.03f, r.width / 300f, r.height / 300f), A(Color.white, 0.22f * alpha));

            // Corner studs: diamonds with a glow behind each.
            if (f >= CardFinish.Shiny)
            {
                float cs = 12 * s;
                // Studs sit 5.5 units in from each corner, half the 11-unit border, so they centre
                // on the border band.
                foreach (Vector2 corner in new[] { new Vector2(r.x + 5.5f * s, r.y + 5.5f * s), new Vector2(r.xMax - 5.5f * s, r.y + 5.5f * s), new Vector2(r.x + 5.5f * s, r.yMax - 5.5f * s), new Vector2(r.xMax - 5.5f * s, r.yMax - 5.5f * s) })
                {
                    // Using the corner's pixel position times 0.001 as the phase gives each corner
                    // a slightly different colour.
                    UIKit.Glow(new Rect(corner.x - cs * 1.6f, corner.y - cs * 1.6f, cs * 3.2f, cs * 3.2f), A(FrameColor(f, t, corner.x * 0.001f), 0.6f * alpha));
                    Diamond(corner, cs, A(FrameColor(f, t, corner.y * 0.001f), alpha));
                    Diamond(corner, cs * 0.45f, A(Color.white, 0.8f * alpha));
                }
            }
        }

        /// <summary>Photo if there is one, otherwise the emblem; a dark silhouette when <paramref name="silhouette"/> is set.</summary>
        public static void DrawArt(Rect art, Collectible c, float t, float alpha, bool silhouette)
        {
            if (ComicCards.On) { ComicCollector.DrawArt(art, c, t, alpha, silhouette); return; }
            Color accent = c.Accent;
            // The background takes 22% of the accent, or only 5% for a silhouette, so an unowned
            // card stays nearly black.
            UIKit.Fill(art, A(Color.Lerp(new Color(0.02f, 0.02f, 0.03f), accent, silhouette ? 0.05f : 0.22f), alpha));
            UIKit.Fade(new Rect(art.x, art.y, art.width, art.height * 0.6f), UIKit.Side.Top, A(new Color(0, 0, 0, 1), 0.45f * alpha));
            UIKit.Glow(new Rect(art.x + art.width * 0.1f, art.y + art.height * 0.05f, art.width * 0.8f, art.height * 0.95f), A(accent, (silhouette ? 0.08f : 0.35f) * alpha));

            Texture photo = CardArt.Get(c);
            Rect photoR = art;
            if (photo != null)
            {
                // Item cards with no positive ItemId count as ally: they get rays behind the photo
                // and a smaller inset.
                bool ally = c.Category == CardCategory.Item && c.ItemId <= 0;
                if (ally && !silhouette) Rays(photoR, accent, t, alpha);
                Color prev = GUI.color;
                // Filling art is cropped to cover the whole rect. Otherwise it is fitted inside an
                // inset of 10% of the art width for an ally, 18% for other items and 2% for the
                // rest, with the same inset on both axes.
                bool fill = CardArt.Fills(c);
                // GUI.color multiplies the texture, so solid black keeps only the picture's alpha
                // shape; non-fill art gets a darker 0.95.
                GUI.color = silhouette ? new Color(0, 0, 0, (fill ? 0.85f : 0.95f) * alpha) : new Color(1, 1, 1, alpha);
                if (fill) GUI.DrawTexture(photoR, photo, ScaleMode.ScaleAndCrop);
                else GUI.DrawTexture(Inset(photoR, art.width * (ally ? 0.1f : c.Category == CardCategory.Item ? 0.18f : 0.02f)), photo, ScaleMode.ScaleToFit);
                // Restored so later GUI calls aren't tinted.
                GUI.color = prev;
            }
            else
            {
                // No art for this card: draw the emblem at the same life size
                // so it reads as a card, not as a corner thumbnail.
                Emblem(photoR, c, t, alpha * (silhouette ? 0.25f : 1f));
            }
        }

        /// <summary>Category emblem: a faceted gem in the category colour,
        /// with the card's initials lettered across it.</summary>
        public static void Emblem(Rect r, Collectible c, float t, float alpha)
        {
            EnsureStyles();
            Vector2 ct = r.center;
            // Uses the shorter side so the emblem stays square and centred in any rect.
            float size = Mathf.Min(r.width, r.height);
            Rays(r, c.Accent, t, alpha);
            UIKit.Glow(new Rect(ct.x - size * 0.5f, ct.y - size * 0.5f, size, size), A(c.Accent, 0.5f * alpha));
            // Layers are drawn back to front: a dark rim, the accent body, a lighter facet nudged
            // up-left, then a darker core at 75% opacity on top.
            Diamond(ct, size * 0.62f, A(Color.Lerp(c.Accent, Color.black, 0.55f), alpha));
            Diamond(ct, size * 0.54f, A(c.Accent, alpha));
            Diamond(ct + new Vector2(-size * 0.07f, -size * 0.07f), size * 0.28f, A(Color.Lerp(c.Accent, Color.white, 0.45f), alpha));
            Diamond(ct, size * 0.4f, A(Color.Lerp(c.Accent, Color.black, 0.25f), 0.75f * alpha));

            // Letter size follows 26% of the emblem size, never below 10.
            emblem.fontSize = Mathf.Max(10, Mathf.RoundToInt(size * 0.26f));
            UIKit.Outlined(new Rect(r.x, ct.y - size * 0.2f, r.width, size * 0.4f), c.Initials, emblem, A(Color.white, alpha), A(new Color(0.05f, 0.02f, 0.02f), 0.9f * alpha), Mathf.Max(1.5f, size * 0.01f));
        }

        /// <summary>Slow rotating beams behind an item.</summary>
        static void Rays(Rect r, Color accent, float t, float alpha)
        {
            Vector2 c = r.center;
            float size = Mathf.Min(r.width, r.height);
            Matrix4x4 prev = GUI.matrix;
            // Ten beams 36° apart cover the full circle; the whole fan turns 8 degrees per unit of
            // t.
            for (int i = 0; i < 10; i++)
            {
                // Composed onto the saved matrix so the rotation respects any transform already
                // active, and each beam is turned about the rect centre.
                GUI.matrix = prev * Turn(i * 36 + t * 8, c);
                // Each beam runs from the centre up to 48% of the size; rotation spreads the beams
                // around.
                UIKit.Fill(new Rect(c.x - size * 0.03f, c.y - size * 0.48f, size * 0.06f, size * 0.48f), A(accent, 0.12f * alpha));
            }
            // Restoring the matrix keeps the rotation from leaking into later drawing.
            GUI.matrix = prev;
        }

        /// <summary>The back of the card everyone else sees.</summary>
        public static void DrawBack(Rect r, float t, float charge, float alpha = 1)
        {
            if (ComicCards.On) { ComicCollector.DrawBack(r, t, charge, alpha); return; }
            EnsureStyles();
            float s = r.width / RefW;
            UIKit.Fill(r, A(new Color(0.02f, 0.01f, 0.04f), alpha));
            // Charge speeds the border animation: at charge 1 it runs three times as fast.
            Border(r, CardFinish.Mythic, t * (1 + 2 * charge), 10 * s, alpha);
            Rect inner = Inset(r, 10 * s);
            UIKit.Fill(inner, A(new Color(0.09f, 0.03f, 0.14f), alpha));
            Tex(inner, CardArt.Lattice, new Rect(0, t * 0.03f, inner.width / 26f, inner.height / 26f), A(new Color(0.8f, 0.55f, 1f), 0.16f * alpha));
            Tex(inner, CardArt.Stars, new Rect(t * 0.01f, 0, inner.width / 160f, inner.height / 160f), A(Color.white, 0.5f * alpha));

            Vector2 c = r.center;
            // The central diamond stack scales with width only: 36% of it, with rings at 1.25× and
            // 1.12× that.
            float d = r.width * 0.36f;
            // The glow's hue cycles over time, and charge raises its strength from 0.35 up to
            // 0.85.
            UIKit.Glow(new Rect(c.x - d * 1.6f, c.y - d * 1.6f, d * 3.2f, d * 3.2f), A(Color.HSVToRGB(Mathf.Repeat(t * 0.3f, 1), 0.6f, 1), (0.35f + 0.5f * charge) * alpha));
            Diamond(c, d * 1.25f, A(new Color(0.05f, 0.02f, 0.08f), alpha));
            Diamond(c, d * 1.12f, A(FrameColor(CardFinish.Mythic, t, 0.1f), alpha));
            Diamond(c, d, A(new Color(0.08f, 0.03f, 0.12f), alpha));
            back.fontSize = Px(54, s);
            UIKit.Outlined(new Rect(r.x, c.y - 40 * s, r.width, 80 * s), "GB", back, A(Color.white, alpha), A(new Color(0.15f, 0.02f, 0.2f), alpha), 2.5f * s);
            chip.fontSize = Px(14, s);
            Label(new Rect(r.x, r.yMax - 64 * s, r.width, 24 * s), "COLLECTOR  CARD", chip, A(new Color(1, 0.9f, 1, 0.75f), alpha), true);
            // Charge also strengthens the holo layer, from 0.25 up to 0.6 at full charge.
            Tex(r, CardArt.Holo, new Rect(t * 0.1f, 0, r.width / 300f, r.height / 300f), A(Color.white, (0.25f + 0.35f * charge) * alpha));
            // A white flash grows with the square of charge: 0.5 gives 0.25 × 0.25 = 0.0625
            // opacity, and 1 gives 0.25.
            if (charge > 0) UIKit.Fill(r, A(Color.white, 0.25f * charge * charge * alpha));
        }

        /// <summary>A compact, readable card for the shelf. Still a card: border, art, finish.</summary>
        public static void DrawMini(Rect r, Collectible c, int finish, float t, float hover, float alpha = 1)
        {
            if (ComicCards.On) { ComicCollector.DrawMini(r, c, finish, t, hover, alpha); return; }
            EnsureStyles();
            // Minis use a 110-unit reference width instead of RefW.
            float s = r.width / 110f;
            // A negative finish means the card isn't owned; it is drawn as a Common-shaped
            // placeholder, because f is clamped to 0.
            bool have = finish >= 0;
            CardFinish f = (CardFinish)Mathf.Max(0, finish);
            if (have && f >= CardFinish.Shiny) UIKit.Glow(new Rect(r.x - 16 * s, r.y - 16 * s, r.width + 32 * s, r.height + 32 * s), A(FrameColor(f, t), 0.3f * alpha));
            // Hover glows in the card's accent when owned, white otherwise, scaled by the hover
            // amount.
            if (hover > 0) UIKit.Glow(new Rect(r.x - 20 * s, r.y - 20 * s, r.width + 40 * s, r.height + 40 * s), A(have ? c.Accent : Color.white, 0.25f * hover * alpha));
            UIKit.Fill(r, A(new Color(0.02f, 0.02f, 0.03f), alpha));
            // Owned cards get the finish border; unowned ones get a thin frame that brightens with
            // hover.
            if (have) Border(r, f, t, 4 * s, alpha);
            else UIKit.Frame(r, A(new Color(1, 1, 1, 0.12f + 0.2f * hover), alpha), 2 * s);
            Rect inner = Inset(r, have ? 4 * s : 2 * s);
            UIKit.Fill(inner, A(have ? new Color(0.075f, 0.068f, 0.09f) : new Color(0.04f, 0.04f, 0.05f), alpha));
            Rect art = new Rect(inner.x + 4 * s, inner.y + 4 * s, inner.width - 8 * s, inner.height * 0.66f);
            // Not owned means the art is drawn as a silhouette.
            DrawArt(art, c, t, alpha, !have);
            if (have && f != CardFinish.Common) Tex(art, CardArt.Holo, new Rect(t * 0.12f, t * 0.05f, art.width / 200f, art.height / 200f),
                A(f == CardFinish.Legendary ? new Color(1, 0.85f, 0.45f) : Color.white, (f == CardFinish.Shiny ? 0.5f : 0.6f) * alpha));
            tiny.fontSize = Px(10, s);
            Label(new Rect(art.x + 3 * s, art.y + 1 * s, 40 * s, 14 * s), $"#{c.Number:00}", tiny, A(new Color(1, 1, 1, have ? 0.7f : 0.35f), alpha), true);
            // Names over 16 characters drop a point; unowned cards show "? ? ?" instead of the
            // name.
            miniName.fontSize = Px(c.Name.Length > 16 ? 10 : 11, s);
            Label(new Rect(inner.x + 2 * s, art.yMax + 2 * s, inner.width - 4 * s, inner.yMax - art.yMax - 12 * s),
                have ? c.Name : "? ? ?", miniName, A(have ? Color.white : new Color(1, 1, 1, 0.3f), alpha));
            // Finish pips along the bottom edge.
            if (have) for (int i = 0; i <= (int)f; i++) Diamond(new Vector2(inner.center.x + (i - (int)f * 0.5f) * 9 * s, inner.yMax - 6 * s), 6 * s, A(FrameColor(f, t, i * 0.25f), alpha));
            // Offsetting the sweep by the card number keeps neighbouring shelf cards from shining
            // in step.
            if (have && f != CardFinish.Common) Tex(r, CardArt.Sheen, new Rect(-t * 0.3f + c.Number * 0.13f, 0, 0.8f, 0.8f * r.height / r.width), A(Color.white, 0.18f * alpha));
        }

        /// <summary>
        /// Draws a frame of the given thickness on the rect's inside edge, then a dark inner rule
        /// and a top catchlight whose thicknesses both scale with thick.
        /// </summary>
        static void Border(Rect r, CardFinish f, float t, float thick, float alpha)
        {
            if (f == CardFinish.Mythic)
            {
                // Animated colour segments running around the edge instead of
                // a solid frame, so a Mythic reads as special from across the shelf.
                float perim = 2 * (r.width + r.height);
                // About 64 segments around the edge, each at least 6 units long: a 400×560 card
                // has a perimeter of 1920, giving 30 per segment.
                float pip = Mathf.Max(6, perim / 64f);
                // d walks the perimeter clockwise from the top-left: top edge left to right, right
                // edge downward, bottom edge right to left, left edge upward.
                for (float d = 0; d < perim; d += pip)
                {
                    Color c = A(FrameColor(f, t, d / perim), alpha);
                    // One unit of overlap hides seams between segments, and the last segment is
                    // cut at the end of the perimeter.
                    float seg = Mathf.Min(pip + 1, perim - d);
                    // On the top and right edges, the segment length is also clipped to where that
                    // edge ends.
                    if (d < r.width) UIKit.Fill(new Rect(r.x + d, r.y, Mathf.Min(seg, r.width - d), thick), c);
                    else if (d < r.width + r.height) UIKit.Fill(new Rect(r.xMax - thick, r.y + (d - r.width), thick, Mathf.Min(seg, r.width + r.height - d)), c);
                    else if (d < 2 * r.width + r.height) UIKit.Fill(new Rect(r.xMax - (d - r.width - r.height) - seg, r.yMax - thick, seg, thick), c);
                    else UIKit.Fill(new Rect(r.x, r.yMax - (d - 2 * r.width - r.height) - seg, thick, seg), c);
                }
            }
            else UIKit.Frame(r, A(FrameColor(f, t), alpha), thick);
            // Inner black rule, then a catchlight along the top edge.
            UIKit.Frame(Inset(r, thick - Mathf.Max(1f, thick * 0.18f)), A(new Color(0, 0, 0, 0.55f), alpha), Mathf.Max(1f, thick * 0.18f));
            // The catchlight is 20% of the border thickness, at least 1, and is drawn last over
            // both the frame and the inner rule.
            UIKit.Fill(new Rect(r.x, r.y, r.width, Mathf.Max(1f, thick * 0.2f)), A(Color.white, 0.35f * alpha));
        }

        /// <summary>
        /// Positive d shrinks the rect on every side, and negative d grows it.
        /// </summary>
        public static Rect Inset(Rect r, float d) => new Rect(r.x + d, r.y + d, r.width - 2 * d, r.height - 2 * d);

        public static void Diamond(Vector2 c, float size, Color color)
        {
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = prev * Turn(45, c);
            // A square of side size/√2 turned 45° measures exactly size from tip to tip.
            float s = size * 0.7071f;
            UIKit.Fill(new Rect(c.x - s * 0.5f, c.y - s * 0.5f, s, s), color);
            GUI.matrix = prev;
        }

        /// <summary>
        /// Moves the pivot to the origin, rotates about z, then moves it back, giving a rotation
        /// around the pivot in GUI space.
        /// </summary>
        public static Matrix4x4 Turn(float degrees, Vector2 pivot)
            => Matrix4x4.TRS(pivot, Quaternion.Euler(0, 0, degrees), Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);

        public static void Tex(Rect r, Texture tex, Rect uv, Color c)
        {
            // Skips a missing texture and near-invisible draws at or below 0.002 alpha.
            if (tex == null || c.a <= 0.002f) return;
            Color prev = GUI.color;
            GUI.color = c;
            // The uv rect selects which texture coordinates fill r; its offset animates the
            // scroll, and sizes above 1 repeat the texture across the rect.
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
            GUI.color = prev;
        }

        static readonly GUIContent measure = new GUIContent();
        /// <summary>
        /// Each style copies UIKit.Label with rich text on; wrapping styles clip their text to the
        /// rect, the others let it overflow.
        /// </summary>
        internal static GUIStyle Style(int size, FontStyle style, TextAnchor anchor, bool wrap = false)
            => new GUIStyle(UIKit.Label) { fontSize = size, fontStyle = style, alignment = anchor, wordWrap = wrap, clipping = wrap ? TextClipping.Clip : TextClipping.Overflow, richText = true };

        static void Label(Rect r, string text, GUIStyle style, Color c, bool shadow = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The shadow path hands the colour straight to UIKit.Shadow instead of setting
            // GUI.color.
            if (shadow) { UIKit.Shadow(r, text, style, c); return; }
            Color prev = GUI.color;
            GUI.color = c;
            GUI.Label(r, text, style);
            GUI.color = prev;
        }
    }
}
