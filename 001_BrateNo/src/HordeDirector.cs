/*
 * Paces spawning in a loop of three phases. Each frame Update measures player stress, then, while
 * On, advances phaseTime and sets pace. SpawnPace, CeilingPace and HoldSwarms expose the result
 * and fall back to 1, 1 and false while off. Build-up ramps pace from 1 to peakPace and Peak holds
 * it; stress reaching breakStress cuts either short. Relax drops to relaxPace for a length set by
 * the highest stress of the cycle.
 */
using UnityEngine;

namespace BrateNo
{
    /// Paces a run's pressure: Build-up, Peak, Relax, and again. A relax runs longer after a peak
    /// that stressed the player. Scales spawning and the living ceiling only.
    public sealed class HordeDirector : MonoBehaviour
    {
        public enum Phase
        {
            BuildUp,
            Peak,
            Relax
        }

        /// Reads the command line switch that turns the director off.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, so the flag is read again each play session even
            // with domain reload disabled.
            commandLineOff = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nodirector") >= 0;
        }

        [Header("Pace (× the clock's spawn rate)")]
        [Tooltip("Spawn rate at the top of a peak.")]
        public float peakPace = 1.3f;

        [Tooltip("Spawn rate while it lets up.")]
        public float relaxPace = 0.45f;

        [Tooltip("How much of the pace the living ceiling follows (0 = ceiling untouched, 1 = the same as the rate). During a relax it stops refilling a field you're clearing.")]
        [Range(0f, 1f)]
        public float ceilingShare = 0.5f;

        [Header("Phases (seconds)")]
        public float buildSeconds = 40f;

        public float peakSeconds = 12f;

        [Tooltip("A relax after a peak the player cruised through...")]
        public float shortRelax = 5f;

        [Tooltip("...and after one that nearly broke them.")]
        public float longRelax = 16f;

        [Tooltip("A build-up can't break into a relax before this many seconds, so a player hurt the moment it starts still meets a wave.")]
        public float minBuild = 8f;

        [Tooltip("No pacing before this run time: there's nothing to read yet.")]
        public float startSeconds = 30f;

        [Header("Stress (0-1)")]
        [Tooltip("Stress past this ends a build-up or a peak.")]
        [Range(0f, 1f)]
        public float breakStress = 0.7f;

        [Tooltip("Share of max health lost per second that counts as full stress on its own.")]
        public float fullHurtRate = 0.06f;

        [Tooltip("Enemies within this many metres count as a crowd on you.")]
        public float crowdRange = 6f;

        public static HordeDirector Instance { get; private set; }

        public Phase Current { get; private set; }

        public float Stress { get; private set; }

        public float PeakStress { get; private set; }
        private float phaseTime;

        private float relaxLength;

        private float lastHealth = -1f;

        private float pace = 1f;

        private readonly System.Collections.Generic.List<Enemy> near = new System.Collections.Generic.List<Enemy>();

        private float sample;

        private float hurtRate;

        private static bool commandLineOff;

        private bool On
        {
            get
            {
                // Off while disabled, switched off by the command line, in co-op, or before
                // startSeconds (30 s) of run time.
                return base.enabled && !commandLineOff && !Coop.Active && GameManager.Instance != null && GameManager.Instance.RunTime >= startSeconds;
            }
        }

        /// Multipliers the spawners apply: the spawn rate and the living ceiling.
        public static float SpawnPace
        {
            get
            {
                return (Instance != null && Instance.On) ? Instance.pace : 1f;
            }
        }

        public static float CeilingPace
        {
            get
            {
                // Moves only ceilingShare of the way to pace: pace 0.45 at share 0.5 gives 0.725,
                // and pace 1.3 gives 1.15.
                return (Instance != null && Instance.On) ? Mathf.Lerp(1f, Instance.pace, Instance.ceilingShare) : 1f;
            }
        }

        public static bool HoldSwarms
        {
            get
            {
                return Instance != null && Instance.On && Instance.Current == Phase.Relax;
            }
        }

        public string Line
        {
            get
            {
                return On ? string.Format("{0} {1:0}s{2} · pace ×{3:0.00} · stress {4:0.00} (peak {5:0.00})", Current, phaseTime, (Current == Phase.Relax) ? ("/" + relaxLength.ToString("0")) : "", pace, Stress, PeakStress) : (commandLineOff ? "off (-nodirector)" : (Coop.Active ? "off (co-op)" : "waiting"));
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            GameManager g = GameManager.Instance;
            Player p = Player.Instance;
            if (g == null || p == null || !g.WorldActive)
            {
                return;
            }

            float dt = Time.deltaTime;
            // Stress is measured even while off, so it is current when pacing starts.
            Measure(p, dt);
            if (!On)
            {
                // Phases do not advance while off.
                pace = 1f;
                return;
            }

            phaseTime += dt;
            switch (Current)
            {
                case Phase.BuildUp:
                    // With 40 s of build-up, pace is 1.15 at 20 s. The Max(1, …) keeps a zero
                    // buildSeconds from dividing by zero.
                    pace = Mathf.Lerp(1f, peakPace, Mathf.Clamp01(phaseTime / Mathf.Max(1f, buildSeconds)));
                    if (Stress >= breakStress && phaseTime >= minBuild)
                    {
                        Relax();
                    }
                    else if (phaseTime >= buildSeconds)
                    {
                        Enter(Phase.Peak);
                    }

                    break;
                case Phase.Peak:
                    pace = peakPace;
                    if (Stress >= breakStress || phaseTime >= peakSeconds)
                    {
                        Relax();
                    }

                    break;
                case Phase.Relax:
                    pace = relaxPace;
                    if (phaseTime >= relaxLength)
                    {
                        // Resets the peak to the current stress, so the next relax length reflects
                        // only the new cycle.
                        PeakStress = Stress;
                        Enter(Phase.BuildUp);
                    }

                    break;
            }
        }

        /// Longer after a near-break, so the player isn't set up again right after barely surviving.
        private void Relax()
        {
            // Maps PeakStress 0.25–0.9 onto shortRelax–longRelax: 0.575 gives 10.5 s, and anything
            // at or below 0.25 gives 5 s.
            relaxLength = Mathf.Lerp(shortRelax, longRelax, Mathf.InverseLerp(0.25f, 0.9f, PeakStress));
            Enter(Phase.Relax);
        }

        private void Enter(Phase phase)
        {
            Current = phase;
            phaseTime = 0f;
        }

        /// Stress from the damage the player took, how little health is left, and the crowd
        /// nearby; the crowd is sampled from the registry four times a second.
        private void Measure(Player player, float dt)
        {
            PlayerHealth health = player.Health;
            if (health == null || health.Max <= 0f)
            {
                return;
            }

            float now = health.Current;
            // The first sample seeds lastHealth, so no damage is counted on the first frame.
            if (lastHealth < 0f)
            {
                lastHealth = now;
            }

            // Healing counts as zero damage.
            float taken = Mathf.Max(0f, lastHealth - now) / health.Max;
            lastHealth = now;
            if (dt > 0f)
            {
                // Smooths the damage rate over about 3 s. Losing 10% in one 0.02 s frame reads as
                // 5 per second but moves hurtRate only to about 0.033.
                hurtRate = Mathf.Lerp(hurtRate, taken / dt, 1f - Mathf.Exp(-dt / 3f));
            }

            if ((sample -= dt) <= 0f)
            {
                // The near list is refreshed every 0.25 s and reused in between.
                sample = 0.25f;
                EnemyRegistry.Query(player.Position, crowdRange, near, true);
            }

            // 0 at 60% health or more, rising to 1 at 15%; 30% health gives about 0.67.
            float danger = Mathf.Clamp01((0.6f - now / health.Max) / 0.45f);
            float pressured = Mathf.Clamp01(hurtRate / Mathf.Max(0.001f, fullHurtRate));
            // Counts from 0 at four enemies or fewer up to 1 at sixteen.
            float crowded = Mathf.Clamp01((near.Count - 4) / 12f);
            // The weights total 1.25 before clamping: full damage pressure plus half danger gives
            // 0.8.
            float stress = Mathf.Clamp01(pressured * 0.6f + danger * 0.4f + crowded * 0.25f);
            // Rises with a 1 s time constant and falls with a 6 s one, so relief registers more
            // slowly than danger.
            Stress = Mathf.Lerp(Stress, stress, 1f - Mathf.Exp(-dt / ((stress > Stress) ? 1f : 6f)));
            PeakStress = Mathf.Max(PeakStress, Stress);
        }

        /// <summary>
        /// Jumps into a relax from any phase, with its length taken from the current PeakStress.
        /// </summary>
        public void CheatRelax()
        {
            Relax();
        }
    }
}
