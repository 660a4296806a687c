using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The nature core and the pest. Two recipes: burst the bugs for fire, or let the swarm in and work the
    /// roll down itself.
    /// </summary>
    public static class ExterminatorFusions
    {
        private const string Id = "exterminator";

        /// <summary>
        /// Adds the four weapon fusions (each tied to one weapon type, with the same trailing 3
        /// passed to every one) and then the four perk cells, all under this hero's id. The list is
        /// only appended to, so a second call adds a second copy of each entry.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new Firebugs(), Id, "Firebugs", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new Quarantine(), Id, "Quarantine", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new BugZapper(), Id, "Bug Zapper", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new Mandibles(), Id, "Mandibles", typeof(OrbitWeapon), 3));

            into.Add(FusionCatalog.Cell<PilotZap>(new PilotZap(), "pilot", "Pilot Light + Lightning",
                typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<ContagiousBolt>(new ContagiousBolt(), "contagious", "Contagious + Fire Bolt",
                typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<PotentAura>(new PotentAura(), "potent", "Potent Formula + Holy Aura",
                typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<InsideZap>(new InsideZap(), "inside", "They're Inside Me + Lightning",
                typeof(LightningWeapon), CellRequirement.None));
        }

        /// <summary>
        /// Null whenever the host's kit is not an ExterminatorKit. Every fusion and cell here
        /// checks for that before touching the kit.
        /// </summary>
        static ExterminatorKit KitOf(FusionHost h) => h.Kit as ExterminatorKit;

        /// <summary>
        /// Burst bugs and the gas goes up. A bursting bug hatches a volley of bolts from where it burst; with a
        /// target in range and nothing bursting, the gun sprays from the nozzle. From stage two, fire bursts shed
        /// embers.
        /// </summary>
        sealed class Firebugs : Fusion
        {
            public const float EmberRadius = 0.9f;
            public const float EmberSeconds = 1.5f;
            public const float EmberSpread = 2.5f;
            public const int Embers = 2;
            public const int Bank = 2;

            static readonly Color Beetle = new Color(1f, 0.55f, 0.12f);

            /// <summary>
            /// Holds up to Bank volleys. A bursting bug spends a charge through Hatch, and the
            /// nozzle spray only spends once the bank is over its cap.
            /// </summary>
            readonly FusionFuse fuse = new FusionFuse(Bank);

            ExterminatorKit kit;
            System.Action<Enemy, Vector3, float, bool> onBurst;
            System.Action hatch, fallback;
            bool hatchQueued, fallbackQueued, fallbackDue;
            float fallbackAt;
            Vector3 nest;

            /// <summary>
            /// The handlers are cached in fields once, so the same delegate instance is both
            /// subscribed and later unsubscribed, and Defer gets no fresh closure each frame.
            /// </summary>
            protected override void OnBind()
            {
                kit = ExterminatorFusions.KitOf(Host);
                onBurst = OnBurst;
                hatch = Hatch;
                fallback = Fallback;
                onLaunched = OnLaunched;
                if (kit != null) kit.Bursting += onBurst;
            }

            public override void OnUnbind()
            {
                if (kit != null)
                {
                    kit.Bursting -= onBurst;
                    // Clears the lit look so that an unbound fusion does not leave the kit showing
                    // a fire level.
                    kit.FireLevel = 0;
                }
                Undress();
            }

            public override void OnStageChanged(int stage)
            {
                // Only a drop to stage zero or below resets anything. Moving between live stages
                // keeps the banked charges and any pending fallback.
                if (stage > 0) return;
                fuse.Clear();
                fallbackDue = false;
                if (kit != null) kit.FireLevel = 0;
                Undress();
            }

            System.Action<Transform> onLaunched;
            MagicBoltWeapon dressing;

            public override void ApplyMods()
            {
                if (kit != null) kit.FireBursts = true;
                // Only ever set to true here; nothing in this class turns it back off.
                if (Stage >= 3) GasCloud.Backdraft = true;
                // Dress in beetle rather than in flame: the gun fires enough fire of its own, and a FIREBUG that
                // lights the room stops looking like the gun that keeps the room clean.
                if (Bolt != null)
                {
                    Bolt.TintOverride = Beetle;
                    // A swarm, not a treatment: wings on every bolt.
                    Bolt.WingsOverride = true;
                }
                Dress(Bolt);
            }

            /// <summary>Put a beetle on every bug the bolt flies. FirebugRider flies them and puts them back.</summary>
            void Dress(MagicBoltWeapon bolt)
            {
                // Re-dressing the same bolt is a no-op, so calling ApplyMods again never stacks
                // extra Launched subscriptions.
                if (dressing == bolt) return;
                if (dressing != null) dressing.Launched -= onLaunched;
                dressing = bolt;
                if (dressing != null) dressing.Launched += onLaunched;
            }

            void Undress()
            {
                Dress(null);
                FirebugRider.HideAll();
            }

            void OnLaunched(Transform body)
            {
                // Ride only while the fusion is live and the bolt is there.
                if (Stage <= 0 || Bolt == null) return;
                FirebugRider.Ride(body, Bolt.Level);
            }

            Vector3 Nozzle()
                => kit != null && kit.ModelRig != null ? kit.ModelRig.PointPosition("Nozzle") : Player.Position;

            public override void OnTick(float dt)
            {
                // The gun's own fire is silenced, so only the Firebugs' is dealt.
                WeaponMods.Silence(Element.Fire);

                // Keep the lit look synced to the actual level every frame (rank-ups and debuffs both change it).
                if (kit != null) kit.FireLevel = Bolt != null ? Bolt.Level : 0;
                if (Bolt == null) return;

                // Tick reports when a charge is due on the bolt's volley interval. The spray is
                // only armed if none is already queued or waiting, and only if a target is in
                // range.
                if (fuse.Tick(dt, Bolt.VolleyInterval))
                {
                    if (!fallbackQueued && !fallbackDue)
                    {
                        Enemy bug = AreaHits.Nearest(Nozzle(), Bolt.range);
                        if (bug != null)
                        {
                            fallbackDue = true;
                            // The spray waits for the blowtorch animation the kit reports for this
                            // target. With no kit it fires at once.
                            fallbackAt = Time.time + (kit == null ? 0f : kit.Blowtorch(bug.Position));
                        }
                    }
                }
                if (fallbackDue && Time.time >= fallbackAt)
                {
                    fallbackDue = false;
                    fallbackQueued = true;
                    // The spray is deferred rather than fired from inside the tick. fallbackQueued
                    // blocks any re-arming until the deferred call runs.
                    FusionHost.Defer(fallback);
                }

                // The spark and tank pump run only on the frame a charge is banked, not on every
                // tick.
                if (!fuse.JustBanked) return;
                Fx.Burst(FxKind.Spark, Nozzle(), StatusTuning.BurnColor, 4, 2f, 0.08f, 0.25f, 0.05f);
                if (kit != null) kit.PumpTank();
            }

            void Hatch()
            {
                hatchQueued = false;
                // State may have changed since the hatch was deferred, so stage, bolt and charge
                // are all checked again here.
                if (Stage <= 0 || Bolt == null || !fuse.Ready) return;
                // A volley that fails to fire spends nothing, and the charge stays banked.
                if (!Bolt.FireVolleyFrom(nest)) return;
                fuse.Spend();
                Fx.Burst(FxKind.Spark, nest + Vector3.up * 0.3f, Beetle, 14, 4.5f, 0.1f, 0.35f, 0.3f);
                if (kit != null) kit.HatchLooks(nest, Bolt.Level);
                else PestLooks.Nest(nest, Bolt.Level);
            }

            void Fallback()
            {
                fallbackQueued = false;
                Vector3 spray = Nozzle() - Vector3.up * 0.3f;
                if (Stage <= 0 || Bolt == null) return;
                // Spraying only spends a charge held above the fuse's cap. A charge up to the cap
                // stays saved for a bug to hatch from.
                if (fuse.Banked <= fuse.Max) return;
                if (!Bolt.FireVolleyFrom(spray)) return;
                fuse.Spend();

                // A beetle is at least there to be aimed at.
                Enemy bug = AreaHits.Nearest(spray, Bolt.range);
                if (kit != null)
                    kit.Roar(bug != null ? bug.Position : spray + kit.SprayDir * 5f);
            }

            void OnBurst(Enemy e, Vector3 c, float r, bool fire)
            {
                // At most one hatch is queued at a time. Bursts that arrive while one is pending
                // do not move the nest; the first burst's position wins.
                if (Stage > 0 && fuse.Ready && !hatchQueued)
                {
                    nest = c;
                    hatchQueued = true;
                    FusionHost.Defer(hatch);
                }

                // From stage two, a fire burst also sheds embers on the ground around it.
                if (Stage < 2 || !fire) return;
                // Used as the Burning strength of each ember zone.
                float power = LevelPower(12f, 5f);
                int lvl = Bolt != null ? Bolt.Level : 1;
                for (int i = 0; i < Embers; i++)
                {
                    Vector2 off = UnityEngine.Random.insideUnitCircle * EmberSpread;
                    // Embers are dropped by the bursting enemy's half height so they sit on the
                    // ground, not at its centre.
                    Vector3 at = c + new Vector3(off.x, -e.HalfHeight, off.y);
                    StatusZone.Spawn(StatusZone.Kind.Fire, at, EmberRadius, EmberSeconds, StatusKind.Burning, power,
                        false);
                    // Each ember gets a slightly later start: 0.06 s for the first and 0.11 s for
                    // the second.
                    GreaseBlaze.Light(at, EmberRadius, EmberSeconds, lvl, 0.06f + 0.05f * i, c);
                }
            }
        }

        /// <summary>
        /// Antivenom in the quarantine. It slows the infested enemies it catches, cuts its damage on the clean
        /// ones, and from stage three detonates the heavily infested ones every few seconds.
        /// </summary>
        sealed class Quarantine : Fusion
        {
            public const float Slow = 0.3f;
            public const float SlowSeconds = 0.6f;
            public const float DetonateEvery = 8f;
            public const float DetonateAt = 0.7f;
            public const float UnprimedDamage = 0.3f;
            public const float Gather = 0.6f;

            /// <summary>
            /// Starts full, so the first detonation comes a full DetonateEvery seconds after stage
            /// three begins.
            /// </summary>
            float timer = DetonateEvery;

            ExterminatorKit kit;
            bool swept;

            protected override void OnBind() => kit = ExterminatorFusions.KitOf(Host);

            public override void OnUnbind() => Off();

            public override void OnStageChanged(int stage)
            {
                // Only a drop to stage zero or below clears the hazmat flags.
                if (stage <= 0) Off();
            }

            void Off()
            {
                if (kit != null)
                {
                    kit.HazmatLevel = 0;
                    kit.HazmatDetonates = false;
                }
            }

            public override void ApplyMods()
            {
                if (Aura != null)
                {
                    // The whole cloud goes toxic, so your own shield and the thing the swarm built on it are the
                    // same shape and the same colour.
                    Aura.TintOverride = ExterminatorKit.Toxic;
                    Aura.StyleOverride = AuraStyle.Quarantine;
                }
                if (kit == null) return;
                kit.Quarantine = Aura;
                kit.QuarantineHeals = Stage >= 2;
            }

            /// <summary>The detonation cycle: the aura brightens as it gathers, the arm sweeps, and then every
            /// heavily infested enemy inside is detonated.</summary>
            public override void OnTick(float dt)
            {
                if (kit != null)
                {
                    kit.HazmatLevel = Aura != null ? Aura.Level : 0;
                    kit.HazmatDetonates = Stage >= 3;
                }
                // Before stage three, or without a kit or aura, the timer stays still, so the
                // countdown only advances while detonation is live.
                if (Stage < 3 || kit == null || Aura == null) return;
                timer -= dt;
                // The last of the wind-up is the aura itself reading full charge, so the strike does not land
                // on a shield that still shows half of its gap.
                if (timer < Gather) Aura.Brighten(1f - Mathf.Max(0f, timer) / Gather);
                // The arm sweep fires once per cycle, at the point its release time says, ahead of
                // the strike. swept is cleared when the cycle resets.
                if (!swept && timer <= ArmMoves.DeconSweep.Release)
                {
                    swept = true;
                    kit.DeconSweep();
                }
                // Once the timer reaches zero it resets to the full 8 s rather than carrying over
                // the overshoot.
                if (timer > 0f) return;
                timer = DetonateEvery;
                swept = false;
                Aura.Flare(1f);

                List<Enemy> hits = AreaHits.Rent();
                EnemyRegistry.Query(Aura.Center, Aura.CurrentRadius, hits);
                for (int i = 0; i < hits.Count; i++)
                {
                    Enemy e = hits[i];
                    // Only enemies at 70% infestation or more are detonated. Lighter ones inside
                    // the ring are left alone.
                    if (!e.IsAlive || e.Infestation < DetonateAt) continue;
                    kit.Detonate(e);
                }
                // The rented list goes back to the pool after the loop; it is not kept between
                // frames.
                AreaHits.Return(hits);

                Fx.Ring(Aura.Center + Vector3.down * 0.8f, ExterminatorKit.Toxic, Aura.CurrentRadius);
                kit.DeconFlash(Aura.Center, Aura.CurrentRadius);
            }

            /// <summary>Puffs of vapour around the ring each time the aura fires.</summary>
            public override void OnWeaponFire(Weapon w)
            {
                if (w != Aura) return;
                // Four puffs are set 90° apart on the ring, starting from a random heading each
                // time the aura fires.
                float heading = Random.value * 360f;
                float spread = Aura.CurrentRadius;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 at = Aura.Center + Vector3.down * DetonateAt
                        + Quaternion.Euler(0f, heading + k * 90f, 0f) * (Vector3.forward * spread);
                    Fx.Burst(FxKind.Puff, at, new Color(0.8f, 0.95f, 0.35f, 0.55f), 2, 0.8f, 0.45f, 0.9f, 0.2f);
                }
            }

            public override float SharedHitScale(Element element, Enemy e)
                => element == Element.Holy && e.Infestation == 0f ? UnprimedDamage : 1f;

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // Only already infested enemies are slowed, by 0.3 for 0.6 s. Clean ones are not.
                if (w == Aura && e.IsAlive && e.Infestation != 0f) e.Slow(Slow, SlowSeconds);
            }
        }

        /// <summary>
        /// Zaps infest what they hit. A zapped bug that bursts arcs the infestation on to primed bugs nearby.
        /// </summary>
        sealed class BugZapper : Fusion
        {
            public const float Dose = 0.4f;
            public const float ChainRange = 5f;
            public const float PrimedAt = 0.3f;
            public const float CascadeAt = 0.5f;
            public const float Memory = 2f;

            public const int Arcs = 2;
            public const int MaxChain = 12;
            public const int Bank = 2;

            static readonly Color UltraViolet = new Color(0.65f, 0.35f, 1f);

            /// <summary>
            /// Remembers who a zap hit for Memory seconds. Entries match on both the enemy and its
            /// Life, so a reused enemy object is not taken as the one that was struck.
            /// </summary>
            readonly List<(EnemyRef enemy, float until)> struck = new List<(EnemyRef, float)>();
            readonly List<Enemy> worst = new List<Enemy>(16);
            readonly FusionFuse fuse = new FusionFuse(Bank);

            ExterminatorKit kit;
            int chain;
            float chainReset;
            System.Action<Enemy, Vector3, float, bool> onBurst;
            System.Action volley;
            bool volleyQueued, volleyDue;
            float volleyAt;

            protected override void OnBind()
            {
                kit = ExterminatorFusions.KitOf(Host);
                onBurst = OnBurst;
                volley = Volley;
                if (kit != null) kit.Bursting += onBurst;
            }

            public override void OnUnbind()
            {
                if (kit != null)
                {
                    kit.Bursting -= onBurst;
                    kit.ZapLevel = 0;
                }
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                volleyDue = false;
                if (kit != null) kit.ZapLevel = 0;
            }

            public override void ApplyMods()
            {
                // Violet, not the shock blue: a bug spitting is already wearing that.
                if (Zap != null) Zap.TintOverride = UltraViolet;
            }

            /// <summary>The shared shock does nothing to an enemy the swarm has not infested yet.</summary>
            public override float SharedHitScale(Element element, Enemy e)
                => element == Element.Shock && e.Infestation == 0f ? 0f : 1f;

            /// <summary>
            /// Strikes go to the most infested enemies in range; with no infestation in range, no pick is made.
            /// </summary>
            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                float worstAt = 0f;
                for (int i = 0; i < inRange.Count; i++)
                    if (inRange[i].IsAlive) worstAt = Mathf.Max(worstAt, inRange[i].Infestation < 0f ? 1f : inRange[i].Infestation);
                // If nothing in range is infested, no target is picked at all.
                if (worstAt <= 0f) return null;

                // The top half rather than the single absolute worst, so a fight where two bugs are sharing the
                // lead does not jitter between them from one strike to the next.
                worst.Clear();
                for (int i = 0; i < inRange.Count; i++)
                {
                    Enemy e = inRange[i];
                    if (!e.IsAlive) continue;
                    // Candidates are every live enemy at half the peak or above. For example, with
                    // a peak of 0.8, anything at 0.4 or more can be chosen.
                    if ((e.Infestation < 0f ? 1f : e.Infestation) >= worstAt * 0.5f) worst.Add(e);
                }
                return worst.Count > 0 ? worst[UnityEngine.Random.Range(0, worst.Count)] : null;
            }

            public override void OnTick(float dt)
            {
                // The gun's own shock is gone, every bolt and every strike, not just the first time it hit something.
                WeaponMods.Silence(Element.Shock);

                if (kit != null) kit.ZapLevel = Zap != null ? Zap.Level : 0;
                if (Zap == null) return;
                // The tint is reset every frame from the level's tier, with a floor of tier 1.
                // This overrides the flat violet set in ApplyMods.
                Zap.TintOverride = PestLooks.UV(Mathf.Max(1, PestLooks.Tier(Zap.Level)));
                fuse.Tick(dt, Zap.VolleyInterval);
                if (fuse.Ready && !volleyQueued && !volleyDue)
                {
                    Enemy target = AreaHits.Nearest(Player.Position, Zap.Range);
                    if (target != null)
                    {
                        volleyDue = true;
                        // Waits for the kit's flick animation toward the target before the volley
                        // goes off.
                        volleyAt = Time.time + (kit == null ? 0f : kit.ZapperFlick(target.Position));
                    }
                }
                if (volleyDue && Time.time >= volleyAt)
                {
                    volleyDue = false;
                    volleyQueued = true;
                    FusionHost.Defer(volley);
                }
            }

            void Volley()
            {
                volleyQueued = false;
                if (Stage <= 0 || Zap == null) return;
                // The charge is checked again because it may have been spent since the volley was
                // queued.
                if (!fuse.Ready) return;
                Vector3 from = kit != null && kit.ModelRig != null
                    ? kit.ModelRig.PointPosition("Nozzle") : Player.Position + Vector3.up;
                if (!Zap.ArcStorm(from, Player.Position)) return;
                fuse.Spend();
                Zap.ReportFired();
                Fx.Burst(FxKind.Spark, from, UltraViolet, 8, 3f, 0.07f, 0.25f, 0.08f);
                if (kit != null) kit.ZapVolleyLooks();
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Zap || kit == null || !e.IsAlive) return;
                kit.Infest(e, Dose);
                Remember(e);
            }

            void Remember(Enemy e)
            {
                // The list is capped at about 33 entries by dropping the oldest, so a long fight
                // does not grow it.
                if (struck.Count > 32) struck.RemoveAt(0);
                struck.Add((new EnemyRef(e), Time.time + Memory));
            }

            bool WasStruck(Enemy e)
            {
                for (int i = struck.Count - 1; i >= 0; i--)
                {
                    // The list is walked backwards so expired entries can be removed as it goes
                    // without skipping any.
                    if (Time.time > struck[i].until) { struck.RemoveAt(i); continue; }
                    if (struck[i].enemy.Enemy == e && struck[i].enemy.Life == e.Life) return true;
                }
                return false;
            }

            void OnBurst(Enemy e, Vector3 c, float r, bool fire)
            {
                if (kit == null || !WasStruck(e)) return;
                // A burst behind a zap is that same zap coming back: the pest has already come off under it, so
                // the one look stands for both rather than two popcorns on top of each other.
                kit.ZapPop(c, r);
                if (Stage < 2) return;

                // A cascade can only run if it ends.
                if (Time.time > chainReset) chain = 0;
                if (++chain > MaxChain) return;
                chainReset = Time.time + 1f;
                // At stage three the bar for an arc is higher (0.5 against 0.3), but arced enemies
                // are also remembered, so their own bursts carry the chain on.
                float floor = Stage >= 3 ? CascadeAt : PrimedAt;

                List<Enemy> near = AreaHits.Rent();
                EnemyRegistry.Query(c, ChainRange, near);
                int sent = 0;
                for (int i = 0; i < near.Count; i++)
                {
                    if (sent >= Arcs) break;
                    Enemy o = near[i];
                    // Skips the bursting enemy itself. At most Arcs (2) neighbours are reached per
                    // burst, in query order rather than by distance.
                    if (o == e || !o.IsAlive || o.Infestation < floor) continue;
                    sent++;
                    // The arc is the read that this is the beetles talking to each other: without it, it looks
                    // like the shock spread, and the shock is the part that is already shared with the gun.
                    ZapArc.Play(c, o.Position, kit.ChainColor, 0.25f, kit.ChainWidth);
                    if (Stage >= 3) Remember(o);
                    // Sends a full dose of 1 to each arced neighbour.
                    kit.Infest(o, 1);
                }
                AreaHits.Return(near);
            }
        }

        /// <summary>
        /// The mandibles keep on biting: every bite infests, from stage two a bleeding bug carried past the line
        /// bursts for free, and from stage three a burst near the player draws a leaping bite onto the spot.
        /// </summary>
        sealed class Mandibles : Fusion
        {
            public const float Dose = 0.1f;
            public const float FreeBurstAt = 0.8f;
            public const float ShellScale = 1.5f;
            public const float ShellEvery = 0.4f;
            public const float ShellReach = 3f;

            public const float LeapWidth = 0.6f;
            public const float LeapShare = 0.4f;

            ExterminatorKit kit;
            float shellReady;
            System.Action<Enemy, Vector3, float, bool> onBurst;

            protected override void OnBind()
            {
                kit = ExterminatorFusions.KitOf(Host);
                onBurst = OnBurst;
                if (kit != null) kit.Bursting += onBurst;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Bursting -= onBurst;
                Off();
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0) Off();
            }

            void Off()
            {
                if (kit != null) kit.BeetleLevel = 0;
                MandibleSkin.Tier = 0;
            }

            public override void ApplyMods()
            {
                // One target and a longer wind-up, so they land on something instead of smearing across the
                // whole crowd every lap.
                WeaponMods.AddCount(Element.Steel, -1);
                // Together these leave the steel weapon with one less target and double the time
                // between hits.
                WeaponMods.MulHitInterval(Element.Steel, 2f);
                if (Blades != null) Blades.SkinOverride = BladeSkin.Mandible;
            }

            public override void OnTick(float dt)
            {
                // Biting grows the mandibles, so the carapace climbs with what the gun actually does.
                if (Blades == null) return;
                int tier = PestLooks.Tier(Blades.Level);
                // Before stage three, bursts do not check Blades at all, so a missing weapon is
                // only a problem from stage three on.
                Blades.SkinTier = tier;    // the live gun behind the orbit, so its own bolts read the carapace too
                MandibleSkin.Tier = tier;
                if (kit != null) kit.BeetleLevel = Blades.Level;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Blades || kit == null || !e.IsAlive) return;
                kit.Infest(e, Dose);
                // Only a bleeding bug can pop, and only once the swarm has carried it over the line.
                if (Stage >= 2 && e.IsBleeding && e.Infestation >= FreeBurstAt) kit.Detonate(e);
            }

            void OnBurst(Enemy e, Vector3 c, float r, bool fire)
            {
                // Leaping bites are rate-limited to one every 0.4 s. They only trigger for bursts
                // within the blade radius plus 3 of the player.
                if (Stage < 3 || Blades == null || Time.time < shellReady) return;
                if (!PlayerNear(c, Blades.CurrentRadius + ShellReach)) return;
                shellReady = Time.time + ShellEvery;

                // The bite area is half again the burst radius. For example, a burst of radius 2
                // gives a bite of radius 3.
                float area = r * ShellScale;
                kit.SicEm(c);

                // The hit is the mandible strike where the leap lands; if the blades cannot leap, the bite lands
                // on the spot at once.
                System.Action<Vector3> bite = at =>
                {
                    AreaHits.Damage(Stats, at, area, Blades.CurrentDamage, 5f,
                        null, false, EquipmentDamage.Other, null, Element.Steel, CarrierType.None);
                    if (kit != null) kit.BiteLooks(at, area);
                };
                // If the leap cannot start, the bite lands on the burst spot straight away, so the
                // burst never goes unanswered.
                if (!Blades.Fling(c, LeapWidth, 0.4f, true, LeapWidth, bite, -1, LeapWidth)) bite(c);
            }
        }

        // ---- Perks. ----

        sealed class PilotZap : PerkCell
        {
            /// <summary>Gas clouds scale with infestation and hurt the player too.</summary>
            public override void ApplyMods()
            {
                GasCloud.ScalesWithInfestation = true;
                GasCloud.HurtsPlayer = true;
            }
        }

        sealed class ContagiousBolt : PerkCell
        {
            /// <summary>
            /// Bursts spread fire, and the gas they leave hurts the player too.
            /// </summary>
            public override void ApplyMods()
            {
                ExterminatorKit kit = KitOf(Host);
                if (kit != null) kit.BurstsSpreadFire = true;
                GasCloud.HurtsPlayer = true;
            }
        }

        sealed class PotentAura : PerkCell
        {
            public const float Trickle = 0.04f;

            /// <summary>
            /// The aura pays for the formula with some of its holy damage, and each of its hits infests a little.
            /// </summary>
            public const float AuraCost = 0.85f;

            /// <summary>
            /// Holy damage is multiplied by 0.85, a 15% cut.
            /// </summary>
            public override void ApplyMods() => WeaponMods.MulDamage(Element.Holy, AuraCost);

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Aura || !e.IsAlive) return;
                ExterminatorKit kit = KitOf(Host);
                if (kit != null) kit.Infest(e, Trickle);
            }
        }

        sealed class InsideZap : PerkCell
        {
            public const float ArcRange = 4f;

            /// <summary>
            /// Tossing the pest costs the bugs some of their damage, and the return arc pays some of that back.
            /// </summary>
            public const float DiveTax = 0.8f;

            ExterminatorKit kit;
            System.Action<Vector3> onReturn;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onReturn = OnReturn;
                if (kit != null) kit.BugReturned += onReturn;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.BugReturned -= onReturn;
            }

            public override void ApplyMods()
            {
                // Multiplied in on every ApplyMods call. If the kit does not reset BugDamageScale
                // between calls, the 0.8 tax compounds.
                if (kit != null) kit.BugDamageScale *= DiveTax;
            }

            void OnReturn(Vector3 at)
            {
                if (Stage <= 0 || kit == null) return;
                Enemy next = AreaHits.Nearest(at, ArcRange);
                if (next == null) return;

                // The whole scatter lands as one hit rather than one per slot, so the arc is one strike.
                ZapArc.Play(at, next.Position, StatusTuning.ShockColor, 0.2f, 0.05f);
                // Rolled like any other hit, so crit and lifesteal carry.
                float damage = kit.PlayerStats.RollDamage(kit.BugDamage, out bool crit);
                // Shock/summon element context is held only for this one Deal call and restored
                // when the using block ends.
                using (ElementContext.Saved e = ElementContext.Set(Element.Shock, CarrierType.Summon))
                    EquipmentCombat.Deal(next, damage, crit, Vector3.zero, EquipmentDamage.Summon);
            }
        }
    }
}
