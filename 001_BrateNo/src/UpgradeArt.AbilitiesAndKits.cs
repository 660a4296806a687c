/*
 * Builds the upgrade pictures. Each scene method places props on a Scene through Layer and At, and
 * each prop method draws onto a Pen as a stack of shape fields passed to Solid, Flat or Ink. Later
 * calls on a pen paint over earlier ones, so the order of calls sets what sits in front. BuildKits
 * maps each mascot id to a Kit whose delegates point at these scene methods. The local helpers at
 * the end turn endpoints into point arrays or draw whole chains.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The upgrade pictures: the per-upgrade scenes, the shared props and the kit registry.
    public static partial class UpgradeArt
    {
        // ================================================================
        // Scenes, one per upgrade, drawn on layers in a local frame around the kit mascot.
        // ================================================================

        private static void BugBombCan(Pen p) // the pesticide can, face toward the camera
        {
            // The wand is drawn first so the can drawn next covers its lower end. Only the wand's
            // upper part, from 0.42 to 0.95, shows above the can's top at 0.32.
            p.Flat(new Color(Pesticide.r, Pesticide.g, Pesticide.b, PictureInk), q => EmblemPainter.Seg(q, EmblemPainter.V(0f, 0.42f), EmblemPainter.V(0f, 0.95f), 0.05f, 0.18f), 0.08f); // sprayer wand behind
            p.Solid(Toxic, q => EmblemPainter.Box(q, 0f, 0f, 0.22f, 0.32f, 0.06f, 0f));               // the can, rounded box
            // Mathf.Min of two fields joins them into one shape, so both thin boxes, at y 0.22 and
            // -0.24, are inked in a single call.
            p.Ink(q => Mathf.Min(EmblemPainter.Box(q, 0f, 0.22f, 0.22f, 0.01f, 0f, 0f), EmblemPainter.Box(q, 0f, -0.24f, 0.22f, 0.01f, 0f, 0f)), 0.5f); // two rims
            p.Solid(new Color(0.2f, 0.2f, 0.22f), q => EmblemPainter.Box(q, 0f, 0.38f, 0.09f, 0.06f, 0.02f, 0f)); // trigger
            p.Solid(Color.white, q => Mathf.Min(EmblemPainter.Circle(q, 0f, 0.02f, 0.11f), EmblemPainter.Box(q, 0f, -0.1f, 0.06f, 0.04f, 0.01f, 0f))); // label
            // The eyes come after the label so they are painted on top of its white circle. Both
            // sit at y 0.02, the label circle's centre.
            p.Flat(EmblemPainter.InkColor, q => Mathf.Min(EmblemPainter.Circle(q, -0.045f, 0.02f, 0.03f), EmblemPainter.Circle(q, 0.045f, 0.02f, 0.03f)), 0f);   // eyes
            p.Flat(new Color(1f, 1f, 1f, 0.5f), q => EmblemPainter.Box(q, -0.15f, 0f, 0.025f, 0.2f, 0.02f, 0f), 0f); // shine streak
        }

        private static void FumigationLeap(Scene s) // leaping with a cloud of pesticide
        {
            // Every prop except the dust and the wand is placed relative to b, so moving b shifts
            // the whole cluster together.
            Vector2 b = EmblemPainter.V(-0.92f, -0.5f); // puffs, rat, bugs, can, plume arc
            Color cloud = Color.Lerp(Pesticide, Color.white, 0.25f);
            // The puffs step 0.32 apart in x. Sin(i * 2.1) gives a fixed height jitter, so the
            // scene comes out the same every time it is drawn. Their scale alternates between 0.30
            // and 0.35 with i % 2.
            for (int i = 0; i < 4; i++) Puff(s.Layer(0.72f).At(b + EmblemPainter.V(-0.35f + 0.32f * i, 0.42f + 0.12f * Mathf.Sin(i * 2.1f)), 0.30f + 0.05f * (i % 2), 0f, false), cloud, i + 1);
            Rat(s.Layer(1f).At(b + EmblemPainter.V(0.62f, 0.06f), 0.44f, 8f, false), true);
            // For i = 0, 1, 2 the bugs turn to -40, 30 and 100, and every other bug sits 0.1
            // higher.
            for (int i = 0; i < 3; i++) Bug(s.Layer(1f).At(b + EmblemPainter.V(-0.42f + 0.38f * i, 0.62f + 0.1f * (i % 2)), 0.16f, i * 70f - 40f, false));
            BugBombCan(s.Layer(1f).At(b, 0.62f, 0f, false));
            Path(s, EmblemPainter.Cubic(b + EmblemPainter.V(0.3f, 0.5f), EmblemPainter.V(-0.2f, 1.15f), EmblemPainter.V(0.75f, 1.1f), EmblemPainter.V(1.12f, -0.38f), 22), Color.white);
            Dust(s.Layer(0.85f).At(1f, -0.62f, 0.18f, 0f, false), 2f);       // landing spray
            Dust(s.Layer(0.85f).At(1.28f, -0.6f, 0.14f, 0f, false), 4f);
            Wand(s.Layer(1f).At(0.38f, 0.78f, 0.55f, -12f, false));
        }

        private static void BalloonMine(Pen p, Color c)
        {
            // The balloon body is drawn before the string and spark, so those two sit on top of
            // it.
            Balloon(p, c, false);
            p.Solid(EmblemPainter.Wood, q => EmblemPainter.Seg(q, EmblemPainter.V(0f, -0.3f), EmblemPainter.V(0.06f, -0.44f), 0.02f, 0.02f)); // tail string
            // The spark is centred at (0.07, -0.47), just past the string's lower end at (0.06,
            // -0.44), so it reads as a lit fuse.
            Sparkle(p.At(0.07f, -0.47f, 0.18f, 0f, false), Flame2);
        }

        private static void UpUpAndAway(Scene s) // a hand holding balloons, balloon mines and a carried rat
        {
            Vector2 knot = EmblemPainter.V(0.48f, -0.12f), hand = EmblemPainter.V(0.42f, -0.5f);
            // 0.315 is 0.3 times the pink balloon's 1.05 scale, and 0.126 is 0.12 times 1.05. Both
            // offsets therefore scale with that balloon.
            Vector2 left = knot + EmblemPainter.V(0f, 0.315f), right = left + EmblemPainter.V(0f, 0.12599999f);
            SpeedLines(s.Layer(1f).At(hand + EmblemPainter.V(0f, -0.2f), 1f, 90f, false), 4, 0.42f, 0.3f, PictureInk);
            // Each tuple holds a balloon centre, its rotation and its colour. The same array
            // drives both the strings and the balloons below, so both stay lined up.
            var strings = new[] { (robot: EmblemPainter.V(0.17f, -0.17f), rot: 26f, tint: BalloonBlue), (robot: EmblemPainter.V(0.8f, -0.19f), rot: -30f, tint: BalloonYellow), (robot: EmblemPainter.V(0.09f, -0.38f), rot: 40f, tint: BalloonGreen) };
            Pen strokes = s.Layer(1f);
            strokes.Solid(Color.white, q => EmblemPainter.Stroke(q, EmblemPainter.Cubic(knot, knot + EmblemPainter.V(-0.03f, -0.12f), hand + EmblemPainter.V(0.04f, 0.12f), hand, 10), EmblemPainter.Taper(10, k => 0.013f))); // knot down to fist
            // 0.108 is 0.3 times the 0.36 scale these balloons are drawn at. Each string starts
            // the same scaled distance below its balloon's centre and runs to the hand. The string
            // loop runs before the balloon loop, so the balloons cover the strings' upper ends.
            foreach (var st in strings) { Vector2 tie = st.robot + EmblemPainter.V(0f, -0.10800001f); strokes.Solid(Color.white, q => EmblemPainter.Seg(q, tie, hand, 0.01f, 0.01f)); }
            foreach (var st in strings) Balloon(s.Layer(1f).At(st.robot, 0.36f, st.rot, false), st.tint, false);
            Balloon(s.Layer(1f).At(left, 1.05f, -7f, false), BalloonPink, false);
            Pen m = s.Layer(1f).At(right, 1f, 0f, false);
            // All three whooshes use one pen at the mine's spot. The first and third share radii
            // and width, and their angle ranges mirror each other about 90 degrees (16 to 74 and
            // 164 to 108).
            Whoosh(m, 0.40f, 0.5f, 16f, 74f, 0.04f, 0.85f); Whoosh(m, 0.47f, 0.57f, 26f, 62f, 0.028f, 0.6f); Whoosh(m, 0.40f, 0.5f, 164f, 108f, 0.04f, 0.85f);
            Pen f = s.Layer(1f); // the fist at the grip
            f.Solid(Color.white, q => Mathf.Min(EmblemPainter.Ellipse(q, hand.x, hand.y - 0.15f, 0.11f, 0.04f, 0f), EmblemPainter.Ellipse(q, hand.x - 0.01f, hand.y - 0.2f, 0.08f, 0.035f, 0f)));
            f.Flat(BalloonPink, q => EmblemPainter.Ellipse(q, hand.x, hand.y - 0.15f, 0.08f, 0.018f, 0f), 0f);
            // Smooth joins the palm circle, the thumb ellipse and the lower ellipse into one
            // rounded fist. Each join blends over 0.02.
            f.Solid(Color.white, q => EmblemPainter.Smooth(EmblemPainter.Smooth(EmblemPainter.Circle(q, hand.x, hand.y - 0.04f, 0.085f), EmblemPainter.Ellipse(q, hand.x + 0.075f, hand.y + 0.01f, 0.035f, 0.06f, -25f), 0.02f), EmblemPainter.Ellipse(q, hand.x - 0.005f, hand.y - 0.11f, 0.06f, 0.04f, 0f), 0.02f));
            f.Flat(new Color(0.72f, 0.72f, 0.76f), q => Mathf.Min(EmblemPainter.Seg(q, hand + EmblemPainter.V(-0.06f, -0.01f), hand + EmblemPainter.V(0.04f, -0.03f), 0.006f, 0.006f), EmblemPainter.Seg(q, hand + EmblemPainter.V(-0.06f, -0.06f), hand + EmblemPainter.V(0.04f, -0.08f), 0.006f, 0.006f)), 0f);
            Dots(s.Layer(1f), EmblemPainter.Cubic(hand + EmblemPainter.V(-0.18f, -0.18f), EmblemPainter.V(0.05f, -0.62f), EmblemPainter.V(-0.2f, -0.5f), EmblemPainter.V(-0.45f, -0.55f), 12), 0.1f, 0.022f, new Color(1f, 1f, 1f, 0.75f));
            BalloonMine(s.Layer(0.85f).At(-0.2f, -0.42f, 0.34f, 15f, false), BalloonOrange);
            BalloonMine(s.Layer(1f).At(-0.66f, -0.66f, 0.36f, -8f, false), BalloonPink);
            Rat(s.Layer(1f).At(-1.15f, 0.12f, 0.44f, -50f, true), true);
            Boom(s.Layer(1f).At(-1.05f, -0.5f, 0.45f, 0f, false), 3f);
        }

        private static void BellyFlop(Scene s) // flopping into the water
        {
            // The ripples, puddle, rats, splash, lure and pows are all placed relative to b, so
            // moving b moves the whole landing.
            Vector2 b = EmblemPainter.V(0.3f, -0.48f); // the landing spot; ripples, water, both rats, splash, lure, and the slow-mo beats
            Pen wave = s.Layer(1f);                                                    // two concentric ripple rings on the ground
            for (int k = 0; k < 2; k++)
            {
                // rx and ry are declared inside the loop body, so each lambda captures its own
                // pair. This matters if Flat keeps the lambda after the iteration ends. For k = 0
                // the ring is 0.95 by 0.20 at alpha 0.6. For k = 1 it is 1.30 by 0.27 at alpha
                // 0.4.
                float rx = 0.95f + 0.35f * k, ry = 0.20f + 0.07f * k;
                // Taking the absolute value of the ellipse field and subtracting 0.025 turns the
                // filled ellipse into a ring of that half-width.
                wave.Flat(new Color(Water.r, Water.g, Water.b, 0.60f - 0.2f * k), q => Mathf.Abs(EmblemPainter.Ellipse(q, b.x, b.y - 0.1f, rx, ry, 0f)) - 0.025f, 0.03f);
            }
            Puddle(s.Layer(1f).At(b + EmblemPainter.V(0f, -0.1f), 1f, 0f, false), Water, 0.75f, 0.15f);
            // The path starts far left and ends 0.62 above the splash, tracing the dive into the
            // water.
            Path(s, EmblemPainter.Cubic(EmblemPainter.V(-1.42f, -0.62f), EmblemPainter.V(-1.15f, 0.8f), EmblemPainter.V(-0.3f, 1f), b + EmblemPainter.V(-0.12f, 0.62f), 20), Color.white);
            Rat(s.Layer(1f).At(b + EmblemPainter.V(-0.92f, 0.42f), 0.44f, -50f, true), true);
            Rat(s.Layer(1f).At(b + EmblemPainter.V(0.95f, 0.45f), 0.44f, 50f, false), true);
            Splash(s.Layer(1f).At(b, 0.95f, 0f, false), Water);
            Lure(s.Layer(1f).At(b + EmblemPainter.V(0f, 0.36f), 0.62f, -15f, false));
            Pow(s.Layer(1f).At(b + EmblemPainter.V(-0.62f, 0.15f), 0.18f, 0f, false), PowYellow, 8, 1f); // slow-mo beats
            Pow(s.Layer(1f).At(b + EmblemPainter.V(0.66f, 0.18f), 0.18f, 0f, false), PowYellow, 8, 3f);
        }

        private static void ZebraCrossing(Scene s) // a crossing with a rat on each side, a stop sign and speed lines
        {
            // The bottom edge spans 3.2 and the top edge 2.5. Their ratio, about 0.78, matches the
            // 0.8 factor used on the stripe tops below.
            Vector2[] road = { EmblemPainter.V(-1.6f, -0.95f), EmblemPainter.V(1.6f, -0.95f), EmblemPainter.V(1.25f, -0.18f), EmblemPainter.V(-1.25f, -0.18f) }; // the road, a wide isoceles trapezoid resting on the ground line
            s.Layer(1f).Solid(Asphalt, q => EmblemPainter.Poly(q, road));
            var stripes = new Vector2[7][];
            // Stripe bases run from x = -1.14 to 1.14 in steps of 0.38. The top centres are scaled
            // by 0.8 and the top width narrows from 0.22 to 0.14. Outer stripes therefore lean
            // inward with the road's sides, while the middle one, at bx = 0, stays upright.
            for (int i = 0; i < stripes.Length; i++) { float bx = -1.14f + i * 0.38f; stripes[i] = new[] { EmblemPainter.V(bx - 0.11f, -0.86f), EmblemPainter.V(bx + 0.11f, -0.86f), EmblemPainter.V(bx * 0.8f + 0.07f, -0.26f), EmblemPainter.V(bx * 0.8f - 0.07f, -0.26f) }; } // white stripes leaning with the corners
            // Passing all seven polygons to one field paints every stripe in a single Solid call.
            s.Layer(1f).Solid(Color.white, q => EmblemPainter.Nearest(q, stripes));
            foreach (Vector2 at in new[] { EmblemPainter.V(-0.62f, -0.4f), EmblemPainter.V(0.28f, -0.42f) }) // two rats on the crossing
            {
                Rat(s.Layer(1f).At(at, 0.46f, 0f, false), false);
                LittleStop(s.Layer(1f).At(at + EmblemPainter.V(-0.12f, 0.36f), 0.32f, 0f, false)); // the octagon over their heads
            }
            Arrow(s.Layer(1f), EmblemPainter.V(-1.05f, 0.45f), EmblemPainter.V(0.45f, 0.45f), 0.05f, PowYellow);
            StopSign(s.Layer(1f).At(1.08f, 0f, 0.75f, -6f, false)); // the big sign by the road edge
            SpeedLines(s.Layer(1f).At(0.78f, 0.2f, 1f, 0f, false), 4, 0.5f, 0.35f, PictureInk);
        }

        private static void BeeSmoker(Pen p)
        {
            p.Solid(Bellows, q => EmblemPainter.Poly(q, BellowsWedge));
            // Mathf.Max with the wedge's own field clips the two pleat lines to the wedge, so no
            // ink runs past its outline.
            p.Ink(q => Mathf.Max(Mathf.Min(EmblemPainter.Box(q, -0.34f, -0.06f, 0.10f, 0.01f, 0f, -4f), EmblemPainter.Box(q, -0.34f, 0.06f, 0.10f, 0.01f, 0f, 6f)), EmblemPainter.Poly(q, BellowsWedge)), 0.5f); // pleats carved into the wedge
            p.Solid(EmblemPainter.Wood, q => EmblemPainter.Box(q, -0.44f, -0.06f, 0.04f, 0.3f, 0.02f, -4f));           // handles
            p.Solid(EmblemPainter.Steel, q => EmblemPainter.Box(q, 0f, -0.06f, 0.24f, 0.3f, 0.04f, 0f));                // can
            // The three bands at y -0.24, -0.06 and 0.12 are 0.27 wide, a little wider than the
            // 0.24 can body. They stick out past its sides.
            p.Solid(Color.Lerp(EmblemPainter.Steel, EmblemPainter.InkColor, 0.15f), q => Mathf.Min(Mathf.Min(EmblemPainter.Box(q, 0f, -0.24f, 0.27f, 0.025f, 0.01f, 0f), EmblemPainter.Box(q, 0f, -0.06f, 0.27f, 0.025f, 0.01f, 0f)), EmblemPainter.Box(q, 0f, 0.12f, 0.27f, 0.025f, 0.01f, 0f))); // bands
            p.Solid(EmblemPainter.Steel, q => EmblemPainter.Poly(q, SmokerLid));                                        // lid and pipe
            p.Solid(EmblemPainter.Steel, q => Mathf.Min(EmblemPainter.Seg(q, EmblemPainter.V(0f, 0.4f), EmblemPainter.V(0.06f, 0.56f), 0.05f, 0.04f), EmblemPainter.Seg(q, EmblemPainter.V(0.06f, 0.56f), EmblemPainter.V(0.22f, 0.6f), 0.04f, 0.035f)));
            p.Flat(new Color(EmblemPainter.InkColor.r, EmblemPainter.InkColor.g, EmblemPainter.InkColor.b, 0.35f), q => EmblemPainter.Ellipse(q, 0.1f, -0.16f, 0.06f, 0.09f, 15f), 0f);      // finger hole
            p.Flat(new Color(1f, 1f, 1f, 0.5f), q => EmblemPainter.Box(q, -0.15f, 0f, 0.025f, 0.2f, 0.02f, 0f), 0f);   // shine
        }

        private static void Smoker(Scene s) // smoking out rats, with bees around
        {
            Vector2 home = EmblemPainter.V(0.45f, -0.05f);
            // As i rises, each puff moves right and up and shrinks from 0.40 to 0.25. The result
            // is a trail that thins out as it drifts.
            for (int i = 0; i < 4; i++) Puff(s.Layer(0.85f).At(EmblemPainter.V(-1.2f + 0.42f * i, -0.32f + 0.12f * i), 0.4f - 0.05f * i, 0f, false), SmokeGrey, i + 3);
            Rat(s.Layer(1f).At(-1f, -0.55f, 0.42f, 0f, false), false);
            Rat(s.Layer(1f).At(-0.3f, -0.6f, 0.4f, 0f, false), false);
            Spiral(s.Layer(1f).At(-1.08f, -0.1f, 0.24f, 0f, false), new Color(0.75f, 0.9f, 1f));
            Spiral(s.Layer(1f).At(-0.38f, -0.18f, 0.22f, 0f, false), new Color(0.75f, 0.9f, 1f));
            SpeedLines(s.Layer(1f).At(home + EmblemPainter.V(-0.35f, -0.05f), 1f, 0f, false), 5, 0.8f, 0.5f, PictureInk);
            Puff(s.Layer(0.9f).At(home + EmblemPainter.V(0.32f, 0.62f), 0.16f, 0f, false), SmokeGrey, 1f);
            BeeSmoker(s.Layer(1f).At(home, 0.9f, -8f, false));
            Vector2[] swarm = { EmblemPainter.V(0.95f, 0.68f), EmblemPainter.V(1.28f, 0.35f), EmblemPainter.V(1.22f, -0.12f), EmblemPainter.V(0.62f, 0.86f), EmblemPainter.V(1.02f, 0.12f) };
            // The bees alternate between scale 0.24 and 0.27. Their rotation falls by 12 each
            // step, giving 10, -2, -14, -26 and -38.
            for (int i = 0; i < swarm.Length; i++) Bee(s.Layer(1f).At(swarm[i], 0.24f + 0.03f * (i % 2), 10f - 12f * i, true));
        }

        private static void StrobeDash(Scene s) // three rats, three camera flashes, the last rat moving off
        {
            // Only xs is used for the cameras and the last speed lines. The rats and dizzy stars
            // have their own coordinates.
            var xs = new[] { EmblemPainter.V(-0.98f, -0.2f), EmblemPainter.V(-0.12f, -0.06f), EmblemPainter.V(0.74f, 0.08f) };
            Rat(s.Layer(1f).At(-0.5f, -0.64f, 0.42f, 0f, false), true);                  // first blink, its stars a little left of it
            Dizzy(s.Layer(1f).At(-0.62f, -0.36f, 0.6f, 0f, false));
            Rat(s.Layer(1f).At(0.42f, -0.62f, 0.42f, 0f, false), true);                  // second blink
            Dizzy(s.Layer(1f).At(0.3f, -0.34f, 0.6f, 0f, false));
            Rat(s.Layer(1f).At(1.22f, -0.52f, 0.38f, -10f, false), true);                // third, already moving
            SpeedLines(s.Layer(1f).At(xs[2] + EmblemPainter.V(-0.35f, -0.02f), 1f, 9f, false), 6, 1.4f, 0.5f, PictureInk);
            // The flashes fade in order. The layer values are 0.35, 0.6 and then 1 for the last
            // one, and the scale grows from 0.58 to 0.66, so the newest flash is the strongest.
            for (int i = 0; i < 3; i++) FlashCamera(s.Layer(i == 2 ? 1f : 0.35f + 0.25f * i).At(xs[i], 0.58f + 0.04f * i, -4f + 2f * i, false));
        }

        private static void Tunnel(Scene s) // a mound of dirt, a grave, and a rubble pile with a shovel
        {
            var lumps = new Vector3[5];
            // Each Vector3 packs a lump's x and y with its radius in z. The radii grow from 0.17
            // to 0.27 left to right.
            for (int i = 0; i < lumps.Length; i++) lumps[i] = new Vector3(-1.4f + i * 0.36f, -0.74f + 0.02f * i, 0.17f + 0.025f * i);
            float Mound(Vector2 q)
            {
                float field = EmblemPainter.Ellipse(q, -0.65f, -0.78f, 0.95f, 0.08f, 0f);
                // Smooth blends each lump circle into the flat base ellipse with a 0.07 fillet, so
                // the mound reads as one mass, not separate balls.
                foreach (Vector3 L in lumps) field = EmblemPainter.Smooth(field, EmblemPainter.Circle(q, L.x, L.y, L.z), 0.07f);
                return field;
            }
            Pen soil = s.Layer(1f);                                                  // the mound
            soil.Solid(Dirt, Mound);
            soil.Ink(q =>
            {
                // The search starts at float.MaxValue so the first Mathf.Min takes the first
                // lump's stroke. With no lumps the field would stay at MaxValue and draw nothing.
                float field = float.MaxValue;
                foreach (Vector3 L in lumps)
                    field = Mathf.Min(field, EmblemPainter.Seg(q, EmblemPainter.V(L.x - 0.06f, L.y + L.z * 0.5f), EmblemPainter.V(L.x + 0.03f, L.y + L.z * 0.75f), 0.012f, 0.008f));
                return field;
            }, 0.6f);
            soil.Flat(new Color(1f, 1f, 1f, 0.2f), q =>
            {
                float field = float.MaxValue;
                foreach (Vector3 L in lumps)
                    field = Mathf.Min(field, EmblemPainter.Circle(q, L.x - L.z * 0.35f, L.y + L.z * 0.45f, L.z * 0.3f));
                return field;
            }, 0f);                                                                   // highlights on each lump
            Rat(s.Layer(1f).At(-0.66f, -0.38f, 0.42f, 18f, false), true);
            Dizzy(s.Layer(1f).At(-0.84f, -0.1f, 0.55f, 0f, false));
            Grave(s.Layer(1f).At(1.1f, -0.22f, 0.66f, 0f, false));
            Vector2 hill = EmblemPainter.V(0.42f, -0.55f);
            Puff(s.Layer(0.9f).At(hill + EmblemPainter.V(0f, 0.15f), 0.42f, 0f, false), Color.Lerp(Dirt, DustTan, 0.4f), 2f);
            Pen pile = s.Layer(1f);                                                  // the rubble pile, one rock at a time
            for (int i = 0; i < 6; i++)
            {
                // The angles run from 30 to 150 degrees in steps of 24, an arc centred on 90. The
                // radius alternates between 0.5 and 0.58. Multiplying by (1.1, 1.3) scales each
                // offset per axis, stretching the arc taller than it is wide.
                Vector2 c = hill + EmblemPainter.Polar(0.5f + 0.08f * (i % 2), 30f + i * 24f) * new Vector2(1.1f, 1.3f);
                float tilt = i * 61f;
                // Every rock uses the same four-corner outline turned by i * 61 degrees, so each
                // looks different without a second shape. The rock array is created inside the
                // loop, so each lambda keeps its own corners.
                Vector2[] rock = { c + EmblemPainter.Rot(EmblemPainter.V(0f, 0.06f), tilt), c + EmblemPainter.Rot(EmblemPainter.V(-0.06f, -0.03f), tilt), c + EmblemPainter.Rot(EmblemPainter.V(0.01f, -0.06f), tilt), c + EmblemPainter.Rot(EmblemPainter.V(0.06f, 0f), tilt) };
                pile.Solid(Dirt, q => EmblemPainter.Poly(q, rock));
            }
            Shovel(s.Layer(1f).At(hill + EmblemPainter.V(0f, 0.32f), 0.72f, 130f, false));
            Rat(s.Layer(1f).At(0f, 0.55f, 0.42f, -130f, false), true);
            Pow(s.Layer(1f).At(hill + EmblemPainter.V(-0.05f, -0.05f), 0.24f, 0f, false), PowYellow, 9, 4f);
        }

        private static void Cartwheel(Scene s) // three heads, three spins
        {
            var xs = new[] { EmblemPainter.V(-1.02f, -0.3f), EmblemPainter.V(-0.18f, -0.18f), EmblemPainter.V(0.7f, -0.12f) };
            Pen travel = s.Layer(1f);
            for (int i = 0; i < 2; i++)
            {
                // Each hop starts 0.25 right of one head and lands 0.25 left of the next. The
                // control points sit 0.35 above the ends, so the dots trace an arch.
                Vector2 p0 = xs[i] + EmblemPainter.V(0.25f, 0.3f), p3 = xs[i + 1] + EmblemPainter.V(-0.25f, 0.32f);
                Dots(travel, EmblemPainter.Cubic(p0, p0 + EmblemPainter.V(0.1f, 0.35f), p3 + EmblemPainter.V(-0.1f, 0.35f), p3, 10), 0.1f, 0.022f, new Color(1f, 1f, 1f, 0.75f));
            }
            Rat(s.Layer(1f).At(0.22f, 0.58f, 0.42f, -40f, false), true);
            Rat(s.Layer(1f).At(1.25f, -0.52f, 0.42f, -20f, false), true);
            Pow(s.Layer(1f).At(0.32f, 0.3f, 0.18f, 0f, false), PowYellow, 8, 1f);
            // The heads fade in from layer value 0.3, to 0.55, to 1, and turn 240, 120, then 0
            // degrees. Only the last head is at full strength and upright.
            for (int i = 0; i < 3; i++) MascotHead(s.Layer(i == 2 ? 1f : 0.3f + 0.25f * i).At(xs[i], 0.62f, 240f - 120f * i, false));
            Pen m = s.Layer(1f);                                                      // wind lines around the last head
            Whoosh(m.At(xs[2], 1f, 0f, false), 0.48f, 0.48f, 100f, 200f, 0.05f, 0.75f);
            Whoosh(m.At(xs[2], 1f, 0f, false), 0.48f, 0.48f, 280f, 380f, 0.05f, 0.75f);
            Pow(s.Layer(1f).At(1.08f, -0.28f, 0.2f, 0f, false), PowYellow, 8, 3f);
        }

        // ================================================================
        // Registry of kits by mascot id, completed by the night-shift kits.
        // ================================================================
        private static Dictionary<string, Kit> BuildKits()
        {
            // Each key is a mascot id. The indexer form would overwrite a repeated key rather than
            // throw. Fusion, Shot and Signature are set only for some kits, so those members may
            // stay unset on the rest. Signature wraps a prop method in a lambda so that Signature
            // receives it along with the scene.
            var kits = new Dictionary<string, Kit>
            {
                ["ropeboy"] = new Kit { Main = WeightOnRope, Skin = Chainsaw, Tint = new Color(0.95f, 0.30f, 0.30f), Perk = RopeBoyPerk, Fusion = RopeBoyFusion, Signature = s => Signature(s, WeightAndCoil), Ability = GrapplingHook },
                ["drunkunc"] = new Kit { Main = ThrownBottle, Skin = BrokenBottle, Tint = new Color(1f, 0.72f, 0.2f), Perk = DrunkUncPerk, Ability = AccidentalDodge },
                ["major"] = new Kit { Main = RifleFiring, Skin = Grenade, Shot = p => Bullet(p.At(0, 0, 1.6f, 0, false)), Tint = new Color(0.35f, 0.85f, 1f), Perk = MajorPerk, Signature = s => Signature(s, TwinRifles), Ability = BreachProtocol },
                ["trashwizard"] = new Kit { Main = MagicCan, Skin = ScrapGear, Tint = new Color(0.55f, 1f, 0.4f), Perk = TrashWizardPerk, Ability = EmergencyDisposal }
            };
            // AddNightShift receives this same dictionary before it is returned, so entries it
            // writes end up in the registry too.
            AddNightShift(kits);
            return kits;
        }

        // =========================================================================================
        // Local helpers.
        // =========================================================================================
        private static Vector2[] Sag(Vector2 a, Vector2 b, float sag, int n = 16)
        {
            var o = new Vector2[n];
            // k runs from 0 to 1, so n must be at least 2 to avoid dividing by zero. The drop sag
            // * 4 * k * (1 - k) is zero at both ends and peaks at sag when k = 0.5. With sag 0.2
            // and n 16, the point at i = 7 (k about 0.467) drops about 0.199.
            for (int i = 0; i < n; i++) { float k = (float)i / (n - 1); o[i] = Vector2.Lerp(a, b, k) + EmblemPainter.V(0f, -sag * 4f * k * (1f - k)); }
            return o;
        }

        private static Vector2[] Octagon(float r)
        {
            var o = new Vector2[8];
            // The 22.5 degree start places each vertex halfway between two 45 degree steps, so no
            // vertex sits on an axis.
            for (int i = 0; i < 8; i++) o[i] = EmblemPainter.Polar(r, 22.5f + i * 45f);
            return o;
        }

        private static void Chain(Pen p, Vector2 a, Vector2 b, float link, Color c) // oblong links between two points
        {
            var d = b - a;
            float len = d.magnitude;
            // For nearly equal endpoints, the method returns before Atan2 and the division by len
            // can run on a zero-length span.
            if (len < 0.0001f) return;
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            // Links are spaced about 1.45 link widths apart, with at least one. For example, len 1
            // and link 0.1 gives 1 / 0.145, about 6.9, which rounds to 7 links.
            int n = Mathf.Max(1, Mathf.RoundToInt(len / (link * 1.45f)));
            var mids = new Vector2[n];
            for (int i = 0; i < n; i++) mids[i] = a + d * ((i + 0.5f) / n);
            // rx is 0.62 of the link spacing, so each link spans 1.24 spacings and overlaps its
            // neighbours. With the 7 links above, the spacing is about 0.143, rx is about 0.089
            // and ry is 0.05.
            float rx = (len / n) * 0.62f, ry = link * 0.5f;
            p.Solid(c, q =>
            {
                float best = float.MaxValue;
                // Even links are drawn as rings, an ellipse outline of half-width link * 0.12. Odd
                // links are thin rounded boxes at the same angle, as if seen edge-on. Both kinds
                // are joined with Mathf.Min into one field.
                for (int i = 0; i < n; i++) best = Mathf.Min(best, i % 2 == 0 ? Mathf.Abs(EmblemPainter.Ellipse(q, mids[i].x, mids[i].y, rx, ry, ang)) - link * 0.12f : EmblemPainter.Box(q, mids[i].x, mids[i].y, rx * 0.95f, link * 0.12f, link * 0.1f, ang));
                return best;
            });
        }
    }
}
