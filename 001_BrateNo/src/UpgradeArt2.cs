using UnityEngine;
using static BrateNo.EmblemPainter;
using static BrateNo.UpgradeArt;

namespace BrateNo
{
    // The mascot's perk pictures and the small pieces they are drawn from.
    public static partial class UpgradeArt
    {
        // Three claw marks across whatever is under them.
        static void Slashes(Pen p)
        {
            for (int i = 0; i < 3; i++)
            {
                var a = V(-0.4f + i * 0.18f, 0.45f);
                var b = V(0f + i * 0.18f, -0.45f);
                p.Solid(Color.white, d => Seg(d, a, b, 0.01f, 0.045f));
            }
        }

        // A pom-pom: fourteen strands out of one point, blue and yellow in turn.
        static void PomPom(Pen p)
        {
            for (int k = 0; k < 2; k++)
            {
                var c = k == 0 ? MascotBlue : BalloonYellow;
                int first = k;
                p.Solid(c, d =>
                {
                    // Each colour pass takes every second strand, starting at 0 or 1, and keeps
                    // the nearest one. Fourteen strands at 25.7 degrees apart go almost all the
                    // way round.
                    float m = float.MaxValue;
                    for (int i = first; i < 14; i += 2)
                        m = Mathf.Min(m, Seg(d, V(0, 0), Polar(0.42f, i * 25.7f), 0.08f, 0.03f));
                    return m;
                });
            }
        }

        // Each perk gets a picture that says what it does. Ids that aren't the
        // mascot's return false and draw nothing.
        static bool MascotPerk(Scene s, string id)
        {
            switch (id)
            {
                case "stuffing":
                    // The same head, but Whypaw wears a shield now, ringed by puffs of stuffing.
                    Shield(s.Layer(1).At(0.7f, 0.05f, 0.75f, 0), MascotBlue);
                    // Four puffs sit 70 degrees apart, starting at 20 degrees, around the head at
                    // (-0.7, 0.05). The radii are 0.55 wide and 0.45 tall, so the ring is an oval.
                    for (int i = 0; i < 4; i++)
                        Puff(s.Layer(1).At(-0.7f + Polar(0.55f, i * 70 + 20).x, 0.05f + Polar(0.45f, i * 70 + 20).y, 0.2f), Stuffing, i);
                    // The head is drawn after the puffs, so it covers their inner edges.
                    MascotHead(s.Layer(1).At(-0.62f, 0, 0.9f));
                    PlusBadge(s.Layer(1).At(1.1f, 0.58f, 0.24f));
                    return true;
                case "bighead":
                    Bigger(s, MascotHead);
                    return true;
                case "hungry":
                    // Things it eats would make a list, and a list isn't a picture. So the
                    // card shows Whypaw's claw around a dazed enemy instead.
                    Rat(s.Layer(1).At(0.55f, -0.35f, 0.8f), dazed: true);
                    Slashes(s.Layer(1).At(0.5f, -0.2f, 0.65f));
                    Claw(s.Layer(1).At(-0.35f, 0.05f, 0.95f, -10));
                    return true;
                case "rats":
                    MascotHead(s.Layer(1).At(-0.55f, 0.1f, 1.05f, 10));
                    s.Layer(1).Solid(Creature, d => Poly(d, Tear));
                    // Rats alternate between two heights, and each gets its own set of colours.
                    for (int i = 0; i < 3; i++)
                        Rat(s.Layer(1).At(0.15f + i * 0.42f, -0.5f + 0.25f * (i % 2), 0.4f, 0, true), false, new Color(0.5f, 0.36f, 0.26f), new Color(0.72f, 0.6f, 0.5f), RatPink, new Color(1f, 0.85f, 0.3f));
                    return true;
                case "seams":
                    MascotHead(s.Layer(1).At(0, -0.25f, 0.8f, -15));
                    Target(s.Layer(1).At(0, 0.55f, 0.32f));
                    Rat(s.Layer(1).At(-1f, -0.4f, 0.5f, 0, true), dazed: false);
                    Rat(s.Layer(1).At(1f, -0.4f, 0.5f, 0, false), dazed: false);
                    Pow(s.Layer(1).At(-0.55f, -0.15f, 0.2f), PowYellow, spikes: 8, seed: 1);
                    Pow(s.Layer(1).At(0.6f, -0.1f, 0.2f), PowYellow, spikes: 8, seed: 3);
                    return true;
                default:
                    // The caller can then try another set of pictures for this id.
                    return false;  // not ours
            }
        }

        // A facing rat. Dazed crosses out its eye; transparent draws it half see-through. Every hue is a
        // parameter; the short form draws it in the default rat colours.
        static void Rat(Pen p, bool dazed = false, bool transparent = false)
        {
            if (transparent) p.A.Alpha *= 0.5f;
            Rat(p, dazed, RatFur, RatBelly, RatPink, RatEye);
        }
        static void Rat(Pen p, bool dazed, Color fur, Color belly, Color pink, Color eye)
        {
            // Tail up and back so it doesn't read as steam.
            var tail = Cubic(V(0.34f, -0.1f), V(0.78f, -0.3f), V(1.02f, 0.06f), V(0.82f, 0.38f));
            var tailR = Taper(tail.Length, k => Mathf.Lerp(0.06f, 0.02f, k));
            p.Solid(pink, d => Stroke(d, tail, tailR));
            p.Solid(Color.Lerp(pink, InkColor, 0.2f), d => Ellipse(d, 0.24f, -0.3f, 0.11f, 0.055f, 0)); // tip, tied

            // Body: head ball + rump, one mass.
            p.Solid(fur, d => Circle(d, -0.13f, 0.27f, 0.12f));
            p.Solid(fur, d => Smooth(Smooth(Ellipse(d, 0.08f, 0, 0.40f, 0.29f, 8), Ellipse(d, -0.32f, 0.06f, 0.24f, 0.20f, -10), 0.12f), Ellipse(d, -0.56f, 0, 0.16f, 0.09f, -12), 0.08f));
            // The belly is where the lower ellipse overlaps the body ellipse, so it never goes
            // outside the body outline.
            p.Flat(belly, d => Mathf.Max(Ellipse(d, -0.04f, -0.2f, 0.34f, 0.13f, 6), Ellipse(d, 0.08f, 0, 0.38f, 0.27f, 8)), 0);

            // ONE ear, the one this way.
            p.Solid(pink, d => Ellipse(d, -0.32f, -0.27f, 0.1f, 0.05f, 0));
            p.Solid(fur, d => Circle(d, -0.25f, 0.29f, 0.13f));
            p.Flat(pink, d => Circle(d, -0.25f, 0.29f, 0.075f), 0);

            // Snout + tiny bite.
            p.Solid(pink, d => Circle(d, -0.71f, 0.02f, 0.045f));
            p.Flat(Bone, d => Mathf.Min(Box(d, -0.6f, -0.1f, 0.022f, 0.035f, 0, 0), Box(d, -0.56f, -0.1f, 0.022f, 0.035f, 0, 0)), 0);

            if (dazed)
            {
                // Two crossed strokes stand in for the eye when the rat is dazed.
                p.Ink(d => Mathf.Min(Seg(d, V(-0.44f, 0.06f), V(-0.32f, 0.18f), .022f, .022f),
                                     Seg(d, V(-0.44f, 0.18f), V(-0.32f, 0.06f), .022f, .022f)), 1);
            }
            else
            {
                // A translucent, softer disc just under the eye gives it a glow.
                p.Flat(new Color(eye.r, eye.g, eye.b, 0.55f), d => Circle(d, -0.38f, 0.12f, 0.05f), .08f);
                p.Solid(eye, d => Circle(d, -0.38f, 0.12f, 0.055f));
                p.Flat(Color.white, d => Circle(d, -0.395f, 0.135f, 0.02f), 0);
            }
            // whiskers
            p.Ink(d => Mathf.Min(Seg(d, V(-0.62f, -0.02f), V(-0.82f, -0.08f), .008f, .004f),
                                 Seg(d, V(-0.62f, 0.02f), V(-0.84f, 0.06f), .008f, .004f)), 0.8f);
        }

        // A ghost of a foe: a 45 % plate behind a rat tinted from the given colour.
        static void GhostRat(Pen p, Color c)
        {
            p.Flat(new Color(c.r, c.g, c.b, 0.45f), d => Ellipse(d, -0.05f, 0, 0.62f, 0.38f, 0), 0.25f);
            // Every part is lerped from the one colour, so any hue passed in gives a matching
            // ghost.
            Rat(p, false, Color.Lerp(c, InkColor, 0.15f), Color.Lerp(c, Color.white, 0.4f), Color.Lerp(c, Color.white, 0.6f), Color.white);
        }

        // Three sparkles in a wobbly row: dazed.
        static void Dizzy(Pen p)
        {
            for (int i = 0; i < 3; i++)
            {
                var at = V(-0.22f + i * 0.20f, 0.06f * Mathf.Sin(i * 2.1f));
                // Odd sparkles are drawn larger; the sine puts the three on a wobbly line rather
                // than a straight one.
                Sparkle(p.At(at, 0.12f + 0.03f * (i % 2), 0, false), PowYellow);
            }
        }

        // A star burst. Outer and inner points jittered
        // independently so it doesn't read as a perfect polygon.
        static void Pow(Pen p, Color c, int spikes = 11, float seed = 0)
        {
            var outer = Star(spikes, 1.0f, 0.56f, seed);
            // The inner star takes a shifted seed so its wobble does not follow the outer one
            // point for point.
            var inner = Star(spikes, 0.56f, 0.30f, seed + 1.7f);
            // A soft, translucent underdraw a little bigger than the burst.
            p.Flat(new Color(c.r, c.g, c.b, 0.5f), d => Poly(d, outer) - 0.06f, 0.18f);
            p.Solid(c, d => Poly(d, outer));
            p.Solid(Color.Lerp(c, Color.white, 0.8f), d => Poly(d, inner));
        }

        static Vector2[] Star(int n, float r1, float r2, float seed)
        {
            // n must be at least 1; with n = 0 the array is empty and the angle step divides by
            // zero.
            var v = new Vector2[n * 2];
            for (int i = 0; i < n * 2; i++)
            {
                // The radius is scaled by between 0.86 and 1.14, and the angle below is nudged by
                // up to 6 degrees. The same seed always gives the same star, so a picture never
                // changes between draws.
                float jit = 1f + 0.14f * Mathf.Sin(seed * 3.1f + i * 2.37f);
                // Spike i sits at 90 + i*(180/n) degrees, so point 0 is straight up and the 2n
                // points close one full turn; even i take the outer radius r1 and odd i the inner
                // r2. With n = 11, points step 16.4 degrees apart.
                v[i] = Polar((i % 2 == 0 ? r1 : r2) * jit, 90 + i * (180f / n) + 6f * Mathf.Sin(seed + i));
            }
            return v;
        }

        // A 4-point sparkle with a soft glow behind it and a white centre.
        static void Sparkle(Pen p, Color c)
        {
            var star = new Vector2[8];
            for (int i = 0; i < 8; i++) star[i] = Polar(i % 2 == 0 ? 1f : 0.22f, 90 + i * 45);
            p.Flat(new Color(c.r, c.g, c.b, 0.6f), d => Circle(d, 0, 0, 0.30f), 0.5f);     // halo
            p.Flat(c, d => Poly(d, star), 0);
            p.Flat(Color.white, d => Circle(d, 0, 0, 0.18f), 0);                          // hot center
        }

        // Velocity: parallel slashes fading along their length — reads at small size as "more".
        static void SpeedLines(Pen p, int n, float length, float spread, float alpha = 0.7f)
        {
            for (int i = 0; i < n; i++)
            {
                // Multiples of the golden ratio, wrapped into 0..1, never repeat a pattern, so
                // neighbouring lines get unlike lengths.
                float u = Mathf.Repeat(i * 0.618034f, 1f);                      // golden spacing so they never line up stripes
                // The lines spread evenly from -spread/2 to +spread/2. Max(1, n - 1) keeps n = 1
                // from dividing by zero; that single line sits at -spread/2.
                float y = (i / (float)Mathf.Max(1, n - 1) - 0.5f) * spread;     // vertical offset of this line
                float l = length * (0.55f + 0.45f * u);                         // vary the lengths
                // Every line ends at or left of x = 0, so the lines trail behind whatever is drawn
                // at the origin.
                float x0 = -l - 0.15f * u;                                      // varied start x
                var a = V(x0, y);
                var b = V(x0 + l, y);
                p.Flat(new Color(1, 1, 1, alpha * (0.6f + 0.4f * u)), d => Seg(d, a, b, 0.006f, 0.022f), 0f);
            }
        }

        // A curved motion wedge (elliptical arc) with taper — for sweep/chop/roll.
        static void Whoosh(Pen p, float rx, float ry, float from, float to, float thick, float alpha = 0.75f)
        {
            var pts = new Vector2[14];
            for (int i = 0; i < pts.Length; i++)
            {
                // from and to are in degrees; 14 points spread evenly along the arc, ends
                // included.
                float t = Mathf.Lerp(from, to, i / (float)(pts.Length - 1)) * Mathf.Deg2Rad;
                pts[i] = V(Mathf.Cos(t) * rx, Mathf.Sin(t) * ry);
            }
            // The width grows with the square of k, so the arc starts as a thin point and ends at
            // full thickness.
            var r = Taper(pts.Length, k => thick * k * k);
            p.Flat(new Color(1, 1, 1, alpha), d => Stroke(d, pts, r), 0f);
        }

        // Ambient occlusion at the feet — dark, soft, no outline, read as a shadow under a character.
        static void Shadow(Pen p, float rx, float ry = 0.08f, float alpha = 0.35f)
        {
            p.Flat(new Color(InkColor.r, InkColor.g, InkColor.b, alpha), d => Ellipse(d, 0, 0, rx, ry, 0), 0.12f);
        }

        // A dusting of circles at regular intervals along a polyline (the trail).
        static void Dots(Pen p, Vector2[] pts, float step, float r, Color c)
        {
            var centers = new System.Collections.Generic.List<Vector2>();
            float carry = 0f;
            for (int i = 1; i < pts.Length; i++)
            {
                var a = pts[i - 1];
                var b = pts[i];
                float len = Vector2.Distance(a, b);
                float t = carry;
                // A segment of zero length adds no dots, since t < len fails at once, so the 0/0
                // in the lerp is never reached.
                for (; t < len; t += step) centers.Add(Vector2.Lerp(a, b, t / len));
                // After the last dot on a segment, t has passed len, so the leftover distance is
                // carried into the next segment. Spacing then stays at step across the corners.
                // Example: len 0.5 and step 0.2 put dots at 0, 0.2 and 0.4, and the next segment
                // starts at 0.1.
                carry = t - len; // shared phase so spacing holds across segments
            }
            var pts2 = centers.ToArray();
            // With no centres, best stays at float.MaxValue and nothing is drawn.
            p.Flat(c, d =>
            {
                float best = float.MaxValue;
                foreach (var cp in pts2) best = Mathf.Min(best, Circle(d, cp.x, cp.y, r));
                return best;
            }, 0f);
        }

        // An arrow: the shaft with a wide point on the end.
        static void Arrow(Pen p, Vector2 a, Vector2 b, float thick, Color c)
        {
            // If a equals b, dir is zero and the head folds down to a point.
            var dir = (b - a).normalized;
            var nrm = new Vector2(-dir.y, dir.x);
            // The head is 2.4 times the thickness long and 4 times wide. The shaft runs 0.01 into
            // the head so no seam shows between them.
            var neck = b - dir * thick * 2.4f;
            var head = new[] { b, neck + nrm * thick * 2f, neck - nrm * thick * 2f };
            p.Solid(c, d => Mathf.Min(Seg(d, a, neck + dir * 0.01f, thick, thick), Poly(d, head)));
        }

        // The stopwatch itself: body, knob on its stem, pusher — all Steel, so it is
        // one object — plus a red wedge of the remaining time behind the hand.
        static void Stopwatch(Pen p, float hand)
        {
            var dir = Polar(1, hand);
            p.Solid(Steel, d => Box(d, 0, 0.6f, 0.07f, 0.1f, 0.02f, 0));                       // stem
            p.Solid(Steel, d => Box(d, 0, 0.71f, 0.15f, 0.06f, 0.03f, 0));                     // knob
            p.Solid(Steel, d => Box(d, 0.43f, 0.43f, 0.065f, 0.05f, 0.02f, -45));              // pusher
            p.Solid(Steel, d => Circle(d, 0, 0, 0.56f));                                       // bezel
            p.Solid(Paper, d => Circle(d, 0, 0, 0.45f));                                       // the dial itself, not a ring on the body
            // Intersecting the dial disc with a 110-degree wedge that ends at the hand keeps the
            // red inside the dial and behind the hand.
            p.Flat(new Color(1, .3f, .25f, 0.5f),
                   d => Mathf.Max(Circle(d, 0, 0, 0.4f),
                                  Wedge(d, hand - 110f, hand)), 0);                            // remaining time, under the hand
            p.Ink(d =>
            {
                float m = float.MaxValue;
                for (int i = 0; i < 12; i++)
                {
                    var u = Polar(1, i * 30);
                    // Every third tick, at 12, 3, 6 and 9, starts nearer the centre, so it is
                    // longer.
                    m = Mathf.Min(m, Seg(d, u * (i % 3 == 0 ? 0.33f : 0.37f), u * 0.42f, 0.016f, 0.016f));
                }
                return m;
            }, 1);
            // The hand runs a little past the centre on the far side and stops inside the dial,
            // which has radius 0.45.
            p.Solid(PowRed, d => Seg(d, -dir * 0.06f, dir * 0.38f, 0.035f, 0.016f));           // second hand
            p.Solid(InkColor, d => Circle(d, 0, 0, 0.05f));                                    // arbor
            // glint on the glass
            p.Flat(new Color(1, 1, 1, PictureInk), d => Ellipse(d, -0.2f, 0.24f, 0.12f, 0.05f, 35), 0);
        }

        /// <summary>
        /// A point is inside only when it lies past the from ray and short of the to ray, so the
        /// wedge covers the angle from fromDeg to toDeg.
        /// </summary>
        static float Wedge(Vector2 q, float fromDeg, float toDeg)
            => Mathf.Max(-Side(q, Vector2.zero, Polar(1, fromDeg)),
                          Side(q, Vector2.zero, Polar(1, toDeg)));       // between two radial rays

        // A tape measure laid out: yellow tape, graduations, a steel hook at the end
        // and the case it comes out of.
        static void TapeMeasure(Pen p, float length)
        {
            float x1 = length;
            // The tape spans from x = 0.15 to x1 + 0.05, so it starts under the case.
            p.Solid(TapeYellow, d => Box(d, x1 * 0.5f + 0.1f, -0.12f, x1 * 0.5f - 0.05f, 0.075f, 0, 0));   // the tape itself
            p.Ink(d =>
            {
                float m = float.MaxValue;
                // Ticks run every 0.1 from x = 0.4 and stop 0.05 short of the hook at x1. A length
                // of 0.45 or less gives no ticks, and m stays at float.MaxValue.
                for (int i = 0; 0.4f + i * 0.1f < x1 - 0.05f; i++)
                {
                    bool big = (i % 5 == 0);                            // a long mark every five
                    m = Mathf.Min(m, Box(d, 0.4f + i * 0.1f, big ? -0.10f : -0.08f, 0.009f, big ? 0.05f : 0.030f, 0, 0));
                }
                return m;
            }, 1);
            p.Solid(Steel, d => Mathf.Min(Box(d, x1 + 0.03f, -0.12f, 0.03f, 0.10f, 0, 0), Box(d, x1 - 0.01f, -0.20f, 0.05f, 0.025f, 0, 0)));
            // start block + its eyelet
            p.Solid(new Color(0.95f, 0.45f, 0.12f), d => Box(d, 0, 0, 0.30f, 0.28f, 0.10f, 0));                   // the hard shell
            p.Solid(new Color(0.2f, 0.2f, 0.24f), d => Circle(d, -0.02f, 0.02f, 0.16f));
            p.Solid(Steel, d => Circle(d, -0.02f, 0.02f, 0.06f));                                                  // the spindle
            p.Solid(new Color(0.2f, 0.2f, 0.24f), d => Box(d, 0.2f, 0.2f, 0.06f, 0.035f, 0.015f, 0));              // brake lever, up
        }

        // An hourglass: two glass bulbs waisted at the neck, a sliver of sand left
        // running down through it, and wooden caps and rails top and bottom.
        static void Hourglass(Pen p)
        {
            var top = new[] { V(-0.27f, 0.47f), V(0.27f, 0.47f), V(0.03f, 0.02f), V(-0.03f, 0.02f) };
            var bot = new[] { V(-0.27f, -0.47f), V(0.27f, -0.47f), V(0.03f, -0.02f), V(-0.03f, -0.02f) };
            p.Solid(Wood, d => Mathf.Min(Box(d, -0.33f, 0, 0.035f, 0.5f, 0, 0), Box(d, 0.33f, 0, 0.035f, 0.5f, 0, 0)));   // the side rails
            p.Solid(Glass, d => Smooth(Poly(d, top), Poly(d, bot), 0.04f));                                                 // both bulbs + the waist
            // The top bulb is shrunk by 0.03 to leave a glass wall, and it is cut off above y =
            // 0.24, so the upper sand fills only the bottom part of that bulb.
            p.Flat(Sand, d => Mathf.Max(Poly(d, top) + 0.03f, d.y - 0.24f), 0);                                             // only what's left up top…
            // The lower sand is the shrunk bottom bulb, clipped to a circle centred below the
            // glass, so it reads as a mound.
            p.Flat(Sand, d => Mathf.Max(Poly(d, bot) + 0.03f, Circle(d, 0, -0.62f, 0.36f)), 0);                             // …and a pile growing at the bottom
            p.Flat(Sand, d => Box(d, 0, -0.15f, 0.012f, 0.15f, 0, 0), 0);                                                   // what's running down now
            p.Flat(new Color(1, 1, 1, 0.6f), d => Seg(d, V(-0.16f, 0.38f), V(-0.08f, 0.20f), 0.02f, 0.012f), 0);            // glint
            // The caps are drawn last so they cover the ends of the rails and the bulbs.
            p.Solid(Wood, d => Mathf.Min(Box(d, 0, 0.53f, 0.40f, 0.06f, 0.02f, 0), Box(d, 0, -0.53f, 0.40f, 0.06f, 0.02f, 0))); // caps
        }

        // A "+" badge on a star.
        static void PlusBadge(Pen p)
        {
            var star = Star(12, 1f, 0.74f, 0.4f);
            p.Solid(PowYellow, d => Poly(d, star));
            p.Solid(Color.white, d => Mathf.Min(Box(d, 0, 0, 0.13f, 0.48f, 0.04f, 0), Box(d, 0, 0, 0.48f, 0.13f, 0.04f, 0)));
        }

        // A rank is a step: three chevrons stacked bottom to top, each a little
        // lighter than the one below it.
        static void Chevrons(Pen p, Color c)
        {
            for (int n = 0; n < 3; n++)
            {
                // Each chevron steps 0.36 up from the one below. Later ones are lighter, with 22 %
                // more white at each step.
                float y = -0.42f + n * 0.36f;
                var v = new[] { V(-0.42f, y - 0.10f), V(0, y + 0.26f), V(0.42f, y - 0.10f),
                    V(0.42f, y - 0.32f), V(0, y + 0.04f), V(-0.42f, y - 0.32f) };
                var col = Color.Lerp(c, Color.white, n * .22f);
                p.Solid(col, d => Poly(d, v));
            }
        }

        // Four arrows pushing outward from radius r.
        static void Expand(Pen p, float r, Color c)
        {
            for (int i = 0; i < 4; i++)
            {
                var dir = Polar(1f, 45 + i * 90);            // diagonals
                // Each arrow starts at radius r and reaches out 0.32 further.
                Arrow(p, dir * r, dir * (r + 0.32f), 0.05f, c);
            }
        }

        // A clean bullseye with crosshair ticks.
        static void Target(Pen p)
        {
            p.Solid(PowRed, d => Ring(d, 0, 0, 0.5f, 0.06f));
            p.Solid(PowRed, d => Ring(d, 0, 0, 0.24f, 0.045f));
            p.Solid(PowRed, d => Mathf.Min(Mathf.Min(Box(d, 0, 0.62f, 0.04f, 0.16f, 0, 0), Box(d, 0, -0.62f, 0.04f, 0.16f, 0, 0)),
                                            Mathf.Min(Box(d, 0.62f, 0, 0.16f, 0.04f, 0, 0), Box(d, -0.62f, 0, 0.16f, 0.04f, 0, 0))));
            p.Solid(PowRed, d => Circle(d, 0, 0, 0.07f));
        }

        // A heater shield: flat top, straight sides taking a slow curve over
        // their lower half — the classic shield silhouette.
        static float HeaterShape(Vector2 q)
        {
            float body = Box(q, 0, 0.38f, 0.56f, 0.26f, 0.06f, 0);          // rounded rectangle, top half
            // Two large circles, each centred on the far side, overlap to make a pointed arch. It
            // is cut off above y = 0.30, where the rounded top box takes over.
            float dome = Mathf.Max(Mathf.Max(Circle(q, 0.38f, 0.12f, 0.94f), Circle(q, -0.38f, 0.12f, 0.94f)), q.y - 0.30f);
            return Mathf.Min(body, dome);
        }

        // A steel heater shield, rimmed in the given colour, with a glint across it.
        static void Shield(Pen p, Color c)
        {
            p.Solid(Steel, q => HeaterShape(q));
            // Growing the shape by 0.09 makes it bigger than the steel drawn before it. This only
            // shows as a rim if the pen draws later fills behind earlier ones.
            p.Solid(c, q => HeaterShape(q) + 0.09f);          // the field, rimming the metal
            // The glint is the shape shrunk by 0.15 and kept on one side of a diagonal line, so it
            // sits inside the rim.
            p.Flat(new Color(1, 1, 1, 0.35f), q => Mathf.Max(HeaterShape(q) + 0.15f, Side(q, V(-0.6f, -0.2f), V(0.4f, 0.7f))), 0);   // glint
        }

        // A heart: two lobes (one circle, mirrored) smoothed into a polygonal tip,
        // with the notch between the lobes filled.
        static float HeartShape(Vector2 q) => Smooth(
            Smooth(Circle(M(q), 0.24f, 0.18f, 0.27f),        // right lobe (mirrored to the left)
                   Poly(q, HeartTip), 0.05f),                // lobes into tip
            Circle(q, 0, 0.05f, 0.20f), 0.05f);              // fill the notch between the lobes
    }
}
