using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The per-block table of the voxel worlds: each block's name, its two colours, how glossy it
    /// is, whether it is liquid, glowing or burning, and how solid it is; and the material its
    /// faces are drawn with. Tables are indexed by the block byte, so 256 slots cover every id;
    /// a block missing from the list reads as plain grey stone.
    /// </summary>
    public static class VoxelMaterials
    {
        /// <summary>One block's look and nature.</summary>
        public sealed class Def
        {
            public string name;
            /// <summary>The two colours a block's texture and its liquid ripples are mixed between.</summary>
            public Color a, b;
            public float smoothness;
            public bool liquid, glow, hot;
            public VoxelSolidity solidity;
        }

        /// <summary>Texture size: the world's UVs run 1/64 per voxel, so each voxel face shows one texel.</summary>
        const int TexSize = 64;

        static Def[] defs;
        static readonly Material[] materials = new Material[256];

        // Materials are dropped with the domain, as Liquids does with its own.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { System.Array.Clear(materials, 0, materials.Length); }

        static Def[] Defs
        {
            get
            {
                if (defs != null) return defs;
                var d = new Def[256];
                for (int i = 0; i < 256; i++)
                    d[i] = new Def { name = ((Block)i).ToString(), a = Hex(0x4A4843), b = Hex(0x5C5954), smoothness = 0.1f, solidity = VoxelSolidity.Wall };
                d[0] = new Def { name = "Air", solidity = VoxelSolidity.None };
                const VoxelSolidity G = VoxelSolidity.Ground, W = VoxelSolidity.Wall, N = VoxelSolidity.None;
                void S(Block k, int a, int b, VoxelSolidity s, float smooth = 0.1f, bool liquid = false, bool glow = false, bool hot = false)
                    => d[(byte)k] = new Def { name = k.ToString(), a = Hex(a), b = Hex(b), solidity = s, smoothness = smooth, liquid = liquid, glow = glow, hot = hot };
                // Ground: what is walked on out of doors and on floors. Wall: what things are built of.
                S(Block.Mud, 0x3B2F24, 0x4A3A2B, G, 0.25f);
                S(Block.DeadGrass, 0x4A4630, 0x5C5538, G);
                S(Block.Cobble, 0x4A4843, 0x5E5B54, G);
                S(Block.Flagstone, 0x56534C, 0x6A665D, G);
                S(Block.CastleStone, 0x55524F, 0x6A6762, W);
                S(Block.DarkStone, 0x3A3836, 0x48453F, W);
                S(Block.MossStone, 0x4A5040, 0x5A6147, W);
                S(Block.Rock, 0x4A443C, 0x5C554B, G);
                S(Block.Planks, 0x4D3826, 0x6B5138, W);
                S(Block.Beam, 0x2C2017, 0x3D2C1F, W);
                S(Block.Slate, 0x33363D, 0x41454E, W, 0.2f);
                S(Block.Thatch, 0x6B5A36, 0x806B40, W);
                S(Block.Iron, 0x2A2A2F, 0x3A3A40, W, 0.35f);
                S(Block.Bones, 0x9C9073, 0xCFC4A3, G);
                S(Block.Blood, 0x4A0606, 0x6E0A0A, G, 0.5f);
                S(Block.Water, 0x1E3A44, 0x3C5E66, N, 0.9f, liquid: true);
                S(Block.Lava, 0xFF4A0A, 0xFFA030, N, 0.6f, liquid: true, glow: true);
                S(Block.Obsidian, 0x1A1520, 0x2A2233, G, 0.6f);
                S(Block.Embers, 0xC2410C, 0xFF7A1A, G, glow: true, hot: true);
                S(Block.StainedGlass, 0x8A2A22, 0x2A3A8A, W, 0.7f, glow: true);
                S(Block.Carpet, 0x5C0B0D, 0x6E1418, G);
                S(Block.Marble, 0x9A9690, 0xB2AEA6, G, 0.4f);
                S(Block.Hellrock, 0x3B120E, 0x56201A, G);
                S(Block.Gold, 0xA67C2A, 0xC89A3A, W, 0.55f);
                S(Block.Ash, 0x4E4A45, 0x625D56, G);
                S(Block.Rune, 0xC9423A, 0xFF6A50, W, glow: true);
                S(Block.Ivy, 0x2E3A1E, 0x3E4E28, W);
                S(Block.Banner, 0x5C0B0D, 0x4A0A0C, W);
                S(Block.Soil, 0x2B2117, 0x3A2D1F, G);
                S(Block.Charred, 0x1C1814, 0x2A241E, G);
                S(Block.Sandstone, 0x7A6646, 0x8E7852, W);
                S(Block.BoneWhite, 0xCFC4A3, 0xE0D7BC, W);
                S(Block.Flesh, 0x6E3A34, 0x8A4A42, G, 0.45f);
                S(Block.ShallowWater, 0x3C5E66, 0x5A7C80, N, 0.85f, liquid: true);
                S(Block.Needles, 0x3A2E1E, 0x4A3B24, G);
                S(Block.Moss, 0x3E4A2E, 0x4E5C36, G);
                S(Block.Rust, 0x4F2D1C, 0x6B3D24, W, 0.2f);
                S(Block.Astral, 0x6A5FC0, 0xB0A8FF, W, 0.5f, glow: true);
                S(Block.ToxicWater, 0x5A6A1E, 0x8A9A30, N, 0.8f, liquid: true);
                S(Block.Sludge, 0x4A4A1E, 0x5E5A26, G, 0.4f);
                defs = d;
                return defs;
            }
        }

        static Color Hex(int rgb) => new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        public static Def Get(Block block) => Defs[(byte)block];

        public static bool IsLiquid(byte block) => Defs[block].liquid;

        /// <summary>None for air and liquids; Ground and Wall are both solid.</summary>
        public static VoxelSolidity Solidity(byte block) => Defs[block].solidity;

        /// <summary>Burning ground, which the surface maps record as hot.</summary>
        public static bool IsHot(byte block) => Defs[block].hot;

        /// <summary>
        /// The material a block's faces are drawn with, made once per block. Liquids take the
        /// shared liquid material; other blocks a texture mixed between the block's two colours
        /// texel by texel, point-filtered so each voxel face reads as one tone, emissive where the
        /// block glows.
        /// </summary>
        public static Material Mat(byte block)
        {
            var cached = materials[block];
            // A destroyed material compares equal to null and is made again.
            if (cached != null) return cached;
            var def = Defs[block];
            if (def.liquid) return materials[block] = Liquids.Material(block);

            var pixels = new Color[TexSize * TexSize];
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                {
                    // Mostly the base colour with the odd lighter voxel, plus a broad patchiness
                    // eight texels across so large walls are not flat.
                    float patch = VoxelWorld.Hash(x / 8, y / 8, block, 5);
                    float grain = VoxelWorld.Hash(x, y, block, 9);
                    pixels[y * TexSize + x] = Color.Lerp(def.a, def.b, Mathf.Clamp01(0.55f * grain * grain + 0.45f * patch));
                }
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true) { name = def.name + " Voxels" };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels(pixels);
            tex.Apply(true, true);

            Color mid = Color.Lerp(def.a, def.b, 0.5f);
            Material m = def.glow ? new Material(Prims.GlowMat(mid)) { mainTexture = tex } : Prims.TexturedMat(tex, Color.white);
            m.name = "Voxel " + def.name;
            if (def.glow && m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", def.smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", def.smoothness);
            return materials[block] = m;
        }
    }
}
