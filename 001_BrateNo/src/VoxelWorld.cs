using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Sparse chunked voxel store with metre-space shape primitives and a greedy mesher.
    ///
    /// The world is a hash map of 16³ chunks rather than one dense array, so empty space costs nothing
    /// until blocks are written into it. Coordinates are 0.5 m voxel units (<see cref="V"/>).
    ///
    /// Meshing works per region of R³ voxels, baked from a border-padded copy of the region so faces at
    /// region edges see their neighbours. Quads are greedy-merged with one palette material per quad.
    /// </summary>
    public sealed class VoxelWorld
    {
        /// <summary>Metres per voxel.</summary>
        public const float V = 0.5f;
        const int CS = 16;
        public const int ChunkSize = 16;

        // Bake window: an R³ region plus a one-voxel border on every side, so faces between a region's
        // voxels and its neighbours' bake correctly at region edges.
        const int R = 32;
        const int P = R + 2;

        /// <summary>
        /// Keyed by the packed chunk coordinate from Key; each value is a 16³ = 4096-byte palette
        /// array indexed as in Get.
        /// </summary>
        readonly Dictionary<long, byte[]> chunks = new Dictionary<long, byte[]>();
        /// <summary>
        /// Shared by Get and Chunk, so a lookup through one reuses the other's last result. Any
        /// code that removes or replaces a chunk must also reset this pair.
        /// </summary>
        long lastKey = long.MinValue;   // single-entry chunk cache
        byte[] lastChunk;

        public int ChunkCount => chunks.Count;

        // 13 bits per axis → chunk coordinates in [-4096, 4096).
        static long Key(int cx, int cy, int cz) => ((long)(cx + 4096) << 26) | ((long)(cy + 4096) << 13) | (cz + 4096);

        /// <summary>
        /// Rounds toward negative infinity, so voxel -1 falls in chunk -1, not chunk 0. Example
        /// with b = 16: -1 gives -1, -16 gives -1, -17 gives -2, 15 gives 0.
        /// </summary>
        static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        // ---- voxel <-> metre -----------------------------------------------------

        /// <summary>Voxel index nearest to <paramref name="metres"/>.</summary>
        public static int Vx(float metres) => Mathf.RoundToInt(metres / V);

        // ---- chunk access --------------------------------------------------------

        public byte Get(int x, int y, int z)
        {
            int cx = FloorDiv(x, CS), cy = FloorDiv(y, CS), cz = FloorDiv(z, CS);
            long k = Key(cx, cy, cz);
            byte[] c;
            // The cache also remembers a missing chunk (lastChunk null), so repeated reads in
            // empty space skip the dictionary lookup.
            if (k == lastKey) c = lastChunk;
            else { chunks.TryGetValue(k, out c); lastKey = k; lastChunk = c; }
            // Local index is x-major, then y, then z: ((lx*16 + ly)*16 + lz), each in [0,16). A
            // missing chunk reads as air, so reads never allocate.
            return c == null ? (byte)0 : c[((x - cx * CS) * CS + (y - cy * CS)) * CS + (z - cz * CS)];
        }

        public void Set(int x, int y, int z, byte b)
        {
            int cx = FloorDiv(x, CS), cy = FloorDiv(y, CS), cz = FloorDiv(z, CS);
            // Writing air (b == 0) passes create = false, so clearing voxels in unallocated space
            // is a no-op.
            byte[] c = Chunk(cx, cy, cz, b != 0);
            if (c != null) c[((x - cx * CS) * CS + (y - cy * CS)) * CS + (z - cz * CS)] = b;
        }

        /// <summary>True when (x,y,z) is solid.</summary>
        public bool Solid(int x, int y, int z) => Get(x, y, z) != 0;

        /// <summary>Every chunk, once, with its origin in voxel units and the palette array <b>by reference</b>.</summary>
        public void ForEachChunk(Action<int, int, int, byte[]> visit)
        {
            foreach (KeyValuePair<long, byte[]> kv in chunks)
            {
                long k = kv.Key;
                // Inverse of Key: each 13-bit field is masked with 8191 and shifted back by 4096
                // to recover a signed chunk coordinate.
                int cx = (int)(k >> 26 & 8191) - 4096, cy = (int)(k >> 13 & 8191) - 4096, cz = (int)(k & 8191) - 4096;
                visit(cx * CS, cy * CS, cz * CS, kv.Value);
            }
        }

        /// <summary>The palette array of the chunk containing voxel (x,y,z), or null.</summary>
        public byte[] ChunkAt(int x, int y, int z)
        {
            chunks.TryGetValue(Key(FloorDiv(x, CS), FloorDiv(y, CS), FloorDiv(z, CS)), out byte[] c);
            return c;
        }

        /// <param name="create">
        /// True allocates a missing chunk; false returns null for it, so writing air into empty space
        /// never allocates.
        /// </param>
        byte[] Chunk(int cx, int cy, int cz, bool create)
        {
            long k = Key(cx, cy, cz);
            // A cached null is returned only when not creating; a create request for a cached
            // missing chunk falls through so it gets allocated.
            if (k == lastKey && (lastChunk != null || !create)) return lastChunk;
            // New chunks start all zero, so every voxel in them is air until written.
            if (!chunks.TryGetValue(k, out byte[] c) && create) chunks[k] = c = new byte[CS * CS * CS];
            lastKey = k; lastChunk = c;
            return c;
        }

        // ---- bulk fill -----------------------------------------------------------

        /// <summary>Set every voxel in [x0,x1) × [y0,y1) × [z0,z1) to <paramref name="b"/>, one pass per chunk touched.</summary>
        public void FillV(int x0, int y0, int z0, int x1, int y1, int z1, byte b)
        {
            // Corners may come in either order; they are swapped so the loops below always run low
            // to high.
            if (x1 < x0) { int t = x1; x1 = x0; x0 = t; }
            if (y1 < y0) { int t = y1; y1 = y0; y0 = t; }
            if (z1 < z0) { int t = z1; z1 = z0; z0 = t; }
            // An empty range on any axis writes nothing and allocates no chunk.
            if (x0 == x1 || y0 == y1 || z0 == z1) return;
            // Uses x1 - 1 because the upper bound is exclusive. A range ending exactly on a chunk
            // boundary (x1 = 32) must stop at chunk 1, not reach into chunk 2.
            for (int cx = FloorDiv(x0, CS); cx <= FloorDiv(x1 - 1, CS); cx++)
                for (int cy = FloorDiv(y0, CS); cy <= FloorDiv(y1 - 1, CS); cy++)
                    for (int cz = FloorDiv(z0, CS); cz <= FloorDiv(z1 - 1, CS); cz++)
                    {
                        byte[] c = Chunk(cx, cy, cz, b != 0);
                        if (c == null) continue;
                        // Clips the fill range to this chunk and turns it into local offsets in
                        // [0,16]. Example: x0 = 10, x1 = 40 in chunk 1 gives ix0 = 0, ix1 = 16.
                        int ix0 = Math.Max(x0, cx * CS) - cx * CS, ix1 = Math.Min(x1, cx * CS + CS) - cx * CS;
                        int iy0 = Math.Max(y0, cy * CS) - cy * CS, iy1 = Math.Min(y1, cy * CS + CS) - cy * CS;
                        int iz0 = Math.Max(z0, cz * CS) - cz * CS, iz1 = Math.Min(z1, cz * CS + CS) - cz * CS;
                        for (int x = ix0; x < ix1; x++)
                            for (int y = iy0; y < iy1; y++)
                            {
                                // Base index of the z-run at local (x,y). The innermost loop fills
                                // consecutive bytes.
                                int row = (x * CS + y) * CS;
                                for (int z = iz0; z < iz1; z++) c[row + z] = b;
                            }
                    }   // for cz for cy for cx
        }

        // ---- metre-space shape primitives ---------------------------------------

        /// <summary>Axis-aligned box in metres — the one primitive every other shape lowers to.</summary>
        public void Box(float x0, float y0, float z0, float x1, float y1, float z1, Block b)
            => FillV(Vx(x0), Vx(y0), Vx(z0), Vx(x1), Vx(y1), Vx(z1), (byte)b);

        /// <summary>Carve a box of air — doors, windows, tunnel mouths, pillar cut-outs.</summary>
        public void Carve(float x0, float y0, float z0, float x1, float y1, float z1) => Box(x0, y0, z0, x1, y1, z1, Block.Air);

        /// <summary>Four walls of thickness <paramref name="t"/> enclosing the rectangle.</summary>
        public void Walls(float x0, float z0, float x1, float z1, float y0, float y1, float t, Block b)
        {
            // The z-side walls span the full x length, and the x-side walls span the full z
            // length, so the corners are filled twice with the same block.
            Box(x0, y0, z0, x1, y1, z0 + t, b);
            Box(x0, y0, z1 - t, x1, y1, z1, b);
            Box(x0, y0, z0, x0 + t, y1, z1, b);
            Box(x1 - t, y0, z0, x1, y1, z1, b);
        }

        /// <summary>Upright cylinder/pillar/tower of radius <paramref name="r"/> on footprint centre;
        /// <paramref name="inner">0 = solid column</paramref>, >0 = hollow tube.</summary>
        public void Cylinder(float cx, float cz, float r, float y0, float y1, Block b, float inner = 0f)
        {
            // The search box is widened by one voxel on each side so rounding in Vx cannot drop
            // edge columns. The distance test below decides which columns are kept.
            int x0 = Vx(cx - r) - 1, x1 = Vx(cx + r) + 1, z0 = Vx(cz - r) - 1, z1 = Vx(cz + r) + 1;
            int iy0 = Vx(y0), iy1 = Vx(y1);
            float r2 = r * r, ri2 = inner * inner;
            for (int x = x0; x < x1; x++)
                for (int z = z0; z < z1; z++)
                {
                    // Distance is measured from the voxel's centre, at (x + 0.5) * V metres, not
                    // from its corner.
                    float dx = (x + 0.5f) * V - cx, dz = (z + 0.5f) * V - cz, d2 = dx * dx + dz * dz;
                    if (d2 > r2) continue;
                    // When inner is greater than zero, columns strictly inside the inner radius
                    // stay untouched. The tube only skips the core; it does not carve it.
                    if (inner > 0f && d2 < ri2) continue;
                    FillV(x, iy0, z, x + 1, iy1, z + 1, (byte)b);
                }
        }

        /// <summary>Cone on footprint centre, radius <paramref name="r"/> at <paramref name="y0"/> down
        /// to a point at <paramref name="y0"/>+<paramref name="height"/> — spire, turret.</summary>
        /// <remarks>
        /// Built from <see cref="Cylinder"/> one half-voxel-thick slab at a time.
        /// </remarks>
        public void Cone(float cx, float cz, float r, float y0, float height, Block b)
        {
            // One 0.5 m slab per step, with at least one. Example: height 3 m gives 6 slabs whose
            // radius shrinks linearly from r toward r/6.
            int steps = Mathf.Max(1, Vx(height));
            for (int i = 0; i < steps; i++)
            {
                float rr = r * (1f - i / (float)steps);
                if (rr < 0.25f) rr = 0.25f;                  // floor so it never pinches out
                Cylinder(cx, cz, rr, y0 + i * V, y0 + (i + 1) * V, b);
            }
        }

        /// <summary>Stepped pyramid whose base spans x0..x1/z0..z1, each tier one half-voxel smaller than the last.</summary>
        public void Pyramid(float x0, float z0, float x1, float z1, float y0, Block b)
        {
            float y = y0;
            // Each tier shrinks each side by V, so the span drops by 1 m per tier. The 0.25 m
            // threshold stops once fewer than one voxel's width is left, which allows for float
            // error.
            while (x1 - x0 > 0.25f && z1 - z0 > 0.25f)
            {
                Box(x0, y, z0, x1, y + V, z1, b);
                x0 += V; x1 -= V; z0 += V; z1 -= V; y += V;
            }
        }

        /// <summary>Stepped gable narrowing in x, ridge running along z. <paramref name="gableEnd"/> fills the triangular front/back walls when not Air.</summary>
        public void GableZ(float x0, float z0, float x1, float z1, float y0, Block b, Block gableEnd = Block.Air)
        {
            float y = y0;
            while (x1 - x0 > 0.25f)
            {
                Box(x0, y, z0, x1, y + V, z1, b);
                if (gableEnd != Block.Air)
                {
                    // The end walls are inset by one voxel on x and run from V to 1 m in from each
                    // z edge, so they sit just inside the roof tier.
                    Box(x0 + V, y, z0 + V, x1 - V, y + V, z0 + 1f, gableEnd);
                    Box(x0 + V, y, z1 - 1f, x1 - V, y + V, z1 - V, gableEnd);
                }
                x0 += V; x1 -= V; y += V;
            }
        }

        /// <summary>Stepped gable narrowing in z, ridge running along x.</summary>
        public void GableX(float x0, float z0, float x1, float z1, float y0, Block b)
        {
            float y = y0;
            while (z1 - z0 > 0.25f)
            {
                Box(x0, y, z0, x1, y + V, z1, b);
                z0 += V; z1 -= V; y += V;
            }
        }

        /// <summary>Axis-aligned ellipsoid, half-extents <paramref name="r"/> metres on <paramref name="c"/>, with per-voxel radial noise in [0,1] and seed for ragged silhouettes.</summary>
        public void Ellipsoid(Vector3 c, Vector3 r, Block b, float noise = 0f, int seed = 0)
        {
            int x0 = Vx(c.x - r.x) - 1, x1 = Vx(c.x + r.x) + 1, y0 = Vx(c.y - r.y) - 1, y1 = Vx(c.y + r.y) + 1, z0 = Vx(c.z - r.z) - 1, z1 = Vx(c.z + r.z) + 1;
            for (int x = x0; x < x1; x++)
                for (int y = y0; y < y1; y++)
                    for (int z = z0; z < z1; z++)
                    {
                        float dx = (x + 0.5f) * V - c.x, dy = (y + 0.5f) * V - c.y, dz = (z + 0.5f) * V - c.z;
                        // Noise shrinks the unit threshold per voxel by up to the noise amount,
                        // eating into the surface unevenly. The same seed always gives the same
                        // silhouette.
                        float s = 1f - (noise > 0f ? Hash(x, y, z, seed) * noise : 0f);
                        // Normalised ellipsoid test: sum of (d/r)² <= s. A zero half-extent
                        // divides by zero.
                        if (dx * dx / (r.x * r.x) + dy * dy / (r.y * r.y) + dz * dz / (r.z * r.z) <= s) Set(x, y, z, (byte)b);
                    }
        }

        /// <summary>Staircase whose treads advance along +z, climbing or descending from <paramref name="y0"/> to <paramref name="y1"/>. Each tread fills down to <paramref name="baseY"/>, so the underside is always solid. Returns the z of the last tread's far edge.</summary>
        public float StairsZ(float x0, float x1, float z0, float y0, float y1, float tread, Block b, float baseY)
        {
            // One tread per voxel of height difference. Equal heights give zero steps, so nothing
            // is built and z0 is returned.
            int steps = Mathf.Abs(Vx(y1) - Vx(y0));
            float sgn = y1 >= y0 ? 1f : -1f;
            for (int i = 0; i < steps; i++)
            {
                float top = y0 + sgn * (i + 1) * V;
                if (sgn < 0f)
                {
                    // descending: each step top sits one voxel below the previous, the first one voxel below y0
                    top = y0 - (i + 1) * V;
                }
                float za = z0 + i * tread, zb = za + tread;
                Box(x0, baseY, za, x1, top, zb, b);
                // Descending flights clear space from each tread's top up to y0 + 6 m across the
                // tread's footprint.
                if (sgn < 0f) Carve(x0, top, za, x1, y0 + 6f, zb);   // headroom above each step
            }
            return z0 + steps * tread;   // z of the bottom tread's far edge
        }

        /// <summary>Ascending staircase along x: one <see cref="Box"/> per tread, each half a voxel
        /// higher. <paramref name="dirX"/> is +1/-1 to run the flight either way.</summary>
        public void StairsX(float x0, float z0, float z1, float y0, float y1, float tread, float dirX, Block b, float baseY)
        {
            int steps = Mathf.Abs(Vx(y1) - Vx(y0));
            for (int i = 0; i < steps; i++)
            {
                float top = y0 + (i + 1) * V;
                // With dirX = -1, xb is less than xa. Box passes the reversed corners to FillV,
                // which reorders them.
                float xa = x0 + dirX * i * tread, xb = xa + dirX * tread;
                Box(xa, baseY, z0, xb, top, z1, b);
            }
        }

        /// <summary>Arched tunnel running along z: a rectangular opening <paramref name="width"/> wide
        /// under a round intrados whose crown reaches <paramref name="height"/> above the floor.</summary>
        /// <remarks>Only carves; solid above the crown stays solid.</remarks>
        public void ArchZ(float cx, float width, float y0, float height, float z0, float z1)
        {
            // Spring line is where the round part starts. If the height is less than half the
            // width, it clamps to the floor and the arch is only the circular cap.
            float ra = width * 0.5f, spring = y0 + Mathf.Max(0f, height - ra);
            Carve(cx - ra, y0, z0, cx + ra, spring, z1);
            for (float y = spring; y < y0 + height; y += V)
            {
                // Sampled at the middle of each half-voxel layer. The half-width follows the
                // circle half = sqrt(ra² - d²). Example: ra = 2, d = 1.25 gives half ≈ 1.56.
                float d = y + V * 0.5f - spring, half = Mathf.Sqrt(Mathf.Max(0f, ra * ra - d * d));
                if (half < V * 0.5f) break;                  // crown — nothing left to carve in
                Carve(cx - half, y, z0, cx + half, y + V, z1);
            }
        }

        /// <summary>Arched tunnel running along x: as <see cref="ArchZ"/> but centred on <paramref name="cz"/>.</summary>
        public void ArchX(float cz, float width, float y0, float height, float x0, float x1)
        {
            float ra = width * 0.5f, spring = y0 + Mathf.Max(0f, height - ra);
            Carve(x0, y0, cz - ra, x1, spring, cz + ra);
            for (float y = spring; y < y0 + height; y += V)
            {
                float d = y + V * 0.5f - spring, half = Mathf.Sqrt(Mathf.Max(0f, ra * ra - d * d));
                if (half < V * 0.5f) break;                  // crown — nothing left to carve in
                Carve(x0, y, cz - half, x1, y + V, cz + half);
            }
        }

        /// <summary>Crenellation run along x: 1 m tall merlons of width <paramref name="merlon"/>
        /// with equal gaps between them.</summary>
        public void CrenelX(float x0, float x1, float z0, float z1, float y, Block b, float merlon = 1f)
        {
            // Steps by two merlon widths, leaving one gap per merlon. The last merlon is clipped
            // at x1. The 0.01 margin skips a sliver merlon caused by float drift.
            for (float x = x0; x < x1 - 0.01f; x += merlon * 2f)
                Box(x, y, z0, Mathf.Min(x + merlon, x1), y + 1f, z1, b);
        }

        /// <summary>Crenellation run along z: as <see cref="CrenelX"/>.</summary>
        public void CrenelZ(float z0, float z1, float x0, float x1, float y, Block b, float merlon = 1f)
        {
            for (float z = z0; z < z1 - 0.01f; z += merlon * 2f)
                Box(x0, y, z, x1, y + 1f, Mathf.Min(z + merlon, z1), b);
        }

        /// <summary>Recolor occupied voxels in the metre box to <paramref name="to"/>; when
        /// <paramref name="from"/> is not Air only voxels of that block change.</summary>
        /// <param name="chance">0..1, the per-voxel probability of the recolour.</param>
        public void Recolor(float x0, float y0, float z0, float x1, float y1, float z1, Block to, float chance = 1f, Block from = Block.Air, int seed = 0)
        {
            // Unlike FillV, the upper corner is exclusive after rounding, so a box whose min and
            // max round to the same voxel changes nothing.
            int ax = Vx(Mathf.Min(x0, x1)), bx = Vx(Mathf.Max(x0, x1));
            int ay = Vx(Mathf.Min(y0, y1)), by = Vx(Mathf.Max(y0, y1));
            int az = Vx(Mathf.Min(z0, z1)), bz = Vx(Mathf.Max(z0, z1));
            for (int x = ax; x < bx; x++)
                for (int y = ay; y < by; y++)
                    for (int z = az; z < bz; z++)
                    {
                        byte b = Get(x, y, z);
                        if (b == 0) continue;
                        if (from != Block.Air && b != (byte)from) continue;
                        // The same hash and seed select the same voxels each time, so repeated
                        // calls are reproducible.
                        if (chance < 1f && Hash(x, y, z, seed) > chance) continue;
                        Set(x, y, z, (byte)to);
                    }
        }

        /// <summary>Flat decal of <paramref name="radius"/> metres near height <paramref name="y"/>: each column in the footprint recolours its topmost occupied voxel within two voxels to <paramref name="b"/>.</summary>
        /// <param name="raggedness">0..1, how irregular the outline is — 0 is a perfect circle.</param>
        public void Splat(float cx, float cz, float radius, float y, Block b, float raggedness = 0.45f, int seed = 0)
        {
            // The column scan centres on the voxel just below y and looks two voxels up and down
            // from it.
            int top = Vx(y) - 1, x0 = Vx(cx - radius), x1 = Vx(cx + radius), z0 = Vx(cz - radius), z1 = Vx(cz + radius);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    float dx = (x + 0.5f) * V - cx, dz = (z + 0.5f) * V - cz;
                    // The radius threshold shrinks per column by hash × raggedness. The y argument
                    // is fixed at 7, so the outline depends only on x, z and the seed.
                    if (Mathf.Sqrt(dx * dx + dz * dz) / radius > 1f - Hash(x, 7, z, seed) * raggedness) continue;
                    for (int y2 = top + 2; y2 >= top - 2; y2--)
                        if (Get(x, y2, z) != 0)
                        {
                            // Only the topmost solid voxel in the window is considered. If the
                            // voxel above it is also solid, the column is left alone rather than
                            // searching lower.
                            if (Get(x, y2 + 1, z) != 0) break;           // covered — not a surface voxel
                            Set(x, y2, z, (byte)b);
                            break;
                        }
                }
        }

        /// <summary>Random erosion across a patch — each occupied voxel with an air neighbour (±x, +y, ±z) has <paramref name="chance"/> probability of being removed.</summary>
        public void Erode(float x0, float y0, float z0, float x1, float y1, float z1, float chance, int seed = 0)
        {
            int ax = Vx(Mathf.Min(x0, x1)), bx = Vx(Mathf.Max(x0, x1));
            int ay = Vx(Mathf.Min(y0, y1)), by = Vx(Mathf.Max(y0, y1));
            int az = Vx(Mathf.Min(z0, z1)), bz = Vx(Mathf.Max(z0, z1));
            // Removals are collected first and applied afterward, so a voxel removed in this pass
            // cannot expose its neighbours within the same pass.
            var kill = new List<(int, int, int)>();
            for (int x = ax; x < bx; x++)
                for (int y = ay; y < by; y++)
                    for (int z = az; z < bz; z++)
                    {
                        if (Get(x, y, z) == 0) continue;
                        // Below (-y) is not checked, so a voxel exposed only from underneath is
                        // never eroded.
                        if (Get(x + 1, y, z) != 0 && Get(x - 1, y, z) != 0 && Get(x, y + 1, z) != 0 && Get(x, y, z + 1) != 0 && Get(x, y, z - 1) != 0) continue;
                        if (Hash(x, y, z, seed) < chance) kill.Add((x, y, z));
                    }
            foreach (var (x, y, z) in kill) Set(x, y, z, 0);
        }

        /// <summary>Scatter single blocks at height <paramref name="y"/> over the footprint: a voxel is
        /// placed where it is empty, the voxel below is solid and its hash falls within <paramref name="density"/>.</summary>
        public void Rubble(float x0, float z0, float x1, float z1, float y, float density, Block b, int seed = 0)
        {
            int ax = Vx(Mathf.Min(x0, x1)), bx = Vx(Mathf.Max(x0, x1));
            int az = Vx(Mathf.Min(z0, z1)), bz = Vx(Mathf.Max(z0, z1));
            int iy = Vx(y);
            for (int x = ax; x < bx; x++)
                for (int z = az; z < bz; z++)
                    if (Hash(x, iy, z, seed + 3) <= density && Get(x, iy, z) == 0 && Get(x, iy - 1, z) != 0)
                        Set(x, iy, z, (byte)b);
        }

        /// <summary>Cheap reproducible per-voxel [0,1) hash.</summary>
        public static float Hash(int x, int y, int z, int seed)
        {
            int h = x * 374761393 + y * 668265263 + z * 1274126177 + seed * 974634917;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0,1) in steps of
            // 1/16777216. Integer overflow in the multiplies wraps in unchecked C#.
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xffffff) / 16777216f;
        }

        // ---- bake ----------------------------------------------------------------

        /// <summary>Meshes the world under a new child of <paramref name="parent"/> and returns it: per R³
        /// region a solid mesh and a liquid mesh, and with <paramref name="collider"/> the region's solid
        /// boxes as box colliders, grouped by solidity class. Regions are meshed in parallel from their
        /// padded copies, then turned into objects here on the calling thread. Liquid and burning ground go
        /// to a <see cref="SurfaceMap"/> on the returned object, live while it is active.</summary>
        public Transform Bake(Transform parent, string name, bool collider)
        {
            var root = new GameObject(name).transform;
            root.SetParent(parent, false);
            var liquid = new bool[256]; var hot = new bool[256]; var solidity = new VoxelSolidity[256];
            for (int b = 1; b < 256; b++)
            {
                liquid[b] = VoxelMaterials.IsLiquid((byte)b);
                hot[b] = VoxelMaterials.IsHot((byte)b);
                solidity[b] = VoxelMaterials.Solidity((byte)b);
            }
            var seen = new HashSet<long>();
            var regions = new List<RegionResult>();
            ForEachChunk((x, y, z, c) =>
            {
                int rx = FloorDiv(x, R), ry = FloorDiv(y, R), rz = FloorDiv(z, R);
                if (seen.Add(Key(rx, ry, rz))) regions.Add(new RegionResult { rx = rx, ry = ry, rz = rz });
            });
            // Only the chunk dictionary is read while the regions bake, and nothing writes to it.
            System.Threading.Tasks.Parallel.For(0, regions.Count, () => new Scratch(), (i, state, s) =>
            {
                var res = regions[i];
                int ox = res.rx * R, oy = res.ry * R, oz = res.rz * R;
                CopyBox(ox - 1, oy - 1, oz - 1, P, s.pad);
                MeshRegion(s, liquid, ox, oy, oz, res);
                LiquidRegion(s, liquid, hot, ox, oy, oz, res);
                if (collider) BoxRegion(s, solidity, ox, oy, oz, res);
                return s;
            }, s => { });

            var wet = new List<SurfaceMap.Cell>(); var burning = new List<SurfaceMap.Cell>();
            foreach (var res in regions)
            {
                string at = res.rx + "," + res.ry + "," + res.rz;
                MakeMesh(res.solid, root, "Voxels " + at, false);
                MakeMesh(res.liquid, root, "Liquid " + at, true);
                wet.AddRange(res.wet); burning.AddRange(res.hot);
                GameObject ground = null, wall = null;
                foreach (var (cls, centre, size) in res.boxes)
                {
                    bool isGround = cls == VoxelSolidity.Ground;
                    GameObject holder = isGround ? ground : wall;
                    if (holder == null)
                    {
                        holder = new GameObject((isGround ? "Ground " : "Walls ") + at);
                        holder.transform.SetParent(root, false);
                        if (isGround) ground = holder; else wall = holder;
                    }
                    var box = holder.AddComponent<BoxCollider>();
                    box.center = centre; box.size = size;
                }
            }
            if (wet.Count > 0 || burning.Count > 0)
            {
                var map = root.gameObject.AddComponent<SurfaceMap>();
                map.Add(wet, burning);
                map.Finish();
            }
            return root;
        }

        // ---- clipboard -----------------------------------------------------------

        void CopyBox(int x0, int y0, int z0, int n, byte[] dst)
        {
            // Cleared first so voxels in absent chunks read as air in the copy.
            Array.Clear(dst, 0, dst.Length);
            int x1 = x0 + n, y1 = y0 + n, z1 = z0 + n;
            for (int cx = FloorDiv(x0, CS); cx <= FloorDiv(x1 - 1, CS); cx++)
                for (int cy = FloorDiv(y0, CS); cy <= FloorDiv(y1 - 1, CS); cy++)
                    for (int cz = FloorDiv(z0, CS); cz <= FloorDiv(z1 - 1, CS); cz++)
                    {
                        if (!chunks.TryGetValue(Key(cx, cy, cz), out byte[] c)) continue;
                        int ix0 = Math.Max(x0, cx * CS), ix1 = Math.Min(x1, cx * CS + CS);
                        int iy0 = Math.Max(y0, cy * CS), iy1 = Math.Min(y1, cy * CS + CS);
                        int iz0 = Math.Max(z0, cz * CS), iz1 = Math.Min(z1, cz * CS + CS);
                        for (int x = ix0; x < ix1; x++)
                            for (int y = iy0; y < iy1; y++)
                            {
                                // Both row bases subtract their z origin so the same absolute z
                                // indexes source and destination.
                                int srow = ((x - cx * CS) * CS + (y - cy * CS)) * CS - cz * CS;
                                // The destination is an n³ cube with the same x-major, y, z layout
                                // as a chunk.
                                int drow = ((x - x0) * n + (y - y0)) * n - z0;
                                for (int z = iz0; z < iz1; z++) dst[drow + z] = c[srow + z];
                            }
                    }
        }

        // =========================================================================
        // greedy mesher — per-material submeshes, one merged quad per run.
        // =========================================================================

        sealed class MeshData
        {
            public readonly List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
            public readonly List<Vector2> uvs = new List<Vector2>();
            public readonly Dictionary<byte, List<int>> tris = new Dictionary<byte, List<int>>();
        }

        sealed class RegionResult
        {
            public int rx, ry, rz;
            public readonly MeshData solid = new MeshData(), liquid = new MeshData();
            public readonly List<(VoxelSolidity, Vector3, Vector3)> boxes = new List<(VoxelSolidity, Vector3, Vector3)>();
            public readonly List<SurfaceMap.Cell> wet = new List<SurfaceMap.Cell>(), hot = new List<SurfaceMap.Cell>();
        }

        /// <summary>Per-thread scratch reused across regions: the border-padded copy of the region, the
        /// face mask of one slice, and the visited flags of the box pass.</summary>
        sealed class Scratch
        {
            /// <summary>
            /// Bake window of 34³: region voxel (x,y,z) is at pad index (x+1, y+1, z+1). Index 0
            /// and index P-1 on each axis hold the neighbouring voxels.
            /// </summary>
            public readonly byte[] pad = new byte[P * P * P];
            public readonly int[] mask = new int[R * R];
            public readonly bool[] used = new bool[R * R * R];
        }

        /// <summary>Render one <see cref="MeshData"/> on a child of <paramref name="root"/>, one submesh
        /// per palette material.</summary>
        static void MakeMesh(MeshData data, Transform root, string name, bool noShadow)
        {
            if (data.verts.Count == 0) return;
            var o = new GameObject(name);
            o.transform.SetParent(root, false);
            var m = new Mesh { name = o.name };
            // 16-bit indices cap a Mesh at 65536 vertices, past which Unity refuses the whole mesh.
            // Index width must be set before SetVertices.
            if (data.verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(data.verts);
            m.SetNormals(data.norms);
            m.SetUVs(0, data.uvs);
            // One submesh per palette byte, in dictionary enumeration order. mats is filled in the
            // same loop, so submesh index and material stay paired.
            m.subMeshCount = data.tris.Count;
            var mats = new Material[data.tris.Count];
            int si = 0;
            foreach (KeyValuePair<byte, List<int>> kv in data.tris)
            {
                m.SetTriangles(kv.Value, si, false);
                mats[si++] = VoxelMaterials.Mat(kv.Key);
            }
            m.RecalculateBounds();
            // Passing true frees the CPU-side copy, after which the mesh data can no longer be
            // read from script.
            m.UploadMeshData(true);   // after RecalculateBounds, which still reads the vertices
            o.AddComponent<MeshFilter>().sharedMesh = m;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            if (noShadow) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Index into the padded window, in the same x, y, z order as chunks. One step in y is +P,
        /// so pad[i + P] is the voxel above.
        /// </summary>
        static int PI(int x, int y, int z) => (x * P + y) * P + z;

        // ---- greedy meshing ------------------------------------------------------

        /// <summary>Liquid surfaces of one region: per horizontal slice, a greedy-merged top face over
        /// every liquid voxel open to the air above, lowered 0.15 m; then single-voxel -x/+x/-z/+z/-y
        /// faces for every liquid voxel whose neighbour is empty. Also records a wet cell for each open
        /// liquid top (with the floor its liquid column reaches) and a hot cell for each open hot block.</summary>
        static void LiquidRegion(Scratch s, bool[] liquid, bool[] hot, int ox, int oy, int oz, RegionResult res)
        {
            byte[] pad = s.pad; int[] mask = s.mask;
            var top = res.liquid;
            bool any = false;
            for (int y = 0; y < R; y++)
            {
                bool rowHas = false;
                for (int x = 0; x < R; x++)
                    for (int z = 0; z < R; z++)
                    {
                        int i = PI(x + 1, y + 1, z + 1);
                        byte b = pad[i];
                        int key = 0;
                        if (b != 0 && liquid[b])
                        {
                            any = true;
                            // The top is open only when the voxel above is air. Liquid under a
                            // solid or under more liquid gets no top surface.
                            if (pad[i + P] == 0)
                            {
                                key = b;
                                rowHas = true;
                                // walk down the liquid column to where it ends
                                int floor = y;
                                while (floor >= 0 && liquid[pad[PI(x + 1, floor, z + 1)]]) floor--;
                                res.wet.Add(new SurfaceMap.Cell(ox + x, oz + z, oy + y + 1, oy + floor, b));
                            }
                        }
                        else if (b != 0 && hot[b] && pad[i + P] == 0)
                            res.hot.Add(new SurfaceMap.Cell(ox + x, oz + z, oy + y + 1, oy + y, b));
                        // The mask holds the block id only for open liquid tops. Everything else
                        // is 0, so the merge below joins only same-block surfaces.
                        mask[x * R + z] = key;
                    }
                if (rowHas)
                    for (int x = 0; x < R; x++)
                    {
                        int z = 0;
                        while (z < R)
                        {
                            int c = mask[x * R + z];
                            if (c == 0) { z++; continue; }
                            int wd = 1; while (z + wd < R && mask[x * R + z + wd] == c) wd++;
                            // The run grows along x while every cell across the full z width
                            // matches, making a rectangle wd by h.
                            int h = 1; while (x + h < R) { bool ok = true; for (int k = 0; k < wd; k++) if (mask[(x + h) * R + z + k] != c) { ok = false; break; } if (!ok) break; h++; }

                            int before = top.verts.Count;
                            EmitQuad(top, 1, 2, 0, 1, y, z, x, wd, h, (byte)c, ox, oy, oz);
                            // the surface sits a little below the block top
                            for (int k = before; k < top.verts.Count; k++)
                                top.verts[k] -= new Vector3(0f, 0.15f, 0f);

                            // Cleared cells cannot be claimed by a later quad, so each surface
                            // voxel is covered by exactly one quad.
                            for (int dx = 0; dx < h; dx++) for (int dz = 0; dz < wd; dz++) mask[(x + dx) * R + z + dz] = 0;
                            z += wd;
                        }
                    }
            }

            if (!any) return;
            var emit = new int[3];
            for (int x = 0; x < R; x++)
                for (int y = 0; y < R; y++)
                    for (int z = 0; z < R; z++)
                    {
                        int i = PI(x + 1, y + 1, z + 1);
                        byte b = pad[i];
                        if (b == 0 || !liquid[b]) continue;
                        bool topOpen = pad[i + P] == 0;
                        float surf = (oy + y + 1) * V;   // the block top the surface was lowered from
                        emit[0] = x; emit[1] = y; emit[2] = z;
                        // Faces -x, +x, -z, +z and -y; the top is covered by the merged surface above.
                        for (int k = 0; k < 5; k++)
                        {
                            // k runs through 0:-x, 1:+x, 2:-z, 3:+z, 4:-y. The top (+y) is never
                            // emitted here.
                            int dim = k < 2 ? 0 : k < 4 ? 2 : 1, sign = k == 4 || (k & 1) == 0 ? -1 : 1;
                            int open = dim == 0 ? P * P : dim == 1 ? P : 1;
                            if (pad[i + open * sign] != 0) continue;
                            int before = res.liquid.verts.Count;
                            EmitQuad(res.liquid, dim, (dim + 1) % 3, (dim + 2) % 3, sign, emit[dim], emit[(dim + 1) % 3], emit[(dim + 2) % 3], 1, 1, b, ox, oy, oz);
                            // side faces under an open top follow the lowered surface
                            if (topOpen && dim != 1)
                                for (int v = before; v < res.liquid.verts.Count; v++)
                                    if (Mathf.Abs(res.liquid.verts[v].y - surf) < 0.01f) res.liquid.verts[v] -= new Vector3(0f, 0.15f, 0f);
                        }
                    }
        }

        /// <summary>Solid greedy merge for all three axes and both directions: each slice gets a mask of
        /// solid, non-liquid voxels whose neighbour in the face direction is empty or liquid, and runs of
        /// the same block are merged into quads row by row.</summary>
        static void MeshRegion(Scratch s, bool[] liquid, int ox, int oy, int oz, RegionResult res)
        {
            byte[] pad = s.pad; int[] mask = s.mask;
            var emit = new int[3];
            int[] steps = { P * P, P, 1 };   // pad byte stride of one block step along x / y / z
            for (int d = 0; d < 3; d++)
            {
                int u = (d + 1) % 3, v = (d + 2) % 3;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    int step = steps[d] * sign;
                    emit[d] = 0;
                    while (emit[d] < R)
                    {
                        bool any = false;
                        int cur = 0;
                        for (emit[v] = 0; emit[v] < R; emit[v]++)
                            for (int u2 = 0; u2 < R; cur++, u2++)
                            {
                                emit[u] = u2;
                                int o = PI(emit[0] + 1, emit[1] + 1, emit[2] + 1);
                                byte b = pad[o], nb = pad[o + step];
                                // A face is drawn only where solid meets air or liquid, so solid
                                // faces show through water. Liquid–liquid and solid–solid contacts
                                // produce nothing.
                                if (b != 0 && !liquid[b] && (nb == 0 || liquid[nb])) { mask[cur] = b; any = true; }
                                else mask[cur] = 0;
                            }
                        if (!any) { emit[d]++; continue; }

                        for (int j = 0; j < R; j++)
                        {
                            int i = 0;
                            while (i < R)
                            {
                                int c = mask[j * R + i];
                                if (c == 0) { i++; continue; }
                                int wd = 1; while (i + wd < R && mask[j * R + i + wd] == c) wd++;
                                // Same greedy rule as the liquid pass: widen along i, then extend
                                // rows in j while the whole span matches.
                                int h = 1; while (j + h < R) { bool ok = true; for (int k = 0; k < wd; k++) if (mask[(j + h) * R + i + k] != c) { ok = false; break; } if (!ok) break; h++; }
                                EmitQuad(res.solid, d, u, v, sign, emit[d], i, j, wd, h, (byte)c, ox, oy, oz);
                                for (int dz = 0; dz < h; dz++) for (int dx = 0; dx < wd; dx++) mask[(j + dz) * R + i + dx] = 0;
                                i += wd;
                            }
                        }
                        emit[d]++;
                    }
                }
            }
        }

        static void EmitQuad(MeshData res, int d, int u, int v, int sign, int slice, int i, int j, int w, int h,
                             byte block, int ox, int oy, int oz)
        {
            var org = new Vector3Int(ox, oy, oz);
            // A positive face lies on the far side of its voxel, so the slice coordinate is
            // shifted by one.
            var a = new int[3]; a[d] = slice + (sign > 0 ? 1 : 0); a[u] = i; a[v] = j;
            Vector3 voxel = new Vector3(a[0] + org.x, a[1] + org.y, a[2] + org.z);
            var du = Vector3.zero; var dvv = Vector3.zero; du[u] = w; dvv[v] = h;
            Vector3 n = Vector3.zero; n[d] = sign;
            Vector3 v0 = voxel, v2 = voxel + du + dvv, v1, v3;
            // Winding is swapped with the sign so both orientations face along their normal.
            if (sign > 0) { v1 = voxel + du; v3 = voxel + dvv; }
            else { v1 = voxel + dvv; v3 = voxel + du; }
            int b0 = res.verts.Count;
            AddVert(res, v0, n, d); AddVert(res, v1, n, d); AddVert(res, v2, n, d); AddVert(res, v3, n, d);
            List<int> tl; if (!res.tris.TryGetValue(block, out tl)) res.tris[block] = tl = new List<int>();
            tl.Add(b0); tl.Add(b0 + 1); tl.Add(b0 + 2); tl.Add(b0); tl.Add(b0 + 2); tl.Add(b0 + 3);
        }

        static void AddVert(MeshData res, Vector3 voxelPos, Vector3 normal, int axis)
        {
            res.verts.Add(voxelPos * V);
            res.norms.Add(normal);
            Vector2 uv = axis == 0 ? new Vector2(voxelPos.z, voxelPos.y) : axis == 1 ? new Vector2(voxelPos.x, voxelPos.z) : new Vector2(voxelPos.x, voxelPos.y);
            // UVs come from world voxel position on the face plane, scaled by 1/64. A merged quad
            // tiles the same way as single voxels.
            res.uvs.Add(uv * (1f / 64f));
        }

        // =========================================================================
        // solid boxes — maximal runs of one solidity class, grown along x, then z,
        // then y, each voxel claimed by exactly one box.
        // =========================================================================

        static void BoxRegion(Scratch s, VoxelSolidity[] solidity, int ox, int oy, int oz, RegionResult res)
        {
            int U(int x, int y, int z) => (x * R + y) * R + z;
            byte[] pad = s.pad;
            // Reads through the pad so the box pass sees the same voxels as the meshers. Boxes
            // never reach into the border.
            VoxelSolidity Cls(int x, int y, int z) => solidity[pad[PI(x + 1, y + 1, z + 1)]];
            var used = s.used;
            Array.Clear(used, 0, used.Length);
            for (int y = 0; y < R; y++)
                for (int z = 0; z < R; z++)
                    for (int x = 0; x < R; x++)
                    {
                        if (used[U(x, y, z)]) continue;
                        var cls = Cls(x, y, z);
                        if (cls == VoxelSolidity.None) continue;
                        // Grows along x, then z, then y. Each extension requires every voxel in
                        // the new layer to be unclaimed and of the same class.
                        int ex = x + 1; while (ex < R && !used[U(ex, y, z)] && Cls(ex, y, z) == cls) ex++;
                        int ez = z + 1;
                        for (; ez < R; ez++) { bool ok = true; for (int qx = x; qx < ex; qx++) if (used[U(qx, y, ez)] || Cls(qx, y, ez) != cls) { ok = false; break; } if (!ok) break; }
                        int ey = y + 1;
                        for (; ey < R; ey++)
                        {
                            bool ok = true;
                            for (int qz = z; qz < ez && ok; qz++) for (int qx = x; qx < ex; qx++) if (used[U(qx, ey, qz)] || Cls(qx, ey, qz) != cls) { ok = false; break; }
                            if (!ok) break;
                        }
                        for (int qy = y; qy < ey; qy++) for (int qz = z; qz < ez; qz++) for (int qx = x; qx < ex; qx++) used[U(qx, qy, qz)] = true;
                        var lo = new Vector3(ox + x, oy + y, oz + z) * V;
                        var hi = new Vector3(ox + ex, oy + ey, oz + ez) * V;
                        // Stored as class, centre and size in metres. Example: voxels 0..4 give lo
                        // 0, hi 2 m, centre 1 m, size 2 m.
                        res.boxes.Add((cls, (lo + hi) * 0.5f, hi - lo));
                    }
        }
    }
}
