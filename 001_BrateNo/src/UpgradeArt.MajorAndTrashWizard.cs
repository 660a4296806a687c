/*
 * Builds upgrade icons as layered vector drawings for two character kits and registers a roster of
 * further kits. Each prop method paints shapes onto a Pen in order, so later calls sit on top of
 * earlier ones. Shapes are given as distance fields where negative means inside: Mathf.Min joins
 * two shapes, Mathf.Max keeps their overlap, and a negated field cuts a hole. The two perk methods
 * turn an upgrade id into a Scene layout built from those props, returning false for ids they
 * don't know. AddNightShift fills a shared kit dictionary keyed by character id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static partial class UpgradeArt
    {
        private static void RifleFiring(Pen p)
        {
            // The muzzle flash goes down first so the rifle, drawn last, overlaps its base; the
            // bullets trail ahead at x = 1.32 and 1.72.
            Pow(p.At(0.98f, 0.06f, 0.2f, 0f, false), Flame2, 8, 1f);
            Bullet(p.At(1.32f, 0.08f, 0.32f, 0f, false));
            Bullet(p.At(1.72f, 0.1f, 0.32f, 0f, false));
            Rifle(p, Gunmetal);
        }

        private static void TwinRifles(Pen p)
        {
            // The two rifles sit 0.08 above and below centre and fan out to +22° and −22°, and the
            // lower one is mirrored by the final flag.
            Rifle(p.At(0f, 0.08f, 0.95f, 22f, false), Gunmetal);
            Rifle(p.At(0f, -0.08f, 0.95f, -22f, true), Gunmetal);
        }

        private static void Bullet(Pen p)
        {
            // Brass casing on the left; the copper tip is an ellipse kept only where x > 0.1 (0.1
            // − q.x is negative there), which leaves a rounded nose on the right.
            p.Solid(Brass, q => EmblemPainter.Box(q, -0.14f, 0f, 0.24f, 0.13f, 0.02f, 0f));
            p.Solid(Copper, q => Mathf.Max(EmblemPainter.Ellipse(q, 0.1f, 0f, 0.32f, 0.13f, 0f), 0.1f - q.x));
            // A thin rim line at the back of the casing, then a translucent highlight stripe near
            // the top.
            p.Ink(q => EmblemPainter.Box(q, -0.3f, 0f, 0.012f, 0.13f, 0f, 0f), 0.6f);
            p.Flat(new Color(1f, 1f, 1f, 0.55f), q => EmblemPainter.Box(q, -0.05f, 0.06f, 0.2f, 0.018f, 0f, 0f), 0f);
        }

        private static void Grenade(Pen p)
        {
            // The pull ring is drawn before the body so the body hides its lower edge.
            p.Solid(EmblemPainter.Steel, q => EmblemPainter.Ring(q, 0.2f, 0.5f, 0.09f, 0.025f));
            p.Solid(Olive, q => EmblemPainter.Ellipse(q, 0f, -0.06f, 0.3f, 0.36f, 0f));
            // A cross of horizontal and vertical grooves, clipped to an ellipse slightly smaller
            // than the body (0.28 × 0.34 against 0.3 × 0.36) so the lines stop short of the
            // outline.
            p.Ink(q => Mathf.Max(
                Mathf.Min(EmblemPainter.Box(q, 0f, -0.06f, 0.4f, 0.012f, 0f, 0f), EmblemPainter.Box(q, 0f, -0.06f, 0.012f, 0.4f, 0f, 0f)),
                EmblemPainter.Ellipse(q, 0f, -0.06f, 0.28f, 0.34f, 0f)), 0.5f);
            // An orange band at y = 0.13, clipped to the body ellipse grown by 0.01 so it reaches
            // the body's edge without spilling past it.
            p.Solid(new Color(0.94f, 0.5f, 0.12f), q => Mathf.Max(EmblemPainter.Box(q, 0f, 0.13f, 0.4f, 0.045f, 0f, 0f),
                EmblemPainter.Ellipse(q, 0f, -0.06f, 0.3f, 0.36f, 0f) - 0.01f));
            p.Solid(EmblemPainter.Steel, q => EmblemPainter.Box(q, 0f, 0.36f, 0.13f, 0.06f, 0.02f, 0f));
            p.Solid(EmblemPainter.Steel, q => EmblemPainter.Box(q, 0.2f, 0.18f, 0.04f, 0.22f, 0.015f, -12f));
            p.Flat(new Color(1f, 1f, 1f, 0.5f), q => EmblemPainter.Ellipse(q, -0.12f, 0.05f, 0.06f, 0.1f, 20f), 0f);
        }

        private static void Fan(Pen p)
        {
            // Steel rim, then a faint cyan disc inside it for the fan's guard.
            p.Solid(EmblemPainter.Steel, q => EmblemPainter.Ring(q, 0f, 0f, 0.5f, 0.06f));
            p.Flat(new Color(MajorCyan.r, MajorCyan.g, MajorCyan.b, 0.3f), q => EmblemPainter.Circle(q, 0f, 0f, 0.45f), 0f);
            for (int blade = 0; blade < 4; blade++)
            {
                // Blades sit at 20°, 110°, 200° and 290° on a 0.24 radius, and each is turned a
                // further 25° for a swept look.
                float angle = 20f + blade * 90f;
                Vector2 at = EmblemPainter.Polar(0.24f, angle);
                // The lambda captures angle and at, which are declared inside the loop, so each
                // blade keeps its own values; if they were declared outside the loop, every lambda
                // would share the last blade's values.
                p.Solid(MajorCyan, q => EmblemPainter.Ellipse(q, at.x, at.y, 0.2f, 0.09f, angle + 25f));
            }
            p.Solid(GunDark, q => EmblemPainter.Circle(q, 0f, 0f, 0.09f));
        }

        private static void HeatGauge(Pen p)
        {
            // Both dial discs are cut off below a horizontal line (y = −0.12 for the bezel, −0.04
            // for the face), so the gauge shows mostly as an upper arch.
            p.Solid(Gunmetal, q => Mathf.Max(EmblemPainter.Circle(q, 0f, 0f, 0.62f), -q.y - 0.12f));
            p.Solid(EmblemPainter.Paper, q => Mathf.Max(EmblemPainter.Circle(q, 0f, 0f, 0.52f), -q.y - 0.04f));
            // Three coloured arc bands around the same ring: blue over 125–180°, green over
            // 55–125° (drawn thicker), and red over 0–55°.
            p.Flat(new Color(0.35f, 0.65f, 1f), q => Mathf.Max(EmblemPainter.Ring(q, 0f, 0f, 0.42f, 0.06f), Wedge(q, 125f, 180f)), 0f);
            p.Flat(new Color(0.35f, 0.9f, 0.4f), q => Mathf.Max(EmblemPainter.Ring(q, 0f, 0f, 0.42f, 0.08f), Wedge(q, 55f, 125f)), 0f);
            p.Flat(HotRed, q => Mathf.Max(EmblemPainter.Ring(q, 0f, 0f, 0.42f, 0.06f), Wedge(q, 0f, 55f)), 0f);
            // A needle at 95° points into the green band; its hub is drawn afterwards to cover the
            // needle's root.
            Vector2 tip = EmblemPainter.Polar(0.44f, 95f);
            p.Solid(EmblemPainter.InkColor, q => EmblemPainter.Seg(q, EmblemPainter.V(0f, 0f), tip, 0.04f, 0.015f));
            p.Solid(Gunmetal, q => EmblemPainter.Circle(q, 0f, 0f, 0.07f));
        }

        /// <summary>
        /// Returns true once it has drawn the layout for a known id, and false for any other id so
        /// that id can be handled elsewhere.
        /// </summary>
        private static bool MajorPerk(Scene s, string id)
        {
            switch (id)
            {
                case "cooling":
                    // Four puffs step right and down: x = −0.2, 0.22, 0.64, 1.06 and y = 0.3,
                    // 0.18, 0.06, −0.06, with i also passed to each puff.
                    for (int i = 0; i < 4; i++)
                        Puff(s.Layer(0.75f).At(-0.2f + i * 0.42f, 0.3f - 0.12f * i, 0.24f, 0f, false), new Color(0.75f, 0.92f, 1f), i);
                    Rifle(s.Layer(1f).At(0.2f, -0.3f, 0.9f, 0f, false), Gunmetal);
                    Fan(s.Layer(1f).At(-0.92f, 0.28f, 0.78f, -15f, false));
                    return true;
                case "burst":
                    Pow(s.Layer(1f).At(-0.42f, -0.14f, 0.2f, 0f, false), Flame2, 8, 1f);
                    // Five bullets run from x = −0.12 to 1.24 in steps of 0.34, rising 0.02 each,
                    // out of the flash at x = −0.42.
                    for (int i = 0; i < 5; i++)
                        Bullet(s.Layer(1f).At(-0.12f + i * 0.34f, -0.13f + i * 0.02f, 0.3f, 0f, false));
                    Rifle(s.Layer(1f).At(-1f, -0.2f, 0.62f, 0f, false), Gunmetal);
                    PlusBadge(s.Layer(1f).At(0.95f, 0.5f, 0.28f, 8f, false));
                    return true;
                case "pierce":
                    // Pierce and explosive reuse shared layouts, passing Bullet as the prop to
                    // draw.
                    Piercing(s, Bullet);
                    return true;
                case "explosive":
                    Exploding(s, Bullet);
                    return true;
                case "retaliate":
                {
                    Vector2 centre = EmblemPainter.V(-0.35f, -0.05f);
                    Pen waves = s.Layer(1f);
                    // Rings grow from 0.7 × 0.5 to 1.34 × 0.98 and fade from 0.55 to 0.25 alpha;
                    // Abs(ellipse) − 0.03 turns each ellipse into an outline band about 0.06 wide.
                    for (int i = 0; i < 3; i++)
                    {
                        float rx = 0.7f + 0.32f * i;
                        float ry = 0.5f + 0.24f * i;
                        waves.Flat(new Color(MajorCyan.r, MajorCyan.g, MajorCyan.b, 0.55f - 0.15f * i),
                            q => Mathf.Abs(EmblemPainter.Ellipse(q, centre.x, centre.y, rx, ry, 0f)) - 0.03f, 0.04f);
                    }
                    Rat(s.Layer(1f).At(0.9f, 0.32f, 0.5f, -30f, false), true);
                    Rat(s.Layer(1f).At(1f, -0.48f, 0.5f, 20f, false), true);
                    // The shield goes over the waves at their shared centre, and the impact burst
                    // sits up and to its left.
                    Shield(s.Layer(1f).At(centre, 0.72f, 0f, false), MajorCyan);
                    Pow(s.Layer(1f).At(centre + EmblemPainter.V(-0.42f, 0.42f), 0.2f, 0f, false), PowYellow, 8, 3f);
                    return true;
                }
                case "sustain":
                    HeatGauge(s.Layer(1f).At(0f, 0.02f, 1.05f, 0f, false));
                    Rifle(s.Layer(1f).At(0.05f, -0.62f, 0.62f, 0f, false), Gunmetal);
                    return true;
                case "furnace":
                    Boom(s.Layer(1f).At(0.2f, 0.15f, 1.05f, 0f, false), 4f);
                    // A translucent orange glow strip is laid over the explosion before the
                    // red-tinted rifle goes on top.
                    s.Layer(1f).Flat(new Color(1f, 0.4f, 0.1f, 0.55f), q => EmblemPainter.Box(q, -0.25f, -0.35f, 0.75f, 0.2f, 0f, 0f), 0.25f);
                    Rifle(s.Layer(1f).At(-0.3f, -0.38f, 0.82f, 8f, false), HotRed);
                    return true;
                default:
                    return false;
            }
        }

        private static void TinCan(Pen p)
        {
            // The lid polygon and the rounded body share a colour, so they read as a single can.
            p.Solid(CanTin, q => EmblemPainter.Poly(q, CanLid));
            p.Solid(CanTin, q => EmblemPainter.Box(q, 0f, 0f, 0.26f, 0.36f, 0.05f, 0f));
            // The label band is clipped to the can body shrunk by 0.005, so it stays inside the
            // rounded corners.
            p.Solid(CanLabel, q => Mathf.Max(EmblemPainter.Box(q, 0f, -0.02f, 0.3f, 0.16f, 0f, 0f),
                EmblemPainter.Box(q, 0f, 0f, 0.26f, 0.36f, 0.05f, 0f) + 0.005f));
            // Ink lines at the lid and base rims (y = 0.26 and −0.27), then a soft shadow on the
            // right and a highlight on the left.
            p.Ink(q => Mathf.Min(EmblemPainter.Box(q, 0f, 0.26f, 0.26f, 0.01f, 0f, 0f), EmblemPainter.Box(q, 0f, -0.27f, 0.26f, 0.01f, 0f, 0f)), 0.5f);
            p.Flat(new Color(EmblemPainter.InkColor.r, EmblemPainter.InkColor.g, EmblemPainter.InkColor.b, 0.35f),
                q => EmblemPainter.Ellipse(q, 0.12f, -0.05f, 0.08f, 0.12f, 15f), 0f);
            p.Flat(new Color(1f, 1f, 1f, 0.5f), q => EmblemPainter.Box(q, -0.16f, 0.12f, 0.03f, 0.16f, 0.02f, 0f), 0f);
        }

        private static void MagicCan(Pen p)
        {
            // The trail curves in from the lower left and ends at the origin, where the can is
            // drawn.
            Vector2[] trail = EmblemPainter.Cubic(EmblemPainter.V(-1.2f, -0.3f), EmblemPainter.V(-0.8f, 0.2f), EmblemPainter.V(-0.4f, 0.1f), EmblemPainter.V(0f, 0f), 14);
            // Each trail sample gets radius 0.02 + 0.16·k, so the glow widens as k grows; the
            // white core uses 0.04·k on the same samples.
            float[] r = EmblemPainter.Taper(trail.Length, k => 0.02f + 0.16f * k);
            p.Flat(new Color(Magic.r, Magic.g, Magic.b, 0.45f), q => EmblemPainter.Stroke(q, trail, r), 0.12f);
            float[] core = EmblemPainter.Taper(trail.Length, k => 0.04f * k);
            p.Flat(new Color(1f, 1f, 1f, 0.6f), q => EmblemPainter.Stroke(q, trail, core), 0f);
            // The can is drawn after the trail so it covers the trail's wide end, tilted 25°.
            TinCan(p.At(0f, 0f, 1f, 25f, false));
            Sparkle(p.At(-0.55f, 0.35f, 0.12f, 0f, false), Magic);
            Sparkle(p.At(-0.9f, -0.05f, 0.09f, 0f, false), Magic);
        }

        private static void JunkGolem(Pen p)
        {
            // Legs and then arms are each pairs of segments joined with Min; the right arm points
            // up and the left points down.
            p.Solid(TrashGrey, q => Mathf.Min(EmblemPainter.Seg(q, EmblemPainter.V(-0.14f, -0.35f), EmblemPainter.V(-0.2f, -0.62f), 0.05f, 0.05f),
                EmblemPainter.Seg(q, EmblemPainter.V(0.14f, -0.35f), EmblemPainter.V(0.2f, -0.62f), 0.05f, 0.05f)));
            p.Solid(TrashGrey, q => Mathf.Min(EmblemPainter.Seg(q, EmblemPainter.V(-0.3f, 0f), EmblemPainter.V(-0.55f, -0.22f), 0.045f, 0.04f),
                EmblemPainter.Seg(q, EmblemPainter.V(0.3f, 0f), EmblemPainter.V(0.55f, 0.18f), 0.045f, 0.04f)));
            p.Solid(TrashGrey, q => EmblemPainter.Box(q, 0f, -0.04f, 0.3f, 0.36f, 0.06f, 0f));
            // Three vertical slat lines, kept only above y = −0.36.
            p.Ink(q => Mathf.Max(
                Mathf.Min(Mathf.Min(EmblemPainter.Box(q, -0.15f, -0.08f, 0.012f, 0.26f, 0f, 0f), EmblemPainter.Box(q, 0f, -0.08f, 0.012f, 0.26f, 0f, 0f)),
                    EmblemPainter.Box(q, 0.15f, -0.08f, 0.012f, 0.26f, 0f, 0f)),
                -q.y - 0.36f), 0.45f);
            // A lighter lid tilted 8°, its handle, and a peel on top.
            p.Solid(Color.Lerp(TrashGrey, Color.white, 0.15f), q => EmblemPainter.Box(q, 0.04f, 0.37f, 0.36f, 0.05f, 0.03f, 8f));
            p.Solid(TrashGrey, q => EmblemPainter.Box(q, 0.06f, 0.46f, 0.07f, 0.05f, 0.02f, 8f));
            p.Solid(Peel, q => Mathf.Min(EmblemPainter.Ellipse(q, -0.12f, 0.5f, 0.1f, 0.05f, 30f), EmblemPainter.Ellipse(q, 0.02f, 0.53f, 0.09f, 0.04f, -25f)));
            // Soft magic glow around both eyes, then bright cores half the size.
            p.Flat(new Color(Magic.r, Magic.g, Magic.b, 0.7f),
                q => Mathf.Min(EmblemPainter.Circle(q, -0.11f, 0.14f, 0.09f), EmblemPainter.Circle(q, 0.11f, 0.14f, 0.09f)), 0.08f);
            p.Flat(Color.Lerp(Magic, Color.white, 0.5f),
                q => Mathf.Min(EmblemPainter.Circle(q, -0.11f, 0.14f, 0.05f), EmblemPainter.Circle(q, 0.11f, 0.14f, 0.05f)), 0f);
        }

        private static void ScrapGear(Pen p)
        {
            p.Solid(Rust, q =>
            {
                // Starts at float.MaxValue so the first Min takes the first tooth's value; the
                // eight teeth sit every 45° on radius 0.38, each turned to face outward.
                float teeth = float.MaxValue;
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * 45f;
                    Vector2 at = EmblemPainter.Polar(0.38f, angle);
                    teeth = Mathf.Min(teeth, EmblemPainter.Box(q, at.x, at.y, 0.09f, 0.07f, 0.02f, angle));
                }
                // Joins the 0.34 disc with the teeth, then cuts out a 0.12 hub hole through Max
                // with the negated circle.
                return Mathf.Max(Mathf.Min(EmblemPainter.Circle(q, 0f, 0f, 0.34f), teeth), -EmblemPainter.Circle(q, 0f, 0f, 0.12f));
            });
            p.Ink(q => EmblemPainter.Ring(q, 0f, 0f, 0.22f, 0.012f), 0.45f);
            // A white highlight arc limited to 100–170°.
            p.Flat(new Color(1f, 1f, 1f, 0.4f), q => Mathf.Max(EmblemPainter.Ring(q, 0f, 0f, 0.27f, 0.025f), Wedge(q, 100f, 170f)), 0f);
        }

        private static void Decoy(Pen p)
        {
            // The bag ellipse and the tie polygon are blended with a 0.06 smooth join, so there is
            // no crease where they meet.
            p.Solid(BagBlack, q => EmblemPainter.Smooth(EmblemPainter.Ellipse(q, 0f, -0.12f, 0.36f, 0.32f, 0f), EmblemPainter.Poly(q, BagTie), 0.06f));
            p.Flat(new Color(1f, 1f, 1f, 0.25f), q => EmblemPainter.Ellipse(q, -0.14f, -0.02f, 0.08f, 0.16f, 20f), 0f);
            Vector2[] fuse = EmblemPainter.Cubic(EmblemPainter.V(0f, 0.3f), EmblemPainter.V(0.08f, 0.45f), EmblemPainter.V(0.2f, 0.42f), EmblemPainter.V(0.26f, 0.55f), 8);
            // The fuse has the same radius, 0.025, along its whole length, and ends near (0.26,
            // 0.55), where the spark sits.
            float[] fuseR = EmblemPainter.Taper(fuse.Length, k => 0.025f);
            p.Solid(EmblemPainter.Wood, q => EmblemPainter.Stroke(q, fuse, fuseR));
            Sparkle(p.At(0.27f, 0.58f, 0.16f, 0f, false), Flame2);
        }

        /// <summary>
        /// Same contract as MajorPerk: true when the id drew something, false to let the caller
        /// fall back.
        /// </summary>
        private static bool TrashWizardPerk(Scene s, string id)
        {
            switch (id)
            {
                case "minions":
                    // These four ids reuse shared layouts, each given one of the props above.
                    Bigger(s, JunkGolem);
                    return true;
                case "duration":
                    Lasting(s, JunkGolem);
                    return true;
                case "recycling":
                    Pulled(s, ScrapGear);
                    return true;
                case "bounce":
                    Bouncing(s, MagicCan);
                    return true;
                case "decoy":
                    // Rats on each side face each other; the left one is mirrored.
                    Rat(s.Layer(1f).At(-0.95f, -0.42f, 0.55f, 15f, true), true);
                    Rat(s.Layer(1f).At(1f, -0.4f, 0.55f, -15f, false), true);
                    Boom(s.Layer(1f).At(0f, 0.08f, 1f, 0f, false), 5f);
                    Decoy(s.Layer(1f).At(0f, -0.4f, 0.6f, -8f, false));
                    return true;
                default:
                    return false;
            }
        }

        private static void AddNightShift(Dictionary<string, Kit> kits)
        {
            // The indexer overwrites any existing entry with the same key. Kits that don't set
            // Shot or Signature leave those members at their defaults.
            kits["lunchlady"] = new Kit
            {
                Main = SlopFling, Skin = Cleaver, Shot = PlainMeatball, Tint = new Color(1f, 0.6f, 0.65f),
                Perk = LunchLadyPerk, Signature = s => Signature(s, Ladle), Ability = HotTray
            };
            kits["janitor"] = new Kit
            {
                Main = Mop, Skin = Squeegee, Tint = new Color(0.45f, 0.75f, 1f),
                Perk = JanitorPerk, Ability = SlipNSlide
            };
            kits["repoman"] = new Kit
            {
                Main = TowHook, Skin = SpectralHook, Tint = new Color(0.75f, 0.45f, 1f),
                Perk = RepoManPerk, Ability = PhantomTow
            };
            kits["insomniac"] = new Kit
            {
                Main = PillowSmack, Skin = GhostBlade, Tint = new Color(0.6f, 0.5f, 1f),
                Perk = InsomniacPerk, Signature = s => Signature(s, Pillow), Ability = DejaVu
            };
            kits["exterminator"] = new Kit
            {
                Main = Sprayer, Skin = Mandibles, Shot = p => Bug(p.At(0f, 0f, 1.2f, -90f, false)), Tint = new Color(0.55f, 0.95f, 0.2f),
                Perk = ExterminatorPerk, Ability = FumigationLeap
            };
            kits["clown"] = new Kit
            {
                Main = PinkBalloon, Skin = Pin, Tint = new Color(1f, 0.35f, 0.8f),
                Perk = ClownPerk, Ability = UpUpAndAway
            };
            kits["fisherman"] = new Kit
            {
                Main = Lure, Skin = FishHook, Tint = new Color(0.2f, 0.85f, 0.7f),
                Perk = FishermanPerk, Ability = BellyFlop
            };
            kits["crossingguard"] = new Kit
            {
                Main = StopSign, Skin = LittleStop, Tint = new Color(1f, 0.5f, 0.1f),
                Perk = CrossingGuardPerk, Ability = ZebraCrossing
            };
            kits["beekeeper"] = new Kit
            {
                Main = Bee, Skin = Stinger, Tint = new Color(1f, 0.75f, 0.15f),
                Perk = BeekeeperPerk, Ability = Smoker
            };
            kits["photographer"] = new Kit
            {
                Main = FlashCamera, Skin = FilmReel, Tint = new Color(0.75f, 0.95f, 1f),
                Perk = PhotographerPerk, Signature = s => Signature(s, Camera), Ability = StrobeDash
            };
            kits["gravedigger"] = new Kit
            {
                Main = Shovel, Skin = BoneSaw, Tint = new Color(0.85f, 0.8f, 0.62f),
                Perk = GravediggerPerk, Ability = Tunnel
            };
            kits["mascot"] = new Kit
            {
                Main = MascotHead, Skin = PomPom, Tint = new Color(0.5f, 0.82f, 1f),
                Perk = MascotPerk, Ability = Cartwheel
            };
        }

        // === Lunch Lady ===

        /// <summary>A ladle, tilted over with its bowl full of hot slop.</summary>
        private static void Ladle(Pen p)
        {
            // handle drawn first so the bowl sits on top of where they meet
            p.Solid(EmblemPainter.Steel,
                q => Mathf.Min(EmblemPainter.Seg(q, EmblemPainter.V(-0.72f, 0.56f), EmblemPainter.V(0.1f, 0.02f), 0.05f, 0.045f),
                    EmblemPainter.Ring(q, -0.76f, 0.6f, 0.07f, 0.03f)));
            // The bowl is a 0.3 circle kept only below y = 0.02 (q.y − 0.02 is negative there), so
            // it forms an open cup.
            p.Solid(EmblemPainter.Steel, q => Mathf.Max(EmblemPainter.Circle(q, 0.32f, -0.02f, 0.3f), q.y - 0.02f));
            // A flat pool of slop smoothly blended with a mound, plus two lighter bubbles.
            p.Solid(Slop, q => EmblemPainter.Smooth(EmblemPainter.Ellipse(q, 0.32f, 0.03f, 0.29f, 0.1f, 0f), EmblemPainter.Circle(q, 0.36f, 0.1f, 0.13f), 0.07f));
            p.Flat(Color.Lerp(Slop, Color.white, 0.45f), q => Mathf.Min(EmblemPainter.Circle(q, 0.26f, 0.1f, 0.04f), EmblemPainter.Circle(q, 0.44f, 0.14f, 0.03f)), 0f);
            // A drip hangs from the rim at x ≈ 0.6, joined to its falling drop by a smooth blend.
            p.Solid(Slop, q => EmblemPainter.Smooth(EmblemPainter.Circle(q, 0.6f, -0.14f, 0.05f), EmblemPainter.Seg(q, EmblemPainter.V(0.58f, -0.02f), EmblemPainter.V(0.6f, -0.12f), 0.02f, 0.04f), 0.03f));
            // The wedge is computed on q shifted by the bowl centre, so the 200–250° highlight arc
            // sits around the bowl and not around the origin.
            p.Flat(new Color(1f, 1f, 1f, 0.55f), q => Mathf.Max(EmblemPainter.Ring(q, 0.32f, -0.02f, 0.24f, 0.02f),
                Wedge(q - EmblemPainter.V(0.32f, -0.02f), 200f, 250f)), 0f);
        }

        private static void SlopFling(Pen p)
        {
            // Three slop blobs flung up and to the right of the bowl, drawn before the ladle so
            // the ladle overlaps them.
            p.Solid(Slop, q => Mathf.Min(
                Mathf.Min(EmblemPainter.Circle(q, 0.85f, 0.32f, 0.11f), EmblemPainter.Circle(q, 1.08f, 0.42f, 0.07f)),
                EmblemPainter.Circle(q, 0.98f, 0.18f, 0.05f)));
            Ladle(p);
        }
    }
}
