using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    // Each perfect dodge adds one step to the streak, capped at maxSteps. Each step multiplies
    // what you earn from kills.
    //
    // Two ways to lose it: a hit that takes at least hurtShare of max health puts it all out,
    // or going holdSeconds without another dodge, which then sheds one step every coolSeconds -
    // so with the defaults a five-step streak is gone after ~52 seconds without a dodge.
    public sealed class HotStreak : MonoBehaviour
    {
        public int maxSteps = 5;

        [Tooltip("Kill XP and cash ×(1 + this × steps).")]
        public float payPerStep = 0.12f;

        [Tooltip("Seconds a step holds without another perfect dodge before it cools by one.")]
        public float holdSeconds = 20f;

        [Tooltip("Then one more step every this many seconds.")]
        public float coolSeconds = 8f;

        [Tooltip("A hit has to take at least this share of max health to put it out " +
                 "(a scratch from a tick doesn't).")]
        [Range(0f, 0.2f)] public float hurtShare = 0.02f;

        public static HotStreak Instance { get; private set; }
        public int Steps { get; private set; }

        // For the game-over card - the momentum is gone by then, the peak is what's worth showing.
        public int Best { get; private set; }

        // The multiplier itself, for the callers never to hard-code it.
        public static float Pay => Instance != null ? 1f + Instance.payPerStep * Instance.Steps : 1f;

        private float lastGain;
        private float nextSpark;
        private PlayerHealth watched;

        private static readonly Color Ember = new Color(1f, 0.55f, 0.15f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.3f);
        private static readonly Color Ash = new Color(0.4f, 0.38f, 0.36f);
        private static readonly string[] Words =
            { "", "WARMING UP", "HOT STREAK", "SCORCHING", "BLAZING", "ON FIRE!" };

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // Unsubscribes from the health event so the destroyed streak is not called back.
            Watch(null);
            if (Instance == this) Instance = null;
        }

        public void Gain()
        {
            lastGain = Time.time;
            // A dodge at the cap still refreshes the hold timer, so it keeps a full streak alive
            // without adding a step.
            if (Steps >= maxSteps) return;
            Steps++;
            Best = Mathf.Max(Best, Steps);

            var player = Player.Instance;
            if (player == null) return;
            // Colour runs from ember at no steps toward gold at maxSteps; with five steps, step 3
            // sits 60% of the way.
            var color = Color.Lerp(Ember, Gold, (float)Steps / maxSteps);
            // Clamped so a maxSteps raised past the word list keeps showing the last word instead
            // of indexing out of range.
            DamagePopups.Spawn(player.Position + Vector3.up * 3.9f, Words[Mathf.Clamp(Steps, 0, Words.Length - 1)],
                color, 1.2f + 0.08f * Steps);
            Sfx.Play(SfxId.XpTick, 0.5f, 0.9f + 0.15f * Steps, 0f);
            Fx.Burst(FxKind.Spark, player.Position + Vector3.up * 0.8f, color, 10 + 6 * Steps, 6f, 0.2f, 0.6f, 0.5f);
        }

        private void Update()
        {
            var player = Player.Instance;
            var gm = GameManager.Instance;
            // Re-checked every frame so the Damaged subscription follows whichever player health
            // exists, including a replaced or destroyed player.
            Watch(player != null ? player.Health : null);
            if (player == null || gm == null || !gm.IsPlaying || Steps == 0) return;

            if (Time.time - lastGain >= holdSeconds)
            {
                Steps--;
                // Backdates lastGain so the next step drops coolSeconds from now rather than after
                // another full holdSeconds: with 20 and 8, steps fall at 20, 28, 36 s and so on.
                lastGain = Time.time - holdSeconds + coolSeconds;
                if (Steps == 0) Out(player, hit: false);
            }

            if (Time.time >= nextSpark)
            {
                // Sparks come faster as the streak grows: every 0.3 s at one step's share near
                // zero, down to 0.08 s at the cap.
                nextSpark = Time.time + Mathf.Lerp(0.3f, 0.08f, (float)Steps / maxSteps);
                var color = Color.Lerp(Ember, Gold, (float)Steps / maxSteps);
                Fx.Burst(FxKind.Spark, player.Position + Vector3.up * UnityEngine.Random.Range(0.2f, 1.4f),
                    color, Steps, 2.5f + Steps * 0.6f, 0.12f + 0.02f * Steps, 0.5f, 0.45f);
            }
        }

        private void Out(Player player, bool hit)
        {
            Steps = 0;
            if (player == null) return;
            if (hit) DamagePopups.Spawn(player.Position + Vector3.up * 3.6f, "STREAK LOST", new Color(1f, 0.5f, 0.4f), 1.1f);
            Fx.Burst(FxKind.Puff, player.Position + Vector3.up * 0.8f, Ash, 8, 2f, 0.6f, 0.8f, 0.4f);
            Sfx.Play(SfxId.Poof, 0.35f, 0.8f, 0.06f);
        }

        private void Watch(PlayerHealth health)
        {
            if (watched == health) return;
            if (watched != null) watched.Damaged -= OnHurt;
            watched = health;
            if (watched != null) watched.Damaged += OnHurt;
        }

        private void OnHurt(float dealt)
        {
            // Only a hit of at least hurtShare of max health ends the streak; with 100 max health
            // and 0.02, a 1.5 damage tick is ignored and 2 puts it out.
            if (Steps == 0 || watched == null || watched.Max <= 0f || dealt < watched.Max * hurtShare) return;
            Out(Player.Instance, hit: true);
        }

        public void CheatMax()
        {
            // Each Gain raises Steps, so this stops at maxSteps and plays each step's popup and
            // effects.
            for (int k = Steps; k < maxSteps; k++) Gain();
        }
    }
}
