using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A baked monster rig from <see cref="RigBuilder"/>: the bone layout, one skinned mesh with
    /// each voxel's vertices bound to its bone, and the Normal and Elite materials. Also holds
    /// the greedy mesher and the palette material that every voxel model shares.
    /// </summary>
    public sealed class VoxelRig
    {
        /// <summary>Metres per voxel.</summary>
        public readonly float VoxelSize;
        public readonly string[] Names;
        /// <summary>Each bone's parent index, -1 for the root; a parent always comes first.</summary>
        public readonly int[] Parents;
        /// <summary>Rest offsets from the parent, in metres.</summary>
        public readonly Vector3[] LocalPositions;
        public readonly Quaternion[] LocalRotations;
        /// <summary>The middle of each bone's voxel bounds, in metres in the bone's space.</summary>
        public readonly Vector3[] Centres;
        /// <summary>Whether a bone has any voxels.</summary>
        public readonly bool[] Solid;
        /// <summary>How far a bone's origin sits above the underside of its voxels, in metres.</summary>
        public readonly float[] SoleOffset;
        public readonly Material Normal;
        /// <summary>The elite look: warmer and glowing harder.</summary>
        public readonly Material Elite;
        /// <summary>The whole body in the rest pose, in model space, skinned to the bones.</summary>
        public readonly Mesh Mesh;

        // Each bone's rest transform from its own space to model space.
        readonly Matrix4x4[] bind;
        readonly string name;

        static readonly Color EliteTint = new Color(1f, 0.8f, 0.62f);
        const float EliteGlow = 1.5f;

        internal VoxelRig(string name, float voxelSize, VoxelPalette palette, string[] names, int[] parents,
                          Vector3[] offsets, Vector3[] rotations, VoxelGrid[] grids, float glowStrength)
        {
            this.name = name;
            VoxelSize = voxelSize;
            Names = names;
            Parents = parents;
            int count = names.Length;
            LocalPositions = new Vector3[count];
            LocalRotations = new Quaternion[count];
            Centres = new Vector3[count];
            Solid = new bool[count];
            SoleOffset = new float[count];
            bind = new Matrix4x4[count];
            for (int i = 0; i < count; i++)
            {
                LocalPositions[i] = offsets[i] * voxelSize;
                LocalRotations[i] = Quaternion.Euler(rotations[i]);
                Matrix4x4 local = Matrix4x4.TRS(LocalPositions[i], LocalRotations[i], Vector3.one);
                bind[i] = parents[i] < 0 ? local : bind[parents[i]] * local;

                VoxelGrid g = grids[i];
                Solid[i] = g.Count > 0;
                if (!Solid[i]) continue;
                int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
                int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
                g.Extend(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                Centres[i] = new Vector3(minX + maxX, minY + maxY, minZ + maxZ) * (0.5f * voxelSize);
                // Voxel centres sit on whole coordinates, so the lowest underside is half a voxel
                // below the lowest centre.
                SoleOffset[i] = (0.5f - minY) * voxelSize;
            }

            // One texel per palette colour, at least one so the textures stay valid. Glowing
            // colours show in the glow texture and the rest are black there, so they emit nothing.
            int n = Mathf.Max(1, palette.Colors.Count);
            var paletteTex = new Texture2D(n, 1, TextureFormat.RGBA32, false)
            { name = name + " Palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var glowTex = new Texture2D(n, 1, TextureFormat.RGBA32, false)
            { name = name + " Glow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var cols = new Color[n];
            var glow = new Color[n];
            for (int i = 0; i < palette.Colors.Count; i++)
            {
                Color c = palette.Colors[i]; c.a = 1f;
                cols[i] = c;
                glow[i] = palette.IsGlow(i) ? c : Color.black;
            }
            paletteTex.SetPixels(cols);
            paletteTex.Apply(false, true);
            glowTex.SetPixels(glow);
            glowTex.Apply(false, true);
            Normal = MakeMaterial(paletteTex, glowTex, Color.white, glowStrength);
            Normal.name = name;
            Elite = MakeMaterial(paletteTex, glowTex, EliteTint, glowStrength * EliteGlow);
            Elite.name = name + " Elite";

            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var weights = new List<BoneWeight>();
            var bindposes = new Matrix4x4[count];
            for (int i = 0; i < count; i++)
            {
                bindposes[i] = bind[i].inverse;
                if (!Solid[i]) continue;
                // Each bone's voxels are meshed straight into model space at rest, and every
                // vertex they add follows that bone alone.
                Greedy(grids[i], bind[i], voxelSize, n, verts, normals, uvs, tris);
                while (weights.Count < verts.Count)
                    weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
            }
            Mesh = new Mesh { name = name };
            // Past 65000 vertices, 16-bit indices cannot address them all.
            if (verts.Count > 65000) Mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            Mesh.SetVertices(verts);
            Mesh.SetNormals(normals);
            Mesh.SetUVs(0, uvs);
            Mesh.SetTriangles(tris, 0);
            Mesh.boneWeights = weights.ToArray();
            Mesh.bindposes = bindposes;
            Mesh.RecalculateBounds();
        }

        /// <summary>The index of the first bone with this name, or -1.</summary>
        public int Find(string boneName)
        {
            return System.Array.IndexOf(Names, boneName);
        }

        /// <summary>A point in a bone's space (metres), in model space at the rest pose.</summary>
        public Vector3 BindPoint(int bone, Vector3 local)
        {
            return bind[bone].MultiplyPoint3x4(local);
        }

        /// <summary>
        /// Builds the bone transforms under <paramref name="model"/> at the rest pose, and the
        /// skinned renderer that draws the body on them in the Normal material.
        /// </summary>
        public Transform[] Instantiate(Transform model, out SkinnedMeshRenderer renderer)
        {
            var bones = new Transform[Names.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                Transform t = new GameObject(Names[i]).transform;
                t.SetParent(Parents[i] < 0 ? model : bones[Parents[i]], false);
                t.localPosition = LocalPositions[i];
                t.localRotation = LocalRotations[i];
                bones[i] = t;
            }
            var skin = new GameObject(name + " Skin");
            skin.transform.SetParent(model, false);
            renderer = skin.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = Mesh;
            renderer.bones = bones;
            renderer.rootBone = bones.Length > 0 ? bones[0] : null;
            renderer.sharedMaterial = Normal;
            return bones;
        }

        // ------------------------------------------------------ shared by every voxel model

        /// <summary>
        /// The lit palette material: the albedo is the palette texture times
        /// <paramref name="tint"/>, and the glow texture emits at <paramref name="glowStrength"/>.
        /// Meshes pick their colour with the u coordinate, one texel per palette index.
        /// </summary>
        public static Material MakeMaterial(Texture2D palette, Texture2D glow, Color tint, float glowStrength)
        {
            var m = new Material(Prims.Mat(Color.white)) { name = palette.name, mainTexture = palette };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            m.EnableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", glow);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white * glowStrength);
            return m;
        }

        /// <summary>
        /// Greedy mesher: every voxel face that no neighbour covers, with coplanar faces of one
        /// palette index merged into rectangles. A voxel at (x, y, z) spans half a voxel either
        /// side of (x, y, z) * <paramref name="voxel"/> metres; <paramref name="toModel"/> then
        /// places that in the mesh's space. Each quad is 4 vertices and 2 triangles, appended to
        /// the lists, with u = (index + 0.5) / paletteWidth and v = 0.5.
        /// </summary>
        public static void Greedy(VoxelGrid grid, Matrix4x4 toModel, float voxel, int paletteWidth,
                                  List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris)
        {
            if (grid.Count == 0) return;
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            grid.Extend(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            int[] min = { minX, minY, minZ };
            int[] size = { maxX - minX + 1, maxY - minY + 1, maxZ - minZ + 1 };

            // A dense copy of the bounds, palette index + 1 per cell and 0 where empty.
            var dense = new int[size[0] * size[1] * size[2]];
            foreach (var (x, y, z, index) in grid.Voxels())
                dense[(x - minX) + size[0] * ((y - minY) + size[1] * (z - minZ))] = index + 1;
            int At(int[] cell)
            {
                for (int a = 0; a < 3; a++)
                    if (cell[a] < 0 || cell[a] >= size[a]) return 0;
                return dense[cell[0] + size[0] * (cell[1] + size[1] * cell[2])];
            }

            var p = new int[3];
            var q = new int[3];
            for (int d = 0; d < 3; d++)
            {
                int u = (d + 1) % 3, v = (d + 2) % 3;
                var mask = new int[size[u] * size[v]];
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 normal = Vector3.zero;
                    normal[d] = side;
                    Vector3 modelNormal = toModel.MultiplyVector(normal).normalized;
                    for (int s = 0; s < size[d]; s++)
                    {
                        // The faces of slice s that look toward side and are not covered.
                        int m = 0;
                        for (p[v] = 0; p[v] < size[v]; p[v]++)
                            for (p[u] = 0; p[u] < size[u]; p[u]++, m++)
                            {
                                p[d] = s;
                                int here = At(p);
                                q[0] = p[0]; q[1] = p[1]; q[2] = p[2];
                                q[d] = s + side;
                                mask[m] = here != 0 && At(q) == 0 ? here : 0;
                            }

                        m = 0;
                        for (int j = 0; j < size[v]; j++)
                            for (int i = 0; i < size[u];)
                            {
                                int c = mask[m];
                                if (c == 0) { i++; m++; continue; }
                                int w = 1;
                                while (i + w < size[u] && mask[m + w] == c) w++;
                                int h = 1;
                                for (; j + h < size[v]; h++)
                                {
                                    bool row = true;
                                    for (int k = 0; k < w && row; k++)
                                        row = mask[m + k + h * size[u]] == c;
                                    if (!row) break;
                                }
                                for (int hh = 0; hh < h; hh++)
                                    for (int k = 0; k < w; k++)
                                        mask[m + k + hh * size[u]] = 0;

                                Quad(toModel, voxel, d, u, v, min[d] + s + 0.5f * side,
                                     min[u] + i - 0.5f, min[u] + i + w - 0.5f,
                                     min[v] + j - 0.5f, min[v] + j + h - 0.5f,
                                     modelNormal, (c - 0.5f) / paletteWidth, verts, normals, uvs, tris);
                                i += w;
                                m += w;
                            }
                    }
                }
            }
        }

        static void Quad(Matrix4x4 toModel, float voxel, int d, int u, int v, float plane,
                         float u0, float u1, float v0, float v1, Vector3 normal, float texU,
                         List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris)
        {
            Vector3 Corner(float a, float b)
            {
                Vector3 c = Vector3.zero;
                c[d] = plane;
                c[u] = a;
                c[v] = b;
                return toModel.MultiplyPoint3x4(c * voxel);
            }
            int first = verts.Count;
            Vector3 c0 = Corner(u0, v0), c1 = Corner(u1, v0), c2 = Corner(u1, v1), c3 = Corner(u0, v1);
            verts.Add(c0); verts.Add(c1); verts.Add(c2); verts.Add(c3);
            var uv = new Vector2(texU, 0.5f);
            for (int k = 0; k < 4; k++) { normals.Add(normal); uvs.Add(uv); }
            // Unity draws the side a triangle's corners run clockwise on, which is the side
            // Cross(b - a, c - a) points to; the order is chosen in model space so mirroring
            // matrices keep the faces outward.
            if (Vector3.Dot(Vector3.Cross(c1 - c0, c2 - c0), normal) >= 0f)
            {
                tris.Add(first); tris.Add(first + 1); tris.Add(first + 2);
                tris.Add(first); tris.Add(first + 2); tris.Add(first + 3);
            }
            else
            {
                tris.Add(first); tris.Add(first + 2); tris.Add(first + 1);
                tris.Add(first); tris.Add(first + 3); tris.Add(first + 2);
            }
        }
    }
}
