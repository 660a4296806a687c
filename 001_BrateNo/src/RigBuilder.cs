using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Builds a monster's skinned voxel rig: bones with one <see cref="VoxelGrid"/> each, drawn
    /// about the bone's own origin in voxels, all sharing one palette; <see cref="Bake"/> turns
    /// them into a <see cref="VoxelRig"/>.
    /// </summary>
    public sealed class RigBuilder
    {
        /// <summary>A builder whose voxels are <paramref name="voxelSize"/> metres across.</summary>
        public RigBuilder(float voxelSize)
        {
            this.voxelSize = voxelSize;
        }

        readonly float voxelSize;
        readonly VoxelPalette palette = new VoxelPalette();
        readonly List<string> names = new List<string>();
        readonly List<int> parents = new List<int>();
        readonly List<Vector3> offsets = new List<Vector3>();
        readonly List<Vector3> rotations = new List<Vector3>();
        readonly List<VoxelGrid> grids = new List<VoxelGrid>();

        /// <summary>
        /// Adds a bone and returns its index. Indices are handed out in order, 0, 1, 2 ..., so a
        /// bone added straight after another is that index plus one. The parent must already
        /// exist (-1 for the root); the offset from it is in voxels and the rotation is Euler
        /// degrees, both in the parent's space.
        /// </summary>
        public int Bone(string name, int parent = -1, Vector3 offset = default, Vector3 rotation = default)
        {
            names.Add(name);
            parents.Add(parent);
            offsets.Add(offset);
            rotations.Add(rotation);
            grids.Add(new VoxelGrid(palette));
            return names.Count - 1;
        }

        /// <summary>The grid drawn on a bone, in voxels about the bone's origin.</summary>
        public VoxelGrid this[int bone] => grids[bone];

        /// <summary>Tags a colour as one that glows, then hands it back.</summary>
        public Color Glow(Color c)
        {
            palette.MarkGlow(c);
            return c;
        }

        /// <summary>Meshes every bone into one skinned mesh and makes the rig's materials.</summary>
        public VoxelRig Bake(string name, float glowStrength)
        {
            return new VoxelRig(name, voxelSize, palette, names.ToArray(), parents.ToArray(),
                                offsets.ToArray(), rotations.ToArray(), grids.ToArray(), glowStrength);
        }
    }
}
