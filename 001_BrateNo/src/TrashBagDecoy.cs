/*
 * A lure bag that bursts once, either when hits drain its health or when its lifetime runs out.
 * Spawn configures it and builds the sack model. Each frame, Update counts down its life, shakes
 * it after hits, squashes it and puffs stink. TakeHit lowers health and bursts it at full
 * strength, while expiry bursts it at half strength. Burst damages nearby enemies, plays effects,
 * raises Popped and destroys the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// A suspicious trash bag dropped on the ground as a lure. Zombies wander toward it and
    /// bonk it until it gets popped, at which point it bursts into damaging scrap and stink.
    /// It also bursts at half strength when its lifetime runs out.
    public class TrashBagDecoy : Lure
    {
        /// <summary>
        /// Arguments are the burst center, burstRadius and burstDamage scaled by strength.
        /// </summary>
        public static event Action<Vector3, float, float> Popped;

        private static readonly Color Bag = new Color(0.12f, 0.16f, 0.13f);
        private static readonly Color[] Garbage =
        {
            new Color(0.7f, 0.55f, 0.35f), new Color(0.75f, 0.76f, 0.8f),
            new Color(1f, 0.88f, 0.2f), new Color(0.4f, 0.8f, 0.3f),
        };

        private PlayerStats stats;
        private float health;
        private float life;
        private float burstDamage;
        private float burstRadius;
        private float wobble;
        private float size;
        private float stink;
        private Transform bag;

        public static TrashBagDecoy Spawn(Vector3 ground, PlayerStats stats, float health,
                                          float lifetime, float burstDamage, float burstRadius,
                                          float size)
        {
            var root = new GameObject("Trash Bag Decoy");
            root.transform.SetParent(World.Root, false);
            root.transform.position = ground;
            // Fields are set while the object is inactive and it is activated at the end, so
            // enable-time callbacks see health, radius and bag already assigned.
            root.SetActive(false);
            var d = root.AddComponent<TrashBagDecoy>();
            d.stats = stats;
            d.health = health;
            d.life = lifetime;
            d.burstDamage = burstDamage;
            d.burstRadius = burstRadius;
            d.size = size;
            // hitRadius scales with size: size 1.5 gives 1.05.
            d.radius = 11f;                 // zombies notice the stinking bag from afar
            d.hitRadius = 0.7f * size;
            d.bag = BuildBag(root.transform);
            d.bag.localScale = Vector3.one * size;
            root.SetActive(true);
            return d;
        }

        /// The bag model: a knotted sack with a warning tag. Origin at the ground point.
        public static Transform BuildBag(Transform parent)
        {
            var root = ModelKit.Pivot(parent, "Bag", Vector3.zero, default);
            ModelKit.Part(root, PrimitiveType.Sphere, Bag, new Vector3(0, 0.4f, 0), new Vector3(0.8f, 0.75f, 0.75f), default, false, "Sack");
            ModelKit.Part(root, PrimitiveType.Sphere, Bag, new Vector3(0, 0.82f, 0), new Vector3(0.18f, 0.16f, 0.18f), default, false, "Knot");
            ModelKit.Part(root, PrimitiveType.Cube, Bag, new Vector3(0.05f, 0.93f, 0), new Vector3(0.05f, 0.14f, 0.12f), new Vector3(0, 0, 25), false, "Tie");
            ModelKit.Part(root, PrimitiveType.Cube, new Color(1f, 0.3f, 0.2f), new Vector3(0, 0.45f, 0.37f), new Vector3(0.22f, 0.22f, 0.02f), new Vector3(0, 0, 45), false, "Do Not Open");
            return root;
        }

        public override void TakeHit(float damage)
        {
            health -= damage;
            // Shake restarts at full and decays at 3 per second, so it fades over a third of a
            // second.
            wobble = 1f;
            if (health <= 0f) Burst(1f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // With zero deltaTime, life, animation and stink all freeze.
            if (dt <= 0f) return;
            life -= dt;
            if (life <= 0f)
            {
                Burst(0.5f);
                return;
            }
            wobble = Mathf.MoveTowards(wobble, 0f, dt * 3f);
            // At wobble 1 the bag tilts up to 12 degrees on x and 7.2 on z.
            float shake = Mathf.Sin(Time.time * 40f) * 12f * wobble;
            bag.localRotation = Quaternion.Euler(shake, 0f, shake * 0.6f);
            float squash = 1f + 0.08f * Mathf.Sin(Time.time * 6f);
            // x and z grow by the same factor y shrinks, between 0.92 and 1.08, so the bag keeps
            // its rough volume.
            bag.localScale = new Vector3(size * squash, size / squash, size * squash);
            // stink starts at zero, so the first puff comes on the first frame, then one every 0.3
            // seconds.
            stink -= dt;
            if (stink <= 0f)
            {
                stink = 0.3f;
                Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.9f * size,
                    new Color(0.6f, 0.8f, 0.3f, 0.6f), 1, 0.6f, 0.35f, 1f, 0.1f);
            }
        }

        /// <summary>
        /// A single static list used by every decoy's query.
        /// </summary>
        private static readonly List<Enemy> buffer = new List<Enemy>();

        private void Burst(float strength)
        {
            // Burst runs once: after the first call the component is disabled, which also stops
            // Update.
            if (!enabled) return;
            enabled = false;
            Vector3 c = transform.position + Vector3.up * 0.4f;
            EnemyRegistry.Query(c, burstRadius, buffer, true);
            // The saved element context is disposed when the block ends.
            using (ElementContext.Saved g = Attunement.Begin(CarrierType.Mine))
            {
                foreach (Enemy e in buffer)
                {
                    if (!e.IsAlive) continue;
                    bool crit = false;
                    // With stats, damage is rolled from burstDamage times strength and may crit.
                    float d = stats != null ? stats.RollDamage(burstDamage * strength, out crit) : burstDamage;
                    Vector3 p = e.Position - c; p.y = 0f;
                    // Knockback points horizontally away from the center at 10 times strength. An
                    // enemy within 0.1 of the center gets a random direction.
                    EquipmentCombat.Deal(e, d, crit, (p.sqrMagnitude > 0.01f ? p.normalized : UnityEngine.Random.insideUnitSphere) * 10f * strength, EquipmentDamage.Other, this);
                }
            }
            for (int i = 0; i < Garbage.Length; i++)
                Fx.Burst(FxKind.Debris, c, Garbage[i], Mathf.RoundToInt(8f * strength) + 2,
                    6f * strength + 2f, 0.14f, 0.8f, 0.1f);
            Fx.Burst(FxKind.Puff, c, new Color(0.55f, 0.75f, 0.3f), 16, 4f, 0.7f, 0.7f, 0.1f);
            Fx.Ring(c, new Color(0.6f, 0.8f, 0.35f), burstRadius * 0.6f, 24, 0.4f);
            Sfx.Play(SfxId.Poof, 0.8f, 0.7f, 0.06f);
            Sfx.Play(SfxId.Bonk, 0.5f, 0.8f, 0.06f);
            // The popup text shows whether the bag was popped or expired.
            DamagePopups.Spawn(c + Vector3.up * 1.2f, strength >= 1f ? "GARBAGE DAY!" : "*splorch*",
                new Color(0.6f, 1f, 0.4f), 1.2f);
            // Listeners are notified before the object is destroyed.
            Popped?.Invoke(c, burstRadius, burstDamage * strength);
            Destroy(gameObject);
        }
    }
}
