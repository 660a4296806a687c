using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Data-driven projectile: flies straight (or homes), damages the enemies it passes through
    /// until its pierces run out, and carries its weapon's element and equipment attack with it,
    /// so it doesn't matter which weapon spawned it.
    /// </summary>
    public class Projectile : MonoBehaviour
    {
        const int AutoloaderStaple = 16;

        Vector3 velocity;
        float damage;
        float life;
        float radius;
        float knockback;
        int pierceLeft;
        bool equipmentPierce;
        EquipmentAttack equipmentAttack;
        Element element;
        CarrierType carrier;
        bool homing;
        Enemy seekTarget;
        int seekPhase;
        static int seekCounter;
        /// <summary>
        /// This static hands the current projectile to the shared predicate, so the predicate is
        /// only valid during the Nearest call.
        /// </summary>
        static Projectile seeker;
        readonly HashSet<Enemy> alreadyHit = new HashSet<Enemy>();
        PlayerStats stats;
        System.Action<Projectile> release;

        /// <summary>Turns homing on or off: a homing projectile steers toward the nearest live enemy it has not hit yet.</summary>
        public void SetHoming(bool on) => homing = on;

        readonly static System.Predicate<Enemy> NotHitYet = e => !seeker.alreadyHit.Contains(e);

        void Seek(float dt)
        {
            // Retargets when the target is lost or dies, and also every eighth frame, with
            // seekPhase spreading projectiles across frames.
            if (seekTarget == null || !seekTarget.IsAlive || (Time.frameCount + seekPhase) % 8 == 0)
            {
                seeker = this;
                // Searches 3.5 units ahead along the flight within a radius of 7, which favours
                // targets in front.
                seekTarget = AreaHits.Nearest(transform.position + velocity.normalized * 3.5f, 7f, NotHitYet);
                seeker = null;
            }
            if (seekTarget == null) return;
            var toward = seekTarget.Position - transform.position;
            if (toward.sqrMagnitude < 0.01f) return;
            var speed = velocity.magnitude;
            // About 220 degrees per second of turn, keeping speed unchanged.
            velocity = Vector3.RotateTowards(velocity, toward.normalized * speed, 3.8397243f * dt, 0f);
            transform.rotation = Quaternion.LookRotation(velocity);
        }

        /// <summary>Damage and crit verdict of the most recent strike.</summary>
        public float LastHitDamage { get; private set; }
        public bool LastHitCrit { get; private set; }
        public Element Element => element;

        /// <summary>Builds a glowing, non-physical projectile object (not yet flying).</summary>
        public static Projectile Create(string name, PrimitiveType shape, Color color, Vector3 scale)
        {
            var go = Prims.Make(shape, color, World.Root, name, keepCollider: false, glow: true);
            go.transform.localScale = scale;
            go.SetActive(false);
            return go.AddComponent<Projectile>();
        }

        /// <summary>Extra pierces for stacked staples: one per stack up to three, then one for every two more.</summary>
        public static int StaplePierce(int copies) => copies > 3 ? 3 + (copies - 3) / 2 : Mathf.Max(0, copies);

        public void Launch(Vector3 position, Vector3 direction, float speed, float damage,
                           int pierce, float lifetime, float knockback, PlayerStats stats,
                           System.Action<Projectile> release, Element element = Element.None)
        {
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
            velocity = direction.normalized * speed;
            this.damage = damage;
            equipmentAttack = EquipmentCombat.Current;
            // Staple pierce applies only when the shot carries an equipment attack.
            var split = equipmentAttack.Multiplier > 0f && EquipmentCombat.Has(AutoloaderStaple);
            equipmentPierce = split;
            this.element = element != Element.None ? element : ElementContext.Current;
            carrier = ElementContext.Carrier;
            // Every shot hits at least one enemy.
            pierceLeft = Mathf.Max(1, pierce) + (split ? StaplePierce(EquipmentCombat.Stacks(AutoloaderStaple)) : 0);
            life = lifetime * SigilEffects.ProjectileRange * (stats != null ? Mathf.Max(0.1f, stats.Get(StatType.Duration)) : 1f);
            homing = SigilEffects.ProjectilesHome;
            seekTarget = null;
            // Masking to 0..7 keeps the phase in range even after the counter overflows.
            seekPhase = seekCounter++ & 7;
            this.knockback = knockback;
            this.stats = stats;
            this.release = release;
            radius = Mathf.Max(transform.localScale.x, transform.localScale.y) * 0.5f;
            // Pooled projectiles are reused, so per-flight state is reset here.
            alreadyHit.Clear();
            HitCallback = null;
        }

        /// <summary>Fires for the damage this shot dealt - see Weapon.Hit.</summary>
        public System.Action<Projectile, Enemy> HitCallback;

        /// <summary>
        /// Moves the shot, then strikes every enemy its path crossed this frame in travel order,
        /// each at the point where the path met it, until the pierces run out.
        /// </summary>
        void Update()
        {
            using (AttackFx.Begin())
                Tick();
        }

        void Tick()
        {
            var dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (homing) Seek(dt);
            var from = transform.position;
            transform.position += velocity * dt;
            life -= dt;
            // A shot that runs out of life this frame is released before it sweeps.
            if (life <= 0f) { release?.Invoke(this); return; }
            var to = transform.position;
            var delta = to - from;
            Sweep(from, delta);
            for (var i = 0; i < lineHit.Count; i++)
            {
                var enemy = lineHit[i];
                // Each enemy is struck once per flight, even if it is crossed again.
                if (!enemy.IsAlive || !alreadyHit.Add(enemy)) continue;
                // Moves the shot to the contact point so effects and the callback see where it
                // hit.
                transform.position = from + delta * lineAlong[i];
                var isCrit = false;
                var finalDamage = stats != null ? stats.RollDamage(damage, out isCrit) : damage;
                using (ElementContext.Set(element, carrier))
                    enemy.TakeDamage(finalDamage, isCrit, velocity.normalized * knockback,
                        equipmentAttack.Multiplier > 0f ? EquipmentDamage.Signature : EquipmentDamage.Other,
                        equipmentAttack, transform.position);
                // The first hit of a stapled shot drops later hits to 75%.
                if (equipmentPierce && alreadyHit.Count == 1) damage *= 0.75f;
                LastHitDamage = finalDamage; LastHitCrit = isCrit;
                HitCallback?.Invoke(this, enemy);
                if (--pierceLeft <= 0) { release?.Invoke(this); return; }
            }
            transform.position = to;
        }

        /// <summary>Enemies the segment passes within reach of, with how far along it each is met, in travel order.</summary>
        readonly static List<Enemy> buffer = new List<Enemy>(), lineHit = new List<Enemy>();
        readonly static List<float> lineAlong = new List<float>();
        void Sweep(Vector3 from, Vector3 delta)
        {
            var squared = delta.sqrMagnitude;
            // The query sphere covers the whole segment plus the shot radius; it is then refined
            // per enemy.
            EnemyRegistry.Query(from + delta * 0.5f, radius + Mathf.Sqrt(squared) * 0.5f, buffer, false);
            lineHit.Clear(); lineAlong.Clear();
            foreach (var enemy in buffer)
            {
                var point = enemy.Position;
                // A zero-length step tests against the end point.
                var along = squared > 1e-8f ? Mathf.Clamp01(Vector3.Dot(point - from, delta) / squared) : 1f;
                var reach = radius + enemy.Radius;
                if ((point - (from + delta * along)).sqrMagnitude > reach * reach) continue;
                var at = lineAlong.Count;
                while (at > 0 && lineAlong[at - 1] > along) at--;
                lineHit.Insert(at, enemy);
                lineAlong.Insert(at, along);
            }
        }
    }
}
