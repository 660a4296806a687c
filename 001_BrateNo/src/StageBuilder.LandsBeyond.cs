using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BrateNo
{
        #region The lands beyond

    public static partial class StageBuilder
    {
        // ==================================================================== //
        // The lands beyond the stair: roots, the ravine lip, the outlands, the
        // roadside works, the hill town, the windmill, the hermitage, the mine,
        // the Abbey, the Beacon, the spires, the pilgrims' bridge, the isles and
        // the woods. Everything is authored into scratch buffers first, then
        // meshed and baked into a near group and a far (or skyline) group.
        // ==================================================================== //


        private static void BuildBeyond()
        {
            var stopwatch = Stopwatch.StartNew();
            Transform root = Group(Level, "The Lands Beyond");
            try
            {
                // Every seeded draw below (BR and NextDouble) comes from this one generator, so
                // the layout for a given stage depends on the order of the authoring calls;
                // reordering them, or adding a draw, moves every later random choice.
                BeyondRng = new System.Random(4127 + StageNo * StairSteps);
                beyondVerts = 0;
                LandNear = new Scenery(2f);
                WorksNear = new Scenery(1f);
                LandFar = new Scenery(2f);
                WorksFar = new Scenery(1f);
                TreesNear = new SparseVoxels(1f);
                TreesFar = new SparseVoxels(1f);
                bool sky = Skyline.SkyShader != null;
                var parts = new System.Text.StringBuilder();
                Transform near = Group(root, "Near");
                Transform far = Group(root, sky ? "Skyline" : "Far");
                BeyondNear = Group(near, "Props");
                PlanBeyond();
                ScanUndersides();
                Roots();
                RavineLip();
                Outlands();
                // Timings are cumulative from the start, so "authoring" also includes the ground
                // time.
                long ground = stopwatch.ElapsedMilliseconds;
                FallenBridge(); Roadside(); HillTown(); Windmill(); Hermitage(); Mine(); Abbey(); Beacon();
                for (int i = 0; i < Spires.Length; i++)
                    Spire(Spires[i].Item1, Spires[i].Item2, Spires[i].Item3, Spires[i].Item4, Spires[i].Item5, i);
                PilgrimsBridge();
                for (int i = 0; i < Isles.Length; i++)
                    Isle(Isles[i].Item1, Isles[i].Item2, Isles[i].Item3, Isles[i].Item4, i);
                Woods();
                if (sky) Landmarks();
                // The chunk count is taken before meshing and baking, so it reports what was
                // authored.
                long authoring = stopwatch.ElapsedMilliseconds;

                int chunks = LandNear.Chunks + WorksNear.Chunks
                    + LandFar.Chunks + WorksFar.Chunks;
                // Part logs the vertices added since the previous Part in whole thousands, using
                // integer division: 12,345 new vertices read "12k".
                int before = 0;
                void Part(string what)
                {
                    parts.Append(parts.Length > 0 ? ", " : "")
                        .Append(what).Append(' ')
                        .Append((beyondVerts - before) / 1000).Append('k');
                    before = beyondVerts;
                }
                // The bakes below fall between "trees" and "ranges", so their vertices are counted
                // under "ranges", and they go unreported when there is no skyline shader.
                Rootage.Mesh(near, null, "Roots"); Part("roots");
                Outland.Mesh(near, far, "Ground"); Part("ground");
                TreesNear.Mesh(near, "Trees");
                TreesFar.Mesh(far, "Trees");
                Part("trees");
                LandNear.Bake(near, "Land");
                WorksNear.Bake(near, "Works");
                LandFar.Bake(far, "Land");
                WorksFar.Bake(far, "Works");
                if (sky)
                {
                    Range(far, 5f, 150f, Near1, NearScale, "Ranges");
                    Part("ranges");
                    Range(far, 10f, Far0, Far1, FarScale, "Far Ranges");
                    Part("far ranges");
                    Skyline.Dress(far);
                }

                Debug.Log($"[Stage] The lands beyond built in {stopwatch.ElapsedMilliseconds} ms "
                    + $"(ground {ground} ms, authoring {authoring} ms, "
                    + $"{chunks} voxel chunks; "
                    + $"vertices {parts}{(sky ? "" : "; no skyline shader")}).");
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                // Destroy is not allowed outside play mode, which is why edit-mode builds use
                // DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(root.gameObject);
                else UnityEngine.Object.DestroyImmediate(root.gameObject);
            }
            finally
            {
                // Success and failure share one cleanup path: no scratch
                // buffers or lookup tables survive the build.
                WorksFar = LandFar = WorksNear = LandNear = null;
                // This runs after both success and failure, so nothing here may be read once
                // BuildBeyond returns.
                Rootage = Outland = null; TreesFar = TreesNear = null;
                BeyondNear = null;
                BeyondRng = null; lowest = null; mapOpen = null;
                outH = null; HermitPath = null; SouthRoad = null;
            }
        }

        /// <summary>
        /// The result lies in [min, max), and each call advances the shared generator.
        /// </summary>
        private static float BR(float min, float max) => min + (float)BeyondRng.NextDouble() * (max - min); // deterministic per visit
        private static float Sq(float v) => v * v;

        // Value noise in rotated coordinates, the angle picked per seed.
        private static float TNoise(float x, float z, int seed)
        {
            // Masking keeps the index in 0..511 for any int, negative seeds included, matching the
            // 512-entry tables.
            int a = seed & 511;
            float c = turnCos[a], s = turnSin[a];
            return VNoise(x * c - z * s, x * s + z * c, seed);
        }

        // Sine or cosine table for TNoise's rotations.
        private static float[] Turns(bool cos)
        {
            // The size must stay 512 to match the mask in TNoise.
            var t = new float[512];
            for (int i = 0; i < t.Length; i++)
                t[i] = cos ? Mathf.Cos(i * 0.785f + 0.4f) : Mathf.Sin(i * 0.785f + 0.4f);
            return t;
        }
        private static float Ridge(float x, float z, int seed)
        { float r = TNoise(x, z, seed), r2 = TNoise(x * 2.3f, z * 2.3f, seed + 50);
          return 0.75f * Sq(1f - Mathf.Abs(2f * r - 1f)) + 0.25f * Sq(1f - Mathf.Abs(2f * r2 - 1f)); }
        // Platform levelling: height y inside `flat` of `at`, blended back
        // to h over the next `blend`.
        private static float PadTo(float h, float x, float z, Vector2 at,
                                   float flat, float blend, float y)
        { float dx = x - at.x, dz = z - at.y, flat1 = flat + blend;
          float d2 = dx * dx + dz * dz;
          // Squared distances skip the square root for points beyond flat + blend. With the
          // Abbey's pad of 18 and 14, nothing past 32 m changes.
          return d2 >= flat1 * flat1 ? h
              : Mathf.Lerp(h, y, 1f - Smooth(flat, flat1, Mathf.Sqrt(d2))); }
        // Distance from a point to a polyline (closed polygons need their
        // first vertex repeated).
        private static float PolyDistance(Vector2[] pts, float x, float z)
        { var p = new Vector2(x, z); float best = float.MaxValue;
          // Comparisons use squared distances and take one root at the end. With fewer than two
          // points the loop never runs.
          for (int i = 0; i + 1 < pts.Length; i++)
          { Vector2 a = pts[i], d = pts[i + 1] - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
            best = Mathf.Min(best, (a + d * t - p).sqrMagnitude); }
          return Mathf.Sqrt(best); }
        private static bool Within(float x, float z, Vector2 at, float r)
        { float dx = x - at.x, dz = z - at.y; return dx * dx + dz * dz < r * r; }

        // A prop placed in the near group, with shadow casting off.
        private static Transform NearProp(PropModel m, Vector3 pos, float yaw,
                                          float scale)
        {
            // Shadows are switched off on every renderer under the placed prop, not only on its
            // root.
            Transform t = VoxelProps.Place(BeyondNear, m, pos, yaw, scale);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return t;
        }

        // Steps from the source cells, up to `max`
        // (0 where `source`; max + 1 for anything further).
        private static int[] Reach(bool[] source, int w, int d, int max)
        {
            // This is a breadth-first search from every source cell at once, over four neighbours,
            // so a step is one grid cell along x or z. `source` must hold w * d cells in row-major
            // order (index z * w + x).
            var dist = new int[w * d];
            var queue = new Queue<int>();
            for (int i = 0; i < dist.Length; i++)
                if (source[i]) { dist[i] = 0; queue.Enqueue(i); }
                else dist[i] = max + 1;
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                int x = cur % w, z = cur / w, dd = dist[cur] + 1;
                // Cells at the limit do not expand, so cells further away keep max + 1.
                if (dd > max) continue;
                for (int n = 0; n < 4; n++)
                {
                    int nx = x + (n == 0 ? -1 : n == 1 ? 1 : 0);
                    int nz = z + (n == 2 ? -1 : n == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= w || nz >= d) continue;
                    int j = nz * w + nx;
                    // A cell is enqueued again only when it gets strictly closer, which bounds the
                    // queue.
                    if (dist[j] <= dd) continue;
                    dist[j] = dd; queue.Enqueue(j);
                }
            }
            return dist;
        }

        // Ravine width along x.
        private static float RavineWidth(float x)
            => 34f + 14f * VNoise(x * 0.02f + 9.7f, 3.3f, 63);
        private static float FarRimX(float z)
            => GnawZ1 + 18f * VNoise(z * 0.012f + 2.2f, 7.7f, 73)
               + 8f * VNoise(z * 0.05f, 1.3f, 74);
        private static float SouthBed(float w)
            => 1f + 32f * Smooth(0f, 110f, w) + 16f * Smooth(110f, 175f, w);

        // The eastern shelf beyond the far rim; NaN west of it.
        private static float EastHeight(float x, float z)
        {
            float east = x - FarRimX(z);
            // Callers must test for NaN; everything west of the far rim is left to other terrain.
            if (east < 0f) return float.NaN;
            float h = 5f + 12f * Smooth(0f, 60f, east) + 10f * Smooth(55f, 100f, east);
            h += (VNoise(x * 0.025f, z * 0.025f + 4.4f, 71) - 0.45f)
                * 12f * Smooth(0f, 20f, east)
                + (VNoise(x * 0.07f + 2.2f, z * 0.07f, 72) - 0.5f) * 4f;
            float burnt = Burnt(x, z);
            if (burnt > 0f)
                h += Mathf.Pow(VNoise(x * 0.05f, z * 0.05f + 3.3f, 75), 4f) * 50f * burnt;
            // Level pads for the Abbey and the Beacon.
            h = PadTo(h, x, z, AbbeyAt, 18f, 14f, 9f);
            h = PadTo(h, x, z, BeaconAt, 6f, 10f, 12f);
            return h;
        }

        // Outlands height on its 2 m grid; NaN outside.
        private static float OutHeight(float x, float z)
        {
            // FloorToInt keeps negative coordinates on the correct cell: x = -1 gives cell -1, not
            // 0.
            int i = Mathf.FloorToInt(x / 2f) - oI0, k = Mathf.FloorToInt(z / 2f) - oK0;
            // This returns NaN when the grid has not been built or has already been cleared.
            return outH == null || i < 0 || k < 0 || i >= oW || k >= oD
                ? float.NaN : outH[k * oW + i];
        }
        // Outlands height rounded to the 2 m step; NaN outside.
        private static float Surface(float x, float z)
        {
            float h = OutHeight(x, z);
            // RoundToInt rounds halves to even: h = 3 gives 1.5, rounded to 2, so 4; h = 5 gives
            // 2.5, rounded to 2, so also 4.
            return float.IsNaN(h) ? float.NaN : Mathf.RoundToInt(h / 2f) * 2f;
        }
        // Steepest four-neighbour slope, skipping neighbours outside the outlands.
        private static float OutSlope(float x, float z)
        {
            float c = OutHeight(x, z), m = 0f;
            for (int n = 0; n < 4; n++)
            {
                float a = OutHeight(x + (n == 0 ? -2f : n == 1 ? 2f : 0f),
                                    z + (n == 2 ? -2f : n == 3 ? 2f : 0f));
                // Height differences are divided by the 2 m spacing to give a rise per metre. With
                // no neighbour inside the outlands the slope is 0.
                if (!float.IsNaN(a)) m = Mathf.Max(m, Mathf.Abs(a - c) / 2f);
            }
            return m;
        }

        // Runs the rows in parallel, or on the main thread if that fails.
        private static void Rows(int count, Action<int> row)
        {
            // A failure here reruns every row, including any already finished, so `row` must be
            // safe to repeat and must not depend on other rows.
            try { Parallel.For(0, count, row); }
            catch (Exception exception)
            {
                Debug.LogWarning("[Stage] Parallel scenery rows failed, running them on the "
                                 + "main thread: " + exception.Message);
                for (int i = 0; i < count; i++) row(i);
            }
        }

        // --- Works by the south road. ---

        private static void Roadside()
        {
            var works = WorksFar;
            // Both works are skipped when their spot lies outside the outlands (NaN surface).
            Vector2 o = SouthRoad[2] + new Vector2(7f, 2f);
            float hy2 = Surface(o.x, o.y);
            if (!float.IsNaN(hy2))
            {
                // A beam frame with thatch and charred infill.
                float ox = Mathf.Round(o.x), oz = Mathf.Round(o.y);
                works.Box(ox - 3, hy2, oz, ox - 2, hy2 + 7, oz + 1, Block.Beam);
                works.Box(ox + 2, hy2, oz, ox + 3, hy2 + 7, oz + 1, Block.Beam);
                works.Box(ox - 3, hy2 + 7, oz, ox + 3, hy2 + 8, oz + 1, Block.Beam);
                for (int s = 0; s < 2; s++)
                {
                    float rx = ox - 1f + s * 2f;
                    works.Box(rx, hy2 + 5f, oz, rx + 1, hy2 + 7, oz + 1, Block.Thatch);
                    works.Box(rx, hy2 + 2, oz, rx + 1, hy2 + 5, oz + 1, Block.Charred);
                }
            }

            // A small stone hut with a slate pyramid roof and embers.
            Vector2 q = SouthRoad[3] + new Vector2(-6f, 3f);
            float hy3 = Surface(q.x, q.y);
            if (!float.IsNaN(hy3))
            {
                float mx = Mathf.Round(q.x), mz = Mathf.Round(q.y);
                works.Box(mx - 1, hy3, mz - 1, mx + 2, hy3 + 3, mz + 2, Block.MossStone);
                works.Pyramid(mx - 1, mz - 1, mx + 2, mz + 2, hy3 + 3, Block.Slate);
                works.Box(mx, hy3 + 1, mz - 1, mx + 1, hy3 + 2, mz, Block.Embers);
            }
        }

        // --- The hill town: a walled platform with turrets, a castle gate, a
        // hall, a kitchen annexe, a yard and a ring of houses. ---

        private static void HillTown()
        {
            var works = WorksFar;
            float cx = TownAt.x, cz = TownAt.y;
            float width = TownR;
            // Foundation: a rock plinth, a recoloured top, a ring wall and merlons.
            float deck = 54f;
            works.Cylinder(cx, cz, width + 1, deck - 6f, deck, Block.Rock, 0f);
            // The two recolours run in order with separate seeds, each over the top metre of the
            // plinth.
            works.Recolor(cx - width, deck - 1f, cz - width, cx + width, deck, cz + width, Block.Cobble, 0.45f, Block.Rock, 901);
            works.Recolor(cx - width, deck - 1f, cz - width, cx + width, deck, cz + width, Block.Mud, 0.25f, Block.Rock, 902);
            works.Cylinder(cx, cz, width, deck, deck + 6, Block.MossStone,
                              width - 1.5f);
            // A step of 2 / width radians spaces the merlons about 2 m apart along the ring at any
            // radius.
            for (float a = 0f; a < Mathf.PI * 2f; a += 2f / width)
            { float qx = cx + Mathf.Cos(a) * (width - 0.75f), qz = cz + Mathf.Sin(a) * (width - 0.75f);
                works.Box(qx - 0.5f, deck + 6f, qz - 0.5f, qx + 0.5f, deck + 7, qz + 0.5f,
                              Block.MossStone); }
            // Corner turrets.
            for (int i = 0; i < 4; i++)
            {
                float ang = (45f + i * 90f) * Mathf.Deg2Rad;
                float tx = Mathf.Round(cx + Mathf.Cos(ang) * width);
                float tz = Mathf.Round(cz + Mathf.Sin(ang) * width);
                works.Cylinder(tx, tz, 3f, deck, deck + 9, Block.CastleStone, 0f);
                works.Cone(tx, tz, 3.6f, deck + 9, 5f, Block.Slate);
                works.Box(tx, deck + 6f, tz, tx + 1f, deck + 7f, tz + 1f,
                              Block.Embers);
            }

            // The castle gatehouse on the north edge.
            float cz0 = cz + width;
            works.Box(cx - 6f, deck, cz0 - 3f, cx - 2, deck + 10, cz0 + 2,
                       Block.CastleStone);
            works.Box(cx + 2f, deck, cz0 - 3f, cx + 6, deck + 10, cz0 + 2,
                       Block.CastleStone);
            works.Box(cx - 2f, deck + 5f, cz0 - 3f, cx + 2, deck + 10, cz0 + 2,
                       Block.CastleStone);                        // the tall middle
            // The gate is carved after the three blocks, so it cuts through all of them and one
            // metre past each face.
            works.Carve(cx - 2, deck, cz0 - 4f, cx + 2, deck + 5f, cz0 + 3);  // the gate
            works.Box(cx, deck + 6f, cz0 + 2, cx + 1f, deck + 7f, cz0 + 3, Block.Embers);
            // Crenellations along the gatehouse top.
            for (float qx = cx - 6f; qx < cx + 6f; qx += 2f)
                works.Box(qx, deck + 10f, cz0 - 3f, qx + 1, deck + RecessHalf, cz0 + 2,
                          Block.CastleStone);
            // A hall on the west side with a slate roof and stained-glass windows.
            works.Box(cx - 10f, deck, cz - 12f, cx - 3, deck + 9, cz + 3, Block.CastleStone);
            works.GableZ(cx - RecessHalf, cz - 12f, cx - 2, cz + 3, deck + 9, Block.Slate);
            for (float qz = cz - 10; qz < cz + 2; qz += 4)
            {   // windows on both long walls
                works.Box(cx - 10, deck + 3, qz, cx - 9, deck + 6, qz + 1,
                              Block.StainedGlass);
                works.Box(cx - 4, deck + 3, qz, cx - 3, deck + 6, qz + 1,
                              Block.StainedGlass);
            }
            // The kitchen annexe with its chimney and a cone roof.
            works.Box(cx - 9f, deck, cz + 3f, cx - 4f, deck + width,
                       cz + 8f, Block.CastleStone);
            // Carving hollows the annexe before the chimney core is put back inside it.
            works.Carve(cx - 9, deck + KitchenStairX0, cz + 4f, cx - 4, deck + DropX0,
                                cz + 7);
            works.Box(cx - 8, deck + KitchenStairX0, cz + 5f, cx - 5, deck + DropX0,
                                cz + 6, Block.CastleStone);
            works.Box(cx - 7, deck + KitchenStairX0, cz + 5f, cx - 6, deck + 20, cz + 6,
                       Block.Embers);
            works.Cone(cx - 6.5f, cz + TerraceRidge, 3.2f, deck + width, 13f, Block.Slate);
            // Moss on the hall and the annexe.
            works.Recolor(cx - RecessHalf, deck, cz - 13f, cx - 2f, deck + width, cz + 9f, Block.MossStone, 0.12f, Block.CastleStone, 903);

            // A stone block to the south-east, posts along two of its edges,
            // and two lit spots.
            works.Box(cx + 5f, deck, cz - 14f, cx + 12f, deck + KitchenStairX0, cz - 7f,
                       Block.CastleStone);
            for (float rx = cx + 5f; rx < cx + 12f; rx += 2f)
            {
                works.Box(rx, deck + KitchenStairX0, cz - 14f, rx + 1f, deck + 20f, cz - 13f,
                           Block.CastleStone);
                works.Box(rx, deck + KitchenStairX0, cz - 8f, rx + 1f, deck + 20f, cz - 7f,
                           Block.CastleStone);
            }
            works.Box(cx + 8f, deck + 14f, cz - 8f, cx + 9f, deck + 16f, cz - 7f, Block.Embers);
            works.Box(cx + RecessHalf, deck + 9f, cz - RecessHalf, cx + 12f, deck + RecessHalf,
                       cz - 10f, Block.Embers);

            // The houses: plank, sandstone and stone walls, thatch or slate
            // roofs, rock chimneys.
            var houses = new (float, float, float, float, float)[] {
                                  (4f, 4f, 6f, 5f, 5f), (4f, RecessHalf, 5f, 6f, 4f), (RecessHalf, 2f, 6f, 6f, 5f),
                                  (12f, 10f, 5f, 5f, 4f), (LeapTipZ, 12f, 6f, 5f, 5f), (-17f, -2f, 5f, 6f, 4f),
                                  (-17f, LeapTipZ, 5f, 6f, 5f), (-6f, -20f, 6f, 5f, 4f), (2f, -21f, 6f, 5f, 4f),
                                  (14f, -4f, 5f, 5f, 4f) };
            // Walls cycle every four houses and thatch falls on every third, so the two patterns
            // do not line up.
            var wall = new[] { Block.Planks, Block.Sandstone, Block.CastleStone, Block.Planks };
            for (int h = 0; h < houses.Length; h++)
            {
                var ht = houses[h];
                float x0 = cx + ht.Item1, z0 = cz + ht.Item2;
                float x1 = x0 + ht.Item3, z1 = z0 + ht.Item4, ey = deck + ht.Item5;
                works.Box(x0, deck, z0, x1, ey, z1, wall[h % wall.Length]);
                var roof = h % 3 == 1 ? Block.Thatch : Block.Slate;
                // The ridge runs along the longer side. Equal sides take GableX.
                if (ht.Item3 >= ht.Item4) works.GableX(x0 - 1f, z0 - 1f, x1 + 1f, z1 + 1f, ey, roof);
                else works.GableZ(x0 - 1f, z0 - 1f, x1 + 1f, z1 + 1f, ey, roof);
                works.Box(x1 - 2, ey, z0 + 1, x1 - 1, ey + 4, z0 + 2, Block.Rock);
                // Three openings per house, lit or charred at random.
                for (int d = 0; d < 3; d++)
                {
                    // Three random draws per house, always in the same order, so changing the
                    // house list shifts every later draw.
                    float dx = d == 0 ? Mathf.Round((x0 + x1) * 0.5f) : d == 1 ? x0 : x1 - 1;
                    float dz = d == 0 ? z1 - 1f : Mathf.Round((z0 + z1) * 0.5f);
                    works.Box(dx, deck + 2, dz, dx + 1, deck + 3, dz + 1,
                               BeyondRng.NextDouble() < 0.6 ? Block.Embers : Block.Charred);
                }
            }
            // Erosion runs last so that it wears the walls, turrets and houses alike.
            works.Erode(cx - width - 1, deck + 5f, cz - width - 1, cx + width + 1,
                        deck + 8f, cz + width + 1, 0.08f, 904);
        }

        // --- The windmill: a stone tower with a thatched cone roof, and four
        // sails on an iron spindle, one of them broken short. ---

        private static void Windmill()
        {
            var works = WorksFar;
            float cx = Mathf.Round(WindmillAt.x), cz = Mathf.Round(WindmillAt.y);
            float y = WindmillY;
            works.Cylinder(cx, cz, TerraceRidge, y - 5f, y,
                              Block.Rock, 0f);                     // the mound
            for (int k = 0; k < LastCompany; k++)                 // a flared tower
                works.Cylinder(cx, cz, Mathf.Lerp(GaolCellLen, 3f, k / 12f), y + k, y + k + 1,
                              k % 4 == 3 ? Block.Planks : Block.CastleStone, 0f);
            works.Cone(cx, cz, 3.8f, y + 13, 4f, Block.Thatch);
            works.Carve(cx - 1, y, cz + 2, cx + 1, y + 3, cz + 5); // door
            works.Box(cx, y + 7, cz + 3, cx + 1, y + 8, cz + 4,
                              Block.Charred);                      // window
            // The spindle on the tower's face and the four sails.
            var hub = new Vector3(cx + 0.5f, y + LarderX0, cz + GaolCellLen);
            works.Box(cx, y + RecessHalf, cz + 3, cx + 1, y + 12, cz + 5, Block.Iron);
            for (int m = 0; m < 4; m++)
            {   // four sails at 25/115/205/295 degrees
                float a = (25f + m * 90f) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                var across = new Vector3(-dir.y, dir.x, 0f);
                float len = m == 2 ? 4f : 10f;   // one sail broken short
                works.Line(hub, hub + dir * len, Block.Beam);
                // Rungs are placed every 2 m out to the sail's length. The broken 4 m sail gets
                // rungs at 2 and 4 but no outer beam.
                for (float t = 2f; t <= len; t += 2f)
                    works.Line(hub + dir * t, hub + dir * t + across * IsleR,
                               Block.Planks);
                if (len > 5f)
                    works.Line(hub + dir * 2f + across * IsleR,
                               hub + dir * len + across * IsleR, Block.Beam);
            }
        }

        // --- The Abbey: a walled compound with arcades and buttresses, a stair
        // and gate arch on its west end, a round window, a bell tower, a roofed
        // hall with a round apse on the east, and rubble by the foundation. ---

        private static void Abbey()
        {
            var works = WorksFar;
            float cx = AbbeyAt.x, cz = AbbeyAt.y, cy = 9f;
            works.Box(cx - 20, cy - 6f, cz - 13f, cx + DropX0, cy, cz + 13f,
                       Block.Flagstone);                      // the foundation
            // The compound walls, with arcades and buttresses on both long sides.
            float qx0 = cx - GaolCellsW0, qx1 = cx + 14, qz0 = cz - 7, qz1 = cz + 7f;
            float qy = cy + 13f;
            works.Walls(qx0, qz0, qx1, qz1, cy, qy, 2f, Block.CastleStone);
            for (float qx = qx0 + 4f; qx < qx1 - 3f; qx += 5f)
            {
                works.ArchZ(qx, 2f, cy + 4f, 6f, qz0 - 1f, qz0 + 3f);   // north arcade
                works.ArchZ(qx, 2f, cy + 4f, 6f, qz1 - 3f, qz1 + 1f);   // south arcade
                works.Box(qx + 2f, cy, qz0 - 3f, qx + 3, cy + 9, qz0, Block.CastleStone);  // buttresses
                works.Box(qx + 2f, cy, qz1, qx + 3, cy + 9, qz1 + 3f, Block.CastleStone);
            }
            works.Box(qx0 - 2, cy, qz0, qx0, cy + 18f, qz1, Block.CastleStone);  // the west wall
            for (int s = 0; s < 6; s++)                       // stepped top of the west wall
                works.Box(qx0 - 2, cy + 18f + s, qz0 + s, qx0, cy + KitchenStairX0 + s,
                           qz1 - s, Block.CastleStone);
            works.ArchX(cz, 4f, cy, 7f, qx0 - 3f, qx0 + IsleR); // the gate arch
            for (int dz = -4; dz <= 4; dz++)                  // the round window
            for (int dx = -4; dx <= 4; dx++)
            {
                // Cells within 3.7 of the centre make the window. Gold marks the middle (r < 0.9),
                // a stone ring sits between 2 and 2.7, and glass fills the rest.
                float r = Mathf.Sqrt(dx * dx + dz * dz);
                if (r > 3.7f) continue;
                works.Box(qx0 - 2, cy + 12f + dz, cz + dx,
                           qx0 - 1, cy + 13f + dz, cz + dx + 1f,
                           r < 0.9f ? Block.Gold : r > 2f && r < 2.7f ? Block.CastleStone : Block.StainedGlass);
            }
            // A bell tower at the south-west corner with a slate spire.
            works.Box(qx0 - 4, cy, qz1 - 1, qx0 + 2, cy + WindmillY, qz1 + 5f,
                       Block.CastleStone);
            works.Cone(qx0 - 1, qz1 + 2f, 3.5f, cy + WindmillY, 12f, Block.Slate);
            works.Box(qx0 - 4, cy + DropX0, qz1 + 1, qx0 - 3f, cy + TownR, qz1 + 2f, Block.Embers);
            // A block at the north-west corner, worn at the top.
            works.Box(qx0 - 4, cy, qz0 - 5, qx0 + 2, cy + 21f, qz0 + 1f,
                       Block.CastleStone);
            works.Erode(qx0 - 5f, cy + 14f, qz0 - 6f, qx0 + 3f, cy + DropX0, qz0 + 2f, 0.5f, 802);
            works.Erode(qx0 - 5f, cy + 12f, qz0 - 6f, qx0 + 3f, cy + 20f, qz0 + 2f, 0.3f, 803);

            // Roof beams over the west part, some missing.
            for (float qx = qx0 + 3f; qx < qx1 - 9f; qx += 4f)
                if (VoxelWorld.Hash((int)qx, 1, (int)cz, 804) < 0.6f)
                    works.Box(qx, qy - 1f, qz0, qx + 1, qy, qz1, Block.Beam);
            // The hall roof over the east part.
            works.GableX(qx1 - 9f, qz0 - 1f, qx1 + 1f, qz1 + 1f, qy, Block.Slate);
            works.Erode(qx1 - 9f, qy, qz0 - 1f, qx1 - 5f, qy + 9f, qz1 + 1f, 0.35f, 805);
            // The round apse on the east end with an altar and two lights.
            works.Cylinder(qx1, cz, 7f, cy, cy + RecessHalf, Block.CastleStone, 5f);
            // The carve opens the east end of the hall into the apse cylinder laid just before it.
            works.Carve(qx1 - 7f, cy, qz0 + 2, qx1, qy, qz1 - 2);
            works.Box(qx1 + 1f, cy, cz - 1f, qx1 + 3, cy + 1f, cz + 2f, Block.Marble);
            works.Box(qx1 + 1f, cy + 1f, cz - 1f, qx1 + 2f, cy + 2f, cz, Block.Embers);
            works.Box(qx1 + 1f, cy + 1f, cz + 1f, qx1 + 2f, cy + 2f, cz + 2f, Block.Embers);
            // Moss over the whole Abbey, and wear along the wall tops.
            works.Recolor(qx0 - 5f, cy, qz0 - 6f, qx1 + 8f, cy + DemonShellX, qz1 + 6f, Block.MossStone, 0.3f, Block.CastleStone, 801);
            works.Erode(qx0, qy - 3f, qz0 - 1f, qx1 - 9f, qy + 1f, qz1 + 1f, 0.3f, 806);
            // Rubble around the foundation.
            for (int i = 0; i < Quarry; i++)
            {
                // Two draws per stone from the shared generator.
                float qxr = Mathf.Round(cx + BR(LeapTipZ, 18f)), qzr = Mathf.Round(cz - BR(10f, 17f));
                works.Box(qxr, cy, qzr, qxr + 1, cy + 2, qzr + 1,
                           i % 3 == 0 ? Block.MossStone : Block.Rock);
            }
        }

        // --- The Beacon: a stone tower on a rock base, a crenellated top, and
        // a fire with iron braziers at its corners. ---

        private static void Beacon()
        {
            var works = WorksFar;
            float cx = BeaconAt.x, cz = BeaconAt.y, y = 12f;
            works.Box(cx - 4, y - 5, cz - 4, cx + 4, y, cz + 4, Block.Rock);
            works.Box(cx - 3, y, cz - 3, cx + 3, y + DropX0, cz + 3, Block.CastleStone);
            // The top platform and its crenellations.
            works.Box(cx - 4, y + DropX0, cz - 4, cx + 4, y + 23, cz + 4, Block.CastleStone);
            for (float bx = cx - 4; bx < cx + 4; bx += 2)
            {
                works.Box(bx, y + 23, cz - 4, bx + 1, y + TownR, cz - 3, Block.CastleStone);
                works.Box(bx, y + 23, cz + 3, bx + 1, y + TownR, cz + 4, Block.CastleStone);
            }
            works.Box(cx - 1, y + 23, cz - 1, cx + 2, y + 25, cz + 2, Block.Embers);
            works.Box(cx, y + 25, cz, cx + 1, y + 26, cz + 1, Block.Lava);  // the signal fire
            for (int i = 0; i < 4; i++)                      // upright braziers at the corners
            {
                float gx = i % 2 == 0 ? cx - 2 : cx + 2, gz = i < 2 ? cz - 2 : cz + 2;
                works.Box(gx, y + 23, gz, gx + 1, y + 27, gz + 1, Block.Iron);
            }
            works.Box(cx - 3, y + 16f, cz, cx - 2, y + 18f, cz + 1, Block.Embers);
            // Moss on the tower.
            works.Recolor(cx - 4, y - 5, cz - 4, cx + 4, y + TownR, cz + 4, Block.MossStone, 0.25f, Block.CastleStone, 1301);
        }

        // --- Rock spires rising from far below, tapering toward their tops,
        // with an optional crown on top. ---

        private static void Spire(float x, float z, float top, float r,
                                  int crown, int seed)
        {
            var back = LandNear;
            // The spire is built in 2 m cells of LandNear, from -170 m up to `top`.
            int by0 = back.I(-170f), by1 = back.I(top);
            int cx = back.I(x), cz = back.I(z);
            for (int y = by0; y < by1; y++)
            {
                // t goes from 0 at the base toward 1 at the top. The Max(1, ...) guard avoids
                // dividing by zero, and when `top` is at or below -170 m the loop does not run at
                // all.
                float t = (float)(y - by0) / Mathf.Max(1, by1 - by0);
                float rr = r * (NearScale - 0.5f * t) * (0.85f + 0.3f * VNoise(y * 0.15f, seed * 3.1f, 91));
                // This is half the radius in 2 m cells, plus one cell of margin for the noise that
                // can widen the outline by up to 1.2 times.
                int ext = Mathf.CeilToInt(rr / 2) + 1;
                for (int dz = -ext; dz <= ext; dz++)
                for (int dx = -ext; dx <= ext; dx++)
                {
                    // A noisy circle around the spire's centre.
                    float px = (cx + dx + 0.5f) * 2f - x, pz = (cz + dz + 0.5f) * 2f - z;
                    float s = rr * (0.8f + 0.4f * VNoise(px / rr * 1.5f + seed * 7f,
                                                         pz / rr * 1.5f + y * 0.1f, 92));
                    if (px * px + pz * pz > s * s) continue;
                    float v = VoxelWorld.Hash(cx + dx, y, cz + dz, 93);
                    // The top layer is always moss or rock. Embers appear only below -90 m, in
                    // about one cell in two hundred.
                    Block bl = y == by1 - 1 ? (v < 0.5f ? Block.Moss : Block.Rock)
                        : y * 2 < -90 && v > 0.995f ? Block.Embers
                        : v < 0.12f ? Block.DarkStone
                        : v < 0.2f ? Block.MossStone : Block.Rock;
                    back.Set(cx + dx, y, cz + dz, bl);
                }
            }
            // Crowns sit on the spire's top layer.
            float y0 = by1 * 2f;
            switch (crown)
            {
                // Any crown value outside 1–5 gives a bare spire.
                default: return;               // bare
                case 1:                             // a ruined round tower
            {
                var work = WorksNear;
                work.Cylinder(x, z, 3.5f, y0, y0 + RecessHalf, Block.CastleStone, 2.2f);
                work.Box(x - 1, y0 + 4, z - 4, x, y0 + 6, z - 2, Block.Air);
                work.Recolor(x - 4, y0, z - 4, x + 4, y0 + RecessHalf, z + 4, Block.MossStone, 0.3f, Block.CastleStone, 1401);
                work.Erode(x - 4, y0 + 6, z - 4, x + 4, y0 + RecessHalf, z + 4, 0.45f, 1402);
                work.Erode(x - 4, y0 + 8, z - 4, x + 4, y0 + RecessHalf, z + 4, 0.5f, 1403);
                return; }
                case 2: DragonsNest(x, y0, z); return;       // a dragon's nest
                case 3:                             // a tree
            {
                BeyondTree(TreesNear, new Vector3(Mathf.Round(x), y0,
                              Mathf.Round(z)), 13f, 1500 + seed);
                return; }
                case 4: {                           // the gibbet with a hanging cage
                var gallows = WorksNear;
                gallows.Box(x + 1, y0 + 0f, z, x + 2, y0 + 9, z + 1,      // post
                         Block.Beam);
                gallows.Box(x - 3f, y0 + 8f, z, x + 2, y0 + 9, z + 1, Block.Beam); // arm
                var cagePos = new Vector3(x - IsleR, y0 + 8f,             // the arm's end
                                       z + 0.5f);
                var cageSpot = new GameObject("Hanging Cage").transform;
                // The cage is parented under the near props but not placed through NearProp, so
                // its shadows stay on. It is placed 3.1 m below the arm's end, and its yaw is
                // drawn from the shared generator.
                cageSpot.SetParent(BeyondNear, false);
                cageSpot.position = cagePos;
                cageSpot.gameObject.AddComponent<Sway>().amplitude = 4f;
                VoxelProps.Place(cageSpot, VoxelProps.GibbetCage(),
                                       cagePos + Vector3.down * 3.1f,
                                       BR(0, 360), 1f);
                return; }
                case 5: {                           // a standing archway
                var carved = WorksNear;
                carved.Box(x - 5, y0 + 0f, z - 1, x + 5, y0 + 12, z + 1,
                         Block.CastleStone);
                // The arch is 4 m deep and the wall 2 m, so it passes through both faces.
                carved.ArchZ(x, 6f, y0 + 0f, 10f, z - 2f, z + 2f); // through the wall
                carved.Recolor(x - 5f, y0, z - 1, x + 5, y0 + 12, z + 1, Block.MossStone, 0.3f, Block.CastleStone, 1404);
                carved.Erode(x - 5, y0 + 9, z - 1, x + 5, y0 + 12, z + 1, 0.4f, 1405); return; }
            }
        }
    }

        #endregion
}
