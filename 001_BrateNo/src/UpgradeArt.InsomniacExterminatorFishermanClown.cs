using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Small pictures for the perks, built from signed-distance shapes: the Insomniac's,
    /// Exterminator's, Clown's and Fisherman's perk scenes and the signs used elsewhere.
    /// </summary>
    public static partial class UpgradeArt
    {
        // The Insomniac's perks all turn on Night Terror. The end shot has the nightmare cloud,
        // two rats dreaming under it and two more at the sides.
        private static bool InsomniacPerk(UpgradeArt.Scene s, string id)
        {
            // Each perk method returns true only when it drew a scene for the id, and false for an
            // id it doesn't know, leaving the canvas untouched so another character's method can
            // be tried.
            if (id == "sheep") { More(s, Sheep, 3); return true; }
            if (id == "naps") { Harder(s, Nightmare); return true; }
            if (id == "feathers") { Harder(s, PillowSmack); return true; }
            if (id == "paralysis") { Slower(s, Dream); return true; }
            if (id == "nightterror")
            {
                Nightmare(s.Layer(1f).At(0.05f, 0.1f, 1.45f));
                Rat(s.Layer(1f).At(-0.2f, -0.3f, 0.36f, -60f), true);
                Rat(s.Layer(1f).At(0.32f, -0.32f, 0.32f, 50f, false), true);   // a second rat dreaming, turned the other way, below the cloud
                Rat(s.Layer(1f).At(-1.1f, -0.55f, 0.45f, -20f, true), false);
                Rat(s.Layer(1f).At(1.15f, -0.55f, 0.45f, 20f, false), false);
                return true;
            }
            return false;
        }

        // The spray wand: a steel barrel and nozzle, a red tank with its handle, a trigger and a hose.
        private static void Wand(UpgradeArt.Pen p)
        {
            p.Solid(EmblemPainter.Steel, v => EmblemPainter.Box(v, 0.12f, 0.02f, 0.5f, 0.035f, 0f, 0f));
            p.Solid(EmblemPainter.Steel, v => EmblemPainter.Box(v, 0.66f, 0.02f, 0.06f, 0.07f, 0.02f, 0f));
            // The tank is tilted 15° while the barrel stays level.
            p.Solid(TankRed, v => EmblemPainter.Box(v, -0.42f, -0.08f, 0.06f, 0.17f, 0.03f, 15f));
            p.Solid(TankRed, v => EmblemPainter.Box(v, -0.38f, 0.04f, 0.16f, 0.07f, 0.03f, 0f));
            p.Solid(EmblemPainter.InkColor, v => EmblemPainter.Box(v, -0.3f, -0.08f, 0.025f, 0.07f, 0.01f, -15f));
            p.Solid(new Color(0.25f, 0.25f, 0.3f), v => EmblemPainter.Seg(v, new Vector2(-0.5f, 0.02f), new Vector2(-0.9f, -0.2f), 0.04f, 0.04f));
        }

        // The wand with its spray: a puff at the tip and a cone of pesticide fanning out.
        private static void Sprayer(UpgradeArt.Pen p)
        {
            Puff(p.At(1.05f, 0.08f, 0.32f), Pesticide, 1f);
            // Max of the circle and the wedge keeps only their overlap, a cone of radius 0.5
            // spanning -22° to 22° from the nozzle. It is painted before the wand so the wand sits
            // on top.
            p.Flat(new Color(Pesticide.r, Pesticide.g, Pesticide.b, 0.5f), v => Mathf.Max(EmblemPainter.Circle(v, 0.72f, 0.02f, 0.5f), Wedge(v - new Vector2(0.72f, 0.02f), -22f, 22f)), 0.05f);
            Wand(p);
        }

        // A beetle seen from above: mirrored legs and feelers, a head, a shell with its seam and a glint.
        private static void Bug(UpgradeArt.Pen p)
        {
            p.Solid(EmblemPainter.InkColor, v =>
            {
                float d = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    // Legs start at y = 0.12, -0.04 and -0.20. Their tips rise by 0.08, 0.02 and
                    // -0.04, so front legs reach forward and back legs trail.
                    float y = 0.12f - i * 0.16f;
                    d = Mathf.Min(d, EmblemPainter.Seg(EmblemPainter.M(v), new Vector2(0.18f, y), new Vector2(0.4f, y + 0.08f - i * 0.06f), 0.025f, 0.018f));
                }
                d = Mathf.Min(d, EmblemPainter.Seg(EmblemPainter.M(v), new Vector2(0.06f, 0.42f), new Vector2(0.2f, 0.6f), 0.014f, 0.01f));
                return d;
            });
            p.Solid(Color.Lerp(Shell, EmblemPainter.InkColor, 0.3f), v => EmblemPainter.Circle(v, 0f, 0.34f, 0.13f));
            p.Solid(Shell, v => EmblemPainter.Ellipse(v, 0f, -0.04f, 0.26f, 0.34f, 0f));
            p.Ink(v => Mathf.Max(EmblemPainter.Box(v, 0f, -0.08f, 0.012f, 0.3f, 0f, 0f), EmblemPainter.Ellipse(v, 0f, -0.04f, 0.24f, 0.32f, 0f)), 0.6f);
            p.Flat(new Color(0.7f, 1f, 0.6f, 0.5f), v => EmblemPainter.Ellipse(v, -0.1f, 0.05f, 0.05f, 0.14f, 10f), 0f);
        }

        // A mirrored pair of curved jaws over a small shell base.
        private static void Mandibles(UpgradeArt.Pen p)
        {
            Vector2[] jaw = EmblemPainter.Cubic(new Vector2(0.08f, -0.3f), new Vector2(0.42f, -0.12f), new Vector2(0.44f, 0.32f), new Vector2(0.16f, 0.5f), 12);
            float[] jawR = EmblemPainter.Taper(12, k => Mathf.Lerp(0.09f, 0.02f, k));
            // The curve only covers one jaw. The other comes from evaluating the same stroke on
            // M(v).
            p.Solid(new Color(0.6f, 0.36f, 0.18f), v => EmblemPainter.Stroke(EmblemPainter.M(v), jaw, jawR));
            p.Solid(Color.Lerp(Shell, EmblemPainter.InkColor, 0.2f), v => EmblemPainter.Ellipse(v, 0f, -0.36f, 0.16f, 0.1f, 0f));
        }

        // A lure: a line coming in from the top left, a shackle, a white weight with a red lower
        // half and a glint, and a small hook hanging under it.
        private static void FishHook(UpgradeArt.Pen p)
        {
            Vector2[] curve = EmblemPainter.Cubic(new Vector2(0f, 0.45f), new Vector2(0f, -0.3f), new Vector2(0.36f, -0.42f), new Vector2(0.32f, -0.05f), 14);   // south from the eye, then a half turn to end just past it where the barb is
            p.Solid(EmblemPainter.Steel, v => EmblemPainter.Ring(v, 0f, 0.5f, 0.06f, 0.02f));   // the eye a line end threads through
            // A constant radius gives the hook an even thickness along all 14 points. The count
            // matches the 14 used for the curve.
            float[] curveR = EmblemPainter.Taper(14, k => 0.04f);
            p.Solid(EmblemPainter.Steel, v => Mathf.Min(EmblemPainter.Stroke(v, curve, curveR), EmblemPainter.Poly(v, FishBarb)));
        }

        private static void Lure(UpgradeArt.Pen p)
        {
            p.Solid(Line, v => Mathf.Min(EmblemPainter.Seg(v, new Vector2(-0.9f, 0.85f), new Vector2(0f, 0.38f), 0.012f, 0.012f),
                                         EmblemPainter.Seg(v, new Vector2(0f, -0.2f), new Vector2(0f, -0.45f), 0.01f, 0.01f)));
            p.Solid(EmblemPainter.Bone, v => EmblemPainter.Box(v, 0f, 0.3f, 0.03f, 0.1f, 0.01f));   // the shackle joining the line to the weight
            p.Solid(Color.white, v => EmblemPainter.Circle(v, 0f, 0f, 0.24f));
            // Max with -v.y keeps only the circle's points with y below zero, the lower half, laid
            // over the white circle drawn first.
            p.Solid(Bob, v => Mathf.Max(EmblemPainter.Circle(v, 0f, 0f, 0.24f), -v.y));   // the red lower half
            p.Flat(new Color(1f, 1f, 1f, 0.6f), v => EmblemPainter.Ellipse(v, -0.09f, 0.1f, 0.05f, 0.08f, 25f), 0f);   // the glint on the white half
            FishHook(p.At(0.02f, -0.62f, 0.42f));   // the hook hanging under the lure
        }

        // A shark: a long swept spine with the snout's upper and lower edges, a dorsal fin and a
        // tail, its shadow under it, a lit belly, an open mouth with rows of small teeth, an eye
        // and three gill slits.
        private static void Shark(UpgradeArt.Pen p)
        {
            Vector2[] spine = EmblemPainter.Cubic(new Vector2(-0.36f, -0.78f), new Vector2(-0.32f, -0.25f), new Vector2(-0.12f, 0.2f), new Vector2(0.22f, 0.5f), 18);
            // The width bulges along the spine. At k = 0 the sine term is sin(0.15π) ≈ 0.45,
            // giving 0.16. It peaks at 0.29 near k ≈ 0.37. The Min clamps the angle at π from k ≈
            // 0.89 on, so the tail end stays at 0.05 and never goes negative.
            float[] r = EmblemPainter.Taper(spine.Length, k => 0.05f + 0.24f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, 0.15f + k * 0.95f)));
            Vector2[] upper = { new Vector2(0.02f, 0.42f), new Vector2(0.38f, 0.74f), new Vector2(0.44f, 0.6f), new Vector2(0.16f, 0.36f) };   // the snout's top edge
            Vector2[] lower = { new Vector2(0.12f, 0.24f), new Vector2(0.5f, 0.38f), new Vector2(0.46f, 0.24f), new Vector2(0.16f, 0.1f) };
            System.Func<Vector2, float> body = v => Mathf.Min(Mathf.Min(EmblemPainter.Stroke(v, spine, r), EmblemPainter.Poly(v, upper)), EmblemPainter.Poly(v, lower));
            // Growing the distance outward by 0.06 makes the shadow a fattened copy of the body.
            // It is drawn before the fin and body so they cover it, leaving only a soft rim
            // showing.
            p.Flat(new Color(Sharky.r, Sharky.g, Sharky.b, 0.5f), v => body(v) - 0.06f, 0.22f);     // its own shadow settled under it
            p.Solid(Sharky, v => Mathf.Min(EmblemPainter.Poly(v, SharkFin), EmblemPainter.Poly(v, SharkTail)));
            p.Solid(Sharky, body);
            // Its belly lit: the body, shrunk a little, on one side of the diagonal from
            // (-0.32, -0.8) to (0.42, 0.36), in a lighter tone of the same colour.
            p.Flat(Color.Lerp(Sharky, Color.white, 0.6f), v => Mathf.Max(body(v) + 0.035f, EmblemPainter.Side(v, new Vector2(-0.32f, -0.8f), new Vector2(0.42f, 0.36f))), 0f);
            p.Solid(new Color(0.3f, 0.1f, 0.18f), v => EmblemPainter.Poly(v, Mouth));
            p.Flat(Color.white, v =>   // the tiny set triangles, teeth pointing out of the dark
            {
                float d = float.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    // u runs 0, 1/3, 2/3, 1, so the four teeth in each row sit from one end of the
                    // jaw line to the other, both ends included.
                    float u = i / 3f;
                    // Subtracting the lerped point moves the tooth polygon there instead of
                    // rebuilding it per tooth.
                    d = Mathf.Min(d, EmblemPainter.Poly(v - Vector2.Lerp(new Vector2(0.13f, 0.38f), new Vector2(0.4f, 0.6f), u), UpperTooth));
                    d = Mathf.Min(d, EmblemPainter.Poly(v - Vector2.Lerp(new Vector2(0.18f, 0.25f), new Vector2(0.43f, 0.33f), u), LowerTooth));
                }
                return d;
            }, 0f);
            p.Ink(v => EmblemPainter.Circle(v, -0.02f, 0.3f, 0.035f), 1f);   // the eye - a tiny ink dot
            // The gills - three short dashes behind the mouth.
            p.Ink(v => Mathf.Min(Mathf.Min(EmblemPainter.Seg(v, new Vector2(-0.2f, 0.08f), new Vector2(-0.12f, -0.02f), 0.014f, 0.01f), EmblemPainter.Seg(v, new Vector2(-0.24f, 0f), new Vector2(-0.16f, -0.1f), 0.014f, 0.01f)), EmblemPainter.Seg(v, new Vector2(-0.28f, -0.08f), new Vector2(-0.2f, -0.18f), 0.014f, 0.01f)), 0.6f);
        }

        // The Fisherman's perks are all about the line and what's on it. Glow draws soft yellow
        // rings around the lure with arrows reaching out to the rats; Frenzy puts a shark in a
        // patch of deeper water between two rats.
        private static bool FishermanPerk(UpgradeArt.Scene s, string id)
        {
            if (id == "heavy") { Harder(s, p => FishHook(p.At(0f, 0f, 1.3f, 20f))); return true; }
            if (id == "livewire") { Charged(s, Lure, new Color(0.5f, 0.85f, 1f)); return true; }
            if (id == "extrarod") { More(s, Lure, 2); return true; }
            if (id == "glow")
            {
                Pen p = s.Layer(1f);
                for (int i = 0; i < 3; i++)
                {
                    int j = i;   // a copy per ring, so each closure keeps its own index
                    // Ring by ring the alpha goes 0.45, 0.33, 0.21, the radius 0.55, 0.42, 0.29
                    // and the width 0.05, 0.038, 0.026, so the glow fades and thins toward the
                    // centre.
                    p.Flat(new Color(1f, 0.95f, 0.6f, 0.45f - 0.12f * j), v => EmblemPainter.Ring(v, 0f, 0f, 0.55f - 0.13f * j, 0.05f - 0.012f * j), 0.04f);
                }
                p.Flat(new Color(1f, 0.95f, 0.6f, 0.6f), v => EmblemPainter.Circle(v, 0f, 0f, 0.42f), 0.35f);
                Rat(s.Layer(1f).At(-1.1f, -0.42f, 0.5f, 0f, true), false);
                Rat(s.Layer(1f).At(1.1f, -0.42f, 0.5f), false);
                Arrow(s.Layer(1f), new Vector2(-0.85f, -0.1f), new Vector2(-0.5f, -0.02f), 0.04f, PowYellow);   // brightness reaching out - the lure lights a wider patch
                Arrow(s.Layer(1f), new Vector2(0.85f, -0.1f), new Vector2(0.5f, -0.02f), 0.04f, PowYellow);
                Lure(s.Layer(1f).At(0f, 0.08f, 0.82f));
                return true;
            }
            if (id == "frenzy")
            {
                Rat(s.Layer(1f).At(-0.95f, -0.45f, 0.5f, 0f, true), true);
                Rat(s.Layer(1f).At(1f, -0.45f, 0.5f), true);
                s.Layer(1f).Flat(new Color(0.15f, 0.25f, 0.3f, PictureInk), v => EmblemPainter.Ellipse(v, 0f, -0.65f, 0.8f, 0.16f, 0f), 0.05f);   // a deeper patch of water under the shark
                Shark(s.Layer(1f).At(0f, -0.05f, 1f, 0f, false));
                for (int i = 0; i < 2; i++)   // two puffs of bubbles, one on each side
                    Puff(s.Layer(PictureInk).At(-0.55f + i * 1.1f, -0.6f, 0.2f), new Color(0.85f, 1f, 0.95f), i);
                return true;
            }
            return false;
        }

        // The Exterminator's perks: the spray wand, the bugs and the pesticide cloud.
        private static bool ExterminatorPerk(UpgradeArt.Scene s, string id)
        {
            if (id == "pilot")
            {
                Vector2 gun0 = new Vector2(-0.95f, -0.1f);
                // The fire starts at (0.65, -0.1), 1.6 to the right of where the wand is placed
                // below, so it reads as leaving the nozzle.
                FireTail(s.Layer(1f).At(gun0 + new Vector2(1.6f, 0f), 1f, 2f, false), 1.15f, 0.4f);
                Rat(s.Layer(1f).At(1f, -0.3f, 0.55f, 10f, false), true);
                Flame(s.Layer(1f).At(0.92f, -0.08f, 0.26f), 0.1f);
                Embers(s.Layer(1f).At(0.5f, 0.3f, 1f), 10, PictureInk, 3f);
                // The wand is drawn last so it sits over the flame and the rat.
                Wand(s.Layer(1f).At(gun0, 0.78f));
                return true;
            }
            if (id == "nozzle") { Wider(s, Wand, Pesticide); return true; }
            if (id == "potent")
            {
                // the spray cloud over a rat, with bugs scattered in it
                s.Layer(1f).Flat(new Color(Pesticide.r, Pesticide.g, Pesticide.b, 0.45f), v => EmblemPainter.Ellipse(v, 0f, -0.2f, 0.75f, 0.5f, 0f), 0.35f);
                Rat(s.Layer(1f).At(0f, -0.22f, 1f), false);
                Vector2[] spots = { new Vector2(-0.2f, -0.05f), new Vector2(0.25f, -0.15f), new Vector2(0.05f, -0.42f), new Vector2(0.45f, 0.1f) };
                for (int i = 0; i < spots.Length; i++)
                    Bug(s.Layer(1f).At(spots[i], 0.22f, i * 70f));   // different spins, so the bugs don't all point the same way
                Chevrons(s.Layer(1f).At(1.05f, 0.25f, 0.42f), Pesticide);
                return true;
            }
            if (id == "contagious")
            {
                Rat(s.Layer(1f).At(-1.05f, -0.45f, 0.45f, 0f, true), true);
                Rat(s.Layer(1f).At(1.05f, -0.45f, 0.45f, 0f, false), true);
                Pow(s.Layer(1f).At(0f, 0.02f, 0.85f), Pesticide, 12, 1f);
                for (int i = 0; i < 6; i++)
                    Bug(s.Layer(1f).At(EmblemPainter.Polar(0.95f, 15f + i * 60f) * new Vector2(1.1f, 0.75f), 0.2f, i * 60f - 75f));   // six bugs stepping outward in an oval
                return true;
            }
            if (id == "inside")
            {
                Allies(s, Bug, 3);
                return true;
            }
            return false;
        }

        // The Clown's perks all play with the balloons: a plain balloon with its knot and string,
        // a pink one, a blue balloon dog, and a pin.
        private static void Balloon(UpgradeArt.Pen p, Color c, bool tail = true)
        {
            Vector2[] str = EmblemPainter.Cubic(new Vector2(0f, -0.3f), new Vector2(0.1f, -0.45f), new Vector2(-0.1f, -0.6f), new Vector2(0.04f, -0.8f), 10);
            // A constant 0.012 radius over the 10 points of the string curve.
            float[] strR = EmblemPainter.Taper(10, k => 0.012f);
            // With tail false the balloon is drawn without its string, only the body, knot and
            // glint.
            if (tail)
                p.Solid(Color.white, v => EmblemPainter.Stroke(v, str, strR));   // the string
            // Smooth blends the ellipse into the knot polygon with a 0.03 radius, so the knot
            // grows out of the balloon instead of meeting it at a corner.
            p.Solid(c, v => EmblemPainter.Smooth(EmblemPainter.Ellipse(v, 0f, 0.12f, 0.3f, 0.38f, 0f), EmblemPainter.Poly(v, BalloonKnot), 0.03f));
            p.Flat(new Color(1f, 1f, 1f, 0.65f), v => EmblemPainter.Ellipse(v, -0.12f, 0.28f, 0.06f, 0.1f, 25f), 0f);
        }

        private static void PinkBalloon(UpgradeArt.Pen p)
        {
            Balloon(p, BalloonPink, true);
        }

        private static void BalloonDog(UpgradeArt.Pen p)
        {
            Color c = BalloonBlue;
            p.Solid(c, v => Mathf.Min(Mathf.Min(EmblemPainter.Seg(v, new Vector2(-0.25f, -0.12f), new Vector2(-0.3f, -0.5f), 0.07f, 0.07f), EmblemPainter.Seg(v, new Vector2(0.25f, -0.12f), new Vector2(0.3f, -0.5f), 0.07f, 0.07f)), EmblemPainter.Seg(v, new Vector2(0.38f, 0.02f), new Vector2(0.55f, 0.3f), 0.06f, 0.06f)));   // legs and tail
            p.Solid(c, v => EmblemPainter.Seg(v, new Vector2(-0.28f, 0f), new Vector2(0.3f, 0f), 0.13f, 0.13f));   // body
            p.Solid(c, v => EmblemPainter.Seg(v, new Vector2(-0.32f, 0.08f), new Vector2(-0.42f, 0.32f), 0.08f, 0.08f));   // neck
            p.Solid(c, v => Mathf.Min(EmblemPainter.Seg(v, new Vector2(-0.42f, 0.38f), new Vector2(-0.72f, 0.36f), 0.1f, 0.09f), EmblemPainter.Seg(v, new Vector2(-0.38f, 0.46f), new Vector2(-0.3f, 0.66f), 0.06f, 0.06f)));   // snout and ear
            // The eye goes on after the snout so it stays visible on top.
            p.Flat(EmblemPainter.InkColor, v => EmblemPainter.Circle(v, -0.55f, 0.42f, 0.03f), 0f);
            p.Flat(new Color(1f, 1f, 1f, 0.6f), v => Mathf.Min(EmblemPainter.Ellipse(v, -0.05f, 0.06f, 0.18f, 0.035f, 0f), EmblemPainter.Ellipse(v, -0.6f, 0.42f, 0.06f, 0.025f, 0f)), 0f);
        }

        private static void Pin(UpgradeArt.Pen p)
        {
            p.Solid(EmblemPainter.Steel, v => EmblemPainter.Seg(v, new Vector2(0f, -0.6f), new Vector2(0f, 0.3f), 0.006f, 0.035f));   // a slim steel rod
            p.Solid(BalloonPink, v => EmblemPainter.Circle(v, 0f, 0.38f, 0.14f));
            p.Flat(new Color(1f, 1f, 1f, 0.6f), v => EmblemPainter.Circle(v, -0.04f, 0.43f, 0.04f), 0f);
        }

        private static bool ClownPerk(UpgradeArt.Scene s, string id)
        {
            if (id == "helium") { Bigger(s, PinkBalloon); return true; }
            if (id == "party")
            {
                Color[] colours = { BalloonBlue, BalloonPink, BalloonYellow };
                for (int i = 0; i < 3; i++)
                    Balloon(s.Layer(1f).At(-0.75f + i * 0.75f, 0.1f - 0.12f * Mathf.Abs(i - 1f), 0.9f, (1f - i) * 14f), colours[i]);   // the middle one up a little and the outer two tilted outward, so the three form a fan
                PlusBadge(s.Layer(1f).At(1.08f, 0.56f, 0.3f, 8f));
                return true;
            }
            if (id == "fuse") { Lasting(s, PinkBalloon); return true; }
            if (id == "ribbon")
            {
                Shadow(s.Layer(1f).At(0.1f, -0.66f, 1f), 0.55f, 0.08f, 0.35f);
                Rat(s.Layer(1f).At(0.1f, -0.38f, 0.85f, 0f, false), false);
                Balloon(s.Layer(1f).At(0.55f, 0.32f, 0.75f, -8f), BalloonPink);
                Target(s.Layer(1f).At(-0.1f, -0.22f, 0.6f, 0f, false));
                return true;
            }
            if (id == "animal")
            {
                Allies(s, p =>
                {
                    // The dog is drawn with the flip flag set, so it faces the other way from how
                    // BalloonDog draws it.
                    BalloonDog(p.At(0f, 0f, 1f, 0f, true));   // mirrored
                }, 3);
                return true;
            }
            return false;
        }

        // Signs: a stop sign on a pole, a small stop sign on its own, a go sign and a traffic light.
        private static void StopSign(UpgradeArt.Pen p)
        {
            // The pole runs from y = -0.9 to 0. The sign is moved up 0.2 so the pole meets its
            // lower edge.
            p.Solid(Pole, v => EmblemPainter.Box(v, 0f, -0.45f, 0.04f, 0.45f, 0f));
            LittleStop(p.At(0f, 0.2f, 1f));
        }

        // A small stop sign: a white octagon, a red one inside it and a white bar across.
        private static void LittleStop(UpgradeArt.Pen p)
        {
            p.Solid(Color.white, v => EmblemPainter.Poly(v, OctOuter));
            // The red octagon goes over the white one, so only a white rim is left where OctOuter
            // extends past OctInner.
            p.Solid(SignRed, v => EmblemPainter.Poly(v, OctInner));
            p.Flat(Color.white, v => EmblemPainter.Box(v, 0f, 0f, 0.22f, 0.06f, 0.02f, 0f), 0f);   // the bar across the red
        }

        private static void GoSign(UpgradeArt.Pen p)
        {
            p.Solid(Pole, v => EmblemPainter.Box(v, 0f, -0.45f, 0.04f, 0.45f, 0f));
            p.Solid(Color.white, v => EmblemPainter.Circle(v, 0f, 0.2f, 0.4f));   // a white rim around the green disc
            p.Solid(GoGreen, v => EmblemPainter.Circle(v, 0f, 0.2f, 0.34f));
            // A white arrow pointing right across the disc.
            Arrow(p, new Vector2(-0.2f, 0.2f), new Vector2(0.22f, 0.2f), 0.06f, UnityEngine.Color.white);
        }

        private static void RedLight(UpgradeArt.Pen p)
        {
            p.Solid(new Color(0.22f, 0.22f, 0.26f), v => EmblemPainter.Box(v, 0f, 0f, 0.22f, 0.55f, 0.08f));
            // The soft glow sits behind the lit lamp's solid disc. Only the top lamp has it. The
            // two lower discs use dim colours so they read as unlit.
            p.Flat(new Color(1f, 0.25f, 0.2f, PictureInk), v => EmblemPainter.Circle(v, 0f, 0.33f, 0.2f), 0.25f);
            p.Solid(new Color(1f, 0.3f, 0.25f), v => EmblemPainter.Circle(v, 0f, 0.33f, 0.14f));
            p.Solid(new Color(0.4f, 0.36f, 0.2f), v => EmblemPainter.Circle(v, 0f, 0f, 0.13f));
            p.Solid(new Color(0.18f, 0.35f, 0.22f), v => EmblemPainter.Circle(v, 0f, -0.33f, 0.13f));
            p.Flat(new Color(1f, 1f, 1f, PictureInk), v => EmblemPainter.Circle(v, -0.04f, 0.37f, 0.04f), 0f);
        }
    }
}
