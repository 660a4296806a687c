/*
 * Dresses a voxel character with optional gear pieces and animates them. The nested Art class
 * lazily builds a reference body out of voxel grids and reads it as a mask: its drawing routines
 * paint accessories into separate grids, skip any cell the body already fills, and use the body's
 * front and back surfaces to place things just outside it. The outer class maps each Id to a Build
 * method, which draws Art into grids through a Builder and bakes them into a Piece. Refresh
 * decides which pieces are wanted from the kit's mode, FusionHost stages, kit ranks and recipes.
 * Public hooks such as SloshCooler, ThrowCooler and Swig only set timers, and Animate counts those
 * down each frame to drive the lid, the flicker and the particle bursts, using transforms captured
 * during Build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
/// <summary>
/// Gear for the DrunkUncKit: supplies the piece count, names and builders to KitGear, turns piece
/// Ids into want/on calls, and keeps the per-piece transforms and timers that the move hooks and
/// Animate share.
/// </summary>
public class DrunkUncGear : KitGear
{
    /// <summary>
    /// Voxel art in integer body coordinates, where +z is the face side (OnFront paints at the
    /// largest filled z), and M turns a voxel position into a scaled offset. Art drawn with Put or
    /// OnFront in body space goes into b.Model grids. Art drawn around its own origin with Set goes
    /// into b.Local grids on a pivot.
    /// </summary>
    public static class Art
    {
        /// <summary>
        /// Size of one voxel in world units; every body-space anchor passes through M, which
        /// multiplies by this value.
        /// </summary>
        public const float Voxel = 0.04f;
        /// <summary>
        /// Angle between neighbouring cards in BuildAviators: card i is turned by (1 - i) * 30,
        /// giving 30, 0 and -30 for cards 0, 1 and 2.
        /// </summary>
        public const float CardFan = 30f;
        /// <summary>
        /// The z layer behind the cap where Seven places its glowing face; the gold fill starts one
        /// layer further forward, at z = -4.
        /// </summary>
        const int SevenFace = -5;
        const int SevenHalf = 2;

        /// <summary>
        /// Shared palette for the Art builders; a few entries (LensGlint, NeonPink, NeonBlue,
        /// GlassEdge, SevenGlow) also colour effects or go through b.Glow in the outer class.
        /// </summary>
        public static readonly Color Gold = VoxelDraw.Hex(0xE0B23C);
        public static readonly Color GoldDark = VoxelDraw.Hex(0xA8801E);
        public static readonly Color Cap = VoxelDraw.Hex(0xD02828);
        public static readonly Color Lid = VoxelDraw.Hex(0xF2F2EE);
        public static readonly Color CoolerBlue = VoxelDraw.Hex(0x2F6FD6);
        /// <summary>
        /// Derived from the same hex as CoolerBlue and shaded by -3, so the cooler's bottom band
        /// stays a darker version of its body colour.
        /// </summary>
        public static readonly Color CoolerDark = VoxelDraw.Shade(VoxelDraw.Hex(0x2F6FD6), -3);
        public static readonly Color Wheel = VoxelDraw.Hex(0x18181C);
        public static readonly Color Iron = VoxelDraw.Hex(0x6E7278);
        public static readonly Color IronDark = VoxelDraw.Hex(0x4A4E54);
        public static readonly Color HelmetYellow = VoxelDraw.Hex(0xFFC21A);
        public static readonly Color HelmetDark = VoxelDraw.Hex(0xC8901A);
        public static readonly Color CanRed = VoxelDraw.Hex(0xC8282E);
        public static readonly Color CanRedDark = VoxelDraw.Hex(0x9A1E22);
        public static readonly Color CanSilver = VoxelDraw.Hex(0xC4C8CE);
        public static readonly Color Plastic = VoxelDraw.Hex(0xDADCE0);
        public static readonly Color White = VoxelDraw.Hex(0xF4F4F0);
        public static readonly Color Red = VoxelDraw.Hex(0xC8282E);
        public static readonly Color Black = VoxelDraw.Hex(0x1E1E22);
        public static readonly Color Charcoal = VoxelDraw.Hex(0x3A3A40);
        public static readonly Color Lens = VoxelDraw.Hex(0x1E2A30);
        public static readonly Color Pink = VoxelDraw.Hex(0xFF5A9A);
        public static readonly Color Yellow = VoxelDraw.Hex(0xFFD23A);
        public static readonly Color Orange = VoxelDraw.Hex(0xFF8A2A);
        public static readonly Color Leaf = VoxelDraw.Hex(0x3E9A3A);
        public static readonly Color LeafDark = VoxelDraw.Hex(0x2A6A28);
        public static readonly Color Teal = VoxelDraw.Hex(0x2EC4B4);
        public static readonly Color Wood = VoxelDraw.Hex(0x8C6234);
        public static readonly Color WoodLight = VoxelDraw.Hex(0xC89A5A);
        public static readonly Color Straw = VoxelDraw.Hex(0xD8B85A);
        public static readonly Color StrawDark = VoxelDraw.Hex(0xA8883A);
        public static readonly Color Brass = VoxelDraw.Hex(0xC9A13B);
        public static readonly Color BrassHi = VoxelDraw.Hex(0xE8C860);
        public static readonly Color Purple = VoxelDraw.Hex(0x5A3A6A);
        public static readonly Color PurpleDark = VoxelDraw.Hex(0x3A2448);
        public static readonly Color Bruise = VoxelDraw.Hex(0x8A7A3A);
        public static readonly Color Paper = VoxelDraw.Hex(0xF2F0E6);
        public static readonly Color Ink = VoxelDraw.Hex(0x9A9A9A);
        public static readonly Color TowelBlue = VoxelDraw.Hex(0x2A64B0);
        public static readonly Color Cardboard = VoxelDraw.Hex(0x3A6AC8);
        public static readonly Color CardboardDark = VoxelDraw.Hex(0x284C94);
        public static readonly Color Leather = VoxelDraw.Hex(0x2A2224);
        public static readonly Color LeatherDark = VoxelDraw.Hex(0x1A1416);
        public static readonly Color GlassGreen = VoxelDraw.Hex(0x4E9A4A);
        public static readonly Color GlassBrown = VoxelDraw.Hex(0x8A5420);
        public static readonly Color RagCloth = VoxelDraw.Hex(0xDCD2B4);
        public static readonly Color RagDirty = VoxelDraw.Hex(0xA89878);
        public static readonly Color Scorch = VoxelDraw.Hex(0x3A2A20);
        public static readonly Color WingOrange = VoxelDraw.Hex(0xFF7A1A);
        public static readonly Color WingStripe = VoxelDraw.Hex(0xFFD23A);
        public static readonly Color CapRed = VoxelDraw.Hex(0xB81E22);
        public static readonly Color NeonPinkDim = VoxelDraw.Hex(0x5A2440);
        public static readonly Color Board = VoxelDraw.Hex(0x18181C);
        public static readonly Color NeonPink = VoxelDraw.Hex(0xFF3FA0);
        public static readonly Color NeonBlue = VoxelDraw.Hex(0x3FA8FF);
        public static readonly Color GlassEdge = VoxelDraw.Hex(0xCFFFD8);
        public static readonly Color LensGlint = VoxelDraw.Hex(0xBFE8FF);
        public static readonly Color SevenGlow = VoxelDraw.Hex(0xFFD54A);
        /// <summary>
        /// Given as float RGB rather than hex because it tints the rag flame lamp in BuildMolotov,
        /// not a voxel.
        /// </summary>
        public static readonly Color FlameGlow = new Color(1f, 0.55f, 0.12f);

        /// <summary>
        /// Anchor points in voxel units, converted with M before use as pivot offsets; each
        /// matching Tilt vector is passed as the rotation argument of the same Pivot call.
        /// </summary>
        public static readonly Vector3 DiceAt = new Vector3(0f, 18f, -9f);
        public static readonly Vector3 CardsAt = new Vector3(4f, 21f, -2.5f);
        public static readonly Vector3 CardsTilt = new Vector3(-20f, 0f, -35f);
        public static readonly Vector3 UmbrellaAt = new Vector3(2f, 22.5f, 1f);
        public static readonly Vector3 UmbrellaTilt = new Vector3(10f, 0f, -25f);
        public static readonly Vector3 CloverAt = new Vector3(-3.5f, 20.5f, -3.5f);
        public static readonly Vector3 CloverTilt = new Vector3(-25f, 30f, 20f);
        public static readonly Vector3 TowelAt = new Vector3(-7f, -5f, -6f);
        public static readonly Vector3 ReceiptAt = new Vector3(4f, -6.5f, -6f);
        public static readonly Vector3 ReceiptTilt = new Vector3(10f, 0f, 0f);
        /// <summary>
        /// Where the party lid pivots, in the cooler's local voxel space; PartyLid draws from the
        /// hinge along +z, from z 0 to 16, so the lid covers the cooler top behind this point.
        /// </summary>
        public static readonly Vector3 LidHinge = new Vector3(0f, 0f, -8f);
        /// <summary>
        /// One voxel above the highest rag voxel (y 3) and centred between the rag's x 10 to 11 and
        /// z 2 to 3, so the flame lamp sits on the lit end.
        /// </summary>
        public static readonly Vector3 RagFlameAt = new Vector3(10.5f, 4f, 2.5f);

        /// <summary>
        /// Example: M((0, 21.5, 0)) = (0, 0.86, 0) with a 0.04 voxel.
        /// </summary>
        public static Vector3 M(Vector3 v) { return v * Voxel; }

        /// <summary>
        /// Cache for the reference body; null until the first read of Body, which runs BuildBody
        /// once and stores the result.
        /// </summary>
        static VoxelGrid[] body;
        public static VoxelGrid[] Body { get { return body != null ? body : body = BuildBody(); } }

        // Whether the unc is modelled at a voxel, inside or on the surface.
        public static bool Filled(int x, int y, int z)
        {
            // Scans every body grid on each call; Put, OnFront, Front and Back all go through
            // here, so drawing cost grows with the number of grids.
            VoxelGrid[] all = Body;
            for (int i = 0; i < all.Length; i++)
                if (all[i].Has(x, y, z)) return true;
            return false;
        }

        // The outermost modelled voxel of a column, front and back.
        public static int Front(int x, int y) { for (int i = 16; i >= -16; i--) if (Filled(x, y, i)) return i; return -99; }
        /// <summary>
        /// Front scans z from 16 down and so returns the largest filled z, or -99 when the column
        /// is empty; Back scans upward for the smallest z and returns 99 when empty. Only z in
        /// -16..16 is checked, so cells outside that range count as unfilled.
        /// </summary>
        public static int Back(int x, int y) { for (int i = -16; i <= 16; i++) if (Filled(x, y, i)) return i; return 99; }

        // Puts a colour on the surface of the modelled body.
        static void Put(VoxelGrid g, int x, int y, int z, Color c)
        {
            // Cells the body already occupies are left unset, so an accessory never overlaps the
            // body and only its outside part shows; a shape drawn through the body loses its
            // buried voxels.
            if (!Filled(x, y, z)) g.Set(x, y, z, c);
        }

        // Lays a colour on the front of the body at a face coordinate.
        static void OnFront(VoxelGrid g, int x, int y, Color c)
        {
            // Despite the local name, this is the frontmost filled z; painting at one more puts
            // the colour on the first empty cell in front of the face. Columns with no body (-99)
            // are skipped.
            int back = Front(x, y);
            if (back > -99) Put(g, x, y, back + 1, c);
        }

        /// <summary>
        /// Draws a polyline through voxels with Put, mirroring x by side (1 or -1). Each segment is
        /// sampled about twice per unit of length: a segment of length 2.83 gets ceil(5.66) = 6
        /// steps, so 7 samples. Samples are rounded to voxels and consecutive repeats are dropped,
        /// and colours alternate a and b every run voxels. With tall set, the voxel above each one
        /// is also painted.
        /// </summary>
        static void Trace(VoxelGrid g, Vector3[] pts, int side, Color a, Color b, int run = 1,
            bool tall = false)
        {
            int n = 0;
            // The int.MinValue x guarantees the first sample never equals last; last is kept
            // across segments, so the shared endpoint of two segments is drawn only once.
            Vector3Int last = new Vector3Int(int.MinValue, 0, 0);
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                Vector3 from = pts[i];
                Vector3 to = pts[i + 1];
                from.x *= side; to.x *= side;
                int steps = Mathf.Max(1,
                    Mathf.CeilToInt(Vector3.Distance(from, to) * 2f));
                for (int s = 0; s <= steps; s++)
                {
                    Vector3 p = Vector3.Lerp(from, to, (float)s / steps);
                    Vector3Int c = new Vector3Int(Mathf.RoundToInt(p.x),
                        Mathf.RoundToInt(p.y), Mathf.RoundToInt(p.z));
                    // Skipping a repeated voxel also keeps n from advancing, so the stripe pattern
                    // counts distinct voxels, not samples.
                    if (c == last) continue;
                    last = c;
                    // Example with run = 2: n 0 and 1 give a, n 2 and 3 give b, n 4 gives a again.
                    Color col = (n++ / run) % 2 == 0 ? a : b;
                    Put(g, c.x, c.y, c.z, col);
                    if (tall) Put(g, c.x, c.y + 1, c.z, col);
                }
            }
        }

        /// <summary>
        /// Builds eight grids on one shared palette: two per arm (upper and lower, for each side),
        /// the shorts, the forward-shifted belly, the vest and the head. Every grid goes into Body,
        /// so all of them block Put. The palette is shared so palette indices read from one grid
        /// resolve the same in the others.
        /// </summary>
        static VoxelGrid[] BuildBody()
        {
            VoxelPalette pal = new VoxelPalette();
            List<VoxelGrid> grids = new List<VoxelGrid>();
            Color vest = VoxelDraw.Hex(0xF0EEE4);
            Color vestShade = VoxelDraw.Shade(vest, -2);
            Color shorts = VoxelDraw.Hex(0x8E8558);
            Color shortsShade = VoxelDraw.Shade(shorts, -3);
            Color belt = VoxelDraw.Hex(0x4A3020);
            Color skin = VoxelDraw.Hex(0xEDB792);
            Color skinShade = VoxelDraw.Shade(skin, -2);
            Color sunburn = VoxelDraw.Hex(0xEE8C78);
            Color cap = VoxelDraw.Hex(0xD02828);
            Color capSeam = VoxelDraw.Shade(cap, -3);
            Color capLogo = VoxelDraw.Hex(0xF2F2EE);
            Color bottle = VoxelDraw.Hex(0x6A3A12);
            Color bottleHi = VoxelDraw.Hex(0x9C5E24);
            Color label = VoxelDraw.Hex(0xF2E6C8);
            Color gold = VoxelDraw.Hex(0xE0B23C);
            Color hair = VoxelDraw.Hex(0x6A4428);
            Color grey = VoxelDraw.Hex(0x857262);
            Color red = VoxelDraw.Hex(0xB8281C);
            Color shades = VoxelDraw.Hex(0x111114);
            Color nose = VoxelDraw.Hex(0xD9665A);
            Color mouth = VoxelDraw.Hex(0x5A2A22);
            Color ink = new Color(0.08f, 0.08f, 0.1f);
            Color glintW = new Color(0.96f, 0.96f, 0.94f);

            // Arms: bare and sunburnt at the shoulder, a bottle in the right hand, a watch on the left.
            for (int s = -1; s <= 1; s += 2)
            {
                // side flips x so the same numbers draw the left arm at x -9 to -12 and the right
                // at 9 to 12.
                int side = s;
                VoxelGrid arm = new VoxelGrid(pal);
                VoxelDraw.Prism(arm, side * 9, 1, -2, side * 12, 8, 1, skin);
                arm.Tint(side * 9, 6, -2, side * 12, 8, 1, sunburn);
                // Only the right upper arm (s > 0) gets the red and blue marks.
                if (s > 0)
                {
                    arm.Set(12, 5, -1, red); arm.Set(12, 5, 1, red);
                    arm.Box(12, 4, -1, 12, 4, 1, red); arm.Set(12, 3, 0, red);
                    arm.Box(12, 2, -2, 12, 2, 1, VoxelDraw.Hex(0x2A4A8A));
                }
                grids.Add(arm);

                arm = new VoxelGrid(pal);
                VoxelDraw.Prism(arm, side * 9, -5, -2, side * 12, 0, 1, skin);
                arm.Box(side * 10, 1, -1, side * 11, 1, 0, skin);
                if (s > 0)
                {
                    // Bottle body along y from -12 to -4 and its narrower neck from -3 to 0, both
                    // centred at x 10.5, z 1.5, in the right lower-arm grid so the hand holds it.
                    VoxelDraw.CylY(arm, 10.5f, 1.5f, 1.45f, -12, -4, bottle, -1f);
                    arm.Box(10, -12, 2, 10, -5, 2, bottleHi);
                    arm.Tint(9, -11, 0, 12, -10, 3, label);
                    arm.Tint(9, -11, 3, 12, -11, 3, red);
                    VoxelDraw.CylY(arm, 10.5f, 1.5f, 0.75f, -3, 0, bottle, -1f);
                    arm.Box(10, 1, 1, 11, 1, 2, gold);
                }
                else
                {
                    // The left wrist gets a dark band with a gold voxel at x -13, the watch named
                    // in the comment above the loop.
                    VoxelDraw.Prism(arm, side * 9, -5, -3, side * 12, -5, 2,
                        VoxelDraw.Hex(0x1C1C20));
                    arm.Box(side * 13, -5, -1, side * 13, -5, 0, gold);
                }
                // The hand block is added after the bottle or watch, on both sides.
                VoxelDraw.Prism(arm, side * 9, -9, -2, side * 12, -6, 2, skin);
                arm.Box(side * 9, -8, 2, side * 12, -8, 2, skinShade);
                arm.Box(side * 9, -6, 2, side * 12, -6, 2, VoxelDraw.Shade(skin, 1));
                arm.Box(side * 8, -7, 1, side * 8, -6, 2, skin);
                grids.Add(arm);
            }

            // Shorts and belt.
            VoxelGrid leg = new VoxelGrid(pal);
            // Shorts span x -8..8 and z -5..5; the belt prism drawn afterwards on the top row (y
            // -6) recolours that row.
            VoxelDraw.Prism(leg, -8, -9, -5, 8, -6, 5, shorts);
            leg.Box(-1, -10, -3, 1, -10, 3, shorts);
            leg.Box(0, -9, 5, 0, -7, 5, shortsShade);
            leg.BoxM(3, -8, -5, 5, -7, -5, VoxelDraw.Shade(shorts, -1));
            VoxelDraw.Prism(leg, -8, -6, -5, 8, -6, 5, belt);
            grids.Add(leg);

            // The belly: vest over bare skin, pushed down and out.
            VoxelGrid chest = new VoxelGrid(pal);
            // The chest grid is scratch space: it is never added to grids, only copied into beer
            // below.
            chest.Ellipsoid(0f, 0f, 1f, 8.5f, 9f, 8.5f, vest);
            // The lowest rows of the ellipsoid are turned to skin so bare belly shows under the
            // vest, with a shaded vest hem just above.
            chest.Tint(-9, -9, -9, 9, -6, 10, skin);
            chest.Tint(-9, -5, -9, 9, -5, 10, vestShade);

            VoxelGrid beer = new VoxelGrid(pal);
            // Copies each chest voxel twice, one down and one and two forward, pushing the belly
            // out. Example: (0, 0, 9) becomes (0, -1, 10) and (0, -1, 11). pal.Colors[p] works
            // because both grids share pal.
            foreach ((int x, int y, int z, int p) in chest.Voxels())
            {
                Color c = pal.Colors[p];
                beer.Set(x, y - 1, z + 1, c);
                beer.Set(x, y - 1, z + 2, c);
            }
            grids.Add(beer);

            // The vest, bare shoulders and a gold chain.
            VoxelGrid shirtG = new VoxelGrid(pal);
            // Vest built from stacked prisms that narrow toward the collar at y 10.
            VoxelDraw.Prism(shirtG, -8, -5, -5, 8, 5, 1, vest);
            VoxelDraw.Prism(shirtG, -8, 6, -5, 8, 9, 3, vest);
            VoxelDraw.Prism(shirtG, -6, 10, -4, 6, 10, 2, vest);
            for (int s = -1; s <= 1; s += 2)
            {
                // Rounded bare shoulders on each side, with sunburn tinted on top and skin at the
                // armholes.
                shirtG.Ellipsoid(s * 9.5f, 8.5f, -1f, 2.6f, 2.2f, 2.6f, skin);
                shirtG.Tint(s * 7, 10, -4, s * 12, 11, 2, sunburn);
                shirtG.Tint(s * 7, 5, -5, s * 8, 9, 3, skin);
            }
            shirtG.Tint(-3, 8, 2, 3, 10, 3, skin);
            // The gold chain is a ring around the neck plus two lines that meet in a V at (0, 7,
            // 4), ending in a short pendant at x 0, y 6..7.
            VoxelDraw.Ring(shirtG, new Vector3(0f, 10f, -0.5f), 1, 3.3f, 0.4f, gold, 1f);
            shirtG.Line(new Vector3(-2f, 10f, 3f), new Vector3(0f, 7f, 4f), 0f, gold, -1);
            shirtG.Line(new Vector3(2f, 10f, 3f), new Vector3(0f, 7f, 4f), 0f, gold, -1);
            shirtG.Box(0, 6, 4, 0, 7, 4, gold);
            grids.Add(shirtG);

            // Head and face.
            VoxelGrid head = new VoxelGrid(pal);
            // Neck box, then the head ellipsoid and a lower jaw ellipsoid; the side boxes and
            // single voxels at |x| 5..6 add ears.
            head.Box(-2, 10, -2, 2, 12, 2, skin);
            head.Ellipsoid(0f, 15.5f, 0.5f, 5f, 5f, 4.8f, skin);
            head.Ellipsoid(0f, 11.5f, 2f, 3.6f, 1.6f, 3f, skin);
            for (int s = -1; s <= 1; s += 2)
            {
                head.Box(s * 5, 15, -1, s * 5, 16, 0, skin);
                head.Set(s * 6, 15, 0, skinShade);
                head.Set(s * 6, 16, 0, skin);
            }

            // Face features painted row by row around x = 0: ink at y 15 and shade at y 16 either
            // side, hair at y 17, the nose at y 13 and 14, and hair at y 11 and 12 around the
            // mouth row at y 11.
            VoxelDraw.PaintFront(head, -3, 15, -2, 15, ink, false);
            VoxelDraw.PaintFront(head, 2, 15, 3, 15, ink, false);
            VoxelDraw.PaintFront(head, -3, 16, -2, 16, skinShade, false);
            VoxelDraw.PaintFront(head, 2, 16, 3, 16, skinShade, false);
            VoxelDraw.PaintFront(head, -4, 17, -2, 17, hair, false);
            VoxelDraw.PaintFront(head, 2, 17, 4, 17, hair, false);
            VoxelDraw.CoatFront(head, -1, 13, 1, 13, nose, false);
            VoxelDraw.CoatFront(head, 0, 14, 0, 14, nose, false);
            VoxelDraw.CoatFront(head, 0, 13, 0, 13, VoxelDraw.Shade(nose, 1), false);
            VoxelDraw.PaintFront(head, -3, 13, -3, 13, sunburn, false);
            VoxelDraw.PaintFront(head, 3, 13, 3, 13, sunburn, false);
            VoxelDraw.CoatFront(head, -3, 12, 3, 12, hair, false);
            VoxelDraw.CoatFront(head, -4, 11, -3, 11, hair, false);
            VoxelDraw.CoatFront(head, 3, 11, 4, 11, hair, false);
            VoxelDraw.PaintFront(head, -1, 11, 1, 11, mouth, false);

            // Grey at the sides, and the cap.
            head.Box(-5, 16, -4, -5, 18, -1, grey);
            head.Box(5, 16, -4, 5, 18, -1, grey);

            // Cap crown: every cell inside Dome gets cap colour, and cells on the x = 0 or z = 0
            // planes from y 20 up get the seam colour, giving crossing seams on top.
            for (int x = -6; x <= 6; x++)
                for (int y = 18; y <= 23; y++)
                    for (int z = -6; z <= 6; z++)
                        if (Dome(x, y, z))
                            head.Set(x, y, z, (x == 0 || z == 0) && y >= 20 ? capSeam : cap);
            head.Set(0, 23, 0, capSeam);
            // The brim extends toward negative z, away from the face side; the two erased corners
            // round off its far edge.
            head.Box(-3, 18, -6, 3, 18, -9, cap);
            head.Erase(-3, 18, -9);
            head.Erase(3, 18, -9);
            head.Box(-3, 17, -6, 3, 17, -8, capSeam);
            // Cap front: a grey band and a dark band, then a logo patch with its centre column set
            // back to cap colour.
            VoxelDraw.PaintFront(head, -1, 19, 1, 20, grey, false);
            VoxelDraw.PaintFront(head, -2, 18, 2, 18, VoxelDraw.Hex(0x222226), false);
            VoxelDraw.PaintFront(head, -1, 20, 1, 21, capLogo, true);
            VoxelDraw.PaintFront(head, 0, 20, 0, 21, cap, true);

            // Sunglasses pushed up on the cap.
            head.Box(-4, 19, 6, -2, 20, 6, shades);
            head.Box(2, 19, 6, 4, 20, 6, shades);
            head.Box(-1, 20, 6, 1, 20, 6, gold);
            head.Set(-3, 20, 6, glintW);
            head.Set(3, 20, 6, glintW);
            grids.Add(head);

            return grids.ToArray();
        }

        /// <summary>
        /// Cap ellipsoid centred at (0, 17.5, 0.5) with radii 5.5, 4.9 and 5.4, clipped to y
        /// 18..23. Example: (5, 18, 0) sums 0.826 + 0.010 + 0.009 = 0.845 and is inside; (6, 18, 0)
        /// sums past 1 and is outside. BeerHelmet calls it again to find the cells touching the
        /// cap.
        /// </summary>
        static bool Dome(int x, int y, int z)
        {
            if (y < 18 || y > 23) return false;
            float rx = x / 5.5f;
            float ry = (y - 17.5f) / 4.9f;
            float rz = (z - 0.5f) / 5.4f;
            return rx * rx + ry * ry + rz * rz <= 1f;
        }

        // A hard hat with a can on each side and straws down to the mouth.
        public static void BeerHelmet(VoxelGrid h)
        {
            // Helmet band: y 20..21 cells outside the dome but beside a dome cell in x or z, which
            // gives a one-voxel shell hugging the cap. The rear gap (z < -1, |x| <= 2) is left
            // open, with charcoal marks at |x| = 3 beside it.
            for (int y = 20; y <= 21; y++)
                for (int x = -7; x <= 7; x++)
                    for (int z = -7; z <= 7; z++)
                    {
                        if (Dome(x, y, z)) continue;
                        if (!Dome(x - 1, y, z) && !Dome(x + 1, y, z) && !Dome(x, y, z - 1)
                            && !Dome(x, y, z + 1)) continue;
                        if (z < -1 && Mathf.Abs(x) <= 2) continue;
                        bool mark = z < -1 && Mathf.Abs(x) == 3;
                        Put(h, x, y, z, mark ? Charcoal : y == 21 ? HelmetYellow : HelmetDark);
                    }

            for (int s = -1; s <= 1; s += 2)
            {
                // Cans run outward along x = s * z (6 to 8) with depth -1..1 in z. Top and bottom
                // rows keep only the plus shape where z == 7 or x == 0. The rest is silver at the
                // ends, white at y 22 and a red checker from the parity of z + x.
                for (int y = 19; y <= 23; y++)
                    for (int z = 6; z <= 8; z++)
                        for (int x = -1; x <= 1; x++)
                        {
                            if ((y == 19 || y == 23) && z != 7 && x != 0) continue;
                            Color c = y == 19 || y == 23 ? CanSilver
                                : (y == 22 ? White : (z + x & 1) != 0 ? CanRedDark : CanRed);
                            Put(h, s * z, y, x, c);
                        }

                // Holder straps: dark bars in front of and behind each can at z ±2, and a bar at
                // the outer end (x ±9) and the inner end (x ±5) of each can.
                for (int y = 20; y <= 21; y++)
                {
                    for (int z = 6; z <= 8; z++)
                    {
                        Put(h, s * z, y, -2, HelmetDark);
                        Put(h, s * z, y, 2, HelmetDark);
                    }
                    for (int x = -1; x <= 1; x++)
                    {
                        Put(h, s * 9, y, x, HelmetDark);
                        Put(h, s * 5, y, x, HelmetYellow);
                    }
                }

                // A red and white straw from beside each can down to the mouth, mirrored by s; Put
                // drops any part that passes through the head.
                Trace(h, new Vector3[]
                {
                    new Vector3(7f, 18f, 1f),
                    new Vector3(7f, 16f, 3f),
                    new Vector3(5f, 14f, 5f),
                    new Vector3(3f, 12f, 6f),
                    new Vector3(1f, 11f, 6f),
                }, s, White, Red);
            }
        }

        // A cooler on wheels.
        public static void PartyCooler(VoxelGrid c)
        {
            // Drawn in the cooler bone's local voxel space with Set, so the reference body does
            // not mask it. The lid-coloured stripe at y -9 has its four corner voxels erased,
            // which also removes the cooler voxels at those corners. It gets text on one side, two
            // wheels on an x axis at y -11, a handle above, and three coloured spots on the front.
            VoxelDraw.Prism(c, -5, -11, -7, 3, -1, 7, CoolerBlue);
            c.Box(-5, -11, -7, 3, -11, 7, CoolerDark);
            c.Box(-5, -9, -7, 3, -9, 7, Lid);
            c.EraseBox(-5, -9, -7, -5, -9, -7);
            c.EraseBox(3, -9, -7, 3, -9, -7);
            c.EraseBox(-5, -9, 7, -5, -9, 7);
            c.EraseBox(3, -9, 7, 3, -9, 7);
            VoxelDraw.TextSide(c, "UNC", 0, -3, -6, Lid);

            VoxelDraw.CylX(c, -11f, -5f, 1.6f, -7, -6, Wheel, -1f);
            VoxelDraw.CylX(c, -11f, -5f, 1.6f, 4, 4, Wheel, -1f);
            c.Set(-7, -11, -5, Iron);
            c.Set(4, -11, -5, Iron);

            c.Box(1, 2, -3, 1, 2, -3, Lid);
            c.Box(1, 2, 3, 1, 2, 3, Lid);
            c.Box(1, 3, -3, 1, 3, 3, VoxelDraw.Shade(Lid, -1));

            c.Set(-5, -4, 7, Yellow);
            c.Set(-4, -5, 7, Red);
            c.Set(2, -6, 7, Orange);
        }

        public static void PartyLid(VoxelGrid l)
        {
            // Lid slab two voxels thick from the hinge along +z; the bottom layer is shaded and
            // two dark grips sit on top near each end.
            VoxelDraw.Prism(l, -6, 0, 0, 4, 1, 16, Lid);
            l.Box(-6, 0, 0, 4, 0, 16, VoxelDraw.Shade(Lid, -2));
            l.Box(-4, 1, 3, -3, 1, 4, CoolerDark);
            l.Box(-4, 1, 12, -3, 1, 13, CoolerDark);
        }

        // Gold-rimmed aviators with a glint on the lenses.
        public static void Aviators(VoxelGrid h, Color glint)
        {
            // Per side: a gold top bar on row 16 for |x| 1..4, lenses on rows 14 and 15 framed by
            // gold at |x| 1 and 4, and a gold lower rim on row 13. The glint lands on one voxel
            // per lens, x -2 on the left and x 3 on the right. The temple arm runs back at x ±5
            // for z 1..3. The bridge voxel at x 0 is added after the loop.
            for (int s = -1; s <= 1; s += 2)
            {
                for (int x = 1; x <= 4; x++) OnFront(h, s * x, 16, Gold);

                OnFront(h, s, 15, Gold);
                OnFront(h, s * 2, 15, s < 0 ? glint : Lens);
                OnFront(h, s * 3, 15, s > 0 ? glint : Lens);
                OnFront(h, s * 4, 15, Gold);
                OnFront(h, s * 2, 14, Lens);
                OnFront(h, s * 3, 14, Lens);
                OnFront(h, s * 4, 14, Gold);
                OnFront(h, s * 2, 13, Gold);
                OnFront(h, s * 3, 13, Gold);

                for (int y = 1; y <= 3; y++) Put(h, s * 5, 16, y, Gold);
            }
            OnFront(h, 0, 16, Gold);
        }

        /// <summary>
        /// A flat 3 by 5 card at z 0 with three pips on a diagonal; card 1 gets black pips and
        /// cards 0 and 2 red.
        /// </summary>
        public static void Card(VoxelGrid g, int i)
        {
            g.Box(-1, 0, 0, 1, 4, 0, White);
            Color pip = i == 1 ? Black : Red;
            g.Set(0, 2, 0, pip);
            g.Set(-1, 4, 0, pip);
            g.Set(1, 0, 0, pip);
        }

        // Two dice hanging on black cords.
        public static void FuzzyDice(VoxelGrid g)
        {
            // Drawn below the dice pivot so the spring bone swings it: two cords, one reaching y
            // -4 at x -1 and one y -5 at x 1, with a pink die on the left and a white die with
            // black pips hanging lower on the right.
            g.Set(0, -1, 0, Black);
            for (int y = -2; y >= -4; y--) g.Set(-1, y, 0, Black);
            for (int y = -2; y >= -5; y--) g.Set(1, y, 0, Black);

            g.Box(-2, -6, -1, -1, -5, 0, Pink);
            g.Set(-2, -5, -1, White);
            g.Set(-1, -6, 0, White);
            g.Box(1, -7, 0, 2, -6, 1, White);
            g.Set(2, -6, 0, Black);
            g.Set(1, -7, 1, Black);
        }

        // A black bow tie at the collar.
        public static void BowTie(VoxelGrid c)
        {
            // Bow wings at |x| 2..3 over y 8..10 on the z 4 layer, pinched to a charcoal knot at y
            // 9 in the middle.
            for (int s = -1; s <= 1; s += 2)
            {
                for (int y = 8; y <= 10; y++)
                {
                    Put(c, s * 2, y, 4, Black);
                    Put(c, s * 3, y, 4, y == 9 ? Charcoal : Black);
                }
                Put(c, s, 9, 4, Black);
            }
            Put(c, 0, 9, 4, Charcoal);
        }

        /// <summary>
        /// Hangs below its pivot: a 3-wide white strip from y 0 to -7, blue stripes at y -1 and -6,
        /// and two fringe voxels at y -8.
        /// </summary>
        public static void Towel(VoxelGrid t)
        {
            t.Box(-1, -7, 0, 1, 0, 0, White);
            t.Box(-1, -1, 0, 1, -1, 0, TowelBlue);
            t.Box(-1, -6, 0, 1, -6, 0, TowelBlue);
            t.Set(-1, -8, 0, White);
            t.Set(1, -8, 0, White);
        }

        // A long receipt with lines of print down it.
        public static void Receipt(VoxelGrid r)
        {
            // A one-voxel column from y 1 down to -10; (y & 3) == 1 holds at y 1, -3 and -7 in
            // two's complement, so those rows print as ink lines. The bottom curls back toward -z.
            for (int y = 1; y >= -10; y--)
                r.Set(0, y, 0, (y & 3) == 1 ? Ink : Paper);
            r.Set(0, -11, -1, Paper);
            r.Set(0, -11, -2, Ink);
        }

        // A rag stuffed in the bottle, scorched at the lit end.
        public static void Rag(VoxelGrid f)
        {
            // Seven rag voxels around the bottle's top at x 10..11, reaching y 3; the scorched
            // voxel sits on the top row under RagFlameAt.
            Put(f, 10, 2, 2, RagCloth);
            Put(f, 11, 2, 2, RagDirty);
            Put(f, 10, 3, 2, Scorch);
            Put(f, 11, 3, 2, RagCloth);
            Put(f, 10, 2, 3, RagCloth);
            Put(f, 11, 1, 3, RagDirty);
            Put(f, 11, 0, 3, RagCloth);
        }

        // A red lighter with a steel top, on the belt.
        public static void Lighter(VoxelGrid p)
        {
            // Three voxels stacked at x 8, z -5 from y -7 up to -5; Put drops any of them that the
            // shorts or belt already fill.
            Put(p, 8, -7, -5, Red);
            Put(p, 8, -6, -5, Red);
            Put(p, 8, -5, -5, CanSilver);
        }

        /// <summary>
        /// The same half-loop is traced once per side, mirrored: from the back centre (0, 11, -4)
        /// round the shoulder to the front centre (0, 8, 5), two voxels tall, pink and white on the
        /// left and yellow and orange on the right.
        /// </summary>
        public static void Lei(VoxelGrid c)
        {
            Vector3[] pts =
            {
                new Vector3(0f, 11f, -4f), new Vector3(3f, 11f, -4f), new Vector3(5f, 11f, -2f),
                new Vector3(6f, 11f, 0f), new Vector3(5f, 11f, 3f), new Vector3(4f, 10f, 5f),
                new Vector3(2f, 9f, 5f), new Vector3(0f, 8f, 5f),
            };
            for (int s = -1; s <= 1; s += 2)
                Trace(c, pts, s, s < 0 ? Pink : Yellow, s < 0 ? White : Orange, 1, true);
        }

        public static void Umbrella(VoxelGrid u)
        {
            // Pole from y 0 to 5, with the lowest two voxels wood.
            for (int y = 0; y <= 5; y++) u.Set(0, y, 0, y <= 1 ? WoodLight : White);

            for (int y = 6; y <= 8; y++)
            {
                // The canopy narrows over three tiers, radius 3.1, 2.1 and 1, capped by a white
                // tip at y 9.
                float radius = y == 6 ? 3.1f : y == 7 ? 2.1f : 1f;
                for (int x = -3; x <= 3; x++)
                    for (int z = -3; z <= 3; z++)
                    {
                        if (x * x + z * z > radius * radius) continue;
                        // Splits the disc into eight 45 degree sectors, and adding 360 keeps
                        // negative angles positive. Examples: (1, 0) gives 360 / 45 = 8, sector 0,
                        // pink; (1, 1) gives 405 / 45 = 9, sector 1, teal; (1, -1) gives 315 / 45
                        // = 7, teal.
                        int sector = Mathf.FloorToInt(
                            (Mathf.Atan2(z, x) * Mathf.Rad2Deg + 360f) / 45f) % 8;
                        u.Set(x, y, z, (sector & 1) == 0 ? Pink : Teal);
                    }
            }
            u.Set(0, 9, 0, White);
        }

        public static void NeonBoard(VoxelGrid g)
        {
            // Black board on the back at z -6, spanning x -6..6 and y 3..9; the border and letters
            // sit one layer further back at z -7.
            for (int y = 3; y <= 9; y++)
                for (int x = -6; x <= 6; x++)
                    Put(g, x, y, -6, Board);
        }

        public static void NeonBorder(VoxelGrid g, Color glow)
        {
            // Glow frame around the board edge: full rows at y 3 and 9, and columns at x ±6 for y
            // 4..8.
            for (int x = -6; x <= 6; x++)
            {
                Put(g, x, 3, -7, glow);
                Put(g, x, 9, -7, glow);
            }
            for (int y = 4; y <= 8; y++)
            {
                Put(g, -6, y, -7, glow);
                Put(g, 6, y, -7, glow);
            }
        }

        public static void NeonLetter(VoxelGrid g, int i, Color c)
        {
            // Draws letter i of the three-letter string at x -4, 0 or 4; i must be 0..2 or
            // Substring throws. Each letter is called twice, once lit and once dim.
            VoxelDraw.Text(g, "BAR".Substring(i, 1), -4 + 4 * i, 8, -7, c);
        }

        // Leather wristbands studded with broken glass.
        public static void GlassBand(VoxelGrid g, int s, Color edge)
        {
            // Band around each forearm: the loop's z becomes x = s * z and its x becomes z, and
            // only the outline of the 6 by 6 square (z 8 or 13, x -3 or 2) is kept, two rows high.
            for (int y = -4; y <= -3; y++)
                for (int z = 8; z <= 13; z++)
                    for (int x = -3; x <= 2; x++)
                    {
                        if ((z == 8 || z == 13 || x == -3 || x == 2) == false) continue;
                        Put(g, s * z, y, x, y == -4 ? Leather : LeatherDark);
                    }

            int[,] cuts =
            {
                { 14, -3, 0 }, { 14, -4, -2 }, { 11, -4, -4 },
                { 9, -3, -4 }, { 12, -3, 3 }, { 13, -4, 3 },
            };
            for (int i = 0; i < cuts.GetLength(0); i++)
            {
                // Six shards cycle colours by i % 3: the glowing edge colour at i 0 and 3, green
                // at 1 and 4, brown at 2 and 5; their x is mirrored by s like the band.
                Color c = i % 3 == 0 ? edge : i % 3 == 1 ? GlassGreen : GlassBrown;
                Put(g, s * cuts[i, 0], cuts[i, 1], cuts[i, 2], c);
            }
        }

        public static void SixPack(VoxelGrid p)
        {
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 2; col++)
                {
                    // Three rows by two columns of 2 by 2 by 4 cans: x0 is -3, -1 or 1, and the
                    // cans cover z -7..-6 or -9..-8. The checker parity alternates red shades,
                    // each can has a silver top at y -7 and a white band at y -9, and two charcoal
                    // clips sit above at y -6.
                    int x0 = -3 + row * 2;
                    int z0 = -6 - col * 2;
                    Color can = (row + col & 1) == 0 ? CanRed : CanRedDark;
                    for (int y = -10; y <= -7; y++)
                        for (int x = x0; x <= x0 + 1; x++)
                            for (int z = z0 - 1; z <= z0; z++)
                            {
                                Color c = y == -7 ? CanSilver : y == -9 ? White : can;
                                Put(p, x, y, z, c);
                            }
                }
            Put(p, -1, -6, -6, Charcoal);
            Put(p, 0, -6, -6, Charcoal);
        }

        public static void TwelvePack(VoxelGrid p)
        {
            // A solid box at x -3..3, y -12..-7, z -10..-6 with its top and bottom rows in the
            // dark shade; a black handle slot is cut along the top, and the text is drawn on the
            // far face at z -10.
            for (int y = -12; y <= -7; y++)
                for (int x = -3; x <= 3; x++)
                    for (int z = -10; z <= -6; z++)
                        Put(p, x, y, z, y == -7 ? CardboardDark : y == -12 ? CardboardDark : Cardboard);

            p.Box(-1, -7, -8, 1, -7, -8, Black);
            VoxelDraw.Text(p, "12", 0, -8, -10, White);
            Put(p, -1, -6, -6, Charcoal);
            Put(p, 1, -6, -6, Charcoal);
        }

        // Water wings round the upper arms.
        public static void WaterWing(VoxelGrid g, int s)
        {
            for (int y = 5; y <= 7; y++)
            {
                // The middle row y 6 bulges to radius 3.7 and carries the stripe colour; the other
                // rows reach radius 3.
                float thick = y == 6 ? 3.7f : 3f;
                for (int z = 6; z <= 15; z++)
                    for (int x = -5; x <= 4; x++)
                    {
                        // Keeps cells between radius 2 and the row's outer radius from a centre at
                        // z 10.5, x -0.5, which the loop maps to body x = s * 10.5. Example: z 13,
                        // x 0 gives d = 2.55, part of the ring; z 10, x -1 gives d = 0.71, the
                        // hole for the arm.
                        float dz = z - 10.5f;
                        float dx = x + 0.5f;
                        float d = Mathf.Sqrt(dz * dz + dx * dx);
                        if (d < 2f || d > thick) continue;
                        Put(g, s * z, y, x, y == 6 ? WingStripe : WingOrange);
                    }
            }
            Put(g, s * 11, 6, 4, White);
        }

        public static void Broom(VoxelGrid c)
        {
            // Handle at x -8, z -6 from y -4 up to 11, then a 3 by 3 red band at y 12.
            for (int y = -4; y <= 11; y++) Put(c, -8, y, -6, Wood);

            for (int x = -9; x <= -7; x++)
                for (int z = -7; z <= -5; z++)
                    Put(c, x, 12, z, Red);

            for (int y = 13; y <= 17; y++)
            {
                // Bristles spread from half-width 1 at y 13 to 2 above; on the top row, cells
                // where VoxelDraw.H is below 0.4 are skipped, leaving a ragged end.
                int half = y == 13 ? 1 : 2;
                for (int x = -8 - half; x <= -8 + half; x++)
                    for (int z = -7; z <= -5; z++)
                    {
                        if (y == 17 && VoxelDraw.H(x, y, z) < 0.4f) continue;
                        Put(c, x, y, z, (x + z & 1) == 0 ? Straw : StrawDark);
                    }
            }

            // A white tag with red marks on the handle.
            Put(c, -8, 3, -7, Black);
            for (int x = -9; x <= -7; x++)
                for (int y = 1; y <= 2; y++) Put(c, x, y, -7, White);
            Put(c, -9, 2, -8, Red);
            Put(c, -8, 1, -8, Red);
            Put(c, -7, 2, -8, Red);
        }

        // A gold flask on the hip.
        public static void Flask(VoxelGrid p)
        {
            // A 2 by 4 flask on the back at z -6: the top row is charcoal and the x -5 column is
            // dark gold, with a silver cap above at y -5.
            for (int y = -9; y <= -6; y++)
                for (int x = -5; x <= -4; x++)
                    Put(p, x, y, -6, y == -6 ? Charcoal : x == -5 ? GoldDark : Gold);
            Put(p, -4, -5, -6, CanSilver);
        }

        // One flashed gold tooth.
        public static void GoldTooth(VoxelGrid h)
        {
            // Goes one voxel in front of the head at x 1 on the mouth row y 11.
            OnFront(h, 1, 11, Gold);
        }

        public static void Horseshoe(VoxelGrid p)
        {
            // A U of two iron legs at x 5 and 7 joined at the bottom by x 6, y -9, with a darker
            // row at y -8.
            for (int y = -9; y <= -6; y++)
            {
                Put(p, 5, y, -6, y == -8 ? IronDark : Iron);
                Put(p, 7, y, -6, y == -8 ? IronDark : Iron);
            }
            Put(p, 6, -9, -6, Iron);
        }

        // A four-leaf clover on a stem.
        public static void Clover(VoxelGrid c)
        {
            // Stem from y 0 to 5, and a dark centre at (0, 6) with the twelve leaf cells from the
            // table grouped around it in four lobes.
            for (int y = 0; y <= 5; y++) c.Set(0, y, 0, LeafDark);

            int[,] leaf =
            {
                { -1, 8 }, { 1, 8 }, { -2, 7 }, { -1, 7 }, { 1, 7 }, { 2, 7 },
                { -2, 5 }, { -1, 5 }, { 1, 5 }, { 2, 5 }, { -1, 4 }, { 1, 4 },
            };
            for (int i = 0; i < leaf.GetLength(0); i++)
                c.Set(leaf[i, 0], leaf[i, 1], 0, Leaf);
            c.Set(0, 6, 0, LeafDark);
        }

        // A brass knuckle duster.
        public static void Knuckles(VoxelGrid g)
        {
            for (int x = -12; x <= -9; x++)
            {
                Put(g, x, -8, 3, Brass);
                // x % 2 is 0 at -12 and -10 and -1 at the odd values, so the highlight falls on
                // every other finger position.
                Put(g, x, -7, 3, x % 2 == 0 ? BrassHi : Brass);
            }
        }

        // A pool cue across the back with a chalked tip.
        public static void Cue(VoxelGrid c)
        {
            // The butt is two voxels deep (z -6 and -7) for y -3..1, black from y 0; the
            // single-voxel shaft runs from y 2 to 17, ending in a white tip and a blue voxel at y
            // 19.
            for (int y = -3; y <= 1; y++)
            {
                Put(c, 8, y, -6, y >= 0 ? Black : Wood);
                Put(c, 8, y, -7, y >= 0 ? Black : Wood);
            }
            for (int y = 2; y <= 17; y++) Put(c, 8, y, -6, WoodLight);
            Put(c, 8, 18, -6, White);
            Put(c, 8, 19, -6, TowelBlue);
        }

        // A purple bruise high on the face.
        public static void BlackEye(VoxelGrid h)
        {
            // Covers the same face cells as the left aviator lens (x -1..-4, rows 14..16), which
            // is why OnShown and BuildDiveBar hide this renderer while Aviators is worn.
            OnFront(h, -1, 14, Purple);
            OnFront(h, -2, 14, PurpleDark);
            OnFront(h, -3, 14, PurpleDark);
            OnFront(h, -4, 14, Bruise);
            OnFront(h, -4, 15, Purple);
            OnFront(h, -4, 16, Purple);
        }

        // A glowing seven on the cap, filled in gold down to the head.
        public static void Seven(VoxelGrid face, VoxelGrid fill, Color glow)
        {
            // Cells of the seven, rows y 19..22: a five-wide top bar, then a stroke stepping left
            // as it drops.
            int[,] bars =
            {
                { -2, 22 }, { -1, 22 }, { 0, 22 }, { 1, 22 }, { 2, 22 },
                { 1, 21 }, { 2, 21 },
                { 0, 20 }, { 1, 20 },
                { 0, 19 }, { 1, 19 },
            };
            for (int i = 0; i < bars.GetLength(0); i++)
            {
                int x = bars[i, 0];
                int y = bars[i, 1];
                // Back finds the rearmost body cell in the column. The glyph goes on the face grid
                // at z -5, and the fill grid gets gold from z -4 up to just before that cell,
                // closing the gap to the cap. Example: at (0, 22) the dome's rearmost cell is z
                // -1, so the fill covers z -4 to -2; where Back is -4 or more forward, nothing is
                // filled.
                int back = Back(x, y);
                Put(face, x, y, SevenFace, glow);
                for (int z = -4; z < back; z++) Put(fill, x, y, z, Gold);
            }
        }

        // A gold medallion with a red seven on it.
        public static void Medallion(VoxelGrid m)
        {
            for (int y = 6; y <= 8; y++)
                for (int x = -1; x <= 1; x++)
                {
                    // Approximates the belly surface with an ellipse of radii 8.5 by 9 and places
                    // each voxel one in front of it, using Set in the belly's local space.
                    // Example: (0, 6) gives r = 0.556, floor(1 + 8.5 * 0.745) = 7, so z 8. The
                    // jewel cells are the whole top row, (1, 7) and (0, 6).
                    float r = 1f - x / 8.5f * (x / 8.5f) - y / 9f * (y / 9f);
                    int back = Mathf.FloorToInt(1 + 8.5f * Mathf.Sqrt(Mathf.Max(0f, r)));
                    bool jewel = (y == 8 || x == 1 && y == 7 || x == 0 && y == 6);
                    m.Set(x, y, back + 1, jewel ? Red : Gold);
                }
        }

        // Gold shoulder boards with a fringe.
        public static void Epaulettes(VoxelGrid c)
        {
            for (int s = -1; s <= 1; s += 2)
                for (int x = 7; x <= 13; x++)
                    for (int z = -4; z <= 2; z++)
                    {
                        // A disc of radius about 3.05 (d <= 9.3) at y 11 centred over x ±10, z -1:
                        // the red centre where d <= 4.5, ringed by a gold checker. Example: x 10,
                        // z -1 gives d = 0, red; x 13, z -1 gives d = 9, ring.
                        float d = (x - 10f) * (x - 10f) + (z + 1f) * (z + 1f);
                        if (d > 9.3f) continue;
                        Put(c, s * x, 11, z, d > 4.5f
                            ? ((x + z & 1) == 0 ? Gold : GoldDark) : CapRed);
                    }

            for (int s = -1; s <= 1; s += 2)
            {
                Put(c, s * 10, 12, -1, Gold);
                for (int z = -3; z <= 1; z++)
                    for (int y = 8; y <= 10; y++)
                    {
                        // The fringe hangs at x ±13 for y 8..10: the top row is solid and the
                        // lower rows keep only cells where z + y is even, so the strands
                        // alternate.
                        if (y < 10 && (z + y & 1) != 0) continue;
                        Put(c, s * 13, y, z, Gold);
                    }
            }
        }
    }

    /// <summary>
    /// Values 0..16 in declaration order serve as the piece ids passed through KitGear; Build,
    /// Refresh and PieceName all cast between this and int or byte.
    /// </summary>
    public enum Id : byte
    {
        BeerHelmet, PartyCooler, Aviators, BarTab,
        Molotov, HappyHour, NeonSign, GlassBands,
        SixPack, TwelvePack, WaterWings, Broom, Flask, Horseshoe,
        DiveBar, LuckySeven, Legion,
    }

    /// <summary>
    /// Must equal the number of Id members; PieceCount reports it, and Build sends any id past
    /// DiveBar and LuckySeven to the default branch.
    /// </summary>
    const int Count = 17;
    const float CoolerBack = 0.45f;
    /// <summary>
    /// Degrees the lid tilts back at the peak of a slosh.
    /// </summary>
    const float LidOpen = 55f;
    /// <summary>
    /// Minimum seconds between petal bursts from Petals; SparkleEvery does the same for Crit.
    /// </summary>
    const float PetalEvery = 0.12f;
    const float SparkleEvery = 0.15f;
    /// <summary>
    /// A per-second rate: each frame a steady letter starts an outage with chance 0.12 * dt, about
    /// 0.002 at 60 frames per second.
    /// </summary>
    const float NeonBuzz = 0.12f;

    static readonly Color Foam = new Color(1f, 0.97f, 0.85f);
    static readonly Color Ember = new Color(1f, 0.55f, 0.15f);
    static readonly Color Smoke = new Color(0.6f, 0.58f, 0.55f, 0.7f);
    /// <summary>
    /// Petals picks one of these four per burst.
    /// </summary>
    static readonly Color[] PetalColors =
    {
        Art.Pink, Art.Yellow, Art.White, Art.Orange,
    };

    /// <summary>
    /// Null when Kit is not a DrunkUncKit, in which case Refresh wants nothing.
    /// </summary>
    DrunkUncKit kit;

    /// <summary>
    /// Spots and pivots captured by OnInit and the Build methods; each stays null until its piece
    /// is built, and the hooks and Animate check for null before use.
    /// </summary>
    Transform belly;
    Transform beerMouth;
    Transform lidHinge;
    Transform ragFlame;
    Transform dice;
    Transform leiSpot;
    Transform neonSpot;
    Transform bandL;
    Transform bandR;
    Transform sevenSpot;
    /// <summary>
    /// Starts empty rather than null so ShowCooler can loop over it even when OnInit found no
    /// cooler bone.
    /// </summary>
    Renderer[] baseCooler = System.Array.Empty<Renderer>();
    /// <summary>
    /// Three slots, one per neon letter, pairing the lit and dim renderers; neonOff holds each
    /// letter's remaining outage in seconds.
    /// </summary>
    readonly Renderer[] neonLit = new Renderer[3];
    readonly Renderer[] neonDim = new Renderer[3];
    readonly float[] neonOff = new float[3];
    Renderer blackEye;

    /// <summary>
    /// Countdowns in seconds set by the hooks and consumed by Animate; sloshLength is the slosh
    /// duration used to turn sloshTime into 0..1 progress.
    /// </summary>
    float sloshTime;
    float sloshLength;
    float coolerGone;
    float swigTime;
    float foamTimer;
    float emberTimer;
    /// <summary>
    /// Time.time values before which Petals and Crit do nothing.
    /// </summary>
    float petalReady;
    float sparkleReady;

    protected override int PieceCount { get { return Count; } }
    protected override string PieceName(int id) { return ((Id)id).ToString(); }
    protected override string BakePrefix { get { return "Drunk Unc Gear"; } }
    protected override Color ArriveDebris { get { return Art.Gold; } }

    // --- Build ----------------------------------------------------------------------------

    protected override void OnInit()
    {
        // OnInit runs before any Build here, so the base cooler renderers, belly and bottle mouth
        // are known before pieces need them.
        kit = Kit as DrunkUncKit;

        if (rig.Cooler != null)
            baseCooler = rig.Cooler.GetComponentsInChildren<Renderer>(true);

        // Medallion is drawn onto this "Belly" child; when it is missing, LuckySeven is built
        // without the medallion.
        belly = rig.Chest != null ? rig.Chest.Find("Belly") : null;
        if (rig.ElbowR != null)
            beerMouth = ModelKit.Pivot(rig.ElbowR, "Swig",
                Art.M(new Vector3(10.5f, -7f, 3.5f)) - Rest(rig.ElbowR));
    }

    /// <summary>
    /// Overloads taking the typed Id, cast to byte for the base KitGear calls.
    /// </summary>
    void Want(Id id, bool on) { Want((byte)id, on); }
    bool On(Id id) { return On((byte)id); }

    protected override void Refresh()
    {
        // Nothing changes until a kit is present.
        if (kit == null) return;
        UncMode mode = kit.Mode;

        // The helmet and party cooler both follow Cooler mode, so they appear and go together.
        Want(Id.BeerHelmet, mode == UncMode.Cooler);
        Want(Id.PartyCooler, mode == UncMode.Cooler);
        Want(Id.Aviators, mode == UncMode.WildCard);
        Want(Id.BarTab, mode == UncMode.BarTab);

        Want(Id.Molotov, FusionHost.StageOf("drunkunc.bolt") > 0);
        Want(Id.HappyHour, FusionHost.StageOf("drunkunc.aura") > 0);
        Want(Id.NeonSign, FusionHost.StageOf("drunkunc.zap") > 0);
        Want(Id.GlassBands, FusionHost.StageOf("drunkunc.blades") > 0);

        int more = kit.Rank("more");
        // At most one pack shows: rank 1 gives the six pack and rank 2 or more the twelve pack,
        // e.g. rank 3 shows only the twelve.
        Want(Id.SixPack, more == 1);
        Want(Id.TwelvePack, more >= 2);

        Want(Id.WaterWings, kit.Rank("splash") >= 1);
        Want(Id.Broom, kit.Rank("glass") >= 1);
        Want(Id.Flask, kit.Rank("crit") >= 1);
        Want(Id.Horseshoe, kit.Rank("ricochet") >= 1);

        // The three recipe pieces depend only on RecipeOn, not on mode or ranks.
        Want(Id.DiveBar, RecipeOn("drunkunc.divebar"));
        Want(Id.LuckySeven, RecipeOn("drunkunc.luckyseven"));
        Want(Id.Legion, RecipeOn("drunkunc.lastcalllegion"));
    }

    public void Preview(params Id[] ids)
    {
        // PreviewPieces takes ints, so each Id is cast through byte into a new array; an empty
        // call passes an empty array.
        int[] bits = new int[ids.Length];
        for (int i = 0; i < ids.Length; i++) bits[i] = (byte)ids[i];
        PreviewPieces(bits);
    }

    protected override void OnShown(int id, bool on)
    {
        // Called when a piece is shown or hidden. The cooler re-applies ShowCooler so a thrown
        // cooler stays hidden until coolerGone runs out. Aviators and DiveBar both re-check the
        // black eye, so it is hidden whenever Aviators is on, whichever of the two changed.
        switch ((Id)id)
        {
            case Id.PartyCooler: ShowCooler(coolerGone <= 0f); break;
            case Id.Aviators:
            case Id.DiveBar:
                if (blackEye != null) blackEye.enabled = !On(Id.Aviators);
                break;
        }
    }

    protected override Piece Build(int id)
    {
        // One builder per Id; SixPack and TwelvePack share BuildSixPack, and default covers
        // Legion.
        switch ((Id)id)
        {
            case Id.BeerHelmet: return BuildBeerHelmet();
            case Id.PartyCooler: return BuildPartyCooler();
            case Id.Aviators: return BuildAviators();
            case Id.BarTab: return BuildBarTab();
            case Id.Molotov: return BuildMolotov();
            case Id.HappyHour: return BuildHappyHour();
            case Id.NeonSign: return BuildNeonSign();
            case Id.GlassBands: return BuildGlassBands();
            case Id.SixPack: return BuildSixPack(false);
            case Id.TwelvePack: return BuildSixPack(true);
            case Id.WaterWings: return BuildWaterWings();
            case Id.Broom: return BuildBroom();
            case Id.Flask: return BuildFlask();
            case Id.Horseshoe: return BuildHorseshoe();
            case Id.DiveBar: return BuildDiveBar();
            case Id.LuckySeven: return BuildLuckySeven();
            default: return BuildLegion();
        }
    }

    // Hangs a piece on a spring bone so it swings.
    static void Dangle(Transform t, float inertia, float frequency, float damping, float drag,
        float max, float flutter = 0f)
    {
        // Adds a new SpringBone to the pivot on each call; each Build method calls it once per
        // pivot it creates.
        SpringBone bone = t.gameObject.AddComponent<SpringBone>();
        bone.inertia = inertia;
        bone.frequency = frequency;
        bone.damping = damping;
        bone.drag = drag;
        bone.maxAngle = max;
        bone.flutter = flutter;
    }

    /// <summary>
    /// Finds a baked renderer by GameObject name, so it relies on the names given to b.Model inside
    /// the same Build; it returns the first match or null.
    /// </summary>
    static Renderer Named(Piece p, string name)
    {
        foreach (Renderer r in p.Renderers)
            if (r != null && r.gameObject.name == name) return r;
        return null;
    }

    Piece BuildBeerHelmet()
    {
        Builder b = new Builder(this);
        // The helmet is body-space art painted around the cap, so it goes through b.Model on the
        // neck.
        Art.BeerHelmet(b.Model(rig.Neck, "Beer Helmet"));
        Transform spot = b.Pivot(rig.Neck, "Helmet Spot", Art.M(new Vector3(0f, 21.5f, 0f)));
        return b.Bake("Beer Helmet", spot);
    }

    Piece BuildPartyCooler()
    {
        Builder b = new Builder(this);
        // Without a cooler bone an empty piece is still baked, so PieceOf and ShowCooler have a
        // piece to look up.
        if (rig.Cooler == null) return b.Bake("Party Cooler", null);

        Art.PartyCooler(b.Local(rig.Cooler, "Party Cooler"));
        // lidHinge is kept for Animate, which rotates it during a slosh.
        lidHinge = b.LocalPivot(rig.Cooler, "Party Lid", Art.M(Art.LidHinge));
        Art.PartyLid(b.Local(lidHinge, "Party Lid"));

        return b.Bake("Party Cooler", lidHinge);
    }

    Piece BuildAviators()
    {
        Builder b = new Builder(this);
        // The glint colour comes from b.Glow and is passed into Art.Aviators instead of the plain
        // palette colour.
        Color glint = b.Glow(Art.LensGlint);
        Art.Aviators(b.Model(rig.Neck, "Aviators"), glint);

        // The three cards share one tilted fan pivot and each gets its own local pivot turned by
        // CardFan; see CardFan for the angles.
        Transform fan = b.Pivot(rig.Neck, "Cards", Art.M(Art.CardsAt), Art.CardsTilt);
        for (int i = 0; i < 3; i++)
        {
            Transform card = b.LocalPivot(fan, "Card", Vector3.zero,
                new Vector3(0f, 0f, (1 - i) * Art.CardFan));
            Art.Card(b.Local(card, "Card " + i), i);
        }

        // dice is kept so TossDice can throw from it while Aviators is worn.
        dice = b.Pivot(rig.Neck, "Fuzzy Dice", Art.M(Art.DiceAt));
        Dangle(dice, 3.0f, 2.2f, 0.25f, 2f, 40f);
        Art.FuzzyDice(b.Local(dice, "Fuzzy Dice"));

        Transform bridge = b.Pivot(rig.Neck, "Shades Spot", Art.M(new Vector3(0f, 15.5f, 6f)));
        return b.Bake("Aviators", bridge);
    }

    Piece BuildBarTab()
    {
        Builder b = new Builder(this);
        Art.BowTie(b.Model(rig.Chest, "Bow Tie"));

        // Towel and receipt hang from the pelvis on spring bones; the receipt gets a wider swing
        // and a flutter of 8.
        Transform hang = b.Pivot(rig.Pelvis, "Bar Towel", Art.M(Art.TowelAt));
        Dangle(hang, 1.4f, 2.2f, 0.35f, 3f, 30f);
        Art.Towel(b.Local(hang, "Bar Towel"));

        Transform bill = b.Pivot(rig.Pelvis, "Receipt", Art.M(Art.ReceiptAt), Art.ReceiptTilt);
        Dangle(bill, 2.0f, 1.7f, 0.3f, 5f, 55f, 8f);
        Art.Receipt(b.Local(bill, "Receipt"));

        Transform tie = b.Pivot(rig.Chest, "Tie Spot", Art.M(new Vector3(0f, 9.5f, 5f)));
        return b.Bake("Bar Tab", tie);
    }

    Piece BuildMolotov()
    {
        Builder b = new Builder(this);
        Art.Rag(b.Model(rig.ElbowR, "Rag"));
        // The flame is a cube lamp whose base scale (0.05, 0.075, 0.05) matches the one Animate
        // flickers around; its transform is kept for RagTip and Animate.
        ragFlame = b.LampAt(rig.ElbowR, PrimitiveType.Cube, Art.FlameGlow,
            Art.M(Art.RagFlameAt), new Vector3(0.05f, 0.075f, 0.05f), "Rag Flame").transform;

        Art.Lighter(b.Model(rig.Pelvis, "Lighter"));
        return b.Bake("Molotov", ragFlame);
    }

    Piece BuildHappyHour()
    {
        Builder b = new Builder(this);
        Art.Lei(b.Model(rig.Chest, "Lei"));

        Transform brolly = b.Pivot(rig.Neck, "Umbrella", Art.M(Art.UmbrellaAt), Art.UmbrellaTilt);
        Art.Umbrella(b.Local(brolly, "Umbrella"));

        // leiSpot is where Petals spawns.
        leiSpot = b.Pivot(rig.Chest, "Lei Spot", Art.M(new Vector3(0f, 11.5f, 0f)));
        return b.Bake("Happy Hour", leiSpot);
    }

    Piece BuildNeonSign()
    {
        Builder b = new Builder(this);
        Color pink = b.Glow(Art.NeonPink);
        Color blue = b.Glow(Art.NeonBlue);

        Art.NeonBoard(b.Model(rig.Chest, "Neon Board"));
        Art.NeonBorder(b.Model(rig.Chest, "Neon Border"), blue);
        // Each letter is modelled twice under different names, once in glowing pink and once in
        // the dim colour, so Animate can swap between them.
        for (int i = 0; i < 3; i++)
        {
            Art.NeonLetter(b.Model(rig.Chest, "Neon " + i), i, pink);
            Art.NeonLetter(b.Model(rig.Chest, "Neon Dim " + i), i, Art.NeonPinkDim);
        }

        neonSpot = b.Pivot(rig.Chest, "Neon Spot", Art.M(new Vector3(0f, 6.5f, -7.5f)));
        Piece piece = b.Bake("Neon Sign", neonSpot);
        // After Bake the renderers are looked up by name; the dim copies start disabled so every
        // letter first shows lit.
        for (int i = 0; i < 3; i++)
        {
            neonLit[i] = Named(piece, "Neon " + i);
            neonDim[i] = Named(piece, "Neon Dim " + i);
            if (neonDim[i] != null) neonDim[i].enabled = false;
        }
        return piece;
    }

    Piece BuildGlassBands()
    {
        Builder b = new Builder(this);
        Color edge = b.Glow(Art.GlassEdge);
        // Both grids share one name; the s argument, -1 for the left elbow and 1 for the right,
        // mirrors the art.
        Art.GlassBand(b.Model(rig.ElbowL, "Wristband"), -1, edge);
        Art.GlassBand(b.Model(rig.ElbowR, "Wristband"), 1, edge);

        // Both band spots are kept for GlassGlint; only the right one is handed to Bake.
        bandL = b.Pivot(rig.ElbowL, "Band Spot", Art.M(new Vector3(-10.5f, -3f, -0.5f)));
        bandR = b.Pivot(rig.ElbowR, "Band Spot", Art.M(new Vector3(10.5f, -3f, -0.5f)));
        return b.Bake("Glass Bands", bandR);
    }

    Piece BuildSixPack(bool twelve)
    {
        Builder b = new Builder(this);
        // The name and art depend on twelve; the pack spot is the same for both.
        VoxelGrid pack = b.Model(rig.Pelvis, twelve ? "Twelve Pack" : "Six Pack");
        if (twelve) Art.TwelvePack(pack);
        else Art.SixPack(pack);

        Transform rings = b.Pivot(rig.Pelvis, "Pack Spot", Art.M(new Vector3(0f, -8f, -7.5f)));
        return b.Bake(twelve ? "Twelve Pack" : "Six Pack", rings);
    }

    Piece BuildWaterWings()
    {
        Builder b = new Builder(this);
        for (int s = -1; s <= 1; s += 2)
            Art.WaterWing(b.Model(s < 0 ? rig.ShoulderL : rig.ShoulderR, "Water Wing"), s);

        Transform wings = b.Pivot(rig.ShoulderR, "Wing Spot", Art.M(new Vector3(10.5f, 5f, -0.5f)));
        return b.Bake("Water Wings", wings);
    }

    Piece BuildBroom()
    {
        Builder b = new Builder(this);
        Art.Broom(b.Model(rig.Chest, "Broom"));

        Transform shaft = b.Pivot(rig.Chest, "Broom Spot",
            Art.M(new Vector3(-8f, 15.5f, -6f)));
        return b.Bake("Broom", shaft);
    }

    Piece BuildFlask()
    {
        Builder b = new Builder(this);
        Art.Flask(b.Model(rig.Pelvis, "Flask"));
        // The flask piece also carries the gold tooth on the neck, so both show and hide together.
        Art.GoldTooth(b.Model(rig.Neck, "Gold Tooth"));

        Transform flask = b.Pivot(rig.Pelvis, "Flask Spot", Art.M(new Vector3(-4.5f, -7f, -6f)));
        return b.Bake("Flask", flask);
    }

    Piece BuildHorseshoe()
    {
        Builder b = new Builder(this);
        Art.Horseshoe(b.Model(rig.Pelvis, "Horseshoe"));

        // The clover is free-standing art on its own tilted pivot on the neck, while the horseshoe
        // is painted in body space on the pelvis.
        Transform pin = b.Pivot(rig.Neck, "Clover", Art.M(Art.CloverAt), Art.CloverTilt);
        Art.Clover(b.Local(pin, "Clover"));

        Transform spot = b.Pivot(rig.Pelvis, "Horseshoe Spot", Art.M(new Vector3(6f, -7f, -6f)));
        return b.Bake("Horseshoe", spot);
    }

    Piece BuildDiveBar()
    {
        Builder b = new Builder(this);
        Art.Knuckles(b.Model(rig.ElbowL, "Brass Knuckles"));
        Art.Cue(b.Model(rig.Chest, "Pool Cue"));
        Art.BlackEye(b.Model(rig.Neck, "Black Eye"));

        Transform rack = b.Pivot(rig.Chest, "Cue Spot", Art.M(new Vector3(8f, 14f, -6f)));
        Piece piece = b.Bake("Dive Bar", rack);
        // The black eye renderer is looked up after Bake and hidden at once if Aviators is already
        // on, since OnShown may not run for it until later.
        blackEye = Named(piece, "Black Eye");
        if (blackEye != null) blackEye.enabled = !On(Id.Aviators);
        return piece;
    }

    Piece BuildLuckySeven()
    {
        Builder b = new Builder(this);
        Color glow = b.Glow(Art.SevenGlow);
        // The glyph and its gold fill go in two separate neck grids, and only the glyph gets the
        // glow colour.
        Art.Seven(b.Model(rig.Neck, "Seven"), b.Model(rig.Neck, "Seven Fill"), glow);
        // The medallion is skipped when OnInit found no belly.
        if (belly != null) Art.Medallion(b.Local(belly, "Medallion"));

        sevenSpot = b.Pivot(rig.Neck, "Seven Spot", Art.M(new Vector3(0f, 21f, -5.5f)));
        return b.Bake("Lucky Seven", sevenSpot);
    }

    Piece BuildLegion()
    {
        Builder b = new Builder(this);
        Art.Epaulettes(b.Model(rig.Chest, "Epaulettes"));

        Transform boards = b.Pivot(rig.Chest, "Epaulette Spot",
            Art.M(new Vector3(10f, 11.5f, -1f)));
        return b.Bake("Legion", boards);
    }

    // --- Move hooks -----------------------------------------------------------------------

    public Vector3 CoolerMouth
    {
        get
        {
            // A point 0.08 above the cooler bone, where the slosh foam spawns; without a rig or
            // cooler it falls back to the gear's own position.
            return rig != null && rig.Cooler != null
                ? rig.Cooler.position + Vector3.up * 0.08f
                : transform.position;
        }
    }

    // Sloshes the cooler: the lid pops open and foam spills out.
    public void SloshCooler(float seconds)
    {
        // Only lengthens a slosh. The length is reset to what remains, at least 0.1, so progress
        // restarts from zero: calling with 0.1 while 0.3 remains keeps 0.3 but restarts the lid
        // bump over those 0.3 seconds.
        sloshTime = Mathf.Max(sloshTime, seconds);
        sloshLength = Mathf.Max(0.1f, sloshTime);
    }

    // Hides the cooler for a moment; it comes back on its own.
    public void ThrowCooler()
    {
        // Hidden for 0.45 seconds; Animate counts this down and brings the cooler back with a
        // smoke puff.
        coolerGone = 0.45f;
        ShowCooler(false);
    }

    void ShowCooler(bool show)
    {
        // The base cooler renderers show only when the party cooler is off, since the party piece
        // replaces them; the party piece's own renderers follow show.
        bool party = On(Id.PartyCooler);
        foreach (Renderer r in baseCooler)
            if (r != null) r.enabled = show && !party;

        Piece c = PieceOf((byte)Id.PartyCooler);
        if (c != null)
            foreach (Renderer r in c.Renderers)
                if (r != null) r.enabled = show;
    }

    // Throws two dice from the fuzzy dice, landing either side of the spot.
    public void TossDice(Vector3 land, float flight)
    {
        // Throws from the fuzzy dice only while Aviators is worn, otherwise from 0.2 above the
        // gear.
        Vector3 from = dice != null && On(Id.Aviators) ? dice.position : transform.position + Vector3.up * 0.2f;
        // away is horizontal and perpendicular to the throw; for a throw along +z it is +x. When
        // that is nearly zero, e.g. with land straight above or below the start, it falls back to
        // Vector3.right.
        Vector3 away = Vector3.Cross(Vector3.up, land - from);
        away.y = 0f;
        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.right;
        // The first die lands 0.35 to one side. The second starts 0.1 higher, lands 0.3 to the
        // other side and 0.4 further along the throw, and flies 15% longer, so the two do not
        // overlap.
        TossedDie.Toss(from, land + away * 0.35f, flight);
        TossedDie.Toss(from + Vector3.up * 0.1f, land - away * 0.3f + (land - from).normalized * 0.4f, flight * 1.15f);
    }

    public void Swig(float seconds)
    {
        // Extends the swig but never shortens it.
        swigTime = Mathf.Max(swigTime, seconds);
    }

    // The tip of the lit rag, if the rag is worn.
    public bool RagTip(out Vector3 at)
    {
        // at is zero when there is no flame; the result is true only when the flame exists and the
        // Molotov piece is on.
        at = ragFlame != null ? ragFlame.position : Vector3.zero;
        return ragFlame != null && On(Id.Molotov);
    }

    // A short pink arc from the sign to a target.
    public void NeonArc(Vector3 to)
    {
        // Needs the sign built and shown.
        if (neonSpot == null || !On(Id.NeonSign)) return;
        ZapArc.Play(neonSpot.position, to, Art.NeonPink, 0.16f, 0.06f);
        // Each letter drops out for 0.03 to 0.12 seconds after an arc; Max keeps any longer outage
        // already running.
        for (int i = 0; i < 3; i++)
            neonOff[i] = Mathf.Max(neonOff[i], Random.Range(0.03f, 0.12f));
    }

    public void Petals()
    {
        // Rate-limited to one burst per PetalEvery.
        if (leiSpot == null || !On(Id.HappyHour) || Time.time < petalReady) return;
        petalReady = Time.time + PetalEvery;

        Vector3 at = leiSpot.position + new Vector3(Random.Range(-0.2f, 0.2f), 0f, Random.Range(-0.2f, 0.2f));
        // One debris particle in a random petal colour within 0.2 of the lei spot horizontally;
        // the int Random.Range excludes its upper bound, so the index is 0..3.
        Fx.Burst(FxKind.Debris, at, PetalColors[Random.Range(0, PetalColors.Length)], 1, 1.2f, 0.07f, 0.9f, 0.05f);
    }

    // A quick glint off the glass on the wristbands.
    public void GlassGlint()
    {
        // Not rate-limited: each call bursts four sparks at every band spot that exists.
        if (!On(Id.GlassBands)) return;
        foreach (Transform band in new[] { bandL, bandR })
            if (band != null)
                Fx.Burst(FxKind.Spark, band.position, Art.GlassEdge, 4, 2.5f, 0.07f, 0.3f, 0.06f);
    }

    // The seven sparkles on a crit.
    public void Crit()
    {
        // Rate-limited to one sparkle per SparkleEvery while the seven is shown.
        if (sevenSpot == null || !On(Id.LuckySeven) || Time.time < sparkleReady) return;
        sparkleReady = Time.time + SparkleEvery;
        Fx.Burst(FxKind.Spark, sevenSpot.position, Art.SevenGlow, 5, 2.5f, 0.07f, 0.35f, 0.1f);
    }

    // --- Procedural motion ----------------------------------------------------------------

    protected override void Animate(float dt)
    {
        float now = Time.time;

        // Molotov: the flame flickers in height and throws embers.
        if (ragFlame != null && On(Id.Molotov))
        {
            // Only the height flickers, between 0.65 and 1.35 times 0.075, i.e. about 0.049 to
            // 0.101.
            ragFlame.localScale = new Vector3(0.05f, 0.075f * Random.Range(0.65f, 1.35f), 0.05f);
            emberTimer -= dt;
            if (emberTimer <= 0f)
            {
                // Embers come at random gaps of 0.06 to 0.16 seconds.
                emberTimer = Random.Range(0.06f, 0.16f);
                Fx.Burst(FxKind.Spark, ragFlame.position, Ember, 1, 1f, 0.05f, 0.4f, 0.02f);
            }
        }

        // Neon sign: letters flicker out now and then.
        if (On(Id.NeonSign))
            for (int i = 0; i < 3; i++)
            {
                // A letter in an outage counts it down; otherwise it may start a new outage of
                // 0.06 to 0.45 seconds at the NeonBuzz rate.
                if (neonOff[i] > 0f) neonOff[i] -= dt;
                else if (Random.value < NeonBuzz * dt) neonOff[i] = Random.Range(0.06f, 0.45f);

                // During an outage the letter still flashes lit in one of every four 1/23-second
                // slots, offset by i so the letters differ. Example: at now = 1.0, letter 1 gives
                // (23 + 1) & 3 = 0 and is lit.
                bool lit = neonOff[i] <= 0f || ((int)(now * 23f) + i & 3) == 0;
                // The lit and dim renderers are always set opposite, so exactly one copy of each
                // letter shows.
                if (neonLit[i] != null) neonLit[i].enabled = lit;
                if (neonDim[i] != null) neonDim[i].enabled = !lit;
            }

        // A slosh pops the lid and foams over.
        if (sloshTime > 0f)
        {
            sloshTime -= dt;
            // k runs from 0 to 1 over the slosh; the lid angle follows ProcAnim.Bump(k) times
            // LidOpen, tilting back about x.
            float k = 1f - Mathf.Clamp01(sloshTime / sloshLength);
            if (lidHinge != null)
                lidHinge.localRotation = Quaternion.Euler(-LidOpen * ProcAnim.Bump(k), 0f, 0f);

            // foamTimer is shared with the swig branch below, so when both run in one frame it is
            // counted down twice.
            foamTimer -= dt;
            if (foamTimer <= 0f)
            {
                foamTimer = 0.05f;
                Fx.Burst(FxKind.Puff, CoolerMouth, Foam, 2, 1.6f, 0.18f, 0.4f, 0.08f);
            }
            // The lid is snapped shut on the frame the slosh ends.
            if (sloshTime <= 0f && lidHinge != null) lidHinge.localRotation = Quaternion.identity;
        }

        // The cooler comes back after a beat, in a puff of smoke.
        if (coolerGone > 0f)
        {
            coolerGone -= dt;
            // With no cooler bone the countdown ends without showing anything or puffing smoke.
            if (coolerGone <= 0f && rig.Cooler != null)
            {
                ShowCooler(true);
                Fx.Burst(FxKind.Puff, rig.Cooler.position + Vector3.down * 0.2f, Smoke, 4, 1.2f, 0.22f, 0.35f, 0.12f);
            }
        }

        // A swig: foam at the bottle's mouth.
        if (swigTime > 0f)
        {
            swigTime -= dt;
            foamTimer -= dt;
            // Foam comes every 0.08 seconds while the swig lasts; without a bottle-mouth pivot the
            // timers still run but nothing spawns.
            if (foamTimer <= 0f && beerMouth != null)
            {
                foamTimer = 0.08f;
                Fx.Burst(FxKind.Puff, beerMouth.position, Foam, 1, 0.8f, 0.1f,
                    0.35f, 0.02f);
            }
        }
    }
}
}
