using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Trash Wizard. Passive: kills sometimes drop Scrap; 8 collected metal-clangs into a
    /// Junkbot that wanders the field and fights (cap 2). Ability: DUMPSTER DIVE — a
    /// crinkling trash-bag decoy that draws + pops enemies, you blink out the other side.
    /// </summary>
    public class TrashWizardKit : CharacterKit
    {
        public static readonly Color ScrapColor = new Color(0.78f, 0.5f, 0.25f);
        public static readonly Color MagicGreen = new Color(0.55f, 1f, 0.4f);
        public const int ScrapNeeded = 8;

        public int Scrap { get; private set; }
        /// <summary>
        /// Each recycling rank adds 12 points to the drop chance: 22% at rank 0, 46% at rank 2.
        /// </summary>
        private float ScrapChance => 0.22f + 0.12f * Rank("recycling");            // 22-46%
        public float ScrapMagnetRange => Stats.Get(StatType.PickupRange) * (1.3f + 0.4f * Rank("recycling"));
        private int MaxMinions => 2 + Rank("duration") + SigilEffects.CarrierCapBonus;
        /// <summary>
        /// Damage grows by 1.2 per player level above 1; e.g. level 11 with minions rank 1 gives 22
        /// · 1.4 = 30.8.
        /// </summary>
        private float MinionDamage => (10f + 1.2f * (Player.Experience.Level - 1)) * (1f + 0.4f * Rank("minions"));
        private float MinionLifetime => 14f * (1f + 0.5f * Rank("duration"));
        private float MinionScale => 1f + 0.25f * Rank("minions");
        private float TeleportDistance => 7f * AbilityReach;

        public override float AbilityCooldown => 5.5f;
        public override string MeterLabel => "SCRAP";
        /// <summary>
        /// The meter fills from 0 to just under 1, because scrap is converted as soon as it reaches
        /// the threshold.
        /// </summary>
        public override float MeterValue => Scrap / (float)ScrapNeeded;
        public override string MeterText => $"{Scrap}/{ScrapNeeded}   minions {minions.Count}/{MaxMinions}";
        public override Color MeterColor => ScrapColor;

        private readonly List<JunkMinion> minions = new List<JunkMinion>();
        public List<JunkMinion> Minions => minions;
        public float MinionLifeScale = 1f;       // Trashamide: minions last longer
        public float BurningMinionLife = 1f;     // Wildfire: extra life for the next burning minion
        public float ScrapInsideAura = 1f;       // scrap odds, inside the aura or outside it
        public float ScrapOutsideAura = 1f;
        public bool NextMinionBurning;
        public override void ResetFusionMods()
        {
            // NextMinionBurning is left alone here, so a pending burning minion outlives the
            // reset.
            MinionLifeScale = BurningMinionLife = ScrapInsideAura = ScrapOutsideAura = 1f;
        }

        /// <summary>Shrink is leaving — the oldest minion steps up instead, so the wizard's
        /// army doesn't melt the instant the curse moves on.</summary>
        public override bool PromoteCarrier()
        {
            for (int i = minions.Count - 1; i >= 0; i--)
            {
                if (minions[i] != null && !minions[i].Elite)
                { minions[i].MakeElite(); return true; }
            }
            return false;
        }

        private ComponentPool<ScrapPickup> scrapPool;
        private System.Action<ScrapPickup> releaseScrap;
        private int activeScrap;

        protected override void Awake()
        {
            base.Awake();
            // Scrap pickups are pooled; releaseScrap is built once so each pickup doesn't allocate
            // a new delegate.
            scrapPool = new ComponentPool<ScrapPickup>(ScrapPickup.Create);
            releaseScrap = s => { activeScrap--; scrapPool.Release(s); };
            // This subscription to a static event is undone in OnDestroy; without that, a
            // destroyed kit would keep receiving kills.
            Enemy.Killed += OnEnemyKilled;
            SetUpLooks();
        }

        // ---------------------------------------------- the junk weapon

        private const float StarFire = 0.11f;
        private RopeFire starFire;
        private int fireTier;
        private int zapTier;
        private int stinkTier;
        private int flockTier;
        private int lightsShown;

        private JunkWeapon junkWeapon;
        /// <summary>The active Star Staff — found lazily, because under Fusion the
        /// processor may build it after this kit has already woken up.</summary>
        public JunkWeapon Junk
        {
            get
            {
                // The cache is refilled only while it is empty, so a staff that appears later is
                // still found on a later read.
                if (junkWeapon == null && Player != null && Player.Weapons != null)
                    junkWeapon = Player.Weapons.Get(typeof(JunkWeapon)) as JunkWeapon;
                return junkWeapon;
            }
        }
        // Live reads, not cached — one staff, and the look follows whatever's active.
        public int FireLevel  => Junk != null ? Junk.FireLevel  : 0;
        public int ZapLevel   => Junk != null ? Junk.ZapLevel   : 0;
        public int StinkLevel => Junk != null ? Junk.StinkLevel : 0;
        public int FlockLevel => Junk != null ? Junk.FlockLevel : 0;

        private UnityEngine.Vector3 StarPosition =>
            Rig != null && Rig.StaffTip != null ? Rig.StaffTip.position : transform.position + Vector3.up;
        private UnityEngine.Vector3 Feet => transform.position + Vector3.down * 0.9f;

        private void SetUpLooks()
        {
            if (Rig == null || Rig.StaffTip == null) return;
            // Scale-compensated like the orb: the ball keeps its size in local units.
            var starFireObject = new GameObject("Star Fire") { layer = 31 };
            starFireObject.transform.SetParent(Rig.StaffTip, false);
            // Dividing by the tip's world scale keeps the ball the same size in world space; the
            // 0.01 floor prevents division by zero on a collapsed transform.
            float invScale = 1f / Mathf.Max(0.01f, Mathf.Abs(Rig.StaffTip.lossyScale.x));
            starFire = starFireObject.AddComponent<RopeFire>().Ball(Rig.StaffTip, StarFire * invScale, 0.85f);

            // The flock that comes with Gather — the scraps on their strings.
            SetUpFlock();
        }

        /// <summary>Follows the staff's four elements every frame; each tier gained gets its show.</summary>
        private void UpdateLooks(float dt)
        {
            int fire = FireLevel;
            int zap = ZapLevel;
            int stink = StinkLevel;
            int flock = FlockLevel;
            if (starFire != null) starFire.Level = fire;

            int tier = JunkLooks.Tier(fire);
            if (tier != fireTier)
            {
                // The stored tier follows drops as well, but effects play only when it rises;
                // after a drop, climbing back to the same tier plays the show again.
                bool up = tier > fireTier;
                fireTier = tier;
                if (up) FireTierUp(fire, tier);
            }
            tier = JunkLooks.Tier(zap);
            if (tier != zapTier)
            {
                bool up = tier > zapTier;
                zapTier = tier;
                if (up) ZapTierUp(tier);
            }
            tier = JunkLooks.Tier(stink);
            if (tier != stinkTier)
            {
                bool up = tier > stinkTier;
                stinkTier = tier;
                if (up) StinkTierUp(tier);
            }
            tier = JunkLooks.Tier(flock);
            if (tier != flockTier)
            {
                bool up = tier > flockTier;
                flockTier = tier;
                if (up) FlockTierUp(tier);
            }

            if (zapTier > 0) Crackle(dt);
            UpdateStench(dt);
            DressBulbs();
        }

        private ScrapTethers tethers;
        private void SetUpFlock()
        {
            var g = new GameObject("Scrap Tethers") { layer = 31 };
            g.transform.SetParent(transform, false);
            tethers = g.AddComponent<ScrapTethers>();
            tethers.Kit = this;
        }

        /// <summary>The gather's sweep, shown — the tethers jerk and the blades brighten
        /// as the wires snap them up.</summary>
        public void StirFlock()
        {
            var blades = FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
            // Nothing shows until the flock reaches its first tier or while there are no blades.
            if (blades == null || flockTier <= 0) return;
            blades.Pulse(0.3f + 0.06f * flockTier);
            if (tethers != null) tethers.Flare(0.8f);
            Sfx.Play(SfxId.Whoosh, 0.18f, 0.85f);
        }

        /// <summary>The scrap tethers gain a spark of Stormcord-blue to the tip, and the
        /// blades adopt the brightest plate.</summary>
        private void FlockTierUp(int tier)
        {
            var blades = FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
            if (blades != null) blades.Pulse(1f);
            if (tethers != null) tethers.Flare(1.5f);
            using (AttackFx.Scope scope = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Debris, transform.position, ScrapColor, 10 + 2 * tier, 4f, 0.1f, 0.5f, 0.4f);
                Fx.Ring(Feet, JunkLooks.Tether(tier), 2f + 0.3f * tier, 24, 0.35f);
            }
            Popup(JunkLooks.FlockName(tier), JunkLooks.Tether(tier), 1.25f);
            Sfx.Play(SfxId.Assemble, 0.5f, 1.1f);
            Sfx.Play(SfxId.Clang, 0.3f, 0.8f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private void FireTierUp(int level, int tier)
        {
            // The ball flares, and a white-hot burst of its new tier's outer colour goes up.
            FireRopeLook look = FireRopeLooks.For(level);
            if (starFire != null) starFire.Ignite();
            using (AttackFx.Scope scope = AttackFx.Begin())
            {
                RopeFire.Burst(StarPosition, level, 1.6f);
                RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
            }
            Popup(JunkLooks.FireName(tier), look.Outer, 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.2f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>The ball flares again for every hit it lands, and back for every fresh
        /// enemy it chains to — the visible part of "up to N enemies at once".</summary>
        public void FlareStar()
        {
            if (starFire != null && starFire.Level > 0) starFire.Ignite();
        }

        private void ZapTierUp(int tier)
        {
            Vector3 from = StarPosition;
            using (AttackFx.Scope scope = AttackFx.Begin())
            {
                // Arcs out to random lights and a crown of sparks — the staff goes live.
                for (int n = 0; n < 3 + tier; n++)
                    ZapArc.Play(from, from + Random.onUnitSphere * 1.2f,
                                JunkLooks.Hex(tier, Random.value), 0.2f, 0.05f);
                if (Rig != null)
                    for (int i = 0; i < Rig.Lights.Count; i += 3)
                        if (Rig.Lights[i] != null)
                            ZapArc.Play(from, Rig.Lights[i].transform.position,
                                        JunkLooks.Hex(tier, 1f), 0.22f, 0.04f);
                Fx.Burst(FxKind.Spark, from, JunkLooks.Hex(tier, 1f), 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
                Fx.Ring(Feet, JunkLooks.Hex(tier, 1f), 2f + 0.3f * tier, 24, 0.35f);
            }
            Popup(JunkLooks.HexName(tier), JunkLooks.Hex(tier, 1f), 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1.1f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>Idle sparks off the staff — the live-wire crackle. More of them, brighter
        /// and branchier with each Hex tier, so you can grade the staff by ear.</summary>
        private void Crackle(float dt)
        {
            crackleTimer -= dt;
            if (crackleTimer > 0f || Rig == null) return;
            // Interval shrinks with tier; jitter keeps it from sounding like a metronome.
            crackleTimer = Mathf.Lerp(0.45f, 0.08f, (zapTier - 1) / 4f) * Random.Range(0.6f, 1.4f);

            Vector3 from = StarPosition;
            Color hot = JunkLooks.Hex(zapTier, Random.value);
            float thickness = 0.025f + 0.008f * zapTier;            // fatter arcs aloft

            using (AttackFx.Scope scope = AttackFx.Begin())
            {
                if (zapTier >= 3 && Rig.Lights.Count > 0 && Random.value < 0.45f)
                {
                    // Reach toward the gemstone lights — Tier 3 onwards.
                    var light = Rig.Lights[Random.Range(0, Rig.Lights.Count)];
                    if (light != null) ZapArc.Play(from, light.transform.position, hot, 0.09f, thickness);
                }
                else if (zapTier >= 4 && Random.value < 0.35f)
                {
                    // Tier 4: a hot rod from the tip to the feet, snapping along the way.
                    Vector2 side = Random.insideUnitCircle * 0.9f;
                    ZapArc.Play(from, Feet + new Vector3(side.x, 0.02f, side.y), hot, 0.09f, thickness);
                }
                else
                {
                    ZapArc.Play(from, from + Random.onUnitSphere * (0.25f + 0.08f * zapTier), hot, 0.07f, thickness);
                }

                Fx.Burst(FxKind.Spark, from, hot, 1 + zapTier / 2, 2f, 0.05f, 0.15f, 0.05f);
            }
        }

        // ------------------------------------------------------- the staff looks

        private Color[] plainBulbs;        // remembered for when the curses lift
        private float fogY;            // the bank rides the ground along...
        private bool fogPlaced;        // ...otherwise a floor edge would whip it off to the ceiling
        private float crackleTimer;

        /// <summary>The gemstones in the robe take the fire and the hex, so the staff reads
        /// from across the field. Robes with no lights are left alone.</summary>
        private void DressBulbs()
        {
            if (Rig == null || Rig.LightColors.Count == 0) return;

            // Only one element tints the bulbs, and fire wins over hex, which wins over stench; a
            // staff with fire and hex shows only fire.
            int element = fireTier > 0 ? 1 : zapTier > 0 ? 2 : stinkTier > 0 ? 3 : 0;
            int tier = element == 1 ? fireTier : element == 2 ? zapTier : stinkTier;
            // Packs element and tier into one key so repainting happens only on a change; this
            // holds only while a tier stays below 8, e.g. fire tier 3 gives 11 and hex tier 3
            // gives 19.
            int shown = element * 8 + tier;
            if (shown == lightsShown) return;                 // nothing to repaint

            var colors = Rig.LightColors;
            // The robe's own colours are captured once, before the first repaint, so element 0 can
            // restore them later; capturing after a repaint would remember tinted colours.
            if (plainBulbs == null) plainBulbs = colors.ToArray();
            lightsShown = shown;
            for (int i = 0; i < colors.Count && i < plainBulbs.Length; i++)
                colors[i] = element == 0 ? plainBulbs[i]
                    : JunkLooks.Bulb(element, tier, i);
        }

        /// <summary>New gas comes out of the staff on the tier-up.</summary>
        private void StinkTierUp(int tier)
        {
            Color green = JunkLooks.Stink(tier);
            using (AttackFx.Scope scope = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Puff, transform.position, new Color(green.r, green.g, green.b, 0.6f),
                    10 + 2 * tier, 2.2f, 0.45f + 0.05f * tier, 1f, 0.4f);
                Fx.Ring(Feet, green, 2f + 0.3f * tier, 24, 0.5f);
            }
            var aura = FusionHost.Instance != null ? FusionHost.Instance.Aura : null;
            if (aura != null) aura.Flare(0.8f);
            Popup(JunkLooks.StinkName(tier), green, 1.25f);
            Sfx.Play(SfxId.Poof, 0.5f, 0.6f); Sfx.Play(SfxId.Buzz, 0.3f, 1.2f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>The staff's two miasmas, drifting off the tip of the staff: motes and
        /// flies at every tier, a halo round the head from Tier 4. The field below
        /// thickens to match — but only with Stinkbane, whose bank is what there is to thicken.</summary>
        private void UpdateStench(float dt)
        {
            // Clearing the flag means the fog snaps straight to the ground when stench comes back,
            // instead of easing from a stale height.
            if (stinkTier <= 0) { fogPlaced = false; return; }

            Vector3 tip = StarPosition;
            StinkFx.Lines(tip + Vector3.up * 0.12f,
                0.32f + 0.07f * stinkTier, 1 + stinkTier / 2, 0.035f,
                JunkLooks.Stink(stinkTier), 3.1f);                 // the green flying toward you
            StinkFx.Flies(tip, 0.22f + 0.04f * stinkTier, 2 + stinkTier, 7.7f);

            if (stinkTier >= 4 && Rig != null && Rig.Head != null)
            {
                // The halo around the head, fuller at Tier 5.
                StinkFx.Halo(Rig.Head.position + Vector3.up * 0.95f,
                    0.24f + 0.03f * stinkTier, stinkTier >= 5 ? 14 : 8, 11.3f);
            }

            // The bank is drawn only while the aura is in the stench style.
            if (FusionHost.Instance == null || FusionHost.Instance.Aura == null ||
                FusionHost.Instance.Aura.StyleOverride != AuraStyle.Stench) return;

            // Stinkbane's bank gets thicker and greener with each tier.
            FogBank(FusionHost.Instance.Aura, dt);   // rides the live terrain height
        }

        /// <summary>The Stench bank, thickening: more billows and deeper green as the tier
        /// climbs. Tier 3+ doubles it up with a second band drifting the other way; Tier 5
        /// adds a third, raised band on top.</summary>
        private void FogBank(AuraWeapon aura, float dt)
        {
            Vector3 c = aura.Center;
            float groundY;
            // The layer mask includes every layer except the built-in Ignore Raycast layer.
            if (Physics.Raycast(c, Vector3.down, out RaycastHit fogHit, 5f,
                                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                groundY = fogHit.point.y;
            else
                groundY = c.y - 1f;
            // Ease toward it — fast enough to keep up with rolling terrain, slow enough
            // that walking off an edge doesn't whip the bank off to the ceiling.
            fogY = fogPlaced && Mathf.Abs(groundY - fogY) < 3f
                ? Mathf.Lerp(fogY, groundY, 1f - Mathf.Exp(-12f * dt))
                : groundY;
            fogPlaced = true;

            // Faded while Holy is silenced.
            bool bloody = WeaponMods.IsSilenced(Element.Holy);

            int tier = stinkTier;
            float radius = aura.CurrentRadius;
            float t = Time.time;
            float opacity = bloody ? 0.3f : 1f;

            // Denser and deeper each tier.
            float spacing = 0.45f + 0.14f * tier;
            // Puff count follows the rim length over the spacing, held between 12 and 72; e.g.
            // radius 4 at tier 1 gives 2π·4 / (0.59·0.55) ≈ 77.5, which clamps to 72.
            int n = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * radius / (spacing * 0.55f)), 12, 72);
            // One band below tier 3, two at tiers 3 and 4, three from tier 5.
            int bands = tier >= 5 ? 3 : tier >= 3 ? 2 : 1;
            Color fog = JunkLooks.Fog(tier);

            Camera cam = Camera.main;
            Vector3 toward = cam != null
                ? (cam.transform.position - c) : Vector3.back;
            toward.y = 0f;
            // When the camera sits almost straight above the centre, the flat direction is nearly
            // zero and can't be normalized, so it falls back to back.
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.back;

            for (int band = 0; band < bands; band++)
            {
                // The second band sits slightly inside the rim and drifts the opposite way; the
                // third is raised and lighter.
                float r = radius * (band == 1 ? 0.88f : 1f);
                float baseSize = spacing * (band == 0 ? 1f : band == 1 ? 0.8f : 0.7f);
                float bandLift = band == 2 ? spacing * 0.55f : 0f;
                float bandFog = band == 2 ? 0.6f : 1f;
                float drift = t * 0.06f * (band == 1 ? -1f : 1f);
                for (int i = 0; i < n; i++)
                {
                    float offset = i * 1.618f + band * 0.37f;    // golden-angle scatter
                    float angle = (i + 0.5f * band) * Mathf.PI * 2f / n + drift + 0.12f * Mathf.Sin(t * 0.5f + offset * 3f);
                    float size = baseSize * (0.8f + 0.4f * StinkFx.Hash(offset)) * (1f + 0.1f * Mathf.Sin(t * 1.3f + offset * 5f));
                    float pr = r * (0.97f + 0.05f * Mathf.Sin(offset * 7f + t));
                    float px = c.x + Mathf.Cos(angle) * pr;
                    float pz = c.z + Mathf.Sin(angle) * pr;
                    Vector3 pos = new Vector3(px,
                        fogY + aura.GroundOffset(px, pz) + size * 0.32f + bandLift + 0.05f * Mathf.Sin(t * 1.7f + offset),
                        pz);
                    Color tint = fog;
                    // Puffs on the side facing the camera fade to as low as 35%, so the near edge
                    // of the ring doesn't hide the player standing inside it.
                    float facing = Mathf.Max(0f, Mathf.Cos(angle) * toward.x + Mathf.Sin(angle) * toward.z);
                    tint.a *= (0.75f + 0.25f * Mathf.Sin(t * 0.9f + offset * 4f)) * opacity
                        * bandFog * Mathf.Lerp(1f, 0.35f, facing * facing);
                    StinkFx.Puff(pos, size, tint, offset + t * 0.15f * (StinkFx.Hash(offset + 1f) - 0.5f), i & 1);
                }
            }

            // Fly clouds circling the rim of the bank, more with each tier.
            int flyClouds = 2 + tier;
            for (int i = 0; i < flyClouds; i++)
            {
                float angle = i * Mathf.PI * 2f / flyClouds + t * 0.2f;
                float x = c.x + Mathf.Cos(angle) * radius;
                float z = c.z + Mathf.Sin(angle) * radius;
                StinkFx.Flies(new Vector3(x, fogY + aura.GroundOffset(x, z) + 0.45f + 0.1f * tier, z),
                              0.45f, 3, 20f + i);
            }
        }

        private void OnDestroy() => Enemy.Killed -= OnEnemyKilled;

        private void OnEnemyKilled(Enemy e)
        {
            float chance = ScrapChance;
            // The aura lookup is skipped while both multipliers are still 1, since the result
            // would be the same either way.
            if (ScrapInsideAura != 1f || ScrapOutsideAura != 1f)
            {
                var aura = FusionHost.Instance != null ? FusionHost.Instance.Aura : null;
                chance *= aura != null && aura.Covers(e.Position) ? ScrapInsideAura : ScrapOutsideAura;
            }
            // A roll above the chance means no drop, so a chance of 0.22 drops on about 22% of
            // kills.
            if (Random.value > chance) return;
            DropScrap(e.FeetPosition);
        }

        public void DropScrap(Vector3 ground)
        {
            // Caps live scrap pickups at 60; the counter goes down only through releaseScrap, so
            // each pickup must go back through that callback exactly once.
            if (activeScrap >= 60) return;
            activeScrap++;
            scrapPool.Get().Init(this, ground, releaseScrap);
        }

        public bool SpendScrap()
        {
            if (Scrap <= 0) return false;
            Scrap--;
            return true;
        }

        public void AddScrap()
        {
            Scrap++;
            Sfx.Play(SfxId.Clang, 0.2f, 1.6f);
            // Overflow carries over, so a count of 8 resets to 0 and builds one minion per call.
            if (Scrap < ScrapNeeded) return;
            Scrap -= ScrapNeeded;
            SummonMinion();
        }

        private void SummonMinion()
        {
            Summon(transform.position + Vector3.down * 0.9f);
        }

        /// <summary>Build a Junkbot right now, for free, at a point. Scrap milestones use it,
        /// but so do abilities that cast one as part of what they do (Crematorium).</summary>
        public JunkMinion Summon(Vector3 ground, float lifeScale = 1, float sizeScale = 1, float damageScale = 1)
        {
            // Dead minions are pruned first so the cap counts only living ones and minions[0] is
            // never a destroyed entry.
            minions.RemoveAll(m => m == null);
            // At the cap, the oldest minion falls apart to make room; a new summon never fails.
            if (minions.Count >= MaxMinions)
            {
                minions[0].FallApart();
                minions.RemoveAt(0);
            }
            // The burning flag is used up by this summon, even when a scaled call builds the
            // minion.
            bool burning = NextMinionBurning;
            NextMinionBurning = false;
            float life = MinionLifetime * MinionLifeScale * lifeScale * (burning ? BurningMinionLife : 1f)
                       * Capstones.SummonLife;
            // Spread them a little around where the method called for one.
            Vector2 jitter = Random.insideUnitCircle.normalized * 1.8f;
            Vector3 spot = ground + new Vector3(jitter.x, 0, jitter.y);
            var minion = JunkMinion.Spawn(this, spot, MinionScale * sizeScale, MinionDamage * damageScale, life);
            minion.Burning = burning;
            minions.Add(minion);
            Popup(burning ? "IT'S ON FIRE!" : "IT'S ALIVE!", burning ? StatusTuning.BurnColor : MagicGreen, 1.3f);
            Sfx.Play(SfxId.Assemble, 0.7f, 1.0f);
            return minion;
        }

        protected override void Update()
        {
            base.Update();
            minions.RemoveAll(m => m == null);
            // The glow climbs with live minions plus the share of scrap gathered, over the cap;
            // e.g. 1 minion and 4/8 scrap with a cap of 2 gives (1 + 0.5) / 2 = 0.75.
            if (Rig != null) Rig.Intensity = Mathf.Clamp01((minions.Count + MeterValue) / Mathf.Max(1, MaxMinions));
            UpdateLooks(Time.deltaTime);
        }

        protected override bool TryActivate()
        {
            Vector3 pos = transform.position + Vector3.down * 0.9f;

            // Decoy First: two bags, one either side of where you stand.
            int defense   = Rank("decoy");          // Defense -> more trashy stuff, tankier, longer pull
            int startLevel = Player.Experience.Level - 1;
            // Bags are placed sideways to the aim, 1.3 units out on each side, when awakened.
            Vector3 side = Vector3.Cross(Vector3.up, Controller.AimDirection).normalized * 1.3f;
            int bags = AbilityAwakened ? 2 : 1;
            for (int i = 0; i < bags; i++)
                TrashBagDecoy.Spawn(
                    bags > 1 ? pos + (i == 0 ? side : -side) : pos, Stats,
                    (30f + 4f * startLevel) * (1f - 0.2f * defense) * AbilityPower, 4f * (1f - 0.15f * defense),
                    (28f + 4f * startLevel) * (1f + 0.8f * defense) * AbilityPower,
                    3.2f * (1f + 0.25f * defense) * Stats.Get(StatType.Area) * AbilitySize, (1f + 0.2f * defense) * Mathf.Sqrt(AbilitySize));

            Fx.Burst(FxKind.Puff, transform.position, MagicGreen, 14, 3f, 0.5f, 0.5f, 0.1f);
            // The blink happens after the bags spawn, so they stay where the player stood.
            Controller.Blink(Controller.AimDirection * TeleportDistance);   // Diversion

            // Advanced trick - Backup Plan: call out a Junkbot.
            if (AbilityMastered) Summon(transform.position + Vector3.down * 0.9f, 0.6f);

            Fx.Burst(FxKind.Puff, transform.position, MagicGreen, 14, 3f, 0.5f, 0.5f, 0.1f);
            Fx.Burst(FxKind.Spark, transform.position, new Color(1f, 0.9f, 0.4f), 10, 5f, 0.15f, 0.3f, 0.1f);
            // A short invulnerability covers the moment of landing.
            Health.GrantInvulnerability(0.3f);
            Sfx.Play(SfxId.Poof, 0.8f, 1.0f);
            return true;
        }

        protected override void OnPerkChanged(string perkId)
        {
            if (perkId == "minions")
                foreach (var m in minions) if (m != null) m.SetScale(MinionScale);
        }
    }
}
