using UnityEngine;

namespace BrateNo
{
    // One pole's path over a swing: a list of (time, pitch, yaw) keys.
    public struct PoleKey
    {
        public float T, Pitch, Yaw;
        public PoleKey(float t, float pitch, float yaw) { T = t; Pitch = pitch; Yaw = yaw; }
    }

    public sealed class PoleTrack
    {
        public readonly float Sweep;      // length used when there are no keys
        public readonly PoleKey[] Keys;
        public PoleTrack(float sweep, params PoleKey[] keys) { Sweep = sweep; Keys = keys; }
        /// <summary>
        /// With keys, the last key's time is the length, so keys are expected in rising T order; an
        /// empty track falls back to Sweep.
        /// </summary>
        public float Length => Keys.Length == 0 ? Sweep : Keys[Keys.Length - 1].T;
    }
}
