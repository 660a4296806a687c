/*
 * Registers the Birthday Clown's four weapon fusions and five perk cells into a caller-supplied
 * interaction list, and holds the behaviour behind each. The four weapon fusions share PopFusion,
 * which subscribes to the kit's PoppedAt event on bind and forwards a pop only while the stage is
 * above zero; each fusion also reacts to its weapon's hits, fires and ticks. Several of them copy
 * their weapon's level into the signature PartyFavorsWeapon every tick and zero it on unbind or
 * when the stage falls to zero. Work that must wait is queued through FusionHost.Defer behind a
 * bool flag, so at most one call of each kind is pending. PartyBolt finds the Hindenburg fusion on
 * the same host at bind time and feeds it a finale bonus.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The Birthday Clown's fusion cards and perk cells.
    public static class ClownFusions
    {
        const string Id = "clown";

        /// <summary>
        /// Appends nine interactions to the list without clearing it: four weapon fusions made by
        /// FusionCatalog.Make, then five perk cells made by FusionCatalog.Cell, each keyed by a
        /// short id.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            // Weapon fusions, all driven by the kit's pop event.
            into.Add(FusionCatalog.Make(new HydrogenHindenburg(), Id, "Hydrogen Hindenburg",
                typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new BirthdayBlessing(), Id, "Birthday Blessing",
                typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new StaticCling(), Id, "Static Cling",
                typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new PinCushions(), Id, "Pin Cushions",
                typeof(OrbitWeapon), 3));

            // Perk cells: one of the Clown's perks paired with a weapon.
            into.Add(FusionCatalog.Cell<HeliumBolt>(new HeliumBolt(), "helium", "Helium Overload + Fire Bolt",
                typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<PartyBolt>(new PartyBolt(), "party", "Party Supply Store + Fire Bolt",
                typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<FuseAura>(new FuseAura(), "fuse", "Long Fuse + Holy Aura",
                typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<RibbonZap>(new RibbonZap(), "ribbon", "Twisted Ribbon + Lightning",
                typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<AnimalZap>(new AnimalZap(), "animal", "Party Animal + Lightning",
                typeof(LightningWeapon), CellRequirement.None));
        }

        /// <summary>
        /// A plain as-cast, so a host whose kit is some other type yields null; every caller checks
        /// for null before using the result.
        /// </summary>
        static BirthdayClownKit KitOf(FusionHost h)
        {
            return h.Kit as BirthdayClownKit;
        }

        /// <summary>
        /// Squared distance on the ground plane, ignoring height, so callers compare it against
        /// range * range with no square root. Example: (0,5,0) to (3,0,4) gives 9 + 16 = 25, inside
        /// a range of 5.
        /// </summary>
        static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Linear scan of the kit's attached balloons. It returns the first one that is tied and
        /// whose host is valid and is this enemy, or null when the enemy carries none.
        /// </summary>
        static ClownBalloon TiedOn(BirthdayClownKit kit, Enemy e)
        {
            var all = kit.Attached;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].IsTied && all[i].Host.Valid && all[i].Host.Enemy == e)
                    return all[i];
            }
            return null;
        }

        // Fusions that listen to the kit's pop event.
        abstract class PopFusion : Fusion
        {
            /// <summary>
            /// Set on bind. OnPop only runs through the subscription, which exists only when this
            /// is non-null, so pop handlers can dereference Kit without a check.
            /// </summary>
            protected BirthdayClownKit Kit;
            /// <summary>
            /// The wrapper is kept in a field so the very same delegate instance can be removed
            /// from PoppedAt on unbind.
            /// </summary>
            System.Action<ClownBalloon, Vector3, float, bool> onPop;

            protected override void OnBind()
            {
                Kit = ClownFusions.KitOf(Host);
                // The Stage check sits inside the wrapper, so pops arriving while the fusion is at
                // stage zero are dropped without unsubscribing.
                onPop = (b, at, s, mine) => { if (Stage > 0) OnPop(b, at, s, mine); };
                if (Kit != null) Kit.PoppedAt += onPop;
            }

            public override void OnUnbind()
            {
                if (Kit != null) Kit.PoppedAt -= onPop;
            }

            protected virtual void OnPop(ClownBalloon b, Vector3 at, float strength, bool mine) { }
        }

        // Bolt hits on a tied balloon pop it and ignite the area. Hydrogen balloons bank a firework
        // volley for the Bolt. Stage 2 — your mine pops ignite and chain to nearby mines, and mines
        // hurt the player. Stage 3 — now and then a finale cascades through a wider range.
        sealed class HydrogenHindenburg : PopFusion
        {
            /// <summary>
            /// ChainRange is compared squared against FlatSqr, so mines within 3 units on the
            /// ground plane are queued for a normal chain.
            /// </summary>
            public const float ChainRange = 3f;
            public const float ChainDelay = 0.15f;
            public const float FinaleRange = 8f;
            public const float FinaleStep = 0.08f;
            public const float FinaleEvery = 6f; // stage-3 finale cooldown
            public const int MaxQueued = 40; // a fifty-balloon screen can't all queue
            public const int Bank = 2;
            public const int MaxShows = 4; // shows kept per launch

            /// <summary>
            /// Time.time at which the next stage-3 finale may fire; each finale pushes it
            /// FinaleEvery seconds ahead.
            /// </summary>
            float finaleReady;
            public float FinaleBonus; // set by PartyBolt: extra finale range per rank
            PartyFavorsWeapon favors;
            /// <summary>
            /// Spends one banked charge, and only when the fusion is staged and the Bolt exists; it
            /// is handed to the favours weapon as its LightFuse hook.
            /// </summary>
            System.Func<bool> lightFuse;
            System.Action launch;
            System.Action fallback;
            /// <summary>
            /// These flags keep at most one Launch and one Fallback deferred at any time; each
            /// callback clears its own flag first.
            /// </summary>
            bool launchQueued;
            bool fallbackQueued;

            /// <summary>
            /// Pending mine pops, each stamped with the mine's serial at queue time and the
            /// Time.time when it is due.
            /// </summary>
            readonly List<Queued> queue = new List<Queued>(MaxQueued);
            readonly FusionFuse fuse = new FusionFuse(Bank);
            readonly List<Show> shows = new List<Show>(MaxShows); // deferred launch payloads
            struct Queued { public ClownBalloon B; public int Serial; public float At; }
            struct Show { public Vector3 At; public Color Color; }

            protected override void OnBind()
            {
                base.OnBind();
                // Created once per bind, so OnUnbind can compare the favours hook against this
                // exact instance.
                lightFuse = () => Stage > 0 && Bolt != null && fuse.Spend();
                launch = Launch;
                fallback = Fallback;
                favors = Host.Signature as PartyFavorsWeapon;
                if (favors != null) favors.LightFuse = lightFuse;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                // Only clear our own hook.
                if (favors == null) return;
                // Another interaction may have replaced LightFuse since bind; it is nulled only if
                // it still holds this fusion's delegate.
                if (favors.LightFuse == lightFuse) favors.LightFuse = null;
                favors.FireLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                // Only a drop to stage zero resets anything: banked charges and unfired shows are
                // discarded, and the favours fire level goes back to zero.
                if (stage > 0) return;
                fuse.Clear();
                shows.Clear();
                if (favors != null) favors.FireLevel = 0;
            }

            public override void ApplyMods()
            {
                if (Kit != null && Stage >= 2) Kit.MinesHurtPlayer = true;
            }

            // One timed salvo of the banked shows.
            void Launch()
            {
                launchQueued = false;
                // Conditions may have changed between deferral and this call, so it checks again;
                // with no Bolt the banked shows are thrown away rather than carried over.
                if (Stage <= 0 || Bolt == null) { shows.Clear(); return; }
                foreach (var s in shows)
                {
                    Bolt.TintOverride = s.Color;
                    // FireVolleyFrom reports whether a volley went out; sparks and sound play only
                    // for shows that actually fired.
                    if (Bolt.FireVolleyFrom(s.At, 1f)) // one salvo per group, fanned to the level
                    {
                        Fx.Burst(FxKind.Spark, s.At, s.Color, 16, 6f, 0.12f, 0.5f, 0.2f);
                        Fx.Burst(FxKind.Spark, s.At, Color.white, 6, 7f, FinaleStep, 0.35f, 0.1f);
                        Sfx.Play(SfxId.FireballBoom, 0.25f, 1.8f, 0.06f);
                    }
                }
                shows.Clear();
            }

            // Bank overfull: fire one volley from the balloon bunch.
            void Fallback()
            {
                fallbackQueued = false;
                // Runs only while the bank holds more than its maximum. One volley goes out from
                // the rig's "Bunch" point, or the player's position without a rig, lowered 0.3,
                // and one charge is spent only if it fired.
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max) return;
                var rig = Kit != null ? Kit.ModelRig : null;
                Vector3 at = rig != null ? rig.PointPosition("Bunch") : Player.Position;
                if (Bolt.FireVolleyFrom(at - Vector3.up * 0.3f, 1f)) fuse.Spend();
            }

            public override void OnTick(float dt)
            {
                // Fire is silenced every tick while bound, and the favours fire level tracks the
                // Bolt's level, zero without a Bolt.
                WeaponMods.Silence(Element.Fire);
                if (favors != null) favors.FireLevel = Bolt != null ? Bolt.Level : 0;
                // When the bank's Tick returns true, one Fallback is deferred, unless one is
                // already pending.
                if (Bolt != null && fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
                // Due chain pops are processed every tick, whatever the stage.
                Chain();
            }

            // A Bolt hit on an enemy carrying a balloon pops it and ignites everything around.
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // Only Bolt hits count, and only on an enemy that carries a tied balloon.
                if (w != Bolt || Kit == null) return;
                var b = TiedOn(Kit, e);
                if (b == null) return;
                var pos = b.transform.position;
                Fx.Burst(FxKind.Spark, pos, StatusTuning.BurnColor, 12, 7f, ChainDelay, 0.5f, 0.2f);
                Fx.Burst(FxKind.Spark, pos, b.Color, 10, 6f, 0.12f, 0.5f, 0.2f);
                b.Pop(1f, false);
                // The burn radius here uses the plain pop radius times its scale, without the mine
                // multiplier that mine pops get in OnPop.
                IgniteAround(pos, Kit.PopRadius * Kit.PopRadiusScale, Kit.PopDamage);
            }

            protected override void OnPop(ClownBalloon b, Vector3 at, float strength, bool mine)
            {
                // Every hydrogen pop uses up its hydrogen, but only the first MaxShows (4) per
                // batch become shows. Later ones in the same batch add nothing to the salvo.
                if (b.Hydrogen)
                {
                    b.SpendHydrogen();
                    if (shows.Count < MaxShows) shows.Add(new Show { At = at, Color = b.Color });
                    // One launch per batch.
                    if (!launchQueued) { launchQueued = true; FusionHost.Defer(launch); }
                }
                // Everything below needs stage 2 and a mine pop from the player's own mines.
                if (Stage < 2 || !mine) return;
                IgniteAround(at, Kit.PopRadius * Kit.PopRadiusScale * Kit.MinePopRadiusScale, Kit.PopDamage);
                // Chained mines are marked Fused when queued, so a mine popped by a chain can
                // never start a finale; only a fresh mine pop at stage 3 with the 6-second
                // cooldown over can.
                bool finale = Stage >= 3 && !b.Fused && Time.time >= finaleReady;
                if (finale)
                {
                    finaleReady = Time.time + FinaleEvery;
                    DamagePopups.Spawn(at + Vector3.up * 1.5f, "FINALE!", StatusTuning.BurnColor, 1.4f);
                }
                // Queue nearby mines: a slow chain, or a quick cascade for a finale.
                QueueAround(at, finale ? FinaleRange + FinaleBonus : ChainRange, finale ? FinaleStep : ChainDelay, finale);
            }

            /// <summary>
            /// Rents a shared scratch list from AreaHits, fills it from EnemyRegistry and returns
            /// it after use. Only living enemies are set alight, with the given power and 3f as the
            /// second argument.
            /// </summary>
            static void IgniteAround(Vector3 at, float radius, float power)
            {
                // No allocation per pop — scratch-list rule.
                var hits = AreaHits.Rent();
                EnemyRegistry.Query(at, radius, hits, true);
                foreach (var e in hits)
                    if (e.IsAlive) e.Ignite(power, 3f);
                AreaHits.Return(hits);
            }

            /// <summary>
            /// Marks each unfused mine within range as Fused and queues it. With sequence false
            /// every mine is due at now + step (0.15 s for a chain). With sequence true the delays
            /// stagger, so a finale with step 0.08 queues mines at +0.08, +0.16, +0.24 and so on.
            /// Queuing stops once the queue holds MaxQueued (40).
            /// </summary>
            void QueueAround(Vector3 at, float range, float step, bool sequence)
            {
                var all = Kit.Mines;
                float t = step;
                for (int i = 0; i < all.Count && queue.Count < MaxQueued; i++)
                {
                    var m = all[i];
                    if (m.Fused) continue;
                    if (FlatSqr(m.Anchor, at) > range * range) continue;
                    m.Fused = true;
                    queue.Add(new Queued { B = m, Serial = m.Serial, At = Time.time + (sequence ? t : step) });
                    if (sequence) t += step;
                }
            }

            void Chain()
            {
                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                // Entries not yet due stay in place.
                for (int i = queue.Count - 1; i >= 0; i--)
                {
                    var q = queue[i];
                    if (Time.time < q.At) continue;
                    queue.RemoveAt(i);
                    // Serial guard: the pooled mine's reuse would otherwise eat another balloon's pop.
                    if (q.B != null && q.B.Serial == q.Serial && q.B.IsMine && q.B.isActiveAndEnabled)
                        q.B.Pop(1f, false);
                }
            }
        }

        // Aura damage is scaled down; your own pops inside the aura heal you, and mines inside it
        // orbit its centre and follow it. Stage 2 — mines inside age slower. Stage 3 — mine pops
        // reach further.
        sealed class BirthdayBlessing : PopFusion
        {
            /// <summary>
            /// The Holy damage multiplier applied on every ApplyMods: 0.75 leaves three quarters of
            /// the aura's damage.
            /// </summary>
            public const float AuraDamage = 0.75f;
            public const float OrbitSpeed = 45f; // degrees per second around the aura's centre
            /// <summary>
            /// The fraction of max health healed per qualifying pop: with 200 max health each pop
            /// heals 3.
            /// </summary>
            public const float HealShare = 0.015f;
            public const float LongerInside = 0.5f;
            public const float Inflate = 1.4f;

            /// <summary>
            /// The aura centre from the previous tick. hasCenter stops the first tick from treating
            /// the jump from Vector3.zero as movement.
            /// </summary>
            Vector3 lastCenter;
            bool hasCenter;
            PartyFavorsWeapon favors;

            protected override void OnBind()
            {
                base.OnBind();
                favors = Host.Signature as PartyFavorsWeapon;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (favors != null) favors.HolyLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                // Only a drop to stage zero clears the favours holy level; higher stage changes
                // leave it for OnTick to refresh.
                if (stage <= 0 && favors != null) favors.HolyLevel = 0;
            }

            // Stage 3's inflation is a mod scalar, not a knob on the base — ApplyMods is a full reset.
            public override void ApplyMods()
            {
                WeaponMods.MulDamage(Element.Holy, AuraDamage);
                if (Kit != null && Stage >= 3) Kit.MinePopRadiusScale *= Inflate;
                if (Aura != null) Aura.TintOverride = BirthdayClownKit.Magenta;
            }

            // Four puffs of balloon-coloured confetti per aura pulse.
            public override void OnWeaponFire(Weapon w)
            {
                if (w != Aura) return;
                var colors = BirthdayClownKit.BalloonColors;
                var c = Aura.Center;
                float r = Aura.CurrentRadius;
                // Four random points within the aura's current radius, each 0.6 below the centre,
                // get a two-particle debris puff in a random balloon colour.
                for (int i = 0; i < 4; i++) {
                    var d = Random.insideUnitCircle * r;
                    Fx.Burst(FxKind.Debris, c + new Vector3(d.x, -0.6f, d.y),
                        colors[Random.Range(0, colors.Length)], 2, 2.5f, 0.07f, 0.7f, 0.2f);
                }
            }

            protected override void OnPop(ClownBalloon b, Vector3 at, float strength, bool mine)
            {
                // Only pops of the player's own mines count, and only when the aura covers the pop
                // point.
                if (mine && Aura != null && Aura.Covers(at))
                    Player.Health.Heal(Player.Health.Max * HealShare, false, true);
            }

            public override void OnTick(float dt)
            {
                if (favors != null) favors.HolyLevel = Aura != null ? Aura.Level : 0;
                if (Aura == null || Kit == null) return;
                var center = Aura.Center;
                // The horizontal distance the aura moved since last tick. Adding it to each
                // covered anchor carries the mines with the aura, on top of the orbit.
                Vector3 follow = hasCenter ? center - lastCenter : Vector3.zero;
                follow.y = 0;
                lastCenter = center;
                hasCenter = true;
                // The orbit step for this tick: at 45 degrees per second and dt = 0.02 the mines
                // turn 0.9 degrees about the centre.
                var spin = Quaternion.Euler(0f, OrbitSpeed * dt, 0f);
                var all = Kit.Mines;
                for (int i = 0; i < all.Count; i++)
                {
                    var b = all[i];
                    var a = b.Anchor;
                    // Coverage is tested on the anchor before it moves. A mine pushed outside by
                    // this tick's rotation is simply skipped on the next tick.
                    if (!Aura.Covers(a)) continue;
                    var rel = a - center;
                    rel.y = 0;
                    // Only the flat offset is rotated; the anchor keeps its own height.
                    var next = center + spin * rel;
                    next.y = a.y;
                    b.MoveAnchor(next + follow); // mines move along with the aura
                    if (Stage >= 2) b.SetAging(LongerInside);
                }
            }
        }

        // Lightning volleys arc out from the nearest balloon and charge it; hits charge balloons
        // near the target. Stage 2 — charged mines in range are linked by shock lines. Stage 3 —
        // longer, wider links. A charged balloon's pop arcs to a couple of enemies nearby.
        sealed class StaticCling : PopFusion
        {
            /// <summary>
            /// ChargeNear is documented as 2, but OnWeaponHit compares against the literal 4f, the
            /// square of 2.
            /// </summary>
            public const float ChargeNear = 2f;
            public const float ArcRange = 6f;
            public const float ArcShare = 0.5f;
            public const int Arcs = 2;

            /// <summary>
            /// Link pairs, by stage: at stage 2, mines up to 3 apart with a 0.6-wide line; at stage
            /// 3, up to 6 apart with a 1.2-wide line.
            /// </summary>
            public const float LinkRange = 3f, FenceRange = 6f, LinkWidth = 0.6f, FenceWidth = 1.2f;
            public const float LinkShare = 0.35f;
            public const int MaxLinks = 12;
            /// <summary>
            /// The nearest-balloon search in BalloonFor starts at 10 squared, so balloons 10 or
            /// more away are never picked as an arc origin.
            /// </summary>
            public const float OriginRange = 10f;
            public const int Bank = 2;

            /// <summary>
            /// Bound once in OnBind so ArcStorm and Defer get the same delegate instance every
            /// time, with no new allocation per tick.
            /// </summary>
            System.Func<Vector3, Vector3> balloonFor;
            System.Action volley;
            bool volleyQueued;
            PartyFavorsWeapon favors;

            protected override void OnBind()
            {
                base.OnBind();
                balloonFor = BalloonFor;
                volley = Volley;
                favors = Host.Signature as PartyFavorsWeapon;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (favors != null) favors.ZapLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                // As with the other fusions, only stage zero discards the banked charges and
                // zeroes the favours zap level.
                if (stage > 0) return;
                fuse.Clear();
                if (favors != null) favors.ZapLevel = 0;
            }

            public override void ApplyMods()
            {
                if (Zap != null) Zap.TintOverride = BirthdayClownKit.Magenta;
            }

            public override void OnTick(float dt)
            {
                // Shock is silenced every tick while bound, and ZapLevel mirrors the lightning
                // weapon's level.
                WeaponMods.Silence(Element.Shock);
                if (favors != null) favors.ZapLevel = Zap != null ? Zap.Level : 0;
                if (Zap == null) return;
                // The bank is ticked against the weapon's own volley interval.
                fuse.Tick(dt, Zap.VolleyInterval);
                // Deferred so the volley runs after the weapon's own tick.
                if (fuse.Ready && !volleyQueued) { volleyQueued = true; FusionHost.Defer(volley); }
            }

            void Volley()
            {
                volleyQueued = false;
                // Stage, weapon and bank are checked again, since they can change before the
                // deferred call runs.
                if (Stage <= 0 || Zap == null || !fuse.Ready) return;
                // A volley that found nothing spends nothing.
                if (!Zap.ArcStorm(balloonFor, Player.Position, 1f)) return;
                fuse.Spend();
                Zap.ReportFired();
            }

            /// <summary>
            /// Finds the nearest active balloon to the point, attached ones first and then mines.
            /// It charges that balloon and returns a spot 0.2 above it. With none inside
            /// OriginRange, it returns the rig's "Bunch" point, or 1 above the player without a
            /// rig, and charges nothing.
            /// </summary>
            Vector3 BalloonFor(Vector3 at)
            {
                ClownBalloon best = null;
                float bestSqr = OriginRange * OriginRange;
                if (Kit != null)
                {
                    var attached = Kit.Attached;
                    for (int i = 0; i < attached.Count; i++) Consider(attached[i], at, ref best, ref bestSqr);
                    var mines = Kit.Mines;
                    for (int i = 0; i < mines.Count; i++) Consider(mines[i], at, ref best, ref bestSqr);
                }
                if (best == null)
                {
                    var rig = Kit != null ? Kit.ModelRig : null;
                    return rig != null ? rig.PointPosition("Bunch") : Player.Position + Vector3.up;
                }
                best.Charged = true;
                var p = best.transform.position + Vector3.up * 0.2f;
                Fx.Burst(FxKind.Spark, p, BirthdayClownKit.Magenta, 5, 2.5f, 0.07f, 0.25f, 0.1f);
                return p;
            }

            static void Consider(ClownBalloon b, Vector3 at, ref ClownBalloon best, ref float bestSqr)
            {
                if (b == null || !b.isActiveAndEnabled) return;
                float sqr = (b.transform.position - at).sqrMagnitude;
                // A strict comparison, so on a tie the balloon seen first keeps the place.
                if (sqr >= bestSqr) return;
                best = b;
                bestSqr = sqr;
            }

            // A hit charges the target's balloon and every mine within 2m of it.
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // Only lightning hits count. The enemy's own tied balloon is charged, then every
                // uncharged mine whose anchor lies under 2 units away on the ground plane (4 = 2
                // squared).
                if (w != Zap || Kit == null) return;
                var tied = TiedOn(Kit, e);
                if (tied != null) tied.Charged = true;
                var mines = Kit.Mines;
                for (int i = 0; i < mines.Count; i++)
                    if (!mines[i].Charged && FlatSqr(mines[i].Anchor, e.Position) < 4f) mines[i].Charged = true;
            }

            public override void OnWeaponFire(Weapon w)
            {
                if (w != Zap || Kit == null) return;
                // Each lightning fire re-arms the one-shot pop arc in OnPop, so charged pops arc
                // at most once per fire.
                arcReady = true;
                if (Stage < 2) return;
                float range = Stage >= 3 ? FenceRange : LinkRange;
                float width = Stage >= 3 ? FenceWidth : LinkWidth;
                // Link damage is a fixed share of pop damage: with PopDamage 20, each link deals
                // 7.
                float dmg = Kit.PopDamage * LinkShare;
                var mines = Kit.Mines;
                // The count is shared by both loops, so at most MaxLinks (12) lines are drawn per
                // fire whatever the stage.
                for (int i = 0, count = 0; i < mines.Count && count < MaxLinks; i++)
                {
                    if (!mines[i].Charged) continue;
                    for (int j = i + 1; j < mines.Count && count < MaxLinks; j++)
                    {
                        if (!mines[j].Charged) continue;
                        if (FlatSqr(mines[i].Anchor, mines[j].Anchor) > range * range) continue;
                        count++;
                        var pa = mines[i].transform.position;
                        var pb = mines[j].transform.position;
                        ZapArc.Play(pa, pb, StatusTuning.ShockColor, 0.25f, Stage >= 3 ? 0.1f : 0.06f);
                        FusionUtil.LineHit(Stats, mines[i].Anchor, mines[j].Anchor, width, dmg,
                            Element.Shock, CarrierType.Mine);
                        if (Stage < 3) break; // stage 2 wires just enough — one link per balloon
                    }
                }
            }

            bool arcReady = true;
            readonly FusionFuse fuse = new FusionFuse(Bank);

            /// <summary>
            /// Fires only for a charged balloon and only while armed, then disarms until the next
            /// lightning fire.
            /// </summary>
            protected override void OnPop(ClownBalloon b, Vector3 at, float strength, bool mine)
            {
                if (!b.Charged || !arcReady) return;
                arcReady = false;
                var hits = AreaHits.Rent();
                EnemyRegistry.Query(at, ArcRange, hits, true);
                int taken = 0;
                // Example: PopDamage 20 at strength 1 gives 20 × 1 × 0.5 = 10 per arc.
                float dmg = Kit.PopDamage * strength * ArcShare;
                // The Shock element and Mine carrier are set for the span of the using block, so
                // the damage dealt inside it carries them.
                using (ElementContext.Saved _ = ElementContext.Set(Element.Shock, CarrierType.Mine))
                {
                    foreach (var e in hits)
                    {
                        // Takes the first two living enemies in the order the query returned them,
                        // not the nearest two.
                        if (taken >= Arcs) break;
                        if (!e.IsAlive) continue;
                        taken++;
                        ZapArc.Play(at, e.Position, StatusTuning.ShockColor, 0.22f, 0.07f);
                        EquipmentCombat.Deal(e, dmg, false, Vector3.zero, EquipmentDamage.Other);
                    }
                }
                AreaHits.Return(hits);
            }
        }

        // Blade hits pop the target's balloon and the blades wear the pin skin. Stage 2 — any pop
        // speeds the blades up for a while. Stage 3 — pops also throw shards outward.
        sealed class PinCushions : PopFusion
        {
            /// <summary>
            /// SpinUp does two jobs: it is the Steel speed multiplier while spun up, and the
            /// downward offset of the shard origin.
            /// </summary>
            public const float SpinUp = 1.2f;
            public const float SpinSeconds = 2f;
            public const float ShardLength = 3f, ShardWidth = 0.4f;
            public const float ShardShare = 0.5f;
            public const float ShardEvery = 0.25f;
            public const int Shards = 4;

            float spinUntil;
            float shardReady;
            PartyFavorsWeapon favors;

            protected override void OnBind()
            {
                base.OnBind();
                favors = Host.Signature as PartyFavorsWeapon;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (favors != null) favors.PinLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && favors != null) favors.PinLevel = 0;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // A blade hit pops the target's tied balloon at full strength; enemies without one
                // are ignored.
                if (w != Blades || Kit == null) return;
                var b = TiedOn(Kit, e);
                if (b != null) b.Pop(1f, false);
            }

            protected override void OnPop(ClownBalloon b, Vector3 at, float strength, bool mine)
            {
                // Each pop at stage 2 or higher restarts the 2-second window, so steady pops keep
                // the blades sped up.
                if (Stage >= 2) spinUntil = Time.time + SpinSeconds;
                if (Stage < 3 || Blades == null || Time.time < shardReady) return;
                // Shard bursts are limited to one per 0.25 seconds however many pops land.
                shardReady = Time.time + ShardEvery;
                float turn = Random.value * 360f;
                var from = at + Vector3.down * SpinUp;
                for (int i = 0; i < Shards; i++)
                {
                    // Four rays 90 degrees apart, turned by a random offset so successive bursts
                    // don't line up. Each runs ShardLength (3) out from a point 1.2 below the pop,
                    // dealing half the blades' current damage along a 0.4-wide line.
                    var dir = Quaternion.Euler(0f, turn + i * 360f / Shards, 0f) * Vector3.forward;
                    var outward = from + dir * ShardLength;
                    Fx.Burst(FxKind.Debris, Vector3.Lerp(at, outward, 0.6f), b.Color, 2, 3f, 0.06f, 0.3f, 0.1f);
                    FusionUtil.LineHit(Stats, from, outward, ShardWidth,
                        Blades.CurrentDamage * ShardShare, Element.Steel, CarrierType.None);
                }
            }

            public override void OnTick(float dt)
            {
                if (favors != null) favors.PinLevel = Blades != null ? Blades.Level : 0;
                // The speed boost is applied on each tick that falls within the window.
                if (Time.time < spinUntil) WeaponMods.MulDynamicSpeed(Element.Steel, SpinUp);
            }

            public override void ApplyMods()
            {
                if (Blades != null) Blades.SkinOverride = BladeSkin.Pin;
            }
        }

        // Pops widen and leave burning ground; a pop near the player hurts them.
        sealed class HeliumBolt : PerkCell
        {
            public const float WiderPerRank = 0.1f;
            public const float SelfShare = 0.015f;
            public const float SelfEvery = 1f;
            /// <summary>
            /// HeliumBolt is a PerkCell rather than a PopFusion, so it holds its own kit reference
            /// and pop subscription.
            /// </summary>
            BirthdayClownKit kit;
            System.Action<ClownBalloon, Vector3, float, bool> onPop;
            float selfReady;

            protected override void OnBind()
            {
                kit = ClownFusions.KitOf(Host);
                onPop = (b, at, s, mine) =>
                {
                    if (Stage <= 0) return;
                    // The burn radius includes the mine multiplier only for the player's own
                    // mines: with PopRadius 2, scale 1.2 and mine scale 1.4, a mine burns across
                    // 3.36, any other pop across 2.4.
                    float r = kit.PopRadius * kit.PopRadiusScale * (mine ? kit.MinePopRadiusScale : 1f);
                    StatusSources.IgniteSlimeGround(at + Vector3.down * 1.2f, r);
                    // The player's own boom — rate-limited so the every-pop path can't stack.
                    if (Time.time >= selfReady && PlayerNear(at, r))
                    {
                        selfReady = Time.time + SelfEvery;
                        HurtPlayer(SelfShare);
                    }
                };
                // The handler touches kit without a check; that is sound only because it is
                // subscribed just when kit is non-null.
                if (kit != null) kit.PoppedAt += onPop;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.PoppedAt -= onPop;
            }

            public override void ApplyMods()
            {
                // Widens pops by 10% per stage, multiplied in: stage 3 gives a factor of 1.3.
                if (kit != null) kit.PopRadiusScale *= 1f + WiderPerRank * Stage;
            }
        }

        sealed class PartyBolt : PerkCell
        {
            public const int MinesPerRank = 5;
            public const float FinalePerRank = 2f; // extra finale range for Hydrogen Hindenburg
            public const float SofterPerRank = 0.1f;

            HydrogenHindenburg finale;

            public override void ApplyMods()
            {
                var kit = ClownFusions.KitOf(Host);
                if (kit != null)
                {
                    // Each stage adds five mines to the cap and softens mine damage by 10%,
                    // clamped at 0.3: stage 2 gives +10 mines and ×0.8, while stage 8 would give
                    // 0.2 and is raised to 0.3.
                    kit.MaxMinesBonus += MinesPerRank * Stage;
                    kit.MineDamageScale *= Mathf.Max(0.3f, 1f - SofterPerRank * Stage);
                }
            }

            protected override void OnBind()
            {
                // Scans the host's interactions for a Hindenburg fusion. If there are several, the
                // last one found wins; if there is none, stage changes do nothing.
                var all = Host.All;
                for (int i = 0; i < all.Count; i++)
                    if (all[i] is HydrogenHindenburg hh) finale = hh;
            }

            public override void OnStageChanged(int stage)
            {
                // Sets, rather than adds, the finale bonus: at stage 2 a finale reaches 8 + 4 =
                // 12.
                if (finale != null) finale.FinaleBonus = FinalePerRank * stage;
            }
        }

        sealed class FuseAura : PerkCell
        {
            public const float HealPerSecond = 0.002f;
            public const float Every = 0.5f;
            public const int MaxBalloons = 5;
            float timer;

            public override void OnTick(float dt)
            {
                timer -= dt;
                // With no aura, the timer stays at or below zero, so the check runs again on the
                // very next tick rather than after a full interval.
                if (timer > 0f || Aura == null) return;
                var kit = ClownFusions.KitOf(Host);
                if (kit == null) return;
                timer = Every;
                int inside = 0;
                var all = kit.Attached;
                // Counts tied attached balloons inside the aura, stopping at MaxBalloons (5).
                for (int i = 0; i < all.Count && inside < MaxBalloons; i++)
                    if (all[i].IsTied && Aura.Covers(all[i].transform.position)) inside++;
                // HealPerSecond times Every makes a per-pulse heal. With max health 200, stage 2
                // and three balloons inside: 200 × 0.002 × 2 × 3 × 0.5 = 1.2 every half second,
                // 2.4 per second.
                if (inside > 0) Player.Health.Heal(Player.Health.Max * HealPerSecond * Stage * inside * Every, false, true);
            }
        }

        // Prefers enemies carrying a balloon as strike targets.
        sealed class RibbonZap : PerkCell
        {
            public const float Prefer = 0.7f; // 70% chance to key on a balloon-rig

            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                // About 30% of calls return null at once without looking. Otherwise it returns the
                // first living enemy in the list that carries a tied balloon, or null if none
                // does.
                if (Random.value >= Prefer) return null;
                var kit = ClownFusions.KitOf(Host);
                if (kit == null) return null;
                foreach (var e in inRange)
                    if (e.IsAlive && TiedOn(kit, e) != null) return e;
                return null;
            }
        }

        sealed class AnimalZap : PerkCell
        {
            public const float Every = 0.6f;
            public const float Range = 5f;
            public const float Width = 0.6f;
            public const float SelfWidth = 0.5f;
            public const float SelfShare = 0.015f;
            float timer;

            public override void OnTick(float dt)
            {
                timer -= dt;
                if (timer > 0f) return;
                var kit = ClownFusions.KitOf(Host);
                if (kit == null) return;
                // The timer resets only when a kit exists; without one the check repeats every
                // tick.
                timer = Every;
                var animals = kit.Animals;
                // Damage per pulse is scaled by the pulse length and stage: AnimalDamage 10,
                // damage stat 1.5, stage 2 gives 10 × 1.5 × 0.6 × 2 = 18 per line.
                float dmg = kit.AnimalDamage * Stats.Get(StatType.Damage) * Every * Stage;
                bool selfHurt = false;
                BalloonAnimal prev = null;
                // Animals are linked in list order, each to the previous non-null one, when the
                // two are within 5 on the ground plane. A null entry is skipped without breaking
                // the chain, and a gap of 5 or more drops that one link only.
                for (int i = 0; i < animals.Count; i++)
                {
                    var a = animals[i];
                    if (a == null) continue;
                    if (prev != null && FlatSqr(prev.transform.position, a.transform.position) < Range * Range)
                    {
                        Vector3 pa = prev.transform.position + Vector3.up * 0.5f;
                        Vector3 pb = a.transform.position + Vector3.up * 0.5f;
                        ZapArc.Play(pa, pb, StatusTuning.ShockColor, 0.22f, 0.06f);
                        FusionUtil.LineHit(Stats, pa, pb, Width, dmg, Element.Shock, CarrierType.Summon);
                        // Records only whether any line crossed the player. The player is hurt at
                        // most once per pulse, after the loop, however many lines cross them.
                        if (!selfHurt && FusionUtil.PlayerOnLine(pa, pb, SelfWidth)) selfHurt = true;
                    }
                    prev = a;
                }
                if (selfHurt) HurtPlayer(SelfShare);
            }
        }
    }
}
