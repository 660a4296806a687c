/*
 * Builds the hand-painted upgrade card pictures: Paint asks Compose for a Scene for a hero kit and
 * upgrade key, then hands the scene's Arts to EmblemPainter.Render to get pixels. Compose picks a
 * kit delegate or a default verb scene, and the verb scenes (Faster, Wider, Burning and the rest)
 * place props on Scene layers through Pen.At offsets, scales and rotations. The emblem helpers
 * draw each prop as distance-style shape functions, where Mathf.Min merges shapes, Mathf.Max
 * intersects them and Max(a, -b) cuts b out of a. Later Pen calls are issued after earlier ones,
 * so fills meant to sit on top come last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// UpgradeArt — hand-painted scene art for upgrade choices.
    /// </summary>
    public static partial class UpgradeArt
    {
        // ---------- emblem helpers ----------

        private static void HeartIcon(Pen p)
        {
            // The small tilted ellipse in white at PictureInk alpha is a gloss spot on the heart's
            // upper left.
            p.Solid(Heart, HeartShape);
            p.Flat(new Color(1, 1, 1, UpgradeArt.PictureInk), s => EmblemPainter.Ellipse(s, -0.24f, 0.26f, 0.1f, 0.055f, 35f));
        }

        private static void Magnet(Pen p)
        {
            // The body is the upper half of a ring, kept where s.y is at least 0.1, merged with a
            // box that goes through EmblemPainter.M.
            Func<Vector2, float> joint = s => Mathf.Min(
                Mathf.Max(EmblemPainter.Ring(s, 0, 0.1f, 0.33f, 0.13f), -s.y + 0.1f),
                EmblemPainter.Box(EmblemPainter.M(s), 0.33f, -0.12f, 0.13f, 0.22f));
            p.Solid(PowRed, joint);                 // red box first ...
            // The steel box reaches lower than the red arms, so painting it second lets it cover
            // their ends.
            p.Solid(EmblemPainter.Steel, s => EmblemPainter.Box(EmblemPainter.M(s), 0.33f, -0.3f, 0.13f, 0.07f)); // ... gray tips over it
            // The thin white arc is clipped to s.y of at least 0.2, so only the top of the bend
            // catches the highlight.
            p.Flat(new Color(1, 1, 1, 0.45f), s => Mathf.Max(EmblemPainter.Ring(s, 0, 0.1f, 0.38f, 0.03f), -s.y + 0.2f));
        }

        private static void PullLines(Pen p, float reach, Color c)
        {
            // The values a = -1, 0 and 1 give three curves that start spread out at reach (y of
            // -0.4, 0 and 0.4) and converge toward (0.25, a * 0.04).
            for (int a = -1; a <= 1; a++) // three lines reaching left
            {
                Vector2[] pts = EmblemPainter.Cubic(
                    EmblemPainter.V(reach, a * 0.4f), EmblemPainter.V(reach * 0.66f, a * 0.32f),
                    EmblemPainter.V(reach * 0.33f, a * 0.12f), EmblemPainter.V(0.25f, a * 0.04f));
                float[] w = EmblemPainter.Taper(pts.Length, k => 0.012f + 0.02f * k);
                p.Flat(c, s => EmblemPainter.Stroke(s, pts, w));
            }
        }

        private static float FlameShape(Vector2 q, float lean)
        {
            // The triangle's tip x is the lean, so a nonzero lean tilts the tongue of the flame
            // sideways.
            Vector2[] tri = { EmblemPainter.V(-0.3f, 0.02f), EmblemPainter.V(0.3f, 0.02f), EmblemPainter.V(lean, 0.85f) };
            // A circle of radius 0.3 is smoothly blended with the triangle, giving a round base
            // that rises to the tip at y 0.85.
            return EmblemPainter.Smooth(EmblemPainter.Circle(q, 0, 0, 0.3f), EmblemPainter.Poly(q, tri), 0.12f);
        }

        private static void Flame(Pen p, float lean = 0f)
        {
            p.Flat(new Color(Flame2.r, Flame2.g, Flame2.b, 0.55f), s => FlameShape(s, lean), 0.25f);
            p.Solid(Flame1, s => FlameShape(s, lean));
            // Dividing the sample by a scale and multiplying the distance back keeps the inner
            // flame's edge in outer units. Each inner layer is also shifted down and leans less
            // (0.8 here, 0.6 next).
            p.Solid(Flame2, s => FlameShape((s - EmblemPainter.V(0f, -0.04f)) / UpgradeArt.PictureInk, lean * 0.8f) * UpgradeArt.PictureInk);
            p.Flat(Flame3, s => FlameShape((s - EmblemPainter.V(0f, -0.09f)) / 0.42f, lean * 0.6f) * 0.42f);
        }

        private static void FireTail(Pen p, float length, float thick)
        {
            // Sixteen samples run from x = -length at t = 0 to the origin at t = 1; the sine
            // wobble is multiplied by (1 - t), so the tail is straight where it meets the origin.
            Vector2[] pts = new Vector2[16];
            for (int k = 0; k < pts.Length; k++)
            {
                float t = k / (float)(pts.Length - 1);
                pts[k] = EmblemPainter.V(-length * (1f - t), 0.05f * Mathf.Sin(t * 9f) * (1f - t));
            }
            // Three width profiles (outer, mid at 0.62 and core at 0.3 of thick) are stroked along
            // the same points to give nested colour bands.
            float[] outer = EmblemPainter.Taper(pts.Length, k => thick * Mathf.Pow(k, UpgradeArt.PictureInk));
            float[] mid = EmblemPainter.Taper(pts.Length, k => thick * 0.62f * Mathf.Pow(k, 0.9f));
            float[] core = EmblemPainter.Taper(pts.Length, k => thick * 0.3f * k);
            p.Flat(new Color(Flame2.r, Flame2.g, Flame2.b, 0.5f), s => EmblemPainter.Stroke(s, pts, outer), 0.2f);
            p.Solid(Flame1, s => EmblemPainter.Stroke(s, pts, outer));
            p.Solid(Flame2, s => EmblemPainter.Stroke(s, pts, mid));
            p.Flat(Flame3, s => EmblemPainter.Stroke(s, pts, core));
        }

        private static void Embers(Pen p, int n, float spread, float seed)
        {
            Vector2[] c = new Vector2[n];
            // Ember positions come only from seed and index through sin and cos, so the same seed
            // always scatters the same way; the vertical spread is 0.6 of the horizontal.
            for (int k = 0; k < n; k++) c[k] = EmblemPainter.V(Mathf.Sin(seed + k * 2.7f) * spread, Mathf.Cos(seed * 1.3f + k * 1.9f) * spread * 0.6f);
            p.Flat(new Color(Flame2.r, Flame2.g, Flame2.b, UpgradeArt.PictureInk), s => {
                // The minimum distance over all centres unions the dots; with n = 0 it stays
                // float.MaxValue.
                float m = float.MaxValue;
                foreach (Vector2 e in c) m = Mathf.Min(m, EmblemPainter.Circle(s, e.x, e.y, 0.035f));
                return m;
            }, 0.05f);
            p.Flat(Flame3, s => {
                float m = float.MaxValue;
                foreach (Vector2 e in c) m = Mathf.Min(m, EmblemPainter.Circle(s, e.x, e.y, 0.018f));
                return m;
            });
        }

        private static void Bolt(Pen p, Vector2 a, Vector2 b, Color tint, float seed, float thick = 0.045f)
        {
            var pts = new Vector2[7];
            // nrm is the unit perpendicular to a→b, which is the direction the zigzag offsets are
            // pushed.
            Vector2 nrm = new Vector2(-(b - a).y, (b - a).x).normalized;
            float len = Vector2.Distance(a, b);
            for (int k = 0; k < 7; k++)
            {
                float t = k / 6f;
                // Points 0 and 6 get no wobble, so the bolt always starts at a and ends at b;
                // inner points shift by up to 9% of the length. For example, len 1 gives at most
                // 0.09.
                float wobble = k == 0 || k == 6 ? 0f : Mathf.Sin(seed * 7.3f + k * 2.9f) * len * 0.09f;
                pts[k] = Vector2.Lerp(a, b, t) + nrm * wobble;
            }
            float[] w = EmblemPainter.Taper(7, k => thick * (1f - 0.4f * k));
            float[] core = EmblemPainter.Taper(7, k => thick * 0.4f * (1f - 0.4f * k));
            p.Flat(new Color(tint.r, tint.g, tint.b, 0.6f), s => EmblemPainter.Stroke(s, pts, w), 0.2f);
            // The body is the tint mixed 55% toward white, with a pure white core stroked on top
            // at 0.4 of the width.
            p.Solid(Color.Lerp(tint, Color.white, 0.55f), s => EmblemPainter.Stroke(s, pts, w));
            p.Flat(Color.white, s => EmblemPainter.Stroke(s, pts, core));
        }

        private static void ZapSign(Pen p, Color tint)
        {
            // The six points trace a zigzag bolt outline from the top tip down to the bottom tip
            // and back.
            var bolt = new[] { EmblemPainter.V(0.12f, 0.62f), EmblemPainter.V(-0.32f, -0.04f), EmblemPainter.V(-0.02f, -0.04f), EmblemPainter.V(-0.16f, -0.62f), EmblemPainter.V(0.34f, 0.1f), EmblemPainter.V(0.04f, 0.1f) };
            p.Flat(new Color(tint.r, tint.g, tint.b, 0.6f), s => EmblemPainter.Poly(s, bolt), 0.25f);
            p.Solid(Color.Lerp(tint, Color.white, 0.5f), s => EmblemPainter.Poly(s, bolt));
        }
        private static void HaloRing(Pen p, float rx, float ry, Color c, bool rays)
        {
            if (rays)
                for (int r = 0; r < 9; r++)
                {
                    // With r running 0..8, x spans -0.9·rx to 0.9·rx, and the ray height h varies
                    // between 0.15 and 0.85.
                    float x = (r / 8f - 0.5f) * rx * 1.8f, h = 0.5f + 0.35f * Mathf.Sin(r * 1.7f + 0.4f);
                    // Each ray rises from the lower half of the ellipse, pulled in to 0.6 of its
                    // depth; Max(0, ...) keeps the square root argument from going negative.
                    Vector2 f = EmblemPainter.V(x, -ry * Mathf.Sqrt(Mathf.Max(0, 1f - (x / rx) * (x / rx))) * 0.6f);
                    Vector2 to = f + EmblemPainter.V(0, h);
                    p.Flat(new Color(c.r, c.g, c.b, 0.3f), s => EmblemPainter.Seg(s, f, to, 0.07f, 0.02f), 0.06f);
                }
            // Abs of the ellipse distance minus a width turns the filled ellipse into an outline
            // ring, painted once as a wide half-alpha glow and once as a lighter solid band.
            p.Flat(new Color(c.r, c.g, c.b, 0.5f), s => Mathf.Abs(EmblemPainter.Ellipse(s, 0, 0, rx, ry)) - 0.03f, 0.16f);
            p.Solid(Color.Lerp(c, Color.white, 0.35f), s => Mathf.Abs(EmblemPainter.Ellipse(s, 0, 0, rx, ry)) - 0.035f);
        }
        private static void Puddle(Pen p, Color c, float rx, float ry)
        {
            // Two smaller ellipses, offset right-down and left-up, are smoothly blended into the
            // main one for an irregular puddle.
            Func<Vector2, float> blob = q => EmblemPainter.Smooth(EmblemPainter.Smooth(
                EmblemPainter.Ellipse(q, 0, 0, rx, ry), EmblemPainter.Ellipse(q, rx * 0.55f, -ry * 0.25f, rx * 0.55f, ry * 0.8f), 0.06f),
                EmblemPainter.Ellipse(q, -rx * 0.6f, ry * 0.2f, rx * 0.45f, ry * 0.75f), 0.06f);
            p.Solid(c, blob);
            // A shrunken copy of the blob, with an ellipse cut out of it, leaves a lighter
            // crescent near the rim.
            p.Flat(Color.Lerp(c, Color.white, 0.45f), q => Mathf.Max(blob(q) + 0.04f, -EmblemPainter.Ellipse(q, -rx * 0.1f, ry * 0.2f, rx * 0.9f, ry * 0.9f)));
            p.Flat(new Color(1, 1, 1, UpgradeArt.PictureInk), s => EmblemPainter.Ellipse(s, -rx * 0.35f, ry * 0.3f, rx * 0.16f, ry * 0.14f));
        }
        private static void Puff(Pen p, Color c, float seed)
        {
            Vector3[] balls = new Vector3[6];
            for (int k = 0; k < balls.Length; k++)
            {
                // The six balls sit at 60° steps around a 0.32 radius, with the whole ring turned
                // by seed * 40°, squashed to 0.8 in y, and given radii between 0.18 and 0.30.
                Vector2 d = EmblemPainter.Polar(0.32f, k * 60f + seed * 40f);
                balls[k] = new Vector3(d.x, d.y * 0.8f, 0.24f + 0.06f * Mathf.Sin(seed + k * 1.9f));
            }
            Func<Vector2, float> cloud = q =>
                {
                    float m = EmblemPainter.Circle(q, 0, 0, 0.36f);
                    foreach (Vector3 b in balls) m = EmblemPainter.Smooth(m, EmblemPainter.Circle(q, b.x, b.y, b.z), 0.06f);
                    return m;
                };
            p.Solid(c, cloud);
            // The highlight is the cloud shrunk by 0.08 with a circle removed, which leaves a soft
            // pale rim.
            p.Flat(new Color(1, 1, 1, 0.3f), q => Mathf.Max(cloud(q) + 0.08f, -EmblemPainter.Circle(q, -0.14f, 0.18f, 0.34f)));
        }
        private static void Boom(Pen p, float seed)
        {
            // The grey puff is drawn first and sits behind the two bursts; the smaller Flame3
            // burst uses seed + 1 so its spikes differ from the larger one.
            Puff(p.At(0.12f, 0.18f, 1.25f, 0, false), new Color(0.45f, 0.42f, 0.48f), seed);
            Pow(p.At(0, 0, 0.9f, 0, false), UpgradeArt.Flame2, 12, seed);
            Pow(p.At(0, 0, 0.5f, 0, false), UpgradeArt.Flame3, 9, seed + 1f);
        }

        /// <summary>Hand-paint the card art out for user review. Real pixels,
        /// no drawTexture — the exact presentation of the select + buy cards.</summary>
        public static Color32[] Paint(string hero, string key, string text = null, int w = 600, int h = 400)
        {
            // Paint returns null both for keys that Compose rejects and for scenes that received
            // no art. w and h default to 600 by 400.
            Scene s = Compose(hero, key, text);
            return s == null || s.Arts.Count == 0 ? null : EmblemPainter.Render(s.Arts, w, h);
        }

        /// <summary>Does this kit author this upgrade identity?</summary>
        public static bool Has(string hero, string key)
        {
            // A null hero is looked up as an empty string. A fusion key only counts when its id
            // after "fusion:" maps to a known family.
            return Kits.ContainsKey(hero ?? "") && key != null
                && (key == "signature" || key == "ability" || key.StartsWith("perk:")
                    || (key.StartsWith("fusion:") && FusionFamily(key.Substring(7)) != null));
        }

        static Scene Compose(string hero, string key, string text)
        {
            Kit kit;
            // A null hero or key, or a hero with no kit, yields no scene.
            if (hero == null || key == null || !Kits.TryGetValue(hero, out kit)) return null;
            Scene s = new Scene();
            // When a kit leaves Signature or Ability unset, the generic Signature or Dash scene is
            // drawn with the kit's Main prop.
            if (key == "signature") (kit.Signature ?? (sc => Signature(sc, kit.Main)))(s);
            else if (key == "ability") (kit.Ability ?? (sc => Dash(sc, kit.Main)))(s);
            else if (key.StartsWith("fusion:"))
            {
                string fam = FusionFamily(key.Substring(7));
                if (fam == null) return null;
                // When kit.Fusion is missing or returns false, the generic Fusion scene for that
                // family is used.
                if (kit.Fusion == null || !kit.Fusion(s, fam)) Fusion(s, kit, fam);
            }
            else if (key.StartsWith("perk:"))
            {
                // The perk id after "perk:" goes to the kit's own Perk handler; if it is missing
                // or declines, Guess works from the card text, with null treated as empty.
                if (kit.Perk == null || !kit.Perk(s, key.Substring(5))) Guess(s, kit, text ?? "");
            }
            else return null;
            return s;
        }

        // Raw weapon ids collapse to the family names of the scenes they draw.
        private static string FusionFamily(string id)
        {
            // Ids that differ, including old short names and weapon class names, map to the same
            // four families; any other id returns null, which Has and Compose both treat as
            // unsupported.
            switch (id)
            {
                case "bolt": case "fire": case "MagicBoltWeapon": return "bolt";
                case "aura": case "holy": case "AuraWeapon": return "aura";
                case "LightningWeapon": case "zap": case "shock": return "zap";
                case "orbit": case "blades": case "OrbitWeapon": return "blades";
                default: return null;
            }
        }

        // ---------- verb scenes: the grammar every kit's perks compose from ----------
        private static void Faster(Scene s, Action<Pen> obj)
        {
            Vector2[] track = { EmblemPainter.V(-0.98f, -0.34f), EmblemPainter.V(-0.34f, -0.06f), EmblemPainter.V(0.3f, 0.2f) };
            for (int k = 0; k < 3; k++)
            {
                // The three copies use layer values 0.3, 0.55 and 1 and rotations -10°, -2° and
                // 6°, so they read as one object moving along the track. Only the last copy gets
                // speed lines.
                Pen b = s.Layer(k == 2 ? 1f : 0.3f + 0.25f * k);   // first=far/faint ... last=near/vivid
                if (k == 2) SpeedLines(b.At(track[k] + EmblemPainter.V(-0.3f, -0.13f), 1f, 23f, false), 6, 0.9f, 0.5f, UpgradeArt.PictureInk);
                obj(b.At(track[k], 0.62f, -10f + 8f * k, false));
            }
            Stopwatch(s.Layer(1f).At(1f, 0.3f, 0.6f, -8f, false), 50f);
        }
        private static void Further(Scene s, Action<Pen> obj, Action<Pen, Vector2, Vector2> line = null)
        {
            Pen d = s.Layer(1f);
            // A caller-given line is drawn across the scene at y 0.2; without one, speed lines are
            // used instead.
            if (line != null) line(d, EmblemPainter.V(-1.65f, 0.2f), EmblemPainter.V(0.95f, 0.2f));
            else SpeedLines(d.At(0.55f, 0.2f, 1f, 0f, false), 7, 1.9f, 0.5f, UpgradeArt.PictureInk);
            // The faded copy near the middle and the full copy at x = 1 bracket the marker bar,
            // arrow and tape measure, showing the object travelling further.
            obj(s.Layer(0.45f).At(0.02f, 0.2f, 0.58f, 0f, false));
            Pen m = s.Layer(1f);
            m.Ink(q => EmblemPainter.Box(q, 0.02f, 0.2f, 0.012f, 0.3f), 0.5f);
            Arrow(m, EmblemPainter.V(0.12f, 0.62f), EmblemPainter.V(0.82f, 0.62f), 0.045f, PowYellow);
            TapeMeasure(s.Layer(1f).At(-1.08f, -0.55f, 0.72f, 0f, false), 3.15f);
            obj(s.Layer(1f).At(1f, 0.2f, 0.66f, 0f, false));
        }
        private static void Wider(Scene s, Action<Pen> obj, Color c)
        {
            Pen sweep = s.Layer(1f);
            Vector2 o = EmblemPainter.V(-0.92f, -0.12f);
            // Each sweep is a circle intersected with an angular wedge: a wider, longer ±27° fan
            // behind a ±16° fan that ends at Across - 0.1.
            sweep.Flat(new Color(c.r, c.g, c.b, 0.35f), q => Mathf.Max(EmblemPainter.Circle(q, o.x, o.y, Across + 0.55f), Wedge(q - o, -27f, 27f)), 0.05f);
            sweep.Flat(new Color(c.r, c.g, c.b, 0.4f), q => Mathf.Max(EmblemPainter.Circle(q, o.x, o.y, Across - 0.1f), Wedge(q - o, -16f, 16f)), 0.04f);
            List<Vector2> walls = new List<Vector2>();
            // Dots are placed every 4° from -16° to 16°, nine in all; the 16.01 bound keeps float
            // rounding from dropping the last one.
            for (float a = -16f; a <= 16.01f; a += 4f) walls.Add(o + EmblemPainter.Polar(Across - 0.1f, a));
            Dots(sweep, walls.ToArray(), 0.09f, 0.022f, new Color(1, 1, 1, 0.85f));
            // The two arrows point outward from ±17° to ±24°, showing the arc widening.
            Arrow(s.Layer(1f), o + EmblemPainter.Polar(Across, 17f), o + EmblemPainter.Polar(Across + 0.42f, 24f), 0.05f, PowYellow);
            Arrow(s.Layer(1f), o + EmblemPainter.Polar(Across, -17f), o + EmblemPainter.Polar(Across + 0.42f, -24f), 0.05f, PowYellow);
            obj(s.Layer(1f).At(o, UpgradeArt.PictureInk, 0f, false));
        }
        private static void Bigger(Scene s, Action<Pen> obj)
        {
            // The small faded copy on the left, the arrow and the Expand ring next to the
            // full-size copy show the object growing.
            obj(s.Layer(0.4f).At(-1f, -0.28f, 0.4f, 0f, false));
            Arrow(s.Layer(1f), EmblemPainter.V(-0.7f, -0.2f), EmblemPainter.V(-0.32f, -0.06f), 0.055f, PowYellow);
            Expand(s.Layer(1f).At(0.45f, 0.05f, 1f, 0f, false), 0.62f, PowYellow);
            obj(s.Layer(1f).At(0.45f, 0.05f, 1f, 0f, false));
        }
        private static void More(Scene s, Action<Pen> obj, int n = 3)
        {
            for (int k = 0; k < n; k++)
            {
                // With n = 3, u is -1, 0 and 1, which places copies at x -0.78, 0 and 0.78 on a
                // shallow arch: y is -0.16 at the ends and 0.02 in the middle, with tilts of 16°,
                // 0° and -16°. n = 1 is handled apart to avoid dividing by zero.
                float u = n == 1 ? 0 : k / (float)(n - 1) * 2f - 1f;   // -1..+1 across the line
                obj(s.Layer(1f).At(u * 0.78f, 0.02f - 0.18f * u * u, 0.68f, -u * 16f, false));
            }
            PlusBadge(s.Layer(1f).At(1.08f, 0.56f, 0.3f, 8f, false));
        }
        private static void Harder(Scene s, Action<Pen> obj)
        {
            Shadow(s.Layer(1f).At(0.6f, -0.68f, 1f, 0f, false), 0.6f, 0.08f, 0.35f);
            Rat(s.Layer(1f).At(0.62f, -0.36f, 0.85f, -6f, false), true);
            Dizzy(s.Layer(1f).At(0.42f, 0.02f, 0.85f, 0f, false));
            // The burst sits between the object and the rat.
            Pow(s.Layer(1f).At(0.1f, -0.05f, 0.52f, 0f, false), PowYellow, 11, 0f);
            SpeedLines(s.Layer(1f).At(-0.42f, 0.32f, 1f, -28f, false), 5, 0.8f, 0.45f, UpgradeArt.PictureInk);
            obj(s.Layer(1f).At(-0.3f, 0.26f, 0.8f, -20f, false));
        }
        private static void Lasting(Scene s, Action<Pen> obj)
        {
            obj(s.Layer(1f).At(-0.42f, -0.05f, 0.95f, 0f, false));
            Hourglass(s.Layer(1f).At(0.88f, 0.08f, 0.72f, 10f, false));
        }
        private static void Slower(Scene s, Color goo)
        {
            // The puddle is drawn first so the rat stands in it.
            Puddle(s.Layer(1f).At(0.15f, -0.62f, 1f, 0f, false), goo, 0.95f, 0.2f);
            Rat(s.Layer(1f).At(0.2f, -0.3f, 0.95f, 0f, false), false);
            // goo drips to meet the slowed rat — one fluid action
            s.Layer(1f).Flat(new Color(goo.r, goo.g, goo.b, 1f), q => Mathf.Min(Mathf.Min(
                EmblemPainter.Box(q, -0.15f, -0.5f, 0.05f, 0.14f, 0.05f, 0f),
                EmblemPainter.Box(q, 0.42f, -0.52f, 0.05f, 0.12f, 0.05f, 0f)),
                EmblemPainter.Box(q, 0.12f, -0.53f, 0.045f, 0.11f, 0.045f, 0f)));
            Spiral(s.Layer(1f).At(-0.05f, 0.45f, 0.42f, 0f, false), new Color(0.75f, 0.9f, 1f));
        }
        private static void Spiral(Pen p, Color c)
        {
            Vector2[] pts = new Vector2[40];
            for (int k = 0; k < pts.Length; k++)
            {
                // t from 0 to 1 sweeps 720°, two full turns, while the radius grows from 0.08 to
                // 0.58; y is then scaled by PictureInk.
                float t = k / (float)(pts.Length - 1), a = t * 720f;
                pts[k] = EmblemPainter.Polar(0.08f + 0.5f * t, a) * new Vector2(1f, UpgradeArt.PictureInk);
            }
            float[] w = EmblemPainter.Taper(pts.Length, k => 0.03f + 0.03f * k);
            p.Solid(c, s => EmblemPainter.Stroke(s, pts, w));
        }
        private static void Marked(Scene s)
        {
            Shadow(s.Layer(1f).At(0.05f, -0.6f, 1f, 0f, false), 0.6f, 0.08f, 0.35f);
            Rat(s.Layer(1f).At(0.05f, -0.28f, 1f, 0f, false), false);
            Target(s.Layer(1f).At(-0.2f, -0.12f, 0.72f, 0f, false));
            Pow(s.Layer(1f).At(0.75f, 0.35f, 0.22f, 0f, false), PowYellow, 9, 2f);
            Pow(s.Layer(1f).At(-0.95f, 0.2f, 0.18f, 0f, false), PowYellow, 9, 4f);
        }
        private static void Tougher(Scene s, Action<Pen> obj, Color c)
        {
            // The shield takes up the middle, with the object tucked in at its lower right.
            Shield(s.Layer(1f).At(-0.1f, 0.05f, 0.95f, 0f, false), c);
            obj(s.Layer(1f).At(0.55f, -0.35f, 0.55f, -12f, false));
            PlusBadge(s.Layer(1f).At(-0.85f, 0.5f, 0.26f, 0f, false));
        }
        private static void Healing(Scene s, Action<Pen> obj)
        {
            HeartIcon(s.Layer(1f).At(-0.15f, 0.08f, 1.1f, 0f, false));
            obj(s.Layer(1f).At(0.65f, -0.38f, 0.55f, -10f, false));
            Sparkle(s.Layer(1f).At(-0.95f, 0.55f, 0.16f, 0f, false), Color.white);
            Sparkle(s.Layer(1f).At(0.7f, 0.6f, 0.12f, 0f, false), Color.white);
        }
        private static void Pulled(Scene s, Action<Pen> item)
        {
            // The magnet is turned -90°, and the pull lines start just right of it and reach out
            // toward the items.
            Magnet(s.Layer(1f).At(-0.95f, 0.05f, 0.9f, -90f, false));
            PullLines(s.Layer(1f).At(-0.75f, 0.05f, 1f, 0f, false), 1.9f, new Color(1, 1, 1, 0.6f));
            // The three copies grow larger and nearer the magnet, showing the pull in three
            // stages.
            item(s.Layer(0.5f).At(1.12f, 0.42f, 0.38f, 10f, false));   // far
            item(s.Layer(1f).At(0.62f, -0.32f, 0.44f, -12f, false));   // pulled
            item(s.Layer(1f).At(0.05f, 0.18f, 0.5f, 6f, false));       // already here
        }
        private static void Allies(Scene s, Action<Pen> minion, int n = 3)
        {
            Shadow(s.Layer(1f).At(0.95f, -0.66f, 1f, 0f, false), 0.45f, 0.08f, 0.35f);
            Rat(s.Layer(1f).At(1f, -0.38f, 0.7f, 0f, false), true);
            for (int k = 0; k < n; k++)
            {
                // Minions step 0.55 to the right each, with a sine-based height; each one is drawn
                // 0.06 larger than the one before.
                Vector2 q = EmblemPainter.V(-1f + k * 0.55f, -0.3f + 0.35f * Mathf.Sin(k * 2.2f + 0.5f));
                Pen d = s.Layer(1f);
                SpeedLines(d.At(q + EmblemPainter.V(-0.25f, 0), 1f, 0f, false), 3, 0.4f, 0.22f, 0.5f);
                minion(d.At(q, 0.55f + 0.06f * k, 0f, false));
            }
            Pow(s.Layer(1f).At(0.6f, -0.12f, 0.24f, 0f, false), PowYellow, 9, 1f);
        }
        private static void Burning(Scene s, Action<Pen> obj)
        {
            // The central fire comes before the object and the flanking fires and embers come
            // after it, so the object sits inside the flames.
            Flame(s.Layer(1f).At(0f, -0.1f, 1.15f, 0f, false), 0f);   // ground fire, central
            obj(s.Layer(1f).At(0f, -0.08f, 0.82f, 0f, false));        // set alight
            Pen fs = s.Layer(1f);
            Flame(fs.At(-0.42f, -0.35f, 0.42f, 0f, false), -0.1f);
            Flame(fs.At(0.45f, -0.3f, 0.36f, 0f, false), 0.12f);      // flanking fires
            Embers(s.Layer(1f).At(0f, 0.2f, 1f, 0f, false), 9, 1.1f, 1f);
        }
        private static void Charged(Scene s, Action<Pen> obj, Color tint)
        {
            Pen back = s.Layer(1f);
            back.Flat(new Color(tint.r, tint.g, tint.b, 0.4f), q => EmblemPainter.Circle(q, 0f, 0f, 0.55f), 0.4f);  // charge behind item
            // The three bolts use seeds 1, 2 and 3 so that each zigzags differently, and they all
            // fan out from behind the object.
            Bolt(back, EmblemPainter.V(0.35f, 0.25f), EmblemPainter.V(1.25f, 0.55f), tint, 1f);
            Bolt(back, EmblemPainter.V(-0.35f, 0.2f), EmblemPainter.V(-1.2f, 0.6f), tint, 2f);
            Bolt(back, EmblemPainter.V(0.3f, -0.3f), EmblemPainter.V(1.15f, -0.6f), tint, 3f);
            obj(s.Layer(1f).At(0f, 0f, 0.85f, 0f, false));
            ZapSign(s.Layer(1f).At(-1.05f, -0.42f, 0.4f, -10f, false), tint);
        }
    }
}
