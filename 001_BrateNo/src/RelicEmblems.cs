/*
 * Turns a region name into a painted relic emblem texture. On its first non-null call, Get builds
 * a tint table from GodRelicCatalog for every region Draw recognises. It gives Paint to an
 * EmblemSet as its per-key painter at size 256 and warms the set with those keys; later calls only
 * ask that set. Paint renders the layered Art that Draw builds, and Has reuses Draw to test
 * whether a region has an emblem at all. The drawing methods combine distance-style functions that
 * are negative inside, as Twinkle shows: Mathf.Min joins shapes, Mathf.Max intersects them, and a
 * negated term cuts one shape out of another.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The relic of each region as a painted emblem, tinted in the relic's
    /// colour and rendered once into a shared cache.</summary>
    public static class RelicEmblems
    {
        /// <summary>
        /// Built once by Get and never reassigned afterwards in this class.
        /// </summary>
        private static EmblemSet<string> set;

        /// <summary>The emblem texture for a region's relic, or null where no emblem
        /// is drawn for that region.</summary>
        public static Texture2D Get(string region)
        {
            // A null region returns here, before the cache is built, so it never reaches the set
            // or the tint lookup.
            if (region == null)
            {
                return null;
            }
            // Runs only while set is still null. Regions whose Draw returns null are skipped, so
            // the table holds at most the six regions switched on in Draw.
            if (set == null)
            {
                Dictionary<string, Color> tints = new Dictionary<string, Color>();
                foreach (GodRelicDefinition d in GodRelicCatalog.All)
                {
                    if (!Has(d.Region))
                    {
                        continue;
                    }
                    // If the catalog lists a region twice, the indexer overwrites the entry, so
                    // the last definition's Color wins.
                    tints[d.Region] = d.Color;
                }
                // The painter lambda captures tints and indexes it directly, so it works only for
                // keys gathered above; any other key makes the dictionary throw
                // KeyNotFoundException. The render size 256 passed to Paint matches both 256
                // arguments given to the set.
                set = new EmblemSet<string>("Relic", key => Paint(key, tints[key], 256), 256, 256);
                // Warm receives exactly the gathered keys, which are the same keys the painter can
                // handle.
                set.Warm(tints.Keys);
            }
            return set.Get(region);
        }

        /// <summary>
        /// Builds a full Art with a white tint only to test it for null. It is therefore true
        /// exactly for the six region strings in Draw's switch, and the match is case-sensitive, so
        /// "Keep" gives false.
        /// </summary>
        public static bool Has(string region)
        {
            return Draw(region, Color.white) != null;
        }

        /// <summary>
        /// Returns null for a region Draw does not know; otherwise the Art, drawn with this tint,
        /// is rendered at size n, which Get passes as 256.
        /// </summary>
        public static Color32[] Paint(string region, Color tint, int n)
        {
            EmblemPainter.Art art = Draw(region, tint);
            return art == null ? null : EmblemPainter.Render(art, n);
        }

        /// <summary>
        /// A fresh Art is made on every call, so no layers carry over between regions or tints. A
        /// null region falls to the default branch, because a switch on a null string matches no
        /// case, and yields null.
        /// </summary>
        private static EmblemPainter.Art Draw(string region, Color tint)
        {
            EmblemPainter.Art a = new EmblemPainter.Art();
            switch (region)
            {
                case "keep":
                    Crown(a, tint);
                    break;
                case "blackwood":
                    Collar(a, tint);
                    break;
                case "prison":
                    KeyRing(a, tint);
                    break;
                case "parish":
                    Heart(a, tint);
                    break;
                case "ruins":
                    Idol(a, tint);
                    break;
                case "expanse":
                    Eye(a, tint);
                    break;
                default:
                    return null;
            }
            return a;
        }

        /// <summary>The crown: a jewelled, pointed band, tilted a little, with three
        /// fillets hanging under it and two sparkles above.</summary>
        private static void Crown(EmblemPainter.Art a, Color tint)
        {
            Color fillet = new Color(0.96f, 0.66f, 0.68f);
            Color gold = Color.Lerp(EmblemPainter.Gold, EmblemPainter.Wood, 0.28f);
            Color red = new Color(0.56f, 0.12f, 0.22f);
            Color pale = new Color(0.98f, 0.95f, 0.88f);
            Color flame = new Color(0.3f, 0.55f, 0.95f);

            // The knot the fillets hang from.
            Vector2 knot = EmblemPainter.V(0.01f, -0.6f);

            // The three fillets hanging under the band.
            Vector2[][] fillets = new Vector2[][]
            {
                Join(EmblemPainter.Cubic(EmblemPainter.V( 0.02f, -0.3f), EmblemPainter.V(-0.06f, -0.5f),
                                         EmblemPainter.V( 0.10f, -0.7f), EmblemPainter.V( 0.02f, -0.84f), 10),
                     EmblemPainter.Cubic(EmblemPainter.V( 0.02f, -0.84f), EmblemPainter.V(-0.04f, -0.96f),
                                         EmblemPainter.V( 0.16f, -1.02f), EmblemPainter.V( 0.20f, -0.90f), 8)),
                Join(EmblemPainter.Cubic(EmblemPainter.V(-0.28f, -0.3f), EmblemPainter.V(-0.2f, -0.52f),
                                         EmblemPainter.V( 0.12f, -0.6f), EmblemPainter.V( 0.48f, -0.8f), 14),
                     EmblemPainter.Cubic(EmblemPainter.V( 0.48f, -0.8f), EmblemPainter.V( 0.72f, -0.92f),
                                         EmblemPainter.V( 0.86f, -0.7f), EmblemPainter.V( 0.70f, -0.6f), 10)),
                Join(EmblemPainter.Cubic(EmblemPainter.V( 0.28f, -0.3f), EmblemPainter.V( 0.2f, -0.52f),
                                         EmblemPainter.V(-0.12f, -0.6f), EmblemPainter.V(-0.48f, -0.8f), 14),
                     EmblemPainter.Cubic(EmblemPainter.V(-0.48f, -0.8f), EmblemPainter.V(-0.72f, -0.92f),
                                         EmblemPainter.V(-0.86f, -0.7f), EmblemPainter.V(-0.70f, -0.6f), 10)),
            };
            // The first fillet hangs almost straight down; the second and third mirror each other
            // across x = 0. Each is two cubics joined at a shared point, such as (0.48, -0.8).
            // Every fillet gets radii tapering from 0.072 at its top to 0.014 at its tail, cross
            // rungs at every second point, a solid fill and then ink.
            for (int i = 0; i < fillets.Length; i++)
            {
                Vector2[] pts = fillets[i];
                float[] r = EmblemPainter.Taper(pts.Length, k => Mathf.Lerp(0.072f, 0.014f, k));
                Rungs(pts, r, 2, out Vector2[] from, out Vector2[] to);
                a.Solid(fillet, p => EmblemPainter.Stroke(p, pts, r));
                // Stroke + 0.025 is at most zero only where a point lies at least 0.025 inside the
                // fillet's edge. Mathf.Max therefore keeps rung lines only there, so they never
                // reach past the fill.
                a.Ink(p => Mathf.Max(Lines(p, from, to, 0.011f), EmblemPainter.Stroke(p, pts, r) + 0.025f), 0.4f);
                // The ring at the knot is drawn once, with the second fillet.
                if (i == 1)
                {
                    // Because this layer is added right after the second fillet's layers, it sits
                    // over that fillet and under the third.
                    a.Solid(fillet, p => EmblemPainter.Ring(p, knot.x, knot.y, 0.085f, 0.045f));
                }
            }

            // The band with its points, the balls on the points, the jewelled rim
            // and its gems, all turned about the pivot.
            Vector2 pivot = EmblemPainter.V(0f, -0.2f);
            // Eleven points run left to right along the band's top, alternating tips and dips and
            // mirrored about x = 0, from (-0.6, -0.12) to (0.6, -0.12).
            Vector2[] arch = { EmblemPainter.V(-0.6f, -0.12f), EmblemPainter.V(-0.75f, 0.5f), EmblemPainter.V(-0.42f, 0.2f), EmblemPainter.V(-0.34f, 0.66f), EmblemPainter.V(-0.13f, 0.27f),
                             EmblemPainter.V(0f, 0.83f),
                             EmblemPainter.V( 0.13f, 0.27f), EmblemPainter.V( 0.34f, 0.66f), EmblemPainter.V( 0.42f, 0.2f), EmblemPainter.V( 0.75f, 0.5f), EmblemPainter.V( 0.6f, -0.12f) };
            // Only the four outer tips of arch are listed; the middle peak (0, 0.83) gets its own
            // larger ball of radius 0.09 against 0.07 here.
            Vector2[] tips = { EmblemPainter.V(-0.75f, 0.5f), EmblemPainter.V(-0.34f, 0.66f), EmblemPainter.V(0.34f, 0.66f), EmblemPainter.V(0.75f, 0.5f) };
            // Every band layer from here on repeats Local(p, pivot, -7f, pivot) so the band,
            // balls, rim and gems stay aligned. Changing the turn or the pivot means changing all
            // nine calls together.
            a.Solid(red, p =>
            {
                Vector2 q = EmblemPainter.Local(p, pivot, -7f, pivot);
                return EmblemPainter.Ellipse(q, 0f, 0.2f, 0.52f, 0.37f, 0f);
            });
            a.Solid(EmblemPainter.Gold, p => EmblemPainter.Poly(EmblemPainter.Local(p, pivot, -7f, pivot), arch));
            a.Ink(p =>
            {
                Vector2 q = EmblemPainter.Local(p, pivot, -7f, pivot);
                // Two upright rules at x = ±0.34 from y 0.5 down to 0.02, clipped by the arch
                // shrunk by 0.03 so they stay inside the gold.
                return Mathf.Max(Mathf.Min(EmblemPainter.Seg(q, EmblemPainter.V(-0.34f, 0.5f), EmblemPainter.V(-0.34f, 0.02f), 0.012f, 0.012f),
                                           EmblemPainter.Seg(q, EmblemPainter.V( 0.34f, 0.5f), EmblemPainter.V( 0.34f, 0.02f), 0.012f, 0.012f)),
                                 EmblemPainter.Poly(q, arch) + 0.03f);
            }, 0.35f);
            a.Solid(pale, p =>
            {
                Vector2 q = EmblemPainter.Local(p, pivot, -7f, pivot);
                float h = EmblemPainter.Circle(q, 0f, 0.83f, 0.09f);
                // h starts from the peak ball and takes the minimum over the four tips, which
                // joins five balls into one layer.
                foreach (Vector2 tip in tips) h = Mathf.Min(h, EmblemPainter.Circle(q, tip.x, tip.y, 0.07f));
                return h;
            });
            // The rim is centred at y = -0.2, the pivot's own height, so the turn swings it
            // without shifting its middle.
            a.Solid(gold, p => EmblemPainter.Box(EmblemPainter.Local(p, pivot, -7f, pivot), 0f, -0.2f, 0.64f, 0.14f, 0.04f, 0f));
            // The central gem shares the rim's centre point.
            a.Solid(EmblemPainter.Blood, p => EmblemPainter.Ellipse(EmblemPainter.Local(p, pivot, -7f, pivot), 0f, -0.2f, 0.12f, 0.09f, 0f));
            a.Solid(flame, p => EmblemPainter.Circle(EmblemPainter.M(EmblemPainter.Local(p, pivot, -7f, pivot)), 0.4f, -0.2f, 0.066f));
            a.Flat(Color.Lerp(EmblemPainter.Gold, Color.white, 0.5f), p =>
            {
                Vector2 q = EmblemPainter.Local(p, pivot, -7f, pivot);
                return Mathf.Min(EmblemPainter.Circle(EmblemPainter.M(q), 0.2f, -0.2f, 0.028f), EmblemPainter.Circle(EmblemPainter.M(q), 0.56f, -0.2f, 0.028f));
            });
            a.Flat(new Color(1f, 1f, 1f, 0.8f), p =>
            {
                Vector2 q = EmblemPainter.Local(p, pivot, -7f, pivot);
                // Three white glints on the rim, the middle one larger at 0.03 against 0.02.
                return Mathf.Min(EmblemPainter.Circle(q, -0.04f, -0.16f, 0.03f), Mathf.Min(EmblemPainter.Circle(q, -0.42f, -0.17f, 0.02f), EmblemPainter.Circle(q, 0.38f, -0.17f, 0.02f)));
            });

            // Two sparkles above the crown.
            Color lit = Color.Lerp(EmblemPainter.Gold, Color.white, 0.65f);
            // Drawn last and without the turn; the right sparkle has size 0.13 and the left 0.08.
            a.Flat(lit, p => Mathf.Min(Twinkle(p, 0.66f, 0.82f, 0.13f), Twinkle(p, -0.6f, 0.86f, 0.08f)));
        }

        /// <summary>The collar: a spiked and studded band with a buckle at its side
        /// and a tag hanging from a ring below. The tag takes the relic's tint.</summary>
        private static void Collar(EmblemPainter.Art a, Color tint)
        {
            Color wood = new Color(0.47f, 0.25f, 0.15f);
            Color rust = Color.Lerp(wood, EmblemPainter.InkColor, 0.5f);
            Color deep = Color.Lerp(wood, EmblemPainter.InkColor, 0.2f);
            Color flame = new Color(0.86f, 0.66f, 0.3f);

            // Spikes round the band every thirty degrees, the one at 315 degrees
            // left out for the buckle; those on the upper half go behind the band.
            List<Vector2[]> studFillets = new List<Vector2[]>();
            List<Vector2[]> studFronts  = new List<Vector2[]>();
            // Angles run 15, 45, ..., 345. At i = 10 the product is exactly 315, so the float
            // equality holds and eleven spikes remain. Each spike's base centre lies on an ellipse
            // centred at (0, 0.16) with radii 0.74 and 0.44.
            for (int i = 0; i < 12; i++)
            {
                float deg = i * 30f + 15f;
                if (deg == 315f) continue;
                float rad = deg * Mathf.Deg2Rad;
                Vector2 c = EmblemPainter.V(0.74f * Mathf.Cos(rad), 0.16f + 0.44f * Mathf.Sin(rad));
                // outward is the radial direction squashed to the ellipse's 0.44/0.74 aspect and
                // left unnormalised; the tip lies 0.27 along it. up is the normalised tangent, so
                // the base corners sit 0.08 either side along the band and 0.04 back inward.
                Vector2 outward = EmblemPainter.V(Mathf.Cos(rad), Mathf.Sin(rad) * (0.44f / 0.74f));
                Vector2 up = EmblemPainter.V(-Mathf.Sin(rad), Mathf.Cos(rad) * (0.44f / 0.74f)).normalized;
                // Spikes with positive sine (15 to 165 degrees, six of them) go to the back list,
                // and the other five go to the front list.
                Vector2[] fillet = { c - up * 0.08f - outward * 0.04f, c + outward * 0.27f, c + up * 0.08f - outward * 0.04f };
                (Mathf.Sin(rad) > 0f ? studFillets : studFronts).Add(fillet);
            }

            float gapDeg = 315f;                              // where the left-out spike would stand
            float gap = gapDeg * Mathf.Deg2Rad;
            Vector2 buckle = EmblemPainter.V(0.74f * Mathf.Cos(gap), 0.16f + 0.44f * Mathf.Sin(gap));
            // buckleTurn is the band's tangent angle at 315 degrees: atan2(0.7071 × 0.5946,
            // 0.7071) ≈ 30.7 degrees. The buckle itself sits at about (0.52, -0.15).
            float buckleTurn = Mathf.Atan2(Mathf.Cos(gap) * (0.44f / 0.74f), -Mathf.Sin(gap)) * Mathf.Rad2Deg;
            Vector2[][] backs = studFillets.ToArray();
            Vector2[][] fronts = studFronts.ToArray();

            // Twelve studs every 30 degrees from 0. Their second radius, 0.38648647, is 0.65 ×
            // 0.44 / 0.74, keeping the outer band's aspect. Likewise 0.33297297 = 0.56 × 0.44 /
            // 0.74 and 0.42216218 = 0.71 × 0.44 / 0.74 below.
            Vector2[] studs = new Vector2[12];
            for (int i = 0; i < studs.Length; i++)
            {
                float rad = i * 30f * Mathf.Deg2Rad;
                studs[i] = EmblemPainter.V(0.65f * Mathf.Cos(rad), 0.26f + 0.38648647f * Mathf.Sin(rad));
            }
            float ringY = -0.38f;
            // The tag's metal is the tint itself, and gold mixes 35 percent of flame into that
            // tint.
            Color iron = tint;
            Color gold = Color.Lerp(iron, flame, 0.35f);
            // 0.36 below ringY, giving (0.02, -0.74).
            Vector2 tagAt = EmblemPainter.V(0.02f, ringY - 0.36f);

            // Shared by the tag's solid layer and its engraved line, so both follow the same 10
            // degree turn about tagAt.
            Func<Vector2, float> tag = p =>
            {
                Vector2 q = EmblemPainter.M(EmblemPainter.Rot(p - tagAt, 10f));
                return EmblemPainter.Smooth(EmblemPainter.Box(q, 0f, 0f, 0.17f, 0.058f, 0f, 0f),
                                            Mathf.Min(EmblemPainter.Circle(q, 0.2f, 0.052f, 0.068f), EmblemPainter.Circle(q, 0.2f, -0.052f, 0.068f)), 0.03f);
            };

            // The upper-half spikes are added before the band layers so the band covers them; the
            // front spikes at 225 are added after and land on top.
            a.Solid(EmblemPainter.Steel, p => EmblemPainter.Nearest(p, backs));
            // The inner ellipse minus a copy of itself 0.2 lower leaves only the upper part of the
            // hole, above where the lowered copy reaches.
            a.Solid(rust, p => Mathf.Max(EmblemPainter.Ellipse(p, 0f, 0.26f, 0.56f, 0.33297297f, 0f), -EmblemPainter.Ellipse(p, 0f, 0.26f - 0.2f, 0.56f, 0.33297297f, 0f)));
            // A lowered copy of the outer ellipse, joined with a box centred at 0.16 and minus the
            // outer ellipse itself, leaves the band's thickness showing below its face.
            a.Solid(deep, p => Mathf.Max(Mathf.Min(EmblemPainter.Ellipse(p, 0f, 0.26f - 0.2f, 0.74f, 0.44f, 0f), EmblemPainter.Box(p, 0f, 0.26f - 0.1f, 0.74f, 0.1f, 0f, 0f)), -EmblemPainter.Ellipse(p, 0f, 0.26f, 0.74f, 0.44f, 0f)));
            // The band's face: the outer ellipse with the inner ellipse cut out.
            a.Solid(wood, p => Mathf.Max(EmblemPainter.Ellipse(p, 0f, 0.26f, 0.74f, 0.44f, 0f), -EmblemPainter.Ellipse(p, 0f, 0.26f, 0.56f, 0.33297297f, 0f)));
            a.Ink(p => Mathf.Max(Mathf.Abs(EmblemPainter.Ellipse(p, 0f, 0.26f, 0.65f, 0.38648647f, 0f)) - 0.008f, -EmblemPainter.Ellipse(p, 0f, 0.26f, 0.71f, 0.42216218f, 0f)), 0.35f);
            a.Flat(EmblemPainter.Steel, p => { float h = float.MaxValue; foreach (Vector2 s in studs) h = Mathf.Min(h, EmblemPainter.Circle(p, s.x, s.y, 0.03f)); return h; });
            // Each glint is nudged 0.01 left and 0.008 up from its stud's centre.
            a.Flat(Color.white, p => { float h = float.MaxValue; foreach (Vector2 s in studs) h = Mathf.Min(h, EmblemPainter.Circle(p, s.x - 0.01f, s.y + 0.008f, 0.012f)); return h; });
            a.Solid(EmblemPainter.Steel, p => EmblemPainter.Nearest(p, fronts));
            // The buckle frame is a box minus a box 0.05 smaller on each half-side, both turned by
            // buckleTurn.
            a.Solid(flame, p => Mathf.Max(EmblemPainter.Box(p, buckle.x, buckle.y, 0.11f, 0.13f, 0.03f, buckleTurn), -EmblemPainter.Box(p, buckle.x, buckle.y, 0.11f - 0.05f, 0.13f - 0.05f, 0.01f, buckleTurn)));
            // The prong is drawn in the buckle's own frame, with -buckleTurn undoing the turn.
            a.Solid(flame, p => EmblemPainter.Seg(EmblemPainter.Rot(p - buckle, -buckleTurn), EmblemPainter.V(0f, -0.13f + 0.03f), EmblemPainter.V(0f, 0.13f - 0.03f), 0.016f, 0.016f));
            // p.y - (ringY - 0.02) is negative only below y = -0.40, so Mathf.Max keeps just the
            // ring's lower part, the part hanging under the band.
            a.Solid(EmblemPainter.Steel, p => Mathf.Max(EmblemPainter.Ring(p, 0f, ringY - 0.07f, 0.11f, 0.028f), p.y - (ringY - 0.02f)));
            a.Solid(gold, tag);
            // A thin line along the tag, kept only where the tag is at least 0.02 inside its edge.
            a.Ink(p => Mathf.Max(EmblemPainter.Box(EmblemPainter.Rot(p - tagAt, 10f), 0f, 0f, 0.12f, 0.013f, 0f, 0f), tag(p) + 0.02f), 0.45f);
        }

        /// <summary>The key ring: four keys of copper, steel and brass hanging from one
        /// iron ring, each with its own bit.</summary>
        private static void KeyRing(EmblemPainter.Art a, Color tint)
        {
            Color iron = new Color(0.55f, 0.57f, 0.64f);
            Color brass = new Color(0.88f, 0.66f, 0.28f);
            Color copper = new Color(0.7f, 0.4f, 0.22f);

            Vector2 ringC = EmblemPainter.V(0f, 0.52f);
            (float deg, float shift, Color colour, int cut)[] keys =
            {
                (232f, -34f, copper, 0),
                (302f,  32f, iron, 2),
                (254f, -12f, iron, 1),
                (280f,  10f, brass, 0),
            };

            // Keys are drawn in array order, so later keys lie over earlier ones. Their angles,
            // 232 to 302 degrees, all place them on the lower half of the ring.
            a.Shift = EmblemPainter.V(0f, 0.04f);
            foreach ((float deg, float shift, Color colour, int cut) k in keys)
            {
                // 0.27 is the ring's own radius (see 260), so each key's pivot sits on the ring.
                Vector2 pivot = ringC + EmblemPainter.Polar(0.27f, k.deg);
                // Key receives the point in that key's local frame, and k.cut picks which bit
                // shape it gets.
                a.Solid(k.colour, p => Key(EmblemPainter.Local(p, pivot, k.shift, Vector2.zero), k.cut));
                // A highlight along each blade's left side, at x = -0.012 from y -0.3 to -0.66 in
                // the key's frame.
                a.Flat(new Color(1f, 1f, 1f, 0.45f), p => EmblemPainter.Seg(EmblemPainter.Local(p, pivot, k.shift, Vector2.zero),
                    EmblemPainter.V(-0.012f, -0.3f), EmblemPainter.V(-0.012f, -0.66f), 0.01f, 0.006f));
            }

            // The ring, its hanger at the top, and a highlight along its upper left.
            a.Solid(Color.Lerp(iron, EmblemPainter.InkColor, 0.2f), p => EmblemPainter.Ring(p, ringC.x, ringC.y, 0.27f, 0.04f));
            // The hanger is centred at ringC.y + 0.27, the ring's top.
            a.Solid(iron, p => EmblemPainter.Box(p, ringC.x, ringC.y + 0.27f, 0.07f, 0.05f, 0.025f, 0f));
            Vector2[] arc = EmblemPainter.ArcPoints(ringC, 0.276f, 110f, 160f, 8);
            // The highlight is 0.004 thick at both ends and 0.014 in the middle, where t = 0.5
            // gives sin(π/2) = 1.
            float[] arcR = EmblemPainter.Taper(arc.Length, t => 0.004f + 0.01f * Mathf.Sin(Mathf.PI * t));
            a.Flat(new Color(1f, 1f, 1f, 0.55f), p => EmblemPainter.Stroke(p, arc, arcR));
        }

        /// <summary>
        /// One key in its own frame: the bow is at the top around y = -0.07, and the blade runs
        /// down to -0.88 with its bit on the +x side. The parts are joined with Mathf.Min. Any cut
        /// other than 1 or 2, including 0, gets the single-slot bit.
        /// </summary>
        private static float Key(Vector2 q, int cut)
        {
            // The bow circle is merged with two side lobes, then the hole at (0, -0.04) with
            // radius 0.064 is cut out by the negated circle.
            float head = Mathf.Max(EmblemPainter.Smooth(EmblemPainter.Circle(q, 0f, -0.07f, 0.14f),
                                                        Mathf.Min(EmblemPainter.Circle(q, -0.12f, -0.12f, 0.065f),
                                                                  EmblemPainter.Circle(q, 0.12f, -0.12f, 0.065f)), 0.03f),
                                   -EmblemPainter.Circle(q, 0f, -0.04f, 0.064f));
            float blade = EmblemPainter.Seg(q, EmblemPainter.V(0f, -0.2f), EmblemPainter.V(0f, -0.88f), 0.048f, 0.044f);
            float shoulder = EmblemPainter.Box(q, 0f, -0.27f, 0.078f, 0.032f, 0.014f, 0f);
            float bit;
            switch (cut)
            {
                case 1:                                        // split into two teeth
                    bit = Mathf.Min(EmblemPainter.Box(q, 0.06f, -0.79f, 0.05f, 0.09f, 0f, 0f),
                                    Mathf.Min(EmblemPainter.Box(q, 0.11f, -0.72f, 0.07f, 0.03f, 0f, 0f),
                                              EmblemPainter.Box(q, 0.13f, -0.85f, 0.09f, 0.03f, 0f, 0f)));
                    break;
                case 2:                                        // two notches cut from the open side
                    bit = Mathf.Max(EmblemPainter.Box(q, 0.1f, -0.77f, 0.09f, 0.1f, 0.012f, 0f),
                                    -Mathf.Min(EmblemPainter.Box(q, 0.19f, -0.73f, 0.045f, 0.02f, 0f, 0f),
                                               EmblemPainter.Box(q, 0.16f, -0.83f, 0.035f, 0.02f, 0f, 0f)));
                    break;
                default:                                       // one straight slot cut from the bit
                    bit = Mathf.Max(EmblemPainter.Box(q, 0.095f, -0.78f, 0.078f, 0.085f, 0.012f, 0f),
                                    -EmblemPainter.Box(q, 0.145f, -0.78f, 0.045f, 0.022f, 0f, 0f));
                    break;
            }
            return Mathf.Min(Mathf.Min(head, blade), Mathf.Min(shoulder, bit));
        }

        /// <summary>The heart: its body, the vessels standing from its top, a coronary
        /// artery with its branches, and two drops falling below.</summary>
        private static void Heart(EmblemPainter.Art a, Color tint)
        {
            Color garnet = new Color(0.74f, 0.18f, 0.22f);
            Color carmine = new Color(0.88f, 0.42f, 0.42f);
            // Only steel, the drops' gold and the rings take the relic's tint; garnet and carmine
            // are fixed.
            Color steel = Color.Lerp(tint, new Color(0.2f, 0.3f, 0.75f), 0.45f);
            Color gold = Color.Lerp(tint, Color.white, 0.3f);

            // The arching vessel runs from (0.04, 0.20) over to (0.44, 0.42) with a constant
            // radius of 0.125.
            Vector2[] coffin = EmblemPainter.Cubic(EmblemPainter.V(0.04f, 0.20f), EmblemPainter.V(0.02f, 0.78f),
                                                   EmblemPainter.V(0.42f, 0.82f), EmblemPainter.V(0.44f, 0.42f), 18);
            float[] coffinR = EmblemPainter.Taper(coffin.Length, t => 0.125f);
            Vector2[][] fringe =
            {
                new Vector2[] { EmblemPainter.V(0.06f, 0.60f), EmblemPainter.V(0f, 0.93f) },
                new Vector2[] { EmblemPainter.V(0.18f, 0.64f), EmblemPainter.V(0.19f, 0.95f) },
                new Vector2[] { EmblemPainter.V(0.30f, 0.62f), EmblemPainter.V(0.38f, 0.90f) },
            };
            // The artery runs from (-0.12, 0.16) down to (0.30, -0.56), thinning from 0.034 to
            // 0.012.
            Vector2[] crimson = EmblemPainter.Cubic(EmblemPainter.V(-0.12f, 0.16f), EmblemPainter.V(-0.02f, -0.10f),
                                                    EmblemPainter.V(0.18f, -0.20f), EmblemPainter.V(0.30f, -0.56f), 16);
            float[] crimsonR = EmblemPainter.Taper(crimson.Length, t => Mathf.Lerp(0.034f, 0.012f, t));
            Vector2[][] crimsonT =
            {
                EmblemPainter.Cubic(EmblemPainter.V(-0.02f, -0.06f), EmblemPainter.V(-0.14f, -0.16f), EmblemPainter.V(-0.20f, -0.28f), EmblemPainter.V(-0.22f, -0.42f), 8),
                EmblemPainter.Cubic(EmblemPainter.V(0.17f, -0.22f), EmblemPainter.V(0.32f, -0.20f), EmblemPainter.V(0.40f, -0.14f), EmblemPainter.V(0.46f, -0.02f), 8),
                EmblemPainter.Cubic(EmblemPainter.V(-0.08f, 0.10f), EmblemPainter.V(-0.24f, 0.08f), EmblemPainter.V(-0.36f, 0.02f), EmblemPainter.V(-0.44f, -0.08f), 8),
            };
            // One radius array serves all three branches, which relies on each Cubic(..., 8)
            // giving the same number of points.
            float[] crimsonTR = EmblemPainter.Taper(8, t => Mathf.Lerp(0.020f, 0.008f, t));

            a.Shift = EmblemPainter.V(0f, -0.02f);
            // The left vessel is drawn first so the body covers its lower end.
            a.Solid(steel, p => EmblemPainter.Seg(p, EmblemPainter.V(-0.30f, 0.2f), EmblemPainter.V(-0.34f, 0.84f), 0.095f, 0.09f));
            a.Solid(carmine, p => Mathf.Min(EmblemPainter.Stroke(p, coffin, coffinR),
                Mathf.Min(Mathf.Min(EmblemPainter.Seg(p, fringe[0][0], fringe[0][1], 0.045f, 0.040f),
                                    EmblemPainter.Seg(p, fringe[1][0], fringe[1][1], 0.045f, 0.040f)),
                          EmblemPainter.Seg(p, fringe[2][0], fringe[2][1], 0.045f, 0.040f))));
            // Four dark openings sit on the free ends: the fringe ends (0, 0.93), (0.19, 0.95) and
            // (0.38, 0.90), and the left vessel's end (-0.34, 0.84). Moving any of those ends
            // means moving its ellipse as well.
            a.Ink(p => Mathf.Min(Mathf.Min(EmblemPainter.Ellipse(p, 0f, 0.93f, 0.03f, 0.016f, 0f),
                                           EmblemPainter.Ellipse(p, 0.19f, 0.95f, 0.03f, 0.016f, 0f)),
                                 Mathf.Min(EmblemPainter.Ellipse(p, 0.38f, 0.90f, 0.03f, 0.016f, -15f),
                                           EmblemPainter.Ellipse(p, -0.34f, 0.84f, 0.07f, 0.03f, 0f))), 1f);

            // Added after the vessels so their lower parts vanish under the body.
            a.Solid(garnet, HeartBody);
            a.Solid(Color.Lerp(steel, garnet, 0.25f), p => EmblemPainter.Seg(p, EmblemPainter.V(0.1f, 0.12f), EmblemPainter.V(0.2f, 0.5f), 0.1f, 0.085f));
            // The opening at (0.2, 0.5) matches the end of the front vessel above.
            a.Ink(p => EmblemPainter.Ellipse(p, 0.2f, 0.5f, 0.06f, 0.028f, 15f), 1f);
            // The highlight is kept only where the body is at least 0.03 inside its edge.
            a.Flat(new Color(1f, 0.85f, 0.55f, 0.55f), p => Mathf.Max(EmblemPainter.Ellipse(p, -0.3f, 0.28f, 0.17f, 0.08f, -10f), HeartBody(p) + 0.03f));

            a.Flat(steel, p => Mathf.Min(EmblemPainter.Stroke(p, crimson, crimsonR), Mathf.Min(Mathf.Min(EmblemPainter.Stroke(p, crimsonT[0], crimsonTR),
                         EmblemPainter.Stroke(p, crimsonT[1], crimsonTR)), EmblemPainter.Stroke(p, crimsonT[2], crimsonTR))));

            a.Flat(new Color(1f, 1f, 1f, 0.5f), p => EmblemPainter.Ellipse(p, -0.2f, -0.02f, 0.05f, 0.11f, -25f));

            // Two drops, the lower-right one larger at 0.08 against 0.05.
            a.Solid(gold, p => Drop(p, 0.36f, -0.8f, 0.08f));
            a.Solid(gold, p => Drop(p, 0.18f, -0.93f, 0.05f));
            // Three hollow rings at 0.9 alpha, in the drops' tinted gold.
            a.Flat(new Color(gold.r, gold.g, gold.b, 0.9f), p => Mathf.Min(EmblemPainter.Ring(p, -0.64f, 0.50f, 0.07f, 0.015f),
                                                                            Mathf.Min(EmblemPainter.Ring(p, -0.74f, 0.22f, 0.045f, 0.012f),
                                                                                      EmblemPainter.Ring(p, 0.68f, 0.32f, 0.055f, 0.013f))));
            a.Flat(new Color(1f, 1f, 1f, 0.85f), p => Mathf.Min(EmblemPainter.Circle(p, 0.32f, -0.74f, 0.018f), EmblemPainter.Circle(p, -0.66f, 0.52f, 0.016f)));
        }

        /// <summary>
        /// Joins two thin diamonds, one reaching r along x and 0.22r along y and the other the
        /// reverse, into a four-pointed star. For r = 0.13 and s = 0.0286 the centre gives
        /// -0.0028/0.1331 ≈ -0.028, and the point r to the right gives exactly 0, the tip.
        /// </summary>
        private static float Twinkle(Vector2 p, float x, float y, float r)
        {
            // A sparkle of size r centred on (x, y).
            float dx = Mathf.Abs(p.x - x), dy = Mathf.Abs(p.y - y);
            float s = r * 0.22f;
            float norm = Mathf.Sqrt(r * r + s * s);
            // Dividing by norm scales each diamond's edge-line value into plain distance from that
            // edge.
            return Mathf.Min((dx * r + dy * s - r * s) / norm, (dx * s + dy * r - r * s) / norm);
        }

        private static float Drop(Vector2 p, float x, float y, float r)
        {
            // A segment from (x, y) up to (x, y + 2.3r), given radius r at the bottom and 0.004 at
            // the top; for r = 0.08 it rises 0.184.
            return EmblemPainter.Seg(p, EmblemPainter.V(x, y), EmblemPainter.V(x, y + r * 2.3f), r, 0.004f);
        }

        /// <summary>The idol: a robed, hooded figure under a golden ring, between two
        /// candles, on a stepped plinth.</summary>
        private static void Idol(EmblemPainter.Art a, Color tint)
        {
            Color rust = new Color(0.8f, 0.53f, 0.25f);
            Color dull = new Color(0.56f, 0.52f, 0.48f);
            Color pale = new Color(0.96f, 0.92f, 0.8f);
            Color eye = Color.Lerp(tint, new Color(1f, 0.9f, 0.4f), 0.5f);
            Color vine = new Color(0.36f, 0.7f, 0.6f);

            // The robe widens from 0.25 to 0.42 each side between y 0.12 and -0.58; peak is the
            // hood's point, reaching 0.87.
            Vector2[] robe = { EmblemPainter.V(-0.25f, 0.12f), EmblemPainter.V(0.25f, 0.12f), EmblemPainter.V(0.42f, -0.58f), EmblemPainter.V(-0.42f, -0.58f) };
            Vector2[] peak = { EmblemPainter.V(-0.17f, 0.5f), EmblemPainter.V(0f, 0.87f), EmblemPainter.V(0.17f, 0.5f) };
            // The robe, a head circle at (0, 0.36) with radius 0.28, and the peak merged into one
            // outline. It is reused by the fill, the fold ink and the moss.
            Func<Vector2, float> body = p => EmblemPainter.Smooth(EmblemPainter.Poly(p, robe),
                EmblemPainter.Smooth(EmblemPainter.Circle(p, 0f, 0.36f, 0.28f), EmblemPainter.Poly(p, peak), 0.08f), 0.1f);

            a.Shift = EmblemPainter.V(0f, 0.02f);
            // The halo is added first so everything after lies over it.
            a.Solid(EmblemPainter.Gold, p => EmblemPainter.Ring(p, 0f, 0.42f, 0.40f, 0.03f));
            // The lower, wider step of the plinth; the upper step follows.
            a.Solid(Color.Lerp(dull, EmblemPainter.InkColor, 0.12f), p => EmblemPainter.Box(p, 0f, -0.8f, 0.88f, 0.09f, 0.02f, 0f));
            a.Solid(dull, p => EmblemPainter.Box(p, 0f, -0.66f, 0.46f, 0.07f, 0.02f, 0f));
            // A candle on each side: its glow, its stick, the wick and the flame.
            foreach (float sx in new float[] { -0.68f, 0.68f })
            {
                float cx = sx;
                // The glow is centred at -0.13, on the flame's height.
                a.Flat(new Color(eye.r, eye.g, eye.b, 0.55f), p => EmblemPainter.Circle(p, cx, -0.13f, 0.12f), 0.14f);
                // The candle stick, joined with a short drip on its right side.
                a.Solid(pale, p => Mathf.Min(EmblemPainter.Box(p, cx, -0.48f, 0.065f, 0.23f, 0.03f, 0f),
                                             EmblemPainter.Seg(p, EmblemPainter.V(cx + 0.05f, -0.28f), EmblemPainter.V(cx + 0.055f, -0.4f), 0.022f, 0.016f)));
                // The wick runs from -0.25 to -0.2, below where the flame starts.
                a.Ink(p => EmblemPainter.Seg(p, EmblemPainter.V(cx, -0.25f), EmblemPainter.V(cx, -0.2f), 0.012f, 0.010f), 1f);
                a.Flat(eye, p => EmblemPainter.Seg(p, EmblemPainter.V(cx, -0.16f), EmblemPainter.V(cx + 0.01f, 0.02f), 0.055f, 0.006f));
                a.Flat(new Color(1f, 1f, 0.9f), p => EmblemPainter.Seg(p, EmblemPainter.V(cx, -0.15f), EmblemPainter.V(cx, -0.07f), 0.024f, 0.004f));
            }
            a.Solid(rust, body);
            // Three robe folds, kept only where the body is at least 0.025 inside its edge.
            a.Ink(p => Mathf.Max(Mathf.Min(Mathf.Min(EmblemPainter.Seg(p, EmblemPainter.V(-0.1f, -0.16f), EmblemPainter.V(-0.2f, -0.56f), 0.012f, 0.008f),
                                                      EmblemPainter.Seg(p, EmblemPainter.V(0.1f, -0.16f), EmblemPainter.V(0.2f, -0.56f), 0.012f, 0.008f)),
                                            EmblemPainter.Seg(p, EmblemPainter.V(0f, -0.2f), EmblemPainter.V(0f, -0.56f), 0.012f, 0.008f)),
                                 body(p) + 0.025f),
                       0.4f);
            // Moss spots, kept inside the figure.
            a.Flat(new Color(vine.r, vine.g, vine.b, 0.55f), p => Mathf.Max(Mathf.Min(EmblemPainter.Circle(p, 0.24f, -0.36f, 0.07f), Mathf.Min(EmblemPainter.Circle(p, -0.30f, -0.48f, 0.05f), EmblemPainter.Circle(p, 0.10f, 0.60f, 0.04f))),
                                                                            body(p) + 0.02f));

            // The belt's half-width 0.41 matches the robe at y = -0.54: 0.25 + 0.17 × (0.66 /
            // 0.70) ≈ 0.41.
            a.Solid(Color.Lerp(EmblemPainter.Gold, rust, 0.35f), p => EmblemPainter.Box(p, 0f, -0.54f, 0.41f, 0.035f, 0f, 0f));
            a.Solid(Color.Lerp(rust, Color.white, 0.12f), p => EmblemPainter.Ellipse(p, 0f, 0.31f, 0.20f, 0.24f, 0f));
            // A dark hollow inside the lighter face oval, 0.01 lower and smaller.
            a.Solid(new Color(0.14f, 0.08f, 0.09f), p => EmblemPainter.Ellipse(p, 0f, 0.30f, 0.15f, 0.19f, 0f));
            a.Flat(new Color(eye.r, eye.g, eye.b, 0.7f), p => EmblemPainter.Circle(EmblemPainter.M(p), 0.065f, 0.33f, 0.06f), 0.06f);
            a.Flat(new Color(1f, 0.95f, 0.7f), p => EmblemPainter.Ellipse(EmblemPainter.M(p), 0.065f, 0.33f, 0.032f, 0.022f, 0f));
            // A tilted ellipse merged with a narrow box on the centre line, in a shade of rust
            // darkened by 12 percent of ink.
            a.Solid(Color.Lerp(rust, EmblemPainter.InkColor, 0.12f), p => EmblemPainter.Smooth(EmblemPainter.Ellipse(EmblemPainter.M(p), 0.13f, -0.08f, 0.17f, 0.09f, -25f),
                                                                                              EmblemPainter.Box(p, 0f, -0.02f, 0.05f, 0.10f, 0.045f, 0f), 0.03f));
        }

        /// <summary>The eye: a bloodshot eye on a curling cord, its iris in the relic's
        /// tint, with sparkles round it.</summary>
        private static void Eye(EmblemPainter.Art a, Color tint)
        {
            Vector2[] from, to;
            Color bone = new Color(0.96f, 0.93f, 0.9f);
            // The cord is 30 percent tint; the iris and the gleam take the tint more strongly.
            Color cord = Color.Lerp(new Color(0.78f, 0.46f, 0.56f), tint, 0.3f);
            Color blood = new Color(0.86f, 0.2f, 0.28f, 0.8f);
            Color gleam = Color.Lerp(tint, Color.white, 0.6f);

            // The cord starts under the white at (-0.08, -0.20) and loops to (0.56, -0.50),
            // thinning from 0.13 to 0.03.
            Vector2[] hang = EmblemPainter.Cubic(EmblemPainter.V(-0.08f, -0.20f), EmblemPainter.V(-0.30f, -0.85f),
                                                 EmblemPainter.V(0.62f, -0.92f), EmblemPainter.V(0.56f, -0.50f), 20);
            float[] hangR = EmblemPainter.Taper(hang.Length, t => Mathf.Lerp(0.13f, 0.03f, t));
            Rungs(hang, hangR, 2, out from, out to);
            // The curl's first point, (0.56, -0.48), sits beside the cord's end, and it thins from
            // 0.030 to 0.014 over 200 degrees.
            Vector2[] curl = EmblemPainter.ArcPoints(EmblemPainter.V(0.45f, -0.48f), 0.11f, 0f, 200f, 10);
            float[] curlR = EmblemPainter.Taper(curl.Length, t => Mathf.Lerp(0.030f, 0.014f, t));

            // Veins running in from the edge of the white toward the iris.
            List<Vector2[]> veins = new List<Vector2[]>();
            // Each vein starts 0.48 from the white's centre, 0.02 inside its 0.50 edge. Its tip
            // lies 0.30 from the iris centre, 0.02 past the iris radius, and 12 degrees further
            // round. The two control points push 0.05 to one side and pull back 0.03, giving each
            // vein a bend.
            foreach (float deg in new float[] { 150f, 195f, 235f, 330f, 20f, 290f })
            {
                Vector2 o = EmblemPainter.V(0f, 0.15f) + EmblemPainter.Polar(0.48f, deg);
                Vector2 tip = EmblemPainter.V(0.06f, 0.12f) + EmblemPainter.Polar(0.30f, deg + 12f);
                Vector2 mid = Vector2.Lerp(o, tip, 0.5f) + EmblemPainter.Polar(0.05f, deg + 90f);
                veins.Add(EmblemPainter.Cubic(o, mid, Vector2.Lerp(mid, tip, 0.5f) - EmblemPainter.Polar(0.03f, deg + 90f), tip, 8));
            }
            // One radius array for all six veins, which relies on each Cubic(..., 8) having the
            // same point count.
            float[] veinR = EmblemPainter.Taper(8, t => Mathf.Lerp(0.016f, 0.005f, t));
            Vector2[] specks = { EmblemPainter.V(-0.06f, 0.26f), EmblemPainter.V(0.17f, 0.25f), EmblemPainter.V(0.20f, 0f), EmblemPainter.V(-0.08f, -0.02f), EmblemPainter.V(0.12f, -0.08f), EmblemPainter.V(-0.12f, 0.12f) };

            a.Shift = EmblemPainter.V(0f, 0.02f);

            // Four sparkles round it.
            a.Flat(gleam, p => Mathf.Min(Mathf.Min(Twinkle(p, -0.76f, 0.62f, 0.12f), Twinkle(p, 0.74f, 0.74f, 0.09f)),
                                         Mathf.Min(Twinkle(p, -0.70f, -0.42f, 0.08f), Twinkle(p, 0.82f, -0.04f, 0.07f))));

            // The cord and its curl form one solid layer.
            a.Solid(cord, p => Mathf.Min(EmblemPainter.Stroke(p, hang, hangR), EmblemPainter.Stroke(p, curl, curlR)));
            // The rungs are clipped to 0.025 inside the cord, as with the crown's fillets.
            a.Ink(p => Mathf.Max(Lines(p, from, to, 0.010f), EmblemPainter.Stroke(p, hang, hangR) + 0.025f), 0.4f);

            // The white is added after the cord, so the cord's upper end hides under it.
            a.Solid(bone, p => EmblemPainter.Circle(p, 0f, 0.15f, 0.50f));
            a.Flat(blood, p => { float best = float.MaxValue; foreach (Vector2[] v in veins) best = Mathf.Min(best, EmblemPainter.Stroke(p, v, veinR)); return best; });
            // The iris is added after the veins, so it covers their tips.
            a.Solid(tint, p => EmblemPainter.Circle(p, 0.06f, 0.12f, 0.28f));
            // A darker ring just inside the iris edge, at radius 0.25 against 0.28.
            a.Flat(Color.Lerp(tint, EmblemPainter.InkColor, 0.45f), p => EmblemPainter.Ring(p, 0.06f, 0.12f, 0.25f, 0.025f));
            // Small sparkles of size 0.035 scattered over the iris.
            a.Flat(gleam, p => { float best = float.MaxValue; foreach (Vector2 s in specks) best = Mathf.Min(best, Twinkle(p, s.x, s.y, 0.035f)); return best; });
            // The tall pupil, 0.055 by 0.21, inked over the iris centre.
            a.Ink(p => EmblemPainter.Ellipse(p, 0.06f, 0.12f, 0.055f, 0.21f, 0f), 1f);
            a.Flat(new Color(1f, 1f, 1f, 0.9f), p => Mathf.Min(EmblemPainter.Circle(p, -0.06f, 0.25f, 0.055f), EmblemPainter.Circle(p, 0.15f, 0f, 0.022f)));
            a.Flat(new Color(1f, 1f, 1f, 0.55f), p => EmblemPainter.Ellipse(p, -0.27f, 0.42f, 0.11f, 0.05f, 40f));
        }

        /// <summary>Two paths joined into one, the shared point kept once.</summary>
        private static Vector2[] Join(Vector2[] first, Vector2[] second)
        {
            // Assumes the second path's first point repeats the first path's last point and drops
            // it. For instance 10 points plus 8 points give 17. Second must hold at least one
            // point.
            Vector2[] joined = new Vector2[first.Length + second.Length - 1];
            first.CopyTo(joined, 0);
            Array.Copy(second, 1, joined, first.Length, second.Length - 1);
            return joined;
        }

        /// <summary>Cross lines over a stroked path at every so many points, each as wide
        /// as the stroke is there.</summary>
        private static void Rungs(Vector2[] path, float[] r, int every, out Vector2[] from, out Vector2[] to)
        {
            List<Vector2> starts = new List<Vector2>();
            List<Vector2> ends = new List<Vector2>();
            // i starts at every and stops before the last point, so path[i - 1] and path[i + 1]
            // always exist. A 17-point path with every = 2 gets rungs at 2, 4, ..., 14, seven in
            // all. r needs an entry for each rung index.
            for (int i = every; i < path.Length - 1; i += every)
            {
                // A central difference gives the path's direction at i; across is its left normal
                // scaled by r[i], so each rung spans the full stroke width 2 × r[i].
                Vector2 along = (path[i + 1] - path[i - 1]).normalized;
                Vector2 across = new Vector2(-along.y, along.x) * r[i];
                starts.Add(path[i] - across);
                ends.Add(path[i] + across);
            }
            from = starts.ToArray();
            to = ends.ToArray();
        }

        private static float Lines(Vector2 p, Vector2[] from, Vector2[] to, float half)
        {
            // With no rungs this stays float.MaxValue, so a Mathf.Max with it draws nothing. from
            // and to are paired by index.
            float best = float.MaxValue;
            for (int i = 0; i < from.Length; i++)
            {
                best = Mathf.Min(best, EmblemPainter.Seg(p, from[i], to[i], half, half));
            }
            return best;
        }

        /// <summary>
        /// The heart's outline: a 30 degree tilted ellipse merged with two upper circles at (-0.3,
        /// 0.16) and (0.3, 0.2). It is shared by the body fill and the clipping of its highlight.
        /// </summary>
        internal static float HeartBody(Vector2 p)
        {
            return EmblemPainter.Smooth(EmblemPainter.Smooth(EmblemPainter.Ellipse(p, 0.04f, -0.12f, 0.45f, 0.53f, 30f),
                                                             EmblemPainter.Circle(p, -0.3f, 0.16f, 0.22f), 0.12f),
                                        EmblemPainter.Circle(p, 0.3f, 0.2f, 0.17f), 0.12f);
        }
    }
}
