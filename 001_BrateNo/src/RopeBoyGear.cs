/*
 * Builds the voxel outfit pieces worn by a rope character's rig and drives their effects. Refresh
 * picks which of the 17 pieces should show from the kit's rope mode, fusion stages, upgrade ranks
 * and unlocked recipes. Build sends each id to a builder that draws voxels on models parented to
 * rig bones and bakes them around a pivot. Several builders keep transforms in fields (loop,
 * clamps, muzzle, hook, torch flame, spare weights), which the public queries and Animate then
 * read. Those queries answer false until their piece is built and on. Refresh does nothing while
 * the kit is null, and the cape parts of two skins are skipped when no cape was found.
 */
using UnityEngine;

namespace BrateNo
{
    // Rope Boy dresses up at the armory.
    //
    // Mode hats: HARD HAT with a wrecking ball (wrecking), SPIDER EYES with
    // cradle strands between the hands (web), COWBOY hat with LARIAT and
    // spurs (lasso).
    // Fusions: FLARE LAUNCHER (bolt), SLACK LOOP (aura), JUMPER CABLES
    // (zap), CHAIN BELT around his waist (blades).
    // Riggings: ANKLE WEIGHTS (heavy), WRIST WEIGHTS (heavy II), NERD
    // GLASSES (physics), WINGED SNEAKERS (fast), a ROPE COIL slung over the
    // chest (reach).
    // Market skins: SPARE WEIGHT (extra, x2 = a second weight), ARC WELDER
    // (ropeboy.arcwelder), HELLRAISER devil tail and flaming cape hem
    // (ropeboy.hellraiser), SPIDER COURT web and legs (ropeboy.spidercourt).
    public partial class RopeBoyGear : KitGear
    {
        /// <summary>
        /// The byte value of each member is the integer id used by Build, PieceName, Want and On,
        /// so the member order is the id order.
        /// </summary>
        public enum Id : byte
        {
            HardHat, Cradle, Cowboy, FlareLauncher, SlackLoop,
            JumperCables, ChainBelt, AnkleWeights, WristWeights,
            NerdGlasses, WingedSneakers, RopeCoil,
            SpareWeight, SpareWeight2, ArcWelder, Hellraiser, SpiderCourt
        }

        /// <summary>
        /// Must match the number of Id members (17), because PieceCount reports it as the range of
        /// valid ids.
        /// </summary>
        const int Count = 17;
        RopeBoyKit kit;
        /// <summary>
        /// Starts empty so the loop in OnShown does nothing on a rig without a weight.
        /// </summary>
        Renderer[] baseWeight = System.Array.Empty<Renderer>();

        /// <summary>
        /// Found once in OnInit. When it is null, the hem flames and the web are not drawn and
        /// their effects are skipped.
        /// </summary>
        Transform cape;
        Transform loop;
        /// <summary>
        /// Index 0 is the left clamp and index 1 the right; both are filled by BuildJumperCables.
        /// </summary>
        readonly Transform[] clamps = new Transform[2];
        Transform flareMuzzle;
        Transform chainHook;
        Transform torchFlame;
        Transform spareA, spareB;
        /// <summary>
        /// loopAngle collects the spin in degrees and stays in 0..360. loopPulse goes from 1 back
        /// to 0 after each PulseLoop.
        /// </summary>
        float loopAngle, loopPulse;
        /// <summary>
        /// Countdowns in seconds. Animate waits until one reaches zero, then plays an effect and
        /// draws a new random wait.
        /// </summary>
        float clampTimer, weldTimer, emberTimer;

        /// <summary>
        /// Palette shared by every builder and effect below.
        /// </summary>
        static readonly Color Rope = VoxelDraw.Hex(0xD6B272);
        static readonly Color RopeDark = VoxelDraw.Hex(0x9C7A40);
        static readonly Color Steel = VoxelDraw.Hex(0xA4AAB2);
        static readonly Color SteelDark = VoxelDraw.Hex(0x5C626B);
        static readonly Color Mask = VoxelDraw.Hex(0x17171C);
        static readonly Color Briefs = VoxelDraw.Hex(0xFFD21F);
        static readonly Color Strap = VoxelDraw.Hex(0xFF7A14);
        static readonly Color White = VoxelDraw.Hex(0xF4F4F0);
        static readonly Color HatYellow = VoxelDraw.Hex(0xFFC21A);
        static readonly Color HatYellowDark = VoxelDraw.Hex(0xC8901A);
        static readonly Color Iron = VoxelDraw.Hex(0x3A3A40);
        static readonly Color IronDark = VoxelDraw.Hex(0x26262B);
        static readonly Color Chain = VoxelDraw.Hex(0x7A7E86);
        static readonly Color ChainDark = VoxelDraw.Hex(0x4E5258);
        static readonly Color Brass = VoxelDraw.Hex(0xC9A13B);
        static readonly Color Copper = VoxelDraw.Hex(0xB8642E);
        static readonly Color Tan = VoxelDraw.Hex(0xB07A3C);
        static readonly Color TanDark = VoxelDraw.Hex(0x7E5226);
        static readonly Color HatBand = VoxelDraw.Hex(0x5A2418);
        static readonly Color Leather = VoxelDraw.Hex(0x7A4A28);
        static readonly Color LeatherDark = VoxelDraw.Hex(0x553018);
        static readonly Color Orange = VoxelDraw.Hex(0xF07F1E);
        static readonly Color Red = VoxelDraw.Hex(0xC8282E);
        static readonly Color Black = VoxelDraw.Hex(0x1E1E22);
        static readonly Color Gold = VoxelDraw.Hex(0xE0B23C);
        static readonly Color Wood = VoxelDraw.Hex(0x8C6234);
        static readonly Color Sand = VoxelDraw.Hex(0x3A64B0);
        static readonly Color SandDark = VoxelDraw.Hex(0x2A4A84);
        static readonly Color Devil = VoxelDraw.Hex(0xB8201C);
        static readonly Color DevilDark = VoxelDraw.Hex(0x7A1410);
        static readonly Color Silk = VoxelDraw.Hex(0xE6EAF0);
        static readonly Color Flame1 = VoxelDraw.Hex(0xFF4A12);
        static readonly Color Flame2 = VoxelDraw.Hex(0xFF9A1A);
        static readonly Color Flame3 = VoxelDraw.Hex(0xFFE04A);
        static readonly Color LampGlow = VoxelDraw.Hex(0xFFF2B8);
        static readonly Color EyeGlow = VoxelDraw.Hex(0xFF2A1A);
        static readonly Color FlareGlow = VoxelDraw.Hex(0xFF5A2A);
        static readonly Color LensGlow = VoxelDraw.Hex(0xCFEFFF);
        static readonly Color TorchGlow = VoxelDraw.Hex(0x6FB8FF);
        /// <summary>
        /// Spark is also the colour of the welder's arcs in Animate.
        /// </summary>
        static readonly Color Ember = new Color(1f, 0.55f, 0.15f);
        static readonly Color Spark = new Color(0.55f, 0.85f, 1f);

        protected override int PieceCount => Count;
        /// <summary>
        /// Casts the id back to Id, so each piece is named after its enum member.
        /// </summary>
        protected override string PieceName(int id) => ((Id)id).ToString();
        protected override string BakePrefix => "Rope Boy Gear";
        protected override Color ArriveDebris => Rope;

        protected override void OnInit()
        {
            // The as cast gives null for any other kit type, and Refresh then returns at once.
            kit = Kit as RopeBoyKit;
            // Passing true also collects renderers on inactive children, so OnShown can switch
            // them all.
            if (rig.Weight != null) baseWeight = rig.Weight.GetComponentsInChildren<Renderer>(true);
            // Find checks only the chest's direct children for one named "Cape".
            cape = rig.Chest != null ? rig.Chest.Find("Cape") : null;
        }

        /// <summary>
        /// Byte adapters, so the code below can pass Id values to the base-class methods.
        /// </summary>
        void Want(Id id, bool on) => Want((byte)id, on);
        bool On(Id id) => On((byte)id);

        protected override void Refresh()
        {
            if (kit == null) return;
            var mode = kit.Mode;
            // Each hat compares against a different mode, so at most one of the three is wanted at
            // a time.
            Want(Id.HardHat, mode == RopeMode.Wrecking);
            Want(Id.Cradle, mode == RopeMode.Web);
            Want(Id.Cowboy, mode == RopeMode.Lasso);
            // Any fusion stage above zero shows the piece; higher stages change only the loop's
            // spin speed in Animate.
            Want(Id.FlareLauncher, FusionHost.StageOf("ropeboy.bolt") > 0);
            Want(Id.SlackLoop, FusionHost.StageOf("ropeboy.aura") > 0);
            Want(Id.JumperCables, FusionHost.StageOf("ropeboy.zap") > 0);
            Want(Id.ChainBelt, FusionHost.StageOf("ropeboy.blades") > 0);
            // The heavy rank controls two pieces and also the size of the spare weights below.
            int heavy = kit.Rank("heavy");
            int extra = kit.Rank("extra");
            Want(Id.AnkleWeights, heavy >= 1);
            Want(Id.WristWeights, heavy >= 2);
            Want(Id.NerdGlasses, kit.Rank("physics") >= 1);
            Want(Id.WingedSneakers, kit.Rank("fast") >= 1);
            Want(Id.RopeCoil, kit.Rank("reach") >= 1);
            Want(Id.SpareWeight, extra >= 1);
            Want(Id.SpareWeight2, extra >= 2);
            Want(Id.ArcWelder, RecipeOn("ropeboy.arcwelder"));
            Want(Id.Hellraiser, RecipeOn("ropeboy.hellraiser"));
            Want(Id.SpiderCourt, RecipeOn("ropeboy.spidercourt"));
            // With heavy 0 the scale is 1; with heavy 2 it is 1.6, and spareB gets 1.28. It only
            // applies once those transforms exist, and is set again on every Refresh.
            var size = Vector3.one * (1f + 0.3f * heavy);
            if (spareA != null) spareA.localScale = size;
            if (spareB != null) spareB.localScale = size * 0.8f;
        }

        /// <summary>
        /// Turns the enum ids into the plain ints that PreviewPieces takes.
        /// </summary>
        public void Preview(params Id[] ids)
        {
            var a = new int[ids.Length];
            for (int i = 0; i < ids.Length; i++) a[i] = (byte)ids[i];
            PreviewPieces(a);
        }

        protected override void OnShown(int id, bool on)
        {
            // Every other piece leaves the base weight alone. Hiding the hard hat turns the base
            // weight's renderers back on.
            if ((Id)id == Id.HardHat)
            {
                // The wrecking ball stands in for the base weight.
                foreach (var r in baseWeight) if (r != null) r.enabled = !on;
            }
        }

        protected override Piece Build(int id)
        {
            // The discard arm catches SpiderCourt and any id not listed, so an out-of-range id
            // builds the spider skin.
            return (Id)id switch
            {
                Id.HardHat => BuildHardHat(),
                Id.Cradle => BuildCradle(),
                Id.Cowboy => BuildCowboy(),
                Id.FlareLauncher => BuildFlareLauncher(),
                Id.SlackLoop => BuildSlackLoop(),
                Id.JumperCables => BuildJumperCables(),
                Id.ChainBelt => BuildChainBelt(),
                Id.AnkleWeights => BuildAnkleWeights(),
                Id.WristWeights => BuildWristWeights(),
                Id.NerdGlasses => BuildNerdGlasses(),
                Id.WingedSneakers => BuildWingedSneakers(),
                Id.RopeCoil => BuildRopeCoil(),
                Id.SpareWeight => BuildSpareWeight(false),
                Id.SpareWeight2 => BuildSpareWeight(true),
                Id.ArcWelder => BuildArcWelder(),
                Id.Hellraiser => BuildHellraiser(),
                _ => BuildSpiderCourt(),
            };
        }

        // --- Shared silhouettes --------------------------------------------

        // A rounded-crown front profile over a slightly heavy face.
        static int HeadFront(int x, int y)
        {
            // Gives the z of the face surface at (x, y). It is an ellipse with radius 5 in x and
            // 5.4 in y, centred on row 15. At x=0, y=15 it gives 5; at x=3 it gives
            // floor(5*0.8)=4. Outside the ellipse it returns 0.
            float hx = x / 5f, hy = (y - 15f) / 5.4f;
            float inner = 1f - hx * hx - hy * hy;
            int zf = inner > 0f ? Mathf.FloorToInt(5f * Mathf.Sqrt(inner)) : 0;
            // The brow sits one row higher on the positive-x side (16) than on the negative side
            // (15); the glasses' lens rows follow this offset.
            int brow = x > 0 ? 16 : 15;
            if (y >= brow && y <= brow + 2)
            {
                // Across the three brow rows, a wider ellipse can push the surface out. At x=0,
                // y=16 the head gives 4, but the brow gives floor(5.7*0.9965)=5.
                float fx = x / 5.7f, fy = (y - 15.5f) / 6f;
                float fd = 1f - fx * fx - fy * fy;
                if (fd > 0f) zf = Mathf.Max(zf, Mathf.FloorToInt(5.7f * Mathf.Sqrt(fd)));
            }
            return zf;
        }

        // A pendulum dangle with tuned lag: inertia, a spring frequency,
        // damping, air drag and a maximum swing angle.
        static void Dangle(Transform t, float inertia, float frequency,
            float damping, float drag, float max)
        {
            // Each call adds a new SpringBone to the transform and sets all five tuning values on
            // it.
            var s = t.gameObject.AddComponent<SpringBone>();
            s.inertia = inertia;
            s.frequency = frequency;
            s.damping = damping;
            s.drag = drag;
            s.maxAngle = max;
        }

        // A bulge-shaped chest front: slim to the bare block at the ribs,
        // waist in, fat pecs. Shared by every chest-mounted rope and weight.
        static int ChestFront(int x, int y)
        {
            int ax = Mathf.Abs(x);
            // -99 means there is no chest at this (x, y). Every caller checks for a value above
            // -99 before it sets a voxel.
            int zf = -99;
            // Base slab covering |x|<=5 and rows -5..8 at depth 3, and 2 on the edge columns. Row
            // 9 is narrower.
            if (ax <= 5 && y >= -5 && y <= 8) zf = ax == 5 ? 2 : 3;
            if (ax <= 4 && y == 9) zf = ax <= 2 ? 3 : 2;
            // At x=0, y=-2 the pecs give floor(4*sqrt(1.05))=4, which is more than the slab's 3.
            if (ax <= 6 && y >= -4 && y <= -1)
                // Pecs: a round bump drawn from simple math.
                zf = Mathf.Max(zf, Mathf.FloorToInt(4f * Mathf.Sqrt(Mathf.Max(0f, 1.05f - x * x / 36f))));
            // A diamond of radius 3 centred on (0, 5) lifts the middle of the chest to 4. At (0,
            // 5) the result is 4 instead of 3.
            if (y >= 2 && (ax + Mathf.Abs(y - 5) <= 3)) zf = Mathf.Max(zf, 4);
            // The columns at |x|=4 are raised to 4, and to 5 on rows 3 and 4. At (4, 3) the result
            // is 5.
            if (ax == 4 && y >= -1 && y <= 9) zf = Mathf.Max(zf, y == 3 || y == 4 ? 5 : 4);
            if ((x == 0 && y == 9) || (ax == 1 && y == 8)) zf = Mathf.Max(zf, 4);
            return zf;
        }

        // Twisted-rope striping: every third voxel in the strand colour.
        static Color Twist(int x, int y, int z)
        {
            // Adding 99 keeps the sum positive for coordinates near the grid, so the remainder is
            // 0, 1 or 2. One residue in three gets RopeDark and the other two get Rope.
            return (x + y + z + 99) % 3 != 0 ? Rope : RopeDark;
        }

        // Half a rope on the skin from grid point to grid point, stepping
        // along each segment so diagonal runs have no gaps. One +z lift puts
        // it over the shirt (+2 makes it a sash).
        static void ChestRope(VoxelGrid g, Vector2 from, Vector2 to, int lift = 1)
        {
            // Three samples per grid unit keep the rounded points from skipping cells. From (4,8)
            // to (-4,-2) the distance is about 12.81, so ceil(38.4)=39 steps give 40 samples.
            int steps = Mathf.CeilToInt(Vector2.Distance(from, to) * 3f);
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector2.Lerp(from, to, i / (float)steps);
                int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y);
                int zf = ChestFront(x, y);
                // Points off the chest are skipped. The twist colour uses the surface depth, not
                // the lifted depth, so the striping does not change with lift.
                if (zf > -99) g.Set(x, y, zf + lift, Twist(x, y, zf));
            }
        }

        // Half a lariat over one shoulder, behind at the neck and down in
        // front. Drawn by setting so the strand conforms to the chest.
        static void OverShoulder(VoxelGrid g, int sx)
        {
            // sx chooses the shoulder, at x=±6. The strand runs along z from -3 to 4 on row 10 and
            // rises to row 11 where |k|<=1, which makes the arch.
            int top = sx * 6;
            for (int k = -3; k <= 4; k++)
            {
                int y = Mathf.Abs(k) <= 1 ? 11 : 10;
                g.Set(top, y, k, Twist(top, y, k));
            }
            // One voxel on the chest front at x=±5 joins the shoulder strand to whatever ChestRope
            // draws from (±4, 8).
            g.Set(sx * 5, 9, 4, Rope);
        }

        // A blocky steel weight: every spare weight goes here.
        static void SteelWeight(VoxelGrid w)
        {
            // The body spans -2..2 on rows -2..1, with a narrower knob on row 2. The bottom row
            // and the middle band on row 0 are drawn darker.
            VoxelDraw.Prism(w, -2, -2, -2, 2, 1, 2, Steel);
            w.Box(-1, 2, -1, 1, 2, 1, Steel);
            w.Box(-2, -2, -2, 2, -2, 2, SteelDark);
            w.Box(-2, 0, -2, 2, 0, 2, VoxelDraw.Shade(Steel, -2));
        }

        // --- Mode hats ------------------------------------------------------

        Piece BuildHardHat()
        {
            var b = new Builder(this);
            var lamp = b.Glow(LampGlow);
            var A = b.Model(rig.Neck, "Hard Hat");
            // The dome's radius at each row is 6.4*sqrt(1-((y-17)/6.2)^2). That is about 6.1 on
            // row 19 and narrows to about 1.6 on row 23.
            for (int y = 19; y <= 23; y++)
            {
                float hy = (y - 17f) / 6.2f;
                VoxelDraw.CylY(A, 0f, -0.4f, 6.4f * Mathf.Sqrt(1f - hy * hy), y, y, HatYellow, -1);
            }
            VoxelDraw.CylY(A, 0f, -0.4f, 7.6f, 19, 19, HatYellowDark, 6.2f); // brim lip
            A.Box(-4, 19, 7, 4, 19, 8, HatYellowDark); // back over the nape
            A.Box(0, 23, -4, 0, 23, 3, HatYellowDark); // centre crease
            A.Box(0, 24, -2, 0, 24, 2, HatYellowDark);
            A.Box(-6, 20, -1, -6, 20, 1, Orange); // sweatband ears
            A.Box(6, 20, -1, 6, 20, 1, Orange);
            A.Box(-1, 20, 5, 1, 21, 6, Iron); // D-ring at the nape
            // Mining headlamp centred over the brim.
            b.LampAt(rig.Neck, PrimitiveType.Cube, lamp, new Vector3(0f, 0.84f, 0.265f),
                new Vector3(0.07f, 0.05f, 0.012f), "Headlamp");
            // The pivot that the finished piece is baked around.
            var pivot = b.Pivot(rig.Neck, "Hat Spot", new Vector3(0, 0.86f, 0));

            // Chain links wrapped around the right forearm.
            var C = b.Model(rig.ElbowR, "Wrist Chain");
            // Note the axis swap in the Set call: the loop's y runs along the forearm's x, and sx
            // gives the two link rows at ±1.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int y = 5; y <= 10; y++)
                    for (int z = -3; z <= 2; z++)
                    {
                        // Keeps only the border of the 6x6 rectangle in the y-z plane. The parity
                        // test reads (y+z)&1, because + binds tighter than &.
                        if (y != 5 && y != 10 && z != -3 && z != 2) continue; // hollow link
                        C.Set(y, sx, z, (y + z & 1) == 0 ? Chain : ChainDark);
                    }
            // A few links drooping off the end.
            C.Set(11, -2, 0, ChainDark);
            C.Set(11, -3, 1, Chain);
            C.Set(11, -4, 1, ChainDark);

            // The ball at the end of it.
            if (rig.Weight != null)
            {
                var ball = b.Local(rig.Weight, "Wrecking Ball");
                ball.Ellipsoid(0, 0, 0, 3.2f, 3.2f, 3.2f, Iron);
                VoxelDraw.Speckle(ball, -4, -4, -4, 4, 4, 4, IronDark, 0.25f, 3);
                // Studs at distance 4 and 5 along ±x, ±z and -y. The +y direction gets none.
                for (int i = 4; i <= 5; i++)
                {
                    ball.Set(i, 0, 0, Steel);
                    ball.Set(-i, 0, 0, Steel);
                    ball.Set(0, 0, i, Steel);
                    ball.Set(0, 0, -i, Steel);
                    ball.Set(0, -i, 0, Steel);
                }
                // Eight more studs at the (±2, ±2, ±2) corners.
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    { ball.Set(sx * 2, 2, sz * 2, Steel); ball.Set(sx * 2, -2, sz * 2, Steel); }
            }

            return b.Bake("Hard Hat", pivot);
        }

        Piece BuildCradle()
        {
            var b = new Builder(this);
            var eyes = b.Glow(EyeGlow);

            // Six glowing spider eyes on the face.
            var A = b.Model(rig.Neck, "Spider Eyes");
            // Six eyes, three per side, each set one voxel in front of the HeadFront surface at
            // its socket.
            int[] socket = { -4, 17, -1, 17, -1, 15, 1, 18, 4, 18, 1, 16 }; // (x, y) pairs
            for (int i = 0; i < socket.Length; i += 2)
            {
                int x = socket[i], y = socket[i + 1];
                A.Set(x, y, HeadFront(x, y) + 1, eyes);
            }

            // Spool of rope on the left hip.
            var D = b.Model(rig.HipL, "Spool");
            VoxelDraw.CylX(D, -13f, 0, 1.6f, -9, -7, Rope, -1);
            VoxelDraw.CylX(D, -13f, 0, 2.3f, -9, -9, Wood, -1);
            VoxelDraw.CylX(D, -13f, 0, 2.3f, -7, -7, Wood, -1);
            D.Box(-6, -13, 0, -6, -13, 0, Steel); // dispenser nozzle
            VoxelDraw.Speckle(D, -9, -15, -2, -7, -11, 2, RopeDark, 0.3f, 5);

            // Two strands strung between the hands.
            Transform hl = null;
            // The strands need both hands. Without them, no cradle pivots are made, and only the
            // eyes and spool are baked.
            if (rig.HandL != null && rig.HandR != null)
            {
                hl = b.LocalPivot(rig.HandL, "Cradle L", new Vector3(0, -0.08f, 0.05f));
                var hr = b.LocalPivot(rig.HandR, "Cradle R", new Vector3(0, -0.08f, 0.05f));
                var hl2 = b.LocalPivot(rig.HandL, "Cradle L2", new Vector3(0, -0.04f, 0.08f));
                var hr2 = b.LocalPivot(rig.HandR, "Cradle R2", new Vector3(0, -0.12f, 0.02f));
                // Each strand's two ends use different offsets on the two hands, so the strands do
                // not overlap.
                Cable.Make(hl, hl, hr, Rope, 0.018f, 0.1f);
                Cable.Make(hl2, hl2, hr2, Rope, 0.018f, 0.14f);
            }

            var pivot = b.Pivot(rig.Neck, "Eyes Spot", new Vector3(0, 0.68f, 0.24f));
            return b.Bake("Cradle", pivot);
        }

        Piece BuildCowboy()
        {
            var b = new Builder(this);

            // Round brim plus a crown, over the base hat.
            var A = b.Model(rig.Neck, "Cowboy Hat");
            // Elliptical brim with radius 8.5 in x and 7.8 in z. Cells with d above 0.8 form the
            // darker rim. Columns with |x|>=7 sit one row higher, for the curl; at x=8, z=0, d is
            // about 0.89, so it is rim on row 20.
            for (int x = -9; x <= 9; x++)
                for (int z = -9; z <= 8; z++)
                {
                    float hx = x / 8.5f, hz = (z + 0.4f) / 7.8f;
                    float d = hx * hx + hz * hz;
                    if (d > 1f) continue;
                    int y = Mathf.Abs(x) >= 7 ? 20 : 19;
                    A.Set(x, y, z, d > 0.8f ? TanDark : Tan);
                }
            // The crown has radius 4.6 on rows 20..23, 4.2 on row 24 and 3.6 on row 25.
            for (int y = 20; y <= 25; y++)
                VoxelDraw.CylY(A, 0f, -0.4f, y <= 23 ? 4.6f : (y == 24 ? 4.2f : 3.6f), y, y, Tan, -1);
            // Drawn after the crown, so the band colour overwrites the crown's row 20.
            VoxelDraw.CylY(A, 0f, -0.4f, 4.6f, 20, 20, HatBand, -1); // band ring
            A.EraseBox(0, 25, -3, 0, 25, 3); // centre pinch
            A.Set(0, 20, 4, Steel); // buckle
            var pivot = b.Pivot(rig.Neck, "Hat Spot", new Vector3(0, 0.9f, 0));

            // Lariat draped over the shoulder and across the chest, with a coil hanging in front.
            var E = b.Model(rig.Chest, "Lariat");
            // Shoulder at sx=1, then down and across the chest from (4, 8) to (-4, -2), ending
            // near the hanging coil.
            OverShoulder(E, 1);
            ChestRope(E, new Vector2(4, 8), new Vector2(-4, -2));
            VoxelDraw.Ring(E, new Vector3(-4f, -4, 5f), 2, 2.2f, 0.6f, Rope, 1);
            VoxelDraw.Ring(E, new Vector3(-4f, -5, 6f), 2, 1.6f, 0.5f, RopeDark, 1);

            // One spur per boot, off the outer heel.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                // sx=-1 goes on the left foot, and every x coordinate is mirrored by sx.
                var L = b.Model(sx < 0 ? rig.FootL : rig.FootR, "Spur");
                L.Box(sx, -23, -4, sx * 6, -23, -4, Leather); // strap across the heel
                L.Box(sx * 3, -23, -5, sx * 4, -23, -5, Steel); // shank
                L.Box(sx * 3, -24, -6, sx * 4, -22, -6, Gold); // rowel
                L.Set(sx * 3, -23, -7, Gold); L.Set(sx * 4, -23, -7, Gold);
            }

            return b.Bake("Cowboy", pivot);
        }

        Piece BuildFlareLauncher()
        {
            var b = new Builder(this);
            var glow = b.Glow(FlareGlow);
            var A = b.Model(rig.ElbowL, "Flare Launcher");
            A.Box(-11, -2, -2, -10, 1, 1, Orange); // barrel from the elbow
            A.Box(-11, -2, -2, -10, -2, 1, VoxelDraw.Shade(Orange, -3)); // under shade
            for (int x = -9; x <= -5; x++) { A.Set(x, 0, -3, Black); A.Set(x, 0, 2, Black); } // side rails
            A.Box(-5, 0, -2, -5, 0, 1, Black); // tang
            A.Box(-11, -4, -1, -11, -3, 0, IronDark); // trigger
            A.Set(-11, -5, -1, glow); A.Set(-11, -5, 0, glow);
            A.Box(-12, -1, -1, -12, 0, -1, Red); // shells loaded
            A.Box(-12, -1, 0, -12, 0, 0, Red);
            A.Set(-12, 1, -1, White); A.Set(-12, 1, 0, White);
            // This pivot is the bake pivot and also where FlareMuzzle reports flares leaving.
            flareMuzzle = b.Pivot(rig.ElbowL, "Flare Muzzle", new Vector3(-0.44f, -0.21f, -0.02f));
            return b.Bake("Flare Launcher", flareMuzzle);
        }

        Piece BuildSlackLoop()
        {
            var b = new Builder(this);
            // The pivot itself is spun and scaled by Animate, so the ring is drawn under it in
            // local space.
            loop = b.Pivot(rig.Pelvis, "Slack Loop", new Vector3(0, -0.24f, 0));
            var L = b.Local(loop, "Slack Loop");
            VoxelDraw.Ring(L, Vector3.zero, 1, 13f, 0.6f, Rope, 1);
            VoxelDraw.Speckle(L, -14, -1, -14, 14, 1, 14, RopeDark, 0.35f, 7);
            // Three knot bumps fixing the wind.
            for (int s = 0; s < 3; s++)
            {
                // Knots at 0°, 120° and 240° on the radius-13 ring; the first sits at (13, 0).
                float a = s * 120f * Mathf.Deg2Rad;
                int kx = Mathf.RoundToInt(Mathf.Cos(a) * 13), kz = Mathf.RoundToInt(Mathf.Sin(a) * 13);
                L.Box(kx - 1, -1, kz - 1, kx + 1, 1, kz + 1, RopeDark);
            }
            return b.Bake("Slack Loop", loop);
        }

        Piece BuildJumperCables()
        {
            var b = new Builder(this);
            var spark = b.Glow(Spark);

            // Two leads slung round the neck and down the chest, red on the left and black on
            // the right, each ending in a copper-jawed clamp at the belly.
            var A = b.Model(rig.Chest, "Jumper Cables");
            // sx=-1 draws the red lead on the left and sx=1 the black lead on the right.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                var lead = sx < 0 ? Red : Black;
                // Over the shoulder like the lariat, arched at the top.
                for (int k = -3; k <= 4; k++) A.Set(sx * 4, Mathf.Abs(k) <= 1 ? 11 : 10, k, lead);
                // Down the front, following the chest one voxel out; it steps in a column below
                // the pecs.
                for (int y = 9; y >= -4; y--)
                {
                    // The lead runs at |x|=4 above row 2 and moves in to |x|=3 from row 2 down.
                    // Any row where ChestFront has no surface is skipped.
                    int x = sx * (y > 2 ? 4 : 3);
                    int zf = ChestFront(x, y);
                    if (zf > -99) A.Set(x, y, zf + 1, lead);
                }
                // The clamp: an insulated grip in the lead's colour, copper jaws under it.
                A.Box(sx * 2, -7, 4, sx * 4, -5, 5, lead);
                A.Box(sx * 2, -9, 4, sx * 4, -8, 4, Copper);
                A.Box(sx * 2, -9, 5, sx * 4, -8, 5, VoxelDraw.Shade(Copper, -2));
                A.Set(sx * 3, -10, 4, spark);
            }
            // The arcs jump between these two points and out to the foe (ClampArc).
            clamps[0] = b.Pivot(rig.Chest, "Clamp L", new Vector3(-0.12f, -0.4f, 0.18f));
            clamps[1] = b.Pivot(rig.Chest, "Clamp R", new Vector3(0.12f, -0.4f, 0.18f));
            return b.Bake("Jumper Cables", clamps[1]);
        }

        Piece BuildChainBelt()
        {
            var b = new Builder(this);
            var A = b.Model(rig.Pelvis, "Chain Belt");
            for (int x = -7; x <= 7; x++)
                for (int z = -5; z <= 5; z++)
                {
                    // Keeps the band 0.9<=d<=1.35 of an ellipse with radii 6.3 and 4.5. At x=6,
                    // z=0, d is about 0.91 and is kept; at x=5, d is about 0.63 and is skipped.
                    float hx = x / 6.3f, hz = z / 4.5f;
                    float d = hx * hx + hz * hz;
                    if (d < 0.9f || d > 1.35f) continue;
                    A.Set(x, -7, z, (x + z & 1) == 0 ? Chain : ChainDark);
                }
            A.Box(-1, -9, 6, 1, -8, 6, Brass); // padlock
            A.Set(-1, -7, 6, Steel); A.Set(1, -7, 6, Steel);
            A.Box(7, -8, 0, 7, -8, 0, Steel); // hook tab at the right link
            // Read by ChainHook. The padlock pivot below is the one used for baking.
            chainHook = b.Pivot(rig.Pelvis, "Chain Hook", new Vector3(0.28f, -0.32f, 0));
            var pad = b.Pivot(rig.Pelvis, "Padlock", new Vector3(0, -0.34f, 0.24f));
            return b.Bake("Chain Belt", pad);
        }

        Piece BuildAnkleWeights()
        {
            var b = new Builder(this);
            for (int side = -1; side <= 1; side += 2)
            {
                // Each side is modelled on its knee bone. The hollow rectangle covers |x| 1..6 and
                // z -3..3 on two rows, and the upper row is darker.
                var L = b.Model(side < 0 ? rig.KneeL : rig.KneeR, "Ankle Weight");
                for (int y = -19; y <= -18; y++)
                    for (int x = 1; x <= 6; x++)
                        for (int z = -3; z <= 3; z++)
                        {
                            if (x != 1 && x != 6 && z != -3 && z != 3) continue; // hollow cuff
                            L.Set(side * x, y, z, y == -18 ? SandDark : Sand);
                        }
                L.Set(6 * side, -19, 1, Briefs); // little tag
            }
            // Only one pivot is made, on the right leg, even though both legs get a cuff.
            var pivot = b.Pivot(rig.KneeR, "Ankle Spot", new Vector3(0.14f, -0.74f, 0));
            return b.Bake("Ankle Weights", pivot);
        }

        Piece BuildWristWeights()
        {
            var b = new Builder(this);
            for (int sx = -1; sx <= 1; sx += 2)
            {
                var L = b.Model(sx < 0 ? rig.ElbowL : rig.ElbowR, "Wrist Weight");
                for (int y = 5; y <= 10; y++)
                    for (int z = -3; z <= 2; z++)
                    {
                        if (y != 5 && y != 10 && z != -3 && z != 2) continue; // hollow cuff
                        // As with the wrist chain, the loop's y runs along x. (y+z)&3 picks the
                        // dark colour when y+z is a multiple of 4.
                        L.Set(sx * y, -3, z, (y + z & 3) == 0 ? SandDark : Sand);
                    }
            }
            var pivot = b.Pivot(rig.ElbowR, "Wrist Spot", new Vector3(0.30f, -0.10f, 0f));
            return b.Bake("Wrist Weights", pivot);
        }

        Piece BuildNerdGlasses()
        {
            var b = new Builder(this);
            var lens = b.Glow(LensGlow);
            var A = b.Model(rig.Neck, "Glasses");
            for (int sx = -1; sx <= 1; sx += 2)
            {
                // Matches HeadFront's brow rows, so each lens sits on its own side's brow.
                int y0 = sx < 0 ? 15 : 16; // bridge climbs the temple a row
                for (int x = 1; x <= 4; x++)
                    for (int y = y0; y <= y0 + 2; y++)
                    {
                        int x2 = sx * x;
                        // The 4x3 frame is rim on its border. On each side, only cells x 2..3 of
                        // the middle row get the lens glow.
                        bool rim = x == 1 || x == 4 || y == y0 || y == y0 + 2;
                        A.Set(x2, y, HeadFront(x2, y) + 1, rim ? Black : lens);
                    }
                A.Set(sx * 5, y0 + 1, HeadFront(sx * 5, y0 + 1) + 1, Black); // temple bridge
                A.Box(sx * 6, y0 + 1, -1, sx * 6, y0 + 1, 2, Black); // arm into the hair
            }
            // At x=0 only the 15..17 brow applies in HeadFront, so the bridge follows that
            // surface.
            A.Set(0, 17, HeadFront(0, 17) + 1, Black); // nose bridge
            var pivot = b.Pivot(rig.Neck, "Glasses Spot", new Vector3(0, 0.66f, 0.24f));

            // Pocket protector on the chest.
            var P = b.Model(rig.Chest, "Pocket Protector");
            P.Box(-3, 0, 4, -2, 2, 4, White);
            P.Set(-3, 3, 4, Sand); P.Set(-2, 3, 4, Red);

            return b.Bake("Nerd Glasses", pivot);
        }

        //  Shoes --------------------------------------------------------------

        Piece BuildWingedSneakers()
        {
            var b = new Builder(this);
            // Feathered wings flaring off the anklebone, gold tips.
            int[] feather = { -23, -2, 0, -22, -3, -1, -21, -4, -2, -20, -5, -3, -19, -6, -5 }; // (y, zLow, zHigh)
            for (int sx = -1; sx <= 1; sx += 2)
            {
                var L = b.Model(sx < 0 ? rig.FootL : rig.FootR, "Wing");
                for (int i = 0; i < feather.Length; i += 3)
                    L.Box(sx * 7, feather[i], feather[i + 1], sx * 7, feather[i], feather[i + 2],
                        i >= 12 ? Gold : White);
                L.Box(sx * 7, -24, 1, sx * 7, -24, 4, Orange); // tongue under the upper
            }
            var pivot = b.Pivot(rig.FootR, "Wing Spot", new Vector3(0.28f, -0.86f, -0.10f));
            return b.Bake("Winged Sneakers", pivot);
        }

        Piece BuildRopeCoil()
        {
            var b = new Builder(this);
            // A second half-lariat, slung over the right shoulder.
            var A = b.Model(rig.Chest, "Coil");
            // The cowboy lariat mirrored onto the other shoulder (sx=-1). The second ChestRope
            // runs one column beside the first, to thicken the band.
            OverShoulder(A, -1);
            ChestRope(A, new Vector2(-4, 8), new Vector2(5, -3));
            // Pitons hanging off the bandolier.
            ChestRope(A, new Vector2(-3, 8), new Vector2(6, -2));
            // The piton column at x=-2, rows 3..6, with crosspieces at x=-3 and -1. Each sits one
            // voxel off the chest; the eye hook sits two off.
            for (int y = 3; y <= 6; y++) A.Set(-2, y, ChestFront(-2, y) + 1, Steel);
            A.Set(-3, 3, ChestFront(-3, 3) + 1, Steel);
            A.Set(-1, 3, ChestFront(-1, 3) + 1, Steel);
            A.Set(-2, 2, ChestFront(-2, 2) + 2, Steel); // eye hook
            var pivot = b.Pivot(rig.Chest, "Coil Spot", new Vector3(0, 0.18f, 0.22f));
            return b.Bake("Rope Coil", pivot);
        }

        Piece BuildSpareWeight(bool second)
        {
            var b = new Builder(this);
            // Falls back to the chest when the rig has no left hand.
            var hand = rig.HandL != null ? rig.HandL : rig.Chest;
            var dangle = b.LocalPivot(hand, second ? "Spare Dangle II" : "Spare Dangle",
                second ? new Vector3(-0.06f, 0, 0.02f) : Vector3.zero);
            // The second weight's spring gets a higher frequency (1.9 against 1.6); all other
            // spring values are the same.
            Dangle(dangle, 3.5f, second ? 1.9f : 1.6f, 0.25f, 0f, 70f);

            // Rope stub and a blocky steel weight off the grip bulge.
            int len = second ? 4 : 6;
            var R = b.Local(dangle, "Rope");
            // The rope hangs down from -1 to -len. The parity test works for negative i, so -2
            // gives Rope and -1 gives RopeDark.
            for (int i = -1; i >= -len; i--) R.Set(0, i, 0, (i & 1) == 0 ? Rope : RopeDark);
            // Places the weight just past the rope's end, at 0.04 per rope voxel. len 6 gives
            // -0.3, and len 4 gives -0.22.
            float ay = -(len + 1.5f) * 0.04f;
            var weight = b.LocalPivot(dangle, "Weight", new Vector3(0, ay, 0),
                second ? new Vector3(0, -20f, 0) : new Vector3(0, 30f, 0));
            SteelWeight(b.Local(weight, "Steel Weight"));
            // Stored so Refresh can rescale the weight, and so SpareDangle and SpareWeightAt can
            // find it.
            if (second) spareB = weight; else spareA = weight;
            return b.Bake(second ? "Spare Weight II" : "Spare Weight", weight);
        }

        Piece BuildArcWelder()
        {
            var b = new Builder(this);
            var glow = b.Glow(TorchGlow);

            // Leather apron, down the belly on its own spring: it sways with
            // every lean.
            var apron = b.Pivot(rig.Pelvis, "Apron", new Vector3(0, -0.26f, 0.28f));
            // A separate spring on the apron pivot. It has lower inertia and a 25° limit, against
            // 60° for the tail and 70° for the spare weights.
            Dangle(apron, 1.2f, 2.2f, 0.35f, 2f, 25f);
            var ap = b.Local(apron, "Apron");
            ap.Box(-4, -8, 0, 4, 0, 0, Leather);
            ap.Box(-4, 0, 0, 4, 0, 0, LeatherDark); // waist tie
            ap.Box(-2, -5, 1, 2, -3, 1, LeatherDark); // pocket
            VoxelDraw.Speckle(ap, -4, -8, 0, 4, -1, 0, Black, 0.08f, 4);

            // Torch high on the right hip: steel shaft with a brass striker.
            var R = b.Model(rig.HipR, "Torch");
            VoxelDraw.CylY(R, 7.5f, 0, 1.1f, -14, -12, VoxelDraw.Shade(Steel, -2), -1);
            R.Box(7, -11, 0, 8, -11, 0, Steel);
            R.Box(7, -15, 1, 7, -15, 2, Brass);

            // Igniter flame.
            var flame = b.Pivot(rig.HipR, "Torch Tip", new Vector3(0.28f, -0.6f, 0.11f));
            // Kept so Animate can flicker the flame's height. The base scale here must match the
            // scale Animate sets.
            torchFlame = b.Lamp(flame, PrimitiveType.Cube, glow, Vector3.zero, new Vector3(0.03f, 0.05f, 0.03f), "Torch Flame").transform;

            return b.Bake("Arc Welder", apron);
        }

        Piece BuildHellraiser()
        {
            var b = new Builder(this);

            // Flames licking the cape hem.
            if (cape != null)
            {
                var F = b.Local(cape, "Hem Flames");
                // Thirteen flame heights indexed by x+6, rising from row -21. The top voxel is
                // Flame3 and the two below it Flame2. With d=5, i=0..1 are Flame1, 2..3 Flame2 and
                // 4 Flame3.
                int[] depth = { 3, 5, 4, 6, 3, 5, 7, 5, 3, 6, 4, 5, 3 }; // x = -6..6
                for (int x = -6; x <= 6; x++)
                {
                    int d = depth[x + 6];
                    for (int i = 0; i < d; i++)
                        F.Set(x, -21 + i, -1, i == d - 1 ? Flame3 : (i >= d - 3 ? Flame2 : Flame1));
                }
            }

            // Devil tail swinging off the belt.
            var tail = b.Pivot(rig.Pelvis, "Devil Tail", new Vector3(0, -0.26f, -0.18f));
            // The highest drag of any dangle here, so the tail trails behind movement more than
            // the apron does.
            Dangle(tail, 2.5f, 2f, 0.25f, 4f, 60f);
            var T = b.Local(tail, "Tail");
            T.Line(new Vector3(0, 0, 0), new Vector3(0, -4, -2), 1f, Devil, 0.7f);
            T.Line(new Vector3(0, -4, -2), new Vector3(0, -8, -2), 0.5f, Devil);
            T.Line(new Vector3(0, -8, -2), new Vector3(0, -11, 0), 0.5f, Devil);
            T.Box(-1, -12, -1, 1, -12, 1, DevilDark);
            T.Set(-2, -11, 0, DevilDark); T.Set(2, -11, 0, DevilDark);
            T.Set(0, -13, 0, DevilDark);

            return b.Bake("Hellraiser", tail);
        }

        Piece BuildSpiderCourt()
        {
            var b = new Builder(this);

            // A silken web pinned across the cape.
            Transform web = null;
            if (cape != null)
            {
                var W = b.Local(cape, "Web");
                // Eight spokes of length 6 every 45° around the centre (0, -8, -1).
                var c = new Vector3(0f, -8, -1f);
                var dirs = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 45f * Mathf.Deg2Rad;
                    dirs[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                    W.Line(c, c + dirs[i] * 6f, 0, Silk);
                }
                for (int ring = 0; ring < 2; ring++)
                {
                    float r = ring == 0 ? 3f : 5.5f;
                    for (int i = 0; i < 8; i++)
                        W.Line(c + dirs[i] * r, c + dirs[(i + 1) % 8] * r, 0, Silk);
                }
                web = b.LocalPivot(cape, "Web Spot", new Vector3(0f, -0.32f, -0.04f));
            }

            // Black spider legs reaching out around the chest.
            var L = b.Model(rig.Chest, "Spider Legs");
            for (int sx = -1; sx <= 1; sx += 2)
                for (int seg = 0; seg < 4; seg++)
                {
                    // Four legs per side, each lower than the last. Leg 0 runs from (±5,7) through
                    // the knee (±10,9) to the foot (±12,3). Leg 3 ends at (±12,-4.5).
                    var hip = new Vector3(sx * 5f, 7 - seg * 1.5f, -3f);
                    var knee = new Vector3(sx * 10f, 9 - seg * 2, -5f);
                    var foot = new Vector3(sx * 12f, 3 - seg * 2.5f, -6f);
                    L.Line(hip, knee, 0, Black);
                    L.Line(knee, foot, 0, Mask);
                }

            // Without a cape there is no web pivot. The ?? then creates the chest pivot, and only
            // in that case.
            return b.Bake("Spider Court", web ?? b.Pivot(rig.Chest, "Legs Spot", new Vector3(0f, 0.24f, -0.2f)));
        }

        // --- Gameplay visuals ------------------------------------------------

        // Where flares leave the launcher, while it is worn.
        public bool FlareMuzzle(out Vector3 at)
        {
            // at is zero when the launcher was never built. The result also needs the piece to be
            // on now, because the transform can outlive its visibility.
            at = flareMuzzle != null ? flareMuzzle.position : Vector3.zero;
            return flareMuzzle != null && On(Id.FlareLauncher);
        }

        // The shot itself: muzzle sparks, a puff of smoke and a recoil.
        public void FireFlare()
        {
            // Nothing plays unless FlareMuzzle confirms the launcher is worn.
            if (!FlareMuzzle(out var at)) return;
            Fx.Burst(FxKind.Spark, at, StatusTuning.BurnColor, 6, 3.5f, 0.1f, PollEvery, 0.1f);
            Fx.Burst(FxKind.Puff, at, new Color(0.6f, 0.58f, 0.55f, 0.7f), 2, 1f, 0.15f, 0.35f, 0.02f);
            var anim = kit != null ? kit.ModelAnimator : null;
            if (anim != null) anim.Throw(false, -70f, 0.05f);
        }

        // The slack loop flares wide for a moment, then eases back.
        public void PulseLoop() { loopPulse = 1f; }

        // One arc from the nearer clamp to the foe.
        public void ClampArc(Vector3 to)
        {
            if (!On(Id.JumperCables) || clamps[0] == null || clamps[1] == null) return;
            // Comparing squared distances avoids square roots. A tie goes to clamps[1].
            var near = (clamps[0].position - to).sqrMagnitude < (clamps[1].position - to).sqrMagnitude
                ? clamps[0] : clamps[1];
            ZapArc.Play(near.position, to, StatusTuning.ShockColor, 0.16f, 0.06f);
        }

        public Transform SpareDangle(bool second)
        {
            var t = second ? spareB : spareA;
            // Returns the weight's parent transform, or null when that weight has not been built.
            return t != null ? t.parent : null;
        }

        public bool SpareWeightAt(out Vector3 at)
        {
            at = spareA != null ? spareA.position : Vector3.zero;
            // Only the first weight counts. Beyond being on, its object must also be active in the
            // hierarchy.
            return spareA != null && On(Id.SpareWeight) && spareA.gameObject.activeInHierarchy;
        }

        public bool ChainHook(out Vector3 at)
        {
            at = chainHook != null ? chainHook.position : Vector3.zero;
            return chainHook != null && On(Id.ChainBelt);
        }

        protected override void Animate(float dt)
        {
            float t = Time.time;
            if (loop != null && On(Id.SlackLoop))
            {
                // The spin speed is 70°/s plus 50 per aura stage, so stage 2 gives 170°/s. Repeat
                // keeps the angle between 0 and 360.
                loopAngle = Mathf.Repeat(loopAngle + (70f + 50f * FusionHost.StageOf("ropeboy.aura")) * dt, 360f);
                loopPulse = Mathf.MoveTowards(loopPulse, 0f, dt * 4f);
                // The scale grows to 1.5 in x and z only at the start of a pulse, and settles back
                // to 1 as loopPulse reaches 0.
                float flare = 1f + 0.5f * ProcAnim.Smooth01(loopPulse);
                loop.localScale = new Vector3(flare, 1f, flare);
                // A wobble of up to ±6° on x and z, at two different frequencies so it does not
                // repeat in step with the spin.
                loop.localRotation = Quaternion.Euler(
                    Mathf.Sin(t * 1.7f) * 6f, loopAngle, Mathf.Cos(t * 1.3f) * 6f);
            }

            if (On(Id.JumperCables) && clamps[0] != null && clamps[1] != null)
            {
                // Idle arcs between the clamps every 0.7 to 1.8 seconds. The timer keeps its value
                // while the cables are off.
                clampTimer -= dt;
                if (clampTimer <= 0f)
                {
                    clampTimer = Random.Range(0.7f, 1.8f);
                    ZapArc.Play(clamps[0].position, clamps[1].position, StatusTuning.ShockColor, 0.1f, 0.04f);
                }
            }

            if (On(Id.ArcWelder))
            {
                if (torchFlame != null)
                    torchFlame.localScale = new Vector3(0.03f, 0.05f * Random.Range(0.7f, 1.3f), 0.03f);
                weldTimer -= dt;
                if (weldTimer <= 0f && rig.Chest != null)
                {
                    weldTimer = Random.Range(0.5f, 1.4f);
                    // Two random angles 0.8 to 1.6 radians apart on an ellipse around the chest
                    // (0.25 in x, 0.17 in z, at -0.09 in y). Rest(rig.Chest) is subtracted before
                    // TransformPoint.
                    float a = Random.value * Mathf.PI * 2f, b = a + Random.Range(0.8f, 1.6f);
                    var rest = Rest(rig.Chest);
                    var from = rig.Chest.TransformPoint(new Vector3(Mathf.Sin(a) * 0.25f, -0.09f, Mathf.Cos(a) * 0.17f) - rest);
                    var to = rig.Chest.TransformPoint(new Vector3(Mathf.Sin(b) * 0.25f, -0.09f, Mathf.Cos(b) * 0.17f) - rest);
                    ZapArc.Play(from, to, Spark, 0.12f, 0.03f);
                }
            }

            if (On(Id.Hellraiser) && cape != null)
            {
                emberTimer -= dt;
                if (emberTimer <= 0f)
                {
                    // Embers come out every 0.08 seconds up to PollEvery, one spark at a time, at
                    // a random x along the cape's bottom edge.
                    emberTimer = Random.Range(0.08f, PollEvery);
                    var at = cape.TransformPoint(new Vector3(Random.Range(-0.24f, 0.24f), -0.78f, -0.05f));
                    Fx.Burst(FxKind.Spark, at, Ember, 1, 1.2f, 0.06f, 0.5f, 0.02f);
                }
            }
        }
    }
}
