/*
 * Holds the stage's fixed layout as static data and defines the helper types used to build it. The
 * data covers landmark spots, trails and routes as point lists, rectangles, and unnamed float
 * tuples. The static lists (archerFootprints, ruinHatches, KeepOuts, FlatPads, RaisedPads) start
 * empty and are the mutable state shared across the class. Scenery takes coordinates in metres and
 * scales them into a VoxelWorld, then bakes it under a transform scaled back to metres.
 * SceneryMesh gathers voxel faces into one mesh with a submesh and material per block. ColumnField
 * records, for a rectangle of columns, whether each is open, solid or filled, with its height span
 * and blocks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {
    public static partial class StageBuilder {
        /// <summary>
        /// Like ruinHatches, KeepOuts, FlatPads and RaisedPads, only this list's reference is
        /// readonly, so anything added stays in it across builds until something clears it.
        /// </summary>
        private static readonly List<Bounds> archerFootprints = new List<Bounds>();
        private static readonly Vector3 WellCenter = new Vector3(0f, 0f, 134f);
        private static readonly Vector2 HermitageAt = new Vector2(-192f, 150f);
        private static readonly Vector2 MineAt = new Vector2(-176f, -212f);
        private static readonly Vector2 PilgrimFrom = new Vector2(150f, -2f);
        /// <summary>
        /// PilgrimTo is (68, 222), the same x and z as TowerCenter, so moving one without the other
        /// breaks that match.
        /// </summary>
        private static readonly Vector2 PilgrimTo = new Vector2(68f, 222f);
        private static readonly (float, float, float, float, int)[] Spires = {
            (140f, 120f, 4f, 9f, 1), (168f, 196f, 14f, 12f, 2), (190f, 40f, -6f, 7f, 3), (146f, 268f, 0f, 8f, 4),
            (182f, 6f, -16f, 5f, 0), (175f, 300f, 8f, 10f, 5), (118f, 330f, -12f, 6f, 0), (150f, -284f, -22f, 6f, 0),
        };
        private static readonly (float, float, float, float)[] Isles = {
            (-118f, 330f, 8f, 14f), (-100f, 424f, 26f, 18f), (40f, 452f, -4f, 22f), (140f, 410f, 18f, 16f),
            (122f, 320f, -18f, 10f), (-30f, 520f, 40f, 26f), (160f, 500f, 4f, 18f), (-112f, 486f, 14f, 12f),
        };
        /// <summary>
        /// Within this file, static field initializers run top to bottom, so these tables are
        /// filled before the P and Shape calls further down; anything those calls read from this
        /// class must stay declared above them.
        /// </summary>
        private static readonly float[] turnCos = Turns(true);
        private static readonly float[] turnSin = Turns(false);
        private static readonly float[] WestRoomSlots = { 108f, 158f, 184f, 210f };
        private static readonly Vector2 BroodAt = new Vector2(-26f, 200f);
        /// <summary>
        /// The components run x0, z0, x1, z1 here, unlike GravePlots, so (-100, 96, -60, 126) spans
        /// x from -100 to -60 and z from 96 to 126.
        /// </summary>
        private static readonly (float x0, float z0, float x1, float z1)[] VaultSuites = {
            (-100f, 96f, -60f, 126f), (-100f, 142f, -60f, 172f), (-100f, 176f, -60f, 206f), (-90f, 210f, -71f, 226f),
        };
        private static readonly Vector2 TombStairSouth = new Vector2(-66f, 100f);
        private static readonly Vector2 TombStairNorth = new Vector2(-66f, 162f);
        private static readonly List<Vector3> ruinHatches = new List<Vector3>();
        /// <summary>
        /// WestTrail's last point (-96, 66) lies 2 m from GraveRoutes[0]'s first point (-96, 68),
        /// and its third point (-45, 30) is where CartTrack begins.
        /// </summary>
        private static readonly Vector2[] WestTrail = {
            new Vector2(2f, 14f), new Vector2(-20f, 22f), new Vector2(-45f, 30f), new Vector2(-70f, 44f), new Vector2(-90f, 56f), new Vector2(-96f, 66f),
        };
        private static readonly Vector2[] EastTrail = {
            new Vector2(5f, 30f), new Vector2(25f, 34f), new Vector2(45f, 36f), new Vector2(70f, 28f), new Vector2(90f, 19f), new Vector2(112f, 17f),
        };
        private static readonly Vector2[] StartCamps = {
            new Vector2(0f, 0f), new Vector2(-30f, -58f), new Vector2(36f, -40f), new Vector2(-118f, -62f), new Vector2(-46f, -186f),
            new Vector2(84f, -148f), new Vector2(158f, -112f), new Vector2(-14f, -238f), new Vector2(98f, -238f),
        };
        private static readonly List<KeepOut> KeepOuts = new List<KeepOut>();
        private static readonly (float, float, float, float, float)[] Terraces = {
            (-150f, -112f, 106f, 190f, 3f), (-112f, -78f, 106f, 182f, 1.5f), (-120f, -76f, 182f, 256f, 4f),
            (-150f, -120f, 190f, 256f, 5.5f), (-76f, -52f, 204f, 256f, 2f),
        };
        private static readonly (float, float, float, float, int, float, float)[] GraveStairs = {
            (-88f, -82f, 103f, 106f, 0, 0f, 1f), (-108f, -102f, 103f, 106f, 0, 0f, 1f), (-144f, -136f, 94f, 106f, 0, 0f, 2f),
            (-112f, -109f, 121f, 127f, 3, 1.5f, 1f), (-112f, -109f, 160f, 166f, 3, 1.5f, 1f), (-78f, -75f, 136f, 144f, 3, 0f, 1f),
            (-104f, -88f, 177f, 182f, 0, 1.5f, 1f), (-120f, -112f, 180f, 182f, 0, 3f, 1f), (-140f, -132f, 185f, 190f, 0, 3f, 1f),
            (-120f, -117f, 214f, 222f, 3, 4f, 1f), (-70f, -62f, 200f, 204f, 0, 0f, 1f), (-76f, -72f, 226f, 232f, 3, 2f, 1f),
        };
        /// <summary>
        /// The routes share end points: route 1 ends at (-96, 192), which is also route 0's end.
        /// Route 2 ends at (-118, 218), where route 3 starts. Route 3 ends at (-119, 166), which is
        /// a point on route 0. Route 4 ends at (-121, 132), also on route 0, so editing one of
        /// these points needs the matching edit in the other route.
        /// </summary>
        private static readonly Vector2[][] GraveRoutes = {
            new[] { new Vector2(-96f, 68f), new Vector2(-96f, 80f), new Vector2(-90f, 92f), new Vector2(-85f, 101f), new Vector2(-85f, 108f), new Vector2(-92f, 113f),
                    new Vector2(-104f, 120f), new Vector2(-114f, 124f), new Vector2(-121f, 132f), new Vector2(-123f, 150f), new Vector2(-119f, 166f), new Vector2(-116f, 178f),
                    new Vector2(-116f, 184f), new Vector2(-108f, 185f), new Vector2(-100f, 186f), new Vector2(-96f, 192f) },
            new[] { new Vector2(-53f, 140f), new Vector2(-70f, 140f), new Vector2(-84f, 141f), new Vector2(-96f, 150f), new Vector2(-96f, 192f) },
            new[] { new Vector2(-88f, 96f), new Vector2(-76f, 102f), new Vector2(-75f, 114f), new Vector2(-74f, 146f), new Vector2(-74f, 178f), new Vector2(-66f, 190f),
                    new Vector2(-66f, 206f), new Vector2(-73f, 214f), new Vector2(-74f, 229f), new Vector2(-80f, 229f), new Vector2(-80f, 238f), new Vector2(-86f, 244f),
                    new Vector2(-112f, 244f), new Vector2(-118f, 230f), new Vector2(-118f, 218f) },
            new[] { new Vector2(-118f, 218f), new Vector2(-124f, 212f), new Vector2(-126f, 195f), new Vector2(-136f, 192f), new Vector2(-136f, 182f), new Vector2(-124f, 180f),
                    new Vector2(-119f, 166f) },
            new[] { new Vector2(-96f, 74f), new Vector2(-108f, 78f), new Vector2(-114f, 84f), new Vector2(-114f, 96f), new Vector2(-128f, 98f), new Vector2(-140f, 99f),
                    new Vector2(-140f, 108f), new Vector2(-124f, 110f), new Vector2(-121f, 132f) },
        };
        /// <summary>
        /// The components run x0, x1, z0, z1 here, unlike VaultSuites, so (-72, -56, 78, 128, -1)
        /// spans x from -72 to -56 and z from 78 to 128, with face -1.
        /// </summary>
        private static readonly (float x0, float x1, float z0, float z1, int face)[] GravePlots = {
            (-72f, -56f, 78f, 128f, -1), (-72f, -56f, 150f, 176f, -1), (-110f, -99f, 128f, 158f, 1), (-92f, -81f, 154f, 172f, -1),
            (-142f, -126f, 112f, 140f, 1), (-142f, -126f, 148f, 178f, 1), (-144f, -128f, 198f, 246f, 1), (-70f, -56f, 214f, 250f, -1),
        };
        private static readonly Vector2 GraveAmbushAt = new Vector2(-96f, 148f);
        private static readonly Vector3 TowerCenter = new Vector3(68f, 0f, 222f);
        private static readonly (float, float, float)[] Bastions = { (100f, 122f, 72f), (152f, 172f, 70f) };
        private static readonly Vector2 YardAt = new Vector2(-86f, 19f);
        /// <summary>
        /// YardPad repeats YardAt's coordinates (-86, 19) as literals, so moving one does not move
        /// the other.
        /// </summary>
        private static readonly Pad YardPad = P(-86, 19f, 7f, 8f, 0f, false);
        private static readonly Vector2 BoilingVat = new Vector2(-81.5f, 15.5f);
        private static readonly Vector2 LeakingVat = new Vector2(-81.5f, 20.5f);
        private static readonly Rect BonePit = Rect.MinMaxRect(-91.5f, 18.5f, -85.5f, 24.5f);
        private static readonly Vector2[] Runoff = {
            new Vector2(-90.5f, 19f), new Vector2(-92f, 14.5f), new Vector2(-93f, 10f), new Vector2(-95.5f, 6f), new Vector2(-99f, 1.5f),
        };
        /// <summary>
        /// CartTrack starts at (-45, 30), WestTrail's third point, and runs west to x = -82.
        /// </summary>
        private static readonly Vector2[] CartTrack = {
            new Vector2(-45f, 30f), new Vector2(-54f, 27f), new Vector2(-62f, 26.5f), new Vector2(-72f, 27f), new Vector2(-82f, 26.5f),
        };
        private static readonly Color BrewGlow = new Color(0.55f, 1f, 0.25f);
        private static readonly Color PitGlow = new Color(0.45f, 0.85f, 0.2f);
        private static readonly Color Fumes = new Color(0.33f, 0.47f, 0.1f, 0.4f);
        private static readonly Vector2[] BankLine = {
            new Vector2(-131f, -31f), new Vector2(-120f, -40f), new Vector2(-108f, -45.5f), new Vector2(-96f, -45f),
            new Vector2(-85f, -41f), new Vector2(-75f, -35f), new Vector2(-66f, -30.5f),
        };
        private static readonly Pad[] OldGlades = {
            P(-16f, 6f, 8f, 14f, 0f, false), P(-30f, 38f, 10f, 14f, 0f, false), P(-2.2f, 30f, 7f, 12f, 0f, false), P(58f, 40f, 14f, 14f, 0f, false),
            P(-69f, 16f, 16f, 14f, 0f, false), P(5.3f, 46f, 8f, 12f, 0f, false), P(0f, 0f, 10f, 14f, 0f, false),
        };
        private static readonly Pad Knoll = P(-48f, -4f, 6f, 18f, 8f, false);
        private static readonly Pad Barrow = P(32f, 6f, 6f, 16f, 6f, false);
        private static readonly Pad Overlook = P(-112f, 30f, 6f, 16f, 7f, false);
        private static readonly Pad Mire = P(-100f, -4f, 7f, 16f, -2f, false);
        private static readonly List<Pad> FlatPads = new List<Pad>();
        private static readonly List<Pad> RaisedPads = new List<Pad>();
        private static readonly Vector3 GaolerPost = new Vector3(0f, 0f, 55f);
        private static readonly Vector3 HoundPost = new Vector3(-96f, 0f, 55f);
        private static readonly Vector2 AshwickAt = new Vector2(0f, -150f);
        private static readonly Vector2 PyresAt = new Vector2(72f, -96f);
        private static readonly Vector2 MereAt = new Vector2(-86f, -122f);
        private static readonly Vector2 CrownAt = new Vector2(122f, -188f);
        private static readonly Vector2 QuarryAt = new Vector2(-100f, -214f);
        private static readonly Vector2 CompanyAt = new Vector2(42f, -214f);
        private static readonly Vector2[][] WildTrails = {
            new[] { new Vector2(26f, -64f), new Vector2(0f, -80f), new Vector2(-30f, -98f), new Vector2(-52f, -112f), new Vector2(-58f, -116f) },
            new[] { new Vector2(-100f, -18f), new Vector2(-104f, -60f), new Vector2(-98f, -92f) },
            new[] { new Vector2(-90f, -152f), new Vector2(-96f, -175f), new Vector2(-100f, -192f) },
            new[] { new Vector2(-24f, -160f), new Vector2(-50f, -180f), new Vector2(-76f, -200f), new Vector2(-88f, -207f) },
            new[] { new Vector2(22f, -158f), new Vector2(32f, -180f), new Vector2(40f, -200f) },
            new[] { new Vector2(30f, -98f), new Vector2(48f, -96f), new Vector2(53f, -96f) },
            new[] { new Vector2(86f, -82f), new Vector2(110f, -68f), new Vector2(136f, -58f), new Vector2(150f, -50f) },
            new[] { new Vector2(84f, -112f), new Vector2(98f, -140f), new Vector2(110f, -160f), new Vector2(116f, -168f) },
            new[] { new Vector2(56f, -212f), new Vector2(80f, -206f), new Vector2(100f, -198f) },
            new[] { new Vector2(30f, -224f), new Vector2(4f, -232f), new Vector2(-22f, -236f) },
        };
        private static readonly Outline AshwickShape = Shape(63f, 1.15f, 0.25f, 701, 0f, 0f);
        private static readonly Outline PyresShape = Shape(-15f, 1.4f, 0.2f, 721, 0f, 0f);
        private static readonly Outline MereShape = Shape(60f, 1.15f, 0.4f, 731, 0f, 0f);
        private static readonly Outline CrownShape = Shape(20f, 1.3f, 0.3f, 741, 0f, 0f);
        private static readonly Outline QuarryShape = Shape(0f, 1.4f, 0.08f, 751, 270f, 11f);
        private static readonly Outline CompanyShape = Shape(0f, 1f, 0.25f, 761, 0f, 0f);
        private static readonly Outline CompanyNorthShape = Shape(30f, 1.4f, 0.2f, 762, 0f, 0f);
        private static readonly Outline CompanySouthShape = Shape(-20f, 1.4f, 0.2f, 763, 0f, 0f);
        private static readonly Vector2 CompanyNorth = new Vector2(55f, -205f);
        private static readonly Vector2 CompanySouth = new Vector2(30f, -225f);
        /// <summary>
        /// Rect.MinMaxRect takes minimum then maximum corners, so this rect spans 360 along x (-150
        /// to 210) and 642 along the second axis (-261 to 381).
        /// </summary>
        private static readonly Rect MapRect = Rect.MinMaxRect(-150f, -261f, 210f, 381f);

        // A flattened ground patch: its centre, flat radius, blend shoulder, surface height,
        // whether it stays dry, and its outline (a default outline is a plain circle).
        private struct Pad { public Vector2 c; public float flat, blend, y; public bool dry; public Outline o; }
        // A pad's or keep-out's shape: turned, stretched along the turn, wobbled by a seeded noise,
        // and given a face that steps up past faceAt along faceDir.
        private struct Outline { public float turn, stretch, wobble, faceDir, faceAt; public int seed; }
        // An area where nothing may be placed.
        private struct KeepOut { public Vector2 c; public float r; public Outline o; }
        // The castle's buildings, dealt to its plots by BuildCastle.
        private enum Building { Stables, Smithy, Barracks, Chapel, Storehouse, Ruin }
        // The rooms off the crypt's galleries.
        private enum CryptRoom { Prison, Torture, Ossuary, Chapel, Niches, Flooded, CaveIn }
        // An archer tower's place: on the front wall or the side wall, and how far along it.
        private struct TowerFrame { public bool front; public float along; }
        // A vault's run: along z or x, from a0 to a1, at cross position c.
        private struct VaultRun { public bool alongZ; public float a0, a1, c; }

        /// <summary>
        /// Wraps a VoxelWorld so callers can work in metres. With k = 0.5 / Size, a span of Size
        /// metres becomes 0.5 local units. Bake then scales by 1 / k, so the baked object's units
        /// match metres again. For example, with Size 0.25, k is 2, so 10 m becomes 20 local units
        /// and I(10) is voxel index 40.
        /// </summary>
        private sealed class Scenery { public readonly VoxelWorld W = new VoxelWorld(); public readonly float Size; private readonly float k;
            public Scenery(float size) { Size = size; k = 0.5f / size; }
            /// <summary>
            /// Flooring, not truncating, sends negative positions to the lower voxel: with Size
            /// 0.5, -0.1 m gives index -1, not 0.
            /// </summary>
            public int I(float metres) { return Mathf.FloorToInt(metres / Size); }
            private float L(float metres) { return metres * k; }
            private Vector3 L(Vector3 p) { return p * k; }
            /// <summary>
            /// Fills a single column one voxel wide in i and z, with the bounds passed to FillV as
            /// i..i+1, y0..y1 and z..z+1. When y1 is not above y0 it does nothing, so an empty or
            /// inverted span is ignored.
            /// </summary>
            public void Fill(int i, int z, int y0, int y1, Block b) { if (y1 > y0) W.FillV(i, y0, z, i + 1, y1, z + 1, (byte)b); }
            public void Set(int i, int y, int z, Block b) { W.Set(i, y, z, (byte)b); }
            public byte Get(int i, int y, int z) { return W.Get(i, y, z); }
            /// <summary>
            /// Every shape method below converts each metre argument through L before handing it to
            /// the world; Carve is Box with Block.Air.
            /// </summary>
            public void Box(float x0, float y0, float z0, float x1, float y1, float z1, Block b) { W.Box(L(x0), L(y0), L(z0), L(x1), L(y1), L(z1), b); }
            public void Carve(float x0, float y0, float z0, float x1, float y1, float z1) { Box(x0, y0, z0, x1, y1, z1, Block.Air); }
            public void Walls(float x0, float z0, float x1, float z1, float y0, float y1, float t, Block b) { W.Walls(L(x0), L(z0), L(x1), L(z1), L(y0), L(y1), L(t), b); }
            public void Cylinder(float cx, float cz, float r, float y0, float y1, Block b, float inner = 0f) { W.Cylinder(L(cx), L(cz), L(r), L(y0), L(y1), b, L(inner)); }
            public void Cone(float cx, float cz, float r, float y0, float height, Block b) { W.Cone(L(cx), L(cz), L(r), L(y0), L(height), b); }
            public void GableX(float x0, float z0, float x1, float z1, float y0, Block b) { W.GableX(L(x0), L(z0), L(x1), L(z1), L(y0), b); }
            public void GableZ(float x0, float z0, float x1, float z1, float y0, Block b) { W.GableZ(L(x0), L(z0), L(x1), L(z1), L(y0), b, Block.Air); }
            public void Pyramid(float x0, float z0, float x1, float z1, float y0, Block b) { W.Pyramid(L(x0), L(z0), L(x1), L(z1), L(y0), b); }
            public void Ellipsoid(Vector3 c, Vector3 r, Block b, float noise = 0f, int seed = 0) { W.Ellipsoid(L(c), L(r), b, noise, seed); }
            public void Recolor(float x0, float y0, float z0, float x1, float y1, float z1, Block to, float chance = 1f, Block from = Block.Air, int seed = 0) { W.Recolor(L(x0), L(y0), L(z0), L(x1), L(y1), L(z1), to, chance, from, seed); }
            public void Erode(float x0, float y0, float z0, float x1, float y1, float z1, float chance, int seed = 0) { W.Erode(L(x0), L(y0), L(z0), L(x1), L(y1), L(z1), chance, seed); }
            public void ArchX(float cz, float width, float y0, float height, float x0, float x1) { W.ArchX(L(cz), L(width), L(y0), L(height), L(x0), L(x1)); }
            public void ArchZ(float cx, float width, float y0, float height, float z0, float z1) { W.ArchZ(L(cx), L(width), L(y0), L(height), L(z0), L(z1)); }
            /// <summary>
            /// Samples the segment every half voxel and sets the voxel under each sample. n is at
            /// least 1, so a zero-length line still sets one voxel. For example, points 3 m apart
            /// with Size 0.5 give n = 12 and 13 samples. Positions go through I, not L, so they
            /// index voxels directly.
            /// </summary>
            public void Line(Vector3 a, Vector3 b, Block block) { int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / (Size * 0.5f))); for (int i = 0; i <= n; i++) { Vector3 p = Vector3.Lerp(a, b, (float)i / n); W.Set(I(p.x), I(p.y), I(p.z), (byte)block); } }
            public int Chunks { get { return W.ChunkCount; } }
            /// <summary>
            /// The new object keeps its local pose under parent because SetParent is called with
            /// false. Its localScale of 1 / k undoes the metre scaling, and the voxels are baked
            /// into it under the name "Voxels".
            /// </summary>
            public Transform Bake(Transform parent, string name) { var t = new GameObject(name).transform; t.SetParent(parent, false); t.localScale = Vector3.one / k; W.Bake(t, "Voxels", false); return t; }
        }
        // a scenery object as one mesh plus one submesh per block
        private sealed class SceneryMesh {
            private readonly List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
            private readonly List<Vector2> uvs = new List<Vector2>();
            private readonly Dictionary<byte, List<int>> tris = new Dictionary<byte, List<int>>();
            // one voxel face: d is the normal's axis, sign its side
            public void Quad(byte block, int d, int sign, float plane, float u0, float du, float v0, float dv, float size) {
                // u and v are the two axes after d in cyclic order: d = 0 gives u = 1 and v = 2, d
                // = 1 gives 2 and 0, and d = 2 gives 0 and 1.
                int u = (d + 1) % 3, v = (d + 2) % 3;
                var o = Vector3.zero; o[d] = plane; o[u] = u0; o[v] = v0;
                var eu = Vector3.zero; eu[u] = du; var ev = Vector3.zero; ev[v] = dv;
                var n = Vector3.zero; n[d] = sign;
                int b = verts.Count;
                // The second and fourth corners swap with sign, so the quad's winding, and with it
                // the side it is drawn from, follows the normal's direction.
                Add(o, n, d, size); Add(sign > 0 ? o + eu : o + ev, n, d, size);
                Add(o + eu + ev, n, d, size); Add(sign > 0 ? o + ev : o + eu, n, d, size);
                List<int> list;
                // Each block gets its own index list, which Make later turns into one submesh.
                if (!tris.TryGetValue(block, out list)) tris[block] = list = new List<int>();
                // Two triangles over the four corners just added: (b, b+1, b+2) and (b, b+2, b+3).
                list.Add(b); list.Add(b + 1); list.Add(b + 2); list.Add(b); list.Add(b + 2); list.Add(b + 3);
            }
            /// <summary>
            /// Positions are scaled by size, but UVs come from the unscaled point projected onto
            /// the face's plane (x, z for a y normal, z, y for an x normal, x, y otherwise) and
            /// multiplied by 1/64, so the texture repeats every 64 units of the point's
            /// coordinates.
            /// </summary>
            private void Add(Vector3 p, Vector3 n, int axis, float size) { verts.Add(p * size); norms.Add(n); uvs.Add((axis == 1 ? new Vector2(p.x, p.z) : axis == 0 ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y)) * 0.015625f); }
            public void Make(Transform parent, string name) {
                // An object with no quads makes no GameObject and adds nothing to beyondVerts.
                if (verts.Count == 0) return;
                beyondVerts += verts.Count;
                var go = new GameObject(name); go.transform.SetParent(parent, false);
                var mesh = new Mesh { name = name };
                // Beyond 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
                // stop at 65535.
                if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetUVs(0, uvs);
                mesh.subMeshCount = tris.Count;
                var mats = new Material[tris.Count]; int i = 0;
                // Submesh i and material i come from the same pass over the dictionary, so each
                // block's triangles get that block's material.
                foreach (var kv in tris) { mesh.SetTriangles(kv.Value, i, false); mats[i++] = VoxelMaterials.Mat(kv.Key); }
                // UploadMeshData(true) sends the mesh to the GPU and drops its CPU-side copy, so
                // the mesh can no longer be read or edited from script afterwards.
                mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterials = mats; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        // one builder's columns, remembered
        private sealed partial class ColumnField {
            public const byte Open = 0, Solid = 1, Filled = 2;
            public readonly float Size;
            public readonly int I0, K0, W, D;
            private readonly byte[] kind, crown, body;
            private readonly int[] top, bottom;
            private readonly bool[] far;
            public bool OneBand;
            /// <summary>
            /// Every array holds w * d entries, one per column, and starts zeroed, so each column
            /// begins Open with zero heights.
            /// </summary>
            public ColumnField(float size, int i0, int k0, int w, int d) { Size = size; I0 = i0; K0 = k0; W = w; D = d; kind = new byte[w * d]; crown = new byte[w * d]; body = new byte[w * d]; top = new int[w * d]; bottom = new int[w * d]; far = new bool[w * d]; }
            /// <summary>
            /// Columns are stored row by row along k. For example, with I0 = 10, K0 = 5 and W = 4,
            /// column (12, 7) sits at (7 - 5) * 4 + (12 - 10) = 10. Any column outside the field
            /// gives -1.
            /// </summary>
            private int At(int i, int k) { return i < I0 || k < K0 || i >= I0 + W || k >= K0 + D ? -1 : (k - K0) * W + (i - I0); }
            /// <summary>
            /// Records a column as Filled with its span, crown block, body block and skyline flag.
            /// A column outside the field, or a span where y1 is not above y0, is dropped without a
            /// change. A later call on the same column overwrites it.
            /// </summary>
            public void Column(int i, int k, int y0, int y1, Block crownBlock, Block bodyBlock, bool skyline) { int c = At(i, k); if (c < 0 || y1 <= y0) return; kind[c] = Filled; bottom[c] = y0; top[c] = y1; crown[c] = (byte)crownBlock; body[c] = (byte)bodyBlock; far[c] = skyline; }
            /// <summary>
            /// Marks the column Solid without touching its stored heights or blocks, so values from
            /// an earlier Column call stay in the arrays.
            /// </summary>
            public void SetSolid(int i, int k) { int c = At(i, k); if (c >= 0) kind[c] = Solid; }
            public bool IsFilled(int i, int k) { int c = At(i, k); return c >= 0 && kind[c] == Filled; }
            /// <summary>
            /// Unlike the other lookups, TopOf does not check the bounds, so (i, k) must lie inside
            /// the field. For a column never filled it returns 0.
            /// </summary>
            public int TopOf(int i, int k) { return top[At(i, k)]; }
        }
    }
}
