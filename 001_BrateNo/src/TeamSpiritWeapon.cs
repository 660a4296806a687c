/*
 * Runs a mascot weapon with two attacks. Normally it damages every enemy within a radius of the
 * owner. When the kit is feral it strikes a forward cone instead, but only if an enemy is within 4
 * units. After either attack, visuals are added for each form whose level is above zero. Bump
 * stores a future timestamp in cheerAt and Breathe stores one in breathAt. Update polls both:
 * cheerAt fires Cheer once, and breathAt opens a BreathTime window in which BreathJet emits flames
 * every frame. The MascotKit found in Awake is needed for every timed effect; without it Update
 * does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The whole team, fused into one mascot. The bump hits everything
    /// around you and, on the beat after it, every equipped form cheers
    /// with its own look. Feral swipes at the nearest foe instead. Each
    /// form's upgrade adds a big look to both moves.
    /// </summary>
    public class TeamSpiritWeapon : Weapon
    {
        /// <summary>
        /// Playback speed of the breath animation; it is also reused as a sound pitch.
        /// </summary>
        const float BreathRate = 1.3f;
        /// <summary>
        /// Length in seconds of the flame-jet window. The same 0.3 also serves as a scale factor in
        /// the bump size, the flame-ring length and one blade pulse.
        /// </summary>
        const float BreathTime = 0.3f;
        /// <summary>
        /// Maximum distance of the breath jet; it is also reused as a debris burst speed.
        /// </summary>
        const float BreathReach = 4.5f;

        /// <summary>
        /// Each bump spawns one debris burst per entry here, so four bursts in total.
        /// </summary>
        static readonly Color[] Confetti =
        {
            new Color(1f, 0.30f, 0.30f),
            new Color(1f, 0.85f, 0.20f),
            new Color(0.30f, 0.60f, 1f),
            new Color(0.40f, 0.90f, 0.40f),
        };

        /// <summary>
        /// A level of zero means that form adds no visuals; any positive level makes Fused true and
        /// picks the effect tier.
        /// </summary>
        public int FireLevel, ZapLevel, HolyLevel, PomLevel;
        public float ScreenCharge;
        public bool ScreenLive;

        /// <summary>
        /// This is static, so one throttle is shared by every instance of this weapon.
        /// </summary>
        static float lastSlice;

        /// <summary>
        /// A cheerAt of zero means no cheer is pending. cheerRadius keeps the bump radius so the
        /// delayed cheer uses the size the bump had.
        /// </summary>
        float cheerAt, cheerRadius;
        /// <summary>
        /// A breathAt of zero means no jet is pending. breathEnd closes the jet window, and
        /// breathUntil marks when the breath animation ends.
        /// </summary>
        float breathAt, breathEnd, breathUntil;
        Vector3 breathDir;
        MascotKit kit;
        /// <summary>
        /// Flips on every swipe, so the claw alternates between hands.
        /// </summary>
        bool right;

        bool Fused => FireLevel > 0 || ZapLevel > 0 || HolyLevel > 0 || PomLevel > 0;
        /// <summary>
        /// The pom-pom form swaps the bump animation, which changes the nominal release used to
        /// time the cheer.
        /// </summary>
        ArmMove BumpMove => PomLevel > 0 ? ArmMoves.PomPomBump : ArmMoves.BodyBump;
        float CheerTime => PomLevel > 0 ? 0.16f : 0.15f;

        // while the breath animation plays
        bool Breathing => Time.time < breathUntil;

        /// <summary>
        /// Yields null when no FusionHost instance exists, so every caller must check before
        /// pulsing.
        /// </summary>
        static OrbitWeapon SharedBlades =>
            (FusionHost.Instance != null ? FusionHost.Instance.Blades : null);

        /// <summary>
        /// Timestamps are checked against zero first, so an unset value never triggers on the first
        /// frame.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (kit == null) return;

            if (cheerAt > 0f && Time.time >= cheerAt)
            {
                // Cleared before Cheer runs, so each bump produces exactly one cheer.
                cheerAt = 0f;
                using (AttackFx.Begin()) Cheer();
            }
            if (breathAt > 0f && Time.time >= breathAt)
            {
                breathAt = 0f;
                // The jet window starts at the animation's release, not when Breathe was called.
                breathEnd = Time.time + BreathTime;
                Sfx.Play(SfxId.FireballLaunch, 0.40f, 0.8f, 0.06f);
                Sfx.Play(SfxId.Roar, 0.25f, 1.4f, 0.06f);
            }
            // Runs every frame while the window is open, so the flames build up over several
            // frames.
            if (Time.time < breathEnd)
                using (AttackFx.Begin()) BreathJet();
        }

        /// <summary>
        /// Feral swipes use a flat 0.35 s cooldown. Bumps use 1.1 s minus 0.04 s per level above 1,
        /// so level 6 gives 0.9 s.
        /// </summary>
        protected override float BaseCooldown =>
            kit != null && kit.Feral ? 0.35f : 1.1f - 0.04f * (Level - 1);

        // the ground bump grows with the kit's big head
        float BumpDamage => (12f + 3.5f * (Level - 1))
            * (1f + BreathTime * (kit != null ? kit.BigHead : 0));
        /// <summary>
        /// Each point of BigHead adds 30% to both bump damage and radius. For example, Level 3 with
        /// BigHead 1 gives damage (12 + 7) × 1.3 = 24.7 and radius 2.8 × 1.3 = 3.64 at
        /// AreaMultiplier 1.
        /// </summary>
        float BumpRadius => 2.8f
            * (1f + BreathTime * (kit != null ? kit.BigHead : 0)) * AreaMultiplier;
        /// <summary>
        /// Each point of Hungry adds 40%, so Level 2 with Hungry 1 gives (16 + 4) × 1.4 = 28.
        /// </summary>
        float SwipeDamage => (16f + 4f * (Level - 1))
            * (1f + 0.4f * (kit != null ? kit.Hungry : 0));

        public override string NextLevelDescription => "+3.5 bump damage, +4 swipe damage, faster bumps";

        protected override void Awake()
        {
            base.Awake();
            // The kit is looked up on this object or a parent. If none is found, TryFire always
            // bumps and none of the timed effects run.
            kit = GetComponentInParent<MascotKit>();
        }

        protected override bool TryFire()
        {
            if (kit == null || !kit.Feral) return Bump();
            return Swipe();
        }

        bool Bump()
        {
            Vector3 center = Owner.position;
            float r = BumpRadius;
            // With no enemy in range it returns false before dealing damage or spawning any
            // effect.
            if (AreaHits.Nearest(center, r) == null) return false;

            // Extra projectiles become additional damage passes at half damage. For example,
            // ExtraProjectiles 2 deals 1 + 0.5 + 0.5 = 2 times BumpDamage to each enemy in range.
            int bursts = 1 + ExtraProjectiles;
            for (int i = 0; i < bursts; i++)
                AreaHits.Damage(Stats, center, r, BumpDamage * (i == 0 ? 1f : 0.5f), 9f,
                    null, false, EquipmentDamage.Signature, this);

            Fx.Ring(center + Vector3.down * 0.9f + Vector3.up * 0.15f, MascotKit.Fur, r * 0.8f, 20, 0.4f);
            foreach (Color c in Confetti)
                Fx.Burst(FxKind.Debris, center + Vector3.up * 0.8f, c, 3, 4f, 0.06f, 0.9f, 0.1f);
            Sfx.Play(SfxId.Bonk, 0.45f, 0.9f, 0.06f);

            // Starts from the nominal release. When an animator exists, its returned value
            // replaces this, so the cheer timing follows the speed the animation actually played
            // at.
            float release = BumpMove.Release;
            if (kit != null && kit.ModelAnimator != null)
            {
                Enemy tgt = AreaHits.Nearest(center, r);
                // Faces the nearest enemy, falling back to the owner's forward if that enemy is
                // gone by the time of this second lookup.
                Vector3 bd = tgt != null ? tgt.Position - center : Owner.forward;
                release = kit.ModelAnimator.PlayAttack(BumpMove, true, bd, VolleyInterval);
                kit.ModelAnimator.Bounce(-2.6f);
            }
            if (kit != null) BumpLooks(center, r, release);
            return true;
        }

        bool Swipe()
        {
            Enemy target = AreaHits.Nearest(Owner.position, 4f);
            if (target == null) return false;

            Vector3 center = Owner.position;
            Vector3 dir = Flat(target.Position - center);
            float dmg = SwipeDamage;

            // The radius grows with the square root of AreaMultiplier, so a multiplier of 2 gives
            // about 5.09 instead of 7.2.
            AreaHits.ForEach(center, 3.6f * Mathf.Sqrt(AreaMultiplier), e =>
            {
                Vector3 toE = e.Position - center;
                toE.y = 0f;
                // Enemies closer than about 0.71 units (squared distance 0.5) are always hit.
                // Farther ones must be within 55° of the aim, which forms a 110° cone.
                if (toE.sqrMagnitude > 0.5f && Vector3.Angle(dir, toE) > 55f) return;
                DealDamage(e, dmg, dir * 4f);
            });

            right = !right;
            Vector3 tip = center + dir * 1.6f;
            Fx.Burst(FxKind.Spark, tip, MascotKit.Eye, 8, 6f, 0.15f, 0.2f, 0.4f);
            Sfx.Play(SfxId.Thwack, 0.4f, 0.6f, 0.06f);
            if (Random.value < 0.25f) Sfx.Play(SfxId.Growl, 0.35f, BreathRate, 0.06f);

            // Skipped while the breath animation plays, so a swipe does not cut it off; the damage
            // and effects still happen.
            if (kit != null && kit.ModelAnimator != null && !Breathing)
                kit.ModelAnimator.PlayAttack(ArmMoves.ClawSwipe, right, dir, VolleyInterval);
            if (kit != null) SwipeLooks(center, dir, right);
            return true;
        }

        // --- the looks, one per equipped form ---------------------------

        void BumpLooks(Vector3 c, float r, float release)
        {
            // With no forms equipped it returns early, so no cheer is scheduled either.
            if (!Fused) return;
            Vector3 feet = c + Vector3.down * 0.9f;

            if (FireLevel > 0) BumpFire(c, feet, r);
            if (ZapLevel > 0) BumpZap(c, feet, r);
            if (HolyLevel > 0) BumpHoly(feet, r);
            if (PomLevel > 0) BumpPom(c);

            // the cheer's wind-up has to land ON the beat: scale it by how
            // fast the bump actually played against its nominal release.
            float legLen = release;
            float cheerWant = CheerTime;
            // The factor is the nominal release divided by the played release. If the nominal is
            // 0.2 and the bump played with release 0.1, factor is 2 and the cheer comes 0.16 / 2 =
            // 0.08 s later. The 0.2 floor caps the delay at five times CheerTime.
            float factor = legLen > 0.001f ? BumpMove.Release / legLen : 1f;
            cheerAt = Time.time + cheerWant / Mathf.Max(0.2f, factor);
            cheerRadius = r;
        }

        void BumpFire(Vector3 c, Vector3 feet, float r)
        {
            // The raw level, not the tier, is what the rope-fire helpers receive.
            int loop = FireLevel;
            int tier = SpiritLooks.Tier(loop);
            FireRopeLook look = FireRopeLooks.For(loop);

            RopeFire.Ring(feet + Vector3.up * 0.12f, loop, r * 0.8f);
            RopeFire.Burst(feet + Vector3.up * 0.2f, loop, 0.80f + 0.10f * tier);
            Fx.Burst(FxKind.Debris, c + Vector3.up * 0.8f, look.Crack, 4 + 2 * tier, BreathReach, 0.06f, 0.9f, 0.10f);
            Sfx.Play(SfxId.FireballBoom, 0.10f + 0.03f * tier, Random.Range(1.4f, 1.7f), 0.06f);
        }

        void BumpZap(Vector3 c, Vector3 feet, float r)
        {
            int tier = SpiritLooks.Tier(ZapLevel);
            Color col = SpiritLooks.Screen(tier);
            float w = 0.04f + 0.01f * tier;
            float reach = r * 0.8f;
            float a0 = Random.value * 360f;

            // the spasm around you, plus arcs out to whatever is near
            int ring = 8 + 2 * tier;
            for (int i = 0; i < ring; i++)
            {
                // Below tier 3 only every other segment is drawn, giving a dashed ring. From tier
                // 3 on, all 8 + 2 × tier segments connect.
                if (i % 2 != 0 && tier < 3) continue;
                ZapArc.Play(
                    SpiritLooks.OnRing(feet, reach, i, ring, a0) + Vector3.up * 0.1f,
                    SpiritLooks.OnRing(feet, reach, i + 1, ring, a0) + Vector3.up * 0.1f,
                    col, 0.14f, w);
            }

            // The rented list is handed back after the loop; the early break still reaches the
            // Return below.
            List<Enemy> near = AreaHits.Rent();
            EnemyRegistry.Query(c, r, near, true);
            // At most 1 + tier arcs are drawn, and dead enemies are skipped without using up a
            // slot.
            int arcs = 1 + tier;
            int shown = 0;
            foreach (Enemy e in near)
            {
                if (!e.IsAlive) continue;
                ZapArc.Play(feet + Vector3.up * 0.2f, e.Position, col, 0.12f, w * 0.8f);
                if (++shown >= arcs) break;
            }
            AreaHits.Return(near);

            Fx.Burst(FxKind.Spark, feet + Vector3.up * 0.2f, col, 6 + 2 * tier, 5f, 0.07f, 0.25f, r * 0.3f);
            Sfx.Play(SfxId.Zap, 0.12f + 0.03f * tier, Random.Range(1.2f, 1.5f), 0.06f);
        }

        void BumpHoly(Vector3 feet, float r)
        {
            int tier = SpiritLooks.Tier(HolyLevel);
            // Feral mode swaps the halo palette for the furnace palette, and Cheer applies the
            // same rule.
            Color col = kit.Feral ? SpiritLooks.Furnace(tier) : SpiritLooks.Halo(tier);

            CheerWave.Play(feet + Vector3.up * 0.06f, 0.3f, r, col, 0.35f + 0.03f * tier);
            Fx.Ring(feet + Vector3.up * 0.1f, MascotKit.Fur, r * 0.8f, 20, 0.3f);
            Fx.Burst(FxKind.Spark, feet + Vector3.up * 0.3f, col, 6 + 2 * tier, 3f, 0.09f, 0.35f, r * 0.3f);
            Sfx.Play(SfxId.Ding, 0.05f + 0.01f * tier, 1.6f, 0.08f);
        }

        void BumpPom(Vector3 c)
        {
            int tier = SpiritLooks.Tier(PomLevel);
            Fx.Burst(FxKind.Debris, c + Vector3.up * 0.8f, SpiritLooks.Streamer(tier, 0), 4 + tier, BreathReach, 0.07f, 1f, 0.2f);
            Fx.Burst(FxKind.Debris, c + Vector3.up * 0.8f, SpiritLooks.Streamer(tier, 1), 4 + tier, BreathReach, 0.07f, 1f, 0.2f);

            OrbitWeapon blades = SharedBlades;
            if (blades != null) blades.Pulse(0.4f + 0.08f * tier);
        }

        // the cheer, on the beat after the bump
        void Cheer()
        {
            // Cheer reads kit without a null check; Update only calls it after confirming kit
            // exists.
            Vector3 feet = Owner.position + Vector3.down * 0.9f;
            Vector3 a = kit.Tip(true), b = kit.Tip(false);

            if (FireLevel > 0)
            {
                int loop = FireLevel;
                int tier = SpiritLooks.Tier(loop);
                float len = 0.7f + 0.25f * tier;
                SpiritLooks.FlameJet(a, loop, len);
                SpiritLooks.FlameJet(b, loop, len);
                // From tier 3 a ring of 2 × (tier − 1) floor jets is added, which is 4 jets at
                // tier 3 and 6 at tier 4, placed at the radius saved from the bump.
                if (tier >= 3)
                {
                    int ring = 2 * (tier - 1);
                    float a0 = Random.value * 360f;
                    for (int i = 0; i < ring; i++)
                        SpiritLooks.FlameJet(
                            SpiritLooks.OnRing(feet, cheerRadius * 0.85f, i, ring, a0),
                            loop, 1.1f + BreathTime * tier);
                }
                Sfx.Play(SfxId.FireballLaunch, 0.18f + 0.04f * tier, BreathRate, 0.06f);
            }

            if (ZapLevel > 0)
            {
                int tier = SpiritLooks.Tier(ZapLevel);
                Color col = SpiritLooks.Screen(tier);
                float w = 0.04f + 0.01f * tier;
                ZapArc.Play(a, b, col, 0.16f, w);
                ZapArc.Play(a, a + Vector3.up * (0.6f + 0.15f * tier) + Random.insideUnitSphere * 0.2f, col, 0.14f, w);
                ZapArc.Play(b, b + Vector3.up * (0.6f + 0.15f * tier) + Random.insideUnitSphere * 0.2f, col, 0.14f, w);
                // From tier 3 each arm also arcs down to the floor, using points 0 and 1 of a
                // two-point ring.
                if (tier >= 3)
                {
                    float a0 = Random.value * 360f;
                    ZapArc.Play(a, SpiritLooks.OnRing(feet, cheerRadius * 0.8f, 0, 2, a0), col, 0.14f, w);
                    ZapArc.Play(b, SpiritLooks.OnRing(feet, cheerRadius * 0.8f, 1, 2, a0), col, 0.14f, w);
                }
                Fx.Burst(FxKind.Spark, (a + b) * 0.5f, col, 6 + 2 * tier, 4f, 0.07f, 0.25f, 0.3f);
                Sfx.Play(SfxId.Zap, 0.15f + 0.03f * tier, 1.4f, 0.06f);
            }

            if (HolyLevel > 0)
            {
                int tier = SpiritLooks.Tier(HolyLevel);
                Color col = kit.Feral ? SpiritLooks.Furnace(tier) : SpiritLooks.Halo(tier);
                Fx.Burst(FxKind.Spark, a, Color.Lerp(col, Color.white, 0.3f), 6 + 2 * tier, 3f, 0.08f, 0.35f, 0.06f);
                Fx.Burst(FxKind.Spark, b, Color.Lerp(col, Color.white, 0.3f), 6 + 2 * tier, 3f, 0.08f, 0.35f, 0.06f);
                kit.FlareHalo(0.5f + 0.1f * tier);
                // Only tier 4 and above adds the beam, and its height grows by one unit per tier.
                if (tier >= 4)
                    KitchenBeam.Play(feet, 0.8f + 0.1f * tier, 6f + tier, col, 0.35f);
            }

            if (PomLevel > 0)
            {
                int tier = SpiritLooks.Tier(PomLevel);
                kit.ShakePoms(1f);
                for (int h = 0; h < 2; h++)
                {
                    Vector3 tip = h == 0 ? a : b;
                    Fx.Burst(FxKind.Debris, tip, SpiritLooks.Streamer(tier, 0), 3 + tier, 3.5f, 0.06f, 0.9f, 0.12f);
                    Fx.Burst(FxKind.Debris, tip, SpiritLooks.Streamer(tier, 1), 3 + tier, 3.5f, 0.06f, 0.9f, 0.12f);
                    if (tier >= 3)
                        Fx.Burst(FxKind.Spark, tip, SpiritLooks.TeamGold, 4 + tier, 3f, 0.05f, 0.4f, 0.15f);
                }
                // Six slashes sit on a circle around the feet. Crossing up with the outward offset
                // gives a horizontal tangent, so each cut runs along the circle.
                if (tier >= 4)
                {
                    Color cut = KitchenLooks.Cut(tier);
                    float k0 = Random.value * 360f;
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 at = SpiritLooks.OnRing(feet, cheerRadius * 0.8f, i, 6, k0) + Vector3.up * 0.3f;
                        Vector3 n = Vector3.Cross(Vector3.up, at - feet).normalized;
                        KitchenLooks.Slash(at, n, 0.35f, cut, 0.12f);
                    }
                }
                Sfx.Play(SfxId.Pop, 0.1f + 0.02f * tier, BreathRate, 0.06f);
            }
        }

        // the swipe dances too: one rake per form, at the strike.
        void SwipeLooks(Vector3 c, Vector3 dir, bool right)
        {
            if (!Fused) return;
            Vector3 a, b, n;
            // Rake supplies a stroke from a to b and an offset n. Each form draws three parallel
            // copies at −n, 0 and +n.
            SpiritLooks.Rake(c, dir, right, out a, out b, out n);
            Vector3 mid = c + dir * 1.6f;

            if (FireLevel > 0)
            {
                int loop = FireLevel;
                int tier = SpiritLooks.Tier(loop);
                FireRopeLook look = FireRopeLooks.For(loop);
                int n2 = 4 + tier;
                for (int s = -1; s <= 1; s++)
                    for (int i = 0; i < n2; i++)
                    {
                        // t runs from 0 to 1 along the stroke. n2 is at least 4 whenever the tier
                        // is not negative, so the division never hits zero.
                        float t = i / (n2 - 1f);
                        Fx.Burst(FxKind.Puff, Vector3.Lerp(a, b, t) + n * s,
                            (i + s) % 2 == 0 ? look.Outer : look.Core,
                            1, 0.8f, 0.16f + 0.03f * tier, 0.22f, 0.03f);
                    }
                RopeFire.Burst(mid, loop, 0.7f + 0.1f * tier);
            }
            if (ZapLevel > 0)
            {
                int tier = SpiritLooks.Tier(ZapLevel);
                Color col = SpiritLooks.Screen(tier);
                float w = 0.035f + 0.008f * tier;
                for (int s = -1; s <= 1; s++) ZapArc.Play(a + n * s, b + n * s, col, 0.10f, w);
                ZapArc.Play(kit.Tip(right), mid, col, 0.10f, w);
                if (tier >= 3)
                {
                    // From tier 3 the arc chains on to the nearest enemy within 4 units that is
                    // more than 1 unit from the strike point.
                    Enemy t = AreaHits.Nearest(mid, 4f, e => (e.Position - mid).sqrMagnitude > 1f);
                    if (t != null) ZapArc.Play(mid, t.Position, col, 0.12f, w);
                }
            }
            if (HolyLevel > 0)
            {
                int tier = SpiritLooks.Tier(HolyLevel);
                Color gold = SpiritLooks.Furnace(tier), white = SpiritLooks.Halo(tier);
                for (int s = -1; s <= 1; s++)
                    SpiritLooks.Streak(a + n * s, b + n * s, s == 0 ? white : gold, 0.14f + 0.02f * tier, 11);
                // This uses integer division, so tiers 2 and 3 both give two puffs.
                Fx.Burst(FxKind.Puff, mid, gold, 1 + tier / 2, 1f, 0.2f, 0.3f, 0.2f);
            }
            if (PomLevel > 0)
            {
                int tier = SpiritLooks.Tier(PomLevel);
                Color cut = KitchenLooks.Cut(tier);
                for (int s = -1; s <= 1; s++)
                    SpiritLooks.Streak(a + n * s, b + n * s, cut, 0.13f + 0.02f * tier, 11);
                Fx.Burst(FxKind.Spark, mid, cut, 4 + tier, 4f, 0.06f, 0.2f, 0.2f);

                OrbitWeapon blades = SharedBlades;
                if (blades != null) blades.Pulse(BreathTime);

                // The 0.12 s throttle on lastSlice keeps overlapping swipes from stacking the
                // slice sound.
                if (Time.time - lastSlice > 0.12f)
                {
                    lastSlice = Time.time;
                    Sfx.Play(SfxId.Slice, 0.20f, 1.2f, 0.06f);
                }
            }
        }

        // the Fire half's breath: the animation plays, then at its release
        // a short jet of flames with a real reach.
        public float Breathe(Vector3 dir)
        {
            dir.y = 0f;
            // The direction is flattened to the ground plane. A near-vertical or zero direction
            // falls back to the owner's forward.
            breathDir = dir.sqrMagnitude > 0.01f ? dir.normalized : Owner.forward;
            // Without an animator the nominal release is divided by the playback rate. With one,
            // the animator's returned value is used.
            float release = ArmMoves.FireBreath.Release / BreathRate;
            if (kit != null && kit.ModelAnimator != null)
                release = kit.ModelAnimator.Play(ArmMoves.FireBreath, true, breathDir, BreathRate);
            breathAt = Time.time + release;
            // The animation-busy flag ends at 85% of the scaled clip length, which lets swipes and
            // discharges play again slightly early.
            breathUntil = Time.time + ArmMoves.FireBreath.Length / BreathRate * 0.85f;
            // Returns the delay until the flames start.
            return release;
        }

        void BreathJet()
        {
            // The level is floored at 1, so the breath still shows a flame look when FireLevel is
            // 0.
            int loop = Mathf.Max(1, FireLevel);
            int tier = SpiritLooks.Tier(loop);
            FireRopeLook look = FireRopeLooks.For(loop);

            float progress = 1f - (breathEnd - Time.time) / BreathTime;
            // Reach reaches full length once progress is 0.625. For example, 0.15 s into a 0.3 s
            // window gives progress 0.5 and reach 4.5 × 0.8 = 3.6.
            float reach = BreathReach * Mathf.Clamp01(progress * 1.6f);
            Vector3 mouth = kit.Mouth;
            // Tilts the jet slightly downward from the mouth.
            Vector3 dir = (breathDir - Vector3.up * 0.25f).normalized;
            for (int i = 0; i < 3 + tier; i++)
            {
                float f = Random.value * reach;
                // The scatter radius grows with distance, so the jet widens toward its tip.
                Vector3 at = mouth + dir * f + Random.insideUnitSphere * (0.08f + 0.22f * f);
                Fx.Burst(FxKind.Puff, at, Random.value < 0.5f ? look.Outer : look.Core,
                    1, 1.2f, 0.16f + 0.12f * f / BreathReach + 0.03f * tier, 0.28f, 0.02f);
            }
            if (Random.value < 0.5f)
                Fx.Burst(FxKind.Spark, mouth + dir * reach, look.Crack, 2, 3f, 0.06f, 0.3f, 0.2f);
        }

        // a flat cone of flames from the mouth
        public static void ConeFlames(Vector3 mouth, Vector3 dir, float range, float halfAngle, int level)
        {
            // The level is floored at 1 for the look, but the particle count uses the raw level's
            // tier.
            FireRopeLook look = FireRopeLooks.For(Mathf.Max(1, level));
            dir.y = 0f;
            // A direction with no horizontal part spawns nothing.
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            for (int i = 0; i < 6 + SpiritLooks.Tier(level); i++)
            {
                // The square root spreads puffs evenly over the sector's area instead of crowding
                // them near the mouth. Puffs also sink by up to 0.8 units toward the far end.
                float f = Mathf.Sqrt(Random.value) * range;
                Vector3 v = Quaternion.Euler(0f, Random.Range(-halfAngle, halfAngle), 0f) * dir;
                Vector3 at = Vector3.Lerp(mouth, mouth + Vector3.down * 0.8f, f / range) + v * f;
                Fx.Burst(FxKind.Puff, at, i % 2 == 0 ? look.Outer : look.Core, 1, 1f,
                    0.18f + 0.06f * f, 0.25f, 0.05f);
            }
        }

        // the Zap half's discharge: an arc between both arms.
        public void Discharge(Vector3 dir)
        {
            // Without a kit there are no arm tips, so nothing happens at all.
            if (kit == null) return;
            // As with the swipe, the rake animation is skipped while the breath plays.
            if (kit.ModelAnimator != null && !Breathing)
                kit.ModelAnimator.PlayAttack(ArmMoves.DoubleRake, true, dir, VolleyInterval);

            // The level is floored at 1, so the discharge has a colour even when ZapLevel is 0.
            int tier = SpiritLooks.Tier(Mathf.Max(1, ZapLevel));
            Color col = SpiritLooks.Screen(tier);
            Vector3 a = kit.Tip(true), b = kit.Tip(false);
            ZapArc.Play(a, b, col, 0.15f, 0.06f + 0.01f * tier);
            Fx.Burst(FxKind.Spark, a, col, 6 + tier, 4f, 0.07f, 0.25f, 0.08f);
            Fx.Burst(FxKind.Spark, b, col, 6 + tier, 4f, 0.07f, 0.25f, 0.08f);
            Sfx.Play(SfxId.Zap, 0.3f, 0.9f, 0.06f);
        }
    }
}
