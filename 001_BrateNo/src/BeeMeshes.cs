/*
 * Builds the bee and wasp meshes and their palette materials from BeeVoxels grids, and caches them
 * in static arrays indexed by enum value. The first call to any bee getter runs EnsureBees, and
 * the first call to any wasp getter runs EnsureWasps; each fills its whole set in one pass. Paint
 * turns a palette into a one-pixel-high albedo texture and a one-pixel-high emission texture. Bake
 * greedy-meshes a grid at a voxel size and model transform. ResetStatics clears the caches when
 * the subsystems register, so a new play session rebuilds everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateNo
{
    /// <summary>Voxel bee looks and wasp parts baked once per domain as meshes.</summary>
    public static class BeeMeshes
    {
        /// <summary>
        /// The loops cast indices 0 to Looks-1 to BeeVoxels.Look, so the getters index these arrays
        /// directly by enum value.
        /// </summary>
        private const int Looks = 5;
        private const int Wasps = 3;

        private static Mesh[] bodies;
        private static Mesh[] wingsL, wingsR;
        private static Mesh[] waspHeads, waspThoraxes, waspGasters, waspWings;
        private static Material[] bodyMats;
        private static Material[] waspHeadMats, waspMats;
        private static Material wingMat;

        /// <summary>
        /// Runs at subsystem registration before any scene loads, so no cached object from an
        /// earlier play session is reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            waspWings = null;
            waspGasters = null;
            waspThoraxes = null;
            waspHeads = null;
            wingsR = null;
            wingsL = null;
            bodies = null;
            waspMats = null;
            waspHeadMats = null;
            bodyMats = null;
            wingMat = null;
        }

        public static Mesh Body(BeeVoxels.Look look) { EnsureBees(); return bodies[(int)look]; }
        public static Material BodyMat(BeeVoxels.Look look) { EnsureBees(); return bodyMats[(int)look]; }
        public static Mesh Wing(BeeVoxels.Look look, bool left) { EnsureBees(); return left ? wingsL[(int)look] : wingsR[(int)look]; }
        /// <summary>
        /// Built apart from EnsureBees. Bee wings get no palette material; their color is baked
        /// into vertex colors instead.
        /// </summary>
        public static Material WingMat { get { if (wingMat == null) wingMat = Prims.UnlitMat(Color.white); return wingMat; } }

        public static Mesh WaspHead(BeeVoxels.Wasp w) { EnsureWasps(); return waspHeads[(int)w]; }
        public static Material WaspHeadMat(BeeVoxels.Wasp w) { EnsureWasps(); return waspHeadMats[(int)w]; }
        public static Mesh WaspThorax(BeeVoxels.Wasp w) { EnsureWasps(); return waspThoraxes[(int)w]; }
        public static Mesh WaspGaster(BeeVoxels.Wasp w) { EnsureWasps(); return waspGasters[(int)w]; }
        public static Material WaspMat(BeeVoxels.Wasp w) { EnsureWasps(); return waspMats[(int)w]; }
        /// <summary>
        /// Each wasp owns four consecutive slots. Wasp 2 with wing 3 reads index 2*4+3 = 11.
        /// </summary>
        public static Mesh WaspWing(BeeVoxels.Wasp w, int k) { EnsureWasps(); return waspWings[(int)w * 4 + k]; }

        /// <summary>
        /// Not cached. Every call builds a new mesh, two textures and a material.
        /// </summary>
        public static Mesh Cloud(out Material mat)
        {
            var p = new VoxelPalette();
            VoxelGrid g = BeeVoxels.Cloud(p, out _);
            mat = Paint(p, "Hive Cloud", ambient: 0.12f, glowStrength: 1f);
            return Bake("Hive Cloud", g, 0.055f, Matrix4x4.identity, false);
        }

        private static void EnsureBees()
        {
            // Unity's overloaded == treats destroyed objects as null. If the first mesh or
            // material was destroyed, the whole set is rebuilt.
            if (bodies != null && bodies[0] != null && bodyMats[0] != null) return;
            bodies = new Mesh[Looks]; wingsL = new Mesh[Looks]; wingsR = new Mesh[Looks];
            bodyMats = new Material[Looks];

            for (int k = 0; k < Looks; k++)
            {
                var look = (BeeVoxels.Look)k;
                var p = new VoxelPalette();
                VoxelGrid g = BeeVoxels.Bee(p, look);
                // Worker bees glow at 1.4; every other look glows at 1.8.
                bodyMats[k] = Paint(p, look + " bee", ambient: 0.3f, glowStrength: look == BeeVoxels.Look.Worker ? 1.4f : 1.8f);
                bodies[k] = Bake(look + " bee", g, 0.0105f, Matrix4x4.identity, false);

                var wp = new VoxelPalette();
                // One wing grid is baked twice. The left copy is mirrored across X.
                VoxelGrid wg = BeeVoxels.Wing(wp, BeeVoxels.CoatOf(look));
                wingsR[k] = Bake(look + " wing R", wg, 0.0105f, Matrix4x4.identity, vertexColors: true);
                wingsL[k] = Bake(look + " wing L", wg, 0.0105f, Matrix4x4.Scale(new Vector3(-1, 1, 1)), vertexColors: true);
            }
        }

        private static void EnsureWasps()
        {
            if (waspHeads != null && waspHeads[0] != null && waspMats[0] != null) return;
            waspHeads = new Mesh[Wasps]; waspThoraxes = new Mesh[Wasps]; waspGasters = new Mesh[Wasps];
            waspWings = new Mesh[Wasps * 4]; waspHeadMats = new Material[Wasps]; waspMats = new Material[Wasps];
            // Thorax, gaster and wings are turned 90° about Y. The head is not rotated; it is only
            // pushed forward by 0.0315, which is three of its 0.0105 voxels.
            Matrix4x4 fix = Matrix4x4.Rotate(Quaternion.Euler(0, 90, 0));

            for (int i = 0; i < Wasps; i++)
            {
                var w = (BeeVoxels.Wasp)i;
                var hp = new VoxelPalette();
                VoxelGrid hg = BeeVoxels.WaspHead(hp, w);
                waspHeadMats[i] = Paint(hp, w + " head", ambient: 0.3f, glowStrength: 1.4f);
                waspHeads[i] = Bake(w + " head", hg, 0.0105f, Matrix4x4.Translate(new Vector3(0, 0, 0.0315f)), false);

                var bp = new VoxelPalette();
                VoxelGrid tg = BeeVoxels.WaspBody(bp, w, part: 0);
                // Both parts share palette bp, so the one material in waspMats fits thorax and
                // gaster alike.
                VoxelGrid gg = BeeVoxels.WaspBody(bp, w, part: 1);
                waspMats[i] = Paint(bp, w + " body", ambient: 0.28f, glowStrength: 1.5f);
                waspThoraxes[i] = Bake(w + " thorax", tg, 0.03f, fix, false);
                Vector3 wo = BeeVoxels.WaspWaist * 0.03f;
                // The translate is applied before the rotation. It shifts the gaster by minus the
                // waist offset, scaled to 0.03-unit voxels.
                waspGasters[i] = Bake(w + " gaster", gg, 0.03f, fix * Matrix4x4.Translate(-wo), false);

                for (int k = 0; k < 4; k++)
                {
                    var wp = new VoxelPalette();
                    VoxelGrid wg = BeeVoxels.WaspWing(wp, w, hind: k >= 2);
                    // Even k stays unmirrored and odd k is mirrored. k of 2 or more gives a hind
                    // wing, so 0 and 1 are front wings and 2 and 3 are hind wings.
                    Matrix4x4 m = fix * ((k & 1) == 1 ? Matrix4x4.Scale(new Vector3(-1, 1, 1)) : Matrix4x4.identity);
                    waspWings[i * 4 + k] = Bake(w + " wing " + k, wg, 0.03f, m, vertexColors: true);
                }
            }
        }

        /// <summary>Palette texture pair ( albedo + emission ) and the material built from them.</summary>
        private static Material Paint(VoxelPalette palette, string name, float ambient, float glowStrength)
        {
            var colors = palette.Colors;
            // Keeps the texture width at least 1 for an empty palette. Unfilled pixels keep the
            // default value of all zeros.
            int n = Mathf.Max(1, colors.Count);
            var tex = new Texture2D(n, 1, TextureFormat.RGBA32, mipChain: false) { name = name + " palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var glow = new Texture2D(n, 1, TextureFormat.RGBA32, mipChain: false) { name = name + " glow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var pxA = new Color[n]; var pxE = new Color[n];
            for (int i = 0; i < colors.Count; i++)
            {
                Color c = colors[i];
                // Glowing entries emit their full color, and all others are scaled by ambient.
                // With ambient 0.3, color (1, 0.5, 0) emits (0.3, 0.15, 0).
                float a = palette.IsGlow(i) ? 1f : ambient;
                pxA[i] = new Color(c.r, c.g, c.b, 1f);
                pxE[i] = new Color(c.r * a, c.g * a, c.b * a, 1f);
            }
            // The CPU copy is dropped after upload, so these textures can't be read or edited
            // again.
            tex.SetPixels(pxA); tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            glow.SetPixels(pxE); glow.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            var mat = VoxelRig.MakeMaterial(tex, glow, Color.white, glowStrength);
            mat.name = name;
            return mat;
        }

        /// <summary>Greedy-meshes a grid into a mesh in model units; with <paramref name="vertexColors"/> each vertex also gets its palette color.</summary>
        private static Mesh Bake(string name, VoxelGrid g, float voxel, Matrix4x4 toModel, bool vertexColors)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            // Greedy is given the palette size, which matches the UV decode below: u times the
            // color count picks the palette entry.
            VoxelRig.Greedy(g, toModel, voxel, Mathf.Max(1, g.Palette.Colors.Count), v, n, uv, tri);
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv);
            if (vertexColors)
            {
                var vc = new List<Color>(uv.Count);
                int last = Mathf.Max(1, g.Palette.Colors.Count) - 1;
                foreach (var q in uv)
                    vc.Add(g.Palette.Colors[Mathf.Clamp(Mathf.FloorToInt(q.x * (last + 1)), 0, last)]);
                m.SetColors(vc);
            }
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            // Passing true frees the CPU-side data, so the mesh can't be read or changed from
            // script afterwards.
            m.UploadMeshData(true);
            return m;
        }

        /// <summary>One MeshRenderer + MeshFilter child without shadows.</summary>
        public static MeshRenderer Attach(Transform parent, string name, Mesh mesh, Material mat, out MeshFilter filter)
        {
            var go = new GameObject(name);
            // Passing false keeps the child's local transform at identity under the parent.
            go.transform.SetParent(parent, false);
            filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Shadows are off both ways: the child neither casts nor receives them.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }
    }
}
