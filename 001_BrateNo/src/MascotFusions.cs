// =============================================================================
// FUSIONS — THE SPIRIT-BOUND DEVICES READ EACH OTHER
//
// MASCOT ×4 (THE TEAM-SPIRIT CHOIR)
//   PepRallyPyro      PRIZE — the tear rings fire; banked bolts fly out. FERAL: fire breath
//   SchoolSpirit      PRIZE — the aura is the team color. FERAL: furnace aura
//   Jumbotron         PRIZE — stored hits become screen bolts. FERAL: claw discharge
//   PomPoms           PRIZE — pom-pom guard. FERAL: claws, stage 3 flings
//
// CELLS
//   StuffingZap       raises the Jumbotron store cap
//   HungryBolt        a short fire breath at the nearest thing while feral
//   RatsAura          a rat bite inside the aura heals you a little
//   BigHeadAura       air +40% per rank, at SMALLER range
//   SeamsZap          lightning prefers enemies near a seam decoy; decoys burst
// =============================================================================

using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class MascotFusions
    {
        const string Id = "mascot";

        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new PepRallyPyro(), Id, "Pep Rally Pyro",
                typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new SchoolSpirit(), Id, "School Spirit",
                typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new Jumbotron(), Id, "Jumbotron",
                typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new PomPoms(), Id, "Pom-Poms",
                typeof(OrbitWeapon), 3));

            into.Add(FusionCatalog.Cell(new StuffingZap(), "stuffing", "Extra Stuffing + Lightning",
                typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new HungryBolt(), "hungry", "Something Hungry + Fire Bolt",
                typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new RatsAura(), "rats", "Rat Pack + Holy Aura",
                typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new BigHeadAura(), "bighead", "Big Head Mode + Holy Aura",
                typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new SeamsZap(), "seams", "Coming Apart at the Seams + Lightning",
                typeof(LightningWeapon), CellRequirement.None));
        }

        // THE SHARED KIT IS THE VARIANT BRANCH

        static MascotKit KitOf(FusionHost h) { return h.Kit as MascotKit; }
        static bool Feral(FusionHost h)
        {
            MascotKit k = h.Kit as MascotKit;
            return k != null && k.Feral;
        }

        static float FlatSqr(Vector3 a, Vector3 b)
        {
            // The distance ignores height, so it compares footprints on the ground plane only.
            float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz;
        }

        /// <summary>
        /// Fire from the mouth, towards the nearest thing in reach. <paramref name="level"/>
        /// feeds the costume's flame look — when there is one.
        /// </summary>
        static void BreatheFire(PlayerStats stats, Vector3 from, float range, float halfAngle,
                                float damage, Vector3 mouth, int level)
        {
            Enemy target = AreaHits.Nearest(from, range);
            if (target == null) return;
            Vector3 dir = target.Position - from; dir.y = 0f;
            // When the target stands on the origin, the direction falls back to world forward to
            // avoid normalizing a near-zero vector.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;

            // The rented list must go back through Return on every path that rents it.
            List<Enemy> scratch = AreaHits.Rent();
            EnemyRegistry.Query(from, range, scratch);
            using (ElementContext.Set(Element.Fire))
            {
                foreach (Enemy e in scratch)
                {
                    if (!e.IsAlive) continue;
                    Vector3 d = e.Position - from; d.y = 0f;
                    // Enemies within about 0.7 m (sqrMagnitude 0.5) are hit whatever their angle,
                    // so an enemy touching the mouth is never missed.
                    if (d.sqrMagnitude > 0.5f && Vector3.Angle(dir, d) > halfAngle) continue;
                    bool crit;
                    float dealt = stats.RollDamage(damage, out crit);
                    EquipmentCombat.Deal(e, dealt, crit, dir * 3f, EquipmentDamage.Other, null);
                }
            }
            AreaHits.Return(scratch);

            // A positive level draws the signature's cone flames; level 0 falls back to four spark
            // puffs along the cone.
            if (level > 0)
            {
                using (AttackFx.Scope fx = AttackFx.Begin())
                    TeamSpiritWeapon.ConeFlames(mouth, dir, range, halfAngle, level);
            }
            else
            {
                for (int i = 1; i <= 4; i++)
                    Fx.Burst(FxKind.Spark, from + dir * (range * i / 4f), StatusTuning.BurnColor, 3, 2f + i, 0.15f, 0.3f, 0.2f * i);
            }
        }

        /// <summary>
        /// The shared costume signature, or null while the host's signature
        /// is something else.
        /// </summary>
        static TeamSpiritWeapon SpiritOf(FusionHost h)
        {
            return h.Signature as TeamSpiritWeapon;
        }

        // -----------------------------------------------------------------
        // THE FORM MACHINERY — binds the kit's Tore / ZippedUp events and
        // forwards them to the fighters while the fusion is staged.
        // -----------------------------------------------------------------
        abstract class FormFusion : Fusion
        {
            protected MascotKit Kit;
            Action onTore;
            Action onZip;

            protected override void OnBind()
            {
                Kit = KitOf(Host);
                // The handlers check Stage when they run, not when they are bound, so a fusion
                // bound at stage 0 stays silent until it is staged.
                onTore = () => { if (Stage > 0) OnTore(); };
                onZip = () => { if (Stage > 0) OnZippedUp(); };
                // MascotKit's events are C# events — sever with the same
                // delegate objects we added.
                if (Kit == null) return;
                // Unbind removes these same delegate objects. Building new lambdas there would not
                // match, and the handlers would stay attached to the kit.
                Kit.Tore += onTore;
                Kit.ZippedUp += onZip;
            }

            public override void OnUnbind()
            {
                // Kit is null when the host's kit is not a MascotKit; OnBind then attached
                // nothing, so there is nothing to remove.
                if (Kit == null) return;
                Kit.Tore -= onTore;
                Kit.ZippedUp -= onZip;
            }

            protected virtual void OnTore() { }
            protected virtual void OnZippedUp() { }
            protected bool IsFeral { get { return Kit != null && Kit.Feral; } }
        }

        // -----------------------------------------------------------------
        // PEP RALLY PYRO — when the costume TEARS, a fire ring bursts round
        // him and every banked charge flies out as a ring of bolts. FERAL
        // OFF: three volleys bank the fuse, then a SPARKLER charge fires a
        // 60% volley from the costume head. FERAL: the banked charge is
        // BREATHED from the mouth on the bolt's beat; stage 2 adds a short
        // ground cone per volley, stage 3 runs the fuse twice as fast.
        // -----------------------------------------------------------------
        sealed class PepRallyPyro : FormFusion
        {
            public const float RingRadius = 4f;
            public const float RingPush = 9f;
            public const float ConeRange = 5f;
            public const float ConeHalf = 25f;
            public const float Faster = 2f;
            public const float FanReach = 8f;
            public const float BreathReach = 14f;
            public const float BreathEvery = 0.5f;
            // The sparkler volley fires at 60% of the bolt's damage.
            public const float SparklerShare = 0.6f;
            public const int Bank = 3;

            readonly FusionFuse fuse = new FusionFuse(Bank);   // THE POM-POM BANK
            readonly FusionFuse sparkler = new FusionFuse(1);   // THE SPARKLER CHARGE
            Action rip, breathe, breatheNow, sparkle;
            bool ripQueued, breatheQueued, sparkleQueued;
            static readonly Color Sparkler = new Color(1f, 0.9f, 0.55f);

            float breathAt, nextBreath;

            protected override void OnBind()
            {
                base.OnBind();
                rip = Rip; breathe = Breathe; breatheNow = BreatheNow; sparkle = Sparkle;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null) spirit.FireLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                // Only a drop to stage 0 resets the machine; moving between stages keeps the
                // banked charges.
                if (stage > 0) return;
                fuse.Clear();
                sparkler.Clear();
                // Clearing breathAt stops a pending breath from landing after the fusion is
                // unstaged.
                breathAt = 0f;
                Transform hat = CostumeHead();
                if (hat != null) FuseFlame.Out(hat);
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null) spirit.FireLevel = 0;
            }

            private Transform CostumeHead()
            {
                if (Kit == null || Kit.ModelRig == null) return null;
                return Kit.ModelRig.Point("CostumeHead");
            }

            /// <summary>Breath starts at the mouth, or just above the player
            /// when there is no kit.</summary>
            Vector3 Mouth()
            {
                return Kit != null ? Kit.Mouth : Player.Position + Vector3.up * 0.5f;
            }

            protected override void OnTore()
            {
                // THE PEP EXPLODES — and every banked charge goes WITH it.
                Vector3 p = Player.Position;
                Fx.Ring(p + Vector3.down * 0.85f, StatusTuning.BurnColor, RingRadius, 32, 0.4f);
                Fx.Burst(FxKind.Spark, p, StatusTuning.BurnColor, 20, 7f, 0.18f, 0.45f, 0.4f);
                AreaHits.Damage(Stats, p, RingRadius, LevelPower(18f, 6f),
                    RingPush, null, false, EquipmentDamage.Other, null,
                    Element.Fire, CarrierType.None);
                // DEFERRED — it runs after the kit's own handler.
                if (fuse.Ready || sparkler.Ready)
                {
                    if (!ripQueued)
                    {
                        ripQueued = true;
                        FusionHost.Defer(rip);
                    }
                }
            }

            void Rip()
            {
                ripQueued = false;
                if (Stage <= 0 || Bolt == null) return;
                // Both fuses are emptied together. Example: a full bank of 3 plus a sparkler
                // charge fires 4 bolts spaced 90° apart, starting from a random angle.
                int fired = fuse.SpendAll() + sparkler.SpendAll();
                Vector3 p = Player.Position;
                float start = UnityEngine.Random.value * 360f;
                // When fired is 0 the loop never runs, so the division by fired is never reached.
                for (int i = 0; i < fired; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, start + i * 360f / fired, 0f) * Vector3.forward;
                    // ReportFired is counted only for bolts the weapon actually launched.
                    if (Bolt.FireToward(p, p + d * 8f)) Bolt.ReportFired();
                }
                if (fired > 0)
                    Fx.Burst(FxKind.Spark, p + Vector3.up, Sparkler, 10 + 6 * fired, 7f, 0.12f, 0.5f, 0.3f);
            }

            public override void OnWeaponFire(Weapon w)
            {
                if (w != Signature) return;

                if (!IsFeral)
                {
                    // FERAL OFF — THE SPARKLER. DEFERRED: the volley is
                    // still resolving its hits.
                    if (sparkler.Ready && !sparkleQueued)
                    {
                        sparkleQueued = true;
                        FusionHost.Defer(sparkle);
                    }
                    return;
                }

                // PART ONE — THE GROUNDED CONE, stage 2.
                if (Stage >= 2)
                    BreatheFire(Stats, Player.Position, ConeRange, ConeHalf, LevelPower(8f, 3f), Mouth(),
                                Bolt != null ? Bolt.Level : 0);

                // PART TWO — THE BREATH, WORN ON THE BOLT'S OWN BEAT: one
                // charge, one breath.
                if (!fuse.Ready || breatheQueued) return;
                breatheQueued = true;
                FusionHost.Defer(breathe);
            }

            void Breathe()
            {
                breatheQueued = false;
                if (Stage <= 0 || Bolt == null || !IsFeral || !fuse.Ready) return;
                // breathAt above zero means a breath is still winding up. Together with the
                // BreathEvery cooldown (0.5s), this lets only one breath be in flight at a time.
                if (breathAt > 0f || Time.time < nextBreath) return;    // ONE BREATH AT A TIME
                Enemy target = AreaHits.Nearest(Player.Position, BreathReach);
                if (target == null) return;
                nextBreath = Time.time + BreathEvery;
                TeamSpiritWeapon spirit = SpiritOf(Host);
                // The breath lands after the wind-up time returned by the signature. With no
                // signature the delay is 0, but breathAt still becomes Time.time, which is
                // positive, so OnTick fires it on the next tick.
                breathAt = Time.time + (spirit != null ? spirit.Breathe(target.Position - Player.Position) : 0f);
            }

            void Sparkle()
            {
                sparkleQueued = false;
                if (Stage <= 0 || Bolt == null || IsFeral || !sparkler.Ready) return;
                Transform hat = CostumeHead();
                Vector3 from = hat != null ? hat.position : Player.Position + Vector3.up;
                // The sparkler charge is spent only when the volley really fires; a refused volley
                // keeps it for a later try.
                if (!Bolt.FireVolleyFrom(from - Vector3.up * 0.3f, SparklerShare)) return;
                sparkler.Spend();
                Fx.Burst(FxKind.Spark, from, Sparkler, 12, 5f, 0.1f, 0.35f, 0.15f);
            }

            void BreatheNow()
            {
                // The gates are RE-CHECKED, and the charge spends only on a
                // REAL breath.
                if (Stage <= 0 || Bolt == null || !IsFeral || !fuse.Ready) return;
                Vector3 mouth = Mouth();
                // The fuse charge is spent only after FireVolleyFrom succeeds; a refused volley
                // leaves the bank intact.
                if (!Bolt.FireVolleyFrom(mouth - Vector3.up * 0.3f, 1f)) return;
                fuse.Spend();
                Fx.Burst(FxKind.Spark, mouth, StatusTuning.BurnColor, 12, 5f, 0.14f, 0.35f, 0.15f);
            }

            public override void OnTick(float dt)
            {
                // Fire effects are silenced every tick, presumably so the weapon's own fire
                // visuals do not stack with this fusion's. This must run each frame to hold.
                WeaponMods.Silence(Element.Fire);
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null)
                    spirit.FireLevel = Bolt != null ? Bolt.Level : 0;

                // The breath lands once the signature's wind-up has run out.
                if (breathAt > 0f && Time.time >= breathAt)
                {
                    breathAt = 0f;
                    FusionHost.Defer(breatheNow);
                }

                if (Bolt == null) return;           // HE HOLDS THE BOLT

                if (IsFeral)
                {
                    // Stage 3 — the fuse runs TWICE as fast.
                    if (fuse.Tick(dt * (Stage >= 3 ? 2f : 1f), Bolt.VolleyInterval)
                        && !breatheQueued)
                    {
                        breatheQueued = true;
                        FusionHost.Defer(breathe);
                    }
                }
                else if (fuse.Banked < fuse.Max)
                {
                    fuse.Tick(dt, Bolt.VolleyInterval);     // THE BOLT IS THE BEAT
                }
                else if (sparkler.Tick(dt, Bolt.VolleyInterval) && !sparkleQueued)
                {
                    // FERAL OFF — once the fuse is full, the sparkler charges.
                    sparkleQueued = true;
                    FusionHost.Defer(sparkle);
                }

                // THE FUSE FLAME on the costume head.
                Transform hat = CostumeHead();
                if (hat == null) return;
                FuseFlame flame = FuseFlame.On(hat);
                flame.Tint = Sparkler;
                // The flame shows only with feral off. It is lit with any charge and marked fused
                // at a full bank.
                flame.Lit = !IsFeral && fuse.Ready;
                flame.Fused = !IsFeral && fuse.Banked >= fuse.Max;
            }
        }

        // -----------------------------------------------------------------
        // SCHOOL SPIRIT — The costume is TEAM COLORS: the aura's tint turns
        // school blue, and 1.5x regen rides on the kit. Feral off, the aura
        // shrinks to 0.8. FERAL, from stage 2, it is a FURNACE AURA: a 0.6
        // disc at 2x damage. STAGE 3 — GO TEAM: the kit's zip-up share is
        // full, and when the costume tears a wave of 3x the aura's damage
        // bursts 6 m around him.
        // -----------------------------------------------------------------
        sealed class SchoolSpirit : FormFusion
        {
            public const float Regen = 1.5f;
            public const float FurnaceRadius = 0.6f;
            public const float FurnaceDamage = 2f;
            public const float CostumeRadius = 0.8f;
            public const float WaveRadius = 6f;
            public const float WavePush = 10f;

            static readonly Color SchoolBlue = new Color(0.4f, 0.65f, 1f);
            static readonly Color Furnace = new Color(0.95f, 0.18f, 0.12f);

            public override void ApplyMods()
            {
                if (Kit == null) return;
                // The regen scale is multiplied, not set, so it stacks with other modifiers
                // applied in the same pass.
                Kit.RegenScale *= Regen;
                // The zip-up share is raised to full only at stage 3.
                if (Stage >= 3) Kit.ZipUpShare = 1f;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null) spirit.HolyLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (stage <= 0 && spirit != null) spirit.HolyLevel = 0;
            }

            public override void OnTick(float dt)
            {
                // TEAM COLORS — blue normally, the furnace when feral.
                if (Aura != null) Aura.TintOverride = IsFeral ? Furnace : SchoolBlue;
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null) spirit.HolyLevel = Aura != null ? Aura.Level : 0;

                // Radius and damage multipliers are dynamic and re-applied every tick, so they
                // follow the form as it changes. With feral on below stage 2, the aura keeps its
                // unmodified size.
                if (!IsFeral)
                {
                    WeaponMods.MulDynamicRadius(Element.Holy, CostumeRadius);
                    return;
                }
                // STAGE 2 GATE — the furnace waits for stage 2.
                if (Stage < 2) return;
                WeaponMods.MulDynamicRadius(Element.Holy, FurnaceRadius);
                WeaponMods.MulDynamicDamage(Element.Holy, FurnaceDamage);
            }

            protected override void OnTore()
            {
                // STAGE 3 — GO TEAM: a wave at 3x the aura's damage, full reach.
                if (Stage < 3 || Aura == null) return;
                Vector3 p = Player.Position;
                Fx.Ring(p + Vector3.down * 0.85f, StatusTuning.HolyColor, WaveRadius, 36, 0.45f);
                DamagePopups.Spawn(p + Vector3.up * 2.4f, "GO TEAM!", StatusTuning.HolyColor, 1.2f);
                // The wave scales with the aura's current damage at the moment of the tear.
                // Example: 10 aura damage makes a 30 damage wave over 6 m.
                AreaHits.Damage(Stats, p, WaveRadius, Aura.CurrentDamage * 3f,
                    WavePush, null, false, EquipmentDamage.Other, null,
                    Element.Holy, CarrierType.None);
            }
        }

        // -----------------------------------------------------------------
        // JUMBOTRON — every hit the player absorbs is stored (capped at
        // 120%, raised by the stuffing cell). FERAL OFF, the fuse banks
        // strikes on the volley clock. When the costume TEARS, the bank fires
        // from the screen one strike every 0.08s at random enemies, and at
        // stage 2 the stored damage adds lighter strikes. Over 40 stored, the
        // discharge shocks him too. FERAL: each volley becomes a claw
        // discharge; stage 3 adds an extra arc at the nearest enemy.
        // -----------------------------------------------------------------
        sealed class Jumbotron : FormFusion
        {
            public const float Cap = 120f;
            public const float PerStrike = 10f;
            public const float StrikeScale = 0.8f;   // STORED STRIKES HIT LIGHTER
            public const float Spacing = 0.08f;
            public const float ShockOver = 40f;
            public const float SelfShare = 0.03f;
            public const float SwipeRange = 6f;
            public const float SwipeScale = 0.6f;
            public const float EyeEvery = 0.3f;
            public const float Screen = 2.5f;
            public const int MaxStrikes = 12;
            public const int Bank = 3;
            public const int MaxBanked = 24;

            readonly FusionFuse fuse = new FusionFuse(Bank);
            Action<float> onAbsorb;
            float stored;
            float next;
            float eyeTimer;
            int pendingFull, pendingStored, banked;
            Action strikeOne, swipe, fallback;
            bool strikeQueued, swipeQueued, swipeBonus, fallbackQueued;   // DEFERRAL PROTOCOL

            /// <summary>
            /// The damage absorbed so far, up to the cap.
            /// </summary>
            public float Stored { get { return stored; } }

            protected override void OnBind()
            {
                base.OnBind();
                onAbsorb = (float taken) =>
                {
                    if (Stage <= 0) return;
                    // The stuffing cell raises the cap by 50% per stage.
                    stored = UnityEngine.Mathf.Min(Cap * (1f + 0.5f * FusionHost.StageOf("stuffing:zap")), stored + taken);
                };
                strikeOne = StrikeOne;
                swipe = Swipe;
                fallback = Fallback;
                if (Kit != null) Kit.Absorbed += onAbsorb;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null) Kit.Absorbed -= onAbsorb;
                Dark();
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                banked = pendingFull = pendingStored = 0;
                Dark();
            }

            /// <summary>THE SCREEN GOES DARK.</summary>
            void Dark()
            {
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit == null) return;
                spirit.ZapLevel = 0;
                spirit.ScreenCharge = 0f;
                spirit.ScreenLive = false;
            }

            protected override void OnTore()
            {
                // OVERLOAD: over 40 stored, the discharge arcs through him
                // too — harder with the stuffing cell.
                if (stored > ShockOver)
                {
                    bool charged = FusionHost.StageOf("stuffing:zap") > 0;
                    ZapArc.Play(Player.Position + Vector3.up * 3f, Player.Position, StatusTuning.ShockColor, EyeEvery, 0.1f);
                    HurtPlayer(SelfShare * (charged ? 1.5f : 1f));
                }

                if (Zap != null)
                {
                    // Each spent fuse charge is worth Zap.StrikeCount strikes, capped at
                    // MaxBanked. Example: 3 charges × 4 strikes = 12, added to the bank and held
                    // at or under 24.
                    banked = UnityEngine.Mathf.Min(MaxBanked, banked + fuse.SpendAll() * Zap.StrikeCount);
                }

                pendingFull += banked;
                banked = 0;
                if (Stage >= 2)
                    pendingStored = UnityEngine.Mathf.Min(MaxStrikes,
                        UnityEngine.Mathf.FloorToInt(stored / PerStrike));
                next = Time.time;
                stored = 0f;
                TeamSpiritWeapon flickerSnuffer = SpiritOf(Host);
                if (flickerSnuffer != null)
                {
                    flickerSnuffer.ScreenLive = pendingFull + pendingStored > 0;
                    flickerSnuffer.ScreenCharge = 0f;
                }
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Shock);
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null)
                {
                    spirit.ZapLevel = Zap != null ? Zap.Level : 0;
                    // The display is scaled by 24, which matches MaxBanked. Example: 12 banked
                    // shows half charge.
                    spirit.ScreenCharge = UnityEngine.Mathf.Clamp01(banked / 24f);      // the banked display
                    spirit.ScreenLive = pendingFull + pendingStored > 0;
                }
                if (Zap == null) return;

                if (!IsFeral)
                {
                    // THE BANK fills on the volley clock, up to the cap.
                    fuse.Tick(dt, Zap.VolleyInterval);
                    // Feral off, each ready charge converts straight into strikes; once the bank
                    // is full, charges wait in the fuse.
                    if (fuse.Ready && banked < MaxBanked)
                    {
                        fuse.Spend();
                        banked = UnityEngine.Mathf.Min(MaxBanked, banked + Zap.StrikeCount);
                    }
                    eyeTimer -= dt;
                    if (banked > 0 && eyeTimer <= 0f)
                    {
                        eyeTimer = EyeEvery;
                        Transform head = Kit != null && Kit.ModelRig != null
                            ? Kit.ModelRig.Point("CostumeHead") : null;
                        if (head != null)
                            Fx.Burst(FxKind.Spark, head.position, StatusTuning.ShockColor,
                                     1 + banked / 6, 1.5f, 0.05f, 0.2f, 0.15f);
                    }
                }
                else
                {
                    // FERAL — a full fuse discharges, DEFERRED.
                    if (fuse.Tick(dt, Zap.VolleyInterval) && !fallbackQueued)
                    {
                        fallbackQueued = true;
                        FusionHost.Defer(fallback);
                    }
                }

                // ONE PENDING STRIKE PER 0.08s.
                if (pendingFull + pendingStored > 0 && Time.time >= next && !strikeQueued)
                {
                    next = Time.time + Spacing;
                    strikeQueued = true;
                    FusionHost.Defer(strikeOne);
                }
            }

            void StrikeOne()
            {
                strikeQueued = false;       // DEFERRAL PROTOCOL
                // The pending counts may already have been cleared by a drop to stage 0 before
                // this deferred strike runs.
                if (Zap == null || pendingFull + pendingStored <= 0) return;
                bool full = pendingFull > 0;
                // Full-strength strikes drain first; the lighter stored strikes, at StrikeScale
                // 0.8, fire only once pendingFull reaches zero. The count drops even when no enemy
                // is found below, so a strike with no target is lost, not retried.
                if (full) pendingFull--; else pendingStored--;
                Enemy e = FusionUtil.RandomNear(Player.Position, Zap.Range);
                if (e == null) return;
                Zap.ArcStrike(Kit != null ? Kit.ScreenPoint : Player.Position + UnityEngine.Vector3.up * Screen,
                              e, full ? 1f : StrikeScale);
                if (Kit != null) Kit.ScreenFired();
            }

            Vector3 Claws(bool right = true)
            {
                Transform claws = Kit != null && Kit.ModelRig != null
                    ? Kit.ModelRig.Point(right ? "Claws" : "ClawsL") : null;
                // Falls back to above the player when the claw point is missing or hidden.
                return claws != null && claws.gameObject.activeInHierarchy
                    ? claws.position : Player.Position + Vector3.up;
            }

            public override void OnWeaponFire(Weapon w)
            {
                if (w != Signature || !IsFeral || Zap == null || swipeQueued) return;
                // The stage-3 bonus is captured when the swipe is queued, not when it runs.
                swipeBonus = Stage >= 3;
                swipeQueued = true;
                FusionHost.Defer(swipe);
            }

            /// <summary>
            /// THE FERAL SWIPE — a ready charge discharges from the claws; at
            /// stage 3 the nearest enemy also takes a lighter arc.
            /// </summary>
            void Swipe()
            {
                swipeQueued = false;
                if (Stage <= 0 || Zap == null) return;
                Vector3 mouth = Claws(true);
                Enemy first;
                // The fuse charge is spent only when at least one arc landed, and first is then
                // non-null for the Discharge call.
                if (fuse.Ready && Discharge(SwipeRange, out first))
                {
                    fuse.Spend();
                    TeamSpiritWeapon spirit = SpiritOf(Host);
                    if (spirit != null) spirit.Discharge(first.Position - Player.Position);
                }
                if (!swipeBonus) return;
                Enemy near = AreaHits.Nearest(Player.Position, SwipeRange);
                if (near != null) Zap.ArcStrike(mouth, near, SwipeScale);
            }

            /// <summary>Feral and over-full: the overflow is spent as a discharge.</summary>
            void Fallback()
            {
                fallbackQueued = false;
                Enemy first;
                if (Stage > 0 && Zap != null && IsFeral && fuse.Banked > fuse.Max
                    && Discharge(Zap.Range, out first))
                {
                    fuse.Spend();
                }
            }

            /// <summary>
            /// One arc per strike count at random enemies, alternating claws.
            /// </summary>
            bool Discharge(float reach, out Enemy first)
            {
                int struck = 0;
                first = null;
                // Even indices use the right claw and odd indices the left, so the arcs alternate
                // claws.
                for (int i = 0, n = Zap.StrikeCount; i < n; i++)
                {
                    // Tries the narrower reach first, then the weapon's full range, so a swipe
                    // still lands when nothing is close.
                    Enemy e = FusionUtil.RandomNear(Player.Position, reach)
                           ?? FusionUtil.RandomNear(Player.Position, Zap.Range);
                    if (e == null) break;
                    if (first == null) first = e;
                    Zap.ArcStrike(Claws(i % 2 == 0), e, 1f);
                    struck++;
                }
                if (struck == 0) return false;
                // Reported once per discharge, not once per arc.
                Zap.ReportFired();              // ONCE PER TRIGGER
                return true;
            }
        }

        // -----------------------------------------------------------------
        // THE POM-POMS — the orbit blades wear POM-POMS: a halved radius and
        // a halved hit interval. FERAL, from stage 2, they wear CLAWS: twice
        // the speed on a 1.4x radius. STAGE 3: every second two claws are
        // flung ±20° towards the nearest enemy; a refused fling becomes a
        // 1.5x line hit.
        // -----------------------------------------------------------------
        sealed class PomPoms : FormFusion
        {
            public const float GuardRadius = 0.5f;
            public const float GuardRate = 0.5f;
            public const float ClawSpeed = 2f;
            public const float ClawRadius = 1.4f;
            public const float ThrowEvery = 1f;
            public const float ThrowLength = 6f;
            public const float ThrowWidth = 0.7f;
            public const float ThrowShare = 1.5f;

            float throwTimer;

            public override void OnUnbind()
            {
                base.OnUnbind();
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null) spirit.PomLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (stage <= 0 && spirit != null) spirit.PomLevel = 0;
            }

            public override void OnTick(float dt)
            {
                // THE SKIN — POM-POMS normally, CLAWS when feral.
                if (Blades != null) Blades.SkinOverride = IsFeral ? BladeSkin.Claw : BladeSkin.PomPom;
                TeamSpiritWeapon spirit = SpiritOf(Host);
                if (spirit != null) spirit.PomLevel = Blades != null ? Blades.Level : 0;

                if (!IsFeral)
                {
                    // THE GUARD: radius halves and the hits come twice as often.
                    WeaponMods.MulDynamicRadius(Element.Steel, GuardRadius);
                    WeaponMods.MulDynamicHitInterval(Element.Steel, GuardRate);
                    return;
                }
                // STAGE 2 GATE.
                if (Stage < 2) return;
                WeaponMods.MulDynamicSpeed(Element.Steel, ClawSpeed);
                WeaponMods.MulDynamicRadius(Element.Steel, ClawRadius);

                // STAGE 3 — THE FLING at the nearest enemy within 8.
                if (Stage < 3 || Blades == null) return;
                throwTimer -= dt;
                // The timer resets only when it expires, so the fling fires at most once per
                // ThrowEvery (1s).
                if (throwTimer > 0f) return;
                throwTimer = ThrowEvery;
                Enemy near = AreaHits.Nearest(Player.Position, 8f);
                if (near == null) return;
                Vector3 p = Player.Position;
                Vector3 f = near.Position - p; f.y = 0f;
                // A zero direction falls back to world forward, so the two lines stay well
                // defined.
                f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
                // TWO LINES FIRE ±20° diverging from his position.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 d = Quaternion.Euler(0f, side * 20f, 0f) * f;
                    Vector3 end = p + d * ThrowLength;
                    // A refused fling still does damage, as a 1.5x line hit along the same path.
                    if (!Blades.Fling(end, ThrowWidth, 0.75f, true, 0.6f, null, -1, 0.4f))
                    {
                        // The fling was refused: a spark trail and a line hit instead.
                        for (int i = 1; i <= 4; i++)
                            Fx.Burst(FxKind.Spark, Vector3.Lerp(p, end, i / 4f), MascotKit.Eye, 2, 2f, 0.08f, 0.25f, 0.2f);
                        FusionUtil.LineHit(Stats, p, end, ThrowWidth, Blades.CurrentDamage * ThrowShare,
                            Element.Steel, CarrierType.None);
                    }
                }
                if (Kit != null && Kit.ModelAnimator != null) Kit.ModelAnimator.Play(ArmMoves.ClawSwipe, UnityEngine.Random.value < 0.5f, f, 1.2f);
            }
        }

        // -----------------------------------------------------------------
        // CELLS
        // -----------------------------------------------------------------
        sealed class StuffingZap : PerkCell
        {
            public const float BiggerPerRank = 0.5f;
            public const float BiggerShock = 1.5f;
        }

        sealed class HungryBolt : PerkCell
        {
            public const float Every = 0.4f;
            public const float Range = 5f;
            public const float Half = 25f;
            public const float SelfPerSecond = 0.005f;   // the breath costs him a little health

            float timer;

            public override void OnTick(float dt)
            {
                if (!MascotFusions.Feral(Host)) return;
                timer -= dt;
                if (timer > 0f) return;
                timer = Every;
                MascotKit kit = KitOf(Host);
                BreatheFire(Stats, Player.Position, Range, Half,
                            LevelPower(6f, 2f) * Stage,
                            kit != null ? kit.Mouth : Player.Position + Vector3.up * 0.5f,
                            Bolt != null ? Bolt.Level : 0);
                // The cost is a per-second rate times the interval. Example: 0.005 × 0.4 = 0.002
                // of health per breath.
                HurtPlayer(SelfPerSecond * Every);
            }
        }

        /// <summary>A costume rat biting inside the aura heals the player
        /// 0.3% of max health, at most once every 0.2s.</summary>
        sealed class RatsAura : PerkCell
        {
            public const float HealShare = 0.003f;
            public const float Every = 0.2f;

            float ready;

            protected override void OnBind()
            {
                onBite = (r, e, d) =>
                {
                    // Only bites at a point the aura covers heal, and the ready timestamp limits
                    // healing to one every 0.2s.
                    if (Stage <= 0 || Aura == null || Time.time < ready
                        || !Aura.Covers(r.transform.position)) return;
                    ready = Time.time + Every;
                    Player.Health.Heal(Player.Health.Max * HealShare, false, true);
                };
                CostumeRat.Bit += onBite;
            }

            public override void OnUnbind()
            {
                CostumeRat.Bit -= onBite;
            }

            Action<CostumeRat, Enemy, float> onBite;
        }

        /// <summary>
        /// +40% holy damage per rank against flying enemies, on a 0.9x aura radius.
        /// </summary>
        sealed class BigHeadAura : PerkCell
        {
            public const float AirPerRank = 0.4f;
            public const float Smaller = 0.9f;

            public override void ApplyMods()
            {
                // This radius change is static, applied in ApplyMods rather than per tick.
                WeaponMods.MulRadius(Element.Holy, Smaller);
            }

            public override float SharedHitScale(Element element, Enemy e)
            {
                // Example: rank 2 makes 1 + 0.4 × 2 = 1.8x holy damage against flying enemies;
                // every other hit stays at 1x.
                if (element != Element.Holy || !e.Definition.flying) return 1f;
                return 1f + AirPerRank * Stage;
            }
        }

        /// <summary>
        /// Lightning prefers, 70% of the time, an enemy standing near a seam
        /// decoy; a bursting decoy shocks everything around it, him included.
        /// </summary>
        sealed class SeamsZap : PerkCell
        {
            public const float Prefer = 0.7f;
            public const float Near = 3f;
            public const float BurstRange = 4f;
            public const float SelfShare = 0.02f;

            Action<UnityEngine.Vector3> onBurst;

            protected override void OnBind()
            {
                onBurst = (at) =>
                {
                    if (Stage <= 0) return;
                    Fx.Burst(FxKind.Spark, at, StatusTuning.ShockColor, 12, 5f, 0.12f, 0.35f, 0.3f);
                    AreaHits.Damage(Stats, at, BurstRange, LevelPower(12f, 4f),
                        4f, null, false, EquipmentDamage.Other, null,
                        Element.Shock, CarrierType.Mine);
                    // The player is hurt only when standing inside the burst range.
                    if (PlayerNear(at, BurstRange))
                    {
                        ZapArc.Play(at, Player.Position, StatusTuning.ShockColor, 0.22f, 0.07f);
                        HurtPlayer(SelfShare);
                    }
                };
                SeamDecoy.BurstAt += onBurst;
            }

            public override void OnUnbind()
            {
                SeamDecoy.BurstAt -= onBurst;
            }

            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                // Returning null leaves the choice to the default picker; that happens 30% of the
                // time, and also when no seam decoy is near.
                if (UnityEngine.Random.value >= Prefer) return null;
                List<Lure> lures = Lure.Active;
                foreach (Enemy e in inRange)
                {
                    if (!e.IsAlive) continue;
                    for (int i = 0; i < lures.Count; i++)
                        if (lures[i] is SeamDecoy && FlatSqr(lures[i].Position, e.Position) < Near * Near) return e;
                }
                return null;
            }
        }
    }
}
