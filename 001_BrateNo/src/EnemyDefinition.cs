using UnityEngine;

namespace BrateNo
{
    /// <summary>One kind of enemy: its model, stats and the run time window in which it spawns.</summary>
    [System.Serializable]
    public class EnemyDefinition
    {
        [Tooltip("Which voxel character to use (see EnemyModels).")]
        public EnemyModel model = EnemyModel.Smiler;
        [Tooltip("Size multiplier on top of the model's own size.")]
        public float scale = 1f;
        public bool flying;

        [Header("When it appears")]
        [Tooltip("Run time (seconds) before this enemy can spawn.")] public float unlockTime = 0f;
        /// <summary>
        /// The spawn window is half-open: unlockTime counts as available and retireTime does not.
        /// The float.MaxValue default means it never retires.
        /// </summary>
        [Tooltip("Run time (seconds) after which it stops spawning.")] public float retireTime = float.MaxValue;

        /// <summary>Whether this enemy is allowed to spawn at the given run time.</summary>
        public bool IsAvailableAt ( float time ) { return time >= unlockTime && time < retireTime; }

        /// <summary>
        /// Base stats before any per-run scaling. The scale field above multiplies the model size,
        /// not these values.
        /// </summary>
        public string name = "Enemy";
        public float health = 10f;
        public float speed = 3.5f;
        public float damage = 8f;
        public float xp = 1f;
        public float spawnWeight = 1f;
    }
}
