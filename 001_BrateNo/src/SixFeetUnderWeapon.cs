using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Six Feet Under: a shovel swing that hits every enemy in a cone in front of the owner and throws dirt where the blade comes down. Every second swing, and from level 6 every swing, has the kit dig a grave there.
    /// </summary>
    public class SixFeetUnderWeapon : Weapon
    {
        GraveDiggerKit kit;
        int swings;

        int Heavier => kit != null ? kit.Rank("shovel") : 0;
        /// <summary>
        /// Example: level 1 with no shovel ranks gives 1.35 seconds; every rank in shovel makes it
        /// 10% slower.
        /// </summary>
        protected override float BaseCooldown => (1.35f - 0.05f * (Level - 1)) * (1f + 0.1f * Heavier);
        float Damage => (16f + 4.5f * (Level - 1)) * (1f + 0.35f * Heavier);
        float Reach => 2.7f * (1f + 0.2f * Heavier) * AreaMultiplier;
        int DigEvery => Level < 6 ? 2 : 1;   // every other swing below level 6, every swing from there

        /// <summary>Where the last swing's blade came down.</summary>
        public Vector3 LastBlade { get; private set; }

        public override string NextLevelDescription => Level + 1 == 6 ? "Every swing digs a grave, +4.5 damage" : "+4.5 damage, faster swings";

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<GraveDiggerKit>();
        }

        protected override bool TryFire()
        {
            float radius = Reach;
            // The seed only picks the swing direction, and it is searched one unit past reach so a
            // swing can start just before an enemy arrives.
            var seed = AreaHits.Nearest(Owner.position, radius + 1f, null);
            if (seed == null) return false;
            var dir = Flat(seed.Position - Owner.position);
            if (dir == Vector3.zero) dir = Owner.forward;
            var owner = Owner.position;
            int extra = ExtraProjectiles;
            AreaHits.ForEach(owner, radius, e =>
            {
                var d = e.Position - owner;
                d.y = 0f;
                // The cone widens by 10 degrees per extra projectile.
                if (d.sqrMagnitude > 0.5f && Vector3.Angle(dir, d) > 65f + 10f * extra) return;
                DealDamage(e, Damage, dir * 7f + Vector3.up);
            }, false);
            // The blade lands 0.9 below the owner and at 65% of reach along the swing direction.
            var blade = owner + Vector3.down * 0.9f + dir * radius * 0.65f;
            LastBlade = blade;
            Fx.Burst(FxKind.Debris, blade + Vector3.up * 0.2f, GraveDiggerKit.Dirt, 10, 4f, 0.1f, 0.6f, 0.3f);
            Sfx.Play(SfxId.Thwack, 0.4f, 0.65f, 0.06f);
            if (kit != null)
            {
                // Swings are only counted when a kit exists. From level 6, DigEvery is 1 and every
                // swing digs.
                bool digs = ++swings % DigEvery == 0;
                if (digs)
                {
                    kit.Dig(blade);
                }
                // The swing plays whether or not this one digs.
                if (kit.ModelAnimator != null)
                {
                    kit.PlaySwing(digs ? ArmMoves.ShovelDig : ArmMoves.ShovelChop, dir, VolleyInterval);
                    kit.ModelAnimator.Stomp(0.45f);
                }
            }
            return true;
        }
    }
}
