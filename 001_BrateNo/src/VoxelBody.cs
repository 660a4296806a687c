using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A body built from voxels, split into a few bones for the walk cycle.
    ///
    /// Each bone is its own VoxelGrid and is corroded on its own before meshing, so the
    /// body can look used rather than new.
    /// </summary>
    public sealed class VoxelBody
    {
        /// <summary>The body for a rig. Keep it as one per kit: it holds the bones until Bake.</summary>
        public VoxelBody(Transform modelRoot, float size = 0.04f)
        {
            root = modelRoot;
            Size = size;
        }

        public readonly float Size;
        readonly Transform root;
        /// <summary>How strongly glowing colours emit.</summary>
        public float GlowStrength = 2f;
        /// <summary>ModelKit's rigs carry a half-metre lift for their capsule.</summary>
        public Vector3 ModelShift = new Vector3(0f, 0.5f, 0f);
        public readonly VoxelPalette Palette = new VoxelPalette();
        readonly List<Part> parts = new List<Part>();

        /// <summary>Tags a colour as one that glows, then hands it back.</summary>
        public Color Glow(Color c)
        {
            Palette.MarkGlow(c);
            return c;
        }

        /// <summary>World metres to voxels.</summary>
        public Vector3 V(float x, float y, float z) => new Vector3(x, y, z) / Size;

        /// <summary>A part whose grid is already in model space.</summary>
        public VoxelGrid Model(Transform bone, string name, float grime = 0.07f)
        {
            var grid = new VoxelGrid(Palette);
            parts.Add(new Part { Pivot = bone, Name = name, ModelSpace = true, Grid = grid, Grime = grime });
            return grid;
        }

        /// <summary>A part drawn about its own origin, shifted into place by the bone.</summary>
        public VoxelGrid Local(Transform pivot, string name, Vector3 shift = default, float grime = 0.07f)
        {
            var grid = new VoxelGrid(Palette);
            parts.Add(new Part { Pivot = pivot, Name = name, Shift = shift, Grid = grid, Grime = grime });
            return grid;
        }

        // Baking is the expensive step, so the meshes and the one material are cached per key
        // and shared by every body baked with that key.
        static readonly Dictionary<string, Baked> cache = new Dictionary<string, Baked>();

        sealed class Baked { public Mesh[] Meshes; public Material Material; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => cache.Clear();

        /// <summary>Keeps baked meshes and textures readable and bypasses the cache.</summary>
        public static bool KeepReadable;

        /// <summary>The renderer built for a grid, or null if it has none yet.</summary>
        public Renderer RendererOf(VoxelGrid grid)
        {
            foreach (Part p in parts) if (p.Grid == grid) return p.Renderer;
            return null;
        }

        /// <summary>
        /// Meshes and uploads one renderer per part. Corrodes every part first, against a
        /// deterministic key, so the same character in two matches looks identical.
        /// </summary>
        public void Bake(string key)
        {
            Baked baked;
            // The cache is rebuilt if the material was destroyed or the part count changed. A
            // cached entry is reused purely by key and count, so two bodies sharing a key must
            // build matching parts in the same order.
            if (KeepReadable || !cache.TryGetValue(key, out baked) || baked.Material == null || baked.Meshes.Length != parts.Count)
            {
                baked = BakeMeshes(key);
                cache[key] = baked;
            }
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                Mesh mesh = baked.Meshes[i];
                // Empty grids have no mesh and get no renderer. RendererOf stays null for them.
                if (mesh == null) continue;
                // Per-part child of the bone, drawn from model space.
                var go = new GameObject(p.Name);
                Transform tr = go.transform;
                tr.SetParent(p.Pivot, false);
                if (p.ModelSpace)
                {
                    // A model-space grid is positioned from the model root plus the capsule lift,
                    // not from the bone. Its world position and rotation are set after parenting,
                    // so they ignore the bone's own offset.
                    tr.SetPositionAndRotation(root.TransformPoint(ModelShift * Size), root.rotation);
                    tr.localScale = Vector3.one;
                }
                else tr.localPosition = p.Shift * Size;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = baked.Material;
                p.Renderer = mr;
                // Part is a struct, so the renderer is only kept if the modified copy is written
                // back into the list.
                parts[i] = p;
            }
        }

        Baked BakeMeshes(string key)
        {
            // Corrosion before meshing, so what is drawn is what the grids hold.
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].Grime > 0f && parts[i].Grid.Count > 0)
                    parts[i].Grid.Grime(parts[i].Grime, i * 31 + key.Length);

            // The textures need at least one pixel, even with an empty palette.
            int n = Mathf.Max(1, Palette.Colors.Count);
            var paletteTex = new Texture2D(n, 1, TextureFormat.RGBA32, false)
            { name = key + " Palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var glowTex = new Texture2D(n, 1, TextureFormat.RGBA32, false)
            { name = key + " Glow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var cols = new Color[n];
            var glow = new Color[n];
            for (int i = 0; i < Palette.Colors.Count; i++)
            {
                // Alpha is forced to 1 so the palette stays opaque. Non-glowing entries are black
                // in the glow texture, so they emit nothing.
                Color c = Palette.Colors[i]; c.a = 1f;
                cols[i] = c;
                glow[i] = Palette.IsGlow(i) ? c : Color.black;
            }
            paletteTex.SetPixels(cols);
            // Unless KeepReadable is set, the CPU copy is released after upload, and the texture
            // can no longer be read back.
            paletteTex.Apply(false, !KeepReadable);
            glowTex.SetPixels(glow);
            glowTex.Apply(false, !KeepReadable);

            var baked = new Baked
            {
                Meshes = new Mesh[parts.Count],
                Material = VoxelRig.MakeMaterial(paletteTex, glowTex, Color.white, GlowStrength)
            };
            baked.Material.name = key;

            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var u = new List<Vector2>();
            var t = new List<int>();
            for (int i = 0; i < parts.Count; i++)
            {
                VoxelGrid g = parts[i].Grid;
                if (g.Count == 0) continue;
                v.Clear(); nrm.Clear(); u.Clear(); t.Clear();
                VoxelRig.Greedy(g, Matrix4x4.identity, Size, n, v, nrm, u, t);
                var m = new Mesh { name = key + " " + parts[i].Name };
                // Past 65000 vertices, the mesh switches to 32-bit indices because 16-bit ones
                // cannot address them all.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v); m.SetNormals(nrm); m.SetUVs(0, u); m.SetTriangles(t, 0);
                m.RecalculateBounds();
                m.UploadMeshData(!KeepReadable);
                baked.Meshes[i] = m;
            }
            return baked;
        }

        struct Part
        {
            public Transform Pivot;
            public string Name;
            public bool ModelSpace;
            public Vector3 Shift;
            public VoxelGrid Grid;
            public float Grime;
            public Renderer Renderer;
        }
    }
}
