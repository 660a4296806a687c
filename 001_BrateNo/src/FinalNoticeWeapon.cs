/*
 * Fires a volley of pooled grappling hooks at nearby enemies and applies each bite when a hook
 * catches. TryFire gathers up to six enemies in range and sorts them by max health. It may take
 * the one-at-a-time lit and charged latches through LightFuse and LiveFuse, then launches Hooks
 * hooks, and Send records each in outHooks and dresses it with the four element levels. A hook
 * calls back into OnHooked when it latches and into Home when it goes inactive, so the hot and
 * live latches are cleared by whichever of those two runs first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class FinalNoticeWeapon : Weapon
    {
        /// <summary>
        /// Hooks currently in play: Send adds each one, and Home removes it when the hook goes
        /// inactive; HooksOut reports the count.
        /// </summary>
        private readonly List<RepoHook> outHooks = new(4);

        public int HooksOut => outHooks.Count;
        public event Action<Enemy> Branded;
        public event Action<Enemy> Electrified;
        public float range = 13f;
        public int FireLevel;
        public int ZapLevel;
        public int HolyLevel;
        public int BladeLevel;
        private RepoManKit kit;
        private ComponentPool<RepoHook> pool;
        /// <summary>
        /// Static, so every instance shares it; GetNearest refills it on each TryFire, and it is
        /// only read inside that call.
        /// </summary>
        private static readonly List<Enemy> targets = new();
        /// <summary>
        /// Consulted only while no lit hook is out; a true result lights the first hook of that
        /// volley.
        /// </summary>
        public Func<bool> LightFuse;
        /// <summary>
        /// Set when LightFuse fires, so at most one lit hook is out at a time; cleared when the lit
        /// hook lands or comes home.
        /// </summary>
        private bool hot;
        public Func<bool> LiveFuse;
        /// <summary>
        /// Same one-at-a-time latch for LiveFuse, cleared when the charged hook lands or comes home.
        /// </summary>
        private bool live;
        /// <summary>
        /// Time.time before which OnHooked won't start another yank animation.
        /// </summary>
        private float yankReady;

        /// <summary>
        /// Null when there is no kit or rig, which makes HoldIn skip the parked wind-up so the hook
        /// leaves at once.
        /// </summary>
        private Transform HookPoint()
        {
            var rig = kit != null ? kit.ModelRig : null;
            return rig != null ? rig.Point("Hook") : null;
        }

        /// <summary>
        /// release is the wind-up time from the attack animation, and 0 without an animator, so the
        /// hook is parked only for a real wind-up. Each hook's twirl starts 137 degrees further
        /// round than the one before (the third hook starts at 274), so a fanned volley doesn't
        /// stack in one spot.
        /// </summary>
        private void Send(RepoHook hook, bool hot, bool live, float release, bool whirl, int index)
        {
            outHooks.Add(hook);
            if (release > 0.01f) hook.HoldIn(HookPoint(), release, whirl, index * 137f);
            hook.Dress(FireLevel, ZapLevel, HolyLevel, BladeLevel, hot, live);
        }

        /// <summary>
        /// Called from RepoHook.OnDisable; a hook that isn't in the list is simply not removed.
        /// </summary>
        internal void Home(RepoHook hook, bool hotHook, bool liveHook)
        {
            outHooks.Remove(hook);
            // A lit or charged hook that missed still frees its latch as it comes home.
            if (hotHook) hot = false;
            if (liveHook) live = false;
        }

        // Applied as the hook latches: fire burns, shock zaps, the warrant clamps, the blade cuts.
        private void BiteLooks(Enemy e, Vector3 dir, bool hotBite, bool liveBite)
        {
            // Nothing to show, so no effect scope is opened.
            if (FireLevel <= 0 && ZapLevel <= 0 && HolyLevel <= 0 && BladeLevel <= 0 && !hotBite && !liveBite) return;
            using var _ = AttackFx.Begin();
            // A lit or charged bite with no matching upgrade still shows at level 1.
            if (FireLevel > 0 || hotBite) BiteFire(e, Mathf.Max(1, FireLevel), hotBite);
            if (ZapLevel > 0 || liveBite) BiteZap(e, dir, Mathf.Max(1, ZapLevel), liveBite);
            if (HolyLevel > 0) BiteHoly(e, HolyLevel);
            if (BladeLevel > 0) BiteCut(e, dir, BladeLevel);
        }

        /// <summary>
        /// The tier scales every effect, and a fire ring appears from tier 2. A hot bite adds a
        /// column of 3 + tier puffs in alternating outer and core colours, rising 0.45 per step
        /// (tier 2: five puffs from 0.3 to 2.1 above the feet), plus sparks, smoke, a wider fire
        /// ring, a boom and a camera shake.
        /// </summary>
        private static void BiteFire(Enemy e, int level, bool hot)
        {
            int tier = RepoLooks.Tier(level);
            var look = FireRopeLooks.For(level);
            Vector3 center = e.Position, feet = e.FeetPosition;
            RopeFire.Burst(center, level, 1f + 0.15f * tier);
            Fx.Burst(FxKind.Puff, center + Vector3.up * 0.2f, RepoLooks.Steam, 2 + tier, 1.2f, 0.2f + 0.04f * tier, 0.5f, e.Radius * 0.3f);
            if (tier >= 2) RopeFire.Ring(feet + Vector3.up * 0.1f, level, e.Radius + 0.5f + 0.15f * tier);
            Sfx.Play(SfxId.FireballBoom, 0.08f + 0.03f * tier, UnityEngine.Random.Range(1.5f, 1.8f), 0.06f);
            if (!hot) return;
            for (int i = 0; i < 3 + tier; i++)
                Fx.Burst(FxKind.Puff, feet + Vector3.up * (0.3f + 0.45f * i), i % 2 == 0 ? look.Outer : look.Core,
                    3, 1.5f, Mathf.Max(0.2f, 0.5f + 0.12f * tier - 0.04f * i), 0.45f, 0.25f);
            Fx.Burst(FxKind.Spark, center, look.Crack, 10 + 3 * tier, 7f, 0.1f, 0.5f, 0.3f);
            Fx.Burst(FxKind.Puff, feet + Vector3.up * (1.2f + 0.4f * tier), look.SmokeColor, 4, 1f, 0.6f, 1f, 0.4f);
            RopeFire.Ring(feet + Vector3.up * 0.1f, level, e.Radius * 2f + 1.2f);
            Fx.Ring(feet + Vector3.up * 0.1f, look.Core, e.Radius + 1f, 18, 0.35f);
            Sfx.Play(SfxId.FireballBoom, 0.35f, 1.1f, 0.06f);
            ThirdPersonCamera.Shake(0.06f + 0.02f * tier);
        }

        /// <summary>
        /// Not static because the live branch reads kit and Owner. It plays 2 + tier arcs from the
        /// enemy centre to random points on a sphere of radius Radius + 0.3 + 0.1 × tier, then
        /// jolts the enemy sideways across dir, left or right at random.
        /// </summary>
        private void BiteZap(Enemy e, Vector3 dir, int level, bool live)
        {
            int tier = RepoLooks.Tier(level);
            var arc = RepoLooks.Arc(tier);
            Vector3 from = e.Position;
            for (int i = 0; i < 2 + tier; i++)
                ZapArc.Play(from, from + UnityEngine.Random.onUnitSphere * (e.Radius + 0.3f + 0.1f * tier), arc, 0.12f, 0.04f + 0.01f * tier);
            Fx.Burst(FxKind.Spark, from, arc, 6 + 2 * tier, 5f, 0.07f, 0.25f, e.Radius * 0.4f);
            e.Jolt(Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < 0.5f ? 1f : -1f), 0.08f + 0.02f * tier);
            Sfx.Play(SfxId.Zap, 0.12f + 0.03f * tier, UnityEngine.Random.Range(1.2f, 1.5f), 0.06f);
            if (!live) return;
            var rig = kit != null ? kit.ModelRig : null;
            // Without a right hand the arc starts at the owner.
            Vector3 source = rig != null && rig.HandR != null ? rig.HandR.position : Owner.position;
            ZapArc.Play(source, from, Color.Lerp(arc, Color.white, 0.6f), 0.22f, 0.09f);
            ZapArc.Play(source, from, arc, 0.18f, 0.05f);
            Fx.Burst(FxKind.Spark, source, arc, 8, 3f, 0.08f, 0.25f, 0.05f);
            Fx.Ring(e.FeetPosition + Vector3.up * 0.1f, arc, e.Radius + 1f, 20, 0.3f);
            Sfx.Play(SfxId.Zap, 0.35f, 0.9f, 0.06f);
            ThirdPersonCamera.Shake(0.05f + 0.01f * tier);
        }

        /// <summary>
        /// OnHooked deals damage before the bite looks run, so a target already killed by that hit
        /// gets no shackle.
        /// </summary>
        private static void BiteHoly(Enemy e, int level)
        {
            if (!e.IsAlive) return;
            int tier = RepoLooks.Tier(level);
            var warrant = RepoLooks.Warrant(tier);
            RepoShackle.Clamp(e, tier);
            Fx.Burst(FxKind.Spark, e.Position, Color.Lerp(warrant, Color.white, 0.3f), 6 + 2 * tier, 3.5f, 0.09f, 0.35f, e.Radius * 0.3f);
            // The beam appears from tier 4 and the ding from tier 3.
            if (tier >= 4) KitchenBeam.Play(e.FeetPosition, 0.6f + 0.1f * tier, 4f + tier, warrant, 0.4f);
            Sfx.Play(SfxId.Clang, 0.1f + 0.015f * tier, 1.6f, 0.08f);
            if (tier >= 3) Sfx.Play(SfxId.Ding, 0.06f + 0.01f * tier, 1.5f, 0.05f);
        }

        /// <summary>
        /// The tangent is horizontal and perpendicular to dir, falling back to world right when dir
        /// is vertical or zero. Up to three gashes fan round dir at -25, 25 and 75 degrees. For
        /// reach, tier 3 on a radius-1 enemy gives 0.5 × 1 = 0.5, and tier 5 on radius 0.5 gives
        /// 0.6 × 0.8 × 1.5 = 0.72.
        /// </summary>
        private static void BiteCut(Enemy e, Vector3 dir, int level)
        {
            int tier = RepoLooks.Tier(level);
            var cut = RepoLooks.Cut(tier);
            Vector3 mid = e.Position;
            Vector3 tangent = Vector3.Cross(Vector3.up, dir);
            tangent = tangent.sqrMagnitude > 1e-3f ? tangent.normalized : Vector3.right;
            float reach = (0.35f + 0.05f * tier) * Mathf.Max(0.8f, e.Radius) * (tier >= 5 ? 1.5f : 1f);
            int gashes = Mathf.Min(tier, 3);
            for (int i = 0; i < gashes; i++)
                RepoLooks.Slash(mid, Quaternion.AngleAxis(-25f + 50f * i, dir) * tangent, reach, cut, 0.08f + 0.01f * tier);
            Fx.Burst(FxKind.Debris, mid, new Color(0.55f, 0.55f, 0.62f), 3 + tier, 3f, 0.06f + 0.01f * tier, 0.45f, 0.1f);
            if (tier >= 4) Fx.Burst(FxKind.Spark, mid, RepoManKit.Spectral, 8 + 2 * tier, 5f, 0.07f, 0.3f, 0.1f);
            if (tier >= 5) Fx.Burst(FxKind.Puff, mid, Color.Lerp(cut, Color.white, 0.5f), 2, 0.4f, 0.6f, 0.12f, 0.02f);
            RepoLooks.Blades?.Pulse(0.15f + 0.05f * tier);
            Sfx.Play(SfxId.Slice, 0.18f + 0.02f * tier, 1.1f + 0.04f * tier, 0.12f);
        }

        /// <summary>
        /// Both ranks read 0 when there is no kit.
        /// </summary>
        private int ChainRank => kit != null ? kit.Rank("chain") : 0;
        private int Warranty => kit != null ? kit.Rank("warranty") : 0;

        /// <summary>
        /// Level 1 gives 1.5 s and level 6 gives 1.2 s; warranty rank 2 multiplies that by 1.2,
        /// giving 1.44 s.
        /// </summary>
        protected override float BaseCooldown => (1.5f - 0.06f * (Level - 1)) * (1f + 0.10f * Warranty);
        /// <summary>
        /// Level 1 gives 16 and level 3 gives 25; chain rank 1 raises level 3 to 35.
        /// </summary>
        public float Damage => (16f + 4.5f * (Level - 1)) * (1f + 0.40f * ChainRank);

        public bool Drags => ChainRank > 0;

        /// <summary>
        /// For example, level 5 with one extra projectile gives 3 hooks.
        /// </summary>
        private int Hooks => 1 + (Level >= 5 ? 1 : 0) + ExtraProjectiles;

        public override bool UsesProjectileSpeed => true;

        public override string NextLevelDescription
        {
            // Only the step to level 5 adds a hook, matching Hooks.
            get { return Level + 1 == 5 ? "+1 hook, +4.5 damage" : "+4.5 damage, faster hooks"; }
        }

        protected override void Awake()
        {
            base.Awake();
            // The kit may be absent, and every use of kit checks for null.
            kit = GetComponentInParent<RepoManKit>();
            pool = new ComponentPool<RepoHook>(RepoHook.Create);
        }

        protected override bool TryFire()
        {
            // Up to 6 enemies within range; with none, it returns before taking any latch or
            // launching.
            EnemyRegistry.GetNearest(Owner.position, range, 6, targets);
            if (targets.Count == 0) return false;
            // Biggest target first, for the hooks that fan out over several.
            targets.Sort((a, b) => b.MaxHealth.CompareTo(a.MaxHealth));
            var rig = kit != null ? kit.ModelRig : null;
            var hand = rig != null && rig.HandR != null ? rig.HandR : Owner;

            // Short-circuiting means LightFuse is only called while no lit hook is out, and a true
            // result is spent right here.
            bool light = !hot && LightFuse != null && LightFuse();
            if (light) hot = true;
            bool charge = !live && LiveFuse != null && LiveFuse();
            if (charge) live = true;
            bool twirl = light || charge;
            // The returned float is the wind-up time that Send passes to HoldIn; without an
            // animator it is 0.
            var animator = kit != null && kit.ModelAnimator != null
                ? kit.ModelAnimator.PlayAttack(twirl ? ArmMoves.HookWhirl : ArmMoves.ChainWhip, true, targets[0].Position - Owner.position, VolleyInterval) : 0f;

            // Hooks wrap round the sorted targets: three hooks on two targets hit the biggest
            // twice.
            for (int i = 0; i < Hooks; i++)
            {
                // Launch puts out the head flames and resets the looks, so Heat, Electrify and
                // Send's Dress must come after it.
                var hook = pool.Get();
                // The speed is 30 scaled by the ProjectileSpeed stat; pool.Release lets the hook
                // return itself.
                hook.Launch(this, hand, targets[i % targets.Count], 30f * Stats.Get(StatType.ProjectileSpeed), pool.Release);
                if (light && i == 0) hook.Heat();       // the lit one bites hot
                if (charge && i == 0) hook.Electrify(); // and the charged one bites live
                Send(hook, light && i == 0, charge && i == 0, animator, twirl, i);
            }
            Sfx.Play(SfxId.Chain, 0.35f, 1.3f, 0.06f);
            return true;
        }

        /// <summary>
        /// Called by a hook on arrival, only while its target is still valid. The kit steps run
        /// first, then damage with a dir × 2 knockback. The drag applies only if the enemy survives
        /// the hit. Clearing a latch here and again in Home leaves it cleared.
        /// </summary>
        public void OnHooked(Enemy e, Vector3 dir, bool hotBite, bool liveBite)
        {
            if (kit != null)
            {
                kit.Mark(e);
                kit.Repossess(e);
                kit.RaiseHooked(e);
            }
            DealDamage(e, Damage, dir * 2f);
            if (Drags && e.IsAlive) e.Push(-dir * 10f);
            if (hotBite)
            {
                hot = false;
                Branded?.Invoke(e);
            }
            if (liveBite)
            {
                // The charged hook unloads on the enemy it catches.
                live = false;
                Electrified?.Invoke(e);
            }
            Fx.Burst(FxKind.Spark, e.Position, RepoManKit.Spectral, 8, 4f, 0.2f, 0.3f, 0.1f);
            BiteLooks(e, dir, hotBite, liveBite);
            Sfx.Play(SfxId.Thwack, 0.4f, 0.8f, 0.06f);
            // A clean yank now and then.
            if (kit != null && kit.ModelAnimator != null && Time.time >= yankReady)
            {
                // Throttles the yank to one per 0.3 s, even when several hooks of a volley land
                // together.
                yankReady = Time.time + 0.3f;
                kit.ModelAnimator.Play(ArmMoves.Yank, true, e.Position - Owner.position, 1.3f);
            }
        }
    }
}
