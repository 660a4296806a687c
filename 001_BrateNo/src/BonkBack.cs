/*
 * Turns a perfect dodge into a counterattack through the static Perfect entry, which does nothing
 * unless an enabled instance exists outside co-op. Fire first counts the dodge and feeds
 * hot-streak heat. Then, at most once per 0.4 s of game time, it takes a share of max health from
 * nearby enemies, hits and stuns the attacker, plays effects and starts a slow-motion beat. Update
 * then drives Time.timeScale in unscaled seconds until the beat ends or the game leaves plain
 * play, and OnDestroy restores full speed if a beat is cut short.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A perfect dodge hits back: a burst that takes a share of health from the enemies around you, a harder hit and a stun on the one that swung if it's close, hot-streak heat, and a short slow-motion beat. Off in co-op. Heat counts every perfect dodge; the burst comes at most once per 0.4 s.
    public sealed class BonkBack : MonoBehaviour
    {
        public static BonkBack Instance { get; private set; }
        public int Count { get; private set; }   // perfect dodges landed
        public static float Window => Instance != null ? Instance.window : 0f;
        public static bool On => Instance != null && Instance.enabled && !Coop.Active;

        void Awake() => Instance = this;
        void OnDestroy()
        {
            // Without this, destroying the component mid-beat would leave the time scale wherever
            // Update last set it.
            if (slowing && !Coop.Active) Time.timeScale = 1f;
            if (Instance == this) Instance = null;
        }

        public static void Perfect(Enemy attacker) { if (On) Instance.Fire(attacker); }

        [Tooltip("Seconds before a strike lands in which leaving its zone is a perfect dodge (the rim flashes white for them).")]
        public float window = 0.28f;
        [Tooltip("Ordinary enemies within this many metres of you are hit by the counter.")]
        public float burstRadius = 6f;
        [Tooltip("Share of their max health the counter takes from them.")]
        [Range(0f, 1f)] public float burstShare = 0.35f;
        [Tooltip("Share of its max health the counter takes from the one that swung (bosses, wardens and demi-bosses: bossShare).")]
        [Range(0f, 1f)] public float attackerShare = 0.25f;
        [Range(0f, 1f)] public float bossShare = 0.05f;
        [Tooltip("Seconds the one that swung is stunned (bosses shrug most of it off).")]
        public float stun = 1.2f;
        [Tooltip("Real seconds of slow motion, at slowScale, then slowEase back to full speed.")]
        public float slowTime = 0.3f, slowScale = 0.25f, slowEase = 0.2f;

        static readonly Color Gold = new Color(1f, 0.86f, 0.3f), Hot = new Color(1f, 0.97f, 0.8f);
        /// <summary>
        /// Shared scratch list that the registry query fills; it is emptied after each burst.
        /// </summary>
        static readonly List<Enemy> caught = new List<Enemy>();

        /// <summary>
        /// Starting ten seconds in the past lets the very first perfect dodge burst.
        /// </summary>
        float lastBurst = -10f, slowAt = -10f;
        bool slowing;

        void Fire(Enemy attacker)
        {
            Player p = Player.Instance;
            GameManager g = GameManager.Instance;
            if (p == null || g == null || !g.IsPlaying || p.Health.IsDead) return;

            // These run before the rate limit, so rapid dodges still raise Count and heat even
            // when no burst follows.
            Count++;
            HotStreak.Instance?.Gain();
            if (Time.time - lastBurst < 0.4f) return;   // the heat still counts; one burst and one hit per swing
            lastBurst = Time.time;

            Vector3 at = p.Position;
            EnemyRegistry.Query(at, burstRadius, caught, true);
            foreach (Enemy hit in caught)
            {
                if (hit == null || !hit.IsAlive || hit == attacker || hit.Dormant || hit.IsPuppet) continue;
                Vector3 away = hit.Position - at;
                away.y = 0f;
                // Flattened push away from you; an enemy within 0.1 m of your centre falls back to
                // world forward, so normalizing never works on a near-zero vector.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                // Example: a plain enemy with 200 max health loses 0.35 × 200 = 70; a boss or
                // elite with 2000 loses 0.05 × 2000 = 100.
                float share = hit.IsBoss || hit.IsElite ? bossShare : burstShare;
                hit.TakeDamage(hit.MaxHealth * share, true, away * 14f);
            }
            caught.Clear();

            // The burst loop skips the attacker, so it is handled here instead, only while alive
            // and within 18 m. NoLoot enemies get the small boss share too.
            if (attacker != null && attacker.IsAlive && (attacker.Position - at).sqrMagnitude < 18f * 18f)
            {
                Vector3 away = attacker.Position - at;
                away.y = 0f;
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                attacker.TakeDamage(attacker.MaxHealth * (attacker.IsBoss || attacker.IsElite || attacker.NoLoot ? bossShare : attackerShare), true, away * 10f);
                attacker.Stun(stun);
            }

            Fx.Ring(World.Standing(at) + Vector3.down + Vector3.up * 0.2f, Gold, burstRadius);
            Fx.Burst(FxKind.Spark, at + Vector3.up * 0.6f, Hot, 40, 12f, 0.22f, 0.5f, 0.4f);
            Fx.Burst(FxKind.Spark, at + Vector3.up * 0.6f, Gold, 30, 7f, 0.3f, 0.7f, 0.6f);
            ThirdPersonCamera.Shake(0.35f);
            Sfx.Play(SfxId.Bonk, 0.9f, 0.75f);
            Sfx.Play(SfxId.CardRare, 0.45f, 1.35f);
            DamagePopups.Spawn(at + Vector3.up * 3.2f, Count == 1 ? "BONK BACK! PERFECT DODGE" : "BONK BACK!", Gold, 1.5f);

            // During a build cinematic the burst still happens, but no slow motion starts.
            if (BuildMoments.Cinematic) return;
            slowAt = Time.unscaledTime;
            slowing = true;
        }

        void Update()
        {
            if (!slowing) return;
            GameManager g = GameManager.Instance;
            bool decided = SecondWind.Instance != null && SecondWind.Instance.Prompting;
            // Any of these ends the beat at once and leaves Time.timeScale as it stands.
            if ((g == null || g.State != GameState.Playing || BuildMoments.Cinematic || Coop.Active) || decided)
            {
                slowing = false;
                return;
            }
            // Measured in unscaled time so the slowdown doesn't stretch its own length.
            float t = Time.unscaledTime - slowAt;
            if (t >= slowTime + slowEase) { slowing = false; Time.timeScale = 1f; return; }
            // Example with defaults: 0.3 s at 0.25 speed, then at t = 0.4 s e = 0.5, so the scale
            // is lerp(0.25, 1, 0.25) = 0.4375; from 0.5 s it is set back to 1. Squaring e makes
            // the return start slowly and finish fast.
            float e = t <= slowTime ? 0f : (t - slowTime) / Mathf.Max(0.01f, slowEase);
            Time.timeScale = Mathf.Lerp(slowScale, 1f, e * e);
        }
    }
}
