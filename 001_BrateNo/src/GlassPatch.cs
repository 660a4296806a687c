using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A Broken Glass patch of shards on the floor. Each tick it slimes, wets
    // and damages the grounded enemies within its radius. Flying enemies are
    // left alone. It ends when its countdown runs out.
    public class GlassPatch : MonoBehaviour
    {
        // How long each tick's slime and wet last.
        public const float SoakSeconds = 1.5f;
        // Every enabled patch.
        public static readonly List<GlassPatch> Active = new List<GlassPatch>();
        /// <summary>
        /// Init scatters all 8 shards again each time the patch is used.
        /// </summary>
        const int Shards = 8;
        const float Tick = 0.35f;   // seconds between damage ticks
        static readonly Color[] ShardColors =
        {
            new Color(0.75f, 0.5f, 0.2f),    // amber
            new Color(0.5f, 0.85f, 0.45f),   // green
            new Color(0.9f, 0.95f, 1f),      // frosted white
        };
        static readonly List<Enemy> buffer = new List<Enemy>();

        // Clear the live list between Play Mode sessions.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Active.Clear(); }

        readonly Transform[] shards = new Transform[Shards];

        /// <summary>
        /// maxLife is only ever raised, by TopUp.
        /// </summary>
        float radius, life, maxLife, tickTimer, damage;
        bool welcomeUsed;   // the one-time entry bonus has been used
        PlayerStats stats;
        System.Action<GlassPatch> release;

        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        public float Radius { get { return radius; } }
        // How long the patch still lasts (the last stretch of life crumbles it).
        public float Remaining { get { return life; } }
        // Whether p lies within the patch's radius and near its height.
        public bool Covers(Vector3 p)
        {
            var d = p - transform.position;
            // SoakSeconds, 1.5, also sets the vertical reach here, so a point counts when it is
            // within 1.5 above or below the patch.
            return Mathf.Abs(d.y) < SoakSeconds && d.x * d.x + d.z * d.z < radius * radius;
        }

        // Extend the patch's life and undo any crumbling.
        public void TopUp(float seconds)
        {
            life += seconds;
            maxLife = Mathf.Max(maxLife, life);
            // Resets the crumble scale, so a patch topped up in its last 0.3 s stands back at full
            // height.
            transform.localScale = Vector3.one;
        }

        // Built once per pooled object: the shard set.
        public static GlassPatch Create()
        {
            var go = new GameObject("Broken Glass");
            go.transform.SetParent(World.Root, false);
            var patch = go.AddComponent<GlassPatch>();
            for (int i = 0; i < Shards; i++)
                patch.shards[i] = ModelKit.Part(go.transform, PrimitiveType.Cube, ShardColors[i % ShardColors.Length],
                    Vector3.zero, Vector3.one, default, true, "Shard");
            go.SetActive(false);
            return patch;
        }

        // Item 28 widens the patch by a fifth per stack and cuts its damage.
        // The shards are scattered anew over the radius.
        public void Init(Vector3 position, float radius, float duration, float damage, PlayerStats stats, System.Action<GlassPatch> release)
        {
            transform.position = position + Vector3.up * 0.03f;
            transform.localScale = Vector3.one;
            // Stacks of 28 add a fifth each: 3 stacks turn radius 2 into 2 × 1.6 = 3.2.
            radius *= 1f + 0.2f * EquipmentCombat.Stacks(28);
            damage *= EquipmentCombat.Has(28) ? 0.8f : 1f;
            welcomeUsed = false;
            // Lit and Live are cleared so settings from the patch's last use do not carry over.
            Lit = Live = false;
            this.radius = radius; life = maxLife = duration; this.damage = damage; this.stats = stats; this.release = release;
            // The first tick comes one Tick (0.35 s) after Init, not at once.
            tickTimer = Tick;
            for (int s = 0; s < Shards; s++)
            {
                var c = Random.insideUnitCircle * radius;
                shards[s].localPosition = new Vector3(c.x, 0f, c.y);
                shards[s].localRotation = Quaternion.Euler(0, Random.Range(0f, 360f), Random.Range(-15f, 15f));
                shards[s].localScale = new Vector3(Random.Range(0.12f, 0.28f), 0.03f, Random.Range(0.06f, 0.14f));
            }
        }

        public bool Lit;   // when set, enemies on the patch are not wetted
        public bool Live;

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            life -= dt;
            // The release runs at once and the tick is skipped, so a patch never deals damage in
            // the frame it ends.
            if (life <= 0f) { release?.Invoke(this); return; }
            // Height shrinks linearly over the last 0.3 s: with 0.15 s left it is at half height.
            if (life < 0.3f) transform.localScale = new Vector3(1, life / 0.3f, 1);   // crumble out
            tickTimer -= dt;
            if (tickTimer > 0f) return;
            tickTimer = Tick;
            EnemyRegistry.Query(transform.position, radius, buffer, true);
            foreach (var enemy in buffer)
            {
                if (!enemy.IsAlive || enemy.Definition.flying) continue;
                enemy.AddSlimed(SoakSeconds);   // re-armed each tick
                if (!Lit)
                    enemy.AddWet(SoakSeconds);
                // Applying slime or wet may kill the enemy, so it is checked again before damage
                // is rolled.
                if (!enemy.IsAlive) continue;
                var d = stats.RollDamage(damage, out bool crit);
                // Only the first damaged enemy of this patch gets the bonus of 15 per stack of 27,
                // and only once for the patch's whole life.
                if (!welcomeUsed && EquipmentCombat.Has(27))
                {
                    welcomeUsed = true;
                    d += 15f * EquipmentCombat.Stacks(27);
                    EquipmentCombat.Inventory.Pulse(27);
                }
                // The using block restores the element context after the damage is dealt, even if
                // Deal throws.
                using (ElementContext.Saved _ = Attunement.Begin(CarrierType.Ground))
                    EquipmentCombat.Deal(enemy, d, crit, Vector3.zero, EquipmentDamage.Ground, this);
            }
        }
    }
}
