using UnityEngine;

namespace BrateNo
{
    // The pose of one boss attack: which limb each strike drives, where it points and how far along it is, plus an optional sweep.
    public sealed class BossPose
    {
        public const int MaxStrikes = 4;
        public const float Raised = 0.5f;
        public const float Down = 0.6f;
        public const float Withdraw = 0.75f;

        // The limb each strike drives, or -1.
        public readonly int[] Limb = { -1, -1, -1, -1 };

        // The index of the strike a limb rides, or -1.
        public int StrikeOf(int limb)
        {
            for (int i = 0; i < MaxStrikes; i++) if (Limb[i] == limb) return i;
            return -1;
        }

        public readonly Vector3[] At = new Vector3[MaxStrikes];
        public readonly float[] Phase = new float[MaxStrikes];
        /// <summary>
        /// The phase fields range over time and are read against Raised, Down and Withdraw.
        /// </summary>
        public float Sweep = -1f;   // -1 when there is no sweep
        public Vector3 SweepFrom, SweepTo;
        public float Exposed;
        public bool Scream;

        public void Clear()
        {
            // At and Phase keep stale values; a limb of -1 marks a strike unused.
            for (int i = 0; i < MaxStrikes; i++) Limb[i] = -1;
            Sweep = -1f;
            Exposed = 0f;
            Scream = false;
        }
    }
}
