using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Shared tuning and bookkeeping for the fly swarm: how the flies hover, bonk and spit, when
    /// another one is due, and how many may bonk or spit at the same time.
    /// </summary>
    public static class FlySwarm
    {
        public const float HoverMin = 2.6f;
        public const float HoverMax = 6.5f;
        public const float HoverLow = 1.3f;
        public const float HoverHigh = 2.8f;
        public const float Accel = 34f;
        public const float BonkRange = 6.5f;
        public const float RubTime = 0.8f;
        /// <summary>Being passed around is shorter than riding one out.</summary>
        public const float ChainRubTime = 0.55f;
        public const float DashSpeed = 11f;
        public const float Overshoot = 2.5f;
        public const float ReboundTime = 0.5f;
        public const float ChainChance = 0.15f;

        public const float SpitMin = 4f;
        public const float SpitRange = 12f;
        public const float RetchTime = 1f;
        public const float SpewRecover = 0.55f;
        public const float SpitDamageShare = 0.6f;

        /// <summary>Two of them feeding at once leaves nothing alive to watch the doors.</summary>
        private const int MostBonking = 2;
        private const int MostSpitting = 1;

        private const float FirstSeconds = 20f;
        private const float ShareEarly = 0.07f;
        private const float ShareLate = 0.12f;
        private const float ShareRampMinutes = 4f;
        private const int MostAliveEarly = 6;
        private const int MostAliveLate = 20;
        private const float CapRampMinutes = 8f;

        private static EnemyDefinition definition;

        private static int bonking;
        private static int spitting;

        public static EnemyDefinition Definition
        {
            // Resolved lazily and cached until the statics are reset.
            get { return definition ?? (definition = CampaignDefinition.Enemy(EnemyModel.Housefly, false)); }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            definition = null;
            bonking = spitting = 0;
        }

        /// <summary>
        /// Whether another fly should join: never before the first seconds of a run, only while fewer
        /// are alive than a cap that ramps from the early to the late count, and then at a chance that
        /// ramps from the early to the late share.
        /// </summary>
        public static bool Due(float runTime, int alive)
        {
            // No joins without a running stage, and none in the first 20 seconds of a run.
            if (StageDirector.Current == null || runTime < FirstSeconds)
            {
                return false;
            }

            float minutes = runTime / 60f;
            // The alive cap ramps over CapRampMinutes and Lerp clamps past it: at 4 minutes it is
            // round(lerp(6, 20, 0.5)) = 13, and from 8 minutes on it stays 20.
            int floor = Mathf.RoundToInt(Mathf.Lerp(MostAliveEarly, MostAliveLate, minutes / CapRampMinutes));
            return alive < floor
                && Random.value < Mathf.Lerp(ShareEarly, ShareLate, minutes / ShareRampMinutes);
        }

        /// <summary>
        /// Claims are never released here; the counts only fall when Recount replaces them with
        /// what the live flies report.
        /// </summary>
        public static bool TryClaimBonk()
        {
            if (bonking >= MostBonking)
            {
                return false;
            }

            bonking++;
            return true;
        }

        public static bool TryClaimSpit()
        {
            if (spitting >= MostSpitting)
            {
                return false;
            }

            spitting++;
            return true;
        }

        /// <summary>
        /// Bonkers and spitters hold their claims between ticks, so the count taken over the live
        /// flies is what the caps are measured against.
        /// </summary>
        internal static void Recount(int bonkers, int spitters)
        {
            bonking = bonkers;
            spitting = spitters;
        }
    }
}
