using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The voxel models of the ground pickups, built once by <see cref="Pickup.VoxelModel"/>: the
    /// health heart and the gem magnet. Both face the front (-z) and are a few voxels deep.
    /// </summary>
    public static class PickupVoxels
    {
        static Color Hex(int rgb) => VoxelDraw.Hex(rgb);

        /// <summary>A plump red heart with a glowing highlight on its upper left lobe.</summary>
        public static VoxelGrid Heart()
        {
            var g = new VoxelGrid(new VoxelPalette());
            Color red = Hex(0xe0223a), deep = Hex(0x8e1022), shine = Hex(0xffb0bc);
            g.Palette.MarkGlow(shine);
            // Two lobes and a point: each row of the heart is filled where it is inside the
            // classic implicit heart (x² + y² - 1)³ - x²y³ ≤ 0, scaled to 16 voxels across.
            const float R = 8f;
            for (int y = -10; y <= 8; y++)
                for (int x = -9; x <= 9; x++)
                {
                    float u = x / R, v = y / R + 0.1f;
                    float a = u * u + v * v - 1f;
                    if (a * a * a - u * u * v * v * v > 0f) continue;
                    // The heart is rounder in the middle: thicker there than at the rim.
                    int depth = Mathf.Abs(x) < 5 && y > -6 ? 3 : 2;
                    // Red at the front, a darker back face.
                    for (int z = -depth; z <= depth; z++)
                        g.Set(x, y, z, z == depth ? deep : red);
                }
            // The highlight on the front of the left lobe.
            g.Set(-4, 5, -3, shine); g.Set(-3, 5, -3, shine); g.Set(-4, 4, -3, shine);
            g.Set(-4, 6, -3, shine); g.Set(-3, 6, -3, shine);
            return g;
        }

        /// <summary>A red horseshoe magnet, its two poles tipped with glowing steel.</summary>
        public static VoxelGrid Magnet()
        {
            var g = new VoxelGrid(new VoxelPalette());
            Color red = Hex(0xd8282c), deep = Hex(0x8a1416), steel = Hex(0xdfe8f2);
            g.Palette.MarkGlow(steel);
            // The bend: a half ring of radius 6, two voxels thick, at the top.
            for (int y = 0; y <= 8; y++)
                for (int x = -8; x <= 8; x++)
                {
                    float r = Mathf.Sqrt(x * x + y * y);
                    if (r < 4.5f || r > 8.4f) continue;
                    for (int z = -2; z <= 2; z++)
                        g.Set(x, y, z, Mathf.Abs(z) == 2 || r > 7.6f ? deep : red);
                }
            // The two legs hang down from the bend; the last four rows are the steel poles.
            for (int y = -8; y < 0; y++)
                for (int x = 5; x <= 8; x++)
                    for (int z = -2; z <= 2; z++)
                    {
                        Color c = y < -4 ? steel : (Mathf.Abs(z) == 2 || x == 8 ? deep : red);
                        g.SetM(x, y, z, c);
                    }
            return g;
        }
    }
}
