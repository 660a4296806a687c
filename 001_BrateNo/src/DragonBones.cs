namespace BrateNo
{
    /// <summary>
    /// Bone handles for the Dragon rig; filled by <see cref="DragonModel.Build"/>.
    /// </summary>
    public sealed class DragonBones
    {
        public int Root, Pelvis, Spine, Chest, Head, Jaw, Charge, Jet;
        /// <summary>
        /// Fore and Hind hold only the first bone of each limb. The IK reads that index plus 1 and
        /// plus 2 for the lower leg and the foot.
        /// </summary>
        public readonly int[] Neck = new int[4], Throat = new int[4], Tail = new int[7], Fore = new int[2], Hind = new int[2];
        public readonly WingBones[] Wing = { new WingBones(), new WingBones() };
    }

    /// <summary>Bone indices per wing: shoulder, elbow, wrist, three fingers of two segments each, six membrane bones.</summary>
    public sealed class WingBones
    {
        public int Sh, El, Wr;
        /// <summary>
        /// FA and FB are the two segments of each of the three fingers. FB[0] is the bone that
        /// WingTip measures from.
        /// </summary>
        public readonly int[] FA = new int[3], FB = new int[3], Mem = new int[6];
    }
}
