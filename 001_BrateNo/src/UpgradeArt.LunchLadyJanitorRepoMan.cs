/*
 * Draws the card pictures for the lunch lady's, janitor's and repo man's upgrade books, and the
 * first pieces of the roommate's book, by painting shapes through a Pen. Each shape is a distance
 * field of a point q. Mathf.Min joins fields, and Mathf.Max with a negated field cuts one shape
 * out of another. Small drawing methods such as Meatball, Mop and Hook paint onto one pen, and At
 * gives a moved, scaled and turned pen for a nested drawing. The perk methods take a Scene and an
 * upgrade id, lay the matching drawings out on layers from s.Layer(), and report whether they knew
 * the id.
 */
namespace BrateNo;

using UnityEngine;

/// One picture per upgrade card.
public static partial class UpgradeArt
{
    // ----- The lunch lady's book -----

    private static void SlopPuddle(UpgradeArt.Pen p)
    {
        // The base puddle comes first, then a lighter union of three circles painted on it as
        // lumps in the slop.
        Puddle(p, Slop, 0.85f, 0.24f);
        p.Solid(Color.Lerp(Slop, Color.white, 0.3f), q => Mathf.Min(Mathf.Min(EmblemPainter.Circle(q, -0.3f, 0.04f, 0.07f), EmblemPainter.Circle(q, 0.25f, -0.02f, 0.05f)), EmblemPainter.Circle(q, 0.5f, 0.06f, 0.04f)));
    }

    // A meatball with sauce running over its top; the angry one gets a face.
    private static void Meatball(UpgradeArt.Pen p, bool angry)
    {
        // The ball body goes first, and the darker dots painted after it are flat shading on the
        // ball.
        p.Solid(Meat, q => EmblemPainter.Circle(q, 0f, 0f, 0.36f));
        p.Flat(Color.Lerp(Meat, EmblemPainter.InkColor, 0.3f), q => Mathf.Min(Mathf.Min(
            EmblemPainter.Circle(q, -0.18f, -0.15f, 0.045f),
            EmblemPainter.Circle(q, 0.15f, -0.2f, 0.035f)),
            EmblemPainter.Circle(q, 0.22f, 0.02f, 0.03f)), 0f);
        // The sauce is the intersection of a circle slightly larger than the ball (0.37 against
        // 0.36) with the region above the wavy line y = 0.12 + 0.05·sin(18x). Negating the line's
        // field flips which side counts as inside, so only the top cap is coated and its lower
        // edge ripples.
        p.Solid(Sauce, q => Mathf.Max(
            EmblemPainter.Circle(q, 0f, 0f, 0.37f),
            -(q.y - 0.12f - 0.05f * Mathf.Sin(q.x * 18f))));
        // The plain ball stops here. The angry one adds eye whites, pupils, brows and a mouth over
        // the sauce.
        if (!angry)
        {
            return;
        }

        p.Solid(Color.white, q => Mathf.Min(EmblemPainter.Circle(q, -0.12f, 0.02f, 0.08f), EmblemPainter.Circle(q, 0.12f, 0.02f, 0.08f)));
        p.Flat(EmblemPainter.InkColor, q => Mathf.Min(EmblemPainter.Circle(q, -0.1f, 0f, 0.035f), EmblemPainter.Circle(q, 0.1f, 0f, 0.035f)), 0f);
        // The brows are two thin boxes mirrored about x = 0 with opposite angles, -20 and 20,
        // which tilt them into a frown.
        p.Ink(q => Mathf.Min(EmblemPainter.Box(q, -0.13f, 0.13f, 0.09f, 0.022f, 0f, -20f), EmblemPainter.Box(q, 0.13f, 0.13f, 0.09f, 0.022f, 0f, 20f)));
        p.Ink(q => EmblemPainter.Box(q, 0f, -0.16f, 0.1f, 0.02f, 0.01f, 0f));
    }

    /// <summary>
    /// These wrappers fix the flag so Meatball fits the single-pen drawing that More and Allies are
    /// handed.
    /// </summary>
    private static void AngryMeatball(UpgradeArt.Pen p) => Meatball(p, true);

    private static void PlainMeatball(UpgradeArt.Pen p) => Meatball(p, false);

    private static void Drumstick(UpgradeArt.Pen p)
    {
        // The bone is a segment ending in two overlapping knob circles. It is painted before the
        // meat, so the meat ellipse covers its inner end.
        p.Solid(EmblemPainter.Bone, q => Mathf.Min(Mathf.Min(
            EmblemPainter.Seg(q, EmblemPainter.V(0.05f, -0.05f), EmblemPainter.V(0.42f, -0.36f), 0.05f, 0.05f),
            EmblemPainter.Circle(q, 0.42f, -0.46f, 0.07f)),
            EmblemPainter.Circle(q, 0.52f, -0.36f, 0.07f)));
        p.Solid(Color.Lerp(Meat, Slop, 0.35f), q => EmblemPainter.Ellipse(q, -0.15f, 0.12f, 0.36f, 0.26f, -40f));
        p.Flat(new Color(1f, 1f, 1f, 0.45f), q => EmblemPainter.Ellipse(q, -0.25f, 0.22f, 0.1f, 0.05f, -40f), 0f);
    }

    private static void Cleaver(UpgradeArt.Pen p)
    {
        p.Solid(EmblemPainter.Wood, q => EmblemPainter.Box(q, -0.45f, -0.04f, 0.22f, 0.065f, 0.03f, 0f));
        // Mathf.Max with the negated circle punches a hanging hole near the blade's upper corner.
        p.Solid(EmblemPainter.Steel, q => Mathf.Max(EmblemPainter.Box(q, 0.12f, 0.08f, 0.36f, 0.26f, 0.04f, 0f), -EmblemPainter.Circle(q, 0.36f, 0.22f, 0.05f)));
        // A thin bright bar low on the blade reads as the edge. The two steel dots after it are
        // rivets on the handle.
        p.Flat(new Color(1f, 1f, 1f, 0.55f), q => EmblemPainter.Box(q, 0.12f, -0.15f, 0.34f, 0.02f, 0f, 0f), 0f);
        p.Flat(EmblemPainter.Steel, q => Mathf.Min(EmblemPainter.Circle(q, -0.5f, -0.04f, 0.025f), EmblemPainter.Circle(q, -0.36f, -0.04f, 0.025f)), 0f);
    }

    /// <summary>
    /// For a known id this draws the picture and returns true. For any other id, null included, the
    /// switch falls to default, draws nothing and returns false.
    /// </summary>
    private static bool LunchLadyPerk(UpgradeArt.Scene s, string id)
    {
        switch (id)
        {
            case "hot":
                // The "hot" card stacks a slop puddle at the bottom, three flames on one shared
                // layer, a rat in the middle, then puffs of steam.
                SlopPuddle(s.Layer().At(0f, -0.52f, 1.2f));
                var steamPen = s.Layer();
                Flame(steamPen.At(-0.62f, -0.5f, 0.45f), -0.1f);
                Flame(steamPen.At(PictureInk, -0.55f, 0.38f), 0.12f);
                Flame(steamPen.At(0.1f, -0.62f, 0.32f), 0f);
                Rat(s.Layer().At(0.05f, 0.08f, 0.62f, 12f), true);
                for (var n = 0; n < 3; n++)
                {
                    // For n = 0, 1, 2 the puffs sit at x = -0.9, 0, 0.9 and y = 0.55, 0.63, 0.71,
                    // so the row climbs to the right.
                    Puff(s.Layer(0.6f).At(-0.9f + (n * 0.9f), 0.55f + (0.08f * n), 0.18f), new Color(1f, 1f, 1f), n);
                }

                break;
            case "ladle":
                Bigger(s, Ladle);
                break;
            case "family":
                More(s, PlainMeatball, 3);
                break;
            case "leftovers":
                Pulled(s, Drumstick);
                break;
            case "foodfight":
                Allies(s, AngryMeatball, 3);
                break;
            default:
                return false;
        }

        return true;
    }

    // ----- The janitor's book: slippery the whole way -----
    //
    // A mop, a wet floor sign, and the water they leave behind.

    private static void Mop(UpgradeArt.Pen p)
    {
        // The handle runs from the upper right down to (-0.12, -0.18). The steel clamp painted
        // later covers that join.
        p.Solid(MopYellow, q => EmblemPainter.Seg(q, EmblemPainter.V(0.62f, 0.78f), EmblemPainter.V(-0.12f, -0.18f), 0.045f, 0.045f));
        // The seven strand curves are built once, outside the field lambdas, so the distance
        // functions below only measure against points that already exist.
        var strands = new Vector2[7][];
        for (var n = 0; n < strands.Length; n++)
        {
            // offset spreads the strands evenly, from -0.5 at n = 0 through 0 at n = 3 to 0.5 at n
            // = 6. Its weight grows at each later control point (0.12, 0.3, 0.5, 0.62), so the
            // strands start bunched at the clamp and fan out toward the floor. The sine term
            // varies each tip's height.
            var offset = (n / 6f) - 0.5f;
            strands[n] = EmblemPainter.Cubic(
                EmblemPainter.V(-0.2f + (offset * 0.12f), -0.26f),
                EmblemPainter.V(-0.3f + (offset * 0.3f), -0.42f),
                EmblemPainter.V(-0.42f + (offset * 0.5f), -0.55f),
                EmblemPainter.V(-0.5f + (offset * 0.62f), -0.72f + (0.04f * Mathf.Sin(n * 2f))),
                8);
        }

        // The width is 0.06 at k = 0 and narrows as k grows.
        var tipped = EmblemPainter.Taper(8, k => 0.06f - (0.015f * k));
        p.Solid(MopHead, q =>
        {
            // Starting at float.MaxValue lets the first Mathf.Min take the first strand's
            // distance, and the loop then unions all seven strands.
            var d = float.MaxValue;
            foreach (var strand in strands)
            {
                d = Mathf.Min(d, EmblemPainter.Stroke(q, strand, tipped));
            }

            return d;
        });

        // A few dark strands show the head is made of separate rags, not one blob.
        var thin = EmblemPainter.Taper(8, _ => 0.008f);
        p.Ink(q =>
        {
            var d = float.MaxValue;
            // Stepping n = 1, 3, 5 outlines every other strand, three in all, each with the fixed
            // 0.008 width.
            for (var n = 1; n < strands.Length; n += 2)
            {
                d = Mathf.Min(d, EmblemPainter.Stroke(q, strands[n], thin));
            }

            return d;
        }, 0.4f);
        // The clamp is painted after the head and turned 50, so it hides the strands' bunched top
        // ends.
        p.Solid(EmblemPainter.Steel, q => EmblemPainter.Box(q, -0.17f, -0.22f, 0.13f, 0.07f, 0.02f, 50f));
        // Two small light drops fall below the mop.
        p.Flat(Color.Lerp(Water, Color.white, 0.3f), q => Mathf.Min(EmblemPainter.Circle(q, -0.62f, -0.88f, 0.04f), EmblemPainter.Circle(q, -0.3f, -0.92f, 0.03f)), 0f);
    }

    private static void WetSign(UpgradeArt.Pen p)
    {
        // The darker post is painted first, so the board covers its upper part.
        p.Solid(Color.Lerp(MopYellow, EmblemPainter.InkColor, 0.25f), q => EmblemPainter.Seg(q, EmblemPainter.V(0.1f, 0.5f), EmblemPainter.V(0.42f, -0.55f), 0.05f, 0.05f));
        p.Solid(MopYellow, q => EmblemPainter.Poly(q, SignBoard));

        // The warning triangle with an exclamation mark.
        p.Ink(q => EmblemPainter.Poly(q, Warning));
        // The ink triangle is painted first. Then the same triangle, with 0.035 added to its
        // field, is painted yellow over it. Adding 0.035 shrinks the shape by that margin, so what
        // stays ink is a border 0.035 wide. Swapping these two calls would lose the outline.
        p.Flat(MopYellow, q => EmblemPainter.Poly(q, Warning) + 0.035f, 0f);
        // The exclamation mark is a tall bar above a dot at the origin.
        p.Ink(q => Mathf.Min(EmblemPainter.Box(q, 0f, 0.13f, 0.022f, 0.08f, 0.01f, 0f), EmblemPainter.Circle(q, 0f, 0f, 0.025f)));
    }

    /// <summary>
    /// The puddle uses the same proportions as SlopPuddle's base, only in water colour.
    /// </summary>
    private static void WaterPuddle(UpgradeArt.Pen p) => Puddle(p, Water, 0.85f, 0.24f);

    // The janitor's floor: a puddle with a wet floor sign standing in it.
    private static void WetFloor(UpgradeArt.Pen p)
    {
        // The puddle sits low at full size. The sign is raised and scaled to 0.75 so its foot
        // stands in the water.
        WaterPuddle(p.At(0.1f, -0.42f, 1f));
        WetSign(p.At(-0.05f, 0.12f, 0.75f));
    }

    private static void Squeegee(UpgradeArt.Pen p)
    {
        // The handle comes first, then the steel holder, then the dark rubber strip above it.
        p.Solid(MopYellow, q => EmblemPainter.Seg(q, EmblemPainter.V(0f, -0.6f), EmblemPainter.V(0f, 0.05f), 0.045f, 0.045f));
        p.Solid(EmblemPainter.Steel, q => EmblemPainter.Box(q, 0f, 0.12f, 0.36f, 0.06f, 0.02f, 0f));
        p.Solid(EmblemPainter.InkColor, q => EmblemPainter.Box(q, 0f, 0.22f, 0.38f, 0.04f, 0.02f, 0f));
    }

    // Puddles joined by sparks, with rats caught in them. The bigger version
    // closes the ring and gets a plus badge.
    private static void Circuit(UpgradeArt.Scene s, int puddles)
    {
        var zap = new Color(0.55f, 0.85f, 1f);
        // Four or more puddles give four spots, the fourth near the centre. Anything below four
        // gives three spots along the bottom. There are only these two layouts, so puddles = 5
        // draws the same picture as 4.
        var spots = puddles >= 4
            ? new[] { EmblemPainter.V(-0.85f, -0.5f), EmblemPainter.V(0f, -0.62f), EmblemPainter.V(0.85f, -0.48f), EmblemPainter.V(0.05f, 0.05f) }
            : new[] { EmblemPainter.V(-0.85f, -0.48f), EmblemPainter.V(0f, -0.6f), EmblemPainter.V(0.85f, -0.42f) };

        foreach (var spot in spots)
        {
            WaterPuddle(s.Layer(1f).At(spot, 0.5f));
        }

        var bolts = s.Layer();
        for (var n = 0; n < spots.Length; n++)
        {
            // next wraps to spots[0] after the last spot. With four spots the bolts run 0→1, 1→2,
            // 2→3 and 3→0, closing a ring. With three, the last pass (2→0) breaks out, leaving two
            // bolts.
            var next = spots[(n + 1) % spots.Length];
            if (puddles < 4 && n == spots.Length - 1)
            {
                break; // The little version's circuit is open.
            }

            // Both ends are lifted 0.05 so the sparks run just above the puddle centres. Each bolt
            // is passed its own n + 1.
            Bolt(bolts, spots[n] + EmblemPainter.V(0f, 0.05f), next + EmblemPainter.V(0f, 0.05f), zap, n + 1, 0.035f);
        }

        // The rats stand over the first and third spots, which both layouts have.
        Rat(s.Layer().At(spots[0] + EmblemPainter.V(0.05f, 0.22f), 0.45f), true);
        Rat(s.Layer().At(spots[2] + EmblemPainter.V(0.05f, 0.22f), 0.45f), true);
        // When the plus badge takes the upper right, the zap sign moves to the upper left.
        // Otherwise it sits centred above the puddles.
        ZapSign(
            s.Layer().At(puddles >= 4 ? -1.05f : 0f, puddles >= 4 ? 0.45f : 0.2f, 0.42f, -10f),
            zap);
        if (puddles >= 4)
        {
            PlusBadge(s.Layer().At(1.05f, 0.45f, 0.26f));
        }
    }

    /// <summary>
    /// It follows the same contract as LunchLadyPerk: true when drawn, false for any id not listed.
    /// </summary>
    private static bool JanitorPerk(UpgradeArt.Scene s, string id)
    {
        switch (id)
        {
            case "solvent":
                Puddle(s.Layer().At(0f, -0.55f, 1.15f), Toxic, 0.85f, 0.24f);
                Rat(s.Layer().At(0.05f, -0.28f, 0.75f), true);
                for (var n = 0; n < 3; n++)
                {
                    // n % 2 alternates the puffs' height: 0.3, 0.45, 0.3.
                    Puff(s.Layer(0.75f).At(-0.7f + (n * PictureInk), 0.3f + (0.15f * (n % 2)), 0.22f), Color.Lerp(Toxic, EmblemPainter.InkColor, 0.15f), n + 2);
                }

                break;
            case "wax":
                // A broad, faint, flat ellipse along the floor gives the waxed shine under the
                // sliding rats.
                s.Layer().Flat(new Color(1f, 1f, 1f, 0.35f), q => EmblemPainter.Ellipse(q, -0.2f, -0.62f, 1.3f, 0.14f, 0f), 0.06f);
                SpeedLines(s.Layer().At(-0.55f, -0.3f, 1f), 6, 0.9f, 0.4f, PictureInk);
                Rat(s.Layer().At(0.82f, -0.38f, 0.6f, 10f), true);
                Pow(s.Layer().At(0.42f, -0.26f, 0.32f), PowYellow, 10, 2f);
                Rat(s.Layer().At(-0.1f, -0.32f, 0.62f, -80f, mirror: true), true);
                break;
            case "wide":
                Wider(s, Mop, Water);
                break;
            case "shift":
                Lasting(s, WetFloor);
                break;
            case "wetfloor":
                Circuit(s, 3);
                break;
            case "bowler":
                // One rat slides in, mirrored, behind speed lines. Three rats scatter to the right
                // at different angles around a Pow burst.
                SpeedLines(s.Layer().At(-0.65f, -0.35f, 1f), 5, 0.9f, 0.35f, PictureInk);
                Rat(s.Layer().At(-0.3f, -0.38f, 0.55f, mirror: true), true);
                Rat(s.Layer().At(0.55f, 0.28f, 0.42f, 60f), true);
                Rat(s.Layer().At(0.95f, -0.05f, 0.42f, -40f), true);
                Rat(s.Layer().At(0.72f, -0.48f, 0.42f, 15f), true);
                Pow(s.Layer().At(0.3f, -0.22f, 0.36f), PowYellow, 11, 4f);
                WaterPuddle(s.Layer(0.6f).At(-0.9f, -0.7f, 0.5f));
                break;
            case "circuit":
                Circuit(s, 4);
                break;
            default:
                return false;
        }

        return true;
    }

    // ----- The repo man's book: after what belongs to you -----
    //
    // The tow hook is the weapon; the trophies are what it drags home.

    private static Vector2[] HookCurve() => EmblemPainter.Cubic(
        EmblemPainter.V(0f, 0.3f),
        EmblemPainter.V(0f, -0.35f),
        EmblemPainter.V(0.42f, -0.42f),
        EmblemPainter.V(0.4f, -0.02f),
        16);

    /// <summary>
    /// When spectral is set, a half-transparent copy of the hook is painted first as a glow. After
    /// it come the chain above, the ring at the top, the curved body with its point, and a
    /// highlight. Both wrappers pass true; false would only drop the glow and leave the chain plain
    /// steel.
    /// </summary>
    private static void Hook(UpgradeArt.Pen p, Color metal, bool spectral)
    {
        var hook = HookCurve();
        // The width is interpolated from 0.09 to 0.05 by k, with the step count taken from the
        // curve itself.
        var width = EmblemPainter.Taper(hook.Length, k => Mathf.Lerp(0.09f, 0.05f, k));
        if (spectral)
        {
            p.Flat(new Color(Spectral.r, Spectral.g, Spectral.b, 0.5f), q => EmblemPainter.Stroke(q, hook, width), 0.2f);
        }

        // The chain hangs from y = 1.05 down to 0.42, just above the ring centred at 0.36.
        Chain(p, EmblemPainter.V(0f, 1.05f), EmblemPainter.V(0f, 0.42f), 0.12f, spectral ? Color.Lerp(Spectral, EmblemPainter.Steel, 0.5f) : EmblemPainter.Steel);
        p.Solid(metal, q => EmblemPainter.Ring(q, 0f, 0.36f, 0.09f, 0.035f));
        // The curve and the HookPoint polygon are joined in one field, so they paint as a single
        // shape.
        p.Solid(metal, q => Mathf.Min(EmblemPainter.Stroke(q, hook, width), EmblemPainter.Poly(q, HookPoint)));
        p.Flat(new Color(1f, 1f, 1f, 0.55f), q => EmblemPainter.Seg(q, EmblemPainter.V(-0.03f, 0.2f), EmblemPainter.V(-0.03f, -0.12f), 0.018f, 0.012f), 0f);
    }

    /// <summary>
    /// The tow hook is steel tinted 35% toward Spectral. The spectral hook is fully Spectral and
    /// drawn at 0.8 scale.
    /// </summary>
    private static void TowHook(UpgradeArt.Pen p) => Hook(p, Color.Lerp(EmblemPainter.Steel, Spectral, 0.35f), true);

    private static void SpectralHook(UpgradeArt.Pen p) => Hook(p.At(0f, 0f, 0.8f), Spectral, true);

    private static void Trophy(UpgradeArt.Pen p)
    {
        // A fang hanging off a leather strap, with a tag beside it.
        var strap = EmblemPainter.Cubic(EmblemPainter.V(-0.35f, 0.62f), EmblemPainter.V(-0.3f, 0.2f), EmblemPainter.V(0.3f, 0.2f), EmblemPainter.V(0.35f, 0.62f), 14);
        var strapWidth = EmblemPainter.Taper(14, _ => 0.03f);
        p.Solid(Leather, q => EmblemPainter.Stroke(q, strap, strapWidth));
        var fangShape = new[]
        {
            EmblemPainter.V(-0.16f, 0.28f), EmblemPainter.V(0.16f, 0.28f), EmblemPainter.V(0.12f, -0.1f),
            EmblemPainter.V(0.02f, -0.55f), EmblemPainter.V(-0.08f, -0.2f),
        };
        // Subtracting 0.02 grows the fang polygon by that amount and rounds its corners.
        p.Solid(EmblemPainter.Bone, q => EmblemPainter.Poly(q, fangShape) - 0.02f);
        // The leather cap covers the fang's top edge where it meets the strap, and the purple tag
        // hangs tilted beside it.
        p.Solid(Leather, q => EmblemPainter.Box(q, 0f, 0.28f, 0.18f, 0.06f, 0.03f, 0f));
        p.Solid(RepoPurple, q => EmblemPainter.Box(q, 0.26f, 0.08f, 0.07f, 0.09f, 0.02f, -15f));
        p.Flat(new Color(1f, 1f, 1f, 0.6f), q => EmblemPainter.Seg(q, EmblemPainter.V(-0.07f, 0.18f), EmblemPainter.V(-0.04f, -0.14f), 0.025f, 0.01f), 0f);
    }

    /// <summary>
    /// It follows the same contract as the other perk methods: true when drawn, false for any other
    /// id.
    /// </summary>
    private static bool RepoManPerk(UpgradeArt.Scene s, string id)
    {
        switch (id)
        {
            case "truck":
                More(s, Trophy, 3);
                break;
            case "warranty":
                Lasting(s, Trophy);
                break;
            case "chain":
                // The chain enters from beyond the left edge at x = -1.7 and ends at (0.18, 0.02).
                // There the hook, turned 90, sits beside the rat.
                Chain(s.Layer(), EmblemPainter.V(-1.7f, 0.1f), EmblemPainter.V(0.18f, 0.02f), 0.12f, Color.Lerp(EmblemPainter.Steel, Spectral, 0.35f));
                SpeedLines(s.Layer().At(Across, -0.05f, 1f, 180f), 5, 0.6f, 0.4f, PictureInk);
                Rat(s.Layer().At(0.62f, -0.1f, 0.72f, 15f), true);
                Hook(s.Layer().At(0.18f, 0f, 0.42f, 90f), Color.Lerp(EmblemPainter.Steel, Spectral, 0.35f), true);
                Puff(s.Layer(0.6f).At(1.1f, -0.55f, 0.18f), new Color(0.75f, 0.68f, 0.6f), 1f);
                break;
            case "fees":
                Marked(s);
                break;
            case "repossession":
                // The lambda turns GhostRat into a single-pen drawing, mirrored at full size, so
                // it can be handed to Allies.
                Allies(s, p => GhostRat(p.At(0f, 0f, 1f, mirror: true), Spectral), 3);
                break;
            default:
                return false;
        }

        return true;
    }

    // ----- The roommate's book -----
    //
    // Pillows, feathers, sheep to count, and the nightmare that comes after.

    // A pillow, traced by hand: a rounded box with the corners pinched,
    // so it reads as soft and folded rather than as a rectangle from a kit.
    private static float PillowShape(Vector2 q)
    {
        // The body is a box with large 0.22 corner rounding. Two 0.07 circles at x = 0.5, y = ±0.3
        // are placed through EmblemPainter.M and then combined with the body by Smooth using 0.08.
        var body = EmblemPainter.Box(q, 0f, 0f, 0.5f, 0.32f, 0.22f, 0f);
        var tucked = Mathf.Min(EmblemPainter.Circle(EmblemPainter.M(q), 0.5f, 0.3f, 0.07f), EmblemPainter.Circle(EmblemPainter.M(q), 0.5f, -0.3f, 0.07f));
        return EmblemPainter.Smooth(body, tucked, 0.08f);
    }

    private static void Pillow(UpgradeArt.Pen p)
    {
        p.Solid(PillowWhite, PillowShape);
        // Taking the absolute value of a smaller box's field and subtracting 0.008 keeps only a
        // band 0.008 wide around that box's edge: a seam inset from the rim.
        p.Ink(q => Mathf.Abs(EmblemPainter.Box(q, 0f, 0f, 0.4f, 0.22f, 0.16f, 0f)) - 0.008f, 0.35f);
        // The pillow shrunk by 0.04, minus the same-size box shifted by (-0.06, 0.06), leaves a
        // thin lavender crescent on the side away from that shift.
        p.Flat(PillowLav, q => Mathf.Max(PillowShape(q) + 0.04f, -EmblemPainter.Box(q, -0.06f, 0.06f, 0.5f, 0.3f, 0.22f, 0f)), 0f);
    }

    // One feather.
    private static void Feather(UpgradeArt.Pen p)
    {
        p.Solid(PillowWhite, q => EmblemPainter.Ellipse(q, 0f, 0f, 0.12f, 0.32f, 0f));
        // The quill runs the feather's full length and tapers from 0.012 to 0.006.
        p.Ink(q => EmblemPainter.Seg(q, EmblemPainter.V(0f, -0.4f), EmblemPainter.V(0f, 0.26f), 0.012f, 0.006f), 0.6f);
    }

    // The pillow itself, mid-swing, with what it knocked loose next to it.
    private static void PillowSmack(UpgradeArt.Pen p)
    {
        // The feathers are painted before the pillow, so it overlaps any of them it reaches.
        Feather(p.At(0.72f, 0.42f, 0.5f, -30f));
        Feather(p.At(0.85f, -0.1f, 0.42f, 40f));
        Feather(p.At(-0.62f, 0.52f, 0.38f, 70f));
        Pillow(p.At(0f, 0f, 1f, 12f));
    }

    // A sheep to count.
    private static void Sheep(UpgradeArt.Pen p)
    {
        // Two legs under the fleece.
        p.Solid(EmblemPainter.InkColor, q => Mathf.Min(EmblemPainter.Box(q, -0.2f, -0.32f, 0.04f, 0.14f, 0.02f, 0f), EmblemPainter.Box(q, 0.2f, -0.32f, 0.04f, 0.14f, 0.02f, 0f)));

        // A fleece made of puffs, which reads as wool instead of as a blob.
        p.Solid(PillowWhite, q =>
        {
            var shape = EmblemPainter.Ellipse(q, 0.05f, 0f, 0.36f, 0.26f, 0f);
            for (var n = 0; n < 7; n++)
            {
                // For n = 0 to 6 the angles n × 51 run from 0 to 306, spreading the puffs around
                // the body. The component-wise scale by (0.34, 0.24) keeps them near the fleece
                // ellipse's own 0.36 and 0.26 sizes, shifted with it to (0.05, 0).
                var at = EmblemPainter.Polar(1f, n * 51f) * new Vector2(0.34f, 0.24f) + EmblemPainter.V(0.05f, 0f);
                // Each puff is merged through Smooth with 0.04, so the bumps blend into one woolly
                // outline.
                shape = EmblemPainter.Smooth(shape, EmblemPainter.Circle(q, at.x, at.y, 0.12f), 0.04f);
            }

            return shape;
        });

        // A dark head with an ear and a white eye.
        p.Solid(new Color(0.25f, 0.24f, 0.3f), q => EmblemPainter.Ellipse(q, -0.36f, 0.08f, 0.13f, 0.16f, -15f));
        // The ear is a small tilted ellipse in the head's colour, above and behind the head.
        p.Solid(new Color(0.25f, 0.24f, 0.3f), q => EmblemPainter.Ellipse(q, -0.3f, 0.24f, 0.08f, 0.04f, 30f));
        p.Flat(Color.white, q => EmblemPainter.Circle(q, -0.4f, 0.12f, 0.03f), 0f);
    }

    // A spiky dark ball with a toothy grin and three yellow eyes, in a dream-coloured glow.
    private static void Nightmare(UpgradeArt.Pen p)
    {
        // The spike polygon is built once, outside the lambda that reads it.
        var spikes = Star(9, 0.62f, 0.42f, 3f);
        p.Flat(new Color(Dream.r, Dream.g, Dream.b, 0.5f), q => EmblemPainter.Circle(q, 0f, 0f, 0.6f), 0.3f);
        // Merging the body circle with the star through Smooth gives a round ball whose points
        // grow out of it.
        p.Solid(new Color(0.18f, 0.12f, 0.28f), q => EmblemPainter.Smooth(EmblemPainter.Circle(q, 0f, -0.05f, 0.48f), EmblemPainter.Poly(q, spikes), 0.08f));

        // The mouth is a grin with every tooth in it.
        p.Solid(Color.white, q => Mathf.Max(EmblemPainter.Ellipse(q, 0f, -0.22f, 0.32f, 0.13f, 0f), q.y + 0.22f));
        // Inside a slightly smaller ellipse, this inks the upper half as the open mouth. In the
        // lower half it inks only narrow stripes where Repeat(x + 1, 0.1) is within 0.012 of 0.05,
        // for example at x = ±0.05, ±0.15 and ±0.25. Those stripes split the white into separate
        // teeth.
        p.Ink(q => Mathf.Max(EmblemPainter.Ellipse(q, 0f, -0.22f, 0.3f, 0.11f, 0f), Mathf.Min(-(q.y + 0.22f), Mathf.Abs(Mathf.Repeat(q.x + 1f, 0.1f) - 0.05f) - 0.012f)), 0.8f);

        // Three yellow eyes: two side by side and a smaller one above.
        p.Solid(new Color(1f, 0.85f, 0.2f), q => Mathf.Min(Mathf.Min(EmblemPainter.Circle(q, -0.2f, 0.12f, 0.08f), EmblemPainter.Circle(q, 0.18f, 0.14f, 0.09f)), EmblemPainter.Circle(q, 0f, 0.32f, 0.06f)));
        // Narrow ellipses over each eye give slit pupils.
        p.Flat(EmblemPainter.InkColor, q => Mathf.Min(Mathf.Min(EmblemPainter.Ellipse(q, -0.2f, 0.12f, 0.02f, 0.06f, 0f), EmblemPainter.Ellipse(q, 0.18f, 0.14f, 0.02f, 0.07f, 0f)), EmblemPainter.Ellipse(q, 0f, 0.32f, 0.015f, 0.045f, 0f)), 0f);
    }

    // A ghostly blade, half see-through.
    private static void GhostBlade(UpgradeArt.Pen p)
    {
        // The blade is a four-point diamond, longer toward the top (0.55) than the bottom (-0.45).
        var blade = new[] { EmblemPainter.V(0f, 0.55f), EmblemPainter.V(0.16f, 0f), EmblemPainter.V(0f, -0.45f), EmblemPainter.V(-0.16f, 0f) };
        // A half-transparent dream-coloured copy is painted first as a glow. The paler solid blade
        // and a white highlight line go over it.
        p.Flat(new Color(Dream.r, Dream.g, Dream.b, 0.55f), q => EmblemPainter.Poly(q, blade), 0.2f);
        p.Solid(Color.Lerp(Dream, Color.white, 0.45f), q => EmblemPainter.Poly(q, blade));
        p.Flat(new Color(1f, 1f, 1f, 0.6f), q => EmblemPainter.Seg(q, EmblemPainter.V(0f, 0.4f), EmblemPainter.V(0f, -0.3f), 0.02f, 0.01f), 0f);
    }
}
