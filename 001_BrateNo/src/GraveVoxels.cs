using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Every GraveDigger voxel asset as pure data: skull, femur and rib, the
    /// five-tier bone saw, shovel teeth, the five-tier lightning rod, and a
    /// candle with its flame.
    /// </summary>
    public static class GraveVoxels
    {
        public const float SawVoxel = 0.03f;
        public const float BoneVoxel = 0.02f;
        public const float RodVoxel = 0.02f;
        public const float CandleVoxel = 0.012f;
        public const float ShovelVoxel = 0.04f;

        // ---- Palettes -----------------------------------------------------------

        public static readonly Color Bone = Hex(0xEB_E6_D1);
        public static readonly Color BoneShade = Hex(0xCF_C8_AE);
        public static readonly Color BoneDark = Hex(0xAD_A3_87);
        public static readonly Color Marrow = Hex(0x8A_6E_5A);
        public static readonly Color Socket = Hex(0x1C_16_12);
        public static readonly Color Char = Hex(0x3A_33_2C);
        public static readonly Color CharDark = Hex(0x26_20_1B);
        public static readonly Color CharLight = Hex(0x54_4A_40);
        public static readonly Color Soul = Hex(0x7C_FF_A8);
        public static readonly Color SoulCore = Hex(0xDC_FF_E8);
        public static readonly Color Bleached = Hex(0xF6_F0_DA);
        public static readonly Color Gilt = Hex(0xE2_BE_5A);
        static readonly Color Iron = Hex(0x3C_3E_44);
        static readonly Color IronHi = Hex(0x6A_6E_78);
        static readonly Color Copper = Hex(0xC2_70_3A);
        static readonly Color CopperHi = Hex(0xE8_9A_5A);
        static readonly Color Glass = Hex(0x6F_C8_BC);
        static readonly Color GlassHi = Hex(0xB8_F0_E8);
        static readonly Color Wax = Hex(0xED_E6_D2);
        static readonly Color WaxShade = Hex(0xD2_C8_AE);
        static readonly Color Wick = Hex(0x2A_24_20);
        static readonly Color FlameOuter = Hex(0xFF_B8_4A);
        static readonly Color FlameCore = Hex(0xFF_F4_C8);

        static Color Hex(int rgb) => VoxelDraw.Hex(rgb);

        static Color Shade(Color c, int step) => VoxelDraw.Shade(c, step);

        // Materials per tier: 1-2 plain bone, 3-4 charred with glowing soul
        // cracks, 5 bleached bone trimmed in gilt.
        struct SawBone
        {
            public Color Main, Shade, Dark, Crack, Tip;
            public bool Glows;
        }
        static SawBone BoneOf(int tier)
        {
            if (tier >= 5)
                return new SawBone { Main = Bleached, Shade = VoxelDraw.Shade(Bleached, -1), Dark = Gilt,
                    Crack = SoulCore, Tip = SoulCore, Glows = true };
            if (tier >= 3)
                return new SawBone { Main = Char, Shade = CharLight, Dark = CharDark, Crack = Soul,
                    Tip = SoulCore, Glows = true };
            return new SawBone { Main = Bone, Shade = BoneShade, Dark = BoneDark, Crack = Marrow,
                Tip = BoneDark };
        }

        // A point at radius r and angle deg (degrees) in the XZ plane, at height y.
        static Vector3 Polar(float r, float deg, float y) =>
            new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad) * r, y, Mathf.Sin(deg * Mathf.Deg2Rad) * r);

        // ---- Bone saw -----------------------------------------------------------
        // Spin disc in the local XZ plane: a bone plate ringed with rib teeth
        // and a skull at the hub. Tiers 3-4 are charred with soul-blue cracks;
        // tier 4 adds a soul ring and braced ribs; tier 5 is bleached bone with
        // a gilt centre, a spiked outer ring and femur spokes instead of teeth.
        public static VoxelGrid BoneSaw(VoxelPalette palette, int tier)
        {
            // Tiers outside 1..5 are clamped, so 0 draws tier 1 and 9 draws tier 5.
            tier = Mathf.Clamp(tier, 1, 5);
            var m = BoneOf(tier);
            var g = new VoxelGrid(palette);
            // The crack and tip colours are marked as glowing only on tiers whose bone glows; soul
            // colours are always marked because the ring, tier-1 hub and eye sockets use them.
            if (m.Glows) { palette.MarkGlow(m.Crack); palette.MarkGlow(m.Tip); }
            palette.MarkGlow(SoulCore); palette.MarkGlow(Soul);
            // Tier 5 shrinks the disc by one voxel to leave room for its spiked outer ring at
            // radius 16.5 and beyond.
            float R = tier >= 5 ? 13.5f : 14.5f;
            for (int x = -16; x <= 16; x++)
                for (int z = -16; z <= 16; z++)
                {
                    float r = Mathf.Sqrt(x * x + z * z);
                    if (r > R) continue;
                    g.Set(x, -1, z, m.Shade);
                    Color top = m.Main;
                    // About a fifth of the mid-band cells (radius 6.5 to 11) get a darker top,
                    // picked by a position hash so each tier draws the same mottling every time.
                    if (r > 6.5f && r < 11f && VoxelArt.Hash(x + 40, z + 40, 3) < 0.2f) top = m.Glows ? m.Dark : Marrow;
                    // Tier 5 covers the hub in gilt, with a darker inner disc below radius 7.6.
                    if (tier >= 5 && r < 8.5f) top = r < 7.6f ? Shade(Gilt, -3) : Gilt;
                    g.Set(x, 0, z, top);
                    // A raised rim one voxel high runs round the outer 1.6 voxels of the disc.
                    if (r > R - 1.6f) g.Set(x, 1, z, m.Shade);
                }
            if (m.Glows)
            {
                for (int c = 0; c < 7; c++)
                {
                    // Seven cracks spaced about 51.4° apart (360/7) start at radius 5 and wander
                    // outward.
                    float a = c * 51.4f + 9f;
                    float rr = 5f;
                    Vector3 p = Polar(rr, a, 0.4f);
                    for (int s = 0; s < 4; s++)
                    {
                        a += (VoxelArt.Hash(c, s, 7) - 0.5f) * 40f;
                        rr += 2.2f;
                        // Each crack step grows 2.2 voxels but is capped 1.5 inside the rim, so
                        // cracks never cut through the edge.
                        Vector3 q = Polar(Mathf.Min(rr, R - 1.5f), a, 0.4f);
                        g.Line(p, q, 0f, m.Crack);
                        p = q;
                    }
                }
            }
            if (tier == 4)
            {
                // 48 segments of 7.5° each close a full 360° soul ring.
                for (int s = 0; s < 48; s++)
                    g.Line(Polar(R - 0.6f, s * 7.5f, 1.5f), Polar(R - 0.6f, s * 7.5f + 7.5f, 1.5f), 0.4f, Soul);
            }
            int teeth = tier >= 5 ? 0 : 9;
            for (int i = 0; i < teeth; i++)
            {
                float a = i * 40f;
                // Nine primary teeth at 40° spacing; from tier 2 a shorter tooth sits in each gap
                // at +20°, and tier 4 lengthens both.
                RibTooth(g, a, 12.7f, 22f, 25.3f + (tier >= 4 ? 2.5f : 0f), m, tier >= 4 ? 1.4f : 1.2f);
                if (tier >= 2) RibTooth(g, a + 20f, 13.5f, 19f, 21.5f + (tier >= 4 ? 2f : 0f), m, 0.9f);
            }
            if (tier == 4)
            {
                for (int i = 0; i < 9; i++)
                {
                    float a = i * 40f + 10f;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float aa = a + s * 6f;
                        // Each brace bows from radius 5 out to 13.5 through a raised midpoint, one
                        // above the plate and one below it (s = ±1).
                        Vector3 a0 = Polar(5f, aa, s * 1.5f), h = Polar(9.5f, aa + 6f, s * 5f), b0 = Polar(13.5f, aa + 12f, s * 3.5f);
                        g.Line(a0, h, 0.9f, s > 0 ? Bone : BoneShade);
                        g.Line(h, b0, 0.9f, s > 0 ? Bone : BoneShade);
                        g.Set(Mathf.RoundToInt(h.x), Mathf.RoundToInt(h.y + s), Mathf.RoundToInt(h.z), m.Crack);
                    }
                }
            }
            if (tier >= 5)
            {
                for (int k = 0; k < 6; k++)
                {
                    float a = k * 60f;
                    for (int s = 0; s < 6; s++)
                        g.Line(Polar(16.5f + 1.2f * Mathf.Sin(s * 0.6f), a + s * 9f, 0f),
                            Polar(16.5f + 1.2f * Mathf.Sin((s + 1) * 0.6f), a + (s + 1) * 9f, 0f), 1.3f, m.Main);
                    g.Line(Polar(15.5f, a - 2f, 0f), Polar(13f, a - 6f, 0f), 1.4f, m.Main);
                    for (int s = 0; s < 5; s++)
                    {
                        float aa = a + 6f + s * 10f;
                        g.Line(Polar(18.5f, aa, 0f), Polar(22.5f + s % 2 * 1.5f, aa + 4f, 0f), 0.9f, m.Shade, 0.2f);
                        // The spike tip voxel sits half a degree and half a voxel past the spike
                        // line's end, so it caps that line.
                        g.Set(Mathf.RoundToInt(Polar(23f + s % 2 * 1.5f, aa + 4.5f, 0f).x), 0,
                            Mathf.RoundToInt(Polar(23f + s % 2 * 1.5f, aa + 4.5f, 0f).z), m.Tip);
                    }
                    Femur(g, Polar(6f, a + 30f, 1f), Polar(14f, a + 30f, 1f), 0.9f, m.Main, m.Dark);
                }
                // 60 soul studs at 6° spacing ring radius 20.5 on the tier-5 saw.
                for (int i = 0; i < 60; i++)
                    g.Set(Mathf.RoundToInt(Polar(20.5f, i * 6f, 1f).x), 1, Mathf.RoundToInt(Polar(20.5f, i * 6f, 1f).z), Soul);
            }
            if (tier == 1)
            {
                // Tier 1 uses a plain bone dome with struts and a soul bead in a notch instead of
                // a skull.
                g.Ellipsoid(0f, 1f, 0f, 4.5f, 2.5f, 4.5f, m.Dark);
                g.Line(new Vector3(0f, 2f, -1f), new Vector3(0f, 4f, -4f), 1f, m.Shade);
                for (int s = -1; s <= 1; s += 2) g.Line(new Vector3(s * 3f, 1.5f, 0f), new Vector3(s * 6.5f, 2f, -1f), 0.8f, m.Shade);
                // The notch carved here leaves room for the soul bead placed just after.
                g.EraseBox(0, 1, 1, 0, 3, 2);
                g.Ellipsoid(0f, 3.5f, 1.5f, 1.3f, 1.3f, 1.3f, Soul);
            }
            else
                SkullOn(g, 0f, 0.5f, 0f, tier >= 5 ? 1.35f : 1f, tier >= 5 ? m : BoneOf(1), tier >= 3);
            return g;
        }

        // One splint: a bent arc from a low foot out to a tilted tip.
        static void RibTooth(VoxelGrid g, float a, float r0, float r1, float r2, SawBone b, float width)
        {
            // The tooth bends in two segments, 6° then 14°, before a thinner tip reaching out to
            // 26°.
            Vector3 p0 = Polar(r0, a, 0f), p1 = Polar(Mathf.Lerp(r0, r1, 0.5f), a * 1f + 6f, 0f), p2 = Polar(r1, a + 14f, 0f);
            g.Line(p0, p1, width, b.Main);
            g.Line(p1, p2, width, b.Main);
            Vector3 tip = Polar(r2, a + 26f, 0f);
            g.Line(p2, tip, width * 0.7f, b.Dark, 0.2f);
            g.Set(Mathf.RoundToInt(tip.x), 0, Mathf.RoundToInt(tip.z), b.Tip);
        }

        // A shaft with a knuckle to either side of its axis at both ends, on the XZ plane.
        static void Femur(VoxelGrid g, Vector3 a, Vector3 b, float r, Color main, Color knuckle)
        {
            g.Line(a, b, r, main);
            // side is d turned 90° in the XZ plane, so the knuckles flank the shaft across its
            // width.
            Vector3 d = (b - a).normalized, side = new Vector3(-d.z, 0f, d.x);
            foreach (var end in new[] { a, b })
            {
                g.Ellipsoid(end.x + side.x * 0.9f, end.y, end.z + side.z * 0.9f, r * 1.4f, r * 1.3f, r * 1.4f, knuckle);
                g.Ellipsoid(end.x - side.x * 0.9f, end.y, end.z - side.z * 0.9f, r * 1.4f, r * 1.3f, r * 1.4f, knuckle);
            }
        }

        // Skull sized by s, facing +z; eyes glow soul-blue when they burn.
        static void SkullOn(VoxelGrid g, float cx, float cy, float cz, float s, SawBone b, bool eyesBurn)
        {
            g.Ellipsoid(cx, cy + 1.6f * s, cz - 0.6f * s, 4.2f * s, 2.6f * s, 4.4f * s, b.Main);
            g.Ellipsoid(cx, cy + 1.6f * s, cz + 3f * s, 3f * s, 1.8f * s, 1.9f * s, b.Shade);
            var glow = eyesBurn ? Soul : Socket;
            for (int sd = -1; sd <= 1; sd += 2)
                g.Ellipsoid(cx + sd * 1.75f * s, cy + 3.9f * s, cz + 0.9f * s, 1.3f * s, 1.3f * s, 1.25f * s, glow);
            g.Ellipsoid(cx, cy + 3.5f * s, cz + 2.7f * s, 0.6f * s, 0.9f * s, 0.7f * s, Socket);
            // The tooth count grows with the skull scale: 7 teeth at s = 1, and 9 at s = 1.35
            // where half rounds to 4.
            int half = Mathf.RoundToInt(3f * s);
            for (int i = -half; i <= half; i++)
            {
                // Teeth curve back along a parabola: the outer tooth at i = ±3 sits 0.72 voxels
                // behind the middle one.
                int tx = Mathf.RoundToInt(cx + i * 0.95f), tz = Mathf.RoundToInt(cz + 4.6f * s - i * i * 0.08f);
                g.Set(tx, Mathf.RoundToInt(cy + 2.4f * s), tz, (i & 1) == 0 ? b.Main : b.Dark);
                g.Set(tx, Mathf.RoundToInt(cy + 1.4f * s), tz, Socket);
            }
        }

        public static VoxelGrid Skull(VoxelPalette palette)
        {
            var g = new VoxelGrid(palette);
            g.Ellipsoid(0f, 5f, 0f, 4.6f, 4.2f, 5f, Bone);
            g.Ellipsoid(0f, 2.4f, 2.4f, 3.4f, 2f, 2.8f, BoneShade); // unbrowed cheek mass
            VoxelArt.Mottle(g, BoneShade, 3f, 0.72f, 11);
            for (int s = -1; s <= 1; s += 2)
            {
                g.Ellipsoid(s * 1.8f, 4.6f, 4f, 1.3f, 1.3f, 1.4f, Socket);
                g.Set(s * 4, 2, 1, BoneDark); // deep temple line
            }
            g.Ellipsoid(0f, 3f, 4.8f, 0.6f, 0.9f, 0.9f, Socket);
            for (int t = -2; t <= 2; t++)
            {
                g.Set(t, 1, 4, (t & 1) == 0 ? Bone : BoneDark);
                g.Set(t, 0, 3, (t & 1) == 0 ? BoneDark : Bone);
            }
            g.Box(-2, -1, 1, 2, -1, 3, BoneShade);
            for (int t = -2; t <= 2; t++) g.Set(t, 8, -1 + (t & 1), BoneDark); // crown ridge
            return g;
        }

        public static VoxelGrid Femur(VoxelPalette palette)
        {
            var g = new VoxelGrid(palette);
            g.Line(new Vector3(0f, 0f, -8f), new Vector3(0f, 0.5f, 8f), 1.2f, Bone);
            for (int s = -1; s <= 1; s += 2)
            {
                g.Ellipsoid(1.4f, 0f, s * 9f, 1.7f, 1.6f, 1.7f, BoneShade);
                g.Ellipsoid(-1.4f, 0.3f, s * 9f, 1.7f, 1.6f, 1.7f, BoneShade);
            }
            g.Ellipsoid(2.6f, 1f, 9f, 1.4f, 1.4f, 1.4f, Bone);
            VoxelArt.Mottle(g, BoneDark, 2.5f, 0.78f, 5);
            return g;
        }

        public static VoxelGrid Rib(VoxelPalette palette)
        {
            var g = new VoxelGrid(palette);
            var prev = new Vector3(-7f, 0f, -2f);
            for (int i = 1; i <= 6; i++)
            {
                float t = i / 6f;
                var cur = new Vector3(Mathf.Lerp(-7f, 7f, t), 0f, -2f + 6f * Mathf.Sin(t * Mathf.PI * 0.85f));
                g.Line(prev, cur, i < 5 ? 0.9f : 0.6f, i < 5 ? Bone : BoneShade);
                prev = cur;
            }
            g.Ellipsoid(-7.5f, 0f, -2.2f, 1.4f, 1.2f, 1.4f, BoneDark);
            return g;
        }

        // ---- Shovel teeth -------------------------------------------------------
        // Bone teeth along the shovel's head (x -3..3): taller teeth at odd x
        // with tips at y=12, plus lashing bits to either side of the row.
        public static VoxelGrid ShovelTeeth(VoxelPalette palette, int tier)
        {
            var m = BoneOf(tier);
            var g = new VoxelGrid(palette);
            if (m.Glows) palette.MarkGlow(m.Tip);
            for (int x = -3; x <= 3; x++)
            {
                bool center = (x & 1) != 0;
                int top = center ? 12 : 10;
                for (int y = 10; y <= top; y++)
                    g.Set(x, y, 0, y == top ? m.Tip : y == 10 ? m.Shade : m.Main);
                if (center) g.Set(x, 10, 1, m.Dark); // thicker at the base of each tall tooth
            }
            // Lashing bits on both sides.
            for (int y = 3; y <= 8; y += 5)
            {
                g.Set(-4, y, 0, m.Main); g.Set(4, y, 0, m.Main);
                g.Set(-4, y + 1, 0, m.Tip); g.Set(4, y + 1, 0, m.Tip);
            }
            return g;
        }

        // ---- Lightning rod ------------------------------------------------------
        // Tall iron pole on a grip plate, its height set per tier by RodHeight.
        // From tier 2 a glass sphere low on the shaft with a copper ground wire
        // draped down; side arms with extra points at tier 3; a copper helix up
        // the shaft at tier 4; a copper collar ring at tier 5.
        public static readonly int[] RodHeight = { 0, 17, 25, 32, 40, 50 };
        public static VoxelGrid LightningRod(VoxelPalette palette, int tier)
        {
            tier = Mathf.Clamp(tier, 1, 5);
            var g = new VoxelGrid(palette);
            int top = RodHeight[tier];
            // Grip: an iron plate at the bottom with a fitting above it.
            g.Box(-3, 0, -2, 3, 1, 2, Iron);
            g.Box(-2, 2, -2, 2, 2, 2, IronHi);
            // Iron pole, a plus-shaped cross-section with a band every sixth voxel.
            for (int y = 3; y <= top; y++)
            {
                g.Set(0, y, 0, (y % 6) == 0 ? IronHi : Iron);
                g.Set(1, y, 0, Iron);
                g.Set(-1, y, 0, Iron);
                g.Set(0, y, 1, Iron);
                g.Set(0, y, -1, Iron);
            }
            Point(g, 0, top);
            if (tier >= 2)
            {
                // Glass sphere + a copper lead.
                g.Ellipsoid(0f, 9f, 0f, 2.6f, 2.2f, 2.6f, Glass);
                g.Ellipsoid(-0.8f, 9.8f, -0.8f, 0.9f, 0.9f, 0.9f, GlassHi);
                g.Line(new Vector3(0f, 1f, 3f), new Vector3(0f, 0f, 4.5f), 0.5f, Copper);
                // The earth wire hangs 35 voxels below the plate in a small sine sway and kinks
                // out one voxel over its last stretch.
                for (int y = 0; y >= -35; y--) // earth wire draped to the ground
                    g.Set(Mathf.RoundToInt(0.8f * Mathf.Sin(y * 0.35f)), y, 4 + (y < -30 ? 1 : 0),
                        (y % 7) == 0 ? CopperHi : Copper);
            }
            if (tier >= 3)
            {
                // Two side arms, each jogging out and up to a point of its own.
                for (int s = -1; s <= 1; s += 2)
                {
                    g.Line(new Vector3(0f, top - 6f, 0f), new Vector3(s * 4f, top - 3f, 0f), 0.4f, Iron);
                    g.Line(new Vector3(s * 4f, top - 3f, 0f), new Vector3(s * 4f, top + 2f, 0f), 0.4f, Iron);
                    Point(g, s * 4, top + 2);
                }
            }
            if (tier >= 4)
            {
                // A live helix of copper up the shaft.
                for (int y = 12; y <= top - 9; y++)
                {
                    float a = y * 0.9f;
                    g.Set(Mathf.RoundToInt(Mathf.Cos(a) * 2.6f), y, Mathf.RoundToInt(Mathf.Sin(a) * 2.6f),
                        (y & 3) == 0 ? CopperHi : Copper);
                }
            }
            if (tier >= 5)
            {
                // A copper collar ring below the top.
                for (int s = 0; s < 40; s++)
                {
                    // 40 steps of 9° close the collar; each segment spans 0.16 rad (about 9.2°),
                    // so neighbours overlap slightly.
                    float a = s * 9f * Mathf.Deg2Rad;
                    g.Line(new Vector3(Mathf.Cos(a) * 5.5f, top - 8f, Mathf.Sin(a) * 5.5f),
                        new Vector3(Mathf.Cos(a + 0.16f) * 5.5f, top - 8f, Mathf.Sin(a + 0.16f) * 5.5f), 1.3f,
                        (s % 5) == 0 ? CopperHi : Copper);
                }
            }
            return g;
        }

        static void Point(VoxelGrid g, int x, int y)
        {
            g.Set(x, y + 1, 0, IronHi);
            g.Set(x, y + 2, 0, IronHi);
        }

        // ---- Candle -------------------------------------------------------------
        // A wax candle on a spattered wax base, with drips down its side and a
        // two-voxel wick; the flame sits at FlameAt.
        public static readonly Vector3 FlameAt = new Vector3(0f, 13.5f, 0f);
        public static VoxelGrid Candle(VoxelPalette palette)
        {
            var g = new VoxelGrid(palette);
            // The candle body on its spattered base.
            for (int x = -3; x <= 3; x++)
                for (int z = -3; z <= 3; z++)
                {
                    float r = Mathf.Sqrt(x * x + z * z);
                    // About 80% of the base cells within radius 3.4 get spatter, picked by a fixed
                    // hash so the pattern is stable.
                    if (r <= 3.4f && VoxelArt.Hash(x + 9, z + 9, 2) < 0.8f) g.Set(x, 0, z, WaxShade);
                    if (r > 2.3f) continue;
                    int h = 9 + (x == 1 && z == 0 ? 1 : 0); // one shoulder stands proud
                    for (int y = 1; y <= h; y++) g.Set(x, y, z, r > 1.6f && ((x + z + y) % 5) == 0 ? WaxShade : Wax);
                }
            // Drips: five wax runs down the side.
            for (int c = 0; c < 5; c++)
            {
                Vector3 m = Polar(2.7f, c * 72f + 20f, 0f);
                // Drip runs are 2 to 6 voxels long, counting down from the top of the body at y =
                // 9.
                int run = 2 + (int)(VoxelArt.Hash(c, 5, 1) * 5f);
                for (int y = 9; y > 9 - run; y--)
                    g.Set(Mathf.RoundToInt(m.x), y, Mathf.RoundToInt(m.z), c % 2 == 0 ? Wax : WaxShade);
            }
            // The wick rises from y = 10 to 11, above the body top; the taller shoulder at (1, 10,
            // 0) sits beside it.
            g.Set(0, 10, 0, Wick);
            g.Set(0, 11, 0, Wick);
            return g;
        }

        public static VoxelGrid CandleFlame(VoxelPalette palette)
        {
            var g = new VoxelGrid(palette);
            palette.MarkGlow(FlameOuter);
            palette.MarkGlow(FlameCore);
            for (int y = -2; y <= 3; y++)
            {
                // The flame widens by 0.2 per step below y = 0 and narrows by 0.45 per step above,
                // so it tapers to nothing near y = 3.
                float r = y <= 0 ? 1.4f + 0.2f * y : 1.4f - 0.45f * y;
                for (int x = -2; x <= 2; x++)
                    for (int z = -2; z <= 2; z++)
                        if (x * x + z * z <= r * r + 0.3f)
                            g.Set(x, y, z, (x * x + z * z) <= 0.6f && y < 2 ? FlameCore : FlameOuter);
            }
            return g;
        }
    }
}
