using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The hauled junk, cast at the nearest enemies, with fire, zap, stink
    /// and a buzzing swarm tacked on by their levels. Level 3 and 6 buy an extra
    /// bounce; level 5 buys a second piece of trash.</summary>
    public class JunkWeapon : Weapon
    {
        public float range = 20f;
        public float speed = 18f;

        /// <summary>Levels of the magic every cast carries: fire, zap, stink and the flock.</summary>
        public int FireLevel, ZapLevel, StinkLevel, FlockLevel;

        /// <summary>Share of the hold after which the staff flares.</summary>
        private const float FlareShare = 0.6f;

        /// <summary>
        /// Fraction of the stir move's own release time after which the flock is stirred.
        /// </summary>
        private const float StirAt = 0.3f;

        private float flareAt;
        private float stirAt;
        private bool flareFire, flareHex;

        /// <summary>A lit or hexed cast gets the flourish; with a flock the staff
        /// stirs, otherwise it jabs.</summary>
        private ArmMove CastMove(bool flourish)
        {
            // Flourish wins over stir and jab whenever the cast is lit or hexed.
            if (!flourish) return FlockLevel <= 0 ? ArmMoves.StaffJab : ArmMoves.StaffStir;
            return ArmMoves.StaffFlourish;
        }

        private void Dress(JunkBolt junk, bool fused, bool hexed)
        {
            // Levelled fire wins; otherwise BurningJunk or a popped fuse gives fire level 1.
            int fire = FireLevel > 0 ? FireLevel : BurningJunk || fused ? 1 : 0;
            if (fire > 0) junk.Burn(fire, fused);
            // A hexed piece crackles at least at level 1 even with no zap levels.
            if (ZapLevel > 0 || hexed) junk.Crackle(Mathf.Max(1, ZapLevel), hexed);
            if (StinkLevel > 0) junk.Stink(StinkLevel);
            if (FlockLevel > 0) junk.Orbit(FlockLevel);
        }

        /// <summary>The beats for a cast that is flaring or stirring: the glow
        /// lands part-way through the hold, the flock stirs before it. A cast with
        /// no release window gets the glow on the spot.</summary>
        private void CastBeats(ArmMove move, bool fire, bool hex, float release)
        {
            if (fire || hex)
            {
                flareFire = fire;
                flareHex = hex;
                // A near-zero hold has no time to wait out, so the flare plays right away.
                if (release <= 0.01f)
                    using (AttackFx.Begin()) Flare();
                else flareAt = Time.time + release * FlareShare;
            }
            if (move == ArmMoves.StaffStir && release > 0.01f)
                stirAt = Time.time + (StirAt * release) / move.Release;
        }

        protected override void Update()
        {
            base.Update();
            // Zero means nothing is scheduled; clearing before the effect makes each beat fire
            // once.
            if (flareAt > 0f && Time.time >= flareAt)
            {
                flareAt = 0f;
                using (AttackFx.Begin()) Flare();
            }
            if (stirAt > 0f && Time.time >= stirAt)
            {
                stirAt = 0f;
                if (kit != null) kit.StirFlock();
            }
        }

        private void Flare()
        {
            CharacterRig rig = kit != null ? kit.ModelRig : null;
            Vector3 tip = rig != null && rig.StaffTip != null ? rig.StaffTip.position : Owner.position + Vector3.up;
            if (flareFire)
            {
                JunkLooks.TorchFlare(tip, FireLevel);
                if (kit != null) kit.FlareStar();
            }
            if (flareHex)
                JunkLooks.HexFlare(tip, rig != null && rig.HandL != null ? rig.HandL.position : Owner.position, ZapLevel);
        }

        private int Recycling => kit != null ? kit.Rank("recycling") : 0;
        private int BounceRank => kit != null ? kit.Rank("bounce") : 0;

        /// <summary>
        /// 1.15 s at level 1, 0.05 s less per level, e.g. 0.9 s at level 6.
        /// </summary>
        protected override float BaseCooldown => 1.15f - 0.05f * (Level - 1);
        /// <summary>
        /// Each recycling rank costs 8% damage, e.g. level 3 with rank 2 gives 18 × 0.84 = 15.12.
        /// </summary>
        private float Damage => (11f + 3.5f * (Level - 1)) * (1f - 0.08f * Recycling);
        /// <summary>
        /// Level 1 starts with 2 bounces; levels 3 and 6 add one each.
        /// </summary>
        private int Bounces => 2 + (Level >= 3 ? 1 : 0) + (Level >= 6 ? 1 : 0) + BounceRank + SigilEffects.CarrierHitBonus;
        private int Count => 1 + (Level >= 5 ? 1 : 0) + ExtraProjectiles;
        public override bool UsesProjectileSpeed => true;

        public override string NextLevelDescription => (Level + 1) switch
        {
            3 => "+1 bounce, +3.5 damage",
            6 => "+1 bounce, +3.5 damage",
            5 => "+1 piece of junk, +3.5 damage",
            _ => "+3.5 damage, faster casting",
        };

        /// <summary>
        /// Static and shared by every instance; refilled by each cast before it is read.
        /// </summary>
        private static readonly List<Enemy> targets = new List<Enemy>();
        private TrashWizardKit kit;
        private ComponentPool<JunkBolt> pool;

        /// <summary>With BurningJunk every piece is alight; the fuses, when set and
        /// ready, light or hex the first piece of a cast.</summary>
        public bool BurningJunk;
        public Func<bool> LightFuse, HexFuse;

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<TrashWizardKit>();
            pool = new ComponentPool<JunkBolt>(JunkBolt.Create);
        }

        protected override bool TryFire()
        {
            // Fewer enemies than Count may come back; the loop below wraps around them.
            EnemyRegistry.GetNearest(Owner.position, range, Count, targets);
            if (targets.Count == 0) return false;

            CharacterRig rig = kit != null ? kit.ModelRig : null;
            Transform tip = rig != null ? rig.StaffTip : null;
            Vector3 from = tip != null ? tip.position : Owner.position + Vector3.up;

            /* a fuse that is ready to pop gets lit / hexed with this cast */
            bool fire = LightFuse != null && LightFuse();
            // Evaluated every cast, since a ready fuse may be consumed by this call.
            bool hex = HexFuse != null && HexFuse();

            /* a lit or hexed cast gets the staff flourish, its junk held at the tip */
            ArmMove move = CastMove(fire || hex);
            float hold = kit != null && kit.ModelAnimator != null
                ? kit.ModelAnimator.PlayAttack(move, true, targets[0].Position - Owner.position, VolleyInterval)
                : 0f;
            // The junk is held at the tip only when a flourish actually plays with a usable hold.
            bool flourish = move == ArmMoves.StaffFlourish && tip != null && hold > 0.01f;

            for (int i = 0; i < Count; i++)
            {
                // With fewer targets than pieces, extra pieces double up, e.g. 3 pieces on 2
                // targets hit 0, 1, 0.
                Enemy target = targets[i % targets.Count];
                JunkBolt junk = pool.Get();
                junk.Launch(from, target, speed * Stats.Get(StatType.ProjectileSpeed), Damage, Bounces, Stats, pool.Release);
                /* with BurningJunk every piece is on fire; otherwise only the
                 * first piece lights up, when the fuse pops */
                if (BurningJunk || (fire && i == 0)) junk.Ignite(fire && i == 0);
                if (hex && i == 0) junk.Hex();
                Dress(junk, fire && i == 0, hex && i == 0);
                if (flourish) junk.HoldOn(tip, hold, i);
            }

            // Scheduled after launch so beats use this cast's hold time.
            CastBeats(move, fire, hex, hold);
            Sfx.Play(SfxId.Whoosh, 0.25f, 1.5f, 0.06f);
            return true;
        }
    }
}
