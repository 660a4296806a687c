using System;
using UnityEngine;

namespace BrateNo
{
    // Spectral shark: a translucent shark glides through the target over 0.55 s and bites it halfway
    // through for the given damage, rolled against the player's stats (so it can crit). Bit reports
    // each bite; any number of sharks can be out at once.
    public class SpectralShark : MonoBehaviour
    {
        // Raised on each bite with the enemy and the damage dealt.
        public static event Action<Enemy, float> Bit;
        /// <summary>
        /// Used for the model, the spawn ring and the bite popup.
        /// </summary>
        static readonly Color Ghost = new Color(0.4f, 0.95f, 0.85f);

        Vector3 from, to;
        float t;
        /// <summary>
        /// Held as an EnemyRef and checked with Valid at bite time, because the enemy may die
        /// during the pass.
        /// </summary>
        EnemyRef victim;
        float damage;
        PlayerStats stats;
        bool bit;

        /// <summary>
        /// Clears subscribers on play-mode start, so the static event keeps no stale handlers when
        /// domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Bit = null;
        }

        public static void Strike(Enemy victim, float damage, PlayerStats stats)
        {
            GameObject go = new GameObject("Spectral Shark");
            go.transform.SetParent(World.Root, false);
            SpectralShark shark = go.AddComponent<SpectralShark>();
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            Vector3 feet = victim.FeetPosition;
            // Enters 2 m behind the target and leaves 2 m past it, in a random horizontal
            // direction, starting 0.8 m below the feet.
            shark.from = feet - dir * 2f + Vector3.down * 0.8f;
            shark.to = feet + dir * 2f + Vector3.down * 0.8f;
            shark.victim = new EnemyRef(victim);
            shark.damage = damage;
            shark.stats = stats;
            Build(go.transform);
            go.transform.position = shark.from;
            Fx.Ring(feet + Vector3.up * 0.05f, Ghost, 1.2f, 16, 0.35f);
            Sfx.Play(SfxId.Splash, 0.35f, 0.9f, 0.06f);
        }

        // A capsule body, dorsal fin, tail and five white teeth. Pure visuals; no collider.
        public static void Build(Transform t)
        {
            Transform pivot = ModelKit.Pivot(t, "Shark", Vector3.zero);
            ModelKit.Part(pivot, PrimitiveType.Capsule, Ghost, Vector3.zero, new Vector3(0.6f, 0.9f, 0.6f),
                          new Vector3(90f, 0f, 0f), true, "Body");
            ModelKit.MeshPart(pivot, Shapes.Wedge, Ghost, new Vector3(0f, 0.3f, 0f), new Vector3(0.08f, 0.5f, 0.5f),
                              new Vector3(0f, 90f, 0f), true, "Fin");
            ModelKit.MeshPart(pivot, Shapes.Wedge, Ghost, new Vector3(0f, 0f, -0.95f), new Vector3(0.08f, 0.6f, 0.4f),
                              new Vector3(0f, -90f, 0f), true, "Tail");
            for (int i = 0; i < 5; i++)
                ModelKit.Part(pivot, PrimitiveType.Cube, Color.white,
                              new Vector3((i - 2) * 0.07f, -0.08f, 0.82f), new Vector3(0.04f, 0.08f, 0.04f),
                              new Vector3(0f, 0f, 45f), true, "Tooth");
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A paused game (zero delta) freezes the pass and also skips the destroy.
            if (dt <= 0f) return;
            t += dt / 0.55f;                                  // 0.55 s per pass
            float u = Mathf.Clamp01(t);
            // The height bump peaks at 2.6 m scaled by the arc's shape, making the shark leap over
            // the target.
            Vector3 pos = Vector3.Lerp(from, to, u) + Vector3.up * ProcAnim.Bump(u) * 2.6f;
            // Samples a point 5% further along the path to aim the shark along its arc.
            Vector3 ahead = Vector3.Lerp(from, to, Mathf.Clamp01(u + 0.05f)) + Vector3.up * ProcAnim.Bump(Mathf.Clamp01(u + 0.05f)) * 2.6f;
            transform.position = pos;
            if ((ahead - pos).sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(ahead - pos);
            // The bite fires once, on the first frame the pass reaches halfway, however large dt
            // is.
            if (!bit && u >= 0.5f)
            {
                bit = true;
                if (victim.Valid)
                {
                    Enemy e = victim.Enemy;
                    // Damage is rolled at bite time, using the stats object captured at Strike.
                    float hit = stats.RollDamage(damage, out bool crit);
                    // The using scope covers only the Deal call below it.
                    using (Attunement.Begin(CarrierType.Summon))
                        // Dealt as a summon's hit, carrying the rolled crit.
                        EquipmentCombat.Deal(e, hit, crit, Vector3.up, EquipmentDamage.Other, this);
                    Bit?.Invoke(e, hit);
                    DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 0.8f), "CHOMP!", Ghost);
                }
                // The gulp plays even when the victim is gone.
                Sfx.Play(SfxId.Gulp, 0.3f, 1.5f);
            }
            // The pass ends after 0.55 s of accumulated time, with a splash at the exit point.
            if (t >= 1f)
            {
                Fx.Burst(FxKind.Debris, to + Vector3.up, NightFishermanKit.Water, 8, 3f, 0.06f, 0.5f);
                Destroy(gameObject);
            }
        }
    }
}
