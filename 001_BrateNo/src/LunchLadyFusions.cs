using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The Lunch Lady's 9 intersections.
    // Signature x weapon: numbered tracks, the big payoff. Perk x weapon:
    // weapon cells.
    public static class LunchLadyFusions
    {
        private const string Id = "lunchlady";

        // Puddles within this crawl of each other catch fire as one blaze.
        public const float ChainGap = 1.0f;
        public const int MaxChain = 12;
        // The crawl, so the blaze reads: a beat per link.
        public const float FlashStep = 0.07f;

        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new Flambe(), Id, "Flambé", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new CafeteriaBlessing(), Id, "Cafeteria Blessing", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new Microwave(), Id, "Microwave", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new CarvingStation(), Id, "Carving Station", typeof(OrbitWeapon), 2));

            into.Add(FusionCatalog.Cell<HotBolt>(new HotBolt(), "hot", "Extra Hot + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<HotZap>(new HotZap(), "hot", "Extra Hot + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<LeftoversBolt>(new LeftoversBolt(), "leftovers", "Leftovers + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.FoodDrops));
            into.Add(FusionCatalog.Cell<LeftoversAura>(new LeftoversAura(), "leftovers", "Leftovers + Holy Aura", typeof(AuraWeapon), CellRequirement.FoodDrops));
            into.Add(FusionCatalog.Cell<FoodFightAura>(new FoodFightAura(), "foodfight", "Food Fight + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
        }

        // --- the foreman's shared helpers ------------------------------------

        private static LunchLadyKit KitOf(FusionHost h) => h.Kit as LunchLadyKit;
        private static DailySpecialWeapon LadleOf(FusionHost h) => h.Signature as DailySpecialWeapon;

        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        // The puddle slopping under this point, if any.
        private static SlopPuddle PuddleAt(Vector3 point)
        {
            List<SlopPuddle> active = SlopPuddle.Active;
            for (int i = 0; i < active.Count; i++)
            {
                if (active[i].Contains(point)) return active[i];
            }

            return null;
        }

        /// <summary>
        /// Shared scratch lists, reused to avoid allocating per blaze. IgniteConnected must not run
        /// inside itself, or the inner call would clear the outer's chain.
        /// </summary>
        private static readonly List<SlopPuddle> chain = new List<SlopPuddle>(MaxChain);
        /// <summary>
        /// Parallel to chain: the index of the puddle each link caught from, or -1 for the first.
        /// </summary>
        private static readonly List<int> caughtFrom = new List<int>(MaxChain);

        // Lights a puddle and every puddle connected to it by the crawl. Fire
        // spreads from a coal to a link, so the blaze has a path and a speed.
        private static void IgniteConnected(SlopPuddle first)
        {
            chain.Clear();
            caughtFrom.Clear();
            chain.Add(first);
            caughtFrom.Add(-1);

            List<SlopPuddle> active = SlopPuddle.Active;
            // Breadth-first: chain grows while this loop walks it, so puddles found late get
            // scanned in turn. Both loops stop once MaxChain puddles are held, so a big field
            // lights at most 12.
            for (int i = 0; i < chain.Count && chain.Count < MaxChain; i++)
            {
                SlopPuddle from = chain[i];
                for (int j = 0; j < active.Count && chain.Count < MaxChain; j++)
                {
                    SlopPuddle next = active[j];
                    if (chain.Contains(next)) continue;
                    float reach = from.Radius + next.Radius + ChainGap;
                    // Distances are compared flat on x and z with squares, so no square root. Two
                    // puddles of radius 1.5 link when their centres are under 1.5 + 1.5 + 1.0 = 4
                    // apart (squared, 16).
                    if (FlatSqr(from.transform.position, next.transform.position) < reach * reach)
                    {
                        chain.Add(next);
                        caughtFrom.Add(i);
                    }
                }
            }

            // Depth in the chain sets the beat, so the fire visibly crawls.
            for (int i = 0; i < chain.Count; i++)
            {
                // A puddle disabled since it was gathered is skipped, though its links still count
                // toward depth.
                if (!chain[i].isActiveAndEnabled) continue;
                int depth = 0;
                // Walks caughtFrom back to the first puddle. A puddle three links out gets depth 3
                // and ignites after 3 * 0.07 = 0.21 seconds.
                for (int link = caughtFrom[i]; link >= 0; link = caughtFrom[link]) depth++;
                // The spark starts at the puddle it caught from, so the fire visibly travels along
                // the link. The first puddle sparks from itself.
                Vector3 spark = caughtFrom[i] >= 0
                    ? chain[caughtFrom[i]].transform.position
                    : chain[i].transform.position;
                chain[i].Ignite(depth * FlashStep, spark);
            }

            // Cleared again so the static lists hold no puddle references between blazes.
            chain.Clear();
            caughtFrom.Clear();
        }

        // A Hot puddle under a Shock bolt: the steam explosion.
        private static void Geyser(PlayerStats stats, SlopPuddle p, float damage, bool big, Player player)
        {
            // Radius is scaled 1.2, and 1.56 when big. A radius-2 puddle gives 2.4, or 3.12 when
            // big.
            float radius = p.Radius * (big ? 1.3f : 1f) * 1.2f;
            Vector3 at = p.transform.position;
            // Reusable puddle: the next blaze should be a fresh set of pops.
            p.Struck = 0;

            Fx.Burst(FxKind.Puff, at + Vector3.up * 0.5f, new Color(0.92f, 0.94f, 0.98f, 0.8f), 18, 6f, 0.6f, 0.7f, radius * 0.5f);
            Fx.Ring(at, new Color(0.92f, 0.94f, 0.98f), radius, 28, 0.35f);
            DamagePopups.Spawn(at + Vector3.up * 2f, "GEYSER!", LunchLadyKit.SlopHot, 1.2f);

            List<Enemy> hits = AreaHits.Rent();
            EnemyRegistry.Query(at, radius, hits, exactCircle: true);
            using (ElementContext.Set(Element.Shock, CarrierType.None))
            {
                foreach (Enemy e in hits)
                {
                    if (!e.IsAlive) continue;
                    bool crit = false;
                    float d = stats != null ? stats.RollDamage(damage * 1.5f, out crit) : damage;
                    EquipmentCombat.Deal(e, d, crit, Vector3.zero, EquipmentDamage.Other, null);
                    if (!e.IsAlive) continue;
                    Vector3 away = e.Position - at;
                    away.y = 0f;
                    // An enemy within 0.1 of the centre has no usable direction, so a random one
                    // is used instead.
                    e.Hurl((away.sqrMagnitude > 0.01f ? away.normalized : Random.insideUnitSphere) * 9f, 0.35f, d * 0.3f, stats, 600f);
                }
            }
            AreaHits.Return(hits);
        }

        // --- signature fusions (Daily Special) --------------------------------

        private sealed class Flambe : Fusion
        {
            public const float RawLife = 8f;
            public const float BuffSeconds = 8f;
            public const int Bank = 2;

            private LunchLadyKit kit;
            private DailySpecialWeapon ladle;
            private System.Action<FoodPickup> onAte;
            private System.Action<SlopPuddle, bool> onSplat;
            private System.Func<bool> lightFuse;
            private System.Action fallback;
            private bool fallbackQueued;
            private readonly FusionFuse fuse = new FusionFuse(Bank);

            protected override void OnBind()
            {
                kit = KitOf(Host);
                ladle = LadleOf(Host);
                onAte = f =>
                {
                    if (Stage < 3 || f == null || !f.Cooked) return;
                    kit.HelpingBuffUntil = Time.time + BuffSeconds;
                    DamagePopups.Spawn(Player.Position + Vector3.up * 2.4f, "KITCHEN FIRE!", LunchLadyKit.SlopHot, 1f);
                };
                onSplat = OnSplat;
                // The ladle asks before it fires: a banked charge lights a coal.
                lightFuse = () => Stage > 0 && Bolt != null && fuse.Spend();
                fallback = Fallback;
                if (kit != null) kit.Ate += onAte;
                if (ladle != null)
                {
                    ladle.LightFuse = lightFuse;
                    ladle.Splatted += onSplat;
                }
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Ate -= onAte;
                if (ladle == null) return;
                // Cleared only if the ladle still holds this fusion's delegate, so one set later
                // by another binder is left in place.
                if (ladle.LightFuse == lightFuse) ladle.LightFuse = null;
                ladle.Splatted -= onSplat;
                ladle.FireLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                // Only a drop to stage 0 or below wipes the banked charges and the ladle's fire
                // level.
                if (stage > 0) return;
                fuse.Clear();
                if (ladle != null) ladle.FireLevel = 0;
            }

            // The splat fell fused: light the puddle it made and its crawl,
            // and fire a volley from a coal on it.
            private void OnSplat(SlopPuddle p, bool fused)
            {
                if (!fused || Stage <= 0 || Bolt == null || p == null) return;
                IgniteConnected(p);
                Vector3 coal = p.transform.position + Vector3.up * 0.3f;
                Bolt.FireVolleyFrom(coal, 1f);
                Fx.Burst(FxKind.Spark, coal, StatusTuning.BurnColor, 16, 5f, 0.14f, 0.4f, p.Radius * 0.4f);
            }

            private Vector3 LadleTip()
            {
                if (kit != null && kit.ModelRig != null && kit.ModelRig.Point("Ladle") != null)
                {
                    return kit.ModelRig.Point("Ladle").position;
                }
                return Player.Position;
            }

            // The unlucky knock: the coal that never came, fired from the ladle.
            private void Fallback()
            {
                fallbackQueued = false;
                if (Stage <= 0 || Bolt == null) return;
                // Fires only when the fuse holds more than its max. The charge is spent only if
                // the volley actually fired.
                if (fuse.Banked > fuse.Max && Bolt.FireVolleyFrom(LadleTip() - Vector3.up * 0.3f))
                {
                    fuse.Spend();
                }
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Fire);
                if (ladle != null) ladle.FireLevel = Bolt != null ? Bolt.Level : 0;
                if (Bolt == null) return;
                // fallbackQueued keeps more than one deferred fallback from queuing before the
                // first runs. Fallback resets it.
                if (fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
            }

            // Every stage: raw food dies sooner (the doctrine's cost).
            public override void ApplyMods()
            {
                if (kit == null) return;
                // Min, so this only ever shortens raw food life and never undoes a shorter one
                // already set.
                kit.RawFoodLife = Mathf.Min(kit.RawFoodLife, RawLife);
                // Stage gates are cumulative. Stage 3 has raw-life cut, fire cooking and lasting
                // fire together.
                if (Stage >= 2) kit.FireCooksFood = true;
                if (Stage >= 3) SlopPuddle.KeepBurning = true;
            }

            // Carpet Blaze: the bolt's hits on the slop light its crawl.
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Bolt) return;
                SlopPuddle p = PuddleAt(e.FeetPosition);
                if (p != null) IgniteConnected(p);
            }
        }

        // Cafeteria Blessing: the aura, holy now, blesses whatever stands in
        // the slop it covers and heals the player standing in it.
        private sealed class CafeteriaBlessing : Fusion
        {
            public const float Every = 0.5f;
            public const float HealPerSecond = 0.005f;
            public const float AuraDamage = 0.75f;
            // Stage 3: twice the food chance inside the aura.
            public const float DoubleFood = 2f;
            // Stage 2: two more helpings on the serving cap.
            public const int ExtraHelpings = 2;

            private static readonly Color CafeteriaGold = new Color(1f, 0.86f, 0.55f);
            private float timer;
            private DailySpecialWeapon ladle;

            protected override void OnBind()
            {
                ladle = LadleOf(Host);
            }

            public override void OnUnbind()
            {
                if (ladle != null) ladle.HolyLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && ladle != null) ladle.HolyLevel = 0;
            }

            // Every stage: the blessing is always holy.
            public override void ApplyMods()
            {
                WeaponMods.MulDamage(Element.Holy, AuraDamage);
                if (Aura != null) Aura.TintOverride = CafeteriaGold;
                LunchLadyKit kit = KitOf(Host);
                if (kit == null) return;
                if (Stage >= 2) kit.ServingCapBonus += ExtraHelpings;
                if (Stage >= 3) kit.FoodChanceInAura *= DoubleFood;
            }

            public override void OnTick(float dt)
            {
                if (ladle != null) ladle.HolyLevel = Aura != null ? Aura.Level : 0;
                timer -= dt;
                // The pass runs once per Every, 0.5 seconds. The timer still counts down while the
                // aura is missing, so the first pass after it returns is immediate.
                if (timer > 0f || Aura == null) return;
                timer = Every;

                float damage = LevelPower(6f, 2f);
                // Feet are taken one unit below the player's position for the puddle test.
                Vector3 feet = Player.Position + Vector3.down;
                bool healed = false;
                List<SlopPuddle> active = SlopPuddle.Active;
                List<Enemy> hits = AreaHits.Rent();
                for (int i = 0; i < active.Count; i++)
                {
                    SlopPuddle p = active[i];
                    if (!Aura.Covers(p.transform.position)) continue;
                    EnemyRegistry.Query(p.transform.position, p.Radius, hits, exactCircle: true);
                    foreach (Enemy e in hits)
                    {
                        if (e.IsAlive) e.Bless(damage, 4f);
                    }
                    // The heal is granted once per pass, however many covered puddles the player
                    // stands in.
                    if (!healed && p.Contains(feet)) healed = true;
                    Fx.Ring(p.transform.position + Vector3.up * 0.08f, CafeteriaGold, p.Radius * 0.7f, 10, 0.25f);
                    if (Random.value < 0.3f)
                    {
                        Fx.Burst(FxKind.Spark, p.transform.position + Vector3.up * 0.2f, StatusTuning.HolyColor, 2, 1f, 0.1f, 0.5f, p.Radius * 0.6f);
                    }
                }
                AreaHits.Return(hits);

                if (healed)
                {
                    // Halved because a pass comes every 0.5 seconds, so the heal works out to 0.5%
                    // of max health per second. With 200 max, that is 0.5 per pass and 1 per
                    // second.
                    Player.Health.Heal(Player.Health.Max * HealPerSecond * 0.5f, equipment: true);
                    Fx.Burst(FxKind.Spark, feet + Vector3.up * 0.3f, CafeteriaGold, 3, 1f, 0.1f, 0.5f, 0.3f);
                }
            }
        }

        // Microwave: the zap, chained. The ladle sparks the puddle it lands
        // in: volts run the slop. Zapped slop boils; at Stage 2 the steam
        // leaves a visible zone. Boiling slop near the player blinds its own
        // fire. A hot puddle or Stage 3 turns repeated pops into a geyser.
        private sealed class Microwave : Fusion
        {
            public const float BoilSeconds = 3f;
            public const float ScaldShare = 0.5f;
            public const float BlindRange = 2f;
            public const float NukeReach = 6f;
            public const float GeyserShare = 1.5f;
            public const float GeyserRadius = 1.2f;
            public const float LaunchSpeed = 9f;
            public const float LaunchSeconds = 0.35f;
            public const int StrikesToErupt = 2;
            public const int Bank = 2;

            private DailySpecialWeapon ladle;
            private System.Func<bool> zapFuse;
            private System.Action<SlopPuddle> onSparked;
            private System.Action fallback;
            private bool fallbackQueued;
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            private readonly List<Enemy> picks = new List<Enemy>(16);
            private bool blind;

            protected override void OnBind()
            {
                ladle = LadleOf(Host);
                zapFuse = () => Stage > 0 && Zap != null && !blind && fuse.Spend();
                onSparked = OnSparked;
                fallback = Fallback;
                if (ladle != null)
                {
                    ladle.ZapFuse = zapFuse;
                    ladle.Sparked += onSparked;
                }
            }

            public override void OnUnbind()
            {
                if (ladle == null) return;
                if (ladle.ZapFuse == zapFuse) ladle.ZapFuse = null;
                ladle.Sparked -= onSparked;
                ladle.ZapLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                if (ladle != null) ladle.ZapLevel = 0;
            }

            // The ladle's spark lands in the puddle it fell in: the volts find
            // grounded enemies in the slop first, then anyone nearby.
            private void OnSparked(SlopPuddle p)
            {
                if (Stage <= 0 || Zap == null || p == null) return;
                Vector3 at = p.transform.position;
                picks.Clear();
                List<Enemy> hits = AreaHits.Rent();
                EnemyRegistry.Query(at, p.Radius, hits, exactCircle: true);
                foreach (Enemy e in hits)
                {
                    // Grounded enemies standing in the slop are preferred. Flyers only get picked
                    // by the wider NukeReach fallback below.
                    if (e.IsAlive && !e.Definition.flying) picks.Add(e);
                }
                if (picks.Count == 0)
                {
                    EnemyRegistry.Query(at, NukeReach, hits, exactCircle: true);
                    foreach (Enemy e in hits)
                    {
                        if (e.IsAlive) picks.Add(e);
                    }
                }
                AreaHits.Return(hits);
                if (picks.Count == 0) return;

                Vector3 spark = at + Vector3.up * 0.2f;
                int arcs = Zap.StrikeCount;
                for (int i = 0; i < arcs; i++)
                {
                    // Arcs go round-robin over the picks. Five arcs over two enemies land 3 and 2.
                    Zap.ArcStrike(spark, picks[i % picks.Count]);
                }
                Zap.ReportFired();
                Fx.Burst(FxKind.Spark, spark, StatusTuning.ShockColor, 14, 4f, 0.09f, 0.3f, p.Radius * 0.5f);
                DamagePopups.Spawn(at + Vector3.up * 1.8f, "DING!", StatusTuning.ShockColor, 1.1f);
            }

            // The unlucky knock: no puddle caught the spark, so arcs leap
            // from the ladle's tip at random nearby enemies.
            private void Fallback()
            {
                fallbackQueued = false;
                // Like the bolt's fallback, this acts only when the fuse holds more than its max,
                // and never while blind.
                if (Stage <= 0 || Zap == null || blind || fuse.Banked <= fuse.Max) return;

                LunchLadyKit kit = KitOf(Host);
                Transform tip = (kit != null && kit.ModelRig != null) ? kit.ModelRig.Point("Ladle") : null;
                Vector3 origin = tip != null ? tip.position : Player.Position + Vector3.up * 0.5f;

                int landed = 0;
                int arcs = Zap.StrikeCount;
                for (int i = 0; i < arcs; i++)
                {
                    Enemy pick = FusionUtil.RandomNear(origin, Zap.Range);
                    if (pick == null) break;
                    Zap.ArcStrike(origin, pick);
                    landed++;
                }
                // No enemy in range means no charge is spent and no fire is reported.
                if (landed == 0) return;

                fuse.Spend();
                Zap.ReportFired();
            }

            // The zap boils the slop it hits. Stage 2: the boil leaves a steam
            // zone. Stage 3 or a hot puddle: repeated pops erupt as a geyser.
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Zap) return;
                SlopPuddle p = PuddleAt(e.FeetPosition);
                if (p == null) return;

                // A hot puddle counts only while the Extra Hot + Lightning cell is up.
                bool hotBolt = p.Hot && FusionHost.StageOf("hot:zap") > 0;

                if (!p.Boiling)
                {
                    // Steam goes up: a scald on whatever's standing there.
                    p.Boil(BoilSeconds);
                    // The first pop counts as strike 1, so with StrikesToErupt 2 the next zap on
                    // the still-boiling puddle can erupt.
                    p.Struck = 1;
                    Vector3 at = p.transform.position;
                    Fx.Burst(FxKind.Puff, at + Vector3.up * 0.4f, new Color(0.92f, 0.94f, 0.98f, 0.7f), 8, 3f, 0.5f, 0.6f, p.Radius * 0.5f);
                    AreaHits.Damage(Stats, at, p.Radius, damage * ScaldShare, 0f, null);
                    // Stage 2: a visible steam zone over the puddle.
                    if (Stage >= 2) StatusZone.Spawn(StatusZone.Kind.Steam, at, p.Radius, 3f, StatusKind.Burning, 0f, false);
                    // Stage 3: the first pop of a hot puddle erupts at once.
                    if (Stage >= 3 && hotBolt) Geyser(Stats, p, damage, hotBolt, Player);
                    return;
                }

                // An already-boiling puddle: count the pops toward the geyser.
                p.Struck++;
                if ((Stage >= 3 || hotBolt) && p.Struck >= StrikesToErupt)
                {
                    Geyser(Stats, p, damage, hotBolt, Player);
                }
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Shock);
                if (ladle != null) ladle.ZapLevel = Zap != null ? Zap.Level : 0;

                // Boiling slop close to the player blinds the fuse and the
                // player's own fire.
                Vector3 me = Player.Position;
                List<SlopPuddle> active = SlopPuddle.Active;
                // Recomputed every tick. zapFuse and Fallback read it, so standing within 2 units
                // of boiling slop stops both at once.
                blind = false;
                for (int i = 0; i < active.Count; i++)
                {
                    SlopPuddle p = active[i];
                    if (!p.Boiling || FlatSqr(p.transform.position, me) > BlindRange * BlindRange) continue;
                    // The mist in your lungs: your own fire plays dead too.
                    WeaponMods.Silence(Element.Fire);
                    blind = true;
                    break;
                }
                // While blind, the fuse does not tick, so no fallback builds up during the mist.
                if (Zap == null || blind) return;
                if (fuse.Tick(dt, Zap.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
            }
        }

        // Carving Station: the cleaver. A blade over a puddle SCOOPS it (the
        // slop is lobbed at the nearest enemy) and shrinks what's left. At
        // Stage 2 the blade also saws a food piece into two.
        private sealed class CarvingStation : Fusion
        {
            public const float Check = 0.2f;
            public const float ScoopEvery = 0.6f;
            public const float Shrink = 0.85f;
            public const float FlingRange = 10f;
            public const float GlobSize = 0.6f;
            public const float CarveRange = 0.9f;
            public const float SplitOffset = 0.8f;

            private float timer;
            private float scoopReady;
            private DailySpecialWeapon station;

            protected override void OnBind()
            {
                station = LadleOf(Host);
            }

            public override void OnUnbind()
            {
                if (station != null) station.CarveLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && station != null) station.CarveLevel = 0;
            }

            // The swing becomes the cleaver: the heavy skin is the look.
            public override void ApplyMods()
            {
                if (Blades != null) Blades.SkinOverride = BladeSkin.Cleaver;
            }

            private readonly List<Vector3> blades = new List<Vector3>(16);

            public override void OnTick(float dt)
            {
                if (station != null) station.CarveLevel = Blades != null ? Blades.Level : 0;
                timer -= dt;
                if (timer > 0f || Blades == null) return;
                // Blade checks run every 0.2 seconds, not every frame.
                timer = Check;

                Blades.GetBladePositions(blades);

                // The scoop. Throttled hard: several blades often sit over the
                // same puddle, and one scoop per beat is plenty.
                if (Time.time >= scoopReady)
                {
                    DailySpecialWeapon grabber = LadleOf(Host);
                    if (grabber != null)
                    {
                        for (int i = 0; i < blades.Count; i++)
                        {
                            SlopPuddle puddle = PuddleUnder(blades[i]);
                            if (puddle == null) continue;
                            Enemy target = AreaHits.Nearest(blades[i], FlingRange);
                            // With no enemy within FlingRange of this blade, the scan stops for
                            // this check rather than trying the other blades.
                            if (target == null) break;

                            scoopReady = Time.time + ScoopEvery;
                            grabber.Lob(blades[i], target.FeetPosition, GlobSize);
                            puddle.Shrink(Shrink);
                            break;
                        }
                    }
                }

                // The cut (Stage 2): a food piece under a blade is sawed in
                // two. The second half carries the first's cook state.
                if (Stage < 2) return;
                LunchLadyKit kit = KitOf(Host);
                if (kit == null) return;
                List<FoodPickup> food = FoodPickup.Active;
                // Walks backwards because DropFood adds to the list being walked. The new half
                // lands past the cursor and is not visited this pass.
                for (int f = food.Count - 1; f >= 0; f--)
                {
                    // Guards against the list having shrunk during the pass.
                    if (f >= food.Count) continue;
                    FoodPickup piece = food[f];
                    if (piece.Carved) continue;
                    for (int i = 0; i < blades.Count; i++)
                    {
                        if (FlatSqr(blades[i], piece.transform.position) > CarveRange * CarveRange) continue;

                        // Both halves are marked Carved, so neither is sawed again and one piece
                        // can split only once.
                        piece.Carved = true;
                        Vector2 fling = Random.insideUnitCircle.normalized * SplitOffset;
                        FoodPickup second = kit.DropFood(piece.transform.position + new Vector3(fling.x, -0.4f, fling.y));
                        if (second != null)
                        {
                            second.Carved = true;
                            // The second half copies the first's cooked state.
                            if (piece.Cooked) second.Cook();
                        }
                        break;
                    }
                }
            }

            private static SlopPuddle PuddleUnder(Vector3 p)
            {
                List<SlopPuddle> active = SlopPuddle.Active;
                for (int i = 0; i < active.Count; i++)
                {
                    // Strictly inside the radius on the flat plane. A blade exactly on the rim
                    // does not count.
                    if (FlatSqr(active[i].transform.position, p) < active[i].Radius * active[i].Radius) return active[i];
                }
                return null;
            }
        }

        // --- perk cells --------------------------------------------------------

        // Extra Hot + Fire Bolt: a bolt that hits over hot slop lights the
        // whole connected crawl.
        private sealed class HotBolt : PerkCell
        {
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Bolt) return;
                SlopPuddle p = PuddleAt(e.FeetPosition);
                if (p != null && p.Hot) IgniteConnected(p);
            }
        }

        // Extra Hot + Lightning: the Microwave reads this cell's stage to let
        // hot puddles erupt as a bigger geyser.
        private sealed class HotZap : PerkCell
        {
            public const float BigRadius = 1.3f;
            public const float SelfShare = 0.03f;
        }

        // Leftovers + Fire Bolt: eating cooked food flares up in a fire burst
        // around the player, which also singes the player a little.
        private sealed class LeftoversBolt : PerkCell
        {
            public const float Radius = 3f;
            public const float Push = 6f;
            public const float SelfShare = 0.015f;

            private LunchLadyKit kit;
            private System.Action<FoodPickup> onAte;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onAte = f =>
                {
                    // Only cooked food flares up; raw food does nothing here.
                    if (Stage <= 0 || f == null || !f.Cooked) return;
                    Vector3 at = Player.Position;
                    Fx.Burst(FxKind.Spark, at, StatusTuning.BurnColor, 14, 6f, 0.16f, 0.4f, 0.2f);
                    Fx.Ring(at + Vector3.down * 0.9f, StatusTuning.BurnColor, Radius, 24, 0.3f);
                    // Damage scales with Stage, so stage 2 deals twice the level power of stage 1.
                    AreaHits.Damage(Stats, at, Radius, LevelPower(15f, 5f) * Stage, Push, null, false, element: Element.Fire);
                    HurtPlayer(SelfShare);
                };
                if (kit != null) kit.Ate += onAte;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Ate -= onAte;
            }
        }

        // Leftovers + Holy Aura: food inside the circle comes out blessed;
        // eating blessed food starts a short regen for the player.
        private sealed class LeftoversAura : PerkCell
        {
            public const float RegenSeconds = 3f;
            public const float RegenPerSecond = 0.01f;
            public const float Check = 0.3f;

            private LunchLadyKit kit;
            private System.Action<FoodPickup> onAte;
            private float regenUntil;
            private float timer;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onAte = f =>
                {
                    if (Stage > 0 && f != null && f.Blessed) regenUntil = Time.time + RegenSeconds;
                };
                if (kit != null) kit.Ate += onAte;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Ate -= onAte;
            }

            public override void OnTick(float dt)
            {
                // A fresh blessed meal resets the window to 3 seconds; it does not stack.
                if (Time.time < regenUntil)
                {
                    // Applied per frame with dt: 1% of max health per second per stage. A 3-second
                    // regen at stage 2 restores 6%.
                    Player.Health.Heal(Player.Health.Max * RegenPerSecond * Stage * dt, equipment: true);
                }

                timer -= dt;
                if (timer > 0f || Aura == null) return;
                timer = Check;
                List<FoodPickup> food = FoodPickup.Active;
                for (int i = 0; i < food.Count; i++)
                {
                    // Blessing is one-way here. Food leaving the circle stays blessed.
                    if (!food[i].Blessed && Aura.Covers(food[i].transform.position)) food[i].Blessed = true;
                }
            }
        }

        // Food Fight + Holy Aura: while Food Fight is up, grounded food inside
        // the circle hops at the nearest grounded enemy the aura covers, a few
        // pieces per beat.
        private sealed class FoodFightAura : PerkCell
        {
            public const float Every = 1.2f;
            public const int Guards = 3;

            private float timer;

            public override void OnTick(float dt)
            {
                // The timer counts down even while Food Fight is off, so the first hop comes at
                // once when it turns on.
                timer -= dt;
                LunchLadyKit kit = KitOf(Host);
                if (timer > 0f || Aura == null || kit == null || !kit.FoodFight) return;
                timer = Every;

                int hopped = 0;
                List<FoodPickup> food = FoodPickup.Active;
                // At most Guards (3) pieces hop per 1.2-second beat.
                for (int i = 0; i < food.Count && hopped < Guards; i++)
                {
                    FoodPickup f = food[i];
                    if (!f.OnGround || !Aura.Covers(f.transform.position)) continue;
                    Enemy target = NearestInAura(f.transform.position);
                    // Every piece draws from the same set of enemies the aura covers. If one finds
                    // none, none will, so the loop stops.
                    if (target == null) break;
                    hopped++;
                    f.HopAt(target);
                }
            }

            private Enemy NearestInAura(Vector3 from)
            {
                // Only grounded enemies the aura covers are candidates.
                List<Enemy> hits = AreaHits.Rent();
                EnemyRegistry.Query(Aura.Center, Aura.CurrentRadius, hits, exactCircle: true);
                Enemy best = null;
                float bestDist = float.MaxValue;
                foreach (Enemy e in hits)
                {
                    // Flyers and the dead are skipped, so only grounded, living enemies are
                    // targeted.
                    if (!e.IsAlive || e.Definition.flying) continue;
                    float d = FlatSqr(e.Position, from);
                    if (d < bestDist) { bestDist = d; best = e; }
                }
                AreaHits.Return(hits);
                return best;
            }
        }
    }
}
