/*
 * Registers eleven interactions into a caller's list: four full fusions under the shared "major"
 * path, each joining one weapon to the twin rifles and the heat kit, and seven cells, each under
 * its own path string. Every nested class reads the host's kit and signature rifles through `as`
 * casts, so either can be null and is checked before use. Handlers are cached once as delegates in
 * OnBind, so the same instance can later be removed. Burst-end subscriptions follow the stage in
 * OnStageChanged, while overheat subscriptions last from bind to unbind. Deferred work goes
 * through FusionHost.Defer behind a queued flag, so each kind has at most one call pending.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Four full fusions on the twin rifles and seven cross-level cells, all registered under the "major" path.
    public static class MajorFusions
    {
        /// <summary>
        /// Path key for the four full fusions only. The cells pass their own literal paths, and two
        /// of them share "furnace".
        /// </summary>
        const string Id = "major";

        /// <summary>
        /// Appends in a fixed order and never clears or checks `into`, so calling this twice adds
        /// every entry twice.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            // full fusions --------------------------------------------------------------------------------------
            into.Add(FusionCatalog.Make<PlasmaSlugs>(new PlasmaSlugs(), Id, "Plasma Slugs", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make<ReactorRing>(new ReactorRing(), Id, "Reactor Ring", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make<TeslaRifles>(new TeslaRifles(), Id, "Tesla Rifles", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make<FragBlades>(new FragBlades(), Id, "Frag Blades", typeof(OrbitWeapon), 3));
            // cross‑level cells ---------------------------------------------------------------------------------
            into.Add(FusionCatalog.Cell<CoolingBolt>(new CoolingBolt(), "cooling", "Improved Cooling + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            // The only cell with a requirement: it registers with CellRequirement.SpinningBlades,
            // while the other six pass None.
            into.Add(FusionCatalog.Cell<ExplosiveBlades>(new ExplosiveBlades(), "explosive", "Explosive Ammunition + Spinning Blades", typeof(OrbitWeapon), CellRequirement.SpinningBlades));
            into.Add(FusionCatalog.Cell<RetaliateZap>(new RetaliateZap(), "retaliate", "Retaliation + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<FurnaceAura>(new FurnaceAura(), "furnace", "Furnace Protocol + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
            // Shares the "furnace" path with the entry above. The two are told apart by their
            // weapon type, Holy Aura versus Lightning.
            into.Add(FusionCatalog.Cell<FurnaceZap>(new FurnaceZap(), "furnace", "Furnace Protocol + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<SustainAura>(new SustainAura(), "sustain", "Thermal Discipline + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<BurstBlades>(new BurstBlades(), "burst", "Longer Bursts + Spinning Blades", typeof(OrbitWeapon), CellRequirement.None));
        }

        // ---- shared reads ------------------------------------------------------------------------------------

        static MajorOverkillKit KitOf(FusionHost h) { return h.Kit as MajorOverkillKit; }
        /// <summary>
        /// Both reads use `as` and give null when the host's kit or signature is of another type,
        /// so every caller null-checks the result.
        /// </summary>
        static TwinRiflesWeapon RiflesOf(FusionHost h) { return h.Signature as TwinRiflesWeapon; }

        // ---- 1. Plasma Slugs · Fire Bolt + Twin Rifles ------------------------------------------------------

        sealed class PlasmaSlugs : Fusion
        {
            /// <summary>
            /// Heat added by each Fire Bolt fire event. From zero, 60 bolts add 0.6 and reach
            /// HighHeat, before whatever cooling the kit applies.
            /// </summary>
            public const float HeatPerBolt = 0.01f;
            /// <summary>
            /// Heat thresholds read by OnTick: HighHeat adds pierce from stage 2, and MissileHeat
            /// makes bolts home from stage 3.
            /// </summary>
            public const float HighHeat = 0.6f;
            public const float MissileHeat = 0.8f;
            public const float PodDip = 2f;
            public const int HighHeatPierce = 2;
            public const int PodBank = 2;

            /// <summary>
            /// Charge source for slug deliveries. A delivery spends it only after succeeding, and
            /// OnTick queues a fallback whenever Tick reports true.
            /// </summary>
            readonly FusionFuse fuse = new FusionFuse(2);
            MajorOverkillKit kit;
            TwinRiflesWeapon rifles;
            /// <summary>
            /// Cached once in OnBind, so the -= in OnStageChanged and OnUnbind removes the same
            /// delegate instance that += added.
            /// </summary>
            System.Action<TwinRiflesWeapon> onBurst;
            System.Action fallback;
            /// <summary>
            /// Keeps at most one deferred Fallback pending. Fallback clears it first, so the next
            /// qualifying tick can queue another.
            /// </summary>
            bool fallbackQueued;

            /// <summary>
            /// Only caches here. The BurstEnded subscription waits for OnStageChanged to report a
            /// stage above zero.
            /// </summary>
            protected override void OnBind()
            {
                kit = KitOf(Host);
                onBurst = OnBurst;
                fallback = Fallback;
            }

            /// <summary>
            /// The local `rifles` shadows the field. The old field subscription is removed before
            /// the field changes, so a restage or a new signature never leaves a double handler.
            /// </summary>
            public override void OnStageChanged(int stage)
            {
                TwinRiflesWeapon rifles = RiflesOf(Host);
                if (this.rifles != null) this.rifles.BurstEnded -= onBurst;
                this.rifles = stage > 0 ? rifles : null;
                if (this.rifles != null) this.rifles.BurstEnded += onBurst;
                if (stage <= 0)
                {
                    fuse.Clear();
                    // Uses the local, not the field, because the field has just been nulled for
                    // stage 0, and this still resets the host's rifles.
                    if (rifles != null) rifles.PlasmaLevel = 0;
                }
            }

            /// <summary>
            /// Unsubscribes through the stored field, then clears PlasmaLevel on whatever rifles
            /// the host holds now.
            /// </summary>
            public override void OnUnbind()
            {
                if (rifles != null) rifles.BurstEnded -= onBurst;
                TwinRiflesWeapon r = RiflesOf(Host);
                if (r != null) r.PlasmaLevel = 0;
            }

            void OnBurst(TwinRiflesWeapon w)
            {
                // Spends only when the fuse is ready and the slug actually fired. A failed
                // delivery keeps the charge for the next burst end or fallback.
                if (fuse.Ready && Deliver()) fuse.Spend();
            }

            void Fallback()
            {
                fallbackQueued = false;
                // Delivers only when Banked exceeds Max. The fallback drains overflow, and
                // ordinary delivery is left to burst ends.
                if (fuse.Banked > fuse.Max && Deliver()) fuse.Spend();
            }

            // one slug, slung from the carried pod when it has a muzzle, from the rifle muzzle otherwise
            bool Deliver()
            {
                // No slug at stage zero, without a Bolt or kit, or while the kit is overheated.
                if (Stage <= 0 || Bolt == null || kit == null || kit.Overheated) return false;
                Vector3 muzzle;
                bool sling = false;
                // The pod's muzzle wins when the gear reports one. Otherwise the rifle's last
                // muzzle is used, and the player position if there are no rifles.
                if (kit.Gear != null && kit.Gear.PodMuzzle(out muzzle)) sling = true;
                else muzzle = rifles != null ? rifles.LastMuzzle : Player.Position;
                // Fires one volley 0.3 below the chosen point. If the bolt refuses, nothing is
                // kicked, recoiled or spent.
                if (!Bolt.FireVolleyFrom(muzzle - Vector3.up * 0.3f, 1f)) return false;
                if (sling) kit.Gear.KickPod();
                if (kit.ModelAnimator != null) kit.ModelAnimator.Recoil(2f);
                kit.PlasmaVolley(muzzle);
                return true;
            }

            public override void OnWeaponFire(Weapon w)
            {
                // Only fire events of the bound Bolt add heat. Shots from every other weapon pass
                // through.
                if (w == Bolt && kit != null) kit.AddHeat(HeatPerBolt);
            }

            public override void OnTick(float dt)
            {
                // Runs before the null early return, so the Fire weapon's own roll stays silenced
                // even when the kit or bolt is missing.
                WeaponMods.Silence(Element.Fire); // deliveries are code‑driven, the weapon's own roll stays quiet

                if (kit == null || Bolt == null) return;
                // Mirrors the bolt's level onto the rifles each tick.
                if (rifles != null) rifles.PlasmaLevel = Bolt.Level;
                Bolt.TintOverride = MajorLooks.Plasma(kit.Heat);
                if (Stage >= 2 && kit.HeatAtLeast(HighHeat)) WeaponMods.AddDynamicPierce(Element.Fire, HighHeatPierce);
                if (Stage >= 3 && kit.HeatAtLeast(MissileHeat)) WeaponMods.Home(Element.Fire);

                // Placed after the mods but before the fuse, so tint, pierce and homing still
                // update while overheated and only charging pauses.
                if (kit.Overheated) return; // fuse paused while overheated

                // The fuse is ticked against the bolt's volley interval. A true result queues one
                // deferred Fallback unless one is already pending.
                if (fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }

                Vector3 pod;
                // The spark marks the tick on which a charge was just banked, and only when the
                // pod reports a muzzle.
                if (fuse.JustBanked && kit.Gear != null && kit.Gear.PodMuzzle(out pod))
                    Fx.Burst(FxKind.Spark, pod, Bolt.TintOverride ?? MajorLooks.Plasma(0f), 3, 1.5f, 0.07f, 0.25f, 0.05f);
            }
        }

        // ---- 2. Reactor Ring · Holy Aura + Twin Rifles ------------------------------------------------------

        sealed class ReactorRing : Fusion
        {
            /// <summary>
            /// Holy radius multiplier, lerped by heat. Mathf.Lerp clamps t, so heat 0 gives 0.7,
            /// heat 0.5 gives 1.0 and heat 1 or above gives 1.3.
            /// </summary>
            public const float MinRadius = 0.7f;
            public const float MaxRadius = 1.3f;
            /// <summary>
            /// Cooldown multiplier runs the other way: 1.3 when cold, 0.7 when hot. At heat 0.25 it
            /// is 1.15, a slower tick than baseline.
            /// </summary>
            public const float SlowTick = 1.3f;
            public const float FastTick = 0.7f;
            /// <summary>
            /// The overheat wave reaches 7 units and deals six times the aura's current damage.
            /// </summary>
            public const float WaveRadius = 7f;
            public const float WaveShare = 6f;

            static readonly Color WhiteHot = new Color(1f, 0.92f, 0.75f);

            MajorOverkillKit kit;
            System.Action onOverheat;

            /// <summary>
            /// The overheat handler stays subscribed for the whole binding. It checks the stage
            /// itself when it fires.
            /// </summary>
            protected override void OnBind()
            {
                kit = KitOf(Host);
                onOverheat = OnOverheat;
                if (kit != null) kit.OverheatedNow += onOverheat;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.OverheatedNow -= onOverheat;
                TwinRiflesWeapon rifles = RiflesOf(Host);
                if (rifles != null) rifles.ReactorLevel = 0;
            }

            /// <summary>
            /// Stage zero clears ReactorLevel. Positive stages leave it to OnTick, which refreshes
            /// it from the aura level.
            /// </summary>
            public override void OnStageChanged(int stage)
            {
                if (stage <= 0)
                {
                    TwinRiflesWeapon rifles = RiflesOf(Host);
                    if (rifles != null) rifles.ReactorLevel = 0;
                }
            }

            public override void ApplyMods()
            {
                // From stage 3 the kit's furnace element becomes Holy, the same change the Furnace
                // Protocol · Holy Aura cell makes.
                if (Stage >= 3 && kit != null) kit.FurnaceElement = Element.Holy;
            }

            public override void OnTick(float dt)
            {
                if (kit == null) return;

                if (Aura != null)
                {
                    Aura.TintOverride = MajorLooks.Reactor(kit.Heat, MajorLooks.Tier(Aura.Level));
                    TwinRiflesWeapon rifles = RiflesOf(Host);
                    if (rifles != null) rifles.ReactorLevel = Aura.Level;
                }

                float heat = kit.Heat;
                // The radius mod is applied at every stage. Heat 0.25 gives Lerp(0.7, 1.3, 0.25) =
                // 0.85.
                WeaponMods.MulDynamicRadius(Element.Holy, Mathf.Lerp(MinRadius, MaxRadius, heat));
                if (Stage >= 2) WeaponMods.MulDynamicCooldown(Element.Holy, Mathf.Lerp(SlowTick, FastTick, heat)); // hotter = faster ticks
            }

            // overheat: one wave that reaches out past the normal ring
            void OnOverheat()
            {
                // Needs stage 3 and an aura. `kit` is used without a check below because this
                // handler is only subscribed when the kit was non-null at bind.
                if (Stage < 3 || Aura == null) return;
                Vector3 at = Player.Position;
                if (kit.Gear != null) kit.Gear.ReleaseRing();
                // Damage is centred on the player position captured before the ring release. The
                // two Fx rings then draw at 7 and 4.2 units.
                AreaHits.Damage(Stats, at, WaveRadius, Aura.CurrentDamage * WaveShare, 10f, null, false, EquipmentDamage.Other, null, Element.Holy, CarrierType.None);
                Fx.Ring(at + Vector3.down * 0.8f, WhiteHot, WaveRadius, 48, 0.6f);
                Fx.Ring(at + Vector3.down * 0.6f, Color.white, WaveRadius * 0.6f, 32, 0.4f);
                Aura.Flare(1f);
            }
        }

        // ---- 3. Tesla Rifles · Lightning Bolt + Twin Rifles -------------------------------------------------

        sealed class TeslaRifles : Fusion
        {
            /// <summary>
            /// After any overheat, strikes, fuse ticking and fallbacks wait one second, tracked in
            /// darkUntil.
            /// </summary>
            public const float DarkSeconds = 1f;
            /// <summary>
            /// From stage 2, PickStrikeTarget looks for a charged enemy unless Random.value exceeds
            /// this, so about three calls in four.
            /// </summary>
            public const float PreferChance = 0.75f;
            public const float StormScale = 0.6f;
            public const float ChainRange = 6f;
            public const float RoundReach = 3f;
            /// <summary>
            /// Cap on arcs in the overheat storm, however many charged enemies are in range.
            /// </summary>
            public const int MaxStorm = 12;
            public const int Bank = 2;

            static readonly Color TeslaBlue = new Color(0.5f, 0.82f, 1f);

            /// <summary>
            /// Charge gate for Tesla rounds. Round and Fallback spend it only after Deliver, and
            /// OnTick's Tick result can queue a fallback.
            /// </summary>
            readonly FusionFuse fuse = new FusionFuse(2);
            MajorOverkillKit kit;
            TwinRiflesWeapon rifles;
            float darkUntil;
            System.Action onOverheat;
            System.Action<TwinRiflesWeapon> onBurst;
            System.Action round;
            System.Action fallback;
            /// <summary>
            /// Each flag allows one pending deferred call of its kind. The deferred method clears
            /// its own flag first.
            /// </summary>
            bool roundQueued;
            bool fallbackQueued;
            /// <summary>
            /// Captured at burst end and read later by the deferred Round, so the strike uses where
            /// the rifle pointed when the burst finished.
            /// </summary>
            Vector3 roundMuzzle;
            Vector3 roundAt;
            /// <summary>
            /// Reused for every delivery and cleared at its start, so it never carries targets from
            /// one round into the next.
            /// </summary>
            readonly List<Enemy> picks = new List<Enemy>(16);

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onOverheat = OnOverheat;
                onBurst = OnBurst;
                round = Round;
                fallback = Fallback;
                if (kit != null) kit.OverheatedNow += onOverheat;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.OverheatedNow -= onOverheat;
                if (rifles != null) rifles.BurstEnded -= onBurst;
                TwinRiflesWeapon r = RiflesOf(Host);
                if (r != null) r.TeslaLevel = 0;
            }

            /// <summary>
            /// Same swap as Plasma Slugs: unsubscribe the old rifles, store the new only at a
            /// positive stage, then subscribe.
            /// </summary>
            public override void OnStageChanged(int stage)
            {
                if (rifles != null) rifles.BurstEnded -= onBurst;
                rifles = stage > 0 ? RiflesOf(Host) : null;
                if (rifles != null) rifles.BurstEnded += onBurst;
                if (stage <= 0)
                {
                    fuse.Clear();
                    TwinRiflesWeapon r = RiflesOf(Host);
                    if (r != null) r.TeslaLevel = 0;
                }
            }

            public override void ApplyMods()
            {
                // the rifle's own burst finisher becomes a shock arc at the gun
                TwinRiflesWeapon r = RiflesOf(Host);
                // Switches the rifle's burst finisher to Shock and tints the zap, at whatever
                // stage ApplyMods runs.
                if (r != null) r.BurstFinisher = Element.Shock;
                if (Zap != null) Zap.TintOverride = TeslaBlue;
            }

            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                // Returns null below stage 2 or on the 25% roll. Otherwise it returns the first
                // living charged enemy in list order, or null if there is none.
                if (Stage < 2 || Random.value > PreferChance) return null;
                foreach (Enemy e in inRange)
                    if (e.IsAlive && e.IsCharged) return e;
                return null;
            }

            public override void OnTick(float dt)
            {
                // Silenced before both early returns, so the weapon's own shock path stays quiet
                // even with no zap or during the dark second.
                WeaponMods.Silence(Element.Shock); // the weapon's own interaction path is silenced; code‑driven arcs only
                if (Zap != null)
                {
                    if (rifles != null) rifles.TeslaLevel = Zap.Level;
                    Zap.TintOverride = MajorLooks.Arc(MajorLooks.Tier(Zap.Level));
                }

                // The dark second stops fuse ticking too, so no charge banks and no fallback is
                // queued until it ends.
                if (Zap == null || Time.time < darkUntil) return;

                if (fuse.Tick(dt, Zap.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
            }

            // at the end of a burst, a strike lands near the rifle's sight line
            void OnBurst(TwinRiflesWeapon w)
            {
                // Skips the burst when a round is already queued, so rapid burst ends cannot stack
                // more than one pending round.
                if (Stage <= 0 || !fuse.Ready || roundQueued || Time.time < darkUntil) return;
                roundMuzzle = w.LastMuzzle;
                // The aim point is the last muzzle plus LastAim. RoundReach is searched around
                // that point, not around the player.
                roundAt = w.LastMuzzle + w.LastAim;
                roundQueued = true;
                FusionHost.Defer(round);
            }

            void Round()
            {
                roundQueued = false;
                // Rechecks stage, zap and fuse, because any of them may have changed between the
                // deferral and this call.
                if (Stage <= 0 || Zap == null || !fuse.Ready) return;
                Enemy target = AreaHits.Nearest(roundAt, RoundReach);
                // No enemy within 3 of the aim point means no strike and no spend. The charge then
                // waits for the next burst or the fallback.
                if (target != null && Deliver(roundMuzzle, target)) fuse.Spend();
            }

            void Fallback()
            {
                fallbackQueued = false;
                // Like Plasma's fallback, this acts only on overflow (Banked above Max) and not
                // inside the dark second.
                if (Stage <= 0 || Zap == null || fuse.Banked <= fuse.Max || Time.time < darkUntil) return;
                Enemy target = AreaHits.Nearest(Player.Position, Zap.Range);
                if (target != null && Deliver(rifles != null ? rifles.LastMuzzle : Player.Position, target))
                    fuse.Spend();
            }

            // the first strike on the called target, the rest spread over enemies around it
            // (charged ones first from stage 2), cycling when there are fewer targets than strikes
            bool Deliver(Vector3 muzzle, Enemy first)
            {
                Vector3 origin = muzzle;
                // A gear coil near the muzzle replaces the origin. The kit's TeslaRound effect
                // plays at that final origin.
                if (kit != null && kit.Gear != null && kit.Gear.CoilNear(muzzle, out Vector3 nearby)) origin = nearby;
                if (kit != null) kit.TeslaRound(origin);
                int count = Zap.StrikeCount;
                picks.Clear();
                picks.Add(first);
                List<Enemy> around = AreaHits.Rent();
                // Gathers enemies within 6 of the first target. The list comes from AreaHits.Rent
                // and is returned before any strike is fired.
                EnemyRegistry.Query(first.Position, ChainRange, around, soft: true);
                // From stage 2, charged living neighbours fill the slots first. The next loop tops
                // up with any living enemy not yet picked.
                if (Stage >= 2)
                    foreach (Enemy e in around)
                        if (picks.Count < count && e != first && e.IsAlive && e.IsCharged) picks.Add(e);
                foreach (Enemy e in around)
                    if (picks.Count < count && e.IsAlive && !picks.Contains(e)) picks.Add(e);
                AreaHits.Return(around);
                // Strikes cycle through picks. With StrikeCount 5 and two picks, they land on
                // picks 0,1,0,1,0. The first target is never rechecked for being alive.
                for (int i = 0; i < count; i++) Zap.ArcStrike(origin, picks[i % picks.Count]);
                Zap.ReportFired();
                // Returns true on every path that reaches here, so callers spend the fuse whenever
                // a target was found.
                return true;
            }

            void OnOverheat()
            {
                // Sets the dark window on every overheat, at any stage and before the stage check,
                // so stage 1 and 2 also pause for a second.
                darkUntil = Time.time + DarkSeconds;
                if (Stage < 3 || Zap == null) return;
                // a storm of arcs from the rod tip onto every charged enemy in range
                Vector3 tip = kit != null && kit.Gear != null && kit.Gear.RodTip(out Vector3 t) ? t : Player.Position + Vector3.up * 2.2f;
                int fired = 0;
                List<Enemy> around = AreaHits.Rent();
                EnemyRegistry.Query(Player.Position, Zap.Range, around);
                foreach (Enemy e in around)
                {
                    // Stops at 12 arcs. Enemies past that point in query order get none, even if
                    // charged.
                    if (fired >= MaxStorm) break;
                    if (e.IsAlive && e.IsCharged)
                    {
                        fired++;
                        Zap.ArcStrike(tip, e, StormScale);
                    }
                }
                AreaHits.Return(around);
            }
        }

        // ---- 4. Frag Blades · Kinetic Plates + Twin Rifles --------------------------------------------------

        sealed class FragBlades : Fusion
        {
            public const float ChainRange = 2.5f; // a blade going off blasts any blade still orbiting within this range
            /// <summary>
            /// Blade respawn. From stage 2 it is 1.2 × (1 − 0.5 × heat), so heat 0.4 gives 0.96 and
            /// heat 1 gives 0.6. Below stage 2 it stays 1.2.
            /// </summary>
            public const float BaseRespawn = 1.2f;
            public const float HeatRespawnCut = 0.5f;
            /// <summary>
            /// Without the spin, the spiral's outer edge sits 4 units out, and this value also
            /// scales the throw timing (0.125 and 0.175 of it).
            /// </summary>
            public const float ThrowDistance = 4f;
            public const float ThrowRadius = 2.5f;
            public const float ThrowScale = 2f;
            /// <summary>
            /// A blast within 1.5 of the player hurts them for 2%, and only while armor is below 6.
            /// </summary>
            public const float SelfRange = 1.5f;
            public const float SelfShare = 0.02f;
            public const float SafeArmor = 6f;

            MajorOverkillKit kit;
            OrbitWeapon blades;
            System.Action<Vector3, float> onBlast;
            System.Action onOverheat;

            public const int SpinTier = 3; // tiers at/above this perform the spin: shout, roll and sweeps
            /// <summary>
            /// A capped strike deals full scale on an enemy's first two hits of a spin-out. From
            /// the third on, each hit is multiplied by RepeatShare.
            /// </summary>
            public const int FullHits = 2;
            public const float RepeatShare = 0.4f; // every hit past the second deals this share
            public const float SpiralSeconds = 0.5f;
            public const float SpiralNear = 2.4f; // inner edge of the spiral
            public const float DizzySlow = 0.4f;
            public const float SpinKnock = 6f; // outward shove on hit
            public const float LobHeight = 1.8f;
            public const float SlingOutward = 35f;
            public const float SlingRing = 1f;
            public const float SlingMin = 1.5f;

            /// <summary>
            /// Spin-out state, reset by OnOverheat and advanced only by TickSpinOut while outActive
            /// is true.
            /// </summary>
            bool outActive, outSpin, outSlammed, outSpun;
            float outClock, outLength, outSpinLength, outLead, outDegrees;
            int outTier, outNext, outSweeps;
            float blastDizzy;
            readonly List<Vector3> points = new List<Vector3>(); // blade positions caught at the overheat
            readonly List<Release> releases = new List<Release>();
            /// <summary>
            /// Per-enemy hit counts for capped strikes. They are cleared at each overheat, so the
            /// cap covers one spin-out.
            /// </summary>
            readonly Dictionary<Enemy, int> blastHits = new Dictionary<Enemy, int>();
            /// <summary>
            /// Starting values. OnOverheat overwrites both from the tier tables before any Blast
            /// can run.
            /// </summary>
            float blastScale = 2, blastRadius = 2.5f;

            // per tier: the shout lands a moment ahead of the roll
            public const float WindupSeconds = 0.15f;
            /// <summary>
            /// Each spin table has six entries indexed by tier through At, which clamps. Tiers 0–2
            /// read zeros and never spin, and tiers above 5 read entry 5.
            /// </summary>
            static readonly float[] SpinTurns = { 0, 0, 0, 1f, 1.5f, 2f };
            static readonly float[] SpinSeconds = { 0, 0, 0, 0.70f, 0.85f, 1f };
            static readonly float[] SpinHop = { 0, 0, 0, 0.5f, 0.8f, 1.1f };
            static readonly int[] SweepTicks = { 0, 0, 0, 3, 4, 5 };
            static readonly float[] SweepScale = { 0, 0, 0, 0.5f, 0.6f, 0.8f };
            static readonly float[] SweepRadius = { 0, 0, 0, 3f, 3.6f, 4.2f };
            static readonly float[] BlastScale = { 2, 2, 2, 1.4f, 1.6f, 2 };      // per‑hit scale
            static readonly float[] BlastGrow = { 1, 1, 1, 1, 1.12f, 1.25f };     // blast range relative to the throw radius
            static readonly float[] SlamScale = { 0, 0, 0, 2, 3, 5 };
            static readonly float[] SlamRadius = { 0, 0, 0, 3.2f, 3.8f, 4.5f };
            static readonly float[] DizzySeconds = { 0, 0, 0, 0.6f, 0.9f, 1.2f };
            static readonly string[] SpinShouts = { "", "", "", "BARREL ROLL!", "SPIN CYCLE!", "WRECKING ROLL!" };

            /// <summary>
            /// One scheduled throw: At is seconds from the spin-out start, Dist the outward
            /// distance, and Yaw a heading in degrees.
            /// </summary>
            struct Release { public float At, Dist, Yaw; }

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onBlast = OnBlast;
                onOverheat = OnOverheat;
                if (kit != null) kit.OverheatedNow += onOverheat;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.OverheatedNow -= onOverheat;
                if (blades != null) blades.Detonated -= onBlast;
                outActive = false;
                TwinRiflesWeapon r = RiflesOf(Host);
                if (r != null) r.FragLevel = 0;
            }

            /// <summary>
            /// Moves the Detonated subscription from the old blades to the current ones, and drops
            /// it entirely at stage zero.
            /// </summary>
            public override void OnStageChanged(int stage)
            {
                if (blades != null) blades.Detonated -= onBlast;
                blades = stage > 0 ? Blades : null;
                if (blades != null) blades.Detonated += onBlast;
                if (stage <= 0)
                {
                    TwinRiflesWeapon r = RiflesOf(Host);
                    if (r != null) r.FragLevel = 0;
                }
            }

            public override void ApplyMods()
            {
                // Makes every blade explosive at any stage. OnBlast then handles each detonation.
                if (Blades != null) Blades.Explosive = true; // every blade going off is a blast
            }

            public override void OnTick(float dt)
            {
                if (Blades == null || kit == null) return;
                TwinRiflesWeapon rifles = RiflesOf(Host);
                if (rifles != null) rifles.FragLevel = Blades.Level;
                // The respawn is set every tick, so it follows heat continuously rather than being
                // fixed when a blade is taken.
                Blades.FragRespawn = BaseRespawn * (Stage >= 2 ? 1f - HeatRespawnCut * kit.Heat : 1f);
                // Runs after the kit check, so with no kit the spin-out clock does not advance.
                TickSpinOut(dt);
            }

            // each blast costs the player 2% when close by and below armor 6; from stage 2 it also sets off
            // a blade still orbiting nearby
            void OnBlast(Vector3 at, float damage)
            {
                // The frag visual uses the blades' own FragRadius, not the spin-out's blastRadius.
                if (Blades != null)
                    using (AttackFx.Scope _ = AttackFx.Begin())
                        MajorLooks.FragBlast(at, Blades.Level, Blades.FragRadius, 1f);

                if (PlayerNear(at, SelfRange) && Stats.Get(StatType.Armor) < SafeArmor) HurtPlayer(SelfShare);

                if (Stage < 2 || Blades == null) return;
                int w = Blades.IndexNear(at, ChainRange);
                // From stage 2 the nearest orbiting blade within 2.5 of the blast is detonated.
                // IndexNear returns a negative value when none qualifies.
                if (w >= 0) Blades.DetonateBlade(w);
            }

            /// <summary>
            /// Table reads clamp the tier into the row, so an out-of-range tier reads the first or
            /// last entry instead of throwing.
            /// </summary>
            static float At(float[] row, int tier) { return row[Mathf.Clamp(tier, 0, row.Length - 1)]; }
            static int At(int[] row, int tier) { return row[Mathf.Clamp(tier, 0, row.Length - 1)]; }

            // ---- the spin-out on overheat ------------------------------------------------------------------

            void OnOverheat()
            {
                // Needs stage 3 and blades, and bails when no blade positions are reported. `kit`
                // is safe here because this handler is only bound when it existed.
                if (Stage < 3 || Blades == null) return;
                Blades.GetBladePositions(points);
                int n = points.Count;
                if (n == 0) return;

                outTier = MajorLooks.Tier(Blades.Level);
                outSpin = outTier >= SpinTier;
                outSlammed = outSpun = false;
                outSweeps = outNext = 0;
                outClock = 0f;
                blastHits.Clear();
                blastScale = At(BlastScale, outTier);
                blastRadius = ThrowRadius * At(BlastGrow, outTier);
                blastDizzy = At(DizzySeconds, outTier);
                // Without a spin, outSpinLength is 4 × 0.125 = 0.5 and outLength is 0 + 0.5 + 0.7
                // = 1.2. At tier 3 they are 0.70 and 0.15 + 0.70 + 0.7 = 1.55.
                outSpinLength = outSpin ? At(SpinSeconds, outTier) : ThrowDistance * 0.125f;
                outLead = outSpin ? WindupSeconds : 0f;
                outLength = outLead + outSpinLength + ThrowDistance * 0.175f;

                // the blades are released one after another along a spiral that turns with the roll
                float face = Player.transform.eulerAngles.y;
                float sign = Blades.TurnSign;
                // Spin tiers turn 360 × SpinTurns degrees, for example 540 at tier 4. Without a
                // spin it is one full turn. A TurnSign of 0 counts as 1.
                float degrees = outDegrees = (outSpin ? 360f * At(SpinTurns, outTier) : 360f) * (sign != 0 ? sign : 1f);
                // The spiral ends 0.3 past the sweep radius when spinning, so at tier 3 it runs
                // from 2.4 out to 3.3.
                float outward = outSpin ? At(SweepRadius, outTier) + 0.3f : ThrowDistance;
                releases.Clear();
                // Tier 3 with three blades gives ease 0.525 and times 0.1, 0.3125, 0.525. Releases
                // come at 0.25, 0.4625, 0.675 and distances 2.4, 2.85, 3.3. A single blade uses f
                // = 0.5.
                for (int i = 0; i < n; i++)
                {
                    float f = n > 1 ? i / (float)(n - 1) : 0.5f;
                    float ease = outSpinLength * 0.75f;
                    float time = 0.1f + f * (ease - 0.1f);
                    float used = Mathf.Clamp01(time / outSpinLength);
                    // Spinning releases follow a SmoothStep of elapsed fraction, so their yaw
                    // accelerates then eases like the roll. Non-spinning ones advance linearly.
                    float progress = outSpin ? Mathf.SmoothStep(0f, 1f, used) : used;
                    releases.Add(new Release { At = outLead + time, Dist = Mathf.Lerp(SpiralNear, outward, f), Yaw = face + degrees * progress });
                }

                kit.SpinOutWindup();
                WalkAnimator a = kit.ModelAnimator;
                // Only the plain throw animates here. The spin animation starts later in SpinJump,
                // once the windup lead has passed.
                if (a != null && !outSpin)
                {
                    a.Twist(150f * Mathf.Sign(degrees), 0.5f);
                    a.Throw(true, -120f, 0.25f);
                    a.Throw(false, -120f, 0.25f);
                }

                if (outSpin) kit.SpinShout(SpinShouts[Mathf.Clamp(outTier, 0, SpinShouts.Length - 1)]);
                else Sfx.Play(SfxId.Whoosh, 0.5f, 0.7f, 0.06f);
                outActive = true;
            }

            void SpinJump()
            {
                outSpun = true;
                WalkAnimator a = kit.ModelAnimator;
                if (a != null)
                {
                    // Hops only when grounded or when there is no controller to ask. Airborne
                    // spins turn without the extra hop.
                    bool jump = Player.Controller == null || Player.Controller.IsGrounded;
                    a.Spin(outDegrees, outSpinLength, jump ? At(SpinHop, outTier) : 0);
                }
                kit.SpinOutStart(outSpinLength, At(SweepRadius, outTier));
                Sfx.Play(SfxId.Whoosh, 0.5f, 0.55f, 0.06f);
            }

            void TickSpinOut(float dt)
            {
                if (!outActive) return;
                if (Blades == null) { outActive = false; return; }
                outClock += dt;
                Vector3 c = Player.Position;

                // A while loop, so a long frame can release several blades at once. Releases
                // always come in schedule order.
                while (outNext < releases.Count && outClock >= releases[outNext].At)
                {
                    Release r = releases[outNext++];
                    float yaw = r.Yaw * Mathf.Deg2Rad;
                    Vector3 dir = new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw));
                    // When Sling refuses, the blast lands straight away at the planned point and a
                    // blade is taken with the base respawn, so the throw still counts.
                    if (!Blades.Sling(dir, Mathf.Max(SlingMin, r.Dist - 1f), SlingOutward, Blast, LobHeight, BaseRespawn))
                    {
                        Vector3 dest = c + dir * r.Dist;
                        Blast(dest);
                        Blades.TakeBlade(BaseRespawn, out _);
                    }
                }

                if (outSpin)
                {
                    if (!outSpun && outClock >= outLead) SpinJump();
                    float t = outClock - outLead;
                    int ticks = At(SweepTicks, outTier);
                    // Sweeps spread evenly over the first 80% of the spin. At tier 3 (0.70 s, 3
                    // ticks) they land at 0.1867, 0.3733 and 0.56 after the lead.
                    while (outSpun && outSweeps < ticks && t >= outSpinLength * 0.8f * (outSweeps + 1) / ticks)
                    {
                        outSweeps++;
                        float radius = At(SweepRadius, outTier);
                        // Sweeps are uncapped and do not daze. They centre on the player position
                        // read this tick, so they follow the player.
                        Strike(c, radius, At(SweepScale, outTier), 0f, capped: false);
                        using (AttackFx.Scope _ = AttackFx.Begin())
                        {
                            Fx.Ring(c + Vector3.down * 0.7f, new Color(1, 0.6f, 0.2f), radius, 28, 0.18f);
                            Fx.Burst(FxKind.Spark, c, new Color(1, 0.72f, 0.35f), 8 + 2 * outTier, 7, 0.07f, 0.25f, radius * 0.5f);
                        }
                        Sfx.Play(SfxId.Whoosh, 0.25f, 1.2f + 0.1f * outSweeps, 0.06f);
                    }
                    // The slam fires once, when the time since the lead reaches the spin length.
                    // That is before outLength, which adds 0.7 beyond it.
                    if (outSpun && !outSlammed && t >= outSpinLength) Slam(c);
                }

                // outLength exceeds every release time (at most lead + 0.75 × spin) and the slam
                // time, so all scheduled events run before the spin-out ends.
                if (outClock >= outLength) outActive = false;
            }

            // the landing: a heavier, dizzying strike around the player
            void Slam(Vector3 c)
            {
                outSlammed = true;
                float radius = At(SlamRadius, outTier);
                // The slam is capped and dazes, so it shares blastHits with the blade blasts. An
                // enemy already hit twice takes 40% of the slam.
                Strike(c, radius, At(SlamScale, outTier), blastDizzy, capped: true);
                Vector3 ground = c + Vector3.down * 0.8f;
                Fx.Ring(ground, new Color(1, 0.5f, 0.15f), radius, 36, 0.4f);
                Fx.Ring(ground, Color.white, radius * 0.6f, 24, 0.25f);
                Fx.Burst(FxKind.Spark, ground, new Color(1, 0.55f, 0.15f), 16 + 4 * outTier, 8, 0.2f, 0.4f, radius * 0.5f);
                // Tiers 4 and 5 add a frag blast visual over the slam radius.
                if (outTier >= 4)
                    using (AttackFx.Scope _ = AttackFx.Begin())
                        MajorLooks.FragBlast(c, Blades.Level, radius, 1.2f);
                kit.SpinOutLand(outTier);
                Sfx.Play(SfxId.Bonk, 0.5f, 0.45f, 0.06f);
            }

            // enemies in the area take a scaled blade hit on the steel path, with knockback; capped strikes
            // count hits per enemy and cut the damage past FullHits; dizzy strikes daze and slow
            void Strike(Vector3 at, float radius, float scale, float dizzy, bool capped)
            {
                List<Enemy> hit = AreaHits.Rent();
                EnemyRegistry.Query(at, radius, hit, soft: true);
                foreach (Enemy e in hit)
                {
                    if (!e.IsAlive) continue;
                    float d = scale;
                    if (capped)
                    {
                        // At tier 3, blastScale 1.4 gives an enemy's third capped hit 1.4 × 0.4 =
                        // 0.56 of CurrentDamage, and later hits the same.
                        blastHits.TryGetValue(e, out int n);
                        blastHits[e] = n + 1;
                        if (n >= FullHits) d *= RepeatShare;
                    }
                    float dealt = Stats.RollDamage(Blades.CurrentDamage * d, out bool crit);
                    Vector3 fling = e.Position - at;
                    fling.y = 0;
                    // The knockback is flattened to the ground plane. An enemy standing at the
                    // centre is pushed along world forward instead.
                    Vector3 knock = (fling.sqrMagnitude > 0.001f ? fling.normalized : Vector3.forward) * SpinKnock;
                    using (ElementContext.Saved _ = ElementContext.Set(Element.Steel)) // the bash stays on the plates' steel path
                        EquipmentCombat.Deal(e, dealt, crit, knock, EquipmentDamage.Other);
                    // Daze and slow apply only to enemies that survived the hit. The slow lasts
                    // 0.8 s longer than the daze.
                    if (dizzy > 0 && e.IsAlive)
                    {
                        e.Daze(dizzy);
                        e.Slow(DizzySlow, dizzy + 0.8f);
                    }
                }
                AreaHits.Return(hit);
            }

            void Blast(Vector3 at)
            {
                if (Blades == null) return;
                // Uses the scale, radius and daze set at the last overheat, so throws share that
                // spin-out's tier.
                Strike(at, blastRadius, blastScale, blastDizzy, capped: true);
                Fx.Burst(FxKind.Spark, at, new Color(1, 0.55f, 0.15f), 14, 6, 0.25f, 0.35f, 0.3f);
                Fx.Ring(at, new Color(1, 0.5f, 0.15f), blastRadius, 18, 0.3f);
                using (AttackFx.Scope _ = AttackFx.Begin())
                    MajorLooks.FragBlast(at, Blades.Level, blastRadius, 1.4f);
                Sfx.Play(SfxId.Bonk, 0.35f, 0.5f, 0.06f);
            }
        }

        // ---- 5. Improved Cooling · Fire Bolt -----------------------------------------------------------------

        sealed class CoolingBolt : PerkCell
        {
            public const int Every = 10;
            public const float TrailRadius = 1.2f;
            public const float TrailSeconds = 1.5f;
            public const float TrailAhead = 3f;
            public const float BoltTax = 0.85f; // flat cut on every Fire Bolt hit while the cell is slotted

            int shots;

            public override void ApplyMods()
            {
                // The multiplier applies whenever mods are applied, regardless of stage, and on
                // every Fire weapon.
                WeaponMods.MulDamage(Element.Fire, BoltTax);
            }

            public override void OnWeaponFire(Weapon w)
            {
                // only twin rifle shots count: Rotary needs three times as many, Grenade only three
                TwinRiflesWeapon source = w as TwinRiflesWeapon;
                if (source == null) return;
                // Rotary needs 30 shots and Grenade 3; other modes need 10. One counter serves all
                // modes, so shots carry over when the mode changes.
                int every = source.Mode == RifleMode.Rotary ? Every * 3 : source.Mode == RifleMode.Grenade ? 3 : Every;
                if (++shots < every) return;
                shots = 0;
                Vector3 aim = source.LastAim;
                aim.y = 0;
                // The fire zone goes 3 units ahead of the player along the flattened aim, or along
                // the player's facing when the aim is nearly vertical or zero.
                Vector3 at = Player.Position + (aim.sqrMagnitude > 0.01f ? aim.normalized : Player.transform.forward) * TrailAhead;
                StatusZone.Spawn(StatusZone.Kind.Fire, at, TrailRadius, TrailSeconds, StatusKind.Burning, LevelPower(12f, 5f));
            }
        }

        // ---- 6. Explosive Ammunition · Spinning Blades -------------------------------------------------------

        sealed class ExplosiveBlades : PerkCell
        {
            public const float PerRank = 0.25f;

            public override void ApplyMods()
            {
                if (Blades == null) return;
                Blades.Explosive = true;
                // The radius grows by a quarter per stage, so stage 2 multiplies FragRadius by
                // 1.5. This cell also switches blades to explosive.
                Blades.FragRadius *= 1f + PerRank * Stage;
            }
        }

        // ---- 7. Retaliation · Lightning Bolt -----------------------------------------------------------------

        sealed class RetaliateZap : PerkCell
        {
            public const int Strikes = 2;
            public const float Range = 6f;
            public const float Scale = 0.7f;

            MajorOverkillKit kit;
            System.Action<Vector3> onRetaliate;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onRetaliate = OnRetaliate;
                if (kit != null) kit.Retaliated += onRetaliate;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Retaliated -= onRetaliate;
            }

            void OnRetaliate(Vector3 at)
            {
                // `kit` is used below without a check because this handler is only subscribed when
                // the kit existed at bind.
                if (Stage <= 0 || Zap == null) return;
                List<Enemy> pool = AreaHits.Rent();
                EnemyRegistry.Query(at, Range, pool, soft: true);
                // Removing each pick means the two strikes hit different enemies. With one enemy
                // in range there is one strike, and with none there is nothing.
                for (int i = 0; i < Strikes && pool.Count > 0; i++)
                {
                    int pick = Random.Range(0, pool.Count);
                    Zap.StrikeAt(pool[pick], Scale);
                    if (kit.Gear != null) kit.Gear.RodArc(pool[pick].Position);
                    pool.RemoveAt(pick);
                }
                AreaHits.Return(pool);
            }
        }

        // ---- 8. Furnace Protocol · Holy Aura -----------------------------------------------------------------

        sealed class FurnaceAura : PerkCell
        {
            public const float Narrow = 0.8f;

            public override void ApplyMods()
            {
                MajorOverkillKit kit = KitOf(Host);
                if (kit == null) return;
                kit.FurnaceElement = Element.Holy;
                kit.FurnaceIgnitesBlessed = true;
                // Multiplies the kit's furnace radius scale by 0.8, while Holy becomes the furnace
                // element and blessed targets ignite.
                kit.FurnaceRadiusScale *= Narrow;
            }
        }

        // ---- 9. Furnace Protocol · Lightning Bolt ------------------------------------------------------------

        sealed class FurnaceZap : PerkCell
        {
            public const int Strikes = 6;
            public const float Scale = 0.8f;
            public const float SelfShare = 0.03f;

            MajorOverkillKit kit;
            System.Action onOverheat;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onOverheat = OnOverheat;
                if (kit != null) kit.OverheatedNow += onOverheat;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.OverheatedNow -= onOverheat;
            }

            void OnOverheat()
            {
                // Stage zero or no zap skips everything, including the self-damage below.
                if (Stage <= 0 || Zap == null) return;
                List<Enemy> pool = AreaHits.Rent();
                EnemyRegistry.Query(Player.Position, Zap.Range, pool);
                // Up to six distinct random enemies within the zap's range of the player, each
                // struck at 0.8 scale with a rod arc drawn to it.
                for (int i = 0; i < Strikes && pool.Count > 0; i++)
                {
                    int pick = Random.Range(0, pool.Count);
                    Zap.StrikeAt(pool[pick], Scale);
                    if (kit.Gear != null) kit.Gear.RodArc(pool[pick].Position);
                    pool.RemoveAt(pick);
                }
                AreaHits.Return(pool);
                ZapArc.Play(Player.Position + Vector3.up * 2f, Player.Position, StatusTuning.ShockColor, 0.3f, 0.1f); // the overheat's own arc onto the player
                // The 3% self-damage applies on every overheat that gets past the first check,
                // even when no enemy was in range.
                HurtPlayer(SelfShare);
            }
        }

        // ---- 10. Thermal Discipline · Holy Aura --------------------------------------------------------------

        sealed class SustainAura : PerkCell
        {
            public const float BandLow = 0.4f;
            public const float BandHigh = 0.9f;
            public const float BandBonus = 1.25f; // damage bonus while the heat sits inside the band

            public override void OnTick(float dt)
            {
                MajorOverkillKit m = KitOf(Host);
                // The band is inclusive: heat 0.4 through 0.9 gives a 1.25× Holy damage
                // multiplier, while heat 0.95 or 0.3 gives none.
                if (m != null && m.Heat >= BandLow && m.Heat <= BandHigh)
                    WeaponMods.MulDynamicDamage(Element.Holy, BandBonus);
            }
        }

        // ---- 11. Longer Bursts · Spinning Blades -------------------------------------------------------------

        sealed class BurstBlades : PerkCell
        {
            public const float Reach = 6f;
            public const float HitRadius = 1.1f;
            public const float Scale = 1.2f;
            public const float Respawn = 1.5f;
            public const int Points = 3;

            TwinRiflesWeapon rifles;
            System.Action<TwinRiflesWeapon> onBurst;

            /// <summary>
            /// Only caches the handler. As with the rifles fusions, subscription waits for a
            /// positive stage in OnStageChanged.
            /// </summary>
            protected override void OnBind()
            {
                onBurst = OnBurst;
            }

            public override void OnStageChanged(int stage)
            {
                if (rifles != null) rifles.BurstEnded -= onBurst;
                rifles = stage > 0 ? RiflesOf(Host) : null;
                if (rifles != null) rifles.BurstEnded += onBurst;
            }

            public override void OnUnbind()
            {
                if (rifles != null) rifles.BurstEnded -= onBurst;
            }

            // a taken blade shoots out along the last aim and hits at three points on the way
            void OnBurst(TwinRiflesWeapon w)
            {
                // Nothing happens unless a blade can be taken. The taken blade respawns after 1.5
                // seconds.
                if (Blades == null || !Blades.TakeBlade(Respawn, out _)) return;
                Vector3 aim = w.LastAim;
                aim.y = 0;
                if (aim.sqrMagnitude < 0.01f) return;
                aim.Normalize();
                // Three hits at 2, 4 and 6 units along the flattened aim, each within 1.1 units
                // for 1.2 times the blades' current damage.
                for (int i = 1; i <= Points; i++)
                    AreaHits.Damage(Stats, Player.Position + aim * (Reach * i / Points), HitRadius, Blades.CurrentDamage * Scale, 4f, null, false, EquipmentDamage.Other, null, Element.Steel, CarrierType.None);
                Fx.Burst(FxKind.Spark, Player.Position + aim * Reach, new Color(0.9f, 0.95f, 1f), 8, 4, 0.15f, 0.3f, 0.1f);
            }
        }
    }
}
