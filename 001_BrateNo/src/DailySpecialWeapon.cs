using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Lunch Lady's standing attack. On a cadence she ladles out a serving:
    /// globs of slop lobbed at the nearest enemies, plus a lighter spray fanned
    /// out beside each one. Every glob splashes on landing and leaves a puddle
    /// that burns anything standing in it. The tools on her kit change the
    /// serving (<see cref="LunchLadyKit"/>): Hot scales damage up by 40% per rank
    /// and shortens the puddles, Ladleful widens the splash by 25% per rank, and
    /// the Family tool adds a glob per rank at 10% less damage each.
    /// </summary>
    public class DailySpecialWeapon : Weapon
    {
        /// <summary>
        /// A full serving's puddle landed; the flag is <c>true</c> when the
        /// glob carried the fire fuse.
        /// </summary>
        public event Action<SlopPuddle, bool> Splatted;
        /// <summary>A charged glob landed.</summary>
        public event Action<SlopPuddle> Sparked;

        public int HolyLevel;
        /// <summary>When the serving's blessing flash plays; 0 = none.</summary>
        private float blessAt;
        /// <summary>Carving Knife level; 0 = none.</summary>
        public int CarveLevel;
        /// <summary>
        /// Share of the release after which the Carving Knife's slash plays,
        /// so the chop is felt in the arm first.
        /// </summary>
        const float ChopBeat = 0.27f;
        /// <summary>When that chop's slash falls; 0 = none this volley.</summary>
        float chopAt;
        public int FireLevel;
        public int ZapLevel;

        /// <summary>
        /// Share of the release after which the fuse/charge flourish plays.
        /// </summary>
        const float FlareShare = 0.6f;
        float flareAt;
        bool flareFire;
        bool flareZap;

        const int SprayDrops = 4;

        /// <summary>
        /// Each spray drop's share of a serving's size — every drop is a
        /// glob too, just a lighter one.
        /// </summary>
        const float DropShare = 0.5f;

        /// <summary>A full serving's share of the volley's size.</summary>
        const float MainShare = 0.85f;

        /// <summary>
        /// How wide the spray fans out to either side of the serving, as a
        /// multiple of the splash radius (<see cref="SprayAngle"/> caps it).
        /// </summary>
        const float SprayWidth = 1.25f;

        /// <summary>Hard cap, in degrees, on the spray's half-angle off the throw.</summary>
        const float SprayAngle = 50f;

        /// <summary>
        /// How long a spray drop's puddle lasts compared to a serving's own.
        /// </summary>
        const float DropPuddleLife = 0.8f;

        LunchLadyKit kit;
        ComponentPool<SlopGlob> globs;
        ComponentPool<SlopPuddle> puddles;

        /// <summary>
        /// The fire fuse roll, supplied by <see cref="LunchLadyKit"/>; rolled
        /// once per volley.
        /// </summary>
        public Func<bool> LightFuse;
        /// <summary>
        /// The static charge roll, supplied by <see cref="LunchLadyKit"/> — like
        /// <see cref="LightFuse"/>, rolled once per volley.
        /// </summary>
        public Func<bool> ZapFuse;

        /// <summary>
        /// Schedules the blessing flash for the moment the serving is released.
        /// Driven by <c>Update</c>, never a coroutine.
        /// </summary>
        void ServeBlessed(float release)
        {
            if (HolyLevel <= 0) return;
            // Zero means "nothing scheduled", so the release is floored at 0.001. A swing with no
            // release still lands a nonzero time and flashes on the next Update instead of being
            // lost.
            blessAt = Time.time + Mathf.Max(0.001f, release);
        }

        /// <summary>Drives <see cref="ServeBlessed"/>' flash.</summary>
        void UpdateBlessing()
        {
            // blessAt is cleared before the flash plays, so each scheduled flash fires exactly
            // once.
            if (blessAt <= 0f || Time.time < blessAt) return;
            blessAt = 0f;
            using (AttackFx.Scope attack = AttackFx.Begin())
            {
                BlessFlash();
            }
        }

        /// <summary>
        /// What the blessing looks like as the serving leaves: a halo spark
        /// burst and puff at the ladle, a ring at higher tiers, and the kit's
        /// halo flare. Scales with the blessing level.
        /// </summary>
        void BlessFlash()
        {
            // Tier is taken from at least rank 1, so a flash that plays with no level still has a
            // look.
            int tier = KitchenLooks.Tier(Mathf.Max(1, HolyLevel));
            Vector3 ladleAt = LadlePosition();
            Color halo = KitchenLooks.Halo(tier);
            Fx.Burst(FxKind.Spark, ladleAt, Color.Lerp(halo, Color.white, 0.3f),
                8 + 3 * tier, 3f + 0.5f * tier, 0.09f + 0.015f * tier, 0.3f, 0.08f);
            Fx.Burst(FxKind.Puff, ladleAt, halo, 2 + tier / 2, 0.8f,
                0.3f + 0.06f * tier, 0.22f, 0.04f);
            if (tier >= 3) Fx.Ring(ladleAt, halo, 0.35f + 0.1f * tier, 12 + 2 * tier, 0.12f);
            if (kit != null) kit.FlareHalo(0.6f + 0.1f * tier);
            Sfx.Play(SfxId.Ding, 0.07f + 0.01f * tier, pitch: 1.75f, pitchJitter: 0.08f);
        }

        /// <summary>
        /// What a blessed serving looks like and does the frame it lands: the
        /// puddle is blessed, with a halo spark burst and ring, and a beam at
        /// higher tiers. Never a coroutine: drives <c>Fx</c> directly.
        /// </summary>
        static void SplatBlessed(SlopGlob glob, SlopPuddle puddle,
                                 Vector3 p, float r)
        {
            int tier = KitchenLooks.Tier(glob.HolyLevel);
            Color halo = KitchenLooks.Halo(tier);
            puddle.Bless(glob.HolyLevel);
            Fx.Burst(FxKind.Spark, p + Vector3.up * 0.25f, halo,
                4 + 2 * tier, 3f, 0.1f, 0.4f, r * 0.3f);
            Fx.Ring(p + Vector3.up * 0.08f, halo, r * 0.85f, 14 + 2 * tier, 0.25f);
            if (tier >= 4) KitchenBeam.Play(p, 0.5f + 0.1f * tier, 4f + tier, halo, 0.4f);
        }

        /// <summary>
        /// Schedules the Carving Knife's slash a beat (<see cref="ChopBeat"/>)
        /// into the chop move's release. Only the chop move carries it.
        /// </summary>
        void ServeCarved(ArmMove move, float release)
        {
            if (CarveLevel <= 0 || move != ArmMoves.LadleChop || release <= 0.01f) return;
            // The delay is scaled to how fast the swing actually plays. ChopBeat is taken as a
            // share of the move's own release, then stretched to the release the animator reports.
            // For example, with move.Release 0.5 and a reported release of 0.4, the slash falls
            // 0.27 × 0.4 / 0.5 = 0.216 s after the throw.
            chopAt = Time.time + ChopBeat * release / move.Release;
        }

        /// <summary>Drives <see cref="ServeCarved"/>' slash FX.</summary>
        void UpdateCarving()
        {
            // Same zero-means-none rule as the blessing: the slash fires once, then is cleared.
            if (chopAt <= 0f || Time.time < chopAt) return;
            chopAt = 0f;
            using (AttackFx.Scope attack = AttackFx.Begin())
            {
                Chop();
            }
        }

        void Chop()
        {
            int tier = KitchenLooks.Tier(Mathf.Max(1, CarveLevel));
            Vector3 sweepOn = LadlePosition();
            Color steel = KitchenLooks.Cut(tier);
            KitchenLooks.Slash(sweepOn + Vector3.up * 0.35f, Vector3.down,
                0.35f, steel, 0.07f + 0.008f * tier);
            Fx.Burst(FxKind.Spark, sweepOn, steel, 3 + tier, 3f, 0.07f, 0.2f, 0.05f);
            Sfx.Play(SfxId.Whoosh, 0.16f, pitch: 1.7f, pitchJitter: 0.06f);
            OrbitWeapon spit = KitchenLooks.Blades;
            if (spit != null) spit.Pulse(0.2f + 0.08f * tier);
        }

        /// <summary>
        /// Chopped bits flying the instant a carved serving lands: debris in
        /// the glob's own tone and, from tier 2, steel sparks. Never a
        /// coroutine: drives <c>Fx</c> directly.
        /// </summary>
        static void SplatCarved(SlopGlob glob, Vector3 p, float r)
        {
            int tier = KitchenLooks.Tier(glob.CarveLevel);
            Color steel = KitchenLooks.Cut(tier);
            Fx.Burst(FxKind.Debris, p + Vector3.up * 0.25f, glob.Tone,
                4 + 2 * tier, 4.5f, 0.1f + 0.015f * tier, 0.6f, 0.15f);
            if (tier >= 2) Fx.Burst(FxKind.Spark, p + Vector3.up * 0.3f, steel,
                3 + tier, 3.5f, 0.07f, 0.25f, r * 0.3f);
            if (tier >= 5) Fx.Ring(p + Vector3.up * 0.08f, steel, r * 0.9f, 16, 0.2f);
        }

        /// <summary>Dresses a served glob with whatever on-hit effects the player's kit carries.</summary>
        void Dress(SlopGlob glob, bool fused, bool charged)
        {
            // A fused glob burns at rank 1 or higher even when the kit has no fire level. A charge
            // does the same for static.
            if (FireLevel > 0 || fused) glob.Burn(Mathf.Max(1, FireLevel), fused);
            if (ZapLevel > 0 || charged) glob.Crackle(Mathf.Max(1, ZapLevel));
            if (HolyLevel > 0) glob.Bless(HolyLevel);
            if (CarveLevel > 0) glob.Carve(CarveLevel);
        }

        /// <summary>
        /// Schedules the throw's blessing flash and Carving Knife slash across
        /// the swing's release.
        /// </summary>
        void Serve(ArmMove move, float release)
        {
            ServeBlessed(release);
            ServeCarved(move, release);
        }

        /// <summary>
        /// Shows the fire fuse and/or the static charge at the ladle. With a
        /// release, the flourish is deferred to <see cref="FlareShare"/> of it;
        /// otherwise it plays at once.
        /// </summary>
        void Flourish(bool fire, bool zap, float release)
        {
            flareFire = fire;
            flareZap = zap;
            // Releases of 0.01 s or less count as "no swing", and the flourish plays at once. This
            // happens, for example, when the kit has no animator and TryFire passes 0.
            if (release <= 0.01f)
            {
                Flare();
                return;
            }
            flareAt = Time.time + release * FlareShare;
        }

        protected override void Update()
        {
            base.Update();
            UpdateBlessing();
            UpdateCarving();
            // The flourish uses the same zero sentinel. It only waits here when Flourish was given
            // a real release.
            if (flareAt <= 0f || Time.time < flareAt) return;
            flareAt = 0f;
            using (AttackFx.Scope attack = AttackFx.Begin())
            {
                Flare();
            }
        }

        void Flare()
        {
            Vector3 pot = LadlePosition();
            if (flareFire)
            {
                int tier = Mathf.Max(1, FireLevel);
                int band = KitchenLooks.Tier(tier);
                FireRopeLook gas = FireRopeLooks.For(tier);
                for (int i = 0; i < 2 + band; i++)
                {
                    Fx.Burst(FxKind.Puff, pot + Vector3.up * (0.12f + 0.28f * i),
                        i % 2 == 0 ? gas.Outer : gas.Core, 2, 1.4f + 0.3f * i,
                        Mathf.Max(0.12f, 0.3f + 0.05f * band - 0.03f * i), 0.32f, 0.06f);
                }
                // A burst of rope fire at the pot.
                RopeFire.Burst(pot, tier, 1.5f);
                Fx.Burst(FxKind.Spark, pot, StatusTuning.BurnColor, 14, 4f, 0.12f, 0.35f, 0.15f);
                Sfx.Play(SfxId.FireballLaunch, 0.3f, pitch: 1.35f, pitchJitter: 0.06f);
                Sfx.Play(SfxId.FireballBoom, 0.2f, pitch: 1.6f, pitchJitter: 0.06f);
            }
            if (flareZap)
            {
                int tier = Mathf.Max(1, ZapLevel);
                int band = KitchenLooks.Tier(tier);
                Color hum = KitchenLooks.Arc(band);
                for (int i = 0; i < 3 + band; i++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    // The vertical part is forced up so the flourish arcs never dive into the
                    // ground.
                    dir.y = Mathf.Abs(dir.y);
                    ZapArc.Play(pot, pot + dir * (0.6f + 0.15f * band), hum, 0.14f, 0.04f + 0.01f * band);
                }
                // One arc from the pot to the rig's tray point; rigs without
                // a model do nothing.
                CharacterRig rig = kit != null ? kit.ModelRig : null;
                if (rig != null) ZapArc.Play(pot, rig.PointPosition("Tray"), hum, 0.16f, 0.05f);
                Fx.Burst(FxKind.Spark, pot, StatusTuning.ShockColor, 12, 4f, 0.08f, 0.3f, 0.12f);
                Sfx.Play(SfxId.Zap, 0.35f, pitch: 1.3f, pitchJitter: 0.06f);
            }
        }

        /// <summary>
        /// The element looks that play the instant a dressed serving lands:
        /// fire sets the puddle simmering, static sets it humming, then the
        /// blessed and carved looks follow.
        /// </summary>
        void SplatLooks(SlopGlob glob, SlopPuddle puddle, Vector3 p, float r)
        {
            // A glob with no element skips the effect scope entirely.
            if (glob.FireLevel <= 0 && glob.ZapLevel <= 0 && glob.HolyLevel <= 0 && !glob.Carved) return;
            using (AttackFx.Scope attack = AttackFx.Begin())
            {
                if (glob.FireLevel > 0) { puddle.Simmer(glob.FireLevel); SplatFire(glob, p, r); }
                if (glob.ZapLevel > 0) { puddle.Hum(glob.ZapLevel); SplatZap(glob, p, r); }
                if (glob.HolyLevel > 0) SplatBlessed(glob, puddle, p, r);
                if (glob.Carved) SplatCarved(glob, p, r);
            }
        }

        static void SplatFire(SlopGlob glob, Vector3 p, float r)
        {
            int tier = glob.FireLevel;
            int band = KitchenLooks.Tier(tier);
            FireRopeLook rope = FireRopeLooks.For(tier);
            // The rope fire lasts longer for bigger globs: 0.8 + 0.5 × size.
            RopeFire.Burst(p + Vector3.up * 0.2f, tier, DropPuddleLife + 0.5f * glob.Size);
            Fx.Burst(FxKind.Puff, p + Vector3.up * 0.3f, rope.Outer, 3 + band, 2.5f,
                0.3f + 0.06f * band, 0.35f, r * 0.4f);
            if (band >= 2) RopeFire.Ring(p + Vector3.up * 0.1f, tier, r * DropPuddleLife);
            Sfx.Play(SfxId.FireballBoom, 0.1f + 0.03f * band, UnityEngine.Random.Range(1.4f, 1.7f), 0.06f);
            if (!glob.Fused) return;
            // A fused glob goes up in a column of flame and smoke with a wide
            // ring of rope fire.
            for (int i = 0; i < 3 + band; i++)
            {
                Fx.Burst(FxKind.Puff, p + Vector3.up * (0.3f + 0.45f * i),
                    i % 2 == 0 ? rope.Outer : rope.Core, 3, 1.5f,
                    Mathf.Max(0.2f, 0.5f + 0.12f * band - 0.04f * i), 0.45f, 0.25f);
            }
            Fx.Burst(FxKind.Spark, p + Vector3.up * 0.5f, rope.Crack, 10 + 3 * band, 7f, 0.1f, 0.5f, 0.3f);
            Fx.Burst(FxKind.Puff, p + Vector3.up * (1.2f + 0.4f * band), rope.SmokeColor,
                4, 1f, 0.6f, 1f, 0.4f);
            RopeFire.Ring(p + Vector3.up * 0.1f, tier, r * 1.5f);
            Fx.Ring(p + Vector3.up * 0.1f, rope.Core, r * 1.1f, 18, 0.35f);
            Sfx.Play(SfxId.FireballBoom, 0.35f, pitch: 1.1f, pitchJitter: 0.06f);
            ThirdPersonCamera.Shake(0.08f + 0.02f * band);
        }

        /// <summary>
        /// Short lightning arcs from the landing point out to the edge of the
        /// splash, in the band's colour; a charged glob throws three more.
        /// </summary>
        static void SplatZap(SlopGlob glob, Vector3 p, float r)
        {
            int band = KitchenLooks.Tier(glob.ZapLevel);
            Color hum = KitchenLooks.Arc(band);
            // Example: at band 2 a charged glob throws 1 + 1 + 3 = 5 arcs.
            int strokes = 1 + band / 2 + (glob.Charged ? 3 : 0);
            for (int i = 0; i < strokes; i++)
            {
                // The arc end is pushed out to 0.6–1.1 of the splash radius, in a random flat
                // direction.
                Vector2 reach = UnityEngine.Random.insideUnitCircle.normalized * r * UnityEngine.Random.Range(0.6f, 1.1f);
                ZapArc.Play(p + Vector3.up * 0.15f, p + new Vector3(reach.x, 0.1f, reach.y),
                    hum, 0.12f, 0.04f + 0.01f * band);
            }
            Fx.Burst(FxKind.Spark, p + Vector3.up * 0.2f, hum, 4 + 2 * band, 4f, 0.07f, 0.25f, r * 0.3f);
            Sfx.Play(SfxId.Zap, 0.12f + 0.03f * band, UnityEngine.Random.Range(1.2f, 1.5f), 0.06f);
        }
        public float range = 14f;

        // --- Kit-modified values ---------------------------------------------

        /// <summary>The ranks of the kit tools the player holds; 0 without the kit.</summary>
        int Hot { get { return kit != null ? kit.Rank("hot") : 0; } }
        int Ladle { get { return kit != null ? kit.Rank("ladle") : 0; } }
        int Family { get { return kit != null ? kit.Rank("family") : 0; } }

        /// <summary>
        /// The cooldown drops by 0.05 s per level after the first: 1.55 s at level 1, 1.25 s at
        /// level 7.
        /// </summary>
        protected override float BaseCooldown { get { return 1.55f - 0.05f * (Level - 1); } }

        /// <summary>The kit's shared ladle scale on damage (neutral without the kit).</summary>
        float Buff { get { return kit != null ? kit.LadleScale : 1f; } }

        /// <summary>Splash is the main read of this tool; hot and the ladle scale multiply it, each family rank trims it.</summary>
        float SplashDamage { get { return (7f + 2.2f * (Level - 1)) * (1f + 0.4f * Hot) * (1f - 0.1f * Family) * Buff; } }
        /// <summary>Each puddle nibbles a little; they add up over its lifetime.</summary>
        float TickDamage { get { return (2.6f + 0.9f * (Level - 1)) * (1f + 0.4f * Hot) * (1f - 0.1f * Family) * Buff; } }
        /// <summary>
        /// Example: at level 1 with two Ladle ranks and an area multiplier of 1, the radius is 1.7
        /// × 1.5 = 2.55.
        /// </summary>
        float Radius { get { return 1.7f * AreaMultiplier * (1f + 0.25f * Ladle) * (1f + 0.04f * (Level - 1)); } }
        /// <summary>How long a puddle lasts: each hot rank cuts it short, levels stretch it.</summary>
        float PuddleLife { get { return 3.6f * (1f - 0.2f * Hot) * (1f + 0.05f * (Level - 1)); } }
        /// <summary>One glob, +1 at level 4 and again at 7, plus extra projectiles and family ranks.</summary>
        int Count { get { return 1 + (Level >= 4 ? 1 : 0) + (Level >= 7 ? 1 : 0) + ExtraProjectiles + Family; } }

        public override string NextLevelDescription { get
        {
            int next = Level + 1;
            // The wording matches the glob steps in Count at levels 4 and 7.
            return (next == 4 || next == 7)
                ? "+1 glob per serving, +2 damage"
                : "+2 damage, bigger and longer-lasting puddles";
        }}

        private static readonly List<Enemy> targets = new List<Enemy>();

        protected override void Awake()
        {
            base.Awake();
            // The kit is looked up on this object or a parent. Without it, every kit rank reads 0
            // and the scale reads 1.
            kit = GetComponentInParent<LunchLadyKit>();
            globs = new ComponentPool<SlopGlob>(SlopGlob.Create);
            puddles = new ComponentPool<SlopPuddle>(SlopPuddle.Create);
        }

        protected override bool TryFire()
        {
            Vector3 from = Owner.position;
            // The target list is a shared static buffer refilled on every volley, holding the
            // nearest 8 at most. Only read it during TryFire.
            EnemyRegistry.GetNearest(from, range, 8, targets);
            // With nobody within range, nothing is thrown and false is returned. No servings are
            // taken and no rolls are made in this case.
            if (targets.Count == 0) return false;

            // Every serving the kit has banked rides this volley out — bigger
            // globs and extra ones — and is spent now.
            int servings = kit != null ? kit.TakeServings() : 0;
            // Each banked serving grows every glob in the volley by 15%. Sizes feed the splash
            // radius, the splash damage and the puddle tick below.
            float showOff = 1f + 0.15f * servings;
            // Two banked servings buy one extra glob, because of integer division. Three servings
            // give +1 glob and a size factor of 1.45.
            int count = Count + servings / 2;

            Vector3 pot = LadlePosition();
            // Each fuse is rolled once per volley. Either one turns the throw
            // into the flourish; otherwise the Carving Knife picks the chop,
            // and a plain throw is a lob.
            bool fusable = LightFuse != null && LightFuse();
            bool chargeable = ZapFuse != null && ZapFuse();
            // A fuse or charge always wins over the Carving Knife when choosing the arm move. Only
            // a plain volley with a knife gets the chop, which is the only move ServeCarved acts
            // on.
            ArmMove move = (fusable || chargeable) ? ArmMoves.LadleFlourish
                : CarveLevel > 0 ? ArmMoves.LadleChop : ArmMoves.LadleLob;
            // Without a kit or its animator, the release is 0. Globs then leave at once, and every
            // scheduled look plays immediately.
            float release = (kit != null && kit.ModelAnimator != null)
                ? kit.ModelAnimator.PlayAttack(move, true,
                    targets[0].Position - from, VolleyInterval) : 0f;

            // Each glob heads for its own target, led by the time it spends in
            // the ladle and in the air, so a volley blankets a group instead of
            // stacking one puddle where they all stood.
            Transform bowl = LadlePoint();
            // Spray drops per serving shrink as globs are added. One glob throws 4 drops, three
            // globs throw 2 each, and five or more throw 1, so there is always at least one drop
            // beside every serving.
            int spray = Mathf.Clamp(5 - count, 1, SprayDrops);
            for (int i = 0; i < count; i++)
            {
                // When there are more globs than targets, the indices wrap, and later globs pick
                // targets again from the nearest.
                Enemy mark = targets[i % targets.Count];
                float dist = Vector3.Distance(pot, mark.FeetPosition);
                // This lead time matches the flight time passed to Launch below (0.42 + 0.02 per
                // metre), plus the ladle hold. At 10 m with no swing, the target is led 0.62 s.
                Vector3 lead = Weapon.Lead(mark, release + 0.42f + dist * 0.02f);
                // The first glob stays within 0.3 of the led point, and the rest scatter up to
                // 1.4. The volley keeps one accurate hit and spreads the others.
                Vector2 land0 = UnityEngine.Random.insideUnitCircle * (i == 0 ? 0.3f : 1.4f);
                Vector3 target0 = lead + new Vector3(land0.x, 0f, land0.y);
                // The scatter only moves the landing sideways: put it back on
                // whatever ground is actually at that spot.
                if (World.TryGround(target0, mark.FeetPosition.y + 1f, out float groundY)) target0.y = groundY;
                // The flight time is taken again from the grounded landing point, so it can differ
                // slightly from the lead estimate above.
                float groundDist = Vector3.Distance(pot, target0);
                SlopGlob glob = globs.Get();
                glob.Launch(pot, target0, 0.42f + groundDist * 0.02f, 1.8f + groundDist * 0.08f,
                    showOff * MainShare, Hot > 0, OnLanded, globs.Release);
                // Only the first glob of the volley carries the fuse or charge the roll granted.
                // The others get only the kit's standing levels.
                Dress(glob, fusable && i == 0, chargeable && i == 0);
                if (fusable && i == 0) glob.Flambe();
                if (chargeable && i == 0) glob.Spark();
                // With a swing playing, the glob waits in the ladle until the
                // release.
                if (release > 0.01f && bowl != null)
                    glob.HoldIn(bowl, release, i);
                Spray(pot, target0, showOff * MainShare, spray, release, bowl);
            }
            // The flourish is only scheduled when a roll came up. Its flags are then read by Flare
            // when it plays.
            if (fusable || chargeable) Flourish(fusable, chargeable, release);
            Serve(move, release);
            Sfx.Play(SfxId.Whoosh, 0.25f, pitch: 0.8f, pitchJitter: 0.06f);
            // A volley that spends a full set of banked servings gets called out.
            if (kit != null && servings >= kit.ServingCap)
                DamagePopups.Spawn(Owner.position + Vector3.up * 2f, "FAMILY STYLE!",
                    LunchLadyKit.Pink, 1.3f);
            return true;
        }

        /// <summary>
        /// The spray spreads across the serving's line: each drop picks a
        /// bearing in a fan as wide as the splash radius (<see cref="Radius"/>)
        /// times <see cref="SprayWidth"/>, at about the serving's distance from
        /// the caster. The drops are smaller, and each leaves its own shorter
        /// puddle.
        /// </summary>
        void Spray(Vector3 from, Vector3 centre, float size, int drops, float release, Transform bowl)
        {
            Vector3 along = Flat(centre - Owner.position);
            // If the landing point is straight above or below the owner, the flattened direction
            // is zero. In that case the owner's facing is used instead.
            if (along == Vector3.zero) along = Flat(Owner.forward);

            Vector3 toCenter = centre - Owner.position;
            toCenter.y = 0f;
            // The distance is floored at 2 so that very close servings don't blow the fan open.
            // With a radius of 1.7, the half-angle is atan(2.125 / 5) ≈ 23° at 5 m and ≈ 47° at 2
            // m, and it is capped at SprayAngle.
            float centerDist = Mathf.Max(2f, toCenter.magnitude);
            float angle = Mathf.Min(SprayAngle, Mathf.Atan2(Radius * SprayWidth, centerDist) * Mathf.Rad2Deg);

            for (int i = 0; i < drops; i++)
            {
                // A lone drop goes to a random side at the fan's edge. Several drops are spaced
                // evenly edge to edge (four give −1, −⅓, ⅓ and 1 times the angle). All bearings
                // get ±6° of jitter.
                float bearing = drops == 1
                    ? (UnityEngine.Random.value < 0.5f ? -1f : 1f) * angle + UnityEngine.Random.Range(-6f, 6f)
                    : Mathf.Lerp(-1f, 1f, i / (drops - 1f)) * angle + UnityEngine.Random.Range(-6f, 6f);
                Vector3 target = Owner.position + Quaternion.Euler(0f, bearing, 0f) * along
                    * (centerDist + UnityEngine.Random.Range(-0.5f, 1.2f));
                // The target starts at the serving's height, so a failed ground probe still leaves
                // a usable landing point.
                target.y = centre.y;
                if (World.TryGround(target, centre.y + 1.5f, out float groundY)) target.y = groundY;

                float dist = Vector3.Distance(from, target);
                SlopGlob drop = globs.Get();
                drop.Launch(from, target, 0.42f + dist * 0.02f + UnityEngine.Random.Range(0f, 0.08f),
                    (1.8f + dist * 0.08f) * UnityEngine.Random.Range(0.75f, 1.05f),
                    size * DropShare, Hot > 0, OnLanded, globs.Release);
                drop.Spatter = true;
                Dress(drop, false, false);
                // The drops wait in the ladle too, after the serving.
                if (release > 0.01f && bowl != null) drop.HoldIn(bowl, release, i + 1);
            }
        }

        /// <summary>The point a throw leaves from: her ladle, or her chest if the rig has no ladle point.</summary>
        Vector3 LadlePosition()
        {
            Transform tip = LadlePoint();
            return tip != null ? tip.position : Owner.position + Vector3.up * 0.5f;
        }

        /// <summary>The named ladle point the swing works from; null without her model rig.</summary>
        Transform LadlePoint()
        {
            CharacterRig rig = kit != null ? kit.ModelRig : null;
            return rig != null ? rig.Point("Ladle") : null;
        }

        void OnLanded(SlopGlob glob)
        {
            Vector3 p = glob.transform.position;
            // The splash radius follows glob size. With no banked servings, a serving is 0.85 of
            // Radius and a spray drop 0.425.
            float r = Radius * glob.Size;
            using (ElementContext.Saved warm = ElementScope())
            {
                // Splash damage scales with glob size too, so a drop deals half of what a serving
                // of the same volley deals.
                AreaHits.Damage(Stats, p, r, SplashDamage * glob.Size, 2f,
                    null, true, EquipmentDamage.Signature, this);
            }

            // The splat reads what the glob carries: a fire-stirred or static
            // drop blooms in its element's color, otherwise the normal slop.
            Color tint = glob.FireLevel > 0 ? KitchenLooks.Molten(glob.FireLevel)
                : glob.ZapLevel > 0 ? KitchenLooks.Neon(glob.ZapLevel)
                : glob.Hot ? LunchLadyKit.SlopHot : LunchLadyKit.Slop;
            bool smear = glob.Spatter;
            Fx.Burst(FxKind.Debris, p + Vector3.up * 0.2f, tint, smear ? 4 : 10, 4f, 0.12f, 0.5f, 0.1f);
            Fx.Burst(FxKind.Puff, p + Vector3.up * 0.2f, new Color(tint.r, tint.g, tint.b, 0.7f), smear ? 2 : 5, 2f, 0.4f, 0.5f, 0.1f);
            Sfx.Play(SfxId.Splat, smear ? 0.2f : 0.45f,
                UnityEngine.Random.Range(0.85f, 1.15f) * (smear ? 1.25f : 1f), 0.06f);

            SlopPuddle puddle = puddles.Get();
            // A spray smear's puddle is shorter-lived than a serving's.
            puddle.Init(p, r, PuddleLife * (smear ? DropPuddleLife : 1f),
                TickDamage * glob.Size, glob.Hot, Stats, puddles.Release);
            SplatLooks(glob, puddle, p, r);
            // Spray drops still splash, puddle and show element looks, but they never raise
            // Splatted or Sparked.
            if (smear) return; // spray smears neither count nor spark
            Splatted?.Invoke(puddle, glob.Fused);
            if (glob.Charged) Sparked?.Invoke(puddle);
        }

        /// <summary>Bonus serving thrown from the kit at an aimed mark.</summary>
        public void Lob(Vector3 from, Vector3 to, float size)
        {
            // The aimed mark is snapped to the ground when found, otherwise it is used as given.
            if (World.TryGround(to, to.y + 1f, out float groundY)) to.y = groundY;
            float dist = Vector3.Distance(from, to);
            SlopGlob glob = globs.Get();
            glob.Launch(from, to, 0.42f + dist * 0.02f, 1.8f + dist * 0.08f, size, Hot > 0, OnLanded, globs.Release);
            Dress(glob, false, false);
        }

        /// <summary>Drops a puddle on the ground at a spot, sized by <paramref name="scale"/>.</summary>
        public void Spill(Vector3 at, float scale)
        {
            // A spill with no ground under the spot makes no puddle at all.
            if (!World.TryGround(at, at.y + 0.5f, out float groundY)) return;
            at.y = groundY;
            SlopPuddle puddle = puddles.Get();
            // A spilled puddle always gets the spray-drop lifetime and unscaled tick damage. Only
            // its radius follows the scale.
            puddle.Init(at, Radius * scale, PuddleLife * DropPuddleLife, TickDamage, Hot > 0, Stats, puddles.Release);
            // A blessed kit blesses the spilled puddle too.
            if (HolyLevel > 0) puddle.Bless(HolyLevel);
        }
    }
}
