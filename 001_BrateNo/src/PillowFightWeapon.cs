/*
 * A Weapon whose TryFire gives up when no enemy is within Radius. Otherwise it calls
 * AreaHits.Damage once per swing and stores each swing's damage in a field that the cached OnSmack
 * callback reads. An InsomniacKit found among the parents scales damage and radius by its feathers
 * rank. It also adds the paralysis slow, queues an echo, bursts feathers and alternates the swing
 * animation.
 */
using UnityEngine;

namespace BrateNo
{
    /// A periodic pillow swing that damages every enemy within reach of the owner.
    public class PillowFightWeapon : Weapon
    {
        private InsomniacKit kit;
        private System.Action<Enemy> onSmack;
        /// <summary>
        /// OnSmack reads this, so it must be set before each AreaHits.Damage call.
        /// </summary>
        private float smackDamage;
        private bool overhead;
        private int Feathers => kit != null ? kit.Rank("feathers") : 0;
        /// <summary>
        /// Level 1 waits 0.95 s; level 6 waits 0.75 s.
        /// </summary>
        protected override float BaseCooldown => 0.95f - 0.04f * (Level - 1);

        /// <summary>
        /// Level 3 with 2 feathers: (11 + 6.4) × 1.7 ≈ 29.6.
        /// </summary>
        public float Damage => (11f + 3.2f * (Level - 1)) * (1f + 0.35f * Feathers);
        public float Radius => 2.7f * AreaMultiplier * (1f + 0.2f * Feathers) * (1f + 0.03f * (Level - 1));
        public override string NextLevelDescription => "+3.2 damage, bigger and faster smacks";

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<InsomniacKit>();
            onSmack = OnSmack; // cached: no per-swing delegate allocation
        }

        private void OnSmack(Enemy e)
        {
            if (kit != null && kit.Paralysis) e.Slow(0.25f, 0.8f); // paralysis slows the target
            RaiseHit(e, smackDamage, false);
        }

        protected override bool TryFire()
        {
            Vector3 at = Owner.position;
            float r = Radius;
            // With no enemy in reach there is no swing, no effects and no sound.
            if (AreaHits.Nearest(at, r) == null) return false;
            // Each extra projectile slot is another smack; smacks after the first deal half damage.
            int swings = 1 + ExtraProjectiles;
            float full = Damage;
            for (int i = 0; i < swings; i++)
            {
                // Two extra projectiles give three swings at full, half and half damage.
                smackDamage = full * (i == 0 ? 1f : 0.5f);
                AreaHits.Damage(Stats, at, r, smackDamage, knockback: 5f, onHit: onSmack, equipmentKind: EquipmentDamage.Signature, equipmentSource: this);
            }
            if (kit != null)
            {
                // The echo receives the full, unhalved damage.
                kit.QueueEcho(at, r, full);
                // Overhead and sideways swings alternate per attack.
                CharacterRig rig = kit.ModelRig;
                Vector3 pillow = rig != null ? rig.PointPosition("Pillow") : at;
                Fx.Burst(FxKind.Debris, pillow, InsomniacKit.Feather, 10 + 4 * Feathers, 3.5f, 0.07f, 0.9f, 0.3f);
                if (kit.ModelAnimator != null)
                {
                    Enemy near = AreaHits.Nearest(at, r);
                    // Flips only when an animator exists, so the alternation skips attacks without
                    // one.
                    overhead = !overhead;
                    kit.ModelAnimator.PlayAttack(
                        overhead ? ArmMoves.PillowOverhead : ArmMoves.PillowSide,
                        true, near != null ? near.Position - at : Owner.forward, VolleyInterval);
                }
            }
            Fx.Ring(at + Vector3.down * 0.85f, new Color(0.9f, 0.9f, 1f, 0.7f), r * 0.8f);
            Sfx.Play(SfxId.Whoosh, 0.35f, .65f);
            Sfx.Play(SfxId.Thwack, 0.3f, .6f);
            return true;
        }
    }
}
