using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The reveal card for a picked upgrade: the hero's scene, a masthead strip, a
    /// torn-edge paper sheet with the name, role and rule text, the CATCH/COST box and the
    /// starburst mark.</summary>
    public static class ComicReveal
    {
        // Geometry.
        private const float Outer = 4f, Band = 7f, Rule = 2f, Edge = 13f;
        private const float Mast = 44f;                        // masthead strip
        private const float ArtPref = 210f, ArtMin = 140f;     // scene's share of the tile
        private const float PaperTop = 26f, PadX = 26f, Bottom = 40f;
        private const float MaxHeight = 780f;                  // shed art before the tile grows past this
        private const float LineH = 30f;                       // one plate / chip / label line
        private const float CatchPad = 16f;                    // CATCH box breathing room

        // One cached sheet per option, so its text is measured once rather than every frame.
        private static readonly ConditionalWeakTable<UpgradeOption, Sheet> sheets = new();
        private static GUIStyle name;

        // Styles are rebuilt on the next draw after a reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => name = null;

        private static Color Ink => ComicTheme.Ink;
        private static Color A(Color c, float a) => ComicTheme.A(c, a);

        private static void EnsureStyles()
        {
            if (name != null) return;
            ComicTheme.EnsureStyles();
            name = new GUIStyle(ComicTheme.Title) { fontSize = 50, alignment = TextAnchor.MiddleCenter };
            role = new GUIStyle(ComicTheme.Tab) { fontSize = 21 };
            tab = new GUIStyle(ComicTheme.Tab) { fontSize = 17 };
            mark = new GUIStyle(ComicTheme.Badge) { fontSize = 34 };
            chip = new GUIStyle(ComicTheme.Chip);
            body = new GUIStyle(ComicTheme.Text) { fontSize = 22, alignment = TextAnchor.UpperCenter };
            catchText = new GUIStyle(ComicTheme.Catch) { fontSize = 19 };
            foot = new GUIStyle(ComicTheme.Small) { alignment = TextAnchor.UpperCenter };
        }
        private static GUIStyle role, tab, mark, chip, body, catchText, foot;

        // ---- content ----------------------------------------------------------------------

        private static readonly Regex Markup = new(@"</?(color|size)[^>]*>", RegexOptions.Compiled);

        private sealed class Sheet
        {
            public string Ribbon, Chip, Name, Role, Body, CatchLabel, Catch, Footer;
            public Color Accent, Band;
            public CharacterDefinition Hero;
            public UpgradeOption Picture;       // draw card's face-up look
            public Element Element;
            public bool Build;
            public readonly List<string> Capstones = new();
            // Wrapped heights at the width they were measured for, so Height() and Draw agree.
            public float nameH, bodyH, catchH, footH, measuredFor = -1f;
        }

        private static Sheet For(UpgradeOption o, Color accent)
        {
            // The sheet is built once per option and held weakly, so it goes away with the option.
            // The accent is not part of the cache, so it is reapplied on every call.
            var s = sheets.GetValue(o, Build);
            s.Accent = accent;
            return s;
        }

        private static Sheet Build(UpgradeOption o)
        {
            // One read of the same resolver the draw cards use, whatever the option is.
            var face = ComicCards.Face(o);
            var s = new Sheet { Hero = face.Look.Hero };
            // The chip is null when there is no hero name. Masthead then skips the plate and the
            // ribbon gets the full width.
            s.Chip = s.Hero != null && !string.IsNullOrEmpty(s.Hero.Name) ? s.Hero.Name.ToUpperInvariant() : null;

            // An option that completes a named build is announced as that build.
            var r = o.Completes;
            if (r != null)
            {
                s.Build = true;
                s.Ribbon = "NAMED BUILD COMPLETE";
                s.Name = r.Name;
                s.Body = Clean(r.Behavior);
                s.CatchLabel = "COST";
                // An empty cost becomes null, which drops the whole COST box from both the layout
                // and the paint.
                s.Catch = string.IsNullOrEmpty(r.Cost) ? null : Clean(r.Cost);
                s.Element = r.Element;
                s.Band = ComicTheme.Rarity[3];
                if (r.Template != Capstone.None) s.Capstones.Add(CapstoneName(r.Template));
                if (r.Template2 != Capstone.None) s.Capstones.Add(CapstoneName(r.Template2));
                return s;
            }

            // Everything else: the curated face's catch, prose-led tile.
            s.Picture = o;
            // Only a perk with its own chip text uses that text as the ribbon. Every other kind
            // reads TRANSFORMATION.
            s.Ribbon = face.Kind == CardKind.Perk && !string.IsNullOrEmpty(face.Chip) ? face.Chip : "TRANSFORMATION";
            s.Name = face.Title;
            // The curated face's first benefit wins. The raw description, with its markup
            // stripped, is only the fallback.
            s.Body = face.Benefits.Count > 0 ? face.Benefits[0].Text : Clean(o.Description);
            s.CatchLabel = "CATCH";
            s.Catch = face.Catch;
            s.Footer = face.Footer;
            s.Band = ComicTheme.Yellow;

            // Some prose leads with its own caps role ("TANK: the one that gets blown backwards")
            // — show that as the role line instead of leaving it glued into the body.
            var colon = s.Body != null ? s.Body.IndexOf(": ") : -1;
            // The prefix is taken as a role only if it is non-empty, at most 28 characters, and
            // holds no full stop. That way an ordinary sentence that happens to contain ": " stays
            // whole.
            if (colon > 0 && colon <= 28 && s.Body.IndexOf('.', 0, colon) < 0)
            {
                s.Role = s.Body.Substring(0, colon).ToUpperInvariant();
                // The colon and the space after it are dropped, and the rest is capitalised,
                // because it now starts the body on its own.
                s.Body = Capital(s.Body.Substring(colon + 2));
            }
            return s;
        }

        private static string CapstoneName(Capstone c)
            => c == Capstone.EchoCast ? "ECHO-CAST" : c.ToString().ToUpperInvariant();

        /// <summary>Strips colour and size markup from text shown on the card.</summary>
        private static string Clean(string s) => string.IsNullOrEmpty(s) ? s : Markup.Replace(s, "").Trim();
        private static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Built after Layout measures it and again when painting, so Height() and the catch box
        /// measure the same string as the one drawn.
        /// </summary>
        private static string CatchLine(Sheet s) => "<b>" + s.CatchLabel + ":</b> " + s.Catch;
        private static float TextWidth(float width) => width - 2 * PadX - 26;

        // ---- layout -----------------------------------------------------------------------

        private static void Layout(Sheet s, float width)
        {
            // Runs once per width. A sheet cached at one width keeps its heights until it is asked
            // about a different width, so Height() and Draw at the same width always agree.
            if (Mathf.Approximately(s.measuredFor, width)) return;
            EnsureStyles();
            s.measuredFor = width;
            var t = TextWidth(width);
            // The name may wrap, so it always gets room for more than one line.
            s.nameH = Mathf.Max(56f, ComicTheme.Height(s.Name, name, t));
            s.bodyH = ComicTheme.Height(s.Body, body, t) + 4;
            s.catchH = s.Catch != null
                ? Mathf.Max(Bottom, ComicTheme.Height(CatchLine(s), catchText, t - 54) + CatchPad) : 0;
            s.footH = s.Footer != null ? ComicTheme.Height(s.Footer, foot, t) : 0;
        }

        private static float PaperHeight(Sheet s)
            => PaperTop + s.nameH + Rule + 3 + 12 + (s.Role != null || s.Capstones.Count > 0 ? LineH + 12 : 0) + s.bodyH
               + (s.Catch != null ? 14 + s.catchH : 0) + (s.Footer != null ? 12 + s.footH : 0) + Bottom;

        /// <summary>
        /// Everything but the art: frame ring, inset edge, masthead and paper. The art takes
        /// whatever height is left.
        /// </summary>
        private static float Rest(Sheet s) => Outer + Band + Rule + Edge + Mast + PaperHeight(s);

        /// <summary>Preferred tile height: paper plus art, the art shrinking from its preferred
        /// height towards its minimum as the tile nears the maximum height.</summary>
        public static float Height(UpgradeOption o, Color accent, float width)
        {
            var s = For(o, accent);
            Layout(s, width);
            var rest = Rest(s);
            // The art is never below 140 or above 210. For example, rest = 600 gives 600 + 180 =
            // 780. With rest = 700 the art stays at 140 and the tile grows to 840, past MaxHeight.
            return rest + Mathf.Clamp(MaxHeight - rest, ArtMin, ArtPref);
        }

        // ---- paint ------------------------------------------------------------------------

        public static void Draw(Rect r, UpgradeOption o, Color accent, float t, float settle, float cont)
        {
            // Layout and painting happen only on Repaint. Other IMGUI events return here before
            // touching the sheet cache.
            if (Event.current.type != EventType.Repaint) return;
            var s = For(o, accent);
            Layout(s, r.width);

            // Drop shadow, then the ink card.
            UIKit.Fill(new Rect(r.x + 8, r.y + 10, r.width, r.height), new Color(0, 0, 0, 0.5f));
            UIKit.Fill(r, Ink);

            var c = CollectorCards.Inset(r, Edge);
            // This uses the same clamp as Height(), so a tile sized by Height() gets the same art
            // height here. A shorter tile still keeps ArtMin and squeezes the paper instead.
            float artH = Mathf.Clamp(r.height - Rest(s), ArtMin, ArtPref);
            var mast = new Rect(c.x, c.y, c.width, Mast);
            var artR = new Rect(c.x, mast.yMax, c.width, artH);
            // The paper takes all that remains down to the inset's bottom, so any slack from a
            // taller rect lands below the footer.
            var paper = new Rect(c.x, artR.yMax, c.width, c.yMax - artR.yMax);

            Art(artR, s, t);
            Masthead(mast, s);
            PaperPanel(paper, s);
            Frame(r, s.Band);
            Crest(r, s, t);
            if (cont > 0) Continue(r, cont);
            ComicPack.LandingFlash(r, settle * 0.3f);
        }

        private static void Frame(Rect c, Color band)
        {
            // Outer ink frame, coloured band, white rule, inky inner rule.
            UIKit.Frame(c, Ink, Outer);
            var b = CollectorCards.Inset(c, Outer);
            UIKit.Frame(b, band, Band);
            UIKit.Fill(new Rect(b.x, b.y, b.width, Rule), A(Color.white, 0.35f));
            var inner = CollectorCards.Inset(c, Outer + Band);
            UIKit.Frame(inner, Ink, Rule);
            foreach (var p in new[] { new Vector2(inner.x, inner.y), new Vector2(inner.xMax, inner.y),
                                      new Vector2(inner.x, inner.yMax), new Vector2(inner.xMax, inner.yMax) })
                CollectorCards.Diamond(p, 20, Ink);
        }

        /// <summary>The masthead: a strip in the band colour with a soft highlight fade, an ink
        /// underline, the hero's chip and the ribbon text.</summary>
        private static void Masthead(Rect m, Sheet s)
        {
            UIKit.Fill(m, s.Band);
            UIKit.Fade(new Rect(m.x, m.y, m.width, m.height * 0.6f), UIKit.Side.Top, A(Color.white, 0.25f));
            UIKit.Fill(new Rect(m.x, m.yMax - 3, m.width, 3), Ink);

            // 72 pixels plus the 8-pixel margin at the right end are kept for the starburst. The
            // chip plate ends there and the ribbon ends at the plate.
            float midX = m.xMax - 8 - 72;                // mark slot reserved up front
            float left = m.x + 12;
            if (s.Chip != null)
            {
                ComicTheme.Fit(chip, s.Chip, m.width * 0.4f, 14, 10);
                float w = ComicTheme.Width(s.Chip, chip) + 36;
                var plate = new Rect(midX - w, m.y + 8, w, 26);
                ComicTheme.Plate(plate, Ink, 0);
                ComicTheme.InkDisc(new Vector2(plate.x + 14, plate.center.y), LineH / 4f, s.Accent, 2);
                ComicTheme.Label(new Rect(plate.x + 24, plate.y, w - 28, plate.height), s.Chip, chip, ComicTheme.Paper);
                midX = plate.x;
            }

            var ribbon = ComicTheme.Ribbon;
            ComicTheme.Fit(ribbon, s.Ribbon, midX - left - 14, 25, 12);
            ComicTheme.Label(new Rect(left, m.y, midX - left, m.height - 2), s.Ribbon, ribbon, Ink);
        }

        /// <summary>The scene: accent screen under a derived ink, a starburst, tiled halftone, a
        /// fallback disc when the hero has no portrait, the card art, a slow sheen and an inky
        /// vignette.</summary>
        private static void Art(Rect a, Sheet s, float t)
        {
            var tint = s.Accent;
            bool rm = GameSettings.ReducedMotion;
            UIKit.Fill(a, Color.Lerp(Ink, tint, 0.42f));
            var sun = new Vector2(a.center.x, a.y + a.height * 0.62f);
            // With Reduced Motion the burst holds still.
            ComicTheme.BurstIn(a, sun, a.width * 1.6f * (rm ? 1 : 1 + 0.03f * Mathf.Sin(t * 1.3f)),
                               A(Color.Lerp(tint, Color.white, 0.35f), 0.45f));
            ComicTheme.Tex(a, ComicTheme.Halftone, A(Color.Lerp(tint, Color.white, 0.55f), 0.45f));

            // The hero, face-up; a named build in a strong element uses the weapon plate.
            bool strong = s.Build && (s.Element == Element.Fire || s.Element == Element.Shock
                                      || s.Element == Element.Holy || s.Element == Element.Steel);
            var look = new CardLook
            {
                Kind = strong ? CardKind.Signature : CardKind.Perk,
                Title = s.Name ?? "",
                Tint = tint,
                Hero = s.Hero,
                Strong = true,
                Element = s.Element == Element.Steel ? Element.None : s.Element,
                Skin = UpgradeCards.SkinOf(s.Hero != null ? s.Hero.Id : null),
            };
            // Without a portrait, an initial is drawn in a disc, or "!" when there is no name. It
            // goes under the card art and is drawn before it.
            if (UpgradeCards.Portrait(s.Hero) == null)
            {
                var glyph = new Vector2(a.center.x, a.y + a.height * 0.52f);
                ComicTheme.InkDisc(glyph, 56, tint, 4);
                var badge = ComicTheme.Badge;
                // This sets the font size on the shared theme style itself, not on a copy, so it
                // carries over to later users of Badge.
                badge.fontSize = 60;
                var letter = s.Hero != null && !string.IsNullOrEmpty(s.Hero.Name)
                    ? s.Hero.Name.Substring(0, 1) : "!";
                ComicTheme.Label(new Rect(glyph.x - 56, glyph.y - 56, 112, 112), letter, badge, Ink);
            }
            // The outline width is set only for this one call. The finally block resets it to 0
            // even if the art throws.
            UpgradeCards.InkOutline = 3;
            try { UpgradeCards.ArtContent(a, look, s.Picture, t, false); }
            finally { UpgradeCards.InkOutline = 0; }

            CollectorCards.Tex(a, CardArt.Sheen, new Rect(rm ? 0.15f : -t * 0.5f, 0, 1, a.height / a.width), A(s.Band, 0.4f));
            UIKit.Vignette(a, A(Ink, 0.5f));
        }

        /// <summary>The paper: a torn-edge sheet under the scene holding the name with its
        /// offset shadow, the rule and diamond, the unlocks or role line, the body, the catch box
        /// and the footer.</summary>
        private static void PaperPanel(Rect p, Sheet s)
        {
            // The tear pattern depends only on the name's length, so the same card always tears
            // the same way from frame to frame.
            float wobble = Mathf.Repeat((s.Name ?? "").Length * 0.137f, 1);
            UIKit.Fill(new Rect(p.x, p.y + 6, p.width, p.height - 6), ComicTheme.Paper);
            ComicTheme.TornEdge(p.x, p.y - Edge, p.width, ComicTheme.PaperShadow, wobble);
            // The paper edge sits 3 pixels below its shadow edge, which leaves a dark lip showing.
            ComicTheme.TornEdge(p.x, p.y - Edge + 3, p.width, ComicTheme.Paper, wobble);
            ComicTheme.GrainIn(new Rect(p.x, p.y + 6, p.width, p.height - 6), A(ComicTheme.PaperShadow, 0.6f));

            float left = p.x + PadX, width = p.width - 2 * PadX, midX = p.center.x;
            float y = p.y + PaperTop;

            // Offset shadow under the name.
            var nameRect = new Rect(left, y, width, s.nameH);
            ComicTheme.Label(new Rect(nameRect.x + 3, nameRect.y + 3, nameRect.width, nameRect.height),
                             s.Name, name, A(Color.Lerp(s.Band, Ink, 0.15f), 0.9f));
            ComicTheme.Label(nameRect, s.Name, name, Ink);
            y += s.nameH + 2;
            UIKit.Fill(new Rect(left, y, width, 3), Ink);
            CollectorCards.Diamond(new Vector2(midX, y + 1.5f), 22, Ink);
            CollectorCards.Diamond(new Vector2(midX, y + 1.5f), Edge, s.Band);
            y += 15;

            // A named build's unlock pills take the place of the role line. Both use the same
            // LineH + 12 slot that PaperHeight reserves.
            if (s.Capstones.Count > 0)
            {
                var lead = chip;
                // chip is the cached style, not a copy, so this size also applies to the masthead
                // chip. Masthead runs Fit again before it uses the style.
                lead.fontSize = 14;
                float leadW = ComicTheme.Width("UNLOCKS", lead), gap = 10;
                float runW = leadW + gap;
                var pillW = new float[s.Capstones.Count];
                for (int i = 0; i < pillW.Length; i++)
                { pillW[i] = ComicTheme.Width(s.Capstones[i], tab) + 28; runW += pillW[i] + (i > 0 ? gap : 0); }
                // The lead word and the pills are centred as one run. The run's width adds a gap
                // between each pair of items.
                float x = midX - runW / 2;
                ComicTheme.Label(new Rect(x, y, leadW + 4, LineH), "UNLOCKS", lead, ComicTheme.Muted);
                x += leadW + gap;
                for (int i = 0; i < pillW.Length; i++)
                {
                    var plate = new Rect(x, y + 1, pillW[i], 28);
                    UIKit.Fill(new Rect(plate.x + 3, plate.y + 4, plate.width, plate.height), A(Ink, 0.3f));
                    ComicTheme.Plate(plate, ComicTheme.Yellow, 2.5f);
                    ComicTheme.Label(plate, s.Capstones[i], tab, Ink);
                    x += pillW[i] + gap;
                }
                y += LineH + 12;
            }
            else if (s.Role != null)
            {
                ComicTheme.Fit(role, s.Role, width, 21, 14);
                ComicTheme.Label(new Rect(left, y, width, LineH), s.Role, role, ComicTheme.Muted);
                y += LineH + 12;
            }

            ComicTheme.Label(new Rect(left, y, width, s.bodyH + 4), s.Body, body, Ink);
            y += s.bodyH;

            if (s.Catch != null)
            {
                y += 14;
                var c = new Rect(left, y, width, s.catchH);
                UIKit.Fill(new Rect(c.x + 3, c.y + 4, c.width, c.height), A(Ink, 0.2f));
                ComicTheme.Plate(c, Color.Lerp(ComicTheme.Paper, ComicTheme.CatchRed, 0.08f), 2.5f);
                // The tab sits inset by the 2.5 border so it fills the plate's left edge without
                // covering the frame.
                var tab = new Rect(c.x + 2.5f, c.y + 2.5f, 38, c.height - 5);   // covers the plate border
                UIKit.Fill(tab, ComicTheme.CatchRed);
                UIKit.Fill(new Rect(tab.xMax, tab.y, 2.5f, tab.height), Ink);
                var bang = ComicTheme.Badge;
                bang.fontSize = 28;
                ComicTheme.Label(tab, "!", bang, ComicTheme.Paper);
                // The label's height, catchH − CatchPad + 4, undoes the padding that Layout added.
                ComicTheme.Label(new Rect(c.x + 50, c.y + 8, width - 58, s.catchH - CatchPad + 4),
                                 CatchLine(s), catchText, ComicTheme.CatchRed);
                y += s.catchH;
            }

            if (s.Footer != null)
            {
                y += 12;
                ComicTheme.Label(new Rect(left, y, width, s.footH + 4), s.Footer, foot, ComicTheme.Muted);
            }
        }

        /// <summary>The mark: a starburst in the band colour, holding a star for a named build
        /// and a "!" for everything else, turned about its centre.</summary>
        private static void Crest(Rect c, Sheet s, float t)
        {
            var center = new Vector2(c.xMax - 34, c.y + LineH);
            // A small wobble in size and turn; Reduced Motion holds the fixed tilt.
            bool rm = GameSettings.ReducedMotion;
            float size = 108f * (rm ? 1 : 1 + 0.04f * Mathf.Sin(t * 5));
            // The turn is applied on top of the current GUI matrix and is restored afterwards, so
            // nothing drawn later inherits the tilt.
            var m = GUI.matrix;
            GUI.matrix = m * CollectorCards.Turn(rm ? -10 : -10 + 4 * Mathf.Sin(t * 1.7f), center);
            ComicTheme.Starburst(new Rect(center.x - size / 2, center.y - size / 2, size, size), s.Band, 3.5f);
            if (s.Build)
            {
                // Ink outline under a paper star.
                var star = new Rect(center.x - 23, center.y - 23, 46, 46);
                ComicTheme.Tex(CollectorCards.Inset(star, -3), ComicTheme.Star, Ink);
                ComicTheme.Tex(star, ComicTheme.Star, ComicTheme.Paper);
            }
            else
            {
                ComicTheme.Label(new Rect(center.x - 40, center.y - 24, 80, 48), "!", mark, Ink);
            }
            GUI.matrix = m;
        }

        /// <summary>The yellow "click to continue" plate on the card's bottom edge.</summary>
        private static void Continue(Rect c, float a)
        {
            var lead = chip;
            lead.fontSize = 15;
            float w = ComicTheme.Width("CLICK TO CONTINUE", lead) + 34;
            // The plate is centred on the card's bottom edge, so half of it hangs below the card.
            var plate = new Rect(c.center.x - w / 2, c.yMax - LineH / 2, w, LineH);
            UIKit.Fill(new Rect(plate.x + 3, plate.y + 4, plate.width, plate.height), A(Ink, 0.5f * a));
            // Every layer is scaled by a, so the plate fades in as one piece.
            UIKit.Fill(plate, A(Ink, a));
            UIKit.Fill(CollectorCards.Inset(plate, 2.5f), A(ComicTheme.Yellow, a));
            ComicTheme.Label(plate, "CLICK TO CONTINUE", lead, A(Ink, a));
        }
    }
}
