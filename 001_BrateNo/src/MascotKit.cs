/*
 * Runs a player character whose costume is a second health bar that soaks damage through
 * Health.Absorb, refills after a quiet spell, and, once emptied, turns the character feral for a
 * timed spell before it zips back up. AbsorbHit drains Costume and calls Tear at zero. Update
 * counts the feral timer down to ZipUp, or refills Costume and drives the wear stages. The
 * cartwheel ability is armed by TryActivate and resolved each frame by UpdateCartwheel. The rest
 * is visual: it reads the levels of the carried TeamSpiritWeapon and builds flames, arcs, halo,
 * screen and pom-poms lazily, firing a one-off show whenever a level's tier rises.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The 1994 corporate mascot who filled his own costume. Takes less damage while the costume holds,
    /// but when it finally splits, the stuffing does.
    /// </summary>
    public class MascotKit : CharacterKit
    {
        public static readonly Color Fur = new Color(0.35f, 0.62f, 1f);
        public static readonly Color Creature = new Color(0.55f, 0.08f, 0.12f);
        public static readonly Color Stuffing = new Color(0.97f, 0.95f, 0.88f);
        public static readonly Color Eye = new Color(1f, 0.25f, 0.15f);

        /// <summary>
        /// Indexed by wear stage minus one, so stages 1 to 3 each get their own call when the
        /// costume tears further.
        /// </summary>
        private static readonly string[] RipCalls = { "RIIIP!", "SEAMS SPLITTING!", "HANGING BY A THREAD!" };
        private static readonly string[] Cheers = { "GO TEAM!", "WOOO!", "HIGH FIVE!", "DE-FENSE!" };

        /// <summary>
        /// Guard runs between these two ends: RaggedGuard applies at an empty costume and
        /// WholeGuard at a full one.
        /// </summary>
        public const float WholeGuard = 1f;
        public const float RaggedGuard = 0.25f;
        public const float RegenDelay = 2.5f;
        public const float RegenTime = 2.5f;
        public const float DefaultZipUp = 0.4f;

        /// <summary>
        /// Scales the costume refill rate in Update; ResetFusionMods puts it back to 1.
        /// </summary>
        public float RegenScale = 1f;
        /// <summary>
        /// Fraction of MaxCostume restored on a normal ZipUp; a quick change ignores it and refills
        /// to full.
        /// </summary>
        public float ZipUpShare = 0.4f;

        /// <summary>
        /// Cached by the Spirit getter; stays null, and is looked up again on each read, until the
        /// player carries the weapon.
        /// </summary>
        private TeamSpiritWeapon spirit;
        private RopeFire mittFire;
        private RopeFire clawFire;
        private SpiritHalo halo;
        private JumbotronScreen screen;
        private Transform pomR;
        private Transform pomL;
        /// <summary>
        /// Last seen tier for each spirit power, compared in UpdateLooks so the tier-up show plays
        /// only on a rise.
        /// </summary>
        private int fireTier;
        private int zapTier;
        private int holyTier;
        private int pomTier;
        /// <summary>
        /// Countdown timers and an accumulator for the crackle arcs, halo motes, pom glints and pom
        /// shake; glint is shared by UpdatePoms and ClawGlint.
        /// </summary>
        private float crackle;
        private float motes;
        private float glint;
        private float pomShake;
        private float feralTimer;
        private float feralLength;
        private float stitchTimer;
        /// <summary>
        /// Set by TryActivate and cleared by UpdateCartwheel once the dash ends.
        /// </summary>
        private bool cartwheeling;
        private CostumeWear wear;
        private bool quickChange;
        private int wheelBonks;
        /// <summary>
        /// Starts far in the past, so at spawn Time.time minus lastHit already exceeds RegenDelay
        /// and refilling isn't held back.
        /// </summary>
        private float lastHit = -10f;
        /// <summary>
        /// Enemies already struck during the current cartwheel; cleared on each activation so every
        /// enemy is hit at most once per cartwheel.
        /// </summary>
        private readonly HashSet<Enemy> wheeled = new HashSet<Enemy>();

        /// <summary>
        /// Ranges from 0 to MaxCostume; set to 0 on tearing and refilled by Update, ZipUp,
        /// cartwheel hits and the stuffing perk.
        /// </summary>
        public float Costume { get; private set; }

        public bool Feral { get; private set; }
        /// <summary>
        /// Grows with level and the stuffing rank: at level 1 with no rank it is 32; at level 5
        /// with rank 1 it is (32 + 10) * 1.4 = 58.8.
        /// </summary>
        public float MaxCostume => (32f + 2.5f * (Player.Experience.Level - 1)) * (1f + 0.4f * Rank("stuffing"));

        /// <summary>How much of each hit still gets through, from full to paper thin.</summary>
        public float Guard => Mathf.Lerp(RaggedGuard, WholeGuard, Costume / Mathf.Max(1f, MaxCostume));

        /// <summary>
        /// Full capacity per RegenTime seconds, so an empty costume refills in 2.5 s at RegenScale
        /// 1.
        /// </summary>
        private float Regen => MaxCostume / RegenTime;
        private float FeralDuration => 5f + 2f * Rank("hungry");
        public int Hungry => Rank("hungry");
        public int BigHead => Rank("bighead");
        /// <summary>
        /// Base cartwheel damage, scaled by AbilityPower; UpdateCartwheel multiplies it by 1.8
        /// while feral.
        /// </summary>
        private float WheelDamage => (12f + 2f * (Player.Experience.Level - 1)) * AbilityPower;
        public float RatDamage => 6f + 1.5f * (Player.Experience.Level - 1);
        public float SeamBurst => 14f + 3f * (Player.Experience.Level - 1);
        public override float AbilityCooldown => 4f;
        public override string MeterLabel => Feral ? "FERAL" : "COSTUME";
        /// <summary>
        /// While feral the meter shows the fraction of the feral spell left; otherwise it shows how
        /// full the costume is. Each divisor is clamped to avoid dividing by zero.
        /// </summary>
        public override float MeterValue => Feral ? feralTimer / Mathf.Max(0.1f, feralLength) : Costume / Mathf.Max(1f, MaxCostume);
        /// <summary>
        /// At a full costume this reads "Blocks 100% of each hit"; below a quarter of capacity the
        /// tail becomes " - seams going!".
        /// </summary>
        public override string MeterText =>
            Feral ? "SOMETHING'S LOOSE" :
            $"Blocks {Mathf.RoundToInt(Guard * 100f)}%" + (Costume < MaxCostume * 0.25f ? " - seams going!" : " of each hit");
        public override bool MeterAlert => Feral;
        public override Color MeterColor => Feral ? Eye : Fur;

        /// <summary>The team spirit weapon, once the player carries one.</summary>
        public TeamSpiritWeapon Spirit
        {
            get
            {
                // Looked up only while the cache is empty and the player and weapon list exist.
                if (spirit == null && Player != null && Player.Weapons != null)
                    spirit = Player.Weapons.Get(typeof(TeamSpiritWeapon)) as TeamSpiritWeapon;
                return spirit;
            }
        }

        /// <summary>Fires once when the costume splits and the beast inside gets loose.</summary>
        public event Action Tore;

        /// <summary>Fires once the costume has zipped back up.</summary>
        public event Action ZippedUp;

        /// <summary>Fires while the costume takes a hit, with how much damage it stopped.</summary>
        public event Action<float> Absorbed;

        /// <summary>
        /// Restores the two tunable fields to their starting values: full refill rate and a 0.4
        /// zip-up share.
        /// </summary>
        public override void ResetFusionMods()
        {
            RegenScale = 1f;
            ZipUpShare = 0.4f;
        }

        /// <summary>Promotes the newest rat that isn't elite yet.</summary>
        public override bool PromoteCarrier()
        {
            // Walks the list from its end, skipping null entries and rats already elite, and
            // promotes at most one; returns false if none qualifies.
            var rats = CostumeRat.Active;
            for (int i = rats.Count - 1; i >= 0; i--)
                if (rats[i] != null && !rats[i].Elite) { rats[i].MakeElite(); return true; }
            return false;
        }

        /// <summary>
        /// Starts with a full costume and installs AbsorbHit as the health absorb hook before the
        /// visuals are built, so damage is routed through the costume from then on.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            Costume = MaxCostume;
            Health.Absorb = AbsorbHit;
            if (Rig != null) wear = Rig.GetComponent<CostumeWear>();
            SetUpLooks();
        }

        private void OnDestroy()
        {
            // Clears the hook only if it still points at this kit, so a hook installed by
            // something else is left alone.
            if (Health != null && Health.Absorb == AbsorbHit) Health.Absorb = null;
            // Dying as the beast keeps nothing of the feral body's speed.
            if (Feral && Stats != null) Stats.AddPercent(StatType.MoveSpeed, -0.2f);
        }

        /// <summary>
        /// Takes the incoming damage and returns the part that passes on. The costume pays up to
        /// its remaining amount, and Guard, read before the drain, decides how much of that payment
        /// is stopped.
        /// </summary>
        private float AbsorbHit(float damage)
        {
            lastHit = Time.time;
            // Every hit resets the refill delay, even one taken while feral or with an empty
            // costume, which passes the whole damage on.
            if (Feral || Costume <= 0f) return damage;

            // Example at full 32 costume, damage 10: Guard 1, stopped 10, taken 10, Costume 22,
            // returns 0. Example at 8 of 32, damage 10: Guard is 0.4375, stopped 8, taken 3.5,
            // Costume 0, returns 6.5, and the costume tears.
            float stopped = Mathf.Min(Costume, damage);
            float taken = stopped * Guard;
            Costume -= stopped;
            Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.4f, Stuffing, 4, 3f, 0.08f, 0.6f, 0.1f);
            Absorbed?.Invoke(taken);
            // The tear happens after Absorbed fires, inside the same hit.
            if (Costume <= 0f) Tear();
            return damage - taken;
        }

        /// <summary>The costume gives up at last and the beast steps out.</summary>
        private void Tear()
        {
            // Equipment item 50 adds an extra burst around the body, sized by its stack count.
            if (EquipmentCombat.Has(50))
                EquipmentCombat.Inventory.Burst(transform.position, 4f, 30 * EquipmentCombat.Stacks(50), Fur, 50);
            // Feral and the timer are set before anything else runs, so AbsorbHit passes later
            // hits straight through and Update starts counting down. The +20% move speed is undone
            // in ZipUp.
            Feral = true;
            feralLength = feralTimer = FeralDuration;
            Costume = 0f;
            Stats.AddPercent(StatType.MoveSpeed, 0.2f);
            ShowCreature(true);

            Vector3 origin = transform.position + Vector3.up * 0.5f;
            Fx.Burst(FxKind.Debris, origin, Stuffing, 26, 6f, 0.1f, 0.9f, 0.4f);
            Fx.Burst(FxKind.Debris, origin, Fur, 14, 5f, 0.12f, 0.8f, 0.4f);
            Popup("IT'S OUT!", Eye, 1.5f);
            Sfx.Play(SfxId.Rip, 0.9f, 1f, 0.06f);
            Sfx.Play(SfxId.Roar, 0.35f, 1.6f, 0.06f);

            // With the rats perk, 6 rats plus the sigil bonus spawn around the feet.
            if (Rank("rats") > 0)
                for (int i = 0; i < 6 + SigilEffects.CarrierCapBonus; i++)
                    CostumeRat.Spawn(this, transform.position + Vector3.down * 0.9f + UnityEngine.Random.insideUnitSphere * 0.4f);

            if (Rank("seams") > 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three seam decoys, one per Piece value 0 to 2, land at random points on a
                    // circle of radius 2.2 at foot height.
                    var ring = UnityEngine.Random.insideUnitCircle.normalized * 2.2f;
                    SeamDecoy.Spawn(this, transform.position + new Vector3(ring.x, -0.95f, ring.y), (SeamDecoy.Piece)i);
                }
                Popup("COMING APART!", Stuffing, 1.2f);
            }

            TearLooks();
            Tore?.Invoke();
        }

        /// <summary>Back into the suit once the beast wears out.</summary>
        private void ZipUp()
        {
            Feral = false;
            // A normal zip-up restores ZipUpShare of capacity (12.8 of 32 at 0.4); after a quick
            // change it restores the full amount, and the flag is then consumed.
            Costume = quickChange ? MaxCostume : MaxCostume * ZipUpShare;
            quickChange = false;
            // Back into the suit - the seams show as much wear as the stuffing left.
            if (wear != null) wear.Show(CostumeWear.StageFor(Costume / Mathf.Max(1f, MaxCostume)));
            // Removes the move speed that Tear added, so the two must stay paired.
            Stats.AddPercent(StatType.MoveSpeed, -0.2f);
            ShowCreature(false);

            Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.5f, Fur, 14, 2f, 0.5f, 0.6f, 0.1f);
            Popup("BACK IN COSTUME", Fur, 1.1f);
            Sfx.Play(SfxId.Squeak, 0.6f, 0.8f, 0.06f);
            ZipLooks();
            ZippedUp?.Invoke();
        }

        // The mascot head goes with the costume; the creature's shows when it's feral.
        private void ShowCreature(bool show)
        {
            // Does nothing without a rig. Each named point is toggled only if it exists, and the
            // costume head is launched off only when turning feral.
            if (Rig == null) return;
            var head = Rig.Point("CostumeHead");
            var creature = Rig.Point("Creature");
            if (head != null) head.gameObject.SetActive(!show);
            if (creature != null) creature.gameObject.SetActive(show);
            // The beast's claws come out with it.
            foreach (string name in new[] { "Claws", "ClawsL" })
            {
                var t = Rig.Point(name);
                if (t != null) t.gameObject.SetActive(show);
            }
            // Off comes the head, big googly eyes and all, and keeps going.
            if (show && head != null) HeadPopped(CostumeHeadPop.Launch(head, transform.forward));
        }

        /// <summary>
        /// Frame order: the feral countdown or the costume refill comes first, then cartwheel hits,
        /// wear stages and visuals, all reading the updated Costume and Feral.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // Skips a frame with no elapsed time, such as a paused game.
            if (dt <= 0f) return;

            // Only one of the two can apply in a frame: feral time runs down, or, after RegenDelay
            // seconds without a hit, the costume refills with stitching sparks.
            if (Feral)
            {
                feralTimer -= dt;
                if (feralTimer <= 0f) ZipUp();
            }
            else if (Time.time - lastHit > RegenDelay && Costume < MaxCostume)
            {
                // The refill is clamped at capacity; for example, 2 s at 32 capacity refills 32 /
                // 2.5 * 2 = 25.6.
                Costume = Mathf.Min(MaxCostume, Costume + Regen * RegenScale * dt);
                Stitch(dt);
            }

            // The rig's intensity follows how empty the costume is: 0 at full, 1 at empty, and 1
            // throughout the feral spell.
            if (Rig != null) Rig.Intensity = Feral ? 1f : 1f - Costume / Mathf.Max(1f, MaxCostume);
            if (cartwheeling) UpdateCartwheel();
            UpdateWear();
            UpdateLooks(dt);
        }

        /// <summary>Tears and seams as the stuffing goes.</summary>
        private void UpdateWear()
        {
            // The stage comes from the fill ratio through CostumeWear.StageFor, and feral forces
            // stage 3. Nothing happens while the stage is unchanged.
            if (wear == null) return;
            int stage = Feral ? 3 : CostumeWear.StageFor(Costume / Mathf.Max(1f, MaxCostume));
            int old = wear.Stage;
            if (stage == old) return;

            Vector3 body = transform.position + Vector3.up * 0.5f;
            if (stage > old)
            {
                // Each stage crossed gets its own burst, so a jump from 0 to 3 in one hit spills
                // stuffing at three spots.
                for (int s = old; s < stage; s++)
                {
                    Vector3 at = wear.FocusOf(s, body);
                    Fx.Burst(FxKind.Debris, at, Stuffing, 10, 3.5f, 0.09f, 0.7f, 0.3f);
                    Fx.Burst(FxKind.Debris, at, Fur, 4, 3f, 0.08f, 0.6f, 0.3f);
                }
                // Reaching stage 3 also launches the ear if it is still shown.
                if (stage == 3 && wear.Ear != null && wear.Ear.gameObject.activeInHierarchy)
                    CostumeHeadPop.Launch(wear.Ear, transform.right);
                if (!Feral)
                {
                    Sfx.Play(SfxId.Rip, 0.3f + 0.1f * stage, 1.5f - 0.1f * stage, 0.06f);
                    // The rip sound and call are skipped when the rise comes from turning feral,
                    // since Tear already plays its own.
                    Popup(RipCalls[stage - 1], Stuffing, 0.85f);
                }
            }
            else
            {
                // On the way down, each mended stage gets a white puff; returning to stage 0 also
                // shows a popup.
                for (int s = stage; s < old; s++)
                    Fx.Burst(FxKind.Puff, wear.FocusOf(s, body), Color.white, 6, 1.2f, 0.25f, 0.4f, 0.1f);
                Sfx.Play(SfxId.Squeak, 0.3f, 1.3f + 0.1f * (3 - stage), 0.06f);
                if (stage == 0) Popup("GOOD AS NEW!", Fur, 0.85f);
            }
            wear.Show(stage);
        }

        private void Stitch(float dt)
        {
            // Runs only while the costume refills; one spark every 0.12 s, placed at the focus of
            // the highest current tear stage.
            stitchTimer -= dt;
            if (stitchTimer > 0f || wear == null) return;
            stitchTimer = 0.12f;
            Vector3 at = wear.FocusOf(Mathf.Max(0, wear.Stage - 1), transform.position + Vector3.up * 0.5f);
            Fx.Burst(FxKind.Spark, at + UnityEngine.Random.insideUnitSphere * 0.12f, Color.white, 1, 1.2f, 0.05f, 0.25f, 0.05f);
        }

        protected override void OnPerkChanged(string perkId)
        {
            // The bighead rank scales the costume head by 15% per rank. A stuffing rank raises
            // MaxCostume and refills the costume, but only outside feral.
            if (perkId == "bighead" && Rig != null && Rig.Point("CostumeHead") != null)
                Rig.Point("CostumeHead").localScale = Vector3.one * (1f + 0.15f * BigHead);
            // A new bank of stuffing fills the costume when it goes up, not mid-show.
            if (perkId == "stuffing" && !Feral) Costume = MaxCostume;
        }

        protected override bool TryActivate()
        {
            // Dashes along the aim with 0.4 s of invulnerability and arms the cartwheel. It always
            // succeeds, so the base class's cooldown handling gets true.
            Vector3 dir = Controller.AimDirection;
            Controller.Dash(dir * 18f * AbilityReach, 0.45f, 3f, false, 0.5f);
            Health.GrantInvulnerability(0.4f);
            if (Anim != null) Anim.Tumble(0.45f, true, dir);
            cartwheeling = true;
            // Resetting the hit set and hit count here makes each cartwheel count its hits on its
            // own.
            wheeled.Clear();
            wheelBonks = 0;
            Sfx.Play(SfxId.Whoosh, 0.6f, 1.1f, 0.06f);
            // In costume there is a 60% chance of a random cheer.
            if (!Feral && UnityEngine.Random.value < 0.6f)
                Popup(Cheers[UnityEngine.Random.Range(0, Cheers.Length)], Fur, 1f);
            return true;
        }

        private void UpdateCartwheel()
        {
            // Collects nearby enemies into the shared buffer, with the radius scaled by area stat
            // and ability size.
            EnemyRegistry.Query(transform.position, 1.6f * Stats.Get(StatType.Area) * AbilitySize, buffer, true);
            // Knockback leans along the current horizontal velocity, or along the facing when
            // almost still, plus a push away from the mascot.
            Vector3 out_ = Controller.Velocity;
            out_.y = 0f;
            out_ = out_.sqrMagnitude > 0.01f ? out_.normalized : transform.forward;

            foreach (var e in buffer)
            {
                // HashSet.Add returns false for an enemy already struck, so it is skipped.
                if (!e.IsAlive || !wheeled.Add(e)) continue;
                float dmg = Stats.RollDamage(WheelDamage * (Feral ? 1.8f : 1f), out bool crit);
                EquipmentCombat.Deal(e, dmg, crit, out_ * 6f + (e.Position - transform.position).normalized * 6f, EquipmentDamage.Other, this);
                Sfx.Play(SfxId.Bonk, 0.4f, Feral ? 0.7f : 1.3f, 0.06f);
                wheelBonks++;
                // When the ability is awakened, each hit either extends the feral timer by 0.35 s,
                // capped at its full length, or restores 5% of costume capacity.
                if (AbilityAwakened)
                {
                    if (Feral) feralTimer = Mathf.Min(feralLength, feralTimer + 0.35f);
                    else Costume = Mathf.Min(MaxCostume, Costume + MaxCostume * 0.05f);
                }
            }
            // When the ability is mastered, the third hit of a cartwheel in costume sets
            // quickChange and tears the costume on purpose, so the later ZipUp refills it fully.
            // Tear sets Feral, so this fires once.
            if (AbilityMastered && !Feral && wheelBonks >= 3)
            {
                quickChange = true;
                Tear();
                Popup("QUICK CHANGE!", Eye, 1.3f);
            }
            // Checked after the hits, so the last dash frame still deals damage.
            if (!Controller.IsDashing) cartwheeling = false;
        }

        // ---- Looks ----

        private readonly List<Renderer> pomPuffs = new List<Renderer>();
        /// <summary>
        /// Pom tier whose colours are on the pom renderers; -1 means none are applied yet, which
        /// forces the first assignment.
        /// </summary>
        private int pomColours = -1;

        private void ZipLooks()
        {
            // A short flourish on zipping up, one piece per spirit power the weapon has levels in.
            var w = Spirit;
            if (w == null) return;
            Vector3 at = transform.position;
            if (w.FireLevel > 0)
            {
                Fx.Burst(FxKind.Puff, at + Vector3.up, FireRopeLooks.For(w.FireLevel).SmokeColor, 8, 1.2f, 0.5f, 0.9f, 0.3f);
                if (mittFire != null) mittFire.Ignite();
            }
            if (w.ZapLevel > 0) Sfx.Play(SfxId.Zap, 0.25f, 1.5f, 0.06f);
            if (w.HolyLevel > 0)
            {
                FlareHalo(0.8f);
                Sfx.Play(SfxId.Ding, 0.2f, 1.6f, 0.06f);
            }
            if (w.PomLevel > 0)
            {
                int t = SpiritLooks.Tier(w.PomLevel);
                Fx.Burst(FxKind.Puff, Tip(true), SpiritLooks.Streamer(t, 0), 5, 1.5f, 0.2f, 0.4f, 0.1f);
                Fx.Burst(FxKind.Puff, Tip(false), SpiritLooks.Streamer(t, 1), 5, 1.5f, 0.2f, 0.4f, 0.1f);
                ShakePoms(1f);
                Sfx.Play(SfxId.Pop, 0.3f, 1.3f, 0.06f);
            }
        }

        /// <summary>The tear - the spirit's powers burst out with the beast.</summary>
        private void TearLooks()
        {
            var w = Spirit;
            if (w == null) return;
            // Head is simply the body's position; feet sit 0.9 below it. Each power with a level
            // adds its own burst.
            Vector3 head = transform.position, feet = Feet;
            // The disposable returned by AttackFx.Begin lives until the method returns, so it
            // covers every effect spawned below.
            using var _ = AttackFx.Begin();
            if (w.FireLevel > 0)
            {
                int lv = w.FireLevel, tier = SpiritLooks.Tier(lv);
                var look = FireRopeLooks.For(lv);
                if (clawFire != null) clawFire.Ignite();
                RopeFire.Burst(head, lv, 2f);
                RopeFire.Ring(feet + Vector3.up * 0.1f, lv, 3f + 0.4f * tier);
                // Flame jets around the feet grow with tier and are capped at 10: tier 1 gives 6,
                // tier 3 and above gives 10.
                int jets = Mathf.Min(10, 4 + tier * 2);
                float spin = UnityEngine.Random.value * 360f;
                for (int i = 0; i < jets; i++)
                    SpiritLooks.FlameJet(SpiritLooks.OnRing(feet, 2.4f, i, jets, spin), lv, 1.6f + 0.35f * tier);
                Fx.Burst(FxKind.Debris, head + Vector3.up * 0.5f, look.Crack, 14, 6f, 0.1f, 0.9f, 0.4f);
                Fx.Burst(FxKind.Puff, head + Vector3.up * 1.5f, look.SmokeColor, 6, 1.5f, 0.6f, 1f, 0.4f);
                Sfx.Play(SfxId.FireballBoom, 0.45f, 0.9f, 0.06f);
                ThirdPersonCamera.Shake(0.1f + 0.03f * tier);
            }
            if (w.ZapLevel > 0)
            {
                int tier = SpiritLooks.Tier(w.ZapLevel);
                Color c = SpiritLooks.Screen(tier);
                // 5 arcs plus 2 per tier, each aimed at a random direction with its vertical part
                // folded upward and flattened.
                for (int i = 0; i < 5 + 2 * tier; i++)
                {
                    var dir = UnityEngine.Random.onUnitSphere;
                    dir.y = Mathf.Abs(dir.y) * 0.6f;
                    ZapArc.Play(head + Vector3.up * 0.4f, head + dir * (1.5f + 0.3f * tier), c, 0.2f, 0.06f + 0.01f * tier);
                }
                if (screen != null && screen.Shown)
                {
                    ZapArc.Play(Eyes, screen.Face, c, 0.3f, 0.08f);
                    screen.Flash(1f);
                }
                Fx.Ring(feet + Vector3.up * 0.1f, c, 3f, 28, 0.35f);
                Sfx.Play(SfxId.Zap, 0.55f, 0.8f, 0.06f);
            }
            if (w.HolyLevel > 0)
            {
                int tier = SpiritLooks.Tier(w.HolyLevel);
                // The burst centres on the halo if one exists, otherwise 1.5 above the body.
                var at = halo != null ? halo.Position : head + Vector3.up * 1.5f;
                Fx.Burst(FxKind.Debris, at, SpiritLooks.Halo(tier), 16 + 3 * tier, 5f, 0.08f, 0.7f, 0.2f);
                Fx.Burst(FxKind.Spark, at, Color.Lerp(SpiritLooks.Halo(tier), Color.white, 0.4f), 12, 6f, 0.1f, 0.4f, 0.2f);
                CheerWave.Play(feet + Vector3.up * 0.06f, 0.5f, 4.5f + 0.4f * tier, SpiritLooks.Furnace(tier), 0.5f);
                FlareHalo(1f);
                Sfx.Play(SfxId.StingHoly, 0.35f, 0.7f, 0.06f);
                Sfx.Play(SfxId.Shatter, 0.2f, 1.6f, 0.06f);
            }
            if (w.PomLevel > 0)
            {
                int tier = SpiritLooks.Tier(w.PomLevel);
                for (int i = 0; i < 2; i++)
                {
                    var palm = Rig == null ? null : i == 0 ? Rig.HandR : Rig.HandL;
                    var from = palm != null ? palm.position : head;
                    Fx.Burst(FxKind.Debris, from, SpiritLooks.Streamer(tier, 0), 14 + 2 * tier, 6f, 0.08f, 1.1f, 0.2f);
                    Fx.Burst(FxKind.Debris, from, SpiritLooks.Streamer(tier, 1), 14 + 2 * tier, 6f, 0.08f, 1.1f, 0.2f);
                }
                // Three streaks are spaced evenly on a ring of radius 1.2 around the head, each
                // slanting along the ring's tangent from high to low.
                var blades = FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
                if (blades != null) blades.Pulse(1f);
                Color teal = KitchenLooks.Cut(tier);
                float start = UnityEngine.Random.value * 360f;
                for (int i = 0; i < 3; i++)
                {
                    var pos = SpiritLooks.OnRing(head, 1.2f, i, 3, start);
                    var radial = Vector3.Cross(Vector3.up, pos - head).normalized;
                    SpiritLooks.Streak(pos - radial * 0.6f + Vector3.up * 0.4f,
                        pos + radial * 0.6f - Vector3.up * 0.3f, teal, 0.14f, 11);
                }
                Sfx.Play(SfxId.Pop, 0.4f, 0.9f, 0.06f);
                Sfx.Play(SfxId.Slice, 0.35f, 1.1f, 0.06f);
            }
        }

        /// <summary>The popped head carries the spirit's fire and a parting arc.</summary>
        private void HeadPopped(CostumeHeadPop pop)
        {
            // Works only with both a launched head and a weapon: fire puts a flame ball on the
            // head, and zap draws an arc from the head back to the body.
            var w = Spirit;
            if (pop == null || w == null) return;
            if (w.FireLevel > 0)
                RopeFire.On(pop).Ball(pop.transform, 0.42f, 1.3f).Set(w.FireLevel, true);
            if (w.ZapLevel > 0)
                ZapArc.Play(pop.transform.position, transform.position + Vector3.up * 0.5f,
                    SpiritLooks.Screen(SpiritLooks.Tier(w.ZapLevel)), 0.2f, 0.07f);
        }

        // ---- The banked powers ----

        public Vector3 Mouth
        {
            get
            {
                // Uses the rig's mouth point only while it is shown in the hierarchy, otherwise a
                // point just in front of the chest.
                var node = Rig != null ? Rig.Point("Mouth") : null;
                return node != null && node.gameObject.activeInHierarchy ? node.position
                    : transform.position + Vector3.up * 0.5f + transform.forward * 0.3f;
            }
        }

        /// <summary>Where the Jumbotron's screen sits, head-on above the chest.</summary>
        public Vector3 ScreenPoint =>
            screen != null && screen.Shown ? screen.Face : transform.position + Vector3.up * 2.2f;

        /// <summary>Tells the screen to play out the action it's showing numbers for.</summary>
        public void ScreenFired()
        {
            // No-op until the screen has been created by UpdateScreen.
            if (screen != null) screen.Fire();
        }

        /// <remarks>The in-costume jumper's mitts and the beast's claws, by form.</remarks>
        internal Vector3 Tip(bool right)
        {
            // In costume this is the hand bone; in feral form it is the matching claw point.
            // Without either, it falls back to 0.45 to the side of the body.
            var node = Rig == null ? null : Feral ? Rig.Point(right ? "Claws" : "ClawsL")
                : right ? Rig.HandR : Rig.HandL;
            return node != null ? node.position
                : transform.position + Vector3.up * 0.1f + transform.right * (right ? 0.45f : -0.45f);
        }

        /// <summary>The eyes in whichever head the body is wearing - it changes with the form.</summary>
        internal Vector3 Eyes
        {
            get
            {
                // Offsets are local to the head node, so they follow its scale and rotation; the
                // feral head uses a shorter forward offset.
                var node = Rig != null ? Rig.Point(Feral ? "Creature" : "CostumeHead") : null;
                return node != null
                    ? node.TransformPoint(Feral ? new Vector3(0f, 0.15f, 0.26f) : new Vector3(0f, 0.12f, 0.36f))
                    : transform.position + Vector3.up * 1.2f;
            }
        }

        /// <summary>The head node the halo sits over - it moves with the head and changes with the form.</summary>
        internal Transform HaloAnchor =>
            Rig != null ? Rig.Point(Feral ? "Creature" : "CostumeHead") : null;

        /// <summary>Where this body's feet are.</summary>
        private Vector3 Feet => transform.position + Vector3.down * 0.9f;

        /// <summary>
        /// Keeps the stronger shake when a new one arrives; UpdatePoms decays it toward zero.
        /// </summary>
        internal void ShakePoms(float k) => pomShake = Mathf.Max(pomShake, k);

        /// <summary>Flares the halo, if there is one.</summary>
        internal void FlareHalo(float k)
        {
            if (halo != null) halo.Flare(k);
        }

        // ---- Looks: fire ----

        private void SetUpLooks()
        {
            // Builds the fire once at Awake: one flame group on the mitts, and a separate group on
            // the claws, made only if the right claw point exists.
            if (Rig == null) return;
            // A flame on each of the costume's mitts.
            mittFire = RopeFire.On(this);
            if (Rig.HandR != null) mittFire.Ball(Rig.HandR, 0.13f, 0.75f);
            if (Rig.HandL != null) mittFire.Ball(Rig.HandL, 0.13f, 0.75f);
            // And on the beast's claws, for when it's out.
            var rightClaw = Rig.Point("Claws");
            var leftClaw = Rig.Point("ClawsL");
            // Without a right claw, clawFire stays null and the claws never burn.
            if (rightClaw == null) return;
            clawFire = RopeFire.On(rightClaw).Ball(rightClaw, 0.1f, 0.85f);
            if (leftClaw != null) clawFire.Ball(leftClaw, 0.1f, 0.85f);
        }

        private void UpdateLooks(float dt)
        {
            // A missing weapon counts as level 0 for every power, which drops every tier to 0 and
            // turns the related visuals off.
            var w = Spirit;
            int fireLv = w != null ? w.FireLevel : 0;
            int zapLv = w != null ? w.ZapLevel : 0;
            int holyLv = w != null ? w.HolyLevel : 0;
            int pomLv = w != null ? w.PomLevel : 0;

            // The mitts burn only in costume, the claws only in beast form.
            if (mittFire != null) mittFire.Level = Feral ? 0 : fireLv;
            // Exactly one of the two flame groups carries the fire level at any time; the other is
            // set to 0.
            if (clawFire != null) clawFire.Level = Feral ? fireLv : 0;

            int tier = SpiritLooks.Tier(fireLv);
            // The cached tier is always updated, but only a rise plays the tier-up show; a drop
            // just changes it silently.
            if (tier != fireTier) { bool up = tier > fireTier; fireTier = tier; if (up) FireTierUp(fireLv, tier); }

            tier = SpiritLooks.Tier(zapLv);
            if (tier != zapTier) { bool up = tier > zapTier; zapTier = tier; if (up) ZapTierUp(tier); }

            tier = SpiritLooks.Tier(holyLv);
            if (tier != holyTier) { bool up = tier > holyTier; holyTier = tier; if (up) HolyTierUp(tier); }

            tier = SpiritLooks.Tier(pomLv);
            if (tier != pomTier) { bool up = tier > pomTier; pomTier = tier; if (up) PomTierUp(tier); }

            if (zapTier > 0) Crackle(dt);
            UpdateScreen(w);
            UpdateHalo(dt);
            UpdatePoms(dt);
        }

        private void FireTierUp(int level, int tier)
        {
            // Reignites whichever flame group matches the current form, then bursts at both tips
            // and rings the feet, with the ring widening per tier.
            var look = FireRopeLooks.For(level);
            if (Feral)
            {
                if (clawFire != null) clawFire.Ignite();
            }
            else if (mittFire != null)
            {
                mittFire.Ignite();
            }
            RopeFire.Burst(Tip(true), level, 1.4f);
            RopeFire.Burst(Tip(false), level, 1.4f);
            RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
            Popup(SpiritLooks.FireName(tier), look.Outer, 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.2f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private void ZapTierUp(int tier)
        {
            // Each hand throws 2 plus tier random arcs and a spark burst, then an arc bridges the
            // two hands.
            Color c = SpiritLooks.Screen(tier);
            foreach (bool right in new[] { true, false })
            {
                var t = Tip(right);
                for (int i = 0; i < 2 + tier; i++)
                    ZapArc.Play(t, t + UnityEngine.Random.onUnitSphere * 1.2f, c, 0.2f, 0.05f);
                Fx.Burst(FxKind.Spark, t, c, 8 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
            }
            ZapArc.Play(Tip(true), Tip(false), c, 0.25f, 0.06f);
            Fx.Ring(Feet, c, 2f + 0.3f * tier, 24, 0.35f);
            if (screen != null) screen.Flash(1f);
            Popup(SpiritLooks.ZapName(tier), c, 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1.1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>
        /// Fires a beam from the feet whose width and height grow per tier, with a ring, a burst
        /// above the eyes and a halo flare.
        /// </summary>
        private void HolyTierUp(int tier)
        {
            // The beam renders in the palette of the form - halo in costume, furnace in the creature.
            Color c = Feral ? SpiritLooks.Furnace(tier) : SpiritLooks.Halo(tier);
            KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, c, 0.7f);
            Fx.Ring(Feet + Vector3.up * 0.1f, c, 2f + 0.3f * tier, 28, 0.35f);
            Fx.Burst(FxKind.Spark, Eyes + Vector3.up * 0.4f, c, 14 + 3 * tier, 5f, 0.12f, 0.45f, 0.2f);
            FlareHalo(1f);
            Popup(SpiritLooks.HolyName(tier), c, 1.25f);
            Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        private void PomTierUp(int tier)
        {
            // Streamer bursts in both colour slots at each tip, a blades pulse if a fusion host
            // exists, and a pom shake.
            foreach (bool right in new[] { true, false })
            {
                var t = Tip(right);
                Fx.Burst(FxKind.Debris, t, SpiritLooks.Streamer(tier, 0), 8 + 2 * tier, 5f, 0.07f, 1f, 0.15f);
                Fx.Burst(FxKind.Debris, t, SpiritLooks.Streamer(tier, 1), 8 + 2 * tier, 5f, 0.07f, 1f, 0.15f);
            }
            var blades = FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
            if (blades != null) blades.Pulse(1f);
            ShakePoms(1f);
            Popup(SpiritLooks.PomName(tier), SpiritLooks.TeamGold, 1.25f);
            Sfx.Play(SfxId.Whistle, 0.35f, 1.2f, 0.06f);
            Sfx.Play(SfxId.Pop, 0.3f, 1.1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        /// <summary>Arcs snapping around the hands and, rarely, all the way out and back.
        /// Every ~0.45s at tier 1 down to ~0.1s at 5.</summary>
        private void Crackle(float dt)
        {
            // Counts down and fires once per interval: about 0.45 s at tier 1 falling to 0.1 s at
            // tier 5, each jittered by 0.6 to 1.4 times.
            crackle -= dt;
            if (crackle > 0f || Rig == null) return;
            crackle = Mathf.Lerp(0.45f, 0.1f, (zapTier - 1) / 4f) * UnityEngine.Random.Range(0.6f, 1.4f);

            Color c = SpiritLooks.Screen(zapTier);
            float life = 0.025f + 0.008f * zapTier;
            float roll = UnityEngine.Random.value;
            var a = Tip(true); var b = Tip(false);
            var at = roll < 0.5f ? a : b;
            // Roll below 0.3 bridges the hands. From tier 3, 0.3 to 0.5 arcs a hand to the eyes.
            // From tier 4, 0.5 to 0.65 strikes the ground. Anything else is a short random arc
            // from one hand.
            if (roll < 0.3f)
            {
                ZapArc.Play(a, b, c, 0.08f, life);
            }
            else if (zapTier >= 3 && roll < 0.5f)
            {
                ZapArc.Play(at, Eyes, c, 0.08f, life);
            }
            else if (zapTier >= 4 && roll < 0.65f)
            {
                var ground = UnityEngine.Random.insideUnitCircle * 0.8f;
                ZapArc.Play(at, Feet + new Vector3(ground.x, -0.05f, ground.y), c, 0.09f, life);
            }
            else
            {
                ZapArc.Play(at, at + UnityEngine.Random.onUnitSphere * (0.25f + 0.07f * zapTier), c, 0.07f, life);
            }
            // Integer division: 1 spark at tier 1, 2 at tiers 2 to 3, 3 at tiers 4 to 5.
            Fx.Burst(FxKind.Spark, at, c, 1 + zapTier / 2, 2f, 0.05f, 0.15f, 0.05f);
        }

        private void UpdateScreen(TeamSpiritWeapon w)
        {
            // The screen is wanted for any zap tier, but in feral form only while the weapon
            // reports its screen as live.
            bool want = zapTier > 0 && w != null && (!Feral || w.ScreenLive);
            // Created once, the first time it is wanted, and afterwards only switched on and off;
            // Tier is kept at least 1 even when zap drops to 0.
            if (want && screen == null) screen = JumbotronScreen.Make(this);
            if (screen == null) return;
            screen.On = want;
            screen.Tier = Mathf.Max(1, zapTier);
            screen.Charge = w != null ? w.ScreenCharge : 0f;
        }

        private void UpdateHalo(float dt)
        {
            // Created on the first holy tier and kept; its tier and form are updated every frame,
            // and motes spawn only while the tier is above 0.
            if (holyTier > 0 && halo == null) halo = SpiritHalo.Over(this);
            if (halo == null) return;
            halo.Tier = holyTier;
            halo.Feral = Feral;
            if (holyTier <= 0) return;

            // Motes drift off the hands, faster at higher tiers.
            motes += dt * (1f + 1.2f * holyTier);
            Color c = Feral ? SpiritLooks.Furnace(holyTier) : SpiritLooks.Halo(holyTier);
            // Fractional accumulator: at tier 2 it gains 3.4 per second, so about 3 to 4 motes a
            // second, each from a random hand.
            while (motes >= 1f)
            {
                motes -= 1f;
                Fx.Burst(FxKind.Puff, Tip(UnityEngine.Random.value < 0.5f) + UnityEngine.Random.insideUnitSphere * 0.08f,
                    c, 1, 0.25f, 0.04f + 0.01f * holyTier, 1f, 0f);
            }
        }

        /// <remarks>The poms wobble in costume and glint at the higher tiers.</remarks>
        private void UpdatePoms(float dt)
        {
            // Poms exist only in costume with a pom tier; they are built on first need and hidden,
            // not destroyed, in feral form or at tier 0.
            bool want = pomTier > 0 && !Feral;
            if (want && pomR == null) BuildPoms();

            // In beast form the claws glint instead.
            if (pomTier > 0 && Feral) ClawGlint(dt);

            if (pomR == null) return;
            pomR.gameObject.SetActive(want);
            if (pomL != null) pomL.gameObject.SetActive(want);
            if (!want) return;

            // Materials are reassigned only when the tier changes, not every frame.
            if (pomColours != pomTier)
            {
                pomColours = pomTier;
                // Index i runs over both poms' renderers in build order, so the right pom takes
                // colour slots 0 to 14 and the left 15 to 29.
                for (int i = 0; i < pomPuffs.Count; i++) pomPuffs[i].sharedMaterial = Prims.Mat(SpiritLooks.Streamer(pomTier, i));
            }

            // Shake decays at 2.5 per second, so a full shake of 1 fades in 0.4 s.
            pomShake = Mathf.MoveTowards(pomShake, 0f, dt * 2.5f);
            float t = Time.time;
            float scale = 0.3f + 0.025f * pomTier;
            for (int i = 0; i < 2; i++)
            {
                var p = i == 0 ? pomR : pomL;
                if (p == null) continue;
                // A steady sine wobble plus a faster one scaled by shake; x and z stretch while y
                // squashes by 0.8 of the same amount, and the whole pom grows by 0.025 per tier.
                float wob = Mathf.Sin(t * 11f + i * 2f) * 0.05f
                            + pomShake * 0.3f * Mathf.Sin(t * 38f + i * 1.3f);
                p.localScale = new Vector3(1f + wob, 1f - wob * 0.8f, 1f + wob) * scale;
            }

            // Glints start at tier 3, with the interval falling from about 0.5 s at tier 3 to 0.15
            // s at tier 5, jittered.
            if (pomTier < 3) return;
            if ((glint -= dt) > 0f) return;
            glint = Mathf.Lerp(0.5f, 0.15f, (pomTier - 3) / 2f) * UnityEngine.Random.Range(0.6f, 1.4f);
            var hand = UnityEngine.Random.value < 0.5f ? pomR : pomL;
            if (hand != null) Fx.Burst(FxKind.Spark, hand.position + UnityEngine.Random.insideUnitSphere * 0.12f,
                UnityEngine.Random.value < 0.5f ? SpiritLooks.TeamGold : Color.white, 1, 1.5f, 0.05f, 0.25f, 0f);
        }

        /// <summary>A flash at the beast's claws, so the pom levels still show in beast form.</summary>
        private void ClawGlint(float dt)
        {
            // Interval falls from about 0.7 s at tier 1 to 0.2 s at tier 5, jittered, and each
            // glint lands on a random claw.
            if ((glint -= dt) > 0f) return;
            glint = Mathf.Lerp(0.7f, 0.2f, (pomTier - 1) / 4f) * UnityEngine.Random.Range(0.6f, 1.4f);
            Fx.Burst(FxKind.Spark, Tip(UnityEngine.Random.value < 0.5f), KitchenLooks.Cut(pomTier), 2, 1.5f, 0.06f, 0.2f, 0.05f);
        }

        // ---- Looks: poms ----

        private void BuildPoms()
        {
            // Needs the right hand; the left pom is optional. pomR being non-null is what
            // UpdatePoms treats as the poms being built.
            if (Rig == null || Rig.HandR == null) return;
            pomR = BuildPom(Rig.HandR, 0);
            if (Rig.HandL != null) pomL = BuildPom(Rig.HandL, 1);
        }

        private Transform BuildPom(Transform hand, int variant)
        {
            // Hangs a pivot just below and ahead of the hand, adds a core sphere, then 14 puffs;
            // every renderer goes into pomPuffs for recolouring.
            var pom = ModelKit.Pivot(hand, "Pom-Pom", new Vector3(0f, -0.2f, 0.05f));
            pomPuffs.Add(ModelKit.Part(pom, PrimitiveType.Sphere, Fur, Vector3.zero, Vector3.one * 0.55f, name: "Core").GetComponent<Renderer>());
            // Tufts of streamers spread evenly around the core.
            const int n = 14;
            for (int i = 0; i < n; i++)
            {
                // Heights are spaced evenly from near +1 to near -1, and r keeps each point on the
                // unit sphere before the vertical squash of 0.85 and the 0.36 radius.
                float lat = 1f - 2f * (i + 0.5f) / n;
                float r = Mathf.Sqrt(1f - lat * lat);
                // Stepping longitude by the golden angle in radians spreads the puffs evenly round
                // the sphere without lining them up in columns.
                float lon = i * 2.39996f;
                var at = new Vector3(Mathf.Cos(lon) * r, lat * 0.85f, Mathf.Sin(lon) * r) * 0.36f;
                // The variant shifts the colour slot by one, so the left pom's streamer colours
                // are offset from the right's.
                pomPuffs.Add(ModelKit.Part(pom, PrimitiveType.Sphere, SpiritLooks.Streamer(1, i + variant), at, Vector3.one * 0.36f, name: "Puff").GetComponent<Renderer>());
            }
            return pom;
        }

    }
}
