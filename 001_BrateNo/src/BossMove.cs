using System;

namespace BrateNo
{
    // One move in a boss's list: its timings, damage and pick weight, and callbacks for when it may be used, when it begins and when it lands.
    public sealed class BossMove
    {
        public string name;
        [UnityEngine.Tooltip("Seconds from the warning appearing to the hit (heavy boss attacks: 1.0–1.5).")]
        public float windup = 1.35f;
        [UnityEngine.Tooltip("Seconds after the hit before the limb is back and the next move may begin.")]
        public float recover = 0.6f;
        [UnityEngine.Tooltip("Seconds before it may use this move again.")]
        public float cooldown;
        [UnityEngine.Tooltip("× the boss's damage.")]
        public float damage = 1f;
        [UnityEngine.Tooltip("Pick odds against the other moves allowed right now.")]
        public float weight = 1f;
        public Func<bool> allowed;
        public Action begin;
        public Action<BossFight.Strike> landed;
        /// <summary>
        /// readyAt holds the time the cooldown ends; the move may be picked again only after it.
        /// </summary>
        internal float readyAt;
    }
}
