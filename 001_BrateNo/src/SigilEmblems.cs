using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Emblem for every boon stat, drawn in code. Each stat gets one picture, such as a leech
    /// for regeneration, a shield for armour or a hare for move speed. EmblemPainter paints
    /// them as layered shapes, and an EmblemSet caches the resulting textures.
    /// </summary>
    public static class SigilEmblems
    {
        /// <summary>
        /// Edge length in pixels of every cached emblem; Warm passes it to both the painter and the
        /// cache, so the two always agree.
        /// </summary>
        public const int Size = 256;

        static EmblemSet<StatType> set;

        public static void Warm(Func<StatType, Color> tintOf)
        {
            // Runs once; later calls keep the first tints even if a different tintOf is passed.
            if (set != null) return;
            var tints = new Dictionary<StatType, Color>();
            // Only stats that Draw handles get an entry, so tints never holds a key Paint would
            // fail on.
            foreach (StatType s in Enum.GetValues(typeof(StatType)))
                if (Has(s)) tints[s] = tintOf(s);
            // The paint delegate reads tints[s], so it must only be called for keys gathered
            // above; any other stat would throw from the dictionary lookup.
            set = new EmblemSet<StatType>("Sigil", s => Paint(s, tints[s], Size), Size, Size);
            // Paints every known stat now rather than on first Get.
            set.Warm(tints.Keys);
        }

        /// <summary>
        /// Returns null before Warm has run, and the cache decides what comes back for a stat that
        /// has no emblem.
        /// </summary>
        public static Texture2D Get(StatType s) => set?.Get(s);

        /// <summary>
        /// Builds the whole layer list just to test for a picture, so this costs as much as a full
        /// Draw and should not sit in a per-frame path.
        /// </summary>
        public static bool Has(StatType s) => Draw(s, Color.white) != null;

        /// <summary>
        /// n is the pixel edge of the output; the result is null for a stat with no emblem, so
        /// callers must check before uploading.
        /// </summary>
        public static Color32[] Paint(StatType s, Color tint, int n)
        {
            var a = Draw(s, tint);
            return a == null ? null : EmblemPainter.Render(a, n);
        }

        /// <summary>
        /// Returns null for any stat without a case, which is what Has and Paint rely on.
        /// </summary>
        static EmblemPainter.Art Draw(StatType s, Color tint)
        {
            var a = new EmblemPainter.Art();
            // Adding a new StatType needs a case here, or it silently gets no emblem and is left
            // out of the cache.
            switch (s)
            {
                case StatType.MaxHealth:       Ox(a, tint); break;
                case StatType.HealthRegen:     Leech(a, tint); break;
                case StatType.Armor:           Iron(a, tint); break;
                case StatType.MoveSpeed:       Hare(a, tint); break;
                case StatType.Damage:          Wrath(a, tint); break;
                case StatType.AttackSpeed:     Frenzy(a, tint); break;
                case StatType.Area:            Maw(a, tint); break;
                case StatType.ProjectileCount: Legion(a, tint); break;
                case StatType.ProjectileSpeed: Gale(a, tint); break;
                case StatType.CritChance:      Viper(a, tint); break;
                case StatType.PickupRange:     Hunger(a, tint); break;
                case StatType.XpGain:          Memory(a, tint); break;
                case StatType.Luck:            Raven(a, tint); break;
                case StatType.ExtraJumps:      Bat(a, tint); break;
                // Null rather than an empty Art, so an unlisted stat is told apart from a blank
                // picture.
                default:                       return null;
            }
            return a;
        }

        // ---------------- One idea per rune ----------------

        static void Ox(EmblemPainter.Art a, Color tint)
        {
            // An ox head: a horn and an ear on each side, a tuft on the brow, muzzle and gold
            // nose ring below.
            var brown = new Color(0.55f, 0.32f, 0.18f);

            // Horns: a tapering bow from the side of the head up to the tip.
            var horn = EmblemPainter.Cubic(EmblemPainter.V(0.28f, 0.40f), EmblemPainter.V(0.70f, 0.40f),
                EmblemPainter.V(0.93f, 0.56f), EmblemPainter.V(0.80f, 0.88f), 18);
            // Radius runs from 0.12 at the head to 0.025 at the tip, one value per horn sample.
            var hornR = EmblemPainter.Taper(horn.Length, k => Mathf.Lerp(0.12f, 0.025f, k));
            // Hair tuft between them.
            var tuft = new[] { EmblemPainter.V(-0.22f, 0.42f), EmblemPainter.V(-0.13f, 0.62f),
                EmblemPainter.V(-0.04f, 0.48f), EmblemPainter.V(0.05f, 0.65f),
                EmblemPainter.V(0.13f, 0.48f), EmblemPainter.V(0.22f, 0.42f) };

            // Horns go first so the head drawn later covers their roots; the mirrored point from M
            // gives both horns from one curve.
            a.Solid(EmblemPainter.Bone, p => EmblemPainter.Stroke(EmblemPainter.M(p), horn, hornR));

            // Ears with their pink inside, then head and tuft, muzzle and nose ring.
            a.Solid(brown, p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.52f, 0.17f, 0.18f, 0.085f, -15));
            a.Flat(Color.Lerp(brown, new Color(1f, 0.62f, 0.58f), 0.6f),
                p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.55f, 0.165f, 0.11f, 0.04f, -15), 0f);
            // The smooth blend gives a rounded jaw where skull and box meet; the tuft is then
            // joined with a hard min so its points stay sharp.
            a.Solid(brown, p => Mathf.Min(EmblemPainter.Smooth(
                EmblemPainter.Ellipse(p, 0f, 0.10f, 0.42f, 0.40f), EmblemPainter.Box(p, 0f, -0.32f, 0.28f, 0.30f, 0.20f), 0.14f),
                EmblemPainter.Poly(p, tuft)));
            a.Solid(new Color(0.87f, 0.67f, 0.50f), p => EmblemPainter.Ellipse(p, 0f, -0.47f, 0.31f, 0.23f));
            // Max with p.y + 0.6 cuts away everything above y = -0.6, leaving only the lower part
            // of the ring as the hanging nose ring.
            a.Solid(EmblemPainter.Gold, p => Mathf.Max(EmblemPainter.Ring(p, 0f, -0.66f, 0.12f, 0.028f), p.y + 0.6f));
            a.Ink(p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.13f, -0.45f, 0.055f, 0.085f, 20));
            a.Ink(p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.20f, 0.04f, 0.08f, 0.095f));
            a.Ink(p => EmblemPainter.Seg(EmblemPainter.M(p), EmblemPainter.V(0.07f, 0.13f), EmblemPainter.V(0.34f, 0.23f), 0.04f, 0.025f));

            // Highlight in the eye, in the stat's tint.
            a.Flat(Color.Lerp(tint, Color.white, 0.55f),
                p => EmblemPainter.Circle(EmblemPainter.M(p), 0.215f, 0.03f, 0.035f), 0f);
        }

        static void Leech(EmblemPainter.Art a, Color tint)
        {
            // A leech: a dark S with a lighter stripe and ring lines, a pink sucker with six
            // teeth at one end and two drops of blood beside it. It says drain.
            var body = new Color(0.32f, 0.31f, 0.22f);
            // Tail at the first sample and mouth at the last; the later tail and mouth points are
            // built off the two end samples.
            var path = EmblemPainter.Cubic(EmblemPainter.V(-0.62f, -0.6f), EmblemPainter.V(-0.95f, 0.32f),
                EmblemPainter.V(0.1f, 0.92f), EmblemPainter.V(0.4f, 0.1f), 28);
            // Radius swells toward the middle and thins a little toward the mouth: k = 0.5 gives
            // 0.13 + 0.06 - 0.015 = 0.175, while k = 1 gives 0.10.
            var r = EmblemPainter.Taper(path.Length, k => 0.13f + 0.06f * Mathf.Sin(Mathf.PI * k) - 0.03f * k);
            var stripe = new float[r.Length];
            for (int i = 0; i < r.Length; i++) stripe[i] = r[i] * 0.22f;
            // Pushes the tail cap 0.06 past the first sample, along the outward line from the
            // second sample.
            var tail = path[0] + (path[0] - path[1]).normalized * 0.06f;
            // Ring lines every other sample so they don't merge into a solid fringe.
            var rungA = new List<Vector2>(); var rungB = new List<Vector2>();
            // Starts at 2 and stops two short of the end so i - 1 and i + 1 stay in range and the
            // ends stay clear of rungs.
            for (int i = 2; i < path.Length - 2; i += 2)
            {
                // Central difference gives the tangent; its normal times 95% of the local radius
                // puts both rung ends just inside the wall.
                var tg = (path[i + 1] - path[i - 1]).normalized;
                var side = new Vector2(-tg.y, tg.x) * r[i] * 0.95f;
                rungA.Add(path[i] - side); rungB.Add(path[i] + side);
            }
            var ra = rungA.ToArray(); var rb = rungB.ToArray();
            var mouth = path[path.Length - 1] + (path[path.Length - 1] - path[path.Length - 2]).normalized * 0.04f;
            var teeth = new Vector2[6];
            // Six teeth 60 degrees apart, offset by 30, on a ring of radius 0.115 round the sucker
            // centre.
            for (int i = 0; i < teeth.Length; i++) teeth[i] = mouth + EmblemPainter.Rot(EmblemPainter.V(0, 0.115f), i * 60 + 30);
            var drop = new[] { EmblemPainter.V(0.58f, -0.22f), EmblemPainter.V(0.71f, -0.56f), EmblemPainter.V(0.45f, -0.56f) };
            var drip = new[] { EmblemPainter.V(0.82f, 0.03f), EmblemPainter.V(0.875f, -0.14f), EmblemPainter.V(0.765f, -0.14f) };

            a.Solid(Color.Lerp(body, EmblemPainter.InkColor, 0.2f), p => EmblemPainter.Circle(p, tail.x, tail.y, 0.14f));
            a.Solid(body, p => EmblemPainter.Stroke(p, path, r));
            a.Flat(Color.Lerp(tint, Color.white, 0.15f), p => EmblemPainter.Stroke(p, path, stripe), 0f);
            a.Ink(p =>
            {
                float d = float.MaxValue;
                for (int i = 0; i < ra.Length; i++) d = Mathf.Min(d, EmblemPainter.Seg(p, ra[i], rb[i], 0.014f, 0.014f));
                // The stroke distance plus 0.03 is a body shape pulled 0.03 inward; taking the max
                // trims each rung to that shrunk body.
                return Mathf.Max(d, EmblemPainter.Stroke(p, path, r) + 0.03f);   // rungs never leave the wall
            }, 0.75f);
            // Mouth: a pink sucker with an ink centre and six paper teeth.
            a.Solid(Color.Lerp(body, new Color(0.9f, 0.5f, 0.5f), 0.45f),
                p => EmblemPainter.Circle(p, mouth.x, mouth.y, 0.17f));
            a.Ink(p => EmblemPainter.Circle(p, mouth.x, mouth.y, 0.085f));
            // Teeth are added after the ink centre so they sit on top of it.
            a.Flat(EmblemPainter.Paper, p =>
            {
                float d0 = float.MaxValue;
                foreach (var t in teeth) d0 = Mathf.Min(d0, EmblemPainter.Circle(p, t.x, t.y, 0.024f));
                return d0;
            }, 0f);
            // Two drops: a large one with a shine and a small one.
            a.Solid(EmblemPainter.Blood, p => EmblemPainter.Smooth(EmblemPainter.Circle(p, 0.58f, -0.6f, 0.17f), EmblemPainter.Poly(p, drop), 0.06f));
            // Each drop is a circle blended into a triangle pointing up, giving the pointed top.
            a.Solid(EmblemPainter.Blood, p => EmblemPainter.Smooth(EmblemPainter.Circle(p, 0.82f, -0.14f, 0.075f), EmblemPainter.Poly(p, drip), 0.03f));
            a.Flat(new Color(1, 1, 1, 0.75f),
                p => EmblemPainter.Ellipse(p, 0.51f, -0.57f, 0.035f, 0.065f, -25), 0f);
        }

        static void Iron(EmblemPainter.Art a, Color tint)
        {
            // A heater shield, ink-ringed, with a plus of iron — armour.
            var dark = Color.Lerp(tint, EmblemPainter.InkColor, 0.25f);
            Vector2[] rivets =
            {
                EmblemPainter.V(0, 0.66f), EmblemPainter.V(0.55f, 0.655f), EmblemPainter.V(-0.55f, 0.655f),
                EmblemPainter.V(0.565f, 0.20f), EmblemPainter.V(-0.565f, 0.20f), EmblemPainter.V(0.475f, -0.30f),
                EmblemPainter.V(-0.475f, -0.30f), EmblemPainter.V(0.28f, -0.60f), EmblemPainter.V(-0.28f, -0.60f), EmblemPainter.V(0, -0.74f),
            };

            // Heater shield: a rect top over the intersection of two large circles, which meet
            // in a pointed base.
            float Heater(Vector2 p)
            {
                // Flat-topped upper part, rounded corners of radius 0.07.
                float rect = EmblemPainter.Box(p, 0f, 0.42f, 0.62f, 0.30f, 0.07f);
                // Two 1.038 circles offset by ±0.418 overlap in a lens whose lower tip forms the
                // point; the max with p.y - 0.30 keeps only the part below y = 0.30, under the
                // rect.
                float curve = Mathf.Max(Mathf.Max(EmblemPainter.Circle(p, 0.418f, 0.12f, 1.038f),
                                                  EmblemPainter.Circle(p, -0.418f, 0.12f, 1.038f)), p.y - 0.30f);
                return Mathf.Min(rect, curve);
            }
            // Scale and Shift are set before any layer is added.
            a.Scale = 1.08f;
            a.Shift = EmblemPainter.V(0, 0.05f);
            a.Solid(EmblemPainter.Steel, Heater);
            // Heater(p) + 0.11 is the shield inset by 0.11, which leaves a steel rim round a
            // darker field.
            a.Solid(dark, p => Heater(p) + 0.11f);
            // The plus is clipped to that same inset field so its arms stop at the inner edge of
            // the rim.
            a.Solid(Color.Lerp(EmblemPainter.Steel, Color.white, 0.15f), p => Mathf.Max(Mathf.Min(
                EmblemPainter.Box(p, 0f, 0f, 0.075f, 1f, 0f),
                EmblemPainter.Box(p, 0f, 0.30f, 1f, 0.075f, 0f)), Heater(p) + 0.11f));
            a.Solid(EmblemPainter.Steel, p => EmblemPainter.Circle(p, 0f, 0.30f, 0.15f));
            a.Flat(new Color(1, 1, 1, 0.8f),
                p => EmblemPainter.Circle(p, -0.05f, 0.35f, 0.04f), 0f);
            a.Ink(p => Mathf.Min(
                EmblemPainter.Seg(p, EmblemPainter.V(-0.42f, 0.58f), EmblemPainter.V(-0.27f, 0.47f), 0.014f, 0.008f),
                EmblemPainter.Seg(p, EmblemPainter.V(0.28f, -0.20f), EmblemPainter.V(0.40f, -0.08f), 0.014f, 0.008f)), 0.6f);
            // Rivets: ten ink studs round the rim, each with a paper dot.
            a.Ink(p => { float m = float.MaxValue; foreach (var q in rivets) m = Mathf.Min(m, EmblemPainter.Circle(p, q.x, q.y, 0.042f)); return m; }, 1f);
            // Each dot is shifted up and left of its stud and is smaller, so a crescent of ink
            // stays on the lower right.
            a.Flat(EmblemPainter.Paper, p => { float m = float.MaxValue; foreach (var q in rivets) m = Mathf.Min(m, EmblemPainter.Circle(p, q.x - 0.006f, q.y + 0.006f, 0.026f)); return m; }, 0f);
        }

        static void Hare(EmblemPainter.Art a, Color tint)
        {
            // A running hare, ear laid back, far legs in a darker tone behind the body.
            var fur = new Color(0.74f, 0.56f, 0.38f);
            // Far-side parts use this darker fur so they read as behind the body.
            var dark = Color.Lerp(fur, EmblemPainter.InkColor, 0.25f);
            // Moves the whole hare slightly right and down within the frame.
            a.Shift = EmblemPainter.V(0.04f, -0.04f);
            // The dash's wind ticks, behind the beast.
            a.Flat(Color.Lerp(tint, Color.white, 0.4f), p => Mathf.Min(Mathf.Min(
                EmblemPainter.Seg(p, EmblemPainter.V(-0.97f, 0.36f), EmblemPainter.V(-0.66f, 0.36f), 0.012f, 0.030f),
                EmblemPainter.Seg(p, EmblemPainter.V(-0.99f, 0.10f), EmblemPainter.V(-0.72f, 0.10f), 0.012f, 0.030f)),
                EmblemPainter.Seg(p, EmblemPainter.V(-0.92f, -0.58f), EmblemPainter.V(-0.62f, -0.58f), 0.012f, 0.028f)), 0f);
            // Far ear and far legs, behind the body.
            a.Solid(dark, p => EmblemPainter.Ellipse(p, 0.12f, 0.62f, 0.075f, 0.30f, 50));
            // Far legs are drawn before the body so the body covers where they join it.
            a.Solid(dark, p => EmblemPainter.Seg(p, EmblemPainter.V(0.30f, -0.10f), EmblemPainter.V(0.64f, -0.38f), 0.07f, 0.045f));
            a.Solid(dark, p => EmblemPainter.Seg(p, EmblemPainter.V(-0.42f, -0.20f), EmblemPainter.V(-0.90f, -0.32f), 0.08f, 0.05f));
            // Body: a long ellipse blended into a rounded rump.
            a.Solid(fur, p => EmblemPainter.Smooth(
                EmblemPainter.Ellipse(p, -0.08f, -0.02f, 0.44f, 0.25f, 12),
                EmblemPainter.Ellipse(p, -0.35f, -0.08f, 0.22f, 0.22f), 0.08f));
            // Haunch and hind leg blend into one smooth piece, drawn over the body.
            a.Solid(fur, p => EmblemPainter.Smooth(
                EmblemPainter.Ellipse(p, -0.36f, -0.12f, 0.20f, 0.18f),
                EmblemPainter.Seg(p, EmblemPainter.V(-0.45f, -0.25f), EmblemPainter.V(-0.92f, -0.45f), 0.09f, 0.055f), 0.06f)); // rear haunch + leg
            // Near foreleg reaching forward.
            a.Solid(fur, p => EmblemPainter.Seg(p, EmblemPainter.V(0.22f, -0.12f), EmblemPainter.V(0.58f, -0.48f), 0.075f, 0.050f));
            // White tail.
            a.Solid(new Color(0.97f, 0.93f, 0.85f), p => EmblemPainter.Circle(p, -0.54f, 0.12f, 0.100f));
            // Head with muzzle.
            a.Solid(fur, p => EmblemPainter.Smooth(EmblemPainter.Circle(p, 0.40f, 0.20f, 0.190f),
                EmblemPainter.Ellipse(p, 0.57f, 0.13f, 0.13f, 0.10f, -10f), 0.06f));
            // Near ear laid back, pink inside.
            a.Solid(fur, p => EmblemPainter.Ellipse(p, 0.24f, 0.62f, 0.085f, 0.32f, 40f));
            // The pink inner ear shares the ear's centre and angle, only narrower, so it stays
            // inside the ear.
            a.Flat(new Color(0.96f, 0.68f, 0.66f), p => EmblemPainter.Ellipse(p, 0.245f, 0.62f, 0.035f, 0.23f, 40f), 0f);
            a.Ink(p => EmblemPainter.Circle(p, 0.45f, 0.25f, 0.05f));
            // The glint is offset up and right from the eye centre and much smaller, so it lands
            // on the eye.
            a.Flat(Color.white, p => EmblemPainter.Circle(p, 0.465f, 0.265f, 0.018f), 0f);   // eye glint
            a.Ink(p => EmblemPainter.Circle(p, 0.69f, 0.16f, 0.028f));
        }

        static void Wrath(EmblemPainter.Art a, Color tint)
        {
            // A horned bull skull: two horns, a cracked bone brow, ink eye, snout and jaw, and a
            // glowing eye.
            var horn = EmblemPainter.Cubic(EmblemPainter.V(0.26f, 0.46f), EmblemPainter.V(0.66f, 0.46f),
                EmblemPainter.V(0.80f, 0.68f), EmblemPainter.V(0.60f, 0.88f), 18);
            // Horn radius narrows from 0.13 at the skull to 0.02 at the tip.
            var hornR = EmblemPainter.Taper(horn.Length, k => Mathf.Lerp(0.13f, 0.02f, k));
            // One tapering crack down the brow.
            var crack = new[] { EmblemPainter.V(0.10f, 0.66f), EmblemPainter.V(0.16f, 0.54f),
                                EmblemPainter.V(0.09f, 0.46f), EmblemPainter.V(0.14f, 0.38f) };
            // Four points give four radii, from 0.022 down to 0.008.
            var crackR = EmblemPainter.Taper(crack.Length, k => Mathf.Lerp(0.022f, 0.008f, k));
            // Glow colour: the tint warmed towards gold.
            var starC = Color.Lerp(tint, new Color(1f, 0.85f, 0.35f), 0.55f);

            // Small upward shift for the whole skull.
            a.Shift = EmblemPainter.V(0f, 0.04f);
            a.Solid(Color.Lerp(new Color(0.68f, 0.12f, 0.10f), tint, 0.3f),
                p => EmblemPainter.Stroke(EmblemPainter.M(p), horn, hornR));                 // horns in back
            // Negating a circle and taking the max cuts that circle out, giving the hollow cheeks;
            // through M the same cut is made on both sides.
            a.Solid(EmblemPainter.Bone, p => Mathf.Max(
                EmblemPainter.Smooth(EmblemPainter.Circle(p, 0f, 0.20f, 0.48f),               // skull
                                     EmblemPainter.Box(p, 0f, -0.34f, 0.28f, 0.26f, 0.10f), 0.16f),
                -EmblemPainter.Circle(EmblemPainter.M(p), 0.47f, -0.26f, 0.14f)));
            // Max with a half-plane trims each eye along a slanted line, giving an angry brow.
            a.Ink(p => Mathf.Max(EmblemPainter.Ellipse(EmblemPainter.M(p), 0.19f, 0.08f, 0.16f, 0.13f, -15f),
                                 EmblemPainter.Side(EmblemPainter.M(p), EmblemPainter.V(0.02f, 0.05f), EmblemPainter.V(0.38f, 0.25f))));   // eye, clipped to a slant
            a.Ink(p => EmblemPainter.Poly(p, new[] {
                EmblemPainter.V(0f, -0.06f), EmblemPainter.V(0.075f, -0.22f), EmblemPainter.V(-0.075f, -0.22f) }));   // snout
            a.Ink(p => EmblemPainter.Box(p, 0f, -0.43f, 0.215f, 0.075f, 0.030f));  // jaw
            // Two teeth on each side of the centre line via M, sitting on the jaw slot.
            a.Flat(EmblemPainter.Bone, p => Mathf.Min(
                EmblemPainter.Box(EmblemPainter.M(p), 0.055f, -0.43f, 0.04f, 0.056f, 0.016f),
                EmblemPainter.Box(EmblemPainter.M(p), 0.155f, -0.43f, 0.04f, 0.056f, 0.016f)), 0f); // teeth
            // Not mirrored, so the crack marks only one side of the brow.
            a.Ink(p => EmblemPainter.Stroke(p, crack, crackR));              // cracked brow, end to end
            // Glow in the eye: a soft halo and a hot core.
            a.Flat(new Color(starC.r, starC.g, starC.b, 0.6f),
                p => EmblemPainter.Circle(EmblemPainter.M(p), 0.18f, 0.04f, 0.10f), 0.12f);
            // Core and centre dot share the halo's centre; drawn after the halo so they stay
            // bright.
            a.Flat(starC, p => EmblemPainter.Circle(EmblemPainter.M(p), 0.18f, 0.04f, 0.048f), 0f);
            a.Flat(Color.white, p => EmblemPainter.Circle(EmblemPainter.M(p), 0.18f, 0.04f, 0.020f), 0f);
        }

        static void Frenzy(EmblemPainter.Art a, Color tint)
        {
            // Crossed blades, slash arcs above — attack speed.
            var blade = new[] { EmblemPainter.V(0, 0.98f), EmblemPainter.V(0.10f, 0.78f),
                                EmblemPainter.V(0.10f, 0.04f), EmblemPainter.V(-0.10f, 0.04f), EmblemPainter.V(-0.10f, 0.78f) };
            // Despite its name, this brown fills the grip, while the guard and pommel use Gold.
            var gold = new Color(0.42f, 0.24f, 0.15f);

            // Two swords canted at ±38 degrees about a shared pivot, crossing in an X.
            var pivot = EmblemPainter.V(0f, 0.02f);
            // Both swords turn about the pivot, and hilt sets where each blade's own origin sits;
            // Local takes the pair for every piece of one sword.
            var hilt = EmblemPainter.V(0f, 0.30f);
            a.Scale = 1.12f;
            var bright = Color.Lerp(tint, Color.white, 0.5f);
            // The slash arcs are drawn before the swords so the blades cover them.
            foreach (float deg in new[] { 30f, 100f })
            {
                // Two slashes, each a tapered 50-degree arc.
                var arc = EmblemPainter.ArcPoints(pivot, 0.84f, deg, deg + 50, 14);
                // Width is 0.008 at both ends and peaks at 0.038 midway.
                var arcR = EmblemPainter.Taper(arc.Length, k => 0.008f + 0.030f * Mathf.Sin(Mathf.PI * k));
                a.Flat(bright, p => EmblemPainter.Stroke(p, arc, arcR), 0f);
            }
            foreach (float cant in new[] { -38f, 38f })
            {
                // Copied into a loop-local so each lambda captures its own angle.
                float deg = cant;
                a.Solid(EmblemPainter.Steel, p => EmblemPainter.Poly(EmblemPainter.Local(p, pivot, deg, hilt), blade));
                a.Flat(Color.Lerp(EmblemPainter.Steel, EmblemPainter.InkColor, 0.45f),
                    p => EmblemPainter.Seg(EmblemPainter.Local(p, pivot, deg, hilt),
                        EmblemPainter.V(0f, 0.12f), EmblemPainter.V(0f, 0.74f), 0.016f, 0.010f), 0f);  // fuller
                a.Solid(gold, p => EmblemPainter.Box(EmblemPainter.Local(p, pivot, deg, hilt), 0, -0.25f, 0.055f, 0.19f, 0.020f));   // grip
                a.Ink(p =>
                {
                    var w = EmblemPainter.Local(p, pivot, deg, hilt);
                    // The three thin bands are clipped to the grip box so the ribs never stick out
                    // past the grip.
                    return Mathf.Max(Mathf.Min(Mathf.Min(
                        EmblemPainter.Box(w, 0f, -0.15f, 0.10f, 0.010f), EmblemPainter.Box(w, 0f, -0.25f, 0.10f, 0.010f)),
                        EmblemPainter.Box(w, 0f, -0.35f, 0.10f, 0.010f)), EmblemPainter.Box(w, 0f, -0.25f, 0.055f, 0.19f, 0.020f));
                }, 0.8f);                                   // ink ribs across the grip
                a.Solid(EmblemPainter.Gold, p => { var w = EmblemPainter.Local(p, pivot, deg, hilt);
                    // M mirrors across the blade axis, so a single ball offset 0.25 gives one on
                    // each end of the guard.
                    return Mathf.Min(EmblemPainter.Box(w, 0, 0, 0.24f, 0.045f, 0.020f), EmblemPainter.Circle(EmblemPainter.M(w), 0.25f, 0f, 0.06f)); });  // cross-guard + quillon balls
                a.Solid(EmblemPainter.Gold, p => EmblemPainter.Circle(EmblemPainter.Local(p, pivot, deg, hilt), 0f, -0.49f, 0.080f));   // pommel
            }
        }

        static void Maw(EmblemPainter.Art a, Color tint)
        {
            // A wide open mouth inside a scalloped rim, with a ring of teeth and tongue — area.
            // Four swirl ticks around it show the reach.
            var dark = Color.Lerp(tint, new Color(0.45f, 0.18f, 0.3f), 0.5f);   // deep self-tone rim
            // Teeth set just off the mouth edge, longest at the ends.
            var upper = Teeth(new[] { -0.44f, -0.22f, 0f, 0.22f, 0.44f },
                              new[] {  0.36f, 0.20f, 0.17f, 0.20f, 0.36f }, 0.70f, 0.47f, top: true);
            // One fewer tooth than the upper row, offset by half a step so the rows interlock.
            var lower = Teeth(new[] { -0.33f, -0.11f, 0.11f, 0.33f },
                              new[] {  0.30f, 0.15f, 0.15f, 0.30f }, 0.70f, 0.47f, top: false);
            var bright = Color.Lerp(tint, Color.white, 0.5f);
            // Four ticks spread round the full circle.
            foreach (float deg in new[] { 25f, 120f, 205f, 300f })
            {
                // One ~35-degree tick per quadrant.
                var arc = EmblemPainter.ArcPoints(EmblemPainter.V(0, 0), 0.94f, deg, deg + 35, 12);
                var arcR = EmblemPainter.Taper(arc.Length, k => 0.006f + 0.024f * Mathf.Sin(Mathf.PI * k));
                a.Flat(new Color(bright.r, bright.g, bright.b, 0.75f),
                    p => EmblemPainter.Stroke(p, arc, arcR), 0f);
            }
            // Subtracting the cosine term swells and shrinks the rim ten times round the angle,
            // giving the scalloped edge.
            a.Solid(dark, p => EmblemPainter.Ellipse(p, 0, 0, 0.84f, 0.62f, 0f) - 0.03f * Mathf.Cos(10 * Mathf.Atan2(p.y, p.x)));
            // The three ellipses nest, rim, lip and mouth, each drawn over the last.
            a.Solid(new Color(0.86f, 0.33f, 0.42f), p => EmblemPainter.Ellipse(p, 0f, 0f, 0.70f, 0.47f));
            a.Solid(new Color(0.2f, 0.05f, 0.09f), p => EmblemPainter.Ellipse(p, 0f, 0f, 0.60f, 0.36f));
            // Darker throat in the middle.
            a.Flat(new Color(EmblemPainter.InkColor.r, EmblemPainter.InkColor.g, EmblemPainter.InkColor.b, 0.9f),
                p => EmblemPainter.Ellipse(p, 0f, 0.02f, 0.30f, 0.14f), 0.16f);
            // Max with the mouth ellipse keeps the tongue inside the opening.
            a.Solid(new Color(0.88f, 0.4f, 0.5f), p =>
                Mathf.Max(EmblemPainter.Ellipse(p, 0.04f, -0.32f, 0.36f, 0.17f), EmblemPainter.Ellipse(p, 0f, 0f, 0.60f, 0.36f))); // tongue, clipped to the mouth
            a.Ink(p => EmblemPainter.Seg(p, EmblemPainter.V(0.04f, -0.2f), EmblemPainter.V(0.04f, -0.3f), 0.012f, 0.006f), 0.6f);  // groove
            // Lower teeth first, so where the rows overlap the uppers show on top.
            a.Solid(EmblemPainter.Bone, p => EmblemPainter.Nearest(p, lower));   // lower first…
            a.Solid(EmblemPainter.Bone, p => EmblemPainter.Nearest(p, upper));   // …uppers on top
            a.Flat(new Color(EmblemPainter.Paper.r, EmblemPainter.Paper.g, EmblemPainter.Paper.b, 0.85f),
                p => EmblemPainter.Seg(p, EmblemPainter.V(0.12f, -0.58f), EmblemPainter.V(0.13f, -0.80f), 0.018f, 0.032f), 0f);   // drool
        }

        // Teeth along an elliptical mouth edge (half-axes gx, gy): each is a five-point polygon
        // whose base sits just outside the edge and whose point leans gently toward the middle.
        static Vector2[][] Teeth(float[] xs, float[] lengths, float gx, float gy, bool top)
        {
            // xs and lengths must have the same length; each entry gives one tooth.
            var teeth = new Vector2[xs.Length][];
            for (int i = 0; i < xs.Length; i++)
            {
                float x = xs[i];
                // Teeth longer than 0.25 get a half base of 0.105, the others 0.085.
                float f = lengths[i] > 0.25f ? 0.105f : 0.085f;   // long teeth a touch wider
                float sign = top ? 1f : -1f;
                // Clamping at zero keeps the root valid when x ± f runs past the half axis gx.
                float Edge(float at) => sign * gy * Mathf.Sqrt(Mathf.Max(0f, 1f - at * at / (gx * gx)));   // mouth edge height at x
                // Shifts each tip toward x = 0 by a quarter of its x; a tooth at 0.44 leans in by
                // 0.11.
                float tuck = -x * 0.25f;   // lean toward the middle
                // Base points sit 0.02 beyond the edge, and the three others step inward at 55%,
                // 60% and 100% of the length.
                teeth[i] = new[] { EmblemPainter.V(x - f, Edge(x - f) + sign * 0.02f), EmblemPainter.V(x + f, Edge(x + f) + sign * 0.02f),
                    EmblemPainter.V(x + f * 0.35f + tuck * 0.5f, Edge(x) - sign * lengths[i] * 0.6f),
                    EmblemPainter.V(x + tuck, Edge(x) - sign * lengths[i]),
                    EmblemPainter.V(x - f * 0.55f + tuck * 0.5f, Edge(x) - sign * lengths[i] * 0.55f) };
            }
            return teeth;
        }

        static void Legion(EmblemPainter.Art a, Color tint)
        {
            // Three spears fanned out from behind a gold-rimmed round shield with studs.
            var head = new[] { EmblemPainter.V(0, 0.98f), EmblemPainter.V(0.11f, 0.72f),
                               EmblemPainter.V(0.04f, 0.55f), EmblemPainter.V(-0.04f, 0.55f), EmblemPainter.V(-0.11f, 0.72f) };
            // The shaft point is used both as the turning pivot and as the origin of each spear's
            // own frame.
            var shaft = EmblemPainter.V(0f, -0.5f);
            var rivets = new Vector2[8];
            // Eight studs 45 degrees apart starting at 22.5, on radius 0.42 round the shield
            // centre.
            for (int i = 0; i < rivets.Length; i++) rivets[i] = EmblemPainter.V(0, -0.38f) + EmblemPainter.Polar(0.42f, 22.5f + i * 45f);
            a.Shift = EmblemPainter.V(0f, 0.03f);
            // The upright spear comes last so it sits on top of the two slanted ones.
            foreach (float rake in new[] { 26f, -26f, 0f })
            {
                // Each spear is rotated about the shared pivot below the shield.
                float deg = rake;
                a.Solid(EmblemPainter.Wood, p => EmblemPainter.Seg(EmblemPainter.Local(p, shaft, deg, shaft), EmblemPainter.V(0, -0.9f), EmblemPainter.V(0, 0.56f), 0.04f, 0.04f));
                a.Solid(EmblemPainter.Steel, p => EmblemPainter.Poly(EmblemPainter.Local(p, shaft, deg, shaft), head));
                a.Solid(EmblemPainter.Gold, p => EmblemPainter.Box(EmblemPainter.Local(p, shaft, deg, shaft), 0, 0.53f, 0.055f, 0.030f, 0.010f));
            }
            // The shield is drawn after all spears so it covers their lower shafts.
            a.Solid(EmblemPainter.Gold, p => EmblemPainter.Circle(p, 0f, -0.38f, 0.47f));
            a.Solid(Color.Lerp(tint, EmblemPainter.InkColor, 0.2f), p => EmblemPainter.Circle(p, 0f, -0.38f, 0.37f));
            // The cross bars are clipped to the inner field so they stop at the gold rim.
            a.Solid(Color.Lerp(EmblemPainter.Gold, Color.white, 0.20f), p => Mathf.Max(Mathf.Min(EmblemPainter.Box(p, 0f, -0.38f, 0.40f, 0.035f, 0f), EmblemPainter.Box(p, 0f, -0.38f, 0.035f, 0.40f, 0f)), EmblemPainter.Circle(p, 0f, -0.38f, 0.37f)));
            a.Solid(EmblemPainter.Steel, p => EmblemPainter.Circle(p, 0f, -0.38f, 0.11f));
            a.Flat(new Color(1, 1, 1, 0.8f),
                p => EmblemPainter.Circle(p, -0.035f, -0.345f, 0.030f), 0f);      // boss glint
            a.Ink(p => { float d = float.MaxValue; foreach (var q in rivets) d = Mathf.Min(d, EmblemPainter.Circle(p, q.x, q.y, 0.030f)); return d; }, 0.8f);
        }

        static void Gale(EmblemPainter.Art a, Color tint)
        {
            // A gale: three gust strokes, each curling at its end, blowing two leaves along.
            var bright = Color.Lerp(tint, Color.white, 0.6f);
            // Moves the whole scene right and slightly up.
            a.Shift = EmblemPainter.V(0.1f, 0.02f);
            // Each call fills its own width array through out; g1 pairs with r1 and so on, and the
            // pairs must not be swapped.
            var g1 = Gust(-0.88f, 0.22f, 0.36f, 0.25f, up: true, out var r1);
            var g2 = Gust(-0.95f, 0.50f, -0.02f, 0.24f, up: false, out var r2);
            var g3 = Gust(-0.78f, -0.02f, -0.60f, 0.20f, up: true, out var r3);
            a.Solid(bright, p => EmblemPainter.Stroke(p, g1, r1));
            a.Solid(Color.Lerp(bright, tint, 0.25f), p => EmblemPainter.Stroke(p, g2, r2));
            a.Solid(bright, p => EmblemPainter.Stroke(p, g3, r3));
            // The blown leaf, with an ink vein.
            var leaf = new Color(0.47f, 0.76f, 0.34f);
            a.Solid(leaf, p => Leaf(p, EmblemPainter.V(0.66f, 0.42f), 0.13f, 30));
            a.Ink(p => EmblemPainter.Seg(EmblemPainter.Rot(p - EmblemPainter.V(0.66f, 0.42f), -30),
                EmblemPainter.V(-0.12f, 0), EmblemPainter.V(0.10f, 0), 0.012f, 0.006f), 0.7f);
            a.Solid(Color.Lerp(leaf, new Color(0.9f, 0.7f, 0.2f), 0.5f),
                p => Leaf(p, EmblemPainter.V(-0.52f, 0.72f), 0.10f, -20));   // a smaller yellowed leaf
        }

        // A gust: a straight run from x0 to x1 at height y, then a spiral curl of the given
        // radius up or down, with widths swelling and then thinning along it.
        static Vector2[] Gust(float x0, float x1, float y, float radius, bool up, out float[] widths)
        {
            var pts = new List<Vector2>();
            // Eight samples from x0 up to but not including x1; the curl starts at the run's end.
            for (int i = 0; i < 8; i++) pts.Add(EmblemPainter.V(Mathf.Lerp(x0, x1, i / 8f), y));
            // Centre of the curl, one radius above or below the end of the run.
            var head = EmblemPainter.V(x1, up ? y + radius : y - radius);
            // i runs from 0 to 22 inclusive, so the curl has 23 samples and the first lands
            // exactly at (x1, y).
            for (int i = 0; i <= 22; i++)
            {
                // The curl radius halves over the turn, which gives the spiral.
                float k = i / 22f, r = radius * (1f - 0.5f * k);
                // Sweeps 340 degrees from straight below or above the centre, counterclockwise
                // when up, clockwise when down.
                float deg = (up ? -90f + 340f * k : 90f - 340f * k) * Mathf.Deg2Rad;
                pts.Add(head + new Vector2(Mathf.Cos(deg), Mathf.Sin(deg)) * r);
            }
            var p = pts.ToArray();
            // Width climbs from 0.012 to 0.065 over the first 35% of the path, then falls to 0.022
            // at the end.
            widths = EmblemPainter.Taper(p.Length, k => k < 0.35f ? Mathf.Lerp(0.012f, 0.065f, k / 0.35f) : Mathf.Lerp(0.065f, 0.022f, (k - 0.35f) / 0.65f));
            return p;
        }

        static float Leaf(Vector2 p, Vector2 c, float half, float deg)
        {
            // Rotates into the leaf's frame so the lens is built along the x axis.
            var q = EmblemPainter.Rot(p - c, -deg);
            // A lens: the intersection of two circles of radius 1.25 x half.
            float len = half * 1.25f, from = Mathf.Sqrt(len * len - half * half);
            // The two circles must overlap, which needs len greater than half; with the 1.25
            // factor that always holds.
            return Mathf.Max(EmblemPainter.Circle(q, 0, from, len), EmblemPainter.Circle(q, 0, -from, len));
        }

        static void Viper(EmblemPainter.Art a, Color tint)
        {
            // A hooded serpent reared up: green hood with a bright belly, eye spots on the hood,
            // and a head with fang and forked tongue.
            var scale = new Color(0.36f, 0.56f, 0.24f);
            // Belly colour; it is also reused for the pupil rings on the hood.
            var bright = new Color(0.93f, 0.85f, 0.55f);
            // Neck: a trapezoid narrowing down from the hood.
            var neck = new[] { EmblemPainter.V(-0.32f, -0.08f), EmblemPainter.V(0.32f, -0.08f),
                               EmblemPainter.V(0.15f, -0.64f), EmblemPainter.V(-0.15f, -0.64f) };
            var fang = new[] { EmblemPainter.V(0.032f, 0.35f), EmblemPainter.V(0.075f, 0.35f), EmblemPainter.V(0.055f, 0.24f) };
            var tongue = new[] { EmblemPainter.V(0f, 0.32f), EmblemPainter.V(0f, 0.16f) };
            // One radius per tongue point.
            var tongueR = new[] { 0.018f, 0.016f };
            var hood = Color.Lerp(tint, new Color(1f, 0.9f, 0.3f), 0.35f);
            // Small upward shift for the whole snake.
            a.Shift = EmblemPainter.V(0, 0.04f);
            // Shadow and coils on the ground.
            a.Solid(Color.Lerp(scale, EmblemPainter.InkColor, 0.15f), p => EmblemPainter.Ellipse(p, 0, -0.8f, 0.56f, 0.13f));
            a.Solid(scale, p => EmblemPainter.Ellipse(p, 0, -0.63f, 0.44f, 0.12f));
            // The hood blended into the neck, and the belly strip clipped to it.
            float Hood(Vector2 p) => EmblemPainter.Smooth(EmblemPainter.Ellipse(p, 0, 0.12f, 0.56f, 0.52f), EmblemPainter.Poly(p, neck), 0.12f);
            // The belly strip is clipped to the hood, so it never shows past the outline.
            float Dome(Vector2 p) => Mathf.Max(
                EmblemPainter.Box(p, 0, -0.17f, 0.12f, 0.45f, 0.10f),
                Hood(p));
            // The hood is drawn before the belly, and the belly before its rungs.
            a.Solid(scale, Hood);
            a.Solid(bright, Dome);
            // Belly scales: ink rungs across the belly strip only.
            a.Ink(p => { float d = float.MaxValue; for (float y = -0.52f; y < 0.25f; y += 0.10f) d = Mathf.Min(d, EmblemPainter.Box(p, 0, y, 0.20f, 0.008f)); return Mathf.Max(d, Dome(p)); }, 0.55f);
            // Eye spots on the hood.
            a.Ink(p => EmblemPainter.Ring(EmblemPainter.M(p), 0.3f, 0.2f, 0.1f, 0.028f), 1f);
            // Matches the ring centre, filling it with the belly colour.
            a.Flat(bright, p => EmblemPainter.Circle(EmblemPainter.M(p), 0.3f, 0.2f, 0.05f), 0f);
            // Head, open mouth, fang, forked tongue, then the eye and pupil.
            a.Solid(Color.Lerp(scale, EmblemPainter.InkColor, 0.12f), p => EmblemPainter.Smooth(
                EmblemPainter.Ellipse(p, 0f, 0.52f, 0.21f, 0.16f), EmblemPainter.Ellipse(p, 0f, 0.40f, 0.13f, 0.10f), 0.06f));
            a.Ink(p => EmblemPainter.Ellipse(p, 0f, 0.33f, 0.10f, 0.055f));
            a.Flat(EmblemPainter.Bone, p => EmblemPainter.Poly(EmblemPainter.M(p), fang), 0f);
            a.Flat(new Color(0.9f, 0.22f, 0.28f), p => Mathf.Min(EmblemPainter.Stroke(p, tongue, tongueR),
                EmblemPainter.Seg(EmblemPainter.M(p), EmblemPainter.V(0f, 0.17f), EmblemPainter.V(0.055f, 0.08f), 0.016f, 0.008f)), 0f);
            // The eye colour leans toward yellow from the stat tint.
            a.Flat(hood, p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.1f, 0.54f, 0.048f, 0.040f, -20), 0f);
            a.Ink(p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.1f, 0.54f, 0.012f, 0.035f), 1f);
        }

        static void Hunger(EmblemPainter.Art a, Color tint)
        {
            // A grasping hand reaching up for three gems — pickup range. Five fingers, each a
            // tapered stroke ending in a dark claw, with ink knuckle creases.
            var flesh = new Color(0.62f, 0.68f, 0.54f);
            // Each lane is base, joint, tip; the joint is where the crease is drawn.
            var clawC = new Color(0.24f, 0.21f, 0.26f);
            Vector2[][] lanes =
            {
                new[] { EmblemPainter.V(-0.20f, -0.06f), EmblemPainter.V(-0.34f, 0.20f), EmblemPainter.V(-0.44f, 0.40f) },
                new[] { EmblemPainter.V(-0.07f, 0.00f), EmblemPainter.V(-0.11f, 0.30f), EmblemPainter.V(-0.15f, 0.55f) },
                new[] { EmblemPainter.V( 0.07f, 0.00f), EmblemPainter.V( 0.10f, 0.31f), EmblemPainter.V( 0.11f, 0.57f) },
                new[] { EmblemPainter.V( 0.20f, -0.05f), EmblemPainter.V( 0.30f, 0.20f), EmblemPainter.V( 0.37f, 0.40f) },
                // Fifth finger: the thumb, thicker.
                new[] { EmblemPainter.V(0.22f, -0.30f), EmblemPainter.V(0.46f, -0.16f), EmblemPainter.V(0.58f, 0.02f) },
            };
            // Bead radii are for the four fingers; fang radii are the thicker set, for the thumb.
            float[] beadR = { 0.075f, 0.065f, 0.055f };
            float[] fangR = { 0.085f, 0.072f, 0.060f };
            // Claws at each fingertip, and knuckle creases across the middle joint.
            var knuckles = new Vector2[lanes.Length][];
            var knuckleA = new Vector2[lanes.Length];
            var knuckleB = new Vector2[lanes.Length];
            for (int i = 0; i < lanes.Length; i++)
            {
                var lane = lanes[i];
                var tip = lane[2];
                var tg = (tip - lane[1]).normalized;
                var nv = new Vector2(-tg.y, tg.x);
                // Claw triangle sits across the tip and points 0.15 further along the last
                // segment.
                knuckles[i] = new[] { tip + nv * 0.045f - tg * 0.02f, tip + tg * 0.15f - nv * 0.025f, tip - nv * 0.045f - tg * 0.02f };
                var dir = (lane[2] - lane[0]).normalized;
                // Each crease crosses the finger at its joint, 0.035 to either side along the
                // finger's normal.
                var side = new Vector2(-dir.y, dir.x) * 0.035f;
                knuckleA[i] = lane[1] - side;
                knuckleB[i] = lane[1] + side;
            }
            // Gems: diamonds with a facet glint, a soft halo and two speed lines each.
            var scallops = new[] { EmblemPainter.V(-0.66f, 0.62f), EmblemPainter.V(0.68f, 0.56f), EmblemPainter.V(0.32f, 0.84f) };
            var gemC = Color.Lerp(tint, Color.white, 0.15f);
            a.Scale = 0.92f;
            a.Shift = EmblemPainter.V(0f, 0.03f);
            // Each gem's speed lines point outward from the centre, along its own direction.
            foreach (var o in scallops)
            {
                var from = o;
                var dir = o.normalized;
                var side = new Vector2(-dir.y, dir.x) * 0.07f;
                var stone = new[] { from + EmblemPainter.V(0f, 0.11f), from + EmblemPainter.V(0.075f, 0f), from + EmblemPainter.V(0f, -0.11f), from + EmblemPainter.V(-0.075f, 0f) };
                var facet = new[] { from + EmblemPainter.V(0f, 0.08f), from, from + EmblemPainter.V(-0.05f, 0f) };
                a.Flat(new Color(EmblemPainter.Paper.r, EmblemPainter.Paper.g, EmblemPainter.Paper.b, 0.75f), p =>
                    Mathf.Min(EmblemPainter.Seg(p, from + dir * 0.15f, from + dir * 0.30f, 0.022f, 0.008f), EmblemPainter.Seg(p, from + dir * 0.13f + side, from + dir * 0.24f + side, 0.016f, 0.006f)), 0f);
                a.Flat(new Color(gemC.r, gemC.g, gemC.b, 0.5f),
                    p => EmblemPainter.Circle(p, from.x, from.y, 0.14f), 0.12f);   // halo
                // The halo and speed lines come before the stone, so the stone sits on top.
                a.Solid(gemC, p => EmblemPainter.Poly(p, stone));
                a.Flat(new Color(1, 1, 1, 0.7f), p => EmblemPainter.Poly(p, facet), 0f);
            }
            // Palm and wrist.
            a.Solid(flesh, p => EmblemPainter.Smooth(EmblemPainter.Box(p, 0f, -0.24f, 0.27f, 0.24f, 0.13f),
                EmblemPainter.Seg(p, EmblemPainter.V(0f, -0.45f), EmblemPainter.V(0.02f, -0.74f), 0.20f, 0.21f), 0.08f));
            for (int i = 0; i < lanes.Length; i++)
            {
                var ra = lanes[i];
                var knuckle = knuckles[i];
                // Index 4 is the thumb, so it gets the thicker radii.
                var bR = i == 4 ? fangR : beadR;
                // Claws are drawn before the fingers so the finger stroke covers the claw base.
                a.Solid(clawC, p => EmblemPainter.Poly(p, knuckle));
                a.Solid(flesh, p => EmblemPainter.Stroke(p, ra, bR));
            }
            a.Ink(p => { float d = float.MaxValue;
                // Only the first four lanes get a crease; the thumb has none.
                for (int i = 0; i < 4; i++) d = Mathf.Min(d, EmblemPainter.Seg(p, knuckleA[i], knuckleB[i], 0.012f, 0.012f));
                return d; }, 0.6f);
        }

        static void Memory(EmblemPainter.Art a, Color tint)
        {
            // A watchful eye: almond of paper, tinted iris, ink pupil with highlights, lashes
            // above, an ink brow, and a cradle of light ticks around it.
            Func<Vector2, float> Almond = p => Mathf.Max(EmblemPainter.Circle(p, 0f, -0.50f, 0.92f), EmblemPainter.Circle(p, 0f, 0.50f, 0.92f));
            // The lens from two radius-0.92 circles spans y from -0.42 to 0.42.
            var bright = Color.Lerp(tint, Color.white, 0.25f);
            var cradles = new List<Vector2[]>();
            // Corner ticks start at radius 0.86, just past the almond's corners.
            foreach (float deg in new[] { 0f, 22f, -22f, 158f, 180f, 202f })   // ticks off both corners of the eye
                cradles.Add(new[] { EmblemPainter.Polar(0.86f, deg), EmblemPainter.Polar(0.98f, deg) });
            foreach (float deg in new[] { 240f, 270f, 300f })                  // ticks below the eye
                cradles.Add(new[] { EmblemPainter.Polar(0.56f, deg), EmblemPainter.Polar(0.78f, deg) });   // tight under the lids
            // Five lashes fanned up from the upper lid, 14 degrees apart.
            var lashes = new List<Vector2[]>();
            for (int i = -2; i <= 2; i++)
            {
                // Lashes start on the upper lid circle, radius 0.92 round (0, -0.50), so each one
                // rises from the lid edge.
                float deg = (90f + i * 14f) * Mathf.Deg2Rad;
                var d = new Vector2(Mathf.Cos(deg), Mathf.Sin(deg));
                lashes.Add(new[] { EmblemPainter.V(0, -0.50f) + d * 0.92f, EmblemPainter.V(0, -0.50f) + d * 1.08f });
            }
            // Brow arc from 68 to 112 degrees; width peaks at 0.042 at its middle.
            var brow = EmblemPainter.ArcPoints(EmblemPainter.V(0f, -0.75f), 1.42f, 68, 112, 16);
            var browR = EmblemPainter.Taper(brow.Length, k =>
                0.012f + 0.030f * Mathf.Sin(Mathf.PI * k));
            // Small downward shift for the whole eye.
            a.Shift = EmblemPainter.V(0f, -0.04f);
            // Cradle ticks first, behind the eye.
            foreach (var bar in cradles)
            {
                // Copied into a loop-local so each lambda keeps its own tick.
                var b = bar;
                a.Flat(new Color(bright.r, bright.g, bright.b, 0.8f),
                    p => EmblemPainter.Seg(p, b[0], b[1], 0.035f, 0.010f), 0f);
            }
            // The iris, pupil and highlights are drawn in turn over the almond.
            a.Solid(EmblemPainter.Paper, p => Almond(p));
            a.Solid(tint, p => EmblemPainter.Circle(p, 0, 0, 0.34f));
            a.Flat(new Color(1, 1, 1, 0.35f), p => EmblemPainter.Ring(p, 0, 0, 0.24f, 0.018f), 0f);   // soft inner iris ring
            a.Ink(p => EmblemPainter.Circle(p, 0, 0, 0.15f));
            a.Flat(Color.white, p => Mathf.Min(EmblemPainter.Circle(p, -0.1f, 0.11f, 0.060f), EmblemPainter.Circle(p, 0.1f, -0.08f, 0.025f)), 0);
            a.Ink(p => { float d = float.MaxValue; foreach (var l in lashes) d = Mathf.Min(d, EmblemPainter.Seg(p, l[0], l[1], 0.035f, 0.012f)); return d; }, 1f);
            a.Ink(p => EmblemPainter.Stroke(p, brow, browR), 1f);
        }

        static void Raven(EmblemPainter.Art a, Color tint)
        {
            // A raven perched on a ledge in side view: sickle tail, legs, round body with a
            // ruff, folded wing, gold charm, hooked bill and a tinted eye.
            var body = new Color(0.17f, 0.16f, 0.24f);
            var wingC = new Color(0.26f, 0.24f, 0.36f);
            var tail = new[] { EmblemPainter.V(-0.3f, -0.16f), EmblemPainter.V(-0.92f, -0.46f), EmblemPainter.V(-0.9f, -0.6f),
                               EmblemPainter.V(-0.78f, -0.58f), EmblemPainter.V(-0.84f, -0.68f), EmblemPainter.V(-0.24f, -0.36f) };
            var ruff = new[] { EmblemPainter.V(0.30f, 0.25f), EmblemPainter.V(0.50f, 0.22f), EmblemPainter.V(0.44f, 0.14f), EmblemPainter.V(0.52f, 0.08f),
                               EmblemPainter.V(0.42f, 0.04f), EmblemPainter.V(0.46f, -0.04f), EmblemPainter.V(0.30f, 0.0f) };
            var wing = new[] { EmblemPainter.V(0.26f, 0.10f), EmblemPainter.V(0.02f, 0.20f), EmblemPainter.V(-0.32f, 0.14f), EmblemPainter.V(-0.60f, -0.08f),
                               EmblemPainter.V(-0.80f, -0.32f), EmblemPainter.V(-0.60f, -0.25f), EmblemPainter.V(-0.64f, -0.36f),
                               EmblemPainter.V(-0.44f, -0.26f), EmblemPainter.V(-0.46f, -0.37f), EmblemPainter.V(-0.27f, -0.25f),
                               EmblemPainter.V(0.08f, -0.20f), EmblemPainter.V(0.30f, -0.06f) };
            var beak = new[] { EmblemPainter.V(0.46f, 0.47f), EmblemPainter.V(0.72f, 0.42f), EmblemPainter.V(0.90f, 0.33f),
                               EmblemPainter.V(0.86f, 0.28f), EmblemPainter.V(0.70f, 0.30f), EmblemPainter.V(0.47f, 0.30f) };

            // Slight leftward shift for the whole raven.
            a.Shift = EmblemPainter.V(-0.05f, 0f);
            // Perch: a ledge with a short branch off it.
            a.Solid(EmblemPainter.Wood, p => Mathf.Min(
                EmblemPainter.Seg(p, EmblemPainter.V(-0.88f, -0.70f), EmblemPainter.V(0.86f, -0.62f), 0.060f, 0.045f),
                EmblemPainter.Seg(p, EmblemPainter.V(0.50f, -0.64f), EmblemPainter.V(0.72f, -0.44f), 0.030f, 0.014f)));
            // Tail and legs are drawn before the body so the body covers their roots.
            a.Solid(body, p => EmblemPainter.Poly(p, tail));                                          // sickle tail, behind the rump
            a.Solid(new Color(0.36f, 0.33f, 0.38f), p => Mathf.Min(Mathf.Min(                         // legs and toes
                EmblemPainter.Seg(p, EmblemPainter.V(0.02f, -0.30f), EmblemPainter.V(-0.02f, -0.62f), 0.030f, 0.022f),
                EmblemPainter.Seg(p, EmblemPainter.V(0.16f, -0.28f), EmblemPainter.V(0.16f, -0.60f), 0.030f, 0.022f)),
                Mathf.Min(EmblemPainter.Seg(p, EmblemPainter.V(-0.02f, -0.62f), EmblemPainter.V(0.07f, -0.67f), 0.020f, 0.014f),
                          EmblemPainter.Seg(p, EmblemPainter.V(0.16f, -0.60f), EmblemPainter.V(0.25f, -0.64f), 0.020f, 0.014f))));
            // Body and head blended into one mass, with the ruff at the throat.
            a.Solid(body, p => Mathf.Min(EmblemPainter.Smooth(
                EmblemPainter.Ellipse(p, -0.02f, -0.06f, 0.44f, 0.28f, 22), EmblemPainter.Circle(p, 0.36f, 0.38f, 0.20f), 0.16f),
                EmblemPainter.Poly(p, ruff)));                                                         // ball + ruff = one mass
            // Subtracting 0.015 grows the wing outline slightly outward.
            a.Solid(wingC, p => EmblemPainter.Poly(p, wing) - 0.015f);
            a.Flat(Color.Lerp(wingC, Color.white, 0.3f), p => Mathf.Min(                              // two covert shafts down the folded wing
                EmblemPainter.Seg(p, EmblemPainter.V(0.12f, 0.06f), EmblemPainter.V(-0.40f, -0.10f), 0.012f, 0.006f),
                EmblemPainter.Seg(p, EmblemPainter.V(0.10f, -0.07f), EmblemPainter.V(-0.36f, -0.21f), 0.012f, 0.006f)), 0f);
            a.Solid(EmblemPainter.Gold, p => EmblemPainter.Circle(p, 0.8f, 0.2f, 0.120f));             // gold charm
            a.Ink(p => EmblemPainter.Ring(p, 0.8f, 0.2f, 0.075f, 0.012f), 0.6f);        // ink ring on the charm
            a.Flat(new Color(1, 1, 1, 0.8f), p => EmblemPainter.Circle(p, 0.76f, 0.24f, 0.022f), 0f);
            a.Solid(new Color(0.30f, 0.29f, 0.33f), p => EmblemPainter.Poly(p, beak));               // hooked bill
            // Eye ring, pupil and glint share a centre, each smaller and on top.
            a.Flat(Color.Lerp(tint, Color.white, 0.20f), p => EmblemPainter.Circle(p, 0.40f, 0.43f, 0.055f), 0f);
            a.Ink(p => EmblemPainter.Circle(p, 0.41f, 0.43f, 0.028f), 1f);
            a.Flat(Color.white, p => EmblemPainter.Circle(p, 0.398f, 0.445f, 0.012f), 0f);
        }

        static void Bat(EmblemPainter.Art a, Color tint)
        {
            // A bat in side view: a scalloped wing with finger bones behind a small body, a
            // head with a pointed ear, two fangs and a glinting eye.
            var wing = new[] { EmblemPainter.V(0.06f, 0.20f), EmblemPainter.V(0.30f, 0.38f), EmblemPainter.V(0.52f, 0.52f), EmblemPainter.V(0.76f, 0.46f), EmblemPainter.V(0.99f, 0.30f),
                               EmblemPainter.V(0.86f, -0.24f), EmblemPainter.V(0.55f, -0.32f), EmblemPainter.V(0.30f, -0.24f), EmblemPainter.V(0.06f, -0.16f) };
            // Wrist sits near the wing's top vertex; every finger bone starts from it.
            var wrist = EmblemPainter.V(0.52f, 0.50f);
            // Each tip sits just inside a wing vertex so the bones end inside the wing.
            var tips = new[] { EmblemPainter.V(0.97f, 0.30f), EmblemPainter.V(0.86f, -0.22f), EmblemPainter.V(0.55f, -0.30f), EmblemPainter.V(0.30f, -0.22f) };
            var ear = new[] { EmblemPainter.V(0.04f, 0.36f), EmblemPainter.V(0.15f, 0.6f), EmblemPainter.V(0.17f, 0.30f) };
            var fang = new[] { EmblemPainter.V(0.02f, 0.17f), EmblemPainter.V(0.06f, 0.17f), EmblemPainter.V(0.04f, 0.10f) };
            // Wing: the polygon with three round bites cut from its trailing edge.
            float Wing(Vector2 q) => Mathf.Max(Mathf.Max(Mathf.Max(EmblemPainter.Poly(q, wing),
                                     -EmblemPainter.Circle(q, 0.705f, -0.43f, 0.22f)), -EmblemPainter.Circle(q, 0.43f, -0.43f, 0.18f)), -EmblemPainter.Circle(q, 0.18f, -0.33f, 0.15f));
            float WingPanel(Vector2 p) => Wing(EmblemPainter.M(p));
            float Finger(Vector2 p)    // arm to the wrist, then a bone from the wrist to each tip,
            {                          // kept inside the wing
                Vector2 q = EmblemPainter.M(p);
                float d = EmblemPainter.Seg(q, EmblemPainter.V(0.1f, 0.14f), wrist, 0.024f, 0.020f);
                foreach (var tip in tips) d = Mathf.Min(d, EmblemPainter.Seg(q, wrist, tip, 0.020f, 0.01f));
                // Adding 0.012 to the wing shrinks it, which keeps the bones clear of the wing
                // edge.
                return Mathf.Max(d, Wing(q) + 0.012f);
            }
            float Tooth(Vector2 p) => Mathf.Min(EmblemPainter.Circle(p, 0.0f, 0.26f, 0.15f), EmblemPainter.Poly(EmblemPainter.M(p), ear));  // skull crown + ear…
            float TeethSplit(Vector2 p) => EmblemPainter.Poly(EmblemPainter.M(p), fang);                        // …and the fangs

            var dark = new Color(0.30f, 0.25f, 0.36f);
            // Despite the name, this colour fills the wing.
            var gold = new Color(0.44f, 0.31f, 0.47f);
            var bright2 = Color.Lerp(tint, Color.white, 0.3f);
            // Scale and Shift apply to every layer.
            a.Scale = 0.94f;
            a.Shift = EmblemPainter.V(0f, 0.03f);
            // Wing, then bones, body, head, mouth slit, fangs and eye; each layer covers the last.
            a.Solid(gold, WingPanel);         // wing, behind
            a.Flat(Color.Lerp(dark, EmblemPainter.InkColor, 0.3f), Finger, 0f);  // finger bones on the wing
            a.Solid(dark, p => Mathf.Min(EmblemPainter.Ellipse(p, 0f, -0.06f, 0.15f, 0.27f), EmblemPainter.Seg(EmblemPainter.M(p), EmblemPainter.V(0.05f, -0.30f), EmblemPainter.V(0.08f, -0.42f), 0.03f, 0.022f))); // torso + tail
            a.Solid(dark, Tooth);             // head…
            a.Ink(p => EmblemPainter.Box(p, 0f, 0.18f, 0.07f, 0.012f), 0.8f);    // mouth slit
            a.Flat(EmblemPainter.Bone, TeethSplit, 0f);          // … then the fangs
            a.Flat(new Color(bright2.r, bright2.g, bright2.b, 0.55f),
                p => EmblemPainter.Circle(EmblemPainter.M(p), 0.06f, 0.28f, 0.07f), 0.08f);        // halo
            a.Flat(bright2, p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.06f, 0.28f, 0.036f, 0.030f, -15), 0f);   // glint
        }
    }
}
