using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The drunk uncle's kit. A Buzz meter is fed by bottle hits and decays when he is idle.
    /// The ability key starts a dodge roll. The playstyle (Standard, Cooler, Wildcard or
    /// Bar Tab) follows the passive's rework choice: Cooler rolls leave glass puddles,
    /// Wildcard dodges can load chain-cast dice, and Bar Tab rolls drop bottles along the way.
    /// </summary>
    public class DrunkUncKit : CharacterKit
    {
        private const float RollTime = 0.38f;
        private const float DodgeTime = 0.45f;
        private const float StumbleRadius = 2.2f;
        private const float StumbleLife = 1.5f;
        private const float Legendary = 0.8f;
        private const float Rearm = 0.5f;
        private const int LoadedDiceCount = 3;
        private const string BarTabForm = "drunkunc.h";

        public float Buzz { get; private set; }
        public bool Empowered { get; private set; }
        /// <summary>Extra crit chance from Buzz.</summary>
        public float CritBonus => Buzz * 0.3f;
        /// <summary>Bonus bottle chance, scaled by Buzz.</summary>
        public float BonusBottleChance => Buzz * 0.45f;
        public float Sloppiness => Buzz;
        public override float AbilityCooldown => 2.4f;
        public override string MeterLabel => "BUZZ";
        public override float MeterValue => Buzz;
        /// <summary>Meter line: Empowered first, then loaded dice, then the buzz tier.
        /// Tier thresholds are 0.25/0.5/0.8.</summary>
        private static readonly string[] DiceText = { "", "LOADED DICE: 1", "LOADED DICE: 2", "LOADED DICE: 3" };
        /// <summary>
        /// Empowered hides the dice count and the dice count hides the tier, so only one line is
        /// shown at a time.
        /// </summary>
        public override string MeterText =>
            Empowered ? "NEXT BOTTLE: SPECIAL DELIVERY"
            : LoadedDice > 0 ? DiceText[Mathf.Min(LoadedDice, DiceText.Length - 1)]
            : Buzz < 0.25f ? "Sober-ish"
            : Buzz < 0.5f ? "Tipsy"
            : Buzz < 0.8f ? "Buzzed"
            : "LEGENDARY";
        public override bool MeterAlert => Empowered || LoadedDice > 0;

        /// <summary>The visible gear on the rig.</summary>
        public DrunkUncGear Gear { get; private set; }
        /// <summary>The playstyle in effect. It follows the rework choice; leaving Wildcard
        /// drops any loaded dice.</summary>
        public UncMode Mode { get; private set; }
        /// <summary>Chain-cast dice loaded by a Wildcard dodge, spent one at a time.</summary>
        public int LoadedDice { get; private set; }
        /// <summary>Cached owned bottle weapon; null when it isn't owned.</summary>
        private BottleWeapon bottles;
        public BottleWeapon Bottles
        {
            get
            {
                if (bottles == null && Player != null && Player.Weapons != null)
                    bottles = Player.Weapons.Get(typeof(BottleWeapon)) as BottleWeapon;
                return bottles;
            }
        }

        private float lastHitTime = -10f;
        private float nextBurp;
        private bool legendaryArmed = true;
        /// <summary>Multiplier on buzz gains.</summary>
        public float BuzzGainScale = 1f;
        public float AimErrorScale = 1f;
        public float GlassLifeScale = 1f;

        /// <summary>
        /// Each ability level past the first adds 15% to the dodge window, so level 3 gives 0.45 *
        /// 1.3 = 0.585 s.
        /// </summary>
        private float dodge => DodgeTime * (1f + 0.15f * (AbilityLevel - 1));
        /// <summary>
        /// Grows by 2 a character level from a base of 10, then scales with ability power; level 5
        /// gives 18 before power.
        /// </summary>
        private float TripDamage => (10f + 2f * (Player.Experience.Level - 1)) * AbilityPower;

        private bool rolling;
        private float rollClock;
        private float diceUntil;
        private Vector3 rollStart, lastDrop;
        private readonly System.Collections.Generic.HashSet<Enemy> tripped = new System.Collections.Generic.HashSet<Enemy>();

        private static readonly string[] DodgeQuips = { "WHOA-", "I MEANT THAT", "OOPS", "STILL GOT IT", "HOLD MY COOLER" };
        private static readonly Color Gold = new Color(1f, 0.8f, 0.25f);

        /// <summary>Starts a dodge roll in the aim direction.</summary>
        protected override bool TryActivate()
        {
            Vector3 dir = Controller.AimDirection;

            // A new roll ends the one in progress.
            if (rolling)
            {
                rolling = false;
                if (Mode == UncMode.Cooler) StumblePuddle(transform.position);
            }

            Controller.Dash(dir * 15f * AbilityReach, RollTime, 6f, false, DodgeTime);
            Health.GrantDodge(dodge);
            if (Anim != null) Anim.Tumble(RollTime, Mode == UncMode.WildCard, dir);
            Fx.Burst(FxKind.Puff, transform.position + Vector3.down * 0.9f, new Color(0.7f, 0.65f, 0.55f), 8, 2f, 0.4f, 0.5f, 0.1f);
            Sfx.Play(SfxId.Whoosh, 0.6f, 0.75f, 0.06f);
            if (Random.value < 0.4f) Popup(DodgeQuips[Random.Range(0, DodgeQuips.Length)], new Color(1f, 0.9f, 0.7f), 1f);
            rolling = true;
            rollClock = 0f;
            // Both are reset so Bar Tab drops are spaced from the roll's own start and not from an
            // older roll.
            rollStart = lastDrop = transform.position;
            // The dice can only load while this window is open; it is the same length as the dodge
            // grant.
            diceUntil = Mode == UncMode.WildCard ? Time.time + dodge : 0f;
            // Each enemy can be tripped once a roll; clearing here lets a new roll hit the same
            // enemies again.
            tripped.Clear();

            // Mastered: every roll empowers the next bottle.
            if (AbilityMastered && !Empowered)
            {
                Empowered = true;
                Popup("HOLD MY BEER!", new Color(1f, 0.85f, 0.3f), 1.3f);
                Chug(0.5f);
            }

            switch (Mode)
            {
                case UncMode.Cooler:
                    StumblePuddle(rollStart);
                    if (Gear != null) Gear.SloshCooler(RollTime);
                    break;
                case UncMode.WildCard:
                    // Aims the dice at about 85% of the dash's travel, using the dash speed and
                    // time.
                    if (Gear != null) Gear.TossDice(Feet(transform.position + Flat(dir) * 15f * RollTime * 0.85f), RollTime);
                    break;
            }
            return true;
        }

        private void TickRoll(float dt)
        {
            rollClock += dt;
            Vector3 at = transform.position;
            if (AbilityAwakened && Controller.IsDashing)
            {
                EnemyRegistry.Query(at, 1.4f * Stats.Get(StatType.Area) * AbilitySize, buffer, true);
                Vector3 side = Flat(Controller.Velocity);
                if (side == Vector3.zero) side = Flat(transform.forward);
                Vector3 knockDir = side.normalized;
                // The horizontal axis perpendicular to travel, so tripped enemies are thrown to
                // whichever side they stand on.
                Vector3 radial = Vector3.Cross(Vector3.up, side).normalized;
                foreach (var e in buffer)
                    if (e.IsAlive && tripped.Add(e))
                    {
                        float dmg = Stats.RollDamage(TripDamage, out bool crit);
                        // Sides are decided by the sign of the dot product; an enemy exactly on
                        // the path counts as the positive side.
                        float side2 = Vector3.Dot(e.Position - at, radial) >= 0f ? 1f : -1f;
                        EquipmentCombat.Deal(e, dmg, crit, (radial * side2 * 11f) + (knockDir * 4f), EquipmentDamage.Other, this);
                        Sfx.Play(SfxId.Bonk, 0.4f, 1.1f, 0.06f);
                    }
            }
            if (DoctrineForm == BarTabForm && Bottles != null)
            {
                Vector3 drift = at - lastDrop;
                drift.y = 0f;
                // A bottle falls for every 1.4 units of flat travel, so drops stay evenly spaced
                // whatever the frame rate.
                if (drift.sqrMagnitude >= 1.4f * 1.4f)
                {
                    lastDrop = at;
                    Vector3 cooler = Gear != null ? Gear.CoolerMouth : at;
                    // Lands 0.6 units behind the current spot, along the direction of travel.
                    Bottles.DropBottle(cooler, Feet(at - drift.normalized * 0.6f));
                    if (Gear != null) Gear.SloshCooler(0.2f);
                }
            }
            // The first 0.1 s always counts, so a dash that has not started yet does not end the
            // roll; the roll is forced to end at DodgeTime + 0.45 s even if the dash keeps going.
            if ((rollClock <= 0.1f || Controller.IsDashing) && rollClock < DodgeTime + 0.45f) return;
            rolling = false;
            if (Mode == UncMode.Cooler) StumblePuddle(at);
        }
        private void StumblePuddle(Vector3 at)
        {
            if (Bottles == null) return;
            Vector3 spot = Feet(at);
            Bottles.DropGlass(spot, 2.2f, 1.5f);
            Fx.Burst(FxKind.Puff, spot + Vector3.up * 0.2f, new Color(1f, 0.97f, 0.85f), 10, 3f, 0.4f, 0.5f, 0.6f);
            Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.3f, new Color(0.73f, 0.54f, 0.24f), 8, 4f, 0.08f, 0.5f, 0.5f);
            Sfx.Play(SfxId.Splash, DodgeTime, 0.8f, 0.06f);
        }
        /// <summary>Ground level under a world point, or one unit below it when no ground is
        /// found close enough.</summary>
        private static Vector3 Feet(Vector3 p)
        {
            // Ground is only accepted within one unit below and half a unit above the point.
            return World.TryGround(p, p.y - 1f, out float floor) && floor <= p.y + 0.5f
                ? new Vector3(p.x, floor, p.z) : p + Vector3.down;
        }
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Near-zero input returns zero and not a normalized vector, so callers must check for
            // zero, as TickRoll does.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.zero;
        }

        /// <summary>Adds (or removes) buzz. Gains are scaled and count as a hit.</summary>
        public void AddBuzz(float amount)
        {
            // Only gains are scaled and count as a hit; removals apply as given and leave the
            // decay timer alone.
            Buzz = Mathf.Clamp01(Buzz + amount * (amount > 0f ? BuzzGainScale : 1f));
            if (amount > 0f) lastHitTime = Time.time;
        }

        /// <summary>Called by BottleWeapon for each bottle that hits live enemies. It feeds the
        /// buzz, counting at most three enemies a bottle.</summary>
        public void OnBottleHit(int enemiesHit)
        {
            if (enemiesHit <= 0) return;
            // Each enemy adds 0.03, so one bottle adds at most 0.09 before scaling.
            Buzz = Mathf.Min(1f, Buzz + 0.03f * Mathf.Min(enemiesHit, 3) * BuzzGainScale);
            lastHitTime = Time.time;
        }

        /// <summary>Spends Empowered; returns false if it wasn't up.</summary>
        public bool ConsumeEmpowered()
        {
            if (!Empowered) return false;
            Empowered = false;
            return true;
        }
        /// <summary>Spends one loaded chain-cast die. Returns false when nothing is loaded, so
        /// callers can ignore duplicate cast calls safely.</summary>
        public bool ConsumeLoadedDie()
        {
            if (LoadedDice <= 0) return false;
            LoadedDice--;
            return true;
        }

        /// <summary>Animation and sound of a swig only.</summary>
        public void Chug(float duration)
        {
            if (Anim != null) { Anim.Pose(BodyPose.Chug, duration); Anim.Twist(10f, duration); }
            if (Gear != null) Gear.Swig(duration);
            Sfx.Play(SfxId.Gulp, 0.5f, 0.9f, 0.06f);
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            UncMode wanted = WantedMode();
            // Checked every frame, so a rework change takes effect on the next Update.
            if (wanted != Mode) SwitchMode(wanted);

            // Decay starts 2.5 s after the last gain, at 0.07 a second, plus 25% per crit rank.
            if (Time.time - lastHitTime > 2.5f) Buzz = Mathf.Max(0f, Buzz - 0.07f * (1f + 0.25f * Rank("crit")) * dt);

            if (Rig != null) Rig.Intensity = Buzz;

            if (Anim != null) Anim.swayAmount = Definition.Sway + Buzz * 12f;
            // Burps come 8 to 15 s apart; the first waits 10 s after Awake.
            if (Buzz > 0.6f && Time.time > nextBurp)
            {
                nextBurp = Time.time + Random.Range(8f, 15f);
                Popup("*BURP*", new Color(0.8f, 1f, 0.5f), 1.1f);
                Sfx.Play(SfxId.Burp, 0.6f, 1f, 0.06f);
            }

            // Reaching the top tier plays a chug; it re-arms once the buzz drops below half.
            if (Buzz >= 0.8f)
            {
                if (legendaryArmed) { legendaryArmed = false; Chug(0.8f); }
            }
            else if (Buzz < 0.5f) legendaryArmed = true;

            // Runs after the mode switch, so a roll that is still going picks up the new mode.
            if (rolling) TickRoll(dt);
        }

        public override string DescribeLoadout() =>
            $"Bottles: <b>{Mode}</b>   Loaded dice: {LoadedDice}   Gear: {(Gear != null ? Gear.Describe() : "-")}";

        /// <summary>The playstyle picked by the passive's rework choice.</summary>
        private UncMode WantedMode()
        {
            switch (ReworkForm)
            {
                case 'a': return UncMode.Cooler;
                case 'b': return UncMode.WildCard;
                case 'h': return UncMode.BarTab;
                default: return UncMode.Standard;
            }
        }

        private void SwitchMode(UncMode to)
        {
            Mode = to;
            // Dice only persist in Wildcard; any other mode drops them.
            if (to != UncMode.WildCard) LoadedDice = 0;
            if (Gear != null) Gear.RefreshNow();
            string line = to == UncMode.Cooler ? "COOLER'S OUT!"
                        : to == UncMode.WildCard ? "ALL IN!"
                        : to == UncMode.BarTab ? "PUT IT ON MY TAB!"
                        : "BACK TO BASICS";
            Popup(line, Definition != null ? Definition.Accent : Gold, 1.3f);
            Sfx.Play(SfxId.Whoosh, 0.6f, 0.7f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.8f);
        }

        /// <summary>A dodge that connects. In Wildcard, during the roll, it loads the dice;
        /// otherwise it empowers the next bottle.</summary>
        private void OnDodged()
        {
            if (Mode == UncMode.WildCard && Time.time < diceUntil)
            {
                // Closing the window means only the first dodge in a roll loads the dice.
                diceUntil = 0f;
                LoadedDice = LoadedDiceCount;
                DamagePopups.Spawn(transform.position + Vector3.up * 2.7f, "LOADED DICE!", Gold, 1.3f);
                Sfx.Play(SfxId.Ding, 0.6f, 1.2f, 0.06f);
                return;
            }
            if (Empowered) return;
            Empowered = true;
            Popup("NAILED IT!", new Color(1f, 0.85f, 0.3f), 1.4f);
            Sfx.Play(SfxId.Confirm, 0.7f, 1f, 0.06f);
            Chug(0.7f);
        }
        protected override void Awake()
        {
            base.Awake();
            Health.Dodged += OnDodged;
            nextBurp = Time.time + 10f;
            // Gear stays null when there is no rig, and every use of Gear checks for that.
            if (Rig != null) Gear = Rig.gameObject.AddComponent<DrunkUncGear>();
        }
        private void OnDestroy()
        {
            // Health may already be destroyed when this object is torn down.
            if (Health != null) Health.Dodged -= OnDodged;
        }

        protected override void OnPerkChanged(string perkId)
        {
            if (Gear != null) Gear.RefreshNow();
        }

        /// <summary>Resets the fusion-driven scales and weapon overrides to their defaults.</summary>
        public override void ResetFusionMods()
        {
            BuzzGainScale = AimErrorScale = GlassLifeScale = 1f;
            if (Player != null && Player.Weapons.Get(typeof(OrbitWeapon)) is OrbitWeapon o) o.SkinOverride = BladeSkin.Blade;
            if (Player != null && Player.Weapons.Get(typeof(AuraWeapon)) is AuraWeapon a) a.TintOverride = null;
        }
    }
}
