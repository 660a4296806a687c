using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Shared meshes for bodies the kit has no asset for. Each is a grid of colour ids baked by the voxel rig into one mesh and a pair of palette textures, built once and shared by everything that shows it.
    /// </summary>
    public static class GraveMeshes
    {
        /// <summary>Filled lazily on first use.</summary>
        static Mesh[] saws, teeth, rods;
        static Material[] sawMats, teethMats, rodMats;
        static Mesh skull, femur, rib, candle, flame;
        static Material boneMat, candleMat, flameMat;

        /// <summary>With domain reload off, static fields survive between play sessions while the meshes and materials they point at are destroyed, so start over.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            rods = teeth = saws = null; rodMats = teethMats = sawMats = null;
            flame = candle = rib = femur = skull = null;
            flameMat = candleMat = boneMat = null;
        }

        public static Mesh Saw(int tier, out Material mat)
        {
            // Tiers outside 1 to 5 are clamped, so any int maps to one of the five cached slots.
            int t = Mathf.Clamp(tier, 1, 5) - 1;
            if (saws == null) { saws = new Mesh[5]; sawMats = new Material[5]; }
            // Rebuild both together when either is gone, so a material never outlives its mesh or the other way round.
            if (saws[t] == null || sawMats[t] == null)
            {
                var palette = new VoxelPalette();
                var grid = GraveVoxels.BoneSaw(palette, t + 1);
                sawMats[t] = Paint(palette, "Bone saw " + (t + 1), 0.35f, 1.6f);
                saws[t] = Bake("Bone saw " + (t + 1), grid, 0.03f, Matrix4x4.identity);
            }
            mat = sawMats[t];
            return saws[t];
        }

        public static Mesh Teeth(int tier, out Material mat)
        {
            // Only three styles exist: tiers 1 and 2, tiers 3 and 4, and tier 5 and up; zero or
            // negative tiers use style 0.
            int style = tier >= 5 ? 2 : tier >= 3 ? 1 : 0;
            if (teeth == null) { teeth = new Mesh[3]; teethMats = new Material[3]; }
            if (teeth[style] == null || teethMats[style] == null)
            {
                var palette = new VoxelPalette();
                var grid = GraveVoxels.ShovelTeeth(palette, style == 0 ? 1 : style == 1 ? 3 : 5);
                teethMats[style] = Paint(palette, "Shovel teeth " + style, 0.35f, 1.6f);
                teeth[style] = Bake("Shovel teeth " + style, grid, 0.04f, Matrix4x4.identity);
            }
            mat = teethMats[style];
            return teeth[style];
        }

        public static Mesh Rod(int tier, out Material mat)
        {
            int t = Mathf.Clamp(tier, 1, 5) - 1;
            if (rods == null) { rods = new Mesh[5]; rodMats = new Material[5]; }
            if (rods[t] == null || rodMats[t] == null)
            {
                var palette = new VoxelPalette();
                var grid = GraveVoxels.LightningRod(palette, t + 1);
                rodMats[t] = Paint(palette, "Grave rod " + (t + 1), 0.3f, 1.2f);
                rods[t] = Bake("Grave rod " + (t + 1), grid, 0.02f, Matrix4x4.identity);
            }
            mat = rodMats[t];
            return rods[t];
        }

        public static Mesh Bone(int kind, out Material mat)
        {
            // All three bones share one palette and material, so they are rebuilt together
            // whenever the skull or the material is missing.
            if (skull == null || boneMat == null)
            {
                var palette = new VoxelPalette();
                var s = GraveVoxels.Skull(palette);
                var f = GraveVoxels.Femur(palette);
                var r = GraveVoxels.Rib(palette);
                boneMat = Paint(palette, "Loose bones", 0.35f, 1f);
                // The skull is shifted down 0.08 when baked.
                skull = Bake("Skull", s, 0.02f, Matrix4x4.Translate(new Vector3(0f, -0.08f, 0f)));
                femur = Bake("Femur", f, 0.02f, Matrix4x4.identity);
                rib = Bake("Rib", r, 0.02f, Matrix4x4.identity);
            }
            mat = boneMat;
            // Any kind other than 0 or 1 gives the rib.
            return kind == 0 ? skull : kind == 1 ? femur : rib;
        }

        /// <summary>A candle as one mesh and its flame as a separate one: the flame gets a glow-strong material of its own so it reads as light rather than a coloured box.</summary>
        public static Mesh Candle(out Material mat, out Mesh flameMesh, out Material flameMaterial)
        {
            // The flame gets its own palette so its material can use glow strength 2.2 without
            // changing the candle's.
            if (candle == null || candleMat == null || flameMat == null)
            {
                var palette = new VoxelPalette();
                candle = Bake("Candle", GraveVoxels.Candle(palette), 0.012f, Matrix4x4.identity);
                candleMat = Paint(palette, "Candle", 0.45f, 1f);
                var flamePalette = new VoxelPalette();
                flame = Bake("Candle flame", GraveVoxels.CandleFlame(flamePalette), 0.012f, Matrix4x4.identity);
                flameMat = Paint(flamePalette, "Candle flame", 1f, 2.2f);
            }
            mat = candleMat; flameMesh = flame; flameMaterial = flameMat;
            return candle;
        }

        public static MeshRenderer Attach(Transform parent, string name, Mesh mesh, Material mat, out MeshFilter filter)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var body = go.AddComponent<MeshRenderer>();
            body.sharedMaterial = mat;
            // None of these cast or receive shadows.
            body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            body.receiveShadows = false;
            return body;
        }

        static Material Paint(VoxelPalette palette, string name, float ambient, float glowStrength)
        {
            var colors = palette.Colors;
            // Width is kept at 1 or more because a zero-width texture cannot be created; an empty
            // palette gives one default pixel.
            int width = Mathf.Max(1, colors.Count);
            var albedo = new Texture2D(width, 1, TextureFormat.RGBA32, false) { name = name + " palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var glow = new Texture2D(width, 1, TextureFormat.RGBA32, false) { name = name + " glow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var a = new Color[width];
            var g = new Color[width];
            for (int i = 0; i < colors.Count; i++)
            {
                var c = colors[i];
                // Glow entries keep full colour in the glow texture, while the rest are dimmed to
                // the ambient factor.
                float k = palette.IsGlow(i) ? 1f : ambient;
                a[i] = new Color(c.r, c.g, c.b, 1f);
                g[i] = new Color(c.r * k, c.g * k, c.b * k, 1f);
            }
            // Passing true to Apply makes the texture unreadable on the CPU, so SetPixels cannot
            // be called on it again.
            albedo.SetPixels(a); albedo.Apply(false, true);
            glow.SetPixels(g); glow.Apply(false, true);
            var mat = VoxelRig.MakeMaterial(albedo, glow, Color.white, glowStrength);
            mat.name = name;
            return mat;
        }

        static Mesh Bake(string name, VoxelGrid g, float voxel, Matrix4x4 toModel)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            // The palette count is passed so UVs can map each colour id onto its texel in the
            // palette texture.
            VoxelRig.Greedy(g, toModel, voxel, Mathf.Max(1, g.Palette.Colors.Count), verts, normals, uvs, tris);
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Nothing reads these meshes back, so the CPU copy is dropped.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
