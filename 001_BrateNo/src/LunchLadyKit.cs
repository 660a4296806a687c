/*
 * Drives a lunch-lady character kit: each frame it reads the fire, zap, holy and carve levels off
 * the ladle weapon, maps each to a look tier, plays a flourish when a tier rises and keeps up
 * steady sparks, motes and arcs. Kills in the slop puddle may drop pooled food; eating heals and
 * banks servings up to a cap, which the meter shows and TakeServings hands out and zeroes. The Q
 * ability dashes with a tray, hits each enemy once per shove and spills slop along the way. Awake
 * builds the food pool and subscribes to the static kill event, which OnDestroy drops.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class LunchLadyKit : CharacterKit
    {
        public static readonly Color Slop = new Color(0.56f, 0.62f, 0.26f);
        /// <summary>
        /// Blended 35% into the carve-tier popup colour in CarveTierUp.
        /// </summary>
        public static readonly Color SlopHot = new Color(1.0f, 0.52f, 0.14f);
        public static readonly Color Pink = new Color(1.0f, 0.6f, 0.65f);

        /// <summary>
        /// Base serving cap; ServingCap adds ServingCapBonus, so the cap is 5 with no fusion bonus.
        /// </summary>
        public const int MaxServings = 5;
        // ── Blessing ─────────────────────────────────────────────────────
        LadleHalo ladleHalo;
        /// <summary>
        /// Last holy tier seen, so that UpdateBlessing plays HolyTierUp only when the tier rises; a
        /// drop just updates it quietly.
        /// </summary>
        int holyTier;
        /// <summary>
        /// Fractional motes carry over between frames, so low frame times still emit at the right
        /// average rate.
        /// </summary>
        float holyMotes;        // mote budget (accumulator)

        // ── Carving ──────────────────────────────────────────────────────
        int carveTier;
        /// <summary>
        /// Counts down to the next tip glint; it is only reset once it reaches zero and the carve
        /// tier is above zero.
        /// </summary>
        float glintTimer;       // glint cadence
        // ── The ladle's own temperatures ─────────────────────────────────
        RopeFire ladleFire;
        DailySpecialWeapon ladleWeapon;     // lazy: the weapon may arrive after the kit
        /// <summary>
        /// Last fire and zap tiers seen, compared each frame in UpdateLooks to detect rises.
        /// </summary>
        int fireTier, zapTier;
        float crackleTimer;

        ComponentPool<FoodPickup> foodPool;
        System.Action<FoodPickup> releaseFood;
        /// <summary>
        /// Live food pickups; DropFood refuses new ones at 40, and releaseFood counts them back
        /// down.
        /// </summary>
        int activeFood;

        public int Servings { get; private set; }
        // defensive hooks per fusion -- safe defaults
        public int ServingCapBonus = 0;
        /// <summary>
        /// A value other than 1 turns on the aura branch in OnEnemyKilled and scales the drop
        /// chance there.
        /// </summary>
        public float FoodChanceInAura = 1f;
        public bool FireCooksFood = false;
        public float RawFoodLife = 22f;
        public float HelpingBuffUntil = 0f;
        public const float HelpingBuff = 1.2f;

        /// <summary>
        /// Holy upgrade on the ladle: a halo over the bowl and a steady stream of motes off it.
        /// </summary>
        void UpdateBlessing(float dt)
        {
            DailySpecialWeapon ladle = Ladle;
            // With no ladle found yet the level is read as 0, so the tier and the halo stay off.
            int tier = KitchenLooks.Tier(ladle != null ? ladle.HolyLevel : 0);
            if (tier != holyTier)
            {
                bool up = tier > holyTier;
                holyTier = tier;
                if (up) HolyTierUp(tier);
            }

            Transform bowl = Rig != null ? Rig.Point("Ladle") : null;
            // The halo is made only once, on the first frame with a positive tier and a bowl
            // point; later frames only set its tier.
            if (tier > 0 && ladleHalo == null && bowl != null)
                ladleHalo = LadleHalo.Over(this, bowl);
            if (ladleHalo != null) ladleHalo.Tier = tier;
            if (tier <= 0 || bowl == null) return;

            // Motes per second grow with tier: tier 2 gives 1.5 + 3 = 4.5 per second, so at dt
            // 0.016 about 0.072 builds up per frame, giving a puff roughly every 14 frames.
            holyMotes += dt * (1.5f + 1.5f * tier);
            Color gold = KitchenLooks.Halo(tier);
            // A long frame can hold several whole motes, so the loop emits all of them and keeps
            // the remainder.
            while (holyMotes >= 1f)
            {
                holyMotes -= 1f;
                Fx.Burst(FxKind.Puff, bowl.position + Random.insideUnitSphere * 0.08f, gold,
                         1, 0.25f, 0.04f + 0.01f * tier, 1.1f, 0f);
            }
        }

        void HolyTierUp(int tier)
        {
            Color gold = KitchenLooks.Halo(tier);
            KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, gold, 0.7f);
            Fx.Ring(Feet + Vector3.up * 0.1f, gold, 2f + 0.3f * tier, 28, 0.35f);
            Fx.Burst(FxKind.Spark, LadleTip, gold, 14 + 3 * tier, 5f, 0.12f, 0.45f, 0.15f);
            FlareHalo(1.0f);
            Popup(KitchenLooks.HolyName(tier), gold, 1.25f);
            Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>
        /// Flares the halo, if the ladle wears one.
        /// </summary>
        public void FlareHalo(float k)
        {
            if (ladleHalo != null) ladleHalo.Flare(k);
        }

        /// <summary>
        /// Carving upgrade on the ladle: a glint off the tip now and then.
        /// </summary>
        void UpdateCarving(float dt)
        {
            DailySpecialWeapon ladle = Ladle;
            int tier = KitchenLooks.Tier(ladle != null ? ladle.CarveLevel : 0);
            if (tier != carveTier)
            {
                bool up = tier > carveTier;
                carveTier = tier;
                if (up) CarveTierUp(tier);
            }
            // The timer is only decremented while the tier is positive and a rig exists; the first
            // glint after an upgrade fires at once if the timer is already at zero or below.
            if (tier <= 0 || Rig == null || (glintTimer -= dt) > 0f) return;
            // Mathf.Lerp clamps its factor, so tier 1 waits 1.2 s, tier 3 waits 0.775 s and tier 5
            // or more waits 0.35 s, each jittered by 0.7 to 1.3.
            glintTimer = Mathf.Lerp(1.2f, 0.35f, (tier - 1) / 4f) * Random.Range(0.7f, 1.3f);
            Fx.Burst(FxKind.Spark, LadleTip + Random.insideUnitSphere * 0.1f,
                     KitchenLooks.Cut(tier), 1, 0.2f, 0.16f + 0.02f * tier, 0.18f, 0f);
        }

        void CarveTierUp(int tier)
        {
            Color cut = KitchenLooks.Cut(tier);
            OrbitWeapon blades = KitchenLooks.Blades;
            if (blades != null) blades.Pulse();
            Fx.Ring(Feet + Vector3.up * 0.3f, cut, 2.4f + 0.3f * tier, 28, 0.2f);
            Fx.Burst(FxKind.Spark, LadleTip, cut, 14 + 3 * tier, 5f, 0.1f, 0.35f, 0.1f);
            Popup(KitchenLooks.CarveName(tier), Color.Lerp(cut, SlopHot, 0.35f), 1.25f);
            Sfx.Play(SfxId.StingSteel, 0.3f, 1.05f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        DailySpecialWeapon Ladle
        {
            get
            {
                // Looked up lazily and cached; while no ladle exists the lookup is retried on
                // every read, and once found it is never refreshed.
                if (ladleWeapon == null && Player != null && Player.Weapons != null)
                    ladleWeapon = Player.Weapons.Get(typeof(DailySpecialWeapon)) as DailySpecialWeapon;
                return ladleWeapon;
            }
        }

        void SetUpLooks()
        {
            ladleFire = RopeFire.On(this);
            Transform bowl = Rig != null ? Rig.Point("Ladle") : null;
            // The fire ball attaches to the bowl point only if the rig has one; otherwise the fire
            // component exists without a ball.
            if (bowl != null) ladleFire.Ball(bowl, 0.12f, 0.7f);
        }

        void UpdateLooks(float dt)
        {
            DailySpecialWeapon ladle = Ladle;
            int fire = ladle != null ? ladle.FireLevel : 0;
            int zap = ladle != null ? ladle.ZapLevel : 0;

            // The raw fire level goes to the rope fire every frame, while the flourish below
            // depends only on the coarser tier.
            if (ladleFire != null) ladleFire.Level = fire;

            int fireTierNow = KitchenLooks.Tier(fire);
            if (fireTierNow != fireTier)
            {
                bool up = fireTierNow > fireTier;
                fireTier = fireTierNow;
                if (up) FireTierUp(fire, fireTierNow);
            }

            int zapTierNow = KitchenLooks.Tier(zap);
            if (zapTierNow != zapTier)
            {
                bool up = zapTierNow > zapTier;
                zapTier = zapTierNow;
                if (up) ZapTierUp(zapTierNow);
            }
            // Blessing and carving run after the fire and zap checks, so on one frame with several
            // rises the stingers play in fire, zap, holy, carve order.
            if (zapTier > 0) Crackle(dt);
            UpdateBlessing(dt);

            UpdateCarving(dt);
        }

        Vector3 LadleTip => Rig != null ? Rig.PointPosition("Ladle") : transform.position;
        Vector3 Feet => transform.position + Vector3.down * 0.9f;

        void FireTierUp(int level, int tier)
        {
            FireRopeLook look = FireRopeLooks.For(level);
            if (ladleFire != null) ladleFire.Ignite();
            RopeFire.Burst(LadleTip, level, 1.6f);
            RopeFire.Ring(Feet, level, 2.2f + 0.30f * tier);
            Popup(KitchenLooks.FireName(tier), look.Outer, 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, HelpingBuff, 0.06f);  
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        void ZapTierUp(int tier)
        {
            Color arc = KitchenLooks.Arc(tier);
            Vector3 tip = LadleTip;
            if (Rig != null) ZapArc.Play(tip, Rig.PointPosition("Tray"), arc, 0.25f, 0.06f);
            // Stray arcs scale with tier: tier 2 draws 5 short arcs around the tip.
            for (int k = 0; k < 3 + tier; k++)
                ZapArc.Play(tip, tip + Random.onUnitSphere * HelpingBuff, arc, 0.2f, 0.05f);  
            Fx.Burst(FxKind.Spark, tip, arc, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
            Fx.Ring(Feet, arc, 2f + 0.3f * tier, 24, 0.35f);
            Popup(KitchenLooks.ZapName(tier), arc, 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1.1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>
        /// The Crackle!
        /// </summary>
        void Crackle(float dt)
        {
            crackleTimer -= dt;
            if (crackleTimer > 0f || Rig == null) return;
            // Like the glint, the interval runs from 0.5 s at tier 1 to 0.1 s at tier 5, jittered
            // by 0.6 to 1.4; tier 3 averages 0.3 s.
            crackleTimer = Mathf.Lerp(0.5f, 0.1f, (zapTier - 1) / 4f) * Random.Range(0.6f, 1.4f);
            Vector3 tip = LadleTip;
            Color arc = KitchenLooks.Arc(zapTier);
            float width = 0.025f + 0.008f * zapTier;
            // Tiers 3 and up send 40% of arcs to the tray; tier 4 and up also sends 35% of the
            // rest to the ground near her feet, giving at tier 4 about 40% tray, 21% ground and
            // 39% short stray arcs.
            if (zapTier >= 3 && Random.value < 0.4f)
                ZapArc.Play(tip, Rig.PointPosition("Tray"), arc, 0.09f, width);
            else if (zapTier >= 4 && Random.value < 0.35f)
            {
                Vector2 d = Random.insideUnitCircle * 0.8f;
                ZapArc.Play(tip, Feet + new Vector3(d.x, -0.05f, d.y), arc, 0.09f, width);
            }
            else
                ZapArc.Play(tip, tip + Random.onUnitSphere * (0.25f + 0.08f * zapTier),
                            arc, 0.07f, width);
            // Integer division gives 1 spark at tier 1, 2 at tiers 2 and 3, and 3 at tiers 4 and
            // 5.
            Fx.Burst(FxKind.Spark, tip, arc, 1 + zapTier / 2, 2f, 0.05f, 0.15f, 0.05f);
        }

        // ── food: slop lands from kills in the puddle ─
        float FoodChance => 0.28f + 0.12f * Rank("leftovers");
        /// <summary>
        /// Pickup range times 1.2 plus 0.4 per leftovers rank, so rank 1 gives 1.6 times pickup
        /// range.
        /// </summary>
        public float FoodMagnet => Stats.Get(StatType.PickupRange) * (HelpingBuff + 0.40f * Rank("leftovers"));
        public bool FoodFight => Rank("foodfight") > 0;
        public float FoodFightDamage =>
            (16f + 2.5f * (Player.Experience.Level - 1)) * (1f + 0.4f * Rank("hot"));

        // ── tray custom ability ──────────────────────────────────────
        float TrayDamage => (14f + 2f * (Player.Experience.Level - 1)) * AbilityPower;
        public override float AbilityCooldown => 5.0f;
        float steamTimer;

        public override string MeterLabel => "SERVINGS";
        /// <summary>
        /// Fills from 0 to 1 as servings approach the cap: 3 of 5 reads 0.6; the rig intensity and
        /// steam rate follow it.
        /// </summary>
        public override float MeterValue => (float)Servings / ServingCap;
        /// <summary>
        /// For example 3 servings shows "+3 on the next ladle".
        /// </summary>
        public override string MeterText => Servings == 0 ? "Kitchen's open"
                                                       : Servings >= ServingCap ? "FAMILY STYLE!"
                                                       : $"+{Servings} on the next ladle";
        public override bool MeterAlert => Servings >= ServingCap;

        public int ServingCap => MaxServings + ServingCapBonus;
        /// <summary>The ladle grows while the helping buff runs.</summary>
        public float LadleScale => Time.time < HelpingBuffUntil ? HelpingBuff : 1f;

        public event System.Action<FoodPickup> Ate;

        public override void ResetFusionMods()
        {
            // Restores the same defaults the fields start with, so fusions that change them are
            // undone before mods are applied again.
            ServingCapBonus = 0;
            FoodChanceInAura = 1f;
            RawFoodLife = 22f;
            FireCooksFood = false;
            SlopPuddle.KeepBurning = false;
        }

        protected override void Awake()
        {
            base.Awake();
            foodPool = new ComponentPool<FoodPickup>(FoodPickup.Create);
            // Handed to each pickup in DropFood, so a pickup that finishes returns itself to the
            // pool and frees a slot under the 40 cap.
            releaseFood = f => { activeFood--; foodPool.Release(f); };
            Enemy.Killed += OnEnemyKilled;
            SetUpLooks();
        }

        /// <summary>
        /// Enemy.Killed is static, so without this a destroyed kit would stay subscribed and keep
        /// receiving kills.
        /// </summary>
        void OnDestroy() { Enemy.Killed -= OnEnemyKilled; }

        void OnEnemyKilled(Enemy e)
        {
            // food only drops from kills in the puddle
            bool inPuddle = SlopPuddle.Covers(e.FeetPosition);
            float chance = FoodChance;
            // The aura is checked only when a fusion has changed the multiplier; a kill covered by
            // the aura counts as in the puddle even outside it, and its chance is scaled.
            if (FoodChanceInAura != 1f)
            {
                AuraWeapon aura = FusionHost.Instance != null ? FusionHost.Instance.Aura : null;
                if (aura != null && aura.Covers(e.Position))
                {
                    inPuddle = true;
                    chance *= FoodChanceInAura;
                }
            }
            // Random.value lies in 0 to 1, so a chance of 1 or more always drops food.
            if (!inPuddle || Random.value > chance) return;
            DropFood(e.FeetPosition);
        }

        public FoodPickup DropFood(Vector3 ground)
        {
            // Returns null at the cap, so callers must handle a missing pickup.
            if (activeFood >= 40) return null;
            activeFood++;
            FoodPickup food = foodPool.Get();
            food.Init(this, ground, releaseFood);
            return food;
        }

        public void Eat(FoodPickup food)
        {
            bool cooked = food != null && food.Cooked;
            // Cooked food heals 4 and is worth 2 servings; raw food heals 2 and is worth 1. A null
            // pickup counts as raw.
            Health.Heal(cooked ? 4f : 2f, showPopup: false, equipment: true);
            // Pitch climbs 0.08 per banked serving, so the ding rises as the tray fills.
            Sfx.Play(SfxId.Ding, 0.25f, 1.1f + 0.08f * Servings, 0.06f);
            Ate?.Invoke(food);
            // At the cap the heal and the Ate event still happen; only servings stop.
            if (Servings >= ServingCap) return;
            // Clamped so a cooked meal at 4 of 5 lands on 5 rather than 6, which also shows the
            // popup.
            Servings = Mathf.Min(ServingCap, Servings + (cooked ? 2 : 1));
            if (Servings == ServingCap) Popup("SECONDS!", Pink, HelpingBuff);
        }

        public int TakeServings()
        {
            int s = Servings;
            Servings = 0;
            return s;
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // A zero frame time, as when the game is paused, skips looks, steam and the shove
            // entirely.
            if (dt <= 0f) return;
            if (Rig != null) Rig.Intensity = MeterValue;
            UpdateLooks(dt);

            // steam climbs off the tray as the servings fill
            steamTimer -= dt;
            if (steamTimer <= 0f && Rig != null)
            {
                // Steam comes every 0.6 s when empty and every 0.12 s when full; at meter 0.6 it
                // is about 0.31 s.
                steamTimer = Mathf.Lerp(0.6f, 0.12f, MeterValue);
                Fx.Burst(FxKind.Puff, Rig.PointPosition("Tray") + Vector3.up * 0.15f,
                         new Color(0.95f, 0.95f, 0.95f, 0.5f), 1, 0.6f, 0.25f, 0.8f, 0.1f);
            }

            if (shoving) UpdateShove(dt);
        }

        // ─────────────────── tray shove ───────────────────
        readonly HashSet<Enemy> shoved = new HashSet<Enemy>();
        bool shoving;
        float spillTimer;

        protected override bool TryActivate()
        {
            Vector3 dir = Controller.AimDirection;     // cursor aim
            // A second press ends the current shove, dumping the tray if mastered, and then starts
            // a fresh dash below.
            if (shoving)   // pressing Q again dumps the tray early
            {
                shoving = false;
                if (AbilityMastered) DumpTray(transform.forward);
            }
            Controller.Dash(dir * 17f * AbilityReach, 0.45f, 2.5f, false, 0.4f);
            Health.GrantInvulnerability(0.35f);
            if (Anim != null)
            {
                Anim.Lean(22f, 0.45f);
                Anim.Throw(true, -85f, 0.4f); Anim.Throw(false, -85f, 0.4f);   // both hands on the tray
            }
            shoving = true;
            // Cleared for each new shove, so an enemy can be hit once per shove but again on the
            // next one.
            shoved.Clear();
            // Zero makes the first UpdateShove spill at once, under her starting spot.
            spillTimer = 0f;
            Sfx.Play(SfxId.Charge, 0.6f, HelpingBuff, 0.06f);
            if (Random.value < 0.5f) Popup(Quips[Random.Range(0, Quips.Length)], Pink, 1f);
            return true;
        }

        static readonly string[] Quips =
            { "NO RUNNING!", "ONE SCOOP!", "CLEAN PLATE CLUB", "IT'S TUESDAY" };

        void UpdateShove(float dt)
        {
            // whoever the tray touches gets trayed
            Vector3 flat = Controller.Velocity; flat.y = 0f;
            // Uses the horizontal slide direction while moving faster than 0.1, so the hit zone
            // follows the dash even if she turns; otherwise it falls back to her facing.
            Vector3 fwd = flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward;
            EnemyRegistry.Query(transform.position + fwd * 0.7f, 1.5f * Stats.Get(StatType.Area) * AbilitySize, buffer, true);
            foreach (Enemy e in buffer)
            {
                // HashSet.Add returns false for an enemy already hit this shove, which skips it.
                if (!e.IsAlive || !shoved.Add(e)) continue;
                float dmg = Stats.RollDamage(TrayDamage, out bool crit);
                EquipmentCombat.Deal(e, dmg, crit,
                    fwd * 10f + Vector3.Cross(Vector3.up, fwd) * Random.Range(-4f, 4f),
                    EquipmentDamage.Other, this);
                // Ghost Pepper: hits inside the puddle spill an extra portion
                if (EquipmentCombat.Has(39) && SlopPuddle.Covers(e.FeetPosition))
                {
                    DailySpecialWeapon ladle = Player.Weapons.Get(typeof(DailySpecialWeapon)) as DailySpecialWeapon;
                    // The spill only happens if a point 2 ahead stays at least 2 inside the world
                    // bounds; its size grows by 0.25 per equipment stack.
                    Vector3 bang = e.FeetPosition + fwd * 2f;      // the portion lands ahead
                    if (World.InBounds(bang, 2f))
                        ladle?.Spill(bang, 0.25f + 0.25f * EquipmentCombat.Stacks(39));
                }
                Sfx.Play(SfxId.Clang, 0.35f, 0.8f, 0.06f);
            }
            // the tray spills slop along its whole path
            spillTimer -= dt;
            if (spillTimer <= 0f)
            {
                // 0.13 s gives about 8 spills a second at size 0.75; awakened halves the gap to
                // about 15 a second at size 1.05.
                spillTimer = AbilityAwakened ? 0.065f : 0.13f;      // awakened soaks the lane
                DailySpecialWeapon ladle = Player.Weapons.Get(typeof(DailySpecialWeapon)) as DailySpecialWeapon;
                if (ladle != null)
                    ladle.Spill(transform.position + Vector3.down * 0.95f,
                                AbilityAwakened ? 1.05f : 0.75f);
            }
            // The shove lasts exactly as long as the controller reports a dash; the first frame it
            // stops, the shove ends.
            if (Controller.IsDashing) return;   // still sliding
            shoving = false;
            if (AbilityMastered) DumpTray(fwd);   // ORDER UP!
        }

        /// <summary>
        /// Q mastered: when the shove ends the tray is dumped a little ahead of her, hitting
        /// everyone under it and spilling a large puddle of slop.
        /// </summary>
        void DumpTray(Vector3 fwd)
        {
            // Aims 1.6 ahead at ground height, about the same drop as Feet.
            Vector3 at = transform.position + fwd * 1.6f + Vector3.down * 0.95f;
            // If the point ahead is within 2 of the world edge, the tray lands under her instead.
            if (!World.InBounds(at, 2f)) at = transform.position + Vector3.down * 0.95f;
            // Radius scales with both the area stat and ability size: with both at 1 it is 3.2,
            // which the ring also uses.
            float rng = 3.2f * Stats.Get(StatType.Area) * AbilitySize;
            DamageArea(at, rng, TrayDamage * 1.5f, 9f);
            DailySpecialWeapon ladle = Player.Weapons.Get(typeof(DailySpecialWeapon)) as DailySpecialWeapon;
            if (ladle != null) ladle.Spill(at, 2.2f * AbilitySize);
            Fx.Ring(at + Vector3.up * 0.1f, Pink, rng, 30, 0.5f);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.4f, new Color(0.75f, 0.55f, 0.3f), 22, 6f, 0.1f, 0.7f, 0.6f);
            Sfx.Play(SfxId.Splash, 0.8f, 0.85f, 0.06f);
            Sfx.Play(SfxId.Clang, 0.6f, 0.6f, 0.06f);
            if (Anim != null) Anim.Throw(true, -40f, 0.3f);
            Popup("ORDER UP!", Pink, HelpingBuff);
        }
    }
}
