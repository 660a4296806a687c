/*
 * Registers the grave digger's four weapon fusions and five perk cells, then defines each one as a
 * nested class. Each fusion derives from GraveFusion, which subscribes to the kit's GraveCharged
 * and GraveFull events on bind and forwards them only while Stage is above zero. Most fusions poll
 * in OnTick and hand their firing to FusionHost.Defer, with a queued flag so that a second request
 * can't be deferred before the first one runs. When a deferred callback runs, it checks stage,
 * weapon and fuse again before acting. Each fusion writes its weapon's level into a kit field
 * (FireLevel, HolyLevel, ZapLevel or SawLevel) every tick, and resets that field to zero when its
 * stage falls to zero or it unbinds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // the grave digger's fusions and fusion perks.
    public static class GraveDiggerFusions
    {
        /// <summary>
        /// kit key passed to every full fusion built through Make; the perk cells registered below
        /// use their own short keys instead.
        /// </summary>
        const string Id = "gravedigger";

        /// <summary>
        /// appends to the caller's list without checking it, so calling this twice registers each
        /// entry twice. Each full fusion is paired with the weapon type it fuses with and a
        /// trailing number.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new Hellmouth(), Id, "Hellmouth",
                typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new HallowedGround(), Id, "Hallowed Ground",
                typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new LightningRods(), Id, "Lightning Rods",
                typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new BoneSaws(), Id, "Bone Saws",
                typeof(OrbitWeapon), 2));

            // perk cells pass a short key, a display name and one weapon type. HallowedGround
            // reads a stage under "plot:aura" and adds 3 units of cathedral range per stage, which
            // matches PlotAura.ReachPerRank.
            into.Add(FusionCatalog.Cell(new DeeperBolt(), "deeper", "Deeper Holes + Fire Bolt",
                typeof(MagicBoltWeapon)));
            into.Add(FusionCatalog.Cell(new PlotAura(), "plot", "Plot Expansion + Holy Aura",
                typeof(AuraWeapon)));
            into.Add(FusionCatalog.Cell(new ArtilleryZap(), "artillery", "Bone Artillery + Lightning",
                typeof(LightningWeapon)));
            into.Add(FusionCatalog.Cell(new OvercrowdedAura(), "overcrowded", "Overcrowded Cemetery + Holy Aura",
                typeof(AuraWeapon)));
            into.Add(FusionCatalog.Cell(new ShovelZap(), "shovel", "Heavier Shovel + Lightning",
                typeof(LightningWeapon)));
        }

        /// <summary>
        /// the as-cast gives null when the host's kit is some other kind, and the code below mostly
        /// treats a null kit as nothing to do.
        /// </summary>
        static GraveDiggerKit KitOf(FusionHost h) => h.Kit as GraveDiggerKit;

        /// <summary>
        /// squared distance on the ground plane, ignoring height, so callers compare it with a
        /// squared radius and skip the square root. For example, (0,5,0) and (3,0,4) give 9 + 16 =
        /// 25, which is inside a range of 5 because 25 &lt;= 25.
        /// </summary>
        static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        // shared base: listens to the kit's grave events while the fusion is bound.
        abstract class GraveFusion : Fusion
        {
            /// <summary>
            /// resolved once in OnBind, and it stays null when the host's kit isn't a grave
            /// digger's.
            /// </summary>
            protected GraveDiggerKit Kit;

            /// <summary>
            /// the wrappers are kept in fields so that OnUnbind removes the same delegate instances
            /// it added; a new lambda there would not unsubscribe anything.
            /// </summary>
            Action<OpenGrave> onCharged, onFull;

            protected override void OnBind()
            {
                Kit = KitOf(Host);
                // the stage check happens when the event fires, so a fusion at stage 0 stays
                // subscribed but does nothing.
                onCharged = g => { if (Stage > 0) OnCharged(g); };
                onFull = g => { if (Stage > 0) OnFull(g); };
                // the wrappers are built before this check, but with no kit nothing is subscribed,
                // and OnUnbind returns early in the same way.
                if (Kit == null) return;
                Kit.GraveCharged += onCharged;
                Kit.GraveFull += onFull;
            }

            public override void OnUnbind()
            {
                // unsubscribes from the kit captured in OnBind, so the handlers come off the same
                // kit they were added to.
                if (Kit == null) return;
                Kit.GraveCharged -= onCharged;
                Kit.GraveFull -= onFull;
            }

            /// <summary>
            /// empty by default; subclasses override only the events they use.
            /// </summary>
            protected virtual void OnCharged(OpenGrave g) { }

            protected virtual void OnFull(OpenGrave g) { }

            /// <summary>
            /// false whenever there is no kit, so grave-based bonuses never apply without one.
            /// </summary>
            protected bool NearAnyGrave(Vector3 p, float range) =>
                Kit != null && Kit.NearestGrave(p, range) != null;
        }

        // =================================================================
        //  HELLMOUTH — Grave Digger x Magic Bolt.
        // =================================================================
        //  charged graves fire the bolt volley instead of you; without charged
        //  graves the shovel's blade spits it. at stage 2 a full grave erupts in a
        //  pillar of fire; at stage 3 three charged graves close together become a volcano.
        sealed class Hellmouth : GraveFusion
        {
            public const float PillarRadius = 2.5f;
            public const float PillarShare = 3f;
            public const float PillarPush = 8f;
            public const float PillarSeconds = 2f;

            /// <summary>
            /// height above the grave's position where bolts spawn and the fire gouts play.
            /// </summary>
            public const float MouthLift = 0.6f;

            /// <summary>
            /// VolcanoCheck is the time between scans for a cluster, and VolcanoEvery is the
            /// cooldown after an eruption.
            /// </summary>
            public const float VolcanoRange = 8f;
            public const float VolcanoRadius = 4f;
            public const float VolcanoSeconds = 4f;
            public const float VolcanoCheck = 2f;
            public const float VolcanoEvery = 6f;
            /// <summary>
            /// caps the mouths list, so at most four graves share one volley.
            /// </summary>
            public const int MaxOrigins = 4;
            public const int VolcanoGraves = 3;

            public const int Bank = 2;

            /// <summary>
            /// one fuse gates all three firing paths (graves, blade, fallback), and each path calls
            /// Spend only after a successful shot.
            /// </summary>
            readonly FusionFuse fuse = new FusionFuse(Bank);
            /// <summary>
            /// -1 means nothing is scheduled; otherwise the value is the Time.time at which the
            /// deferred shot may go.
            /// </summary>
            float belchAt = -1f, spitAt = -1f;
            float checkTimer, volcanoReady;
            /// <summary>
            /// scratch lists reused every call to avoid allocating. ChargedGraves refills mouths,
            /// and Volcano refills cluster.
            /// </summary>
            readonly List<OpenGrave> cluster = new List<OpenGrave>(8), mouths = new List<OpenGrave>(MaxOrigins);

            /// <summary>
            /// zero without a bolt weapon, and this zero is what gets pushed into the kit's
            /// FireLevel.
            /// </summary>
            int FireLevel => Bolt != null ? Bolt.Level : 0;

            /// <summary>
            /// delegates cached once so Defer receives the same instance each time; each queued
            /// flag blocks a second deferral until its callback clears it.
            /// </summary>
            Action fromGraves, fromBlade, fallback;
            bool gravesQueued, bladeQueued, fallbackQueued;
            Vector3 bladeAt;

            protected override void OnBind()
            {
                // runs first so that Kit is set before anything else here.
                base.OnBind();
                fromGraves = FromGraves;
                fromBlade = FromBlade;
                fallback = Fallback;
            }

            public override void OnStageChanged(int stage)
            {
                // dropping to stage 0 empties the banked charge and takes the kit's fire level and
                // any pending belch back to zero.
                if (stage <= 0) { fuse.Clear(); PutOut(); }
            }

            public override void OnUnbind() { base.OnUnbind(); PutOut(); }

            void PutOut()
            {
                if (Kit != null) Kit.FireLevel = 0;
                belchAt = -1f;
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Fire);
                // mirrored every tick, so the kit's fire level follows bolt upgrades without any
                // separate notification.
                if (Kit != null) Kit.FireLevel = FireLevel;

                if (Bolt != null && Kit != null)
                {
                    // this local shadows the field of the same name, which is why the deferral
                    // below uses this.fallback.
                    bool fallback = fuse.Tick(dt, Bolt.VolleyInterval);
                    // the && order matters: ChargedGraves runs only when the fuse is ready and
                    // nothing is queued, and a positive count guarantees that mouths[0] exists for
                    // the flourish target.
                    if (fuse.Ready && !gravesQueued && ChargedGraves() > 0)
                    {
                        // see it start, then feel it: the belch waits for the spade.
                        if (belchAt < 0f)
                            belchAt = Time.time + (AreaHits.Nearest(mouths[0].Position, Bolt.range, null)
                                ? Kit.Flourish(ArmMoves.ShovelCleave, mouths[0].Position) : 0f);
                        // Flourish's return is added as a delay only when an enemy is within bolt
                        // range of the first mouth; otherwise the delay is zero and the volley is
                        // queued on this same tick.
                        if (Time.time >= belchAt) { belchAt = -1f; gravesQueued = true; FusionHost.Defer(fromGraves); }

                    }
                    else
                    {
                        // no charged grave → the volley fires from the player as before.
                        belchAt = -1f;
                        // the player fallback is queued only on ticks when fuse.Tick returned
                        // true, and only if no fallback is already waiting.
                        if (fallback && !fallbackQueued)
                        {
                            fallbackQueued = true;
                            FusionHost.Defer(this.fallback);
                        }
                    }

                    // the blade spit waits for the swing delay set in OnWeaponFire; spitAt >= 0
                    // means a spit is still pending.
                    if (bladeQueued && spitAt >= 0f && Time.time >= spitAt)
                    {
                        spitAt = -1f;
                        FusionHost.Defer(fromBlade);
                    }
                }

                // runs every tick even without a bolt weapon, because eruptions depend only on
                // stage and graves.
                Volcano(dt);
            }

            /// <summary>
            /// scans the graves in list order, keeps the first charged ones up to MaxOrigins, and
            /// returns their count. With six charged graves, mouths holds the first four and the
            /// result is 4.
            /// </summary>
            int ChargedGraves()
            {
                mouths.Clear();
                if (Kit == null) return 0;
                List<OpenGrave> open = Kit.Graves;
                for (int i = 0; i < open.Count && mouths.Count < MaxOrigins; i++)
                    if (open[i] != null && open[i].IsCharged)
                        mouths.Add(open[i]);
                return mouths.Count;
            }

            void FromGraves()
            {
                gravesQueued = false;
                // conditions are checked again because stage, weapon or fuse may have changed
                // between Defer and this call.
                if (Stage <= 0 || Bolt == null || !fuse.Ready) return;

                int n = ChargedGraves();
                if (n == 0) return;

                bool fired = false;
                foreach (OpenGrave on in mouths)
                {
                    Vector3 at = on.Position + Vector3.up * MouthLift;
                    // each mouth fires its share of a volley, 1/n of it; with four mouths each
                    // fires 0.25. Mouths that fail to fire are skipped and are not kindled.
                    if (!Bolt.FireFrom(at, 1f / n)) continue;
                    fired = true;
                    GraveLooks.Gout(at, FireLevel);
                    on.Kindle(false);
                }
                if (!fired) return;

                // the fuse is spent once for the whole spread volley, and only if at least one
                // mouth actually fired.
                fuse.Spend();
                Bolt.ReportFired();
                Sfx.Play(SfxId.FireballBoom, 0.30f, 1.35f, 0.06f);
            }

            public override void OnWeaponFire(Weapon w)
            {
                // only the signature weapon counts, only one blade spit may wait at a time, and it
                // needs a ready fuse.
                if (!ReferenceEquals(w, Signature) || bladeQueued || Bolt == null || !fuse.Ready) return;
                // charged graves take priority, so the blade spits only while no grave is charged.
                if (!(w is SixFeetUnderWeapon blade) || ChargedGraves() > 0) return;

                // position kept as a fallback in case the kit is gone by the time FromBlade runs.
                bladeAt = blade.LastBlade;
                bladeQueued = true;
                // PlaySwing's return is used as the delay before the spit; with no kit the spit
                // goes on the next tick.
                spitAt = Time.time + (Kit != null
                    ? Kit.PlaySwing(ArmMoves.ShovelCleave, Kit.SwingDir, blade.VolleyInterval) : 0f);
            }

            void FromBlade()
            {
                bladeQueued = false;
                if (Stage <= 0 || Bolt == null || !fuse.Ready) return;

                // from where the blade digs now, or where it last cleaved.
                Vector3 at = (Kit != null ? Kit.BladeGround : bladeAt) + Vector3.up * MouthLift;
                // prefers where the blade digs now over the recorded cleave position, and spends
                // the fuse only if the volley fired.
                if (!Bolt.FireVolleyFrom(at, 1f)) return;

                fuse.Spend();
                GraveLooks.Gout(at, FireLevel);
            }

            void Fallback()
            {
                fallbackQueued = false;
                // returns unless the fuse's Banked is above its Max, so this path fires only in
                // that state, and spends only on a successful shot.
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max) return;
                if (Bolt.FireVolleyFrom(Player.Position, 1f))
                    fuse.Spend();
            }

            protected override void OnFull(OpenGrave g)
            {
                // the pillar needs stage 2 or higher; stage 1 keeps only the volley redirection.
                if (Stage < 2) return;

                Vector3 at = g.Position;
                GraveLooks.Pillar(at, PillarRadius, FireLevel);
                // the blaze and the burning zone both use PillarRadius - 1 = 1.5 units, which is
                // smaller than the 2.5-unit damage hit.
                GreaseBlaze.Light(at, PillarRadius - 1f, 2f, FireLevel, 0f, at);
                DamagePopups.Spawn(at + Vector3.up * PillarRadius, "HELLMOUTH!",
                    StatusTuning.BurnColor, 1.2f);

                // the impact deals PillarShare times this power (three times), and the burning
                // zone uses the same power once.
                float pillarPower = LevelPower(12f, 4f);
                AreaHits.Damage(Stats, at, PillarRadius, pillarPower * PillarShare,
                    PillarPush, null, false, EquipmentDamage.Other, null, Element.Fire);
                StatusZone.Spawn(StatusZone.Kind.Fire, at, PillarRadius - 1f, PillarSeconds,
                    StatusKind.Burning, pillarPower, false);
                StatusSources.BurnPickups(at, PillarRadius);

                // a full grave loses 4 of its fill after erupting, except while the kit reports
                // Overcrowded.
                if (!Kit.Overcrowded) g.Drain(4);
            }

            /// <summary>
            /// at stage 3, once off cooldown, graves are scanned every VolcanoCheck seconds. Each
            /// charged grave is tried as an anchor and gathers every charged grave within 8 flat
            /// units, itself included. With charged graves at x=0, 5 and 9, the anchor at 0 gathers
            /// only two (81 &gt; 64), but the anchor at 5 gathers all three, so the volcano centres
            /// at x≈4.67.
            /// </summary>
            void Volcano(float dt)
            {
                if (Stage < 3 || Kit == null || Time.time < volcanoReady) return;

                checkTimer -= dt;
                if (checkTimer > 0f) return;
                checkTimer = VolcanoCheck;

                List<OpenGrave> open = Kit.Graves;
                for (int i = 0; i < open.Count; i++)
                {
                    OpenGrave anchor = open[i];
                    if (anchor == null || !anchor.IsCharged) continue;

                    cluster.Clear();
                    for (int j = 0; j < open.Count; j++)
                    {
                        OpenGrave g = open[j];
                        // distance is compared squared, 8 × 8 = 64, against FlatSqr.
                        if (g != null && g.IsCharged && FlatSqr(anchor.Position, g.Position) < 8f * 8f) // 8u, squared once
                            cluster.Add(g);
                    }
                    if (cluster.Count < VolcanoGraves) continue;

                    Vector3 center = Vector3.zero;
                    // every grave in the cluster is drained by 8 while the centre is summed, so
                    // the same graves can't form a cluster again straight away.
                    foreach (OpenGrave g in cluster) { center += g.Position; g.Drain(8); }
                    center /= cluster.Count;

                    // at most one volcano per scan: the return below stops the scan, and the
                    // cooldown then holds off the next one for six seconds.
                    volcanoReady = Time.time + VolcanoEvery;
                    GraveLooks.Volcano(center, VolcanoRadius, VolcanoSeconds, FireLevel, cluster);
                    DamagePopups.Spawn(center + Vector3.up * PillarRadius, "VOLCANO!",
                        StatusTuning.BurnColor, 1.5f);

                    float power = LevelPower(20f, 6f);
                    StatusZone.Spawn(StatusZone.Kind.Fire, center, VolcanoRadius, VolcanoSeconds,
                        StatusKind.Burning, power, false);
                    StatusSources.BurnPickups(center, VolcanoRadius);
                    cluster.Clear();
                    return;
                }
            }
        }

        // =================================================================
        //  HALLOWED GROUND — Grave Digger x Holy Aura.
        // =================================================================
        //  the aura centres on the nearest grave, and graves charging inside it heal
        //  you. at stage 2 charged graves under the aura smite undead and elites near
        //  them; at stage 3 standing in your own grave spreads the aura to the others.
        sealed class HallowedGround : GraveFusion
        {
            /// <summary>
            /// a charging grave under the aura heals 0.5% of max health; with 200 max health that
            /// is 1 point per event.
            /// </summary>
            public const float HealShare = 0.005f;
            public const float SmiteRange = 3f;
            public const float SmiteEvery = 1f;
            public const float CathedralRange = 10f;
            public const float Near = 4f;

            /// <summary>
            /// caps only the beam visuals for each smite pass; damage still reaches every matching
            /// enemy.
            /// </summary>
            const int SmiteBeams = 4;
            static readonly Color Moonlight = new Color(0.78f, 1f, 0.88f);

            /// <summary>
            /// smiteTimer counts down to the next smite pass. flareAt is -1 when no flare is
            /// pending. lastGrave detects when the nearest grave changes.
            /// </summary>
            float smiteTimer, flareAt = -1f;
            OpenGrave lastGrave;

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0) PutOut();
            }

            public override void OnUnbind() { base.OnUnbind(); PutOut(); }

            void PutOut()
            {
                if (Kit != null) Kit.HolyLevel = 0;
                lastGrave = null;
                flareAt = -1f;
            }

            protected override void OnCharged(OpenGrave g)
            {
                // the heal depends on aura coverage at the moment the grave charges, not on where
                // the player stands.
                if (Aura != null && Aura.Covers(g.Position))
                    Player.Health.Heal(Player.Health.Max * HealShare, false, true);
            }

            public override void OnTick(float dt)
            {
                if (Aura != null) Aura.TintOverride = Moonlight;
                // zero without an aura, and that zero also goes to the kit's HolyLevel and to the
                // beam tier.
                int ring = Aura != null ? Aura.Level : 0;
                int beams = GraveLooks.Tier(ring);
                if (Kit != null) Kit.HolyLevel = ring;

                // with no grave within 4 units the tick ends right here, which also skips
                // consecration, flares and smiting.
                OpenGrave on = Kit != null ? Kit.NearestGrave(Player.Position, Near) : null;
                if (on == null) { WeaponMods.Silence(Element.Holy); return; }

                // moves the aura onto the grave, raised 0.9 units, instead of leaving it on the
                // player.
                if (Aura != null) Aura.SetCenter(on.Position + Vector3.up * 0.9f);
                Consecrate(on, ring);

                // the nearest mouth changed → a flare just came off somewhere; it lands in a beat.
                if (on != lastGrave && Kit != null)
                {
                    lastGrave = on;
                    // Bless returns a travel time; only a positive one schedules a flare, and the
                    // flare waits that long.
                    float flying = Kit.Bless(on);
                    if (flying > 0f) flareAt = Time.time + flying;
                }

                if (flareAt >= 0f && Time.time >= flareAt)
                {
                    flareAt = -1f;
                    if (Aura != null) Aura.Flare(0.8f);
                }

                // smiting is a stage 2 effect and needs both the aura and the kit.
                if (Stage < 2 || Aura == null || Kit == null) return;

                smiteTimer -= dt;
                if (smiteTimer > 0f) return;
                smiteTimer = SmiteEvery;

                // strokes is counted across all graves in the pass, so only the first four hits
                // get beams. An enemy within range of two covered charged graves is queried, and
                // damaged, once for each grave.
                float power = LevelPower(15f, 5f);
                int strokes = 0;
                // the pooled list is rented once per pass and returned after the loop; the Query
                // for each grave refills it.
                List<Enemy> inRange = AreaHits.Rent();
                List<OpenGrave> open = Kit.Graves;
                for (int i = 0; i < open.Count; i++)
                {
                    OpenGrave g = open[i];
                    if (g == null || !g.IsCharged || !Aura.Covers(g.Position)) continue;

                    EnemyRegistry.Query(g.Position, SmiteRange, inRange);
                    // the holy element context is set only inside this using block, so the damage
                    // dealt here is tagged holy.
                    using (ElementContext.Set(Element.Holy))
                        foreach (Enemy e in inRange)
                        {
                            // only living undead or elite enemies are struck; other enemies in
                            // range are skipped.
                            if (!e.IsAlive || (!e.IsUndead && !e.IsElite)) continue;
                            Fx.Burst(FxKind.Spark, e.Position, StatusTuning.HolyColor,
                                6, 3f, 0.15f, 0.4f, 0.2f);
                            if (strokes++ < SmiteBeams)
                                GraveLooks.Smite(e.FeetPosition, beams);
                            EquipmentCombat.Deal(e, power, false, Vector3.zero, EquipmentDamage.Other);
                        }
                }
                AreaHits.Return(inRange);
            }

            // graves under the aura are consecrated; at stage 3, standing in your own
            // grave also consecrates every grave within cathedral range of it.
            void Consecrate(OpenGrave on, int ring)
            {
                if (Kit == null || Aura == null) return;
                Kit.Moonlit(on);

                // the player counts as in their own grave only at stage 3, and only when the point
                // one unit below them lies inside the nearest grave within 3 units.
                OpenGrave mine = Stage >= 3 ? Kit.NearestGrave(Player.Position, 3f) : null;
                if (mine != null && !mine.Contains(Player.Position + Vector3.down)) mine = null;

                // cathedral range grows by 3 units per plot stage; at plot stage 2 it is 16,
                // compared as 256 against FlatSqr.
                float range = CathedralRange + 3f * FusionHost.StageOf("plot:aura");
                List<OpenGrave> open = Kit.Graves;
                for (int i = 0; i < open.Count; i++)
                {
                    OpenGrave g = open[i];
                    if (g == null) continue;
                    // a grave is consecrated at the aura's level if the aura covers it, or if it
                    // lies within cathedral range of the grave the player stands in.
                    if (Aura.Covers(g.Position) || (mine != null && FlatSqr(g.Position, mine.Position) <= range * range))
                        g.Consecrate(ring);
                }
            }

            // at stage 3, standing in your own grave makes each aura pulse also fire
            // from every other grave within cathedral range.
            public override void OnWeaponFire(Weapon w)
            {
                // reacts only to the aura's own pulse, and only at stage 3.
                if (Stage < 3 || !ReferenceEquals(w, Aura) || Kit == null) return;

                OpenGrave mine = Kit.NearestGrave(Player.Position, 3f);
                if (mine == null || !mine.Contains(Player.Position + Vector3.down)) return;

                float range = CathedralRange + 3f * FusionHost.StageOf("plot:aura");
                List<OpenGrave> open = Kit.Graves;
                for (int i = 0; i < open.Count; i++)
                {
                    OpenGrave g = open[i];
                    // the player's own grave is skipped because the normal pulse already covers
                    // it; every other grave within range fires a full-strength pulse.
                    if (g == null || ReferenceEquals(g, mine) || FlatSqr(g.Position, mine.Position) > range * range) continue;
                    Aura.FireFrom(g.Position + Vector3.up * 0.9f, 1f);
                    Fx.Ring(g.Position + Vector3.up * 0.1f, Moonlight, Aura.CurrentRadius * 0.6f, 20, 0.3f);
                }
            }
        }

        // =================================================================
        //  LIGHTNING RODS — Grave Digger x Lightning.
        // =================================================================
        //  the volley strikes from the graves: each bolt rises from the grave nearest
        //  its target. strikes near a grave charge it; at stage 2 a strike on a charged
        //  grave shocks everything around it. shock far from any grave is halved. at
        //  stage 3 charged graves strike nearby enemies on their own.
        sealed class LightningRods : GraveFusion
        {
            /// <summary>
            /// chance that a strike target is chosen from enemies near graves; see
            /// PickStrikeTarget.
            /// </summary>
            public const float Prefer = 0.8f;
            /// <summary>
            /// an enemy within 3 units of a grave counts as near it, both for targeting and for
            /// charging that grave on a hit.
            /// </summary>
            public const float Attract = 3f;
            public const float ChargeRange = 2f;
            public const float ConductRange = 4f;
            public const float CryptEvery = 2.5f;
            public const float CryptRange = 6f;
            public const float CryptScale = 0.6f;
            /// <summary>
            /// beyond FarRange from every grave, shock damage is multiplied by Far (one half).
            /// </summary>
            public const float FarRange = 6f;
            public const float Far = 0.5f;
            /// <summary>
            /// the farthest a grave may be from a target and still be its bolt's origin; also
            /// passed to Kit.Earth.
            /// </summary>
            public const float OriginRange = 12f;
            public const float Tombstone = 0.8f;

            public const int CryptGraves = 3;

            public const int Bank = 2;
            /// <summary>
            /// extra delay after the ground strike, used only when Kit.Earth reports something.
            /// </summary>
            public const float CrawlTime = 0.08f;

            static readonly Color Wisp = new Color(0.6f, 1f, 0.85f);

            readonly FusionFuse fuse = new FusionFuse(Bank);
            /// <summary>
            /// graves already charged by the volley of the current frame; cleared whenever the
            /// frame count changes.
            /// </summary>
            readonly List<OpenGrave> chargedThisVolley = new List<OpenGrave>(8);
            readonly List<Enemy> byGraves = new List<Enemy>(16);
            /// <summary>
            /// frame number that chargedThisVolley belongs to; -1 before the first hit.
            /// </summary>
            int volleyFrame = -1;
            float cryptTimer;
            /// <summary>
            /// two-step schedule for the shovel strike: groundAt is when the ground flourish ends,
            /// strikeAt is when the volley goes. -1 means not set.
            /// </summary>
            float groundAt = -1f, strikeAt = -1f;

            Func<Vector3, Vector3> graveFor;
            Action volley, crypt;
            bool volleyQueued, cryptQueued;

            protected override void OnBind()
            {
                base.OnBind();
                graveFor = GraveFor;
                volley = Volley;
                crypt = Crypt;
            }

            public override void OnStageChanged(int stage)
            {
                // dropping to stage 0 empties the fuse, clears the kit's zap level and cancels any
                // scheduled strike.
                if (stage <= 0) { fuse.Clear(); PutOut(); }
            }

            public override void OnUnbind() { base.OnUnbind(); PutOut(); }

            public override void ApplyMods()
            {
                if (Zap != null) Zap.TintOverride = Wisp;
            }

            void PutOut()
            {
                if (Kit != null) Kit.ZapLevel = 0;
                groundAt = strikeAt = -1f;
            }

            /// <summary>
            /// returns null in 20% of calls, since Random.value is below 0.8 about 80% of the time,
            /// and also whenever no living enemy is near a grave. Otherwise it picks uniformly
            /// among the enemies near graves.
            /// </summary>
            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                if (Kit == null || UnityEngine.Random.value >= Prefer) return null;
                byGraves.Clear();
                foreach (Enemy e in inRange)
                    if (e.IsAlive && NearAnyGrave(e.Position, Attract))
                        byGraves.Add(e);
                return byGraves.Count > 0 ? byGraves[UnityEngine.Random.Range(0, byGraves.Count)] : null;
            }

            /// <summary>
            /// chooses the origin for each bolt from its target position: the tip of the nearest
            /// grave within 12 units, flashed as it fires. Without such a grave it uses the blade
            /// tip, or a point one unit above the player when there is no kit.
            /// </summary>
            Vector3 GraveFor(Vector3 at)
            {
                OpenGrave from = Kit != null ? Kit.NearestGrave(at, OriginRange) : null;
                if (from == null) return Kit != null ? Kit.BladeTip : Player.Position + Vector3.up;
                from.RodFlash();
                return from.RodTip;
            }

            void Volley()
            {
                volleyQueued = false;
                if (Stage <= 0 || Zap == null || !fuse.Ready) return;
                // ArcStorm calls GraveFor per target; the fuse is spent and the shot reported only
                // when the storm fires.
                if (!Zap.ArcStorm(graveFor, Player.Position, 1f)) return;

                fuse.Spend();
                Zap.ReportFired();
            }

            /// <summary>
            /// applies to every shock hit, including hits from other weapons, and stays at 1 when
            /// there is no kit.
            /// </summary>
            public override float SharedHitScale(Element element, Enemy e)
            {
                // shock far from any grave lands at half strength.
                return element == Element.Shock && Kit != null && !NearAnyGrave(e.Position, FarRange) ? Far : 1f;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // only the fused lightning weapon's hits charge graves.
                if (!ReferenceEquals(w, Zap) || Kit == null) return;

                OpenGrave anchor = Kit.NearestGrave(e.Position, Attract);
                if (anchor == null) return;
                // hits that land in the same frame are treated as one volley, so each grave is
                // charged at most once by it.
                if (volleyFrame != Time.frameCount)
                {
                    volleyFrame = Time.frameCount;
                    chargedThisVolley.Clear();
                }

                // the volley's first strike on each grave charges it; the rest pass by.
                if (chargedThisVolley.Contains(anchor)) return;
                chargedThisVolley.Add(anchor);

                // captured before AddCharge, so the conduction below needs a grave that was
                // already charged before this strike.
                bool wasCharged = anchor.IsCharged;
                anchor.AddCharge(e.Position);

                // at 2+ the arc doesn't end here — out of the charged grave, the lightning runs.
                if (Stage < 2 || !wasCharged) return;

                // every living enemy within 4 units of the grave gets one stack of wet and a
                // charge equal to the damage of the strike that hit it.
                float spent = damage;
                List<Enemy> inRange = AreaHits.Rent();
                EnemyRegistry.Query(anchor.Position, ConductRange, inRange);
                foreach (Enemy chased in inRange)
                {
                    if (!chased.IsAlive) continue;
                    chased.AddWet(1f);
                    chased.Charge(spent, 1.5f);
                }
                GraveLooks.Conduct(anchor, inRange, GraveLooks.Tier(Zap.Level));
                AreaHits.Return(inRange);
            }

            public override void OnTick(float dt)
            {
                // called on every tick, before the check for the lightning weapon.
                WeaponMods.Silence(Element.Shock);
                if (Zap == null) return;
                if (Kit != null) Kit.ZapLevel = Zap.Level;
                // the tier colour is written every tick while the weapon exists.
                Zap.TintOverride = GraveLooks.Arc(GraveLooks.Tier(Zap.Level));

                // the volley runs on the banked charge: with a target in range the shovel
                // strikes the ground first and the volley follows once the earth answers.
                fuse.Tick(dt, Zap.VolleyInterval);
                if (fuse.Ready && !volleyQueued)
                {
                    Enemy target = AreaHits.Nearest(Player.Position, Zap.Range);
                    // with no enemy in range or no kit, the volley is queued at once and any
                    // half-finished ground strike schedule is dropped.
                    if (target == null || Kit == null)
                    {
                        groundAt = strikeAt = -1f;
                        volleyQueued = true;
                        FusionHost.Defer(volley);
                    }
                    else
                    {
                        if (groundAt < 0f)
                        {
                            // the flourish starts once; a return of 0.3 at t=10 sets groundAt to
                            // 10.3.
                            groundAt = Time.time + Kit.Flourish(ArmMoves.ShovelGround, target.Position);
                            strikeAt = -1f;
                        }
                        if (strikeAt < 0f && Time.time >= groundAt)
                            strikeAt = Time.time + (Kit.Earth(OriginRange) > 0 ? CrawlTime : 0f);
                        if (strikeAt >= 0f && Time.time >= strikeAt)
                        {
                            groundAt = strikeAt = -1f;
                            volleyQueued = true;
                            FusionHost.Defer(volley);
                        }
                    }
                }

                if (Stage < 3 || Kit == null) return;

                cryptTimer -= dt;
                // the crypt strike waits for both its 2.5 s timer and any earlier crypt still
                // queued; the timer resets only when a new one is queued.
                if (cryptTimer <= 0f && !cryptQueued)
                {
                    cryptTimer = CryptEvery;
                    cryptQueued = true;
                    FusionHost.Defer(crypt);
                }
            }

            void Crypt()
            {
                cryptQueued = false;
                // checked again because stage, kit or weapon may have changed before the deferred
                // call runs.
                if (Stage < 3 || Kit == null || Zap == null) return;

                int struck = 0;
                List<OpenGrave> open = Kit.Graves;
                // at most three graves strike per pass, taken in list order. A charged grave with
                // no enemy within 6 units doesn't count toward the three.
                for (int i = 0; i < open.Count && struck < CryptGraves; i++)
                {
                    OpenGrave g = open[i];
                    if (g == null || !g.IsCharged) continue;
                    Enemy target = AreaHits.Nearest(g.Position, CryptRange);
                    if (target == null) continue;
                    struck++;
                    g.RodFlash();
                    // each crypt strike goes from the grave's rod tip to the nearest enemy, at 0.6
                    // of the normal strike scale.
                    Zap.ArcStrike(g.RodTip, target, CryptScale);
                }
            }
        }

        // =================================================================
        //  BONE SAWS — Grave Digger x Orbit.
        // =================================================================
        //  the blades turn to bone, tinted tier by tier. a blade passing over a
        //  grave chews it, and at most once a second that grave sprays three 3u bone
        //  shards outward. at stage 2, standing still near a grave for half a second
        //  moves the blades onto it until you walk too far away.
        sealed class BoneSaws : GraveFusion
        {
            public const float SprayEvery = 1f;
            public const float ShardLength = 3f;
            public const float ShardWidth = 0.4f;
            public const float ShardShare = 0.6f;
            /// <summary>
            /// the player must stay under StillSpeed units per second for StillFor seconds before
            /// the blades move to a grave.
            /// </summary>
            public const float StillFor = 0.5f;
            public const float StillSpeed = 0.5f;
            public const float WardRange = 6f;
            /// <summary>
            /// WardRange limits which grave can take the blades; WardLeash is the flat distance at
            /// which that grave lets them go.
            /// </summary>
            public const float WardLeash = 10f;

            /// <summary>
            /// filled with the current blade positions by GetBladePositions each tick.
            /// </summary>
            readonly List<Vector3> blades = new List<Vector3>(16);
            /// <summary>
            /// each entry holds a grave and the time it may spray again; expired entries are pruned
            /// at the start of the scan.
            /// </summary>
            readonly List<(OpenGrave g, float at)> sprayed = new List<(OpenGrave, float)>(8);
            Vector3 lastPos;
            float still;
            /// <summary>
            /// the grave currently holding the blades, or null when they follow the player.
            /// </summary>
            OpenGrave ward;

            public override void ApplyMods()
            {
                if (Blades != null) Blades.SkinOverride = BladeSkin.Bone;
            }

            public override void OnStageChanged(int stage)
            {
                // only the kit's saw level is cleared here; ward and the spray timers stay as they
                // are.
                if (stage <= 0 && Kit != null) Kit.SawLevel = 0;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null) Kit.SawLevel = 0;
            }

            int Tier => GraveLooks.Tier(Blades != null ? Blades.Level : 0);

            public override void OnTick(float dt)
            {
                if (Blades == null || Kit == null) return;
                Kit.SawLevel = Blades.Level;
                Blades.SkinTier = Tier;

                Vector3 here = Player.Position;
                // speed is distance over dt, with dt floored at 0.0001 to avoid dividing by zero.
                // Moving 0.02 units in 0.05 s gives 0.4 u/s, which is under 0.5 and so counts as
                // standing still.
                float walking = (here - lastPos).magnitude / Mathf.Max(dt, 0.0001f);
                lastPos = here;

                if (Stage >= 2)
                {
                    // stillness builds up only at stage 2 and higher, and any faster tick resets
                    // it to zero.
                    still = walking < StillSpeed ? still + dt : 0f;

                    // past the leash the grave lets the blades go.
                    if (ward != null && FlatSqr(ward.Position, here) > WardLeash * WardLeash)
                        ward = null;
                    // once still long enough, the nearest grave within 6 units takes the blades;
                    // if there is none, it tries again on each tick while the player stays still.
                    if (ward == null && still >= StillFor)
                    {
                        ward = Kit.NearestGrave(here, WardRange);
                        if (ward != null) Kit.Ward(ward);
                    }
                    // the blades are centred on the warded grave every tick, raised 0.9 units, for
                    // as long as the ward holds.
                    if (ward != null) Blades.SetCenter(ward.Position + Vector3.up * 0.9f);
                }

                Blades.GetBladePositions(blades);

                // walks backward so that RemoveAt doesn't skip the next entry.
                for (int i = sprayed.Count - 1; i >= 0; i--)
                    if (sprayed[i].g == null || Time.time >= sprayed[i].at) sprayed.RemoveAt(i);

                List<OpenGrave> open = Kit.Graves;
                for (int i = 0; i < open.Count; i++)
                {
                    OpenGrave g = open[i];
                    if (g == null) continue;

                    // for each grave, only the first blade found inside its flat radius chews it,
                    // and the break ends the scan for that grave either way.
                    foreach (Vector3 b in blades)
                    {
                        if (FlatSqr(b, g.Position) > g.Radius * g.Radius) continue;
                        g.Chew(b, Tier);

                        // a mouth already spitting once this second isn't spitting again.
                        if (Sprayed(g)) break;
                        Spray(g);
                        // the cooldown entry is added at the same time as the spray, so that grave
                        // sprays at most once per SprayEvery.
                        sprayed.Add((g, Time.time + SprayEvery));
                        break;
                    }
                }
            }

            bool Sprayed(OpenGrave g)
            {
                // linear scan; the list only holds graves that sprayed within the last second.
                foreach (var s in sprayed) if (s.g == g) return true;
                return false;
            }

            void Spray(OpenGrave g)
            {
                // three shards 120 degrees apart, starting from a random angle. A start of 30
                // fires along 30, 150 and 270 degrees around the vertical axis.
                float a = UnityEngine.Random.value * 360f;
                Vector3 mouth = g.Position + Vector3.up * 0.3f;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, a + 120f * i, 0f) * Vector3.forward;
                    Vector3 to = mouth + dir * ShardLength;
                    // the blades' own damage rides the shard.
                    FusionUtil.LineHit(Stats, mouth, to, ShardWidth, Blades.CurrentDamage * ShardShare,
                        Element.Steel, CarrierType.Ground);
                }
                GraveLooks.BoneSpray(mouth, a, ShardLength, Tier);
                g.Rattle();
            }
        }

        // =================================================================
        //  FUSION PERKS — Grave Digger x singles.
        // =================================================================

        // fire bolt × deeper holes: bolts set enemies standing in a grave burning,
        // and burning traps grow stronger.
        sealed class DeeperBolt : PerkCell
        {
            /// <summary>
            /// multiplies the kit's BurningTrapScale by 1.6 each time ApplyMods runs.
            /// </summary>
            public const float BurningTrap = 1.6f;
            public const float BurnSeconds = 5f;
            public const float SelfShare = 0.01f;
            public const float SelfEvery = 1f;

            /// <summary>
            /// Time.time before which the self-burn can't hurt the player again.
            /// </summary>
            float selfReady;

            public override void ApplyMods()
            {
                GraveDiggerKit k = KitOf(Host);
                if (k != null) k.BurningTrapScale *= BurningTrap;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // only the fused bolt's hits on living enemies count, and only when the enemy's
                // feet are inside a grave within 2 units; the burn uses that hit's damage for 5
                // seconds.
                if (ReferenceEquals(w, Bolt) && e.IsAlive && KitOf(Host) is GraveDiggerKit k
                    && k.NearestGrave(e.Position, 2f) is OpenGrave on && on.Contains(e.FeetPosition))
                    e.Ignite(damage, BurnSeconds);
            }

            // standing in your own grave while something in it burns hurts you, once a second.
            public override void OnTick(float dt)
            {
                // runs only when the cooldown has passed and the host has a grave digger kit.
                if (Time.time < selfReady || KitOf(Host) is not GraveDiggerKit k) return;

                // the point one unit below the player must lie inside a grave for it to count as
                // standing in it.
                Vector3 feet = Player.Position + Vector3.down;
                OpenGrave on = k.NearestGrave(feet, 2f);
                if (on == null || !on.Contains(feet)) return;

                List<Enemy> nearby = AreaHits.Rent();
                EnemyRegistry.Query(on.Position, on.Radius, nearby);
                // one living burning enemy within the grave's radius is enough; the pooled list is
                // returned before the player is hurt.
                bool burning = false;
                foreach (Enemy e in nearby)
                    if (e.IsAlive && e.IsBurning) { burning = true; break; }
                AreaHits.Return(nearby);
                if (!burning) return;

                // the cooldown starts only when the player is actually hurt, so checks keep
                // running every tick until then.
                selfReady = Time.time + SelfEvery;
                HurtPlayer(SelfShare);
            }
        }

        // holy aura × plot expansion: a wider cathedral for a slightly smaller aura.
        sealed class PlotAura : PerkCell
        {
            public const float ReachPerRank = 3f;   // +3u cathedral range per rank
            public const float SmallerPerRank = 0.05f;   // 5% less aura radius per rank

            public override void ApplyMods()
            {
                // the holy radius factor is 1 - 0.05 × stage, floored at 0.5. Stage 3 gives 0.85,
                // and the floor is reached at stage 10.
                WeaponMods.MulRadius(Element.Holy, Mathf.Max(0.5f, 1f - SmallerPerRank * Stage));
            }
        }

        // lightning × bone artillery: landing bones charge what they hit and arc into one enemy nearby.
        sealed class ArtilleryZap : PerkCell
        {
            public const float Range = 4f;
            public const float Share = 0.5f;
            public const float Tax = 0.8f;      // the bones themselves hit a touch softer
            public const float HitRadius = 1.3f;

            /// <summary>
            /// stored so that OnUnbind removes the same delegate from the static BoneLob.Landed
            /// event.
            /// </summary>
            Action<Vector3, float> onLanded;

            protected override void OnBind()
            {
                onLanded = OnLanded;
                BoneLob.Landed += onLanded;
            }

            public override void OnUnbind() { BoneLob.Landed -= onLanded; }

            public override void ApplyMods()
            {
                GraveDiggerKit k = KitOf(Host);
                // landing bones deal 0.8 of their damage through the kit while this cell applies.
                if (k != null) k.BoneDamageScale *= Tax;
            }

            /// <summary>
            /// enemies within 1.3 flat units are charged with the full landing damage. The first
            /// living enemy outside that radius but within the 4-unit query takes an arc for half.
            /// A 20-damage bone charges nearby enemies with 20 and arcs 10.
            /// </summary>
            void OnLanded(Vector3 at, float damage)
            {
                // subscribed for as long as it is bound, so stage 0 is filtered out here.
                if (Stage <= 0) return;

                float carried = damage * Share;
                List<Enemy> hit = AreaHits.Rent();
                EnemyRegistry.Query(at, Range, hit);

                Enemy shocked = null;
                foreach (Enemy e in hit)
                {
                    if (!e.IsAlive) continue;
                    if (FlatSqr(e.Position, at) <= HitRadius * HitRadius) e.Charge(damage, 4f);
                    else if (shocked == null) shocked = e;
                }
                AreaHits.Return(hit);
                if (shocked == null) return;

                // the first enemy outside the hit radius takes the arc.
                ZapArc.Play(at + Vector3.up * 0.3f, shocked.Position, StatusTuning.ShockColor, 0.22f, 0.07f);
                // the shock context tags only this one arc's damage.
                using (ElementContext.Set(Element.Shock))
                    EquipmentCombat.Deal(shocked, carried, false, Vector3.zero, EquipmentDamage.Other);
            }
        }

        // holy aura × overcrowded cemetery: a grave erupting under the aura blesses and stuns those around it.
        sealed class OvercrowdedAura : PerkCell
        {
            public const float HoldSeconds = 3f;

            /// <summary>
            /// captured on bind, so the handler is removed from the same kit it was added to.
            /// </summary>
            GraveDiggerKit kit;
            Action<OpenGrave, float> onErupt;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onErupt = (g, r) =>
                {
                    // only eruptions of graves covered by the aura count; r is the radius the kit
                    // passes with the event.
                    if (Stage <= 0 || Aura == null || !Aura.Covers(g.Position)) return;

                    float bless = LevelPower(10f, 3f);
                    List<Enemy> hit = AreaHits.Rent();
                    EnemyRegistry.Query(g.Position, r, hit);
                    // every living enemy within that radius is blessed for 4 seconds and stunned
                    // for 3.
                    foreach (Enemy e in hit)
                        if (e.IsAlive) { e.Bless(bless, 4f); e.Stun(3f); }
                    AreaHits.Return(hit);
                    Fx.Ring(g.Position + Vector3.up * 0.15f, StatusTuning.HolyColor, r, 28, 0.4f);
                };
                if (kit != null) kit.Erupted += onErupt;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Erupted -= onErupt;
            }
        }

        // lightning × heavier shovel: a swing also strikes the enemy nearest a grave close by.
        sealed class ShovelZap : PerkCell
        {
            public const float Reach = 8f;
            public const float Near = 4f;
            public const float Scale = 0.6f;
            public const float Every = 1.5f;

            float ready;

            public override void OnWeaponFire(Weapon w)
            {
                // only the signature weapon's swings count, and only when the lightning weapon
                // exists, the cooldown is over and the kit is a grave digger's.
                if (!ReferenceEquals(w, Signature) || Zap == null || Time.time < ready || KitOf(Host) is not GraveDiggerKit k) return;

                OpenGrave g = k.NearestGrave(Player.Position, Reach);
                if (g == null) return;

                // the nearest grave within 8 units of the player is the anchor, and the target is
                // the enemy nearest that grave within 4 units of it.
                Enemy target = AreaHits.Nearest(g.Position, Near);
                if (target == null) return;

                // the 1.5 s cooldown starts only when a strike actually happens, so swings with no
                // target don't use it up.
                ready = Time.time + Every;
                Zap.StrikeAt(target, Scale);
            }
        }
    }
}
