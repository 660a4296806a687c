/*
 * Summons a balloon dog that lives for a limited time, chases nearby enemies, bites them and pops
 * with an area hit when its time runs out. Spawn creates the object under World.Root, stores the
 * kit and color, sets the lifetime and calls Build, which fills the body and legs pivots that
 * Update animates. Each frame, Update first checks that the kit and player still exist, then
 * counts down the lifetime. It then picks a target, moves and hops toward it, and bites on a
 * cooldown. MakeElite raises one multiplier that scales both the bite and the pop.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A balloon dog summon: hops along the ground after nearby grounded enemies and bites them.
    /// Pops with a small damaging burst when its time is up.
    /// The body is built separately so others can reuse it.
    /// </summary>
    public class BalloonAnimal : MonoBehaviour
    {
        BirthdayClownKit kit;
        Transform body, legs;
        Color color;
        Enemy target;
        float life;
        float retarget;
        float bite;
        float hop;
        float power = 1f;

        /// <summary>Elite summons pop and bite harder and are twice as large.</summary>
        public bool Elite { get; private set; }

        /// <summary>Makes this summon elite. Idempotent.</summary>
        public void MakeElite()
        {
            if (Elite) return;
            Elite = true;
            // Power multiplies both the pop and the bite damage, so with PopDamage 10 an elite pop
            // deals 10 × 0.6 × 2 = 12.
            power = 2f;
            transform.localScale = Vector3.one * 2f;
        }

        public static BalloonAnimal Spawn(BirthdayClownKit kit, Vector3 ground, Color color)
        {
            var go = new GameObject("Balloon Dog");
            go.transform.SetParent(World.Root, false);
            go.transform.position = ground;
            var animal = go.AddComponent<BalloonAnimal>();
            animal.kit = kit;
            animal.color = color;
            // The base of six seconds is scaled by the capstone factor, so a factor of 1.5 gives
            // nine seconds.
            animal.life = 6f * Capstones.SummonLife;
            Build(go.transform, color, out animal.body, out animal.legs);
            return animal;
        }

        /// <summary>The two-piece balloon dog — public so other mods build their own creatures more easily.</summary>
        public static void Build(Transform t, Color c, out Transform body, out Transform legs)
        {
            // The body pivot sits 0.5 up, and Update's bounce uses this same 0.5 as its base
            // height.
            body = ModelKit.Pivot(t, "Body", new Vector3(0f, 0.5f, 0f));
            ModelKit.Part(body, PrimitiveType.Sphere, c, Vector3.zero, new Vector3(0.22f, 0.25f, 0.22f), new Vector3(90f, 0f, 0f), flat: true, name: "Body");
            ModelKit.Part(body, PrimitiveType.Sphere, c, new Vector3(0f, 0.22f, 0.26f), new Vector3(0.2f, 0.14f, 0.2f), flat: false, name: "Neck");
            ModelKit.Part(body, PrimitiveType.Sphere, c, new Vector3(0f, 0.32f, 0.38f), new Vector3(0.16f, 0.14f, 0.16f), new Vector3(90f, 0f, 0f), flat: true, name: "Snout");
            ModelKit.Part(body, PrimitiveType.Sphere, c, new Vector3(-0.1f, 0.42f, 0.24f), new Vector3(0.1f, 0.1f, 0.1f), new Vector3(0f, 0f, 30f), flat: false, name: "Ear");
            ModelKit.Part(body, PrimitiveType.Sphere, c, new Vector3(0.1f, 0.42f, 0.24f), new Vector3(0.1f, 0.1f, 0.1f), new Vector3(0f, 0f, -30f), flat: false, name: "Ear");
            ModelKit.Part(body, PrimitiveType.Sphere, c, new Vector3(0f, 0.14f, -0.3f), new Vector3(0.09f, 0.12f, 0.09f), new Vector3(-40f, 0f, 0f), flat: false, name: "Tail");
            legs = ModelKit.Pivot(t, "Legs", new Vector3(0f, 0.25f, 0f));
            for (int i = 0; i < 4; i++)
            {
                // Even indices go left and the first two go front, giving front-left, front-right,
                // back-left and back-right legs.
                float x = i % 2 == 0 ? -0.1f : 0.1f, z = i < 2 ? 0.16f : -0.16f;
                ModelKit.Part(legs, PrimitiveType.Sphere, c, new Vector3(x, 0f, z), new Vector3(0.1f, 0.13f, 0.1f), name: "Leg");
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // With no frame time, as when the game is paused, the lifetime and all timers stay
            // frozen.
            if (dt <= 0f) return;
            var player = Player.Instance;
            if (kit == null || player == null)
            {
                // Nothing left to serve once the kit or the player is gone.
                Destroy(gameObject);
                return;
            }
            life -= dt;
            if (life <= 0f)
            {
                // The using block covers only the damage call, so it runs under the Summon
                // carrier.
                using (Attunement.Begin(CarrierType.Summon))
                    AreaHits.Damage(kit.PlayerStats, transform.position + Vector3.up * 0.5f, kit.PopRadius * 0.7f,
                        kit.PopDamage * 0.6f * power, 6f, null, false, EquipmentDamage.Summon, this);
                Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.5f, color, 12, 5f, 0.08f, 0.7f, 0.1f);
                Sfx.Play(SfxId.Pop, 0.5f, 0.8f, 0.06f);
                Destroy(gameObject);
                return;
            }

            retarget -= dt;
            // The timer forces a fresh search every 0.3 seconds, so a living target can still be
            // swapped for a better one.
            if (retarget <= 0f || target == null || !target.IsAlive)
            {
                retarget = 0.3f;
                // Preferred summon target first, then the nearest grounded enemy.
                target = EquipmentCombat.SummonTarget(transform.position, 12f)
                         ?? AreaHits.Nearest(transform.position, 12f, e => !e.Definition.flying);
            }
            Vector3 pos = transform.position;
            // Without a target it heads for a point one unit below the player, and zeroing y keeps
            // the chase horizontal.
            Vector3 to = (target != null ? target.FeetPosition : player.Position + Vector3.down) - pos;
            to.y = 0f;
            // It stops at the target's radius plus 0.4, so an enemy with radius 0.6 is bitten from
            // 1.0 away, or from 1.5 away around the player.
            float standoff = target != null ? target.Radius + 0.4f : 1.5f;
            bool running = to.magnitude > standoff;
            if (running)
            {
                pos += to.normalized * 8.5f * dt;
                // An easing factor of 1 − e^(−10·dt) turns at the same rate at any frame rate; at
                // 60 fps each frame covers about 15% of the remaining turn.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), 1f - Mathf.Exp(-10f * dt));
            }
            // The ground probe starts one unit above the current height, and the dog's height
            // eases toward the ground by at most 10 units per second. If no ground is found, the
            // height is kept.
            if (World.TryGround(pos, pos.y + 1f, out float ground)) pos.y = Mathf.MoveTowards(pos.y, ground, 10f * dt);
            transform.position = pos;

            // The absolute sine repeats every π, so running at 12 per second bounces about every
            // 0.26 seconds.
            hop += dt * (running ? 12f : 4f);
            body.localPosition = new Vector3(0f, 0.5f + Mathf.Abs(Mathf.Sin(hop)) * (running ? 0.25f : 0.05f), 0f);
            body.localRotation = Quaternion.Euler(Mathf.Cos(hop) * (running ? 12f : 3f), 0f, Mathf.Sin(hop * 2f) * 5f);
            legs.localScale = new Vector3(1f, 1f - Mathf.Abs(Mathf.Sin(hop)) * 0.3f, 1f);

            bite -= dt;
            // The cooldown keeps ticking while running, so a dog that arrives after a long chase
            // bites at once.
            if (target != null && !running && bite <= 0f)
            {
                bite = 0.5f;
                float atk = kit.PlayerStats.RollDamage(kit.AnimalDamage * power, out bool crit);
                using (Attunement.Begin(CarrierType.Summon))
                    EquipmentCombat.Deal(target, atk, crit, transform.forward * 3f, EquipmentDamage.Summon, this);
                Sfx.Play(SfxId.Squeak, 0.25f, 1.8f, 0.06f);
            }
        }
    }
}
