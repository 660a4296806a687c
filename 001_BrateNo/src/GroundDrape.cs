using System;
using System.Linq;
using UnityEngine;

namespace BrateNo {
    // Ground heights on a grid around a centre, cached across frames and flood-filled outwards from the
    // centre, so that a cell only rises as far above its neighbour as a wheel can climb.
    public sealed class GroundDrape : IGroundHeight {
        public const float Cell = 0.25f;
        internal const float CastUp = 3f, CastDown = 8f, Climb = 1.05f;
        const float Recast = 1.5f;
        const int NewCastsPerFrame = 1500, RefreshPerFrame = 32;

        float[] raw, castFrom;
        int[] keyX, keyZ;
        int size, mask;
        float[] resolved;
        bool[] seen;
        int[] queue;
        int x0, z0, n, refresh;
        float baseY;
        readonly int refreshPerFrame;

        // True while all ground in reach lies level with the height it is drawn at.
        public bool Flat { get; private set; } = true;

        public GroundDrape(int refreshPerFrame = RefreshPerFrame) {
            this.refreshPerFrame = refreshPerFrame;
        }

        public void Update(Vector3 center, float ground, float drawnAt, float reach) {
            baseY = drawnAt;
            // One spare cell beyond the reach, so the bilinear lookup at the rim still has a
            // neighbour.
            int r = Mathf.CeilToInt(reach / Cell) + 1;
            int cx = Mathf.RoundToInt(center.x / Cell), cz = Mathf.RoundToInt(center.z / Cell);
            x0 = cx - r;
            z0 = cz - r;
            n = 2 * r + 1;
            Reserve(n);
            float from = ground + CastUp;

            // New or stale cells first, up to a budget per frame.
            int budget = NewCastsPerFrame;
            for (int j = 0; j < n && budget > 0; j++)
                for (int i = 0; i < n && budget > 0; i++) {
                    int ix = x0 + i, iz = z0 + j, c = Slot(ix, iz);
                    // A slot keeps the key it was cast for, so a cell scrolled in from another
                    // grid position counts as new.
                    if (keyX[c] != ix || keyZ[c] != iz || Stale(c, from)) {
                        Cast(c, ix, iz, from);
                        budget--;
                    }
                }

            // Then a few cells in turn, so ground that moves gets picked up.
            int cells = n * n;
            for (int k = 0; k < refreshPerFrame; k++) {
                // The rotating index runs over the current grid only; when the grid shrinks it may
                // sit past the end until it wraps.
                refresh = (refresh + 1) % cells;
                int ix = x0 + refresh % n, iz = z0 + refresh / n;
                Cast(Slot(ix, iz), ix, iz, from);
            }

            Array.Clear(seen, 0, cells);
            // The centre cell is r across and r down, the middle of an n by n grid.
            int start = r + r * n;
            float h0 = Raw(cx, cz);
            // The centre's own sample is trusted only within one climb of the given ground;
            // otherwise the given ground stands in.
            resolved[start] = !float.IsNaN(h0) && Mathf.Abs(h0 - ground) <= Climb ? h0 : ground;
            seen[start] = true;
            queue[0] = start;
            int head = 0, tail = 1;
            float lo = resolved[start], hi = lo;
            // Breadth-first from the centre: each cell is settled once, from the first neighbour
            // that reaches it, so heights only rise a climb at a time away from the centre while
            // drops are always taken.
            while (head < tail) {
                int v = queue[head++];
                int vx = v % n, vz = v / n;
                float y = resolved[v];
                for (int d = 0; d < 4; d++) {
                    int nx = vx + (d == 0 ? 1 : d == 1 ? -1 : 0);
                    int nz = vz + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (nx < 0 || nz < 0 || nx >= n || nz >= n) continue;
                    int c = nx + nz * n;
                    if (seen[c]) continue;
                    seen[c] = true;
                    float h = Raw(x0 + nx, z0 + nz);
                    // A cell with no hit or a rise above Climb keeps its neighbour's height, so a
                    // wall reads as a flat continuation.
                    float got = !float.IsNaN(h) && h - y <= Climb ? h : y;
                    resolved[c] = got;
                    if (got < lo) lo = got;
                    if (got > hi) hi = got;
                    queue[tail++] = c;
                }
            }
            // Flat needs the whole grid within 1 cm of itself and within 5 mm of the drawn height.
            Flat = hi - lo < 0.01f && Mathf.Abs(lo - baseY) < 0.005f;
        }

        // The ground's height over the drawn height at a world point.
        public float Offset(float x, float z) {
            if (Flat || resolved == null) return 0f;
            // Clamping to just under n - 1 keeps c + n + 1 inside the grid; points beyond the edge
            // read the border cells.
            float fx = Mathf.Clamp(x / Cell - x0, 0f, n - 1.001f);
            float fz = Mathf.Clamp(z / Cell - z0, 0f, n - 1.001f);
            int ix = (int)fx, iz = (int)fz;
            int c = ix + iz * n;
            float tx = fx - ix, tz = fz - iz;
            float a = resolved[c] + (resolved[c + 1] - resolved[c]) * tx;
            float b = resolved[c + n] + (resolved[c + n + 1] - resolved[c + n]) * tx;
            return a + (b - a) * tz - baseY;
        }

        public float GroundAt(float x, float z) => baseY + Offset(x, z);

        // The ground straight below a point, or the surface of a liquid over it; NaN when nothing is hit.
        public static float Probe(float x, float z, float from, float reach = CastUp + CastDown) {
            if (!Physics.Raycast(new Vector3(x, from, z), Vector3.down, out RaycastHit hit, reach,
                                 Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return float.NaN;
            float y = hit.point.y;
            // A liquid surface replaces the hit only when it lies above the hit and below the cast
            // start.
            if (Liquids.SurfaceAt(x, z, y, out float surface, out LiquidKind kind, 2.5f) && surface > y && surface < from)
                y = surface;
            return y;
        }

        // The ground at a point reached from a neighbour at height h: anything higher than a climb keeps h.
        public static float Next(float x, float z, float h) {
            float y = Probe(x, z, h + CastUp, CastUp + CastDown);
            // The negated test also sends a NaN difference back to h.
            if (float.IsNaN(y) || !(y - h <= Climb)) return h;
            return y;
        }

        /// <summary>
        /// Slots are world cell indices masked into a power-of-two table, so the cache survives the
        /// centre moving; size exceeds n, so no two cells of one grid share a slot.
        /// </summary>
        int Slot(int ix, int iz) => (ix & mask) + (iz & mask) * size;

        bool Stale(int c, float from) {
            float cast = castFrom[c];
            float y = raw[c];
            // A miss is retried once the cast start has moved more than 0.5 from where it was
            // cast.
            if (float.IsNaN(y)) return Mathf.Abs(from - cast) > 0.5f;
            // A hit is recast when the start has risen more than Recast above the last cast, or
            // has dropped to within 5 cm of the hit, where the ray may start inside the ground.
            return from > cast + Recast || from <= y + 0.05f;
        }

        float Raw(int ix, int iz) {
            int c = Slot(ix, iz);
            if (keyX[c] != ix || keyZ[c] != iz) return float.NaN;
            return raw[c];
        }

        void Cast(int c, int ix, int iz, float from) {
            raw[c] = Probe(ix * Cell, iz * Cell, from, CastUp + CastDown);
            keyX[c] = ix;
            keyZ[c] = iz;
            castFrom[c] = from;
        }

        void Reserve(int width) {
            if (resolved == null || resolved.Length < width * width) {
                resolved = new float[width * width];
                seen = new bool[width * width];
                queue = new int[width * width];
            }
            if (size >= width) return;
            // Eight spare cells, rounded up to a power of two, so the mask works and a slightly
            // larger reach needs no rebuild; for width 25 this gives 64.
            size = Mathf.NextPowerOfTwo(width + 8);
            mask = size - 1;
            raw = new float[size * size];
            castFrom = new float[size * size];
            keyX = new int[size * size];
            keyZ = new int[size * size];
            // int.MinValue marks a slot as never cast, since no grid key is expected to take that
            // value.
            for (int k = 0; k < keyX.Length; k++) keyX[k] = int.MinValue;
        }
    }

    // Ground heights on spokes around a centre, each spoke walked outwards from the centre's ground.
    public sealed class GroundRing : IGroundHeight {
        const float Step = 0.5f, Rim = 0.6f;
        const int MaxSteps = 16, MaxSpokes = 72;

        float cx, cz, step;
        int steps;
        float[] heights = Array.Empty<float>();

        // Whether the cast found ground at all.
        public bool Found { get; private set; }
        // The height the centre ray met.
        public float Ground { get; private set; }
        public float Reach { get; private set; }
        public int Spokes { get; private set; }

        public GroundRing Survey(Vector3 centre, float reach, int spokes = 0, float below = 3f) {
            cx = centre.x; cz = centre.z;
            Reach = Mathf.Max(0.05f, reach);
            // Spokes spread so their tips are about 0.6 apart: reach 3 gives ceil(31.4) = 32
            // spokes, kept between 12 and 72.
            Spokes = spokes > 0 ? spokes : Mathf.Clamp(Mathf.CeilToInt(Mathf.PI * 2f * Reach / Rim), 12, MaxSpokes);
            // At most 16 steps, so a large reach gets steps longer than 0.5.
            steps = Mathf.Clamp(Mathf.CeilToInt(Reach / Step), 1, MaxSteps);
            step = Reach / steps;
            int ring = steps + 1;
            if (heights.Length < Spokes * ring) heights = new float[Spokes * ring];

            float y = GroundDrape.Probe(cx, cz, centre.y + 0.5f, below + 0.5f);
            Found = !float.IsNaN(y);
            Ground = Found ? y : centre.y;
            for (int k = 0; k < Spokes; k++) {
                float a = k * Mathf.PI * 2f / Spokes;
                float dx = Mathf.Cos(a) * step, dz = Mathf.Sin(a) * step;
                float h = Ground;
                heights[k * ring] = h;
                for (int s = 1; s <= steps; s++) {
                    // Without ground at the centre every spoke keeps the fallback height.
                    if (Found) h = GroundDrape.Next(cx + dx * s, cz + dz * s, h);
                    heights[k * ring + s] = h;
                }
            }
            return this;
        }

        // The height beneath a point.
        public float At(float x, float z) {
            if (!Found) return Ground;
            float dx = x - cx, dz = z - cz;
            float spoke = Mathf.Atan2(dz, dx);
            if (spoke < 0) spoke += Mathf.PI * 2f;
            return Height(spoke * Spokes / (Mathf.PI * 2f), Mathf.Sqrt(dx * dx + dz * dz));
        }

        float IGroundHeight.GroundAt(float x, float z) => At(x, z);

        public float Height(float spoke, float r) {
            if (!Found) return Ground; // no height beneath the centre, nothing below it to find
            int ring = steps + 1;
            float j = Mathf.Clamp(r / step, 0, steps);
            // Spoke index wraps, and a1 joins the last spoke to the first.
            float a = Mathf.Repeat(spoke, Spokes);
            // j0 stops one short of the end so j0 + 1 stays on the spoke; j equal to steps lands
            // at fj = 1.
            int j0 = Mathf.Min((int)j, steps - 1), a0 = Mathf.Min((int)a, Spokes - 1), a1 = (a0 + 1) % Spokes;
            float fj = j - j0, fa = a - a0;
            float a2 = heights[a0 * ring + j0] + (heights[a0 * ring + j0 + 1] - heights[a0 * ring + j0]) * fj;
            float a3 = heights[a1 * ring + j0] + (heights[a1 * ring + j0 + 1] - heights[a1 * ring + j0]) * fj;
            return a2 + (a3 - a2) * fa;
        }

        // A path through the corners, walked over the ground in half-metre steps; of the first leg only
        // its end is kept.
        public static int Path(Vector3 origin, float originGround, Vector3[] corners, int count,
                               float lift, Vector3[] into) {
            int n = 0;
            float y = originGround, x = origin.x, z = origin.z;
            for (int j = 0; j < count && n < into.Length; j++) {
                float dx = corners[j].x - x, dz = corners[j].z - z;
                int pieces = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(dx * dx + dz * dz) / Step));
                for (int k = 1; k <= pieces && n < into.Length; k++) {
                    float nx = x + dx * k / pieces, nz = z + dz * k / pieces;
                    y = GroundDrape.Next(nx, nz, y);
                    // Points along the first leg, from the origin to the first corner, only carry
                    // the height forward; the leg's end is kept.
                    if (j > 0 || k == pieces)
                        into[n++] = new Vector3(nx, y + lift, nz);
                }
                x = corners[j].x; z = corners[j].z;
            }
            return n;
        }
    }

    // A straight ribbon over the ground, sampled every 0.5 m along both edges and the centre line.
    public sealed class GroundLane {
        const float Step = 0.5f;
        float ax, az, ux, uz, half, step;
        int steps;
        float[] heights = Array.Empty<float>();

        public float Length { get; private set; }

        public GroundLane Survey(Vector3 from, float ground, Vector3 to, float halfWidth) {
            ax = from.x; az = from.z;
            float dx = to.x - from.x, dz = to.z - from.z;
            Length = Mathf.Sqrt(dx * dx + dz * dz);
            // A near-zero length faces along +Z so the ribbon still has a direction.
            ux = Length > 1e-3f ? dx / Length : 0; uz = Length > 1e-3f ? dz / Length : 1;
            half = Mathf.Max(0.01f, halfWidth);
            steps = Mathf.Max(1, Mathf.CeilToInt(Length / Step));
            step = Mathf.Max(1e-3f, Length / steps);
            int ring = steps + 1;
            if (heights.Length < 3 * ring) heights = new float[3 * ring];
            for (int side = 0; side < 3; side++) {
                float w = side - 1f;
                float h = ground;
                // The edges start from the centre's ground, walked out across the start.
                for (int s = side == 1 ? 0 : Mathf.CeilToInt(half / Step), i = 1; i <= s; i++)
                    h = GroundDrape.Next(X(0, w * i / s), Z(0, w * i / s), h);
                heights[side * ring] = h;
                for (int k = 1; k <= steps; k++) {
                    h = GroundDrape.Next(X(k * step, w), Z(k * step, w), h);
                    heights[side * ring + k] = h;
                }
            }
            return this;
        }

        // The height beneath a point of the ribbon: along the two nearest rows, then across them.
        public float At(float t, float w) {
            int ring = steps + 1;
            float f = Mathf.Clamp(t / step, 0, steps);
            int k0 = Mathf.Min((int)f, steps - 1);
            // w runs from -1 to 1; negative w blends the left edge with the centre row, otherwise
            // the centre row with the right edge.
            int n = w < 0 ? 0 : 1;
            float fk = f - k0, fw = Mathf.Clamp(w < 0 ? w + 1 : w, 0, 1);
            float a = heights[n * ring + k0] + (heights[n * ring + k0 + 1] - heights[n * ring + k0]) * fk;
            float b = heights[(n + 1) * ring + k0] + (heights[(n + 1) * ring + k0 + 1] - heights[(n + 1) * ring + k0]) * fk;
            return a + (b - a) * fw;
        }

        // The ribbon's outline, edge by edge, laid over the ground and lifted.
        public int Outline(float length, float width, float lift, Vector3[] into) {
            int n = 0;
            // Only the first edge emits its start point; each later edge starts where the last
            // ended.
            Edge(0, -width, 0, width, lift, into, ref n, first: true);
            Edge(0, width, length, width, lift, into, ref n, first: false);
            Edge(length, width, length, -width, lift, into, ref n, first: false);
            Edge(length, -width, 0, -width, lift, into, ref n, first: false);
            return n;
        }

        void Edge(float t0, float w0, float t1, float w1, float lift, Vector3[] into, ref int n, bool first) {
            float dx = t1 - t0, dz = (w1 - w0) * half;
            int pieces = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(dx * dx + dz * dz) / Step));
            for (int k = first ? 0 : 1; k <= pieces && n < into.Length; k++) {
                float t = t0 + (t1 - t0) * k / pieces, w = w0 + (w1 - w0) * k / pieces;
                into[n++] = new Vector3(X(t, w), At(t, w) + lift, Z(t, w));
            }
        }

        /// <summary>
        /// The side direction is (uz, -ux), the forward direction turned a quarter, scaled by half
        /// the width.
        /// </summary>
        float X(float t, float w) => ax + ux * t + uz * w * half;
        float Z(float t, float w) => az + uz * t - ux * w * half;
    }

    // Bends a part's flat mesh over the ground it crosses, as object-space offsets in a mesh of its own.
    public sealed class GroundBend {
        static Mesh disc, smallDisc;

        // Shared flat discs, each built once.
        public static Mesh Disc => disc != null ? disc : disc = MakeDisc(32, 6, "Ground Disc");
        public static Mesh SmallDisc => smallDisc != null ? smallDisc : smallDisc = MakeDisc(16, 3, "Ground Disc (small)");

        // Spokes by rings over a radius of 0.5, every normal up.
        static Mesh MakeDisc(int spokes, int rings, string name) {
            Vector3[] v = new Vector3[1 + spokes * rings];
            Vector2[] uv = new Vector2[v.Length];
            Vector3[] normal = new Vector3[v.Length];
            int[] tri = new int[spokes * 3 + (rings - 1) * spokes * 6];

            uv[0] = new Vector2(0.5f, 0.5f);
            for (int j = 1; j <= rings; j++)
                for (int k = 0; k < spokes; k++) {
                    float a = k * Mathf.PI * 2f / spokes, r = 0.5f * j / rings;
                    int i = 1 + (j - 1) * spokes + k;
                    v[i] = new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                    uv[i] = new Vector2(0.5f + v[i].x, 0.5f + v[i].z);
                }
            for (int i = 0; i < normal.Length; i++) normal[i] = Vector3.up;

            // The innermost ring fanned off the centre, and consecutive spokes between each pair of rings.
            int n = 0;
            for (int k = 0; k < spokes; k++) {
                int k1 = (k + 1) % spokes;
                // Winding is clockwise seen from above, so the faces front onto +Y under Unity's
                // culling.
                tri[n++] = 0; tri[n++] = 1 + k1; tri[n++] = 1 + k;
                for (int j = 1; j < rings; j++) {
                    int row = 1 + (j - 1) * spokes, inner = row + spokes;
                    tri[n++] = row + k;  tri[n++] = row + k1;  tri[n++] = inner + k;
                    tri[n++] = row + k1; tri[n++] = inner + k1; tri[n++] = inner + k;
                }
            }
            return new Mesh { name = name, vertices = v, uv = uv, normals = normal, triangles = tri };
        }

        Mesh source, own;
        Vector3[] from, to;

        // The transform and the placement height the mesh was last bent for.
        Matrix4x4 bentWith;
        float bentOn;

        // Lays the flat mesh's vertices over the ground beneath their world position and carries the
        // difference from the placement height back along the part's own up.
        public void Lay(MeshFilter part, Mesh flat, IGroundHeight ground, float placedOn,
                        bool resurveyed = false) {
            bool built = resurveyed;
            if (source != flat || from == null) {
                source = flat;
                from = flat.vertices;
                to = new Vector3[from.Length];
                // One mesh per instance, kept across source changes and cleared, so a new source
                // never leaks a mesh.
                if (own == null) { own = new Mesh { name = flat.name + " (on the ground)" }; own.MarkDynamic(); }
                own.Clear();
                own.indexFormat = flat.indexFormat;
                own.vertices = from;
                own.uv = flat.uv;
                // Normals and colours are copied only when they match the vertex count.
                Vector3[] sn = flat.normals; if (sn.Length == from.Length) own.normals = sn;
                Color[] sc = flat.colors; if (sc.Length == from.Length) own.colors = sc;
                own.triangles = flat.triangles;
                built = true;
            }
            if (part.sharedMesh != own) { part.sharedMesh = own; built = true; }
            Transform t = part.transform;
            Matrix4x4 now = t.localToWorldMatrix;
            // Skips rebending when neither the transform, the placement height, nor the mesh
            // changed, unless told the ground was surveyed again.
            if (!built && now == bentWith && placedOn == bentOn) return;
            bentWith = now;
            bentOn = placedOn;
            // World up in object space, so a height difference lifts vertices along world up even
            // on a tilted or scaled part.
            Vector3 roof = t.worldToLocalMatrix.MultiplyVector(Vector3.up);
            for (int i = 0; i < from.Length; i++) {
                Vector3 p = from[i];
                Vector3 w = now.MultiplyPoint3x4(p);
                to[i] = p + roof * (ground.GroundAt(w.x, w.z) - placedOn);
            }
            own.SetVertices(to);
            own.RecalculateBounds();
        }

        // The bent mesh goes with the instance that built it.
        public void Release() {
            if (own != null) UnityEngine.Object.Destroy(own);
            own = null;
            from = null;
        }
    }
}
