/*
 * Builds the forest stage's ground and set pieces into the voxel world W. A height function drives
 * everything. It is procedural noise shaped by flat and raised pads, road and edge fades until a
 * baked height grid exists, and after that it reads the grid. ShapeForest turns the grid into
 * filled or carved voxel runs with surface materials, then MarkPools decides which hollows hold
 * water, and FloodForest later fills them. The shared state is heights, pools, landMask, FlatPads
 * and RaisedPads, and ClearForest resets all of it. Pads only change the procedural height, so
 * they must be added before heights are read, and pools must exist before NearPool, FloodForest or
 * AboveWater do anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BrateNo
{
    public static partial class StageBuilder
    {
        /// <summary>
        /// Lays a sludge bed from -2 to -1.5 with about 35% of it recoloured to bones, and fills
        /// toxic water up to 0 over it. It then adds four bone mounds near the surface, with
        /// skeletons on the first two only. A moss-stone rim runs along the far z edge, along the
        /// low-x edge starting 1 m in, and along only the last IsleR metres of the high-x edge.
        /// After that come erosion, skulls, a blood disc of radius 6 and a glow light.
        /// </summary>
        static void BonePitAt()
        {
            // BonePit is used as a rectangle whose y axis is world z, so yMin, yMax and center.y
            // are z values.
            var b = BonePit;
            W.Box(b.xMin, -2, b.yMin, b.xMax, -1.5f, b.yMax, Block.Sludge);
            W.Recolor(b.xMin, -2, b.yMin, b.xMax, -1.5f, b.yMax, Block.Bones, 0.35f, Block.Sludge, 816);
            W.Box(b.xMin, -1.5f, b.yMin, b.xMax, 0f, b.yMax, Block.ToxicWater);
            for (int i = 0; i < 4; i++)
            {
                var c = new Vector3(R(b.xMin + 1, b.xMax - 1), -0.1f, R(b.yMin + 1, b.yMax - 1));
                W.Ellipsoid(c, new Vector3(R(0.7f, 1.2f), 0.6f, R(0.7f, 1.2f)), Block.Bones, 0.3f, RI(0, 9999));
                if (i < 2) Prop(VoxelProps.Skeleton(RI(0, 5)), new Vector3(c.x, 0.45f, c.z), R(0, 360f));
            }
            W.Box(b.xMin - 0.5f, 0, b.yMax, b.xMax + 0.5f, 0.5f, b.yMax + 0.5f, Block.MossStone);
            W.Box(b.xMin - 0.5f, 0, b.yMin + 1f, b.xMin, 0.5f, b.yMax, Block.MossStone);
            W.Box(b.xMax, 0, b.yMax - IsleR, b.xMax + 0.5f, 0.5f, b.yMax, Block.MossStone);
            W.Erode(b.xMin - 0.5f, 0, b.yMin, b.xMax + 0.5f, 0.5f, b.yMax + 0.5f, 0.25f, 817);
            Skulls(new Vector3(b.center.x - 1.5f, 0, b.yMax + 1.5f), 3, 1f);
            StainDisc(b.center, 6, 0.7f, 818);

            // The light sits under LightRoot. Up lifts it to the ground height at the pit centre,
            // and AddLight offsets it a further 1.2 m.
            var l = new GameObject("Bone Pit").transform;
            l.SetParent(LightRoot, false);
            l.position = Up(new Vector3(b.center.x, 0, b.center.y));
            VoxelProps.AddLight(l, new Vector3(0, 1.2f, 0), PitGlow, 7f, 0.9f, 0.1f);
        }

        // Stains a seeded fraction of the low ground near toxic pools.
        static void ScumLine()
        {
            // Scans a fixed world rectangle, x from -130 to -62 and z from -52 to 16, in voxel
            // columns.
            for (int i = VoxelWorld.Vx(-130f); i <= VoxelWorld.Vx(-62f); i++)
                for (int k = VoxelWorld.Vx(-52f); k <= VoxelWorld.Vx(16f); k++)
                {
                    // Works at the cell centre, so Ground and Blot sample the middle of the column
                    // and not its corner.
                    float x = (i + 0.5f) * VoxelWorld.V, z = (k + 0.5f) * VoxelWorld.V;
                    float h = Ground(x, z);
                    // The exact comparisons work because procedural heights are rounded to half
                    // metres. A column at -1 is stained with 75% odds, one at -0.5 with 40%, and
                    // any other height is never stained.
                    float chance = h == -1f ? 0.75f : h == -0.5f ? 0.4f : 0f;
                    if (chance > 0f && NearPool(x, z, Block.ToxicWater, 3)
                        && Blot(x, z, 820) < chance) Stain(x, z);
                }
        }

        /// <summary>
        /// Looks at a square of pool-grid cells, cells steps out on every side. For example, cells
        /// = 3 checks a 7×7 block. Cells outside the grid are ignored, and before MarkPools has run
        /// it always answers false.
        /// </summary>
        static bool NearPool(float x, float z, Block b, int cells)
        {
            if (pools == null) return false;
            int px = Mathf.FloorToInt(x / VoxelWorld.V) - hX0,
                pz = Mathf.FloorToInt(z / VoxelWorld.V) - hZ0;
            for (int k = pz - cells; k <= pz + cells; k++)
                for (int i = px - cells; i <= px + cells; i++)
                    if (i >= 0 && k >= 0 && i < hW && k < hD && pools[k * hW + i] == (byte)b) return true;
            return false;
        }

        // Stains a disc on the ground, the blot's chance falling off to its edge.
        static void StainDisc(Vector2 c, float radius, float chance, int seed)
        {
            // The threshold falls linearly with the normalised distance e, as chance × (1.3 − e).
            // With chance 0.7 a column at the centre needs Blot below 0.91, and one at the rim
            // needs it below 0.21.
            for (int i = VoxelWorld.Vx(c.x - radius); i <= VoxelWorld.Vx(c.x + radius); i++)
                for (int k = VoxelWorld.Vx(c.y - radius); k <= VoxelWorld.Vx(c.y + radius); k++)
                {
                    float x = (i + 0.5f) * VoxelWorld.V, z = (k + 0.5f) * VoxelWorld.V;
                    // c is a Vector2 whose y is world z, the same convention as the pads.
                    float e = (new Vector2(x, z) - c).magnitude / radius;
                    if (e <= 1f && Blot(x, z, seed) < chance * (1.3f - e)) Stain(x, z);
                }
        }

        // Clumpy noise in 0..1 for stains.
        static float Blot(float x, float z, int seed)
        {
            // The two octaves are weighted 0.65 and 0.35, which sum to 1. Their blend is centred
            // on 0.5, stretched 2.2 times and clamped. If both octaves read 0.7, the result is
            // (0.7 − 0.5) × 2.2 + 0.5 = 0.94, so stains come in solid clumps with sharp edges.
            return Mathf.Clamp01((0.65f * VNoise(x * 0.35f, z * 0.35f, seed)
                                + 0.35f * VNoise(x * 0.9f + 31.7f, z * 0.9f + 12.3f, seed + 1) - 0.5f) * 2.2f + 0.5f);
        }

        // Blood on a column's top solid cell, if that cell is of a stainable material.
        static void Stain(float x, float z)
        {
            // Starts one cell above the ground cell and works down at most six cells, skipping air
            // and liquid so that blood lands under shallow water.
            int i = VoxelWorld.Vx(x), k = VoxelWorld.Vx(z), hi = VoxelWorld.Vx(Ground(x, z));
            for (int y = hi + 1; y >= hi - 4; y--)
            {
                byte b = W.Get(i, y, k);
                if (b == (byte)Block.Air || VoxelMaterials.IsLiquid(b)) continue;
                if (b == (byte)Block.Soil || b == (byte)Block.MossStone || b == (byte)Block.Flagstone
                    || b == (byte)Block.DarkStone || b == (byte)Block.CastleStone)
                    W.Set(i, y, k, (byte)Block.Blood);
                // The first solid cell ends the search whether or not it was stainable, so blood
                // never seeps past stone of another kind into lower cells.
                return;
            }
        }


        // A flat pad of surface height y with a blend shoulder of width blend at its edge.
        static Pad P(float x, float z, float flat, float blend, float y, bool dry = false)
            => new Pad { c = new Vector2(x, z), flat = flat, blend = blend, y = y, dry = dry };
        // A pad with an outline: turned, stretched, wobbled, or given a face.
        static Pad P(float x, float z, float flat, float blend, float y, Outline o, bool dry = false)
            => new Pad { c = new Vector2(x, z), flat = flat, blend = blend, y = y, dry = dry, o = o };

        /// <summary>
        /// faceDir and faceAt default to 0, which disables the face because FaceClimb returns 0
        /// whenever faceAt ≤ 0.
        /// </summary>
        static Outline Shape(float turn, float stretch, float wobble, int seed,
            float faceDir = 0f, float faceAt = 0f)
            => new Outline { turn = turn, stretch = stretch, wobble = wobble, seed = seed,
                faceDir = faceDir, faceAt = faceAt };

        // How far an outline can reach beyond a round one.
        static float MaxScale(Outline o)
            => Mathf.Max(1f, o.stretch) * (1f + o.wobble);

        // Distance from a pad's centre, measured in its outline: stretched along its turn
        // and scaled by its wobble.
        static float ShapeDist(Outline o, Vector2 c, float x, float z)
        {
            float dx = x - c.x, dz = z - c.y;
            // A pad with no stretch and no wobble takes the plain Euclidean fast path.
            if (o.stretch <= 1f && o.wobble <= 0f) return Mathf.Sqrt(dx * dx + dz * dz);
            float a = o.turn * Mathf.Deg2Rad, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
            // The offset is rotated into the outline's frame, and only the axis along turn is
            // divided by stretch. With turn 0 and stretch 2, a point 4 m along x measures 2, so
            // the pad reaches twice as far that way.
            float u = (dx * ca + dz * sa) / Mathf.Max(1f, o.stretch);
            float v = -dx * sa + dz * ca;
            float r = Mathf.Sqrt(u * u + v * v);
            // The wobble angle is taken in world axes, not the turned frame. A larger wobble value
            // shrinks the measured distance, which pushes the outline outward in that direction.
            if (o.wobble > 0f) r /= 1f + o.wobble * Wobble(o.seed, Mathf.Atan2(dz, dx));
            return r;
        }

        // Angular noise from a few seeded low harmonics, in 0..1.
        static float Wobble(int seed, float angle)
        {
            float n = 0f, w = 0f;
            // Harmonics 2 to 7 are weighted 1/√k. Because every frequency is a whole number, the
            // outline closes without a seam at ±π.
            for (int k = 2; k <= 7; k++)
            {
                float phase = VoxelWorld.Hash(k, 7, 0, seed) * Mathf.PI * 2f;
                float g = 1f / Mathf.Sqrt(k);
                n += g * Mathf.Sin(k * angle + phase);
                w += g;
            }
            // Dividing by the weight sum keeps n/w within -1..1, so the result stays in 0..1.
            return 0.5f + 0.5f * n / w;
        }

        // How far past faceAt a point lies along faceDir, as two half steps.
        static float FaceClimb(Outline o, Vector2 c, float x, float z)
        {
            if (o.faceAt <= 0f) return 0f;
            float a = o.faceDir * Mathf.Deg2Rad;
            // t is the signed distance of the point along faceDir from the pad centre.
            float t = (x - c.x) * Mathf.Cos(a) + (z - c.y) * Mathf.Sin(a);
            float d = o.faceAt;
            // This gives two smooth steps. The result rises to 0.5 between faceAt and faceAt+1,
            // then to 1 between faceAt+4 and faceAt+5. With faceAt 3, t = 2 gives 0, t = 4 gives
            // 0.5, and t = 8 gives 1. PadLerp takes the larger of this and the edge blend, so that
            // side of the pad falls back to the surrounding height in two terraces.
            return 0.5f * Smooth(d, d + 1f, t) + 0.5f * Smooth(d + 4f, d + 5f, t);
        }

        static float Smooth(float a, float b, float x)
        {
            // This is a smoothstep, 0 at or below a and 1 at or above b. Callers always pass b
            // greater than a.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Value noise with smooth interpolation: gentle rolling hills, never spikes.
        static float VNoise(float x, float z, int seed)
        {
            // Hashes the four integer lattice corners around the point, always with the middle
            // coordinate 3, and blends them bilinearly with smoothstepped weights. The result
            // stays between the smallest and largest corner value and has no creases at cell
            // borders.
            int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
            float fx = x - ix, fz = z - iz;
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            float a = VoxelWorld.Hash(ix, 3, iz, seed), b = VoxelWorld.Hash(ix + 1, 3, iz, seed);
            float c = VoxelWorld.Hash(ix, 3, iz + 1, seed), d = VoxelWorld.Hash(ix + 1, 3, iz + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fz);
        }

        // The north edge of the land, pulled toward LeapTipZ near x = 150.
        static float RimZ(float x)
        {
            // The base edge sits at z -44, pushed farther out by the Perlin sample times 10 m.
            float s = -44f - Mathf.PerlinNoise(x * 0.045f, 7.3f) * 10f;
            // t is 1 at x = 150 and falls to 0 at 7 m away. The square root widens the pull. At x
            // = 153.5, t is 0.5 and √t is about 0.71, so the rim moves 71% of the way toward
            // LeapTipZ.
            float t = Mathf.Clamp01(1f - Mathf.Abs(x - 150f) / 7f);
            return s + Mathf.Sqrt(t) * (LeapTipZ - s);
        }

        // The far edge: GaolZ1 plus up to ten metres of noise.
        static float FarEdge(float z)
            => GaolZ1 + Mathf.PerlinNoise(z * 0.05f, 9.1f) * 10f;

        // Dry land: the baked land mask, or the procedural test before one exists.
        static bool IsLand(float x, float z)
        {
            // The land mask has its own origin (lX0, lZ0) and size, separate from the height
            // grid's. Columns outside it are not land.
            if (landMask == null) return ForestLand(x, z);
            int i = Mathf.FloorToInt(x / VoxelWorld.V) - lX0;
            int k = Mathf.FloorToInt(z / VoxelWorld.V) - lZ0;
            return i >= 0 && k >= 0 && i < lW && k < lD && landMask[k * lW + i];
        }

        // The land's height in metres: the baked height grid, or the procedural height
        // before it exists. Outside the grid is 0.
        public static float Ground(float x, float z)
        {
            // Copies the grid reference into a local before indexing it.
            if (heights is var h2 && h2 != null)
            {
                int i = Mathf.FloorToInt(x / VoxelWorld.V) - hX0, k = Mathf.FloorToInt(z / VoxelWorld.V) - hZ0;
                return i >= 0 && k >= 0 && i < hW && k < hD ? h2[k * hW + i] : 0;
            }
            return GroundRaw(x, z);
        }

        static float Ground(Vector3 p) => Ground(p.x, p.z);
        static float Ground(Vector2 p) => Ground(p.x, p.y);

        static float GroundRaw(float x, float z)
        {
            // Outside z 56, SouthWallZ, HillWestX or the land, the height is 0, the same value the
            // baked grid gives outside itself.
            if (z >= 56f || z <= SouthWallZ || x <= HillWestX || !IsLand(x, z)) return 0f;
            // The three octaves are weighted 0.55, 0.35 and 0.1, which sum to 1. After the 0.5
            // offset and the ×32 scale, the raw value lies within about ±16 m before Hills
            // reshapes it.
            float h = Hills((0.55f * VNoise(x * 0.02f + 117.8f, z * 0.02f + 51.6f, 1)
                           + 0.35f * VNoise(x * 0.045f, z * 0.045f, 2)
                           + 0.1f * VNoise(x * 0.1f, z * 0.1f, 3) - 0.5f) * 32f, x, z);
            // Faded out toward the land's edges.
            h *= Smooth(0f, 14f, 54f - z) * Smooth(0f, 10f, z - SouthWallZ - 2f) * Smooth(0f, 14f, x - HillWestX)
               * Smooth(3f, 16f, EdgeDistance(x, z));
            // Flat pads blend in before the road, the runoff valley and the bog bank, so those can
            // still cut through them. Raised pads come last, so nothing overrides them.
            foreach (var p in FlatPads) h = PadLerp(h, p, x, z);
            // Within 6.5 m of the road centre line the ground is pulled fully to 0, and the pull
            // fades to nothing at 20 m.
            h = Mathf.Lerp(h, 0f, 1f - Smooth(6.5f, 20f, Mathf.Abs(x - RoadX(z))));
            h = RunoffValley(h, x, z);
            h = BogBank(h, x, z);
            foreach (var p in RaisedPads) h = PadLerp(h, p, x, z);
            // Rounds to the nearest half metre, so 1.3 becomes 1.5 and -0.7 becomes -0.5. ScumLine
            // and the pool tests depend on these exact steps.
            return Mathf.Round(h * 2f) / 2f;
        }

        // Low noise is floored at -2; above 4 the height eases off, with an occasional
        // extra lift.
        static float Hills(float s, float x, float z)
        {
            // Negative noise only digs down to -2 m, which keeps hollows shallow enough for the
            // pool logic.
            if (s <= 0f) return Mathf.Max(s, -2f);
            if (s <= 4f) return s;
            float guarded = s - 4f;
            // Above 4 m the excess is compressed as g/(1 + g/GaolCellLen), so the height
            // approaches 4 + GaolCellLen however large s grows.
            float elev = 4f + guarded / (1f + guarded / GaolCellLen);
            float occ = Smooth(0.55f, 0.8f, VNoise(x * 0.012f + 40.3f, z * 0.012f - 12.9f, 4));
            // A slow noise field, smoothstepped between 0.55 and 0.8, adds up to IsleR more on the
            // highest ground only, fading in as s rises from 4 to 10.
            return elev + IsleR * occ * Smooth(4f, 10f, s);
        }

        // Blends h toward the pad's height inside its outline.
        static float PadLerp(float h, Pad p, float x, float z)
        {
            // Points beyond the widest possible reach return early, skipping the trigonometry in
            // ShapeDist.
            float dx = x - p.c.x, dz = z - p.c.y, reach = (p.flat + p.blend) * MaxScale(p.o);
            if (dx * dx + dz * dz >= reach * reach) return h;
            // f is 0 on the flat top and 1 beyond the blend shoulder. For example, with flat 10
            // and blend 10, a point 15 m out gets f = 0.5 and lands halfway between h and the pad
            // height.
            float f = Mathf.Max(Smooth(p.flat, p.flat + p.blend, ShapeDist(p.o, p.c, x, z)),
                FaceClimb(p.o, p.c, x, z));
            return Mathf.Lerp(h, p.y, 1f - f);
        }

        static void ClearForest()
        {
            // With every grid dropped, Ground falls back to GroundRaw and IsLand to ForestLand.
            // NearPool, FloodForest and AboveWater then do nothing until new grids are built.
            heights = null;
            edgeDist = null;
            landMask = null;
            pools = null;
            FlatPads.Clear();
            RaisedPads.Clear();
            KeepOuts.Clear();
        }

        // p with its height taken as above the ground under it.
        static Vector3 Up(Vector3 p) { p.y += Ground(p.x, p.z); return p; }

        // Whether p stands within margin of a raised pad's flat top.
        static bool NearHighPlace(Vector3 p, float margin)
        {
            // Measures against the flat top only, not the blend shoulder, and counts raised pads
            // whether or not they are dry.
            foreach (var r in RaisedPads)
                if (ShapeDist(r.o, r.c, p.x, p.z) < r.flat + margin) return true;
            return false;
        }

        // Whether (x, z) lies on or beside a dry raised pad.
        static bool NearDryPad(float x, float z)
        {
            // Only dry pads count, and their blend shoulder is included, so the hollows at their
            // feet are kept out of pools.
            foreach (var r in RaisedPads)
                if (r.dry && ShapeDist(r.o, r.c, x, z) < r.flat + r.blend) return true;
            return false;
        }

        static void ShapeForest()
        {
            // Needs the baked height grid. It indexes heights without a null check.
            float[] h = heights;
            // Outside the grid is open air at height 0.
            float At(int v, int w) => v >= 0 && w >= 0 && v < hW && w < hD ? h[w * hW + v] : 0f;
            // Rows: each run of equal height is filled or carved in one box.
            for (int k = 0; k < hD; k++)
            {
                float z = (hZ0 + k) * VoxelWorld.V;
                int i = 0;
                while (i < hW)
                {
                    float v = h[k * hW + i];
                    int j = i + 1;
                    for (; j < hW && h[k * hW + j] == v; j++) { }
                    // Positive runs are filled with Mud from 0 up to the height. Negative runs are
                    // carved to air from the height up to 0. Zero runs are left as they are.
                    if (v != 0f)
                    {
                        float xa = (hX0 + i) * VoxelWorld.V, xb = (hX0 + j) * VoxelWorld.V;
                        if (v > 0f) W.Box(xa, 0, z, xb, v, z + VoxelWorld.V, Block.Mud);
                        else W.Box(xa, v, z, xb, 0, z + VoxelWorld.V, Block.Air);
                    }
                    i = j;
                }
            }
            // Columns: the top cell's material by height, slope and noise.
            for (int k = 0; k < hD; k++)
                for (int i = 0; i < hW; i++)
                {
                    float h0 = h[k * hW + i];
                    if (h0 == 0f) continue;
                    int vi = hX0 + i, vk = hZ0 + k;
                    float x = vi * VoxelWorld.V + VoxelWorld.V * 0.5f,
                          z = vk * VoxelWorld.V + VoxelWorld.V * 0.5f;
                    // This is the voxel index just below height h0: the top filled cell on high
                    // ground, or the cell under the floor of a hollow.
                    int top = VoxelWorld.Vx(h0) - 1;
                    // The worst neighbour step, per metre.
                    float slope = Mathf.Max(
                        Mathf.Max(Mathf.Abs(At(i + 1, k) - h0), Mathf.Abs(At(i - 1, k) - h0)),
                        Mathf.Max(Mathf.Abs(At(i, k + 1) - h0), Mathf.Abs(At(i, k - 1) - h0))) / VoxelWorld.V;
                    float grain = VNoise(x * 0.25f, z * 0.25f, 9), roll = VoxelWorld.Hash(vi, 5, vk, 77);
                    Block b;
                    // Earlier branches win, so the order matters. Low ground beside dry pads turns
                    // to rock and soil first, then other low and shallow ground goes to mud and
                    // moss. Only after that do the slope tests and the height test at 5 m apply.
                    if (h0 <= -1.5f && NearDryPad(x, z))
                        b = slope >= 1f ? Block.Rock
                          : roll < 0.45f ? Block.Rock : roll < 0.8f ? Block.Soil : Block.Sandstone;
                    else if (h0 <= -1.5f)
                        b = roll < 0.55f ? Block.Mud : Block.Moss;
                    else if (h0 <= -0.5f)
                        b = roll < 0.5f ? Block.Moss : Block.Mud;
                    else if (slope >= VoxelWorld.V * 3f)
                        b = Block.Rock;
                    else if (slope >= VoxelWorld.V * 2f)
                        b = roll < 0.6f ? Block.Rock : Block.Soil;
                    else if (h0 >= 5f)
                        b = grain < 0.35f ? Block.Rock : grain < 0.75f ? Block.Needles : Block.DeadGrass;
                    else
                        b = grain < 0.3f ? Block.Mud : grain < 0.82f ? Block.DeadGrass : Block.Soil;
                    // Any hash roll above 0.93 turns the cell to Soil, whichever branch picked it.
                    if (roll > 0.93f) b = Block.Soil;
                    W.Set(vi, top, vk, (byte)b);
                    // On steep raised ground, the two cells under the top become Sludge, stopping
                    // at voxel index 0.
                    if (slope >= VoxelWorld.V * 2f && h0 > 0f)
                        for (int d = 1; d <= 2 && top - d >= 0; d++)
                            W.Set(vi, top - d, vk, (byte)Block.Sludge);
                }
            // Pools are worked out from the finished height grid. FloodForest reads them later to
            // place the water itself.
            MarkPools();
            Blotches(Mire.c.x - 12f, Mire.c.y - 12f, Mire.c.x + 12f, Mire.c.y + 12f, Mire.y, Block.Moss, Gaol,
                1.2f, 3f);
        }

        // Low cells that connect to lower open ground drain away; what is left holds
        // toxic water. Then the mire's and the mere's pools are claimed from their centres.
        static void MarkPools()
        {
            float[] h = heights;
            int n = hW * hD;
            pools = new byte[n];
            var wet = new bool[n];
            // A cell drains when an in-grid neighbour is below -1 m and is not wet itself. Such a
            // neighbour is either a hollow beside a dry pad or a cell that has already drained.
            // The grid edge never drains anything.
            bool Spills(int n2)
            {
                int i = n2 % hW, k = n2 / hW;
                for (int d = 0; d < 4; d++)
                {
                    int a = i + (d == 0 ? -1 : d == 1 ? 1 : 0), b = k + (d == 2 ? -1 : d == 3 ? 1 : 0);
                    if (a >= 0 && b >= 0 && a < hW && b < hD && !wet[b * hW + a] && h[b * hW + a] < -1f) return true;
                }
                return false;
            }
            for (int k = 0; k < hD; k++)
                for (int i = 0; i < hW; i++)
                {
                    int n2 = k * hW + i;
                    // Only columns at -1.5 m or lower can hold water, and never those on or beside
                    // a dry pad.
                    wet[n2] = h[n2] <= -1.5f
                        && !NearDryPad((hX0 + i) * VoxelWorld.V + VoxelWorld.V * 0.5f, (hZ0 + k) * VoxelWorld.V + VoxelWorld.V * 0.5f);
                }
            var q = new Queue<int>();
            // Every wet cell that drains at once seeds the queue. Each drained cell then lets its
            // wet neighbours test again, so draining spreads through each connected basin until no
            // wet cell touches a lower dry cell.
            for (int n2 = 0; n2 < n; n2++) if (wet[n2] && Spills(n2)) { wet[n2] = false; q.Enqueue(n2); }
            while (q.Count > 0)
            {
                int n2 = q.Dequeue(), i = n2 % hW, k = n2 / hW;
                for (int d = 0; d < 4; d++)
                {
                    int a = i + (d == 0 ? -1 : d == 1 ? 1 : 0), b = k + (d == 2 ? -1 : d == 3 ? 1 : 0);
                    if (a >= 0 && b >= 0 && a < hW && b < hD && wet[b * hW + a] && Spills(b * hW + a)) { wet[b * hW + a] = false; q.Enqueue(b * hW + a); }
                }
            }
            for (int n2 = 0; n2 < n; n2++) if (wet[n2]) pools[n2] = (byte)Block.ToxicWater;
            // Both calls use pool cells that MarkPools has already found. The mere's area is
            // limited to 45 m from MereAt.
            PoolFrom(Mire.c, Block.ToxicWater, 80);
            PoolFrom(MereAt, Block.Water, 45);
        }

        // Refills the pool cells within reach of at with b, starting from the pool cell under at.
        static void PoolFrom(Vector2 at, Block b, float reach)
        {
            // Does nothing if at falls outside the grid or on a cell that holds no pool.
            int ai = Mathf.FloorToInt(at.x / VoxelWorld.V) - hX0, ak = Mathf.FloorToInt(at.y / VoxelWorld.V) - hZ0;
            if (ai < 0 || ak < 0 || ai >= hW || ak >= hD || pools[ak * hW + ai] == 0) return;
            var q = new Queue<int>();
            q.Enqueue(ak * hW + ai);
            pools[ak * hW + ai] = (byte)b;
            while (q.Count > 0)
            {
                int n = q.Dequeue(), i = n % hW, k = n / hW;
                for (int d = 0; d < 4; d++)
                {
                    int a = i + (d == 0 ? -1 : d == 1 ? 1 : 0), b2 = k + (d == 2 ? -1 : d == 3 ? 1 : 0);
                    // Spreads only through pool cells that do not already hold b, so a cell is
                    // never queued twice.
                    if (a < 0 || b2 < 0 || a >= hW || b2 >= hD || pools[b2 * hW + a] == 0 || pools[b2 * hW + a] == (byte)b) continue;
                    // Reach is measured from the cell's low corner, not its centre, to at.
                    var p = new Vector2((hX0 + a) * VoxelWorld.V - at.x, (hZ0 + b2) * VoxelWorld.V - at.y);
                    if (p.sqrMagnitude > reach * reach) continue;
                    pools[b2 * hW + a] = (byte)b;
                    q.Enqueue(b2 * hW + a);
                }
            }
        }

        // Fills each pool column with its water up to y = -1, leaving placed blocks alone.
        static void FloodForest()
        {
            if (pools == null) return;
            // Water rises to the bottom of the cell that holds -1 m.
            int topY = VoxelWorld.Vx(-1f);
            for (int k = 0; k < hD; k++)
                for (int i = 0; i < hW; i++)
                {
                    byte pb = pools[k * hW + i];
                    if (pb == 0) continue;
                    int vi = hX0 + i, vk = hZ0 + k;
                    // Starts at the voxel at the column's ground height. Columns whose ground is
                    // at -1 m or higher get no water.
                    for (int y = VoxelWorld.Vx(heights[k * hW + i]); y < topY; y++)
                        if (W.Get(vi, y, vk) == 0) W.Set(vi, y, vk, pb);
                }
        }

        // If p is low and over a pool, raises a mossy mud islet under it and lifts p onto it.
        static Vector3 AboveWater(Vector3 p)
        {
            // Here p.y is an absolute height. Points above -1.25 m, or before any pools exist,
            // come back unchanged.
            if (pools == null || p.y > -1.25f) return p;
            int i = Mathf.FloorToInt(p.x / VoxelWorld.V) - hX0, k = Mathf.FloorToInt(p.z / VoxelWorld.V) - hZ0;
            if (i < 0 || k < 0 || i >= hW || k >= hD || pools[k * hW + i] == 0) return p;
            // A WellShaft-wide core of mud rises to -1.5, and a NearScale-wide top rises to -1.
            // About 60% of the core's mud between -2 and -1 is then recoloured to moss. The point
            // is finally set at -1, the waterline FloodForest fills to.
            W.Box(p.x - WellShaft, p.y - 0.5f, p.z - WellShaft, p.x + WellShaft, -1.5f, p.z + WellShaft,
                Block.Mud);
            W.Box(p.x - NearScale, p.y - 0.5f, p.z - NearScale, p.x + NearScale, -1f, p.z + NearScale,
                Block.Mud);
            W.Recolor(p.x - WellShaft, -2f, p.z - WellShaft, p.x + WellShaft, -1f, p.z + WellShaft,
                Block.Moss, 0.6f, Block.Mud, RI(0, 9999));
            p.y = -1f;
            return p;
        }

        static void HighPlaces()
        {
            // Builds the dressing on each named high place. The pads these places stand on are
            // laid elsewhere.
            WatchmansKnoll();
            BurialMound();
            OverlookBluff();
            Bog();
            HangmansSump();
        }

        static void WatchmansKnoll()
        {
            float y = Knoll.y;
            float gx = Knoll.c.x, gz = Knoll.c.y;
            // An enclosure: stone walls with one break to the south, a flagstone floor,
            // a brazier, a chest and bones.
            W.Walls(gx - GaolCellLen, gz - GaolCellLen, gx + GaolCellLen, gz + GaolCellLen, y, y + 3, 1,
                Block.CastleStone);
            // Cuts a 3 m wide gap through the wall on the -z side, from gz-5 to gz-3.5.
            W.Carve(gx - 1.5f, y, gz - 5, gx + 1.5f, y + 4, gz - 3.5f);
            W.Recolor(gx - 5f, y, gz - 5f, gx + 5f, y + 3, gz + 5f, Block.MossStone, 0.3f,
                Block.CastleStone, 301);
            // Erosion starts 1 m above the floor, so the base course of the walls stays whole.
            W.Erode(gx - 5f, y + 1f, gz - 5f, gx + 5f, y + 4, gz + 5f, 0.35f, 302);
            W.Box(gx - 3, y, gz - 3, gx + 3, y + 0.5f, gz + 3, Block.Flagstone);
            Brazier(new Vector3(gx, 0, gz), 18);
            Chest(new Vector3(gx + 2.5f, 0, gz + 2.5f));
            Prop(VoxelProps.Skeleton(RI(0, 5)), new Vector3(gx - 2.5f, 0, gz + 2), R(0, 360f));
            Skulls(new Vector3(gx + 2, 0, gz - 1), 3, 1.2f);
            Gibbet(gx + 7, gz + 2, -1f, 0f);
            Sign(new Vector3(gx - 3, 0, gz - 7), R(CryptY, 10f), "THE KEEP\nWATCHES BACK");
            // The wind volume is centred 1.5 m below the knoll top and pushes mostly along +x.
            Gust(new Vector3(gx, y - 1.5f, gz), 12f, 12f, new Vector3(1f, 0f, 0.4f), 3.5f);
        }

        // A wind zone of the given radius and height, pushing along direction.
        static void Gust(Vector3 at, float radius, float height, Vector3 direction, float strength)
        {
            var g = new GameObject("Wind").transform;
            g.SetParent(Level, false);
            g.position = at;
            // The zone's settings are assigned right after AddComponent, on the same frame.
            var w = g.gameObject.AddComponent<GustZone>();
            w.radius = radius;
            w.height = height;
            w.direction = direction;
            w.strength = strength;
        }

        static void BurialMound()
        {
            float y = Barrow.y;
            float bx = Barrow.c.x, bz = Barrow.c.y;
            // Six standing stones in a ring, their tops mossed.
            for (int i = 0; i < 6; i++)
            {
                // Stones stand 60° apart, turned 0.3 rad off the x axis, on a 5 m ring around the
                // centre.
                float a = i * Mathf.PI * 2f / 6f + 0.3f;
                var c = new Vector3(bx + Mathf.Cos(a) * 5f, y, bz + Mathf.Sin(a) * 5f);
                float hgt = R(3.5f, 6f);
                W.Box(c.x - 0.75f, y, c.z - 0.5f, c.x + 0.75f, y + hgt, c.z + 0.5f, Block.Rock);
                // Only the top metre of each stone gets the 50% moss recolour.
                W.Recolor(c.x - 0.75f, c.y + hgt - 1f, c.z - 0.5f, c.x + 0.75f, c.y + hgt, c.z + 0.5f, Block.MossStone, 0.5f,
                    Block.Air, 0);
            }
            W.Splat(bx, bz, 3.5f, y, Block.Blood, 0.5f, 303);
            Prop(VoxelProps.BonePile(2), new Vector3(bx, 0, bz), R(0, 360f), collider: true);
            CandleLight(new Vector3(bx + 2.2f, 0, bz - 1), 3, true);
            CandleLight(new Vector3(bx - 2f, 0, bz + 1.5f), -1, false);
            Chest(new Vector3(bx + 1.5f, 0, bz + 2.2f));
            for (int i = 0; i < 3; i++)
                Skeleton(new Vector3(bx + R(-4f, 4f), 0, bz + R(-4f, 4f)));
            // The whisper zone sits 1 m above the ground at the mound centre and reaches 9 m.
            ScareRoot("Whispers", Up(new Vector3(bx, 1f, bz))).gameObject.AddComponent<WhisperZone>().maxDistance = 9f;
            Sign(new Vector3(bx - 3, 0, bz - 6.5f), R(CryptY, 10f), "DON'T DIG");
        }

        static void OverlookBluff()
        {
            float y = Overlook.y;
            float bx = Overlook.c.x, bz = Overlook.c.y;
            // A 10 m square, half-metre flagstone slab whose top is flush with the bluff height,
            // about 30% of it mossed.
            W.Box(bx - 5, y - 0.5f, bz - 5, bx + 5, y, bz + 5, Block.Flagstone);
            W.Recolor(bx - 5, y - 0.5f, bz - 5, bx + 5, y, bz + 5, Block.MossStone, 0.3f,
                Block.Flagstone, 304);
            Statue(new Vector3(bx + 1.5f, 0, bz), -90f, true);
            Gibbet(bx - 3, bz + 3, 1f, 0f);
            Chest(new Vector3(bx - 2, 0, bz - 2.5f));
            Brazier(new Vector3(bx + 4, 0, bz - 4), 14);
            Skulls(new Vector3(bx, 0, bz + 3), 5, 2);
            Sign(new Vector3(bx + 3, 0, bz + TerraceRidge), HoleZ1 + R(CryptY, 10f), "IT WAITS\nBELOW");
        }

        static void Bog()
        {
            float bx = Mire.c.x, bz = Mire.c.y;
            // Scatters six corpses within ±6 m and four skeletons within ±7 m of the mire centre,
            // using random draws.
            for (int i = 0; i < 6; i++)
                Corpse(new Vector3(bx + R(-6f, 6f), 0, bz + R(-6, 6f)));
            for (int i = 0; i < 4; i++) Skeleton(new Vector3(bx + R(-7, 7f), 0, bz + R(-7, 7f)));
            Prop(VoxelProps.Cart(), new Vector3(bx + 3, 0, bz - 2), R(0, 360f), collider: true,
                tilt: new Vector3(0f, 0f, R(14f, TownR)));
            Chest(new Vector3(bx - 3.5f, 0, bz + 1));
            Sign(new Vector3(bx + 8, 0, bz + 8), R(-20f, 20f) - 135f, "IT IS DEEPER\nTHAN IT LOOKS");
            ScareRoot("Whispers", Up(new Vector3(bx, 1f, bz))).gameObject.AddComponent<WhisperZone>().maxDistance = 8f;
        }

        // Level ground and a keep at each warden post.
        static void WardenGrounds()
        {
            // Each pad is flat at height 0 and centred 4 m toward -z from its post. Both must be
            // in FlatPads before the height grid is baked, or they have no effect.
            FlatPads.Add(P(GaolerPost.x, GaolerPost.z - 4, 10, 10, 0f));
            FlatPads.Add(P(HoundPost.x, HoundPost.z - 4, 10, 12, 0f));

            Keep(GaolerPost.x, GaolerPost.z - 3, 13f);
            Keep(HoundPost.x, HoundPost.z - 3, 13f);
        }

        // A portcullis with its chains and a padlock, and the remains of the one who
        // tried it before.
        static ShortcutDoor WardenGate(Vector3 at, float yaw, float width, float height,
            string where, out Transform padlock)
        {
            // The gate root sits under Level and carries the ShortcutDoor. The portcullis, chains
            // and padlock are parented to d.door so they move with it. The corpse and sword go
            // under PropRoot and stay put.
            var t = new GameObject("Warden Gate").transform;
            t.SetParent(Level, false);
            t.position = at;
            var d = t.gameObject.AddComponent<ShortcutDoor>();
            var r = Quaternion.Euler(0, yaw, 0);
            Vector3 ahead = r * Vector3.forward, toLedge = -ahead;
            d.door = VoxelProps.Place(t, VoxelProps.Portcullis(width, height), at, yaw, 1f, true,
                name: "Portcullis");
            // Two chains hang down the face.
            float taut = Mathf.Min(height - 0.2f, 3.6f);
            for (int side = -1; side <= 1; side += 2)
                VoxelProps.Place(d.door, VoxelProps.Chain(40), at + r * new Vector3(side * width * 0.2f, taut - 2.4f, 0)
                                 + toLedge * 0.4f, yaw);
            padlock = VoxelProps.Place(d.door, WardenPost.Padlock(), at + Vector3.up * 1f + toLedge * 0.6f,
                yaw, name: "Padlock");
            Vector3 across = r * Vector3.right;
            VoxelProps.Place(PropRoot, VoxelProps.SeatedCorpse(1), at + across * (width * 0.3f) + toLedge * 0.75f,
                yaw, name: "The One Before");
            VoxelProps.Place(PropRoot, WardenPost.BrokenSword(), at + across * (width * 0.3f + 1.1f) + toLedge * 1.5f + Vector3.up * 0.03f,
                yaw + R(20f, 50f), name: "Broken Sword");
            // Opening is tied to the forward side. raise moves the door by the gate height plus 1
            // m, negated.
            d.openFrom = ahead;
            d.raise = -(height + 1f);
            // The box size rotates (width, 3, 4) by yaw and takes absolute values to fit an
            // axis-aligned box. At yaw 90 this gives (4, 3, width).
            Vector3 fp = r * new Vector3(width, 3, 4f);
            d.footprint = new Bounds(at + Vector3.up * 0.5f, new Vector3(Mathf.Abs(fp.x), 3f,
                Mathf.Abs(fp.z)));
            d.@where = where;
            // The door is registered in Open.doors before it is returned along with the padlock
            // transform.
            Open.doors.Add(d);
            return d;
        }
    }
}
