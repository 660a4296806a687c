/*
 * Drives a character kit that banks honey from returning bees, feeds a queen counter, runs a
 * smoker dash that slows enemies, and mirrors the hum weapon's element levels with fire, cloud,
 * holy and wasp effects; WaspSkin builds and animates a wasp model. Each frame Update ticks the
 * glaze timer and its armour, puffs the smoker, refreshes the element looks, then runs the dash
 * smoke and any lingering patches. BeeHome is the per-bee entry that fills both counters, and
 * TryActivate starts the dash that UpdateSmoke follows until the controller stops dashing. Glaze
 * armour is added to Stats and must be taken back on expiry or destroy. The public arm hooks share
 * Time.time stamps so their animations are rate-limited.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// Beekeeper. HONEY is a full bar that fills as bees come home, heals a little for
    /// each, and Glazes at full: a heal of max health and an armour boost for a while.
    /// With Royal Jelly, QUEEN fills from the same returns and releases a swarm of bees
    /// at full.
    ///
    /// The ability is a smoker dash: it slows every enemy it passes through and
    /// scrambles the bees.
    public class BeekeeperKit : CharacterKit
    {
        // Adds flame puffs to the dash smoke when the hum has fire.
        public bool FlameSmoke;

        /// <summary>
        /// Only used for the upper puff SmokeLooks adds when FlameSmoke is set.
        /// </summary>
        static readonly Color Smoke = new Color(0.30f, 0.27f, 0.25f, 0.60f);
        public static readonly Color Honey = new Color(1f, 0.72f, 0.15f);
        public static readonly Color Bee = new Color(1f, 0.85f, 0.15f);

        // The Hum's element looks (BrateNo.HiveLooks). humLook is the weapon, looked
        // up once and followed for its levels.
        TheHumWeapon humLook;
        /// <summary>
        /// Looks the weapon up lazily: while Player or its Weapons are null it returns null and
        /// tries again on the next access, and once found the reference is kept and never
        /// re-queried.
        /// </summary>
        TheHumWeapon HumLook
        {
            get
            {
                if (humLook == null && Player != null && Player.Weapons != null)
                    humLook = Player.Weapons.Get(typeof(TheHumWeapon)) as TheHumWeapon;
                return humLook;
            }
        }
        /// <summary>
        /// Ropes, cloud and halo are made lazily the first time their element is present and kept
        /// afterwards. The tier fields remember the last seen tier so TierUps can spot changes;
        /// smoulder and holyMotes count down between ambient bursts; the Ready fields are Time.time
        /// stamps before which an arm animation is skipped.
        /// </summary>
        RopeFire smokerFire, hiveFire;
        HiveCloud cloud;
        Transform hiveHalo;
        MeshRenderer hiveHaloRenderer;
        int fireTier, zapTier, holyTier, waspTier;
        float smoulder, holyMotes;
        float stokeReady, thunderReady, beckonReady;

        /// <summary>
        /// The parent of the "Hive" point, so offsets given in TransformPoint move with the box;
        /// null without a Rig or that point.
        /// </summary>
        Transform HiveBox
        {
            get
            {
                Transform h = Rig != null ? Rig.Point("Hive") : null;
                return h != null ? h.parent : null;  // the box itself, for local motion
            }
        }

        // Follows the hum's element levels: tier ups, fire, cloud, holy.
        void UpdateLooks(float dt)
        {
            TheHumWeapon hum = HumLook;
            if (hum == null || Rig == null) return;
            // TierUps runs before UpdateFire and UpdateHoly because both read fireTier and
            // holyTier, which must already hold this frame's tiers.
            int fire = hum.FireLevel, zap = hum.ZapLevel, holy = hum.HolyLevel;
            TierUps(hum);
            UpdateFire(fire, dt);
            UpdateCloud(hum, zap);
            UpdateHoly(holy, dt);
        }

        // A tier up: the new element's burst, a popup, its sound, the flex pose.
        void TierUps(TheHumWeapon hum)
        {
            // The stored tier follows any change, down as well as up, but the burst only plays on
            // a rise, so falling a tier and climbing back plays it again.
            int t = HiveLooks.Tier(hum.FireLevel);
            if (t != fireTier) { bool up = t > fireTier; fireTier = t; if (up) FireTierUp(hum.FireLevel, t); }
            t = HiveLooks.Tier(hum.ZapLevel);
            if (t != zapTier) { bool up = t > zapTier; zapTier = t; if (up) ZapTierUp(t); }
            t = HiveLooks.Tier(hum.HolyLevel);
            if (t != holyTier) { bool up = t > holyTier; holyTier = t; if (up) HolyTierUp(t); }
            t = HiveLooks.Tier(hum.WaspLevel);
            if (t != waspTier) { bool up = t > waspTier; waspTier = t; if (up) WaspTierUp(t); }
        }

        Vector3 Feet => transform.position + Vector3.down * 0.9f;

        void FireTierUp(int level, int tier)
        {
            FireRopeLook f = FireRopeLooks.For(level);
            // The ropes are created in UpdateFire, which runs after TierUps in the same frame, so
            // on the first rise from zero these are still null and only the bursts below play. The
            // feet ring grows with tier: 2.5 at tier 1, 3.1 at tier 3.
            if (smokerFire != null) smokerFire.Ignite();
            if (hiveFire != null) hiveFire.Ignite();
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                RopeFire.Burst(Rig.PointPosition("Hive"), level, 1.4f);
                RopeFire.Burst(Rig.PointPosition("Smoker"), level, 1f);
                RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
            }
            Popup(HiveLooks.FireName(tier), f.Outer, 1.25f);
            Sfx.Play(SfxId.StingFire, 0.4f, 1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        void ZapTierUp(int tier)
        {
            Color z = HiveLooks.Arc(tier);
            Vector3 at = Rig.PointPosition("Hive");
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                // One arc per pass, 3 + tier of them: tier 2 gives five arcs of length 1.2 in
                // random directions from the hive.
                for (int i = 0; i < 3 + tier; i++)
                    ZapArc.Play(at, at + UnityEngine.Random.onUnitSphere * 1.2f, z, 0.2f, 0.05f);
                Fx.Ring(Feet, z, 2f + 0.3f * tier, 24, 0.35f);
                if (cloud != null) cloud.Flash(1f);
            }
            Popup(HiveLooks.ZapName(tier), z, 1.25f);
            Sfx.Play(SfxId.StingShock, 0.4f, 1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        void HolyTierUp(int tier)
        {
            Color h = HiveLooks.Holy(tier);
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Spark, Rig.PointPosition("Hive"), h, 16 + 4 * tier, 4f, 0.12f, 0.5f, 0.3f);
                Fx.Ring(Feet, h, 2f + 0.3f * tier, 28, 0.4f);
            }
            // Flares the hum's sanctuary aura only if it exposes one.
            AuraWeapon sanct = HumLook != null ? HumLook.Sanctuary : null;
            if (sanct != null) sanct.Flare(0.8f);
            Popup(HiveLooks.HolyName(tier), h, 1.25f);
            Sfx.Play(SfxId.StingHoly, 0.4f, 1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        void WaspTierUp(int tier)
        {
            using (AttackFx.Scope fx = AttackFx.Begin())
                Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 0.5f, Bee,
                    14 + 3 * tier, 5f, 0.10f, 0.4f, 0.5f);
            Popup(HiveLooks.WaspName(tier), Bee, 1.25f);
            Sfx.Play(SfxId.StingSteel, 0.35f, 1.1f, 0.06f);
            Sfx.Play(SfxId.Buzz, 0.5f, 0.75f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        // ---- fire ----

        void UpdateFire(int level, float dt)
        {
            // Created once, on the first frame with fire; when the level later drops the ropes
            // stay and simply get level 0.
            if (level > 0 && smokerFire == null)
            {
                Transform nozzle = Rig.Point("Smoker"), rim = Rig.Point("Hive");
                if (nozzle != null) smokerFire = RopeFire.On(nozzle).Ball(nozzle, 0.05f, 0.45f);
                if (rim != null) hiveFire = RopeFire.On(rim).Ball(rim, 0.07f, 0.55f);
            }
            if (smokerFire != null) smokerFire.Level = level;
            // Below tier 2 the hive rope gets level 0, so only the smoker nozzle burns.
            if (hiveFire != null) hiveFire.Level = fireTier >= 2 ? level : 0;  // the hive burns from tier 2

            if (level <= 0) return;
            Transform box = HiveBox;
            // The ambient burst waits until smoulder runs out, then resets it. Mathf.Lerp clamps
            // t, so tier 1 or lower waits 0.3 s, tier 5 or higher 0.07 s, and tier 3 about 0.185
            // s.
            if (box == null || (smoulder -= dt) > 0f) return;
            smoulder = Mathf.Lerp(0.3f, 0.07f, (fireTier - 1) / 4f);
            FireRopeLook f = FireRopeLooks.For(level);
            // A random spot on the box's top face in box-local space, turned into world space.
            Vector3 at = box.TransformPoint(new Vector3(
                UnityEngine.Random.Range(-0.26f, 0.26f), 0.36f, UnityEngine.Random.Range(-0.18f, 0.18f)));
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.1f, f.SmokeColor, 1, 0.5f, 0.18f + 0.04f * fireTier, 1f, 0.05f);
                // Integer division: tiers 0 and 1 give one spark, tier 4 gives three.
                Fx.Burst(FxKind.Spark, at, f.Crack, 1 + fireTier / 2, 1.2f, 0.05f, 0.5f, 0.06f);
                // Outer wisps from tier 3 on
                if (fireTier >= 3)
                    Fx.Burst(FxKind.Puff, at, f.Outer, 1, 0.9f, 0.12f + 0.04f * fireTier, 0.3f, 0.04f);
            }
        }

        // ---- cloud ----

        void UpdateCloud(TheHumWeapon hum, int level)
        {
            // The cloud appears once the zap level is positive and then only has its Level
            // updated.
            if (level > 0 && cloud == null) cloud = HiveCloud.Make(this);
            if (cloud != null) cloud.Level = level;
        }

        /// <summary>
        /// Bursts at the hive and smoker, or at the bee if there is no Rig; the sound always plays.
        /// </summary>
        public void Stoke(HiveBee bee, int level)
        {
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                RopeFire.Burst(Rig != null ? Rig.PointPosition("Hive") : bee.transform.position, level, 1f);
                if (Rig != null)
                    RopeFire.Burst(Rig.PointPosition("Smoker"), level, 0.7f);
            }
            Sfx.Play(SfxId.FireballLaunch, 0.22f, UnityEngine.Random.Range(1.3f, 1.5f), 0.06f);
            // Only the arm move is rate-limited, to once per second; the bursts and sound above
            // play on every call.
            if (Anim == null || Time.time < stokeReady) return;
            stokeReady = Time.time + 1f;
            Anim.Play(ArmMoves.SmokerStoke, false, transform.forward);
        }

        public void ChargeBee(HiveBee bee)
        {
            if (cloud != null) cloud.Strike(bee.transform.position);
        }

        /// <summary>
        /// Flash and sound on every call; the arm move at most every 1.2 s.
        /// </summary>
        public void CallThunder()
        {
            if (cloud != null) cloud.Flash(1f);
            Sfx.Play(SfxId.Zap, 0.3f, UnityEngine.Random.Range(0.7f, 0.85f), 0.06f);
            if (Anim == null || Time.time < thunderReady) return;
            thunderReady = Time.time + 1.2f;
            Anim.Play(ArmMoves.CallThunder, true, transform.forward);
        }

        /// <summary>Where the mist pours: the cloud's belly. Falls back to the hive,
        /// then the body.</summary>
        public Vector3 CloudBelly
        {
            get
            {
                if (cloud != null) return cloud.Belly;
                return Rig != null ? Rig.PointPosition("Hive") : transform.position;
            }
        }

        /// <summary>
        /// Rate-limited to once per 1.5 s. The direction is flattened to the ground plane, and if
        /// the target is within 0.1 units horizontally the body's facing is used so normalizing a
        /// near-zero vector is avoided.
        /// </summary>
        public void Beckon(Vector3 toward)
        {
            if (Anim == null || Time.time < beckonReady) return;
            beckonReady = Time.time + 1.5f;
            Vector3 d = toward - transform.position;
            d.y = 0f;
            Anim.Play(ArmMoves.Beckon, true, d.sqrMagnitude > 0.01f ? d.normalized : transform.forward);
        }

        void SmokeLooks(Vector3 at)
        {
            TheHumWeapon hum = HumLook;
            int level = hum != null ? hum.FireLevel : 0;
            if (level <= 0) return;
            FireRopeLook f = FireRopeLooks.For(level);
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Spark, at, f.Crack, 2, 2f, 0.06f, 0.4f, 0.6f);
                // Leaving here still disposes the effect scope, since the return is inside the
                // using block.
                if (!FlameSmoke) return;
                Fx.Burst(FxKind.Puff, at, f.Outer, 2, 1.6f, 0.4f + 0.05f * fireTier, 0.45f, 0.5f);
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.4f, Smoke, 1, 0.8f, 0.70f, 1.1f, 0.4f);
            }
        }

        Color SmokerPuff(bool hard)
        {
            // Without fire the puff is grey and a hard puff is more opaque (0.8 against 0.45);
            // with fire the level's smoke colour is used and hard has no effect.
            if (HumLook == null || HumLook.FireLevel <= 0) return new Color(0.75f, 0.75f, 0.72f, hard ? 0.8f : 0.45f);
            return FireRopeLooks.For(HumLook.FireLevel).SmokeColor;   // grey is the baseline
        }

        public int HoneyStored { get; private set; }
        public int Queen { get; private set; }

        // Smoke
        readonly HashSet<Enemy> smoked = new HashSet<Enemy>();
        /// <summary>
        /// Level 1 slows by 0.5, level 3 by 0.65, and level 5 onward hits the 0.8 cap. The duration
        /// scales 2.5 s by AbilityPower; the radius scales 3 by the Area stat and AbilitySize.
        /// </summary>
        float SmokeSlow => Mathf.Min(0.8f, 0.5f + 0.075f * (AbilityLevel - 1));
        float SmokeSeconds => 2.5f * AbilityPower;
        float SmokeRadius => 3f * Stats.Get(StatType.Area) * AbilitySize;
        // Awakened: the dash leaves lingering smoke patches.
        readonly List<Vector4> screen = new List<Vector4>();   // position, expiry

        /// <summary>
        /// Fusion tuning, put back to these defaults by ResetFusionMods.
        /// </summary>
        public float RestScale = 1f;
        public float HoneyHealScale = 1f;
        public float SortieRange = float.MaxValue;
        public float StingScale = 1f;
        public float QueenScale = 1f;
        public float GlazeSeconds = DefaultGlaze;
        public const float DefaultGlaze = 6f;

        public bool RoyalJelly => Rank("royal") > 0;
        public bool Sticky => Rank("sticky") > 0;
        public bool Glazed => glazeTimer > 0f;
        public const int HoneyNeeded = 20;
        public const int QueenNeeded = 30;
        public const int QueenSwarm = 20;
        /// <summary>
        /// 30 scaled and rounded, never below 1: a scale of 0.5 needs 15 returns, and a scale of
        /// 0.01 would round to 0 and becomes 1.
        /// </summary>
        int QueenThreshold => Mathf.Max(1, Mathf.RoundToInt(QueenNeeded * QueenScale));

        float glazeTimer, glazeArmor, smokeTimer;
        bool smoking;
        float screenTick, screenDrop;

        /// <summary>The smoker put out smoke.</summary>
        public event Action SmokerUsed;
        /// <summary>An enemy caught in the smoke.</summary>
        public event Action<Enemy> Smoked;
        /// <summary>The queen released bees.</summary>
        public event Action<int> QueenReleased;

        public override void ResetFusionMods()
        {
            RestScale = HoneyHealScale = StingScale = QueenScale = 1f;
            SortieRange = float.MaxValue;
            GlazeSeconds = DefaultGlaze;
            FlameSmoke = false;
        }

        /// <summary>
        /// Makes the first bee in list order that is non-null, not already elite and not temporary
        /// into an elite; returns false if there is no hum or no bee qualifies.
        /// </summary>
        public override bool PromoteCarrier()
        {
            TheHumWeapon hum = Player.Weapons.Get(typeof(TheHumWeapon)) as TheHumWeapon;
            if (hum == null) return false;
            var bees = hum.Bees;
            for (int i = 0; i < bees.Count; i++)
                if (bees[i] != null && !bees[i].Elite && !bees[i].Temporary) { bees[i].MakeElite(); return true; }
            return false;
        }
        public override float AbilityCooldown => 5.5f;
        public override string MeterLabel => "HONEY";
        /// <summary>
        /// While glazed it shows the remaining glaze time draining from 1 to 0; otherwise honey
        /// progress, for example 5 stored gives 0.25.
        /// </summary>
        public override float MeterValue => glazeTimer > 0f ? glazeTimer / GlazeSeconds : HoneyStored / (float)HoneyNeeded;
        public override string MeterText => glazeTimer > 0f
            ? "HONEY GLAZED" : RoyalJelly ? $"{HoneyStored}/{HoneyNeeded}   queen {Queen}/{QueenThreshold}" : $"{HoneyStored}/{HoneyNeeded}";
        /// <summary>
        /// Alerts for the whole glaze, or when the queen is within three returns of release: with a
        /// threshold of 30, from 27.
        /// </summary>
        public override bool MeterAlert => glazeTimer > 0f || (RoyalJelly && Queen >= QueenThreshold - 3);
        public override Color MeterColor => Honey;

        /// <summary>
        /// Takes back armour still granted by an unfinished glaze so the stat does not keep the
        /// bonus.
        /// </summary>
        void OnDestroy()
        {
            if (glazeArmor > 0f && Stats != null) Stats.AddFlat(StatType.Armor, -glazeArmor);
        }

        /// <summary>A bee came home: +honey and a small heal; with Royal Jelly it also
        /// feeds the queen, who releases a swarm when full.</summary>
        public void BeeHome()
        {
            // Each return heals 0.4 plus 0.3 per honeycomb rank, scaled; rank 2 heals 1.0. At 20
            // stored, Glaze resets the count to 0.
            HoneyStored++;
            Health.Heal((0.4f + 0.3f * Rank("honeycomb")) * HoneyHealScale, false, true);
            if (HoneyStored >= HoneyNeeded) Glaze();
            // The queen only counts returns while Royal Jelly is held. At the threshold the
            // counter resets and the event fires with the swarm size of 20 even when no hum is
            // found.
            if (RoyalJelly)
            {
                Queen++;
                if (Queen >= QueenThreshold)
                {
                    Queen = 0;
                    var hum = Player.Weapons.Get(typeof(TheHumWeapon)) as TheHumWeapon;
                    if (hum != null) hum.ReleaseSwarm(QueenSwarm);
                    Popup("ALL HAIL THE QUEEN!", Bee, 1.4f);
                    Sfx.Play(SfxId.Buzz, 0.9f, 0.8f, 0.06f);
                    if (Anim != null) Anim.Pose(BodyPose.Flex, 0.7f);
                    QueenReleased?.Invoke(QueenSwarm);
                }
            }
        }

        /// <summary>
        /// Heals 12% of max health. Armour is only added when none is active, so glazing again
        /// during a glaze refreshes the timer without stacking, and the amount (4 plus 2 per
        /// honeycomb rank) is fixed at the first glaze.
        /// </summary>
        void Glaze()
        {
            HoneyStored = 0;
            Health.Heal(Health.Max * 0.12f, true, true);
            if (glazeArmor <= 0f)
            {
                glazeArmor = 4f + 2f * Rank("honeycomb");
                Stats.AddFlat(StatType.Armor, glazeArmor);
            }
            glazeTimer = GlazeSeconds;
            Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.5f, Honey, 16, 3f, 0.08f, 0.8f, 0.5f);
            Popup("HONEY GLAZED", Honey, 1.2f);
            Sfx.Play(SfxId.Ding, 0.4f, 0.7f, 0.06f);
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // A paused frame skips everything, so timers, smoke and patches freeze too.
            if (dt <= 0f) return;

            if (glazeTimer > 0f)
            {
                glazeTimer -= dt;
                // A honey drip every sixth frame while glazed.
                if (Time.frameCount % 6 == 0)
                    Fx.Burst(FxKind.Debris, transform.position + UnityEngine.Random.insideUnitSphere * 0.5f,
                        Honey, 1, 0.5f, 0.06f, 0.6f, 0.1f);
                // The outer check means this runs only on the frame the timer crosses zero,
                // removing the armour exactly once.
                if (glazeTimer <= 0f)
                {
                    Stats.AddFlat(StatType.Armor, -glazeArmor);
                    glazeArmor = 0f;
                }
            }

            if (Rig != null) Rig.Intensity = MeterValue;

            smokeTimer -= dt;
            if (smokeTimer <= 0f && Rig != null)
            {
                // While dashing the smoker puffs every 0.03 s with three big puffs; idle, one
                // small puff every 0.4 s.
                smokeTimer = smoking ? 0.03f : 0.4f;
                Vector3 at = Rig.PointPosition("Smoker") + Vector3.up * 0.15f;
                Fx.Burst(FxKind.Puff, at, SmokerPuff(smoking), smoking ? 3 : 1, smoking ? 2.5f : 0.4f,
                    smoking ? 0.8f : 0.2f, smoking ? 1.2f : 0.8f, 0.05f);
            }

            UpdateLooks(dt);
            if (smoking) UpdateSmoke();
            if (screen.Count > 0) UpdateScreen(dt);
        }

        /// <summary>
        /// Always succeeds. Dashes along the aim direction with a vector of 15 times AbilityReach
        /// and grants 0.35 s of invulnerability. Clearing smoked lets every enemy be caught once
        /// per dash, and zeroing screenDrop makes an awakened dash drop its first patch on the
        /// first smoke frame. A mastered ability also releases six bees.
        /// </summary>
        protected override bool TryActivate()
        {
            Vector3 dir = Controller.AimDirection;
            Controller.Dash(dir * 15f * AbilityReach, 0.45f, 2.5f, false, 0.5f);
            Health.GrantInvulnerability(0.35f);
            if (Anim != null) Anim.Play(ArmMoves.SmokerBlast, false, dir);
            smoking = true;
            smoked.Clear();
            var hum = Player.Weapons.Get(typeof(TheHumWeapon)) as TheHumWeapon;
            if (hum != null) hum.Scramble();
            if (hum != null && AbilityMastered) hum.ReleaseSwarm(6);
            screenDrop = 0f;
            Sfx.Play(SfxId.Spray, 0.5f, 0.5f, 0.06f);
            Sfx.Play(SfxId.Buzz, 0.6f, 1.1f, 0.06f);
            Popup("SMOKE 'EM!", Honey, 1f);
            SmokerUsed?.Invoke();
            return true;
        }

        /// <summary>
        /// Runs each frame of the dash. HashSet.Add returns false for an enemy already caught, so
        /// each enemy is slowed and reported once per dash however long it stays in range.
        /// </summary>
        void UpdateSmoke()
        {
            float radius = SmokeRadius;
            AreaHits.ForEach(transform.position, radius, e =>
            {
                if (!smoked.Add(e)) return;
                e.Slow(SmokeSlow, SmokeSeconds);
                e.EquipmentSmokeUntil = Time.time + 3f;
                Smoked?.Invoke(e);
            }, false);
            Vector3 at = transform.position + UnityEngine.Random.insideUnitSphere * 1.2f;
            Fx.Burst(FxKind.Puff, at, new Color(0.70f, 0.70f, 0.68f, 0.70f), 2, 1.5f, 0.9f, 1.4f, 0.4f);
            SmokeLooks(at);
            // While awakened a patch is dropped every 0.1 s and lasts 3 s, so a dash leaves a
            // trail spaced by its speed.
            if (AbilityAwakened && (screenDrop -= Time.deltaTime) <= 0f)
            {
                screenDrop = 0.10f;
                screen.Add(new Vector4(transform.position.x, transform.position.y,
                    transform.position.z, Time.time + 3f));
            }
            // Checked last, so the frame the dash ends still puts out smoke and hits enemies.
            if (!Controller.IsDashing) smoking = false;
        }

        /// <summary>
        /// Expired patches are removed first. Every 0.3 s the remaining ones pulse, with 0.7 of the
        /// dash radius and a duration capped at 2 s.
        /// </summary>
        void UpdateScreen(float dt)
        {
            screen.RemoveAll(s => Time.time >= s.w);
            screenTick -= dt;
            if (screenTick > 0f || screen.Count == 0) return;
            screenTick = 0.3f;
            float radius = SmokeRadius * 0.7f;
            float slow = SmokeSlow, seconds = Mathf.Min(SmokeSeconds, 2f);
            // Steps by two, so only every other patch puffs and slows; patches 0.1 s apart are
            // close enough that this still covers the trail.
            for (int i = 0; i < screen.Count; i += 2)
            {
                // The Vector4 to Vector3 conversion drops w, the expiry time.
                Vector3 p = screen[i];
                Fx.Burst(FxKind.Puff, p + UnityEngine.Random.insideUnitSphere * radius * 0.5f,
                    new Color(0.72f, 0.72f, 0.70f, 0.55f), 2, 0.6f, 1.1f, 1.6f, radius * 0.4f);
                AreaHits.ForEach(p, radius, e => e.Slow(slow, seconds), false);
            }
        }

        /// <summary>
        /// The halo is built once and parented to the character, not the box, and is placed in
        /// world space at a box-local point each frame. When glow turns off it is hidden rather
        /// than destroyed. It bobs by 0.03 and scales with tier: 0.26 at tier 3.
        /// </summary>
        void UpdateHoly(int level, float dt)
        {
            // From tier 2 a halo floats over the hive: slow bob, sway, growing with the tier.
            bool glow = level > 0 && holyTier >= 2;
            Transform box = HiveBox;
            if (glow && hiveHalo == null && box != null)
            {
                hiveHalo = new GameObject("Hive Halo").transform;
                hiveHalo.SetParent(transform, false);
                hiveHalo.gameObject.AddComponent<MeshFilter>().sharedMesh = AuraShapes.Halo;
                hiveHaloRenderer = hiveHalo.gameObject.AddComponent<MeshRenderer>();
                hiveHaloRenderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            if (hiveHalo != null)
            {
                if (hiveHalo.gameObject.activeSelf != glow) hiveHalo.gameObject.SetActive(glow);
                if (glow && box != null)
                {
                    float now = Time.time;
                    hiveHalo.SetPositionAndRotation(
                        box.TransformPoint(new Vector3(0f, 0.58f + 0.03f * Mathf.Sin(now * 2.1f), 0f)),
                        Quaternion.Euler(10f * Mathf.Sin(now * 1.3f), 0f, 7f * Mathf.Cos(now * 1.1f)));
                    hiveHalo.localScale = Vector3.one * (0.2f + 0.02f * holyTier);
                    hiveHaloRenderer.sharedMaterial = Prims.UnlitMat(HiveLooks.Holy(holyTier));
                }
            }

            if (level <= 0 || box == null || (holyMotes -= dt) > 0f) return;
            // Mote interval runs from 0.4 s at tier 1 down to 0.08 s at tier 5, clamped by Lerp.
            holyMotes = Mathf.Lerp(0.4f, 0.08f, (holyTier - 1) / 4f);
            using (AttackFx.Scope fx = AttackFx.Begin())
                Fx.Burst(FxKind.Puff, box.TransformPoint(new Vector3(
                    UnityEngine.Random.Range(-0.25f, 0.25f), 0.4f, UnityEngine.Random.Range(-0.15f, 0.15f))),
                    HiveLooks.Holy(holyTier), 1, 0.3f, 0.06f + 0.01f * holyTier, 1.4f, 0.02f);
        }
    }

    // ---- avatars ----

    // The wasp model: thorax, a gaster on a pivot, two wing pairs. Animate flaps the
    // wings and swaps the meshes once when the tier changes.
    public static class WaspSkin
    {
        /// <summary>
        /// Builds the children in a fixed order that Animate reads by index: thorax 0, gaster pivot
        /// 1, left wing 2, right wing 3, each wing holding its fore mesh then a hind pivot. OnBlade
        /// maps voxel coordinates to model axes and scales by 0.03. Left takes wing halves 1 and 3,
        /// right 0 and 2.
        /// </summary>
        public static void Build(Transform t)
        {
            BeeVoxels.Wasp body = BeeVoxels.Wasp.Yellowjacket;
            MeshFilter ignored;
            BeeMeshes.Attach(t, "Thorax", BeeMeshes.WaspThorax(body), BeeMeshes.WaspMat(body), out ignored);
            BeeMeshes.Attach(ModelKit.Pivot(t, "Gaster", OnBlade(BeeVoxels.WaspWaist)),
                "Body", BeeMeshes.WaspGaster(body), BeeMeshes.WaspMat(body), out ignored);
            for (int i = -1; i <= 1; i += 2)
            {
                Vector3 r = BeeVoxels.WaspWingRoot;
                Transform w = ModelKit.Pivot(t, i < 0 ? "Wing L" : "Wing R",
                    OnBlade(new Vector3(i * r.x, r.y, r.z)));
                int half = i < 0 ? 1 : 0;
                BeeMeshes.Attach(w, "Fore", BeeMeshes.WaspWing(body, half), BeeMeshes.WingMat, out ignored);
                BeeMeshes.Attach(ModelKit.Pivot(w, "Hind", OnBlade(new Vector3(0f, -0.5f, -2f))),
                    "Hind", BeeMeshes.WaspWing(body, 2 + half), BeeMeshes.WingMat, out ignored);
            }
        }

        // Voxel space to model space, scaled.
        static Vector3 OnBlade(Vector3 voxel) { return new Vector3(voxel.z, voxel.y, -voxel.x) * 0.03f; }

        /// <summary>
        /// Wings beat ±28° around a 12° mirrored bias, phase-shifted by i so bees do not flap in
        /// step. The gaster sways 6° and a flash of 1 adds 55°. Tier 0 or below is treated as tier
        /// 1.
        /// </summary>
        public static void Animate(Transform skin, Transform wingL, Transform wingR,
            float t, int i, float flash, int tier)
        {
            float wing = Mathf.Sin(t * 70f + i) * 28f;
            if (wingL != null) wingL.localRotation = Quaternion.Euler(wing - 12f, 0f, 0f);
            if (wingR != null) wingR.localRotation = Quaternion.Euler(-wing + 12f, 0f, 0f);
            skin.localPosition = Vector3.zero;
            if (skin.childCount < 4) return;    // unbuilt skin
            Transform tail = skin.GetChild(1);  // the flash flicks the gaster forward
            tail.localRotation = Quaternion.Euler(0f, 0f,
                6f * Mathf.Sin(t * 5f + i) + 55f * flash);
            // Swap the meshes once when the tier changes; the build order is fixed
            BeeVoxels.Wasp b = HiveLooks.WaspOf(Mathf.Max(1, tier));
            MeshFilter torso = skin.GetChild(0).GetComponent<MeshFilter>();
            // The mesh swap is skipped while the torso already holds the thorax mesh for this
            // tier, so it only runs after a tier change.
            if (torso == null || torso.sharedMesh == BeeMeshes.WaspThorax(b)) return;
            torso.sharedMesh = BeeMeshes.WaspThorax(b);
            torso.GetComponent<MeshRenderer>().sharedMaterial = BeeMeshes.WaspMat(b);
            Component gaster = tail.GetChild(0);
            gaster.GetComponent<MeshFilter>().sharedMesh = BeeMeshes.WaspGaster(b);
            gaster.GetComponent<MeshRenderer>().sharedMaterial = BeeMeshes.WaspMat(b);
            // w = 0 is the left pair at child 2, taking halves 1 and 3 as Build gave it; w = 1 is
            // the right pair, taking 0 and 2.
            for (int w = 0; w < 2; w++)
            {
                Transform pair = skin.GetChild(2 + w);
                pair.GetChild(0).GetComponent<MeshFilter>().sharedMesh = BeeMeshes.WaspWing(b, w == 0 ? 1 : 0);
                pair.GetChild(1).GetChild(0).GetComponent<MeshFilter>().sharedMesh =
                    BeeMeshes.WaspWing(b, w == 0 ? 3 : 2);
            }
        }
    }
}
