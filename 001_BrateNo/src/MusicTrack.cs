using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A rendered piece of music: two interleaved 16-bit stereo streams at
    /// <see cref="rate"/>, each <see cref="frames"/> frames long.
    /// </summary>
    public sealed class MusicTrack
    {
        public string name;
        public int rate;
        public int frames;
        /// <summary>The mix without the combat parts.</summary>
        public short[] bed;
        /// <summary>The mix with the combat parts.</summary>
        public short[] combat;

        /// <summary>
        /// Assumes rate is nonzero; with a zero rate the double division yields infinity or NaN
        /// rather than throwing.
        /// </summary>
        public double Seconds { get { return (double)frames / rate; } }
        /// <summary>
        /// Two bytes per sample, two channels, and two mixes. For example, 48000 frames come to
        /// 384000 bytes.
        /// </summary>
        public long Bytes { get { return (long)frames * 2 * 2 * 2; } }
    }
}
