// Stand-in for Unity's SkinnedMeshRenderer, written from the game's callers (and the skinned rigs it builds):
// keeps mesh, bones and bounds; BakeMesh poses the shared mesh on the bones (linear blend skinning) when the mesh
// has bind poses and bone weights, and copies it otherwise.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Skinning inputs are kept only as data. The only skinning done is the CPU pass in BakeMesh,
    /// which blends each vertex through up to four bone matrices (each bone's world matrix times
    /// its bind pose, brought into the renderer's space) and renormalises the summed normal.
    /// updateWhenOffscreen is only stored, so unlike Unity the bounds come from localBounds or the
    /// mesh and do not follow the posed vertices.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = Array.Empty<Transform>();
        private bool m_HasLocalBounds;
        private Bounds m_LocalBounds;

        public Mesh sharedMesh { get; set; }

        public Transform rootBone { get; set; }

        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }

        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : (sharedMesh != null ? sharedMesh.bounds : default);
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        internal override bool GetLocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = false;
            local = default;
            if (sharedMesh == null && !m_HasLocalBounds) return false;
            local = localBounds;
            if (rootBone != null && rootBone != transform)
            {
                // Local bounds are relative to the root bone.
                local = ToWorld(rootBone, local);
                worldSpace = true;
            }
            return true;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var source = sharedMesh;
            if (source == null) { mesh.Clear(); return; }
            mesh.CopyFrom(source);

            var binds = source.BindPosesNoCopy;
            var weights = source.BoneWeightsNoCopy;
            var verts = source.VerticesNoCopy;
            if (binds.Length == 0 || weights.Length != verts.Length || m_Bones.Length == 0) return;

            // Each bone's skin matrix takes a bind-space vertex to the renderer's local space.
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            if (!useScale)
            {
                Vector3 s = transform.lossyScale;
                toLocal = Matrix4x4.Scale(s) * toLocal;
            }
            int n = Math.Min(binds.Length, m_Bones.Length);
            var skin = new Matrix4x4[n];
            for (int b = 0; b < n; b++)
                skin[b] = m_Bones[b] != null ? toLocal * m_Bones[b].localToWorldMatrix * binds[b] : Matrix4x4.identity;

            var norms = source.NormalsNoCopy;
            bool hasNormals = norms.Length == verts.Length;
            var posed = new Vector3[verts.Length];
            var posedNormals = hasNormals ? new Vector3[verts.Length] : Array.Empty<Vector3>();
            for (int i = 0; i < verts.Length; i++)
            {
                var w = weights[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                Accumulate(skin, w.boneIndex0, w.weight0, verts[i], hasNormals ? norms[i] : Vector3.zero, ref p, ref q);
                Accumulate(skin, w.boneIndex1, w.weight1, verts[i], hasNormals ? norms[i] : Vector3.zero, ref p, ref q);
                Accumulate(skin, w.boneIndex2, w.weight2, verts[i], hasNormals ? norms[i] : Vector3.zero, ref p, ref q);
                Accumulate(skin, w.boneIndex3, w.weight3, verts[i], hasNormals ? norms[i] : Vector3.zero, ref p, ref q);
                posed[i] = p;
                if (hasNormals) posedNormals[i] = q.normalized;
            }
            mesh.SetPosed(posed, posedNormals);
        }

        private static void Accumulate(Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 q)
        {
            if (weight == 0f || (uint)bone >= (uint)skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            q += skin[bone].MultiplyVector(n) * weight;
        }
    }
}
