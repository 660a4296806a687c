/*
 * Builds the beekeeper's fusions and perk cells and appends them to a caller's list of
 * interactions. Most fusions derive from HumInteraction, which caches the host's kit and Hum
 * weapon and forwards the weapon's bee events only while Stage is above zero. EmberSorties and
 * ThundercloudHive gate extra volleys through a FusionFuse bank. Both batch their follow-up work
 * through FusionHost.Defer, using a queued flag so at most one deferred call of each kind is
 * pending. When a fusion unbinds or its stage falls to zero, the levels and flags it pushed onto
 * the Hum weapon and its bees are reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class BeekeeperFusions
    {
        /// <summary>
        /// Passed by each of the four Make calls; the five Cell calls pass their own key strings
        /// instead.
        /// </summary>
        private const string Id = "beekeeper";

        /// <summary>
        /// Appends to the list without clearing it: four fusions through Make, then five cells
        /// through Cell, in this order.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new EmberSorties(), Id, "Ember Sorties", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new SanctuaryHive(), Id, "Sanctuary Hive", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new ThundercloudHive(), Id, "Thundercloud Hive", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new WaspKnives(), Id, "Wasp Knives", typeof(OrbitWeapon), 2));

            into.Add(FusionCatalog.Cell(new HoneycombBolt(), "honeycomb", "Honeycomb Armor + Fire Bolt", typeof(MagicBoltWeapon)));
            into.Add(FusionCatalog.Cell(new StickyZap(), "sticky", "Sticky Honey + Lightning", typeof(LightningWeapon)));
            into.Add(FusionCatalog.Cell(new ColonyBlades(), "colony", "Bigger Colony + Spinning Blades", typeof(OrbitWeapon)));
            into.Add(FusionCatalog.Cell(new RoyalZap(), "royal", "Royal Jelly + Lightning", typeof(LightningWeapon)));
            into.Add(FusionCatalog.Cell(new AfricanizedBolt(), "africanized", "Africanized + Fire Bolt", typeof(MagicBoltWeapon)));
        }

        /// <summary>
        /// Shared base for the four fusions that react to bees launching, returning home and
        /// stinging.
        /// </summary>
        private abstract class HumInteraction : Fusion
        {
            protected BeekeeperKit Kit;
            protected TheHumWeapon Hum;
            private System.Action<HiveBee> onLaunch;
            private System.Action<HiveBee> onHome;
            private System.Action<HiveBee, Enemy, float> onSting;

            /// <summary>
            /// The handler delegates are stored in fields so OnUnbind can remove the same
            /// instances. They test Stage when the event fires, so a fusion at stage zero stays
            /// subscribed but does nothing.
            /// </summary>
            protected override void OnBind()
            {
                Kit = KitOf(Host);
                Hum = HumOf(Host);
                onLaunch = b => { if (Stage > 0) OnLaunched(b); };
                onHome = b => { if (Stage > 0) OnCameHome(b); };
                onSting = (b, e, d) => { if (Stage > 0) OnStung(b, e, d); };
                // The delegates are built before this return, so the fields are filled even when
                // the host has no Hum weapon and nothing subscribes.
                if (Hum == null) return;
                Hum.Launched += onLaunch;
                Hum.CameHome += onHome;
                Hum.Stung += onSting;
            }

            public override void OnUnbind()
            {
                if (Hum == null) return;
                Hum.Launched -= onLaunch;
                Hum.CameHome -= onHome;
                Hum.Stung -= onSting;
            }

            protected virtual void OnLaunched(HiveBee b) { }
            protected virtual void OnCameHome(HiveBee b) { }
            protected virtual void OnStung(HiveBee b, Enemy e, float damage) { }
        }

        /// <summary>
        /// Turns launched bees into ember couriers, limited by the fuse bank and by eight tracked
        /// couriers. When a courier stings or returns, its position is queued, and one deferred
        /// Burst fires a bolt volley from each queued point.
        /// </summary>
        private sealed class EmberSorties : HumInteraction
        {
            public const float BurstRadius = 1.5f;
            public const float BurstShare = 2f;
            public const int LastSting = 4;
            public const int Bank = 2;
            public const int MaxCouriers = 8;

            private System.Action<Enemy> onSmoked;
            private System.Action burst;
            private System.Action fallback;
            private bool burstQueued;
            private bool fallbackQueued;
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            private readonly List<HiveBee> couriers = new List<HiveBee>(MaxCouriers);
            private readonly List<Vector3> bursts = new List<Vector3>(MaxCouriers);

            /// <summary>
            /// Falls back to 0 with no Bolt; OnTick copies this value onto Hum.FireLevel on every
            /// tick.
            /// </summary>
            private int FireLevel => Bolt != null ? Bolt.Level : 0;

            protected override void OnBind()
            {
                base.OnBind();
                // Smoke sets enemies on fire only from stage 2, and only enemies that are still
                // alive.
                onSmoked = e => { if (Stage >= 2 && e.IsAlive) e.Ignite(LevelPower(10f, 3f), 3f); };
                burst = Burst;
                fallback = Fallback;
                if (Kit != null) Kit.Smoked += onSmoked;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null) Kit.Smoked -= onSmoked;
                PutOut();
            }

            /// <summary>
            /// Resets only when the stage falls to zero or below; a rise in stage keeps the
            /// couriers and the banked charges.
            /// </summary>
            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                PutOut();
                bursts.Clear();
            }

            /// <summary>
            /// Clears the courier flag on every tracked bee that is still present and zeroes
            /// Hum.FireLevel. OnTick writes the level again on its next run if the fusion is still
            /// active.
            /// </summary>
            private void PutOut()
            {
                for (int i = 0; i < couriers.Count; i++)
                    if (couriers[i] != null) couriers[i].Courier = false;
                couriers.Clear();
                if (Hum != null) Hum.FireLevel = 0;
            }

            public override void ApplyMods()
            {
                if (Kit != null && Stage >= 2) Kit.FlameSmoke = true;
            }

            /// <summary>
            /// The Bolt and the cap of 8 are checked before fuse.Spend, so a full courier list
            /// costs no charge. Only a successful Spend marks the bee as an ember courier.
            /// </summary>
            protected override void OnLaunched(HiveBee b)
            {
                if (Bolt == null || couriers.Count >= MaxCouriers) return;
                if (!fuse.Spend()) return;
                b.Ember = true;
                b.NoHoney = true;
                b.Courier = true;
                couriers.Add(b);
                if (Kit != null) Kit.Stoke(b, FireLevel);
            }

            /// <summary>
            /// Any ember bee's sting burns its target for the sting's damage over 3 seconds. A
            /// tracked courier is removed on its first sting, so it queues a burst only once. From
            /// stage 2, each sting from the bee's fourth onward also deals damage × 2 within radius
            /// 1.5; for example, a 10-damage sting deals 20.
            /// </summary>
            protected override void OnStung(HiveBee b, Enemy e, float damage)
            {
                if (!b.Ember) return;
                if (e.IsAlive) e.Ignite(damage, 3f);
                if (couriers.Remove(b))
                {
                    Let(b.transform.position);
                    b.Courier = false;
                }

                if (Stage < 2 || b.Stings < LastSting) return;
                Vector3 at = b.transform.position;
                HiveLooks.LastStingBurst(at, FireLevel, BurstRadius);
                Fx.Burst(FxKind.Spark, at, StatusTuning.BurnColor, 10, 4f, 0.12f, 0.35f, 0.2f);
                AreaHits.Damage(Stats, at, BurstRadius, damage * BurstShare, 3f, null, false,
                    EquipmentDamage.Other, null, Element.Fire, CarrierType.Summon);
            }

            /// <summary>
            /// The courier flag is always cleared. A bee still tracked here never stung, so its
            /// burst is queued at the hive instead. At stage 3, ember bees skip their rest.
            /// </summary>
            protected override void OnCameHome(HiveBee b)
            {
                b.Courier = false;
                if (couriers.Remove(b) && Hum != null) Let(Hum.Hive);
                if (Stage < 3 || !b.Ember || Hum == null) return;
                b.SkipRest();
                HiveLooks.Phoenix(Hum.Hive, FireLevel);
            }

            /// <summary>
            /// Points beyond 8 are dropped, but a burst is still queued. burstQueued folds every
            /// Let before the deferred call runs into one Burst.
            /// </summary>
            private void Let(Vector3 at)
            {
                if (bursts.Count < MaxCouriers) bursts.Add(at);
                if (burstQueued) return;
                burstQueued = true;
                FusionHost.Defer(burst);
            }

            /// <summary>
            /// The flag is cleared first so later Let calls can queue again. If the stage has
            /// dropped or the Bolt is gone, the queued points are thrown away. The effect plays
            /// only where FireVolleyFrom reports a shot.
            /// </summary>
            private void Burst()
            {
                burstQueued = false;
                if (Stage <= 0 || Bolt == null) { bursts.Clear(); return; }
                for (int i = 0; i < bursts.Count; i++)
                    if (Bolt.FireVolleyFrom(bursts[i], 1f))
                        HiveLooks.EmberBurst(bursts[i], Bolt.Level);
                bursts.Clear();
            }

            /// <summary>
            /// Runs only when fuse.Banked exceeds fuse.Max. The charge is spent after a successful
            /// volley from just below the hive, so a failed volley keeps it.
            /// </summary>
            private void Fallback()
            {
                fallbackQueued = false;
                if (Stage <= 0 || Bolt == null || Hum == null) return;
                if (fuse.Banked <= fuse.Max) return;
                if (!Bolt.FireVolleyFrom(Hum.Hive - Vector3.up * 0.3f, 1f)) return;
                fuse.Spend();
                RopeFire.Burst(Hum.Hive, Bolt.Level, 1.2f);
            }

            /// <summary>
            /// Each tick silences fire through WeaponMods and advances the fuse by the Bolt's
            /// VolleyInterval. When Tick returns true, Fallback is deferred unless one is already
            /// pending.
            /// </summary>
            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Fire);
                if (Hum != null) Hum.FireLevel = FireLevel;

                if (Bolt != null && fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }

                // Walks backwards so RemoveAt does not skip the entry after each destroyed or
                // disabled courier.
                for (int i = couriers.Count - 1; i >= 0; i--)
                    if (couriers[i] == null || !couriers[i].isActiveAndEnabled)
                        couriers.RemoveAt(i);
            }
        }

        /// <summary>
        /// Ties the aura weapon to the hive. It recolours the aura, shortens bee rest and, from
        /// stage 2, raises honey healing. Sortie range is set to the aura radius plus 3, and at
        /// stage 3 bees outside that range are recalled every 0.25 seconds.
        /// </summary>
        private sealed class SanctuaryHive : HumInteraction
        {
            public const float ShorterRest = 0.7f;
            public const float MoreHeal = 1.5f;
            public const float Territory = 3f;
            public const float Check = 0.25f;
            public const float GlintEvery = 0.2f;

            private float timer;
            private float glint;

            public override void ApplyMods()
            {
                if (Aura != null)
                {
                    Aura.TintOverride = BeekeeperKit.Honey;
                    Aura.StyleOverride = AuraStyle.Honeycomb;
                }
                if (Kit == null) return;
                // Multiplies rest by 0.7 at every stage, so 1.0 becomes 0.7. From stage 2, healing
                // is also multiplied by 1.5.
                Kit.RestScale *= ShorterRest;
                if (Stage >= 2) Kit.HoneyHealScale *= MoreHeal;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                Clear();
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                Clear();
            }

            /// <summary>
            /// Undoes what OnTick writes onto the Hum weapon; if the fusion stays bound, the next
            /// tick writes it again.
            /// </summary>
            private void Clear()
            {
                if (Hum == null) return;
                Hum.HolyLevel = 0;
                Hum.Sanctuary = null;
            }

            protected override void OnCameHome(HiveBee b)
            {
                if (Stage < 2 || Hum == null || Aura == null) return;
                // Throttles the spark to at most once per 0.2 seconds, however many bees arrive.
                if (Time.time < glint) return;
                glint = Time.time + GlintEvery;
                Fx.Burst(FxKind.Spark, Hum.Hive, HiveLooks.Holy(HiveLooks.Tier(Aura.Level)),
                    3, 1.2f, 0.08f, 0.35f, 0.05f);
            }

            public override void OnTick(float dt)
            {
                if (Hum != null)
                {
                    Hum.HolyLevel = Aura != null ? Aura.Level : 0;
                    Hum.Sanctuary = Aura;
                }
                if (Kit == null || Aura == null) return;

                // For example, an aura radius of 4 gives a range of 7, so stage 3 compares each
                // bee's squared flat distance against 49.
                float range = Aura.CurrentRadius + Territory;
                Kit.SortieRange = range;
                if (Stage < 3 || Hum == null) return;
                // The timer counts down only at stage 3 because of the return above. A scan runs
                // each time the timer reaches zero, and the timer then restarts at 0.25.
                timer -= dt;
                if (timer > 0f) return;
                timer = Check;

                Vector3 center = Player.Position;
                List<HiveBee> bees = Hum.Bees;
                int tier = HiveLooks.Tier(Aura.Level);
                for (int i = 0; i < bees.Count; i++)
                {
                    if (bees[i] == null || !bees[i].IsOut) continue;
                    // FlatSqr ignores height, so only x/z distance from the player decides a
                    // recall, and comparing squares avoids a square root.
                    if (FlatSqr(bees[i].transform.position, center) <= range * range) continue;
                    // The position is read before Recall so the effects start where the bee was.
                    Vector3 from = bees[i].transform.position;
                    bees[i].Recall();
                    Fx.Burst(FxKind.Spark, from, BeekeeperKit.Honey, 4, MoreHeal, 0.1f, 0.35f, 0.05f);
                    HiveLooks.Homeward(from, Hum.Hive, tier);
                    Kit.Beckon(from);
                }
            }
        }

        /// <summary>
        /// Charges bees with shock whenever the fuse is ready, preferring resting bees. A charged
        /// bee's sting queues a deferred arc strike from where it stung to the stung enemy. From
        /// stage 2, each charged bee raises shock damage, and at stage 3 the smoker discharges
        /// every charged bee at random enemies near the player.
        /// </summary>
        private sealed class ThundercloudHive : HumInteraction
        {
            public const float PerCharge = 0.08f;
            public const float LongerRest = 1.15f;
            public const float SmokerScale = 0.6f;
            public const int MaxThunder = 12;
            public const int Bank = 2;

            private System.Action onSmoker;
            private System.Action strike;
            private System.Action fallback;
            private bool strikeQueued;
            private bool fallbackQueued;
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            private readonly List<HiveBee> thunder = new List<HiveBee>(MaxThunder);
            private readonly List<Sting> stings = new List<Sting>(MaxThunder);

            /// <summary>
            /// The target is held as an EnemyRef and checked with Valid when the deferred strike
            /// runs, since the enemy may be gone by then.
            /// </summary>
            private struct Sting { public Vector3 From; public EnemyRef Target; }

            protected override void OnBind()
            {
                base.OnBind();
                onSmoker = OnSmoker;
                strike = Strike;
                fallback = Fallback;
                if (Kit != null) Kit.SmokerUsed += onSmoker;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null) Kit.SmokerUsed -= onSmoker;
                Discharge();
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                Discharge();
                stings.Clear();
            }

            /// <summary>
            /// Clears the Charged flag on every tracked bee still present and zeroes Hum.ZapLevel;
            /// OnTick sets the level again while the fusion is active.
            /// </summary>
            private void Discharge()
            {
                for (int i = 0; i < thunder.Count; i++)
                    if (thunder[i] != null) thunder[i].Charged = false;
                thunder.Clear();
                if (Hum != null) Hum.ZapLevel = 0;
            }

            public override void ApplyMods()
            {
                // Applies at every stage: rest is multiplied by 1.15.
                if (Kit != null) Kit.RestScale *= LongerRest;
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Shock);
                if (Zap == null || Hum == null) return;

                Hum.ZapLevel = Zap.Level;

                for (int i = thunder.Count - 1; i >= 0; i--)
                    if (thunder[i] == null || !thunder[i].isActiveAndEnabled)
                        thunder.RemoveAt(i);

                // The result of Tick is kept before Ready is checked. If the fuse is ready and at
                // least one bee takes a charge, the charge is spent. Otherwise, a tick that fired
                // defers Fallback, whether the fuse was not ready or no bee was free.
                bool fired = fuse.Tick(dt, Zap.VolleyInterval);
                if (fuse.Ready && ChargeBees(Zap.StrikeCount) > 0) fuse.Spend();
                else if (fired && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }

                // For example, 5 charged bees give 1 + 0.08 × 5 = 1.4 times shock damage.
                if (Stage >= 2 && thunder.Count > 0)
                    WeaponMods.MulDynamicDamage(Element.Shock, 1f + PerCharge * thunder.Count);
            }

            /// <summary>
            /// Makes two passes: the first takes only resting bees, the second takes any bee. It
            /// stops at n new charges or 12 tracked bees. Carried bees are skipped, and the
            /// Contains check keeps the second pass from adding first-pass bees again. Thunder is
            /// called once per batch, and the number charged is returned.
            /// </summary>
            private int ChargeBees(int n)
            {
                int done = 0;
                List<HiveBee> bees = Hum.Bees;
                // Resters first
                for (int pass = 0; pass < 2 && done < n; pass++)
                {
                    for (int i = 0; i < bees.Count && done < n && thunder.Count < MaxThunder; i++)
                    {
                        HiveBee b = bees[i];
                        if (b == null || b.Carried || thunder.Contains(b)) continue;
                        if (pass == 0 && !b.IsResting) continue;
                        thunder.Add(b);
                        b.Charged = true;
                        done++;
                        if (Kit != null) Kit.ChargeBee(b);
                    }
                }

                if (done > 0 && Kit != null) Kit.CallThunder();
                return done;
            }

            protected override void OnStung(HiveBee b, Enemy e, float damage)
            {
                // Only tracked charged bees count. Removing the bee here gives each charge one
                // strike, and nothing is queued once 12 strikes are waiting.
                if (!thunder.Remove(b)) return;
                if (stings.Count >= MaxThunder) return;
                b.Charged = false;
                Fx.Burst(FxKind.Spark, b.transform.position, HiveLooks.Arc(HiveLooks.Tier(Zap != null ? Zap.Level : 1)), 6, 3f, 0.07f, 0.2f, 0.05f);
                stings.Add(new Sting { From = b.transform.position, Target = new EnemyRef(e) });
                if (strikeQueued) return;
                strikeQueued = true;
                FusionHost.Defer(strike);
            }

            /// <summary>
            /// Drains the whole queue in one call. ReportFired runs once per batch, and only if at
            /// least one target was still valid.
            /// </summary>
            private void Strike()
            {
                strikeQueued = false;
                if (Stage <= 0 || Zap == null) { stings.Clear(); return; }
                bool struck = false;
                for (int i = 0; i < stings.Count; i++)
                {
                    Sting s = stings[i];
                    if (!s.Target.Valid) continue;
                    Zap.ArcStrike(s.From, s.Target.Enemy, 1f);
                    struck = true;
                }
                stings.Clear();

                if (struck) Zap.ReportFired();
            }

            /// <summary>
            /// Runs only when fuse.Banked exceeds fuse.Max. It strikes up to StrikeCount random
            /// enemies within Zap.Range of the player, from the cloud belly or else the hive, and
            /// stops at the first search that finds none. The charge is spent only if something was
            /// struck.
            /// </summary>
            private void Fallback()
            {
                fallbackQueued = false;
                if (Stage <= 0 || Zap == null || Hum == null) return;
                if (fuse.Banked <= fuse.Max) return;
                Vector3 from = Kit != null ? Kit.CloudBelly : Hum.Hive;
                int done = 0;
                for (int i = 0, n = Zap.StrikeCount; i < n; i++)
                {
                    Enemy e = FusionUtil.RandomNear(Player.Position, Zap.Range);
                    if (e == null) break;
                    Zap.ArcStrike(from, e, 1f);
                    done++;
                }
                if (done == 0) return;
                fuse.Spend();
                Zap.ReportFired();
                if (Kit != null) Kit.CallThunder();
            }

            /// <summary>
            /// From stage 3, every tracked bee loses its charge even when no enemy is found for it,
            /// and the list is emptied.
            /// </summary>
            private void OnSmoker()
            {
                if (Stage < 3 || Zap == null || Hum == null) return;
                for (int i = 0; i < thunder.Count; i++)
                {
                    HiveBee b = thunder[i];
                    if (b == null) continue;
                    b.Charged = false;
                    Enemy e = FusionUtil.RandomNear(Player.Position, Zap.Range);
                    if (e == null) continue;
                    Zap.ArcStrike(b.transform.position, e, SmokerScale);
                }
                thunder.Clear();
            }
        }

        /// <summary>
        /// Each tick binds the first bees to the blade roots, one bee per blade. From stage 2,
        /// every 0.35 seconds each bound bee stings the nearest enemy within 1.2 of its blade.
        /// </summary>
        private sealed class WaspKnives : HumInteraction
        {
            public const float StingEvery = 0.35f;
            public const float Reach = 1.2f;
            public const float Softer = 0.85f;
            private const float HeadScale = 1.5f;

            private float stingTimer;
            private readonly List<Vector3> blades = new List<Vector3>(16);
            private readonly List<Transform> roots = new List<Transform>(16);

            public override void ApplyMods()
            {
                // Multiplies StingScale by 0.85 and swaps the blade skin while the fusion applies.
                if (Kit != null) Kit.StingScale *= Softer;
                if (Blades != null) Blades.SkinOverride = BladeSkin.Stinger;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && Hum != null) Hum.WaspLevel = 0;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Hum != null) Hum.WaspLevel = 0;
            }

            public override void OnTick(float dt)
            {
                if (Blades == null || Hum == null) return;

                int tier = HiveLooks.Tier(Blades.Level);
                Hum.WaspLevel = Blades.Level;
                Blades.SkinTier = tier;
                Blades.GetBladePositions(blades);
                Blades.GetBladeRoots(roots);
                List<HiveBee> bees = Hum.Bees;

                // Takes the smaller count, so 6 blades and 4 bees bind 4. The roots list is
                // indexed alongside, so it needs at least as many entries as the blades list.
                int n = Mathf.Min(blades.Count, bees.Count);
                // Works out as 1.5 × reach / 0.6: a reach of 0.6 gives 1.5, and a reach of 1.2
                // gives 3.
                float head = HeadScale * Blades.BladeReach / 0.6f;
                for (int i = 0; i < n; i++)
                    if (bees[i] != null) bees[i].Carry(roots[i], head, tier);

                if (Stage < 2) return;
                stingTimer -= dt;
                if (stingTimer > 0f) return;
                stingTimer = StingEvery;

                for (int i = 0; i < n; i++)
                {
                    HiveBee b = bees[i];
                    if (b == null) continue;
                    Enemy e = AreaHits.Nearest(blades[i], Reach);
                    if (e == null) continue;
                    // Damage is rolled from Hum.StingDamage and dealt inside a Summon attunement
                    // scope. RaiseStung then passes the bee, the enemy and the rolled damage on,
                    // so Stung handlers also see blade stings.
                    float d = Stats.RollDamage(Hum.StingDamage, out bool crit);
                    Blades.Jab(i);
                    HiveLooks.WaspSting(blades[i], e.Position, tier);
                    using (Attunement.Begin(CarrierType.Summon))
                        EquipmentCombat.Deal(e, d, crit, Vector3.zero, EquipmentDamage.Summon);
                    Hum.RaiseStung(b, e, d);
                }
            }
        }

        /// <summary>
        /// Shortens the glaze by 3 seconds, never below 1: 5 becomes 2, and 3 becomes 1. While
        /// glazed, every 0.5 seconds it burns enemies within 1.6 of the player for LevelPower(8, 3)
        /// × Stage.
        /// </summary>
        private sealed class HoneycombBolt : PerkCell
        {
            public const float Shorter = 3f;
            public const float Contact = 1.6f;
            public const float Every = 0.5f;
            private float timer;

            public override void ApplyMods()
            {
                BeekeeperKit kit = KitOf(Host);
                if (kit != null) kit.GlazeSeconds = Mathf.Max(1f, kit.GlazeSeconds - Shorter);
            }

            public override void OnTick(float dt)
            {
                // The timer keeps falling while unglazed and is reset only after a glazed check,
                // so the first check after glazing runs at once.
                timer -= dt;
                if (timer > 0f) return;
                BeekeeperKit kit = KitOf(Host);
                if (kit == null || !kit.Glazed) return;
                timer = Every;

                float dmg = LevelPower(8f, 3f) * Stage;
                // The rented list is returned once the ignite loop is done.
                List<Enemy> near = AreaHits.Rent();
                EnemyRegistry.Query(Player.Position, Contact, near, true);
                foreach (Enemy e in near)
                    if (e.IsAlive) e.Ignite(dmg, 3f);
                AreaHits.Return(near);
            }
        }

        /// <summary>
        /// Zap hits on a living, slowed enemy that is not already stunned stun it for 0.6 seconds;
        /// stunned enemies are left alone.
        /// </summary>
        private sealed class StickyZap : PerkCell
        {
            public const float StunSeconds = 0.6f;

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Zap || !e.IsAlive || !e.IsSlowed || e.IsStunned) return;
                e.Stun(StunSeconds);
                Fx.Burst(FxKind.Spark, e.Position, BeekeeperKit.Honey, 6, 3f, 0.1f, 0.3f, 0.2f);
            }
        }

        /// <summary>
        /// Adds 2 steel count per stage, so stage 3 adds 6.
        /// </summary>
        private sealed class ColonyBlades : PerkCell
        {
            public const int BladesPerRank = 2;

            public override void ApplyMods()
            {
                WeaponMods.AddCount(Element.Steel, BladesPerRank * Stage);
            }
        }

        /// <summary>
        /// Each queen release adds n pending strikes. They fire 0.1 seconds apart at half scale,
        /// each on a random enemy near the player.
        /// </summary>
        private sealed class RoyalZap : PerkCell
        {
            public const float Spacing = 0.1f;
            public const float LongerQueen = 1.2f;
            public const float Scale = 0.5f;

            private BeekeeperKit kit;
            private System.Action<int> onQueen;
            private int pending;
            private float next;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                // Stage is checked only when the release happens. Setting next to the current time
                // lets the first strike fire on the next tick.
                onQueen = n => { if (Stage > 0) { pending += n; next = Time.time; } };
                if (kit != null) kit.QueenReleased += onQueen;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.QueenReleased -= onQueen;
            }

            public override void ApplyMods()
            {
                if (kit != null) kit.QueenScale *= LongerQueen;
            }

            /// <summary>
            /// OnTick checks only pending, Zap and the spacing time. A strike that finds no enemy
            /// is still used up.
            /// </summary>
            public override void OnTick(float dt)
            {
                if (pending <= 0 || Zap == null || Time.time < next) return;
                next = Time.time + Spacing;
                pending--;
                Enemy e = FusionUtil.RandomNear(Player.Position, Zap.Range);
                if (e != null) Zap.StrikeAt(e, Scale);
            }
        }

        /// <summary>
        /// A bee's first sting burns the enemy for twice the sting damage. Rest grows 25% per
        /// stage, so stage 2 multiplies it by 1.5.
        /// </summary>
        private sealed class AfricanizedBolt : PerkCell
        {
            public const float DiveShare = 2f;
            public const float LongerPerRank = 0.25f;

            private TheHumWeapon hum;
            private System.Action<HiveBee, Enemy, float> onSting;

            protected override void OnBind()
            {
                hum = HumOf(Host);
                // Only a bee's first sting sets a fire
                onSting = (b, e, d) =>
                {
                    if (Stage <= 0 || b.Stings != 1 || !e.IsAlive) return;
                    e.Ignite(d * DiveShare, 3f);
                };
                if (hum != null) hum.Stung += onSting;
            }

            public override void OnUnbind()
            {
                if (hum != null) hum.Stung -= onSting;
            }

            public override void ApplyMods()
            {
                BeekeeperKit kit = KitOf(Host);
                if (kit != null) kit.RestScale *= 1f + LongerPerRank * Stage;
            }
        }

        /// <summary>
        /// The as-casts give null when the host's kit or signature is another type, which is why
        /// every caller checks for null.
        /// </summary>
        private static BeekeeperKit KitOf(FusionHost h) => h.Kit as BeekeeperKit;
        private static TheHumWeapon HumOf(FusionHost h) => h.Signature as TheHumWeapon;

        /// <summary>
        /// Gives the squared distance in the x-z plane only; for example, (0,5,0) and (3,0,4) give
        /// 9 + 16 = 25.
        /// </summary>
        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
