/*
 * Runs a run's cash economy. It pays out for kills and encounter rewards, scatters chests and
 * vendor stations over each region's floor, and sells their items and relics. SetupRegion clears
 * the old stations and flags a scatter, which Update retries until the navigation map is ready or
 * a three-second real-time deadline passes. TryScatter then places reserved props, vendors and
 * chests through Spread, so each kind keeps its distance from the others. Update also finds the
 * nearest station, opens chests, enters the shopping state for vendors, and routes shop choices to
 * Buy. Every charge goes through Wallet.Purchase with a grant delegate, and a station is consumed
 * only when that call reports success.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The per-run cash economy. Kills, objectives, wardens, demi-bosses and hunters pay cash
    /// (scaled by region depth and the player's Greed); chests cost more with every one bought and
    /// roll an item by rarity, weighted by Luck and damped for copies already owned; vendors sell
    /// up to three items of a rolled tier and may offer a god relic in place of the third.
    /// </summary>
    public sealed class RunEconomy : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the same instance, so an older instance
        /// being destroyed does not wipe out a newer one.
        /// </summary>
        public static RunEconomy Instance { get; private set; }

        /// <summary>
        /// Holds the run's cash; every payout and purchase in this class goes through it.
        /// </summary>
        public CashLedger Wallet { get; } = new CashLedger();

        // ── Tunables ──
        public static int ChestBasePrice = 25;
        /// <summary>
        /// Each bought chest multiplies the next price by this; see ChestPrice.
        /// </summary>
        public static float ChestPriceGrowth = 2f;
        /// <summary>
        /// When false, chestsBought persists across regions, so chest prices keep climbing for the
        /// whole run.
        /// </summary>
        public static bool ChestPriceResetsEachRegion = false;

        /// <summary>
        /// Inclusive range for the chest count per region; TryScatter adds one to the upper bound
        /// because System.Random.Next excludes it.
        /// </summary>
        public static int ChestsMin = 40, ChestsMax = 50;
        /// <summary>
        /// The chest chances are cumulative bands before Luck: legendary 6%, rare 27%, and the
        /// remaining 67% common, as traced in RollChestItem.
        /// </summary>
        public static float ChestLegendaryChance = 0.06f;
        public static float ChestRareChance = 0.27f;
        /// <summary>
        /// Vendor count range, inclusive like the chest range.
        /// </summary>
        public static int VendorsMin = 2, VendorsMax = 7;
        // Vendor item price per rarity, before region scaling.
        private static readonly int[] VendorPrice = { 40, 100, 160, 250 };
        /// <summary>
        /// Vendor tier bands, compared cumulatively in RollVendorTier: cutoffs at 0.08, 0.23 and
        /// 0.53; anything above is a common vendor.
        /// </summary>
        public static float VendorLegendaryChance = 0.08f;
        public static float VendorEpicChance = 0.15f;
        public static float VendorRareChance = 0.30f;
        /// <summary>
        /// Relic chance at a legendary vendor; an epic vendor uses 0.6 of it, which is 0.21.
        /// </summary>
        public static float VendorRelicChance = 0.35f;
        /// <summary>
        /// Base chance for a non-plain chest to hold a relic, multiplied by 1 + Luck.
        /// </summary>
        public static float ChestRelicChance = 0.03f;
        // A relic costs this many times a legendary item.
        public static float RelicPriceMult = 2f;
        /// <summary>
        /// Each owned copy adds this to the divisor of an item's chest weight: two copies give 1 /
        /// (1 + 0.5 × 2), half weight.
        /// </summary>
        public static float ChestRepeatDamping = 0.5f;
        /// <summary>
        /// Each StartGoldRush adds this many seconds, during which Greed is multiplied by
        /// GoldRushMultiplier.
        /// </summary>
        public static float GoldRushSeconds = 30f;
        public static float GoldRushMultiplier = 3f;

        /// <summary>
        /// Both feed RerollOdds.
        /// </summary>
        public const float RerollChance = 0.5f;
        public const float RerollBustHalf = 2f;

        // ── Run state ──
        public string Message { get; private set; } = "";
        /// <summary>
        /// Every live chest and vendor placed by this class; entries can become null once their
        /// objects are destroyed, which the loops check for.
        /// </summary>
        public readonly List<EquipmentStation> Stations = new List<EquipmentStation>();

        public string LastSource { get; private set; } = "";
        /// <summary>
        /// Starts far below any unscaledTime value, so no item counts as recently shown before the
        /// first ShowItem.
        /// </summary>
        public float LastItemAt { get; private set; } = -100f;
        /// <summary>
        /// Records an item for display, using unscaled time so time scaling does not shift the
        /// timestamp.
        /// </summary>
        public void ShowItem(int item, int stacks, string source)
        {
            LastItem = item;
            LastStacks = stacks;
            LastSource = source;
            LastItemAt = Time.unscaledTime;
        }
        public EquipmentStation Open { get; private set; }   // the station being browsed, if any
        public EquipmentStation Nearby { get; private set; } // the station within reach, if any
        public int LastItem { get; private set; }
        public int LastStacks { get; private set; }

        /// <summary>
        /// Counts free and paid chests opened, whereas chestsBought counts only paid ones and
        /// drives the price.
        /// </summary>
        public int ChestsOpened { get; private set; }
        public int ChestsBought => chestsBought;
        /// <summary>
        /// True until TryScatter has run for the current region.
        /// </summary>
        public bool Scattering => scatterPending;

        /// <summary>
        /// Unseeded by default; TryScatter replaces it with a seeded generator in coop and daily
        /// runs, and shuffles, tier rolls, vendor offers and chest items all draw from it.
        /// </summary>
        private System.Random random = new System.Random();

        /// <summary>
        /// 25 × 2^n: 25 for the first chest, 200 after three are bought. The double is clamped to
        /// one billion before the int cast, which happens from 26 bought onward (25 × 2^26 ≈ 1.68
        /// billion), keeping the cast inside int range.
        /// </summary>
        public int ChestPrice => (int)Math.Min(1_000_000_000.0, Math.Round(
            ChestBasePrice * Math.Pow(ChestPriceGrowth, chestsBought)));

        /// <summary>
        /// Indexes the base price list by the tier's integer value and applies region scaling, so
        /// the list order must match the Rarity values.
        /// </summary>
        public int VendorItemPrice(Rarity tier) => Scaled(VendorPrice[(int)tier]);

        /// <summary>
        /// Items are priced by tier alone.
        /// </summary>
        public int ItemPrice(int item) => VendorItemPrice(EquipmentCatalog.Get(item).Tier);

        /// <summary>
        /// Twice the legendary price at the current region, rounded; a legendary listed at 250
        /// gives 500.
        /// </summary>
        public int RelicPrice => Mathf.RoundToInt(VendorItemPrice(Rarity.Legendary) * RelicPriceMult);

        /// <summary>
        /// Builds the price range shown in a vendor prompt. lo starts at int.MaxValue and hi at 0,
        /// so the first price sets both; a vendor with no items and no relic leaves lo above hi and
        /// prints "$0". Equal low and high print a single price.
        /// </summary>
        public string VendorPrices(EquipmentStation s)
        {
            int lo = int.MaxValue, hi = 0;
            foreach (int it in s.Items)
            {
                int p = ItemPrice(it);
                lo = Mathf.Min(lo, p);
                hi = Mathf.Max(hi, p);
            }
            if (s.Relic != null)
            {
                lo = Mathf.Min(lo, RelicPrice);
                hi = Mathf.Max(hi, RelicPrice);
            }
            return lo < hi ? $"${lo:N0}–${hi:N0}" : $"${hi:N0}";
        }

        /// <summary>
        /// Defaults to region 1 when no bootstrap exists, which makes region scaling neutral.
        /// </summary>
        private int Region => GameBootstrap.Instance != null ? GameBootstrap.Instance.Stage : 1;
        /// <summary>
        /// Encounter count minus one, treating one encounter as the boss; 2 when no stage director
        /// is running. Objective rewards are divided by this.
        /// </summary>
        private int NonBossCount => StageDirector.Current != null
            ? CampaignDefinition.ForStage(Region).encounters.Length - 1 : 2;
        /// <summary>
        /// Region that SetupRegion last prepared; -1 lets the first call through.
        /// </summary>
        private int initializedRegion = -1;
        private int chestsBought;
        /// <summary>
        /// Fraction of authored chest spots used: 30 nooks yield at most 15 chests.
        /// </summary>
        private const float NookShare = 0.5f;
        private const int ObjectiveCash = 150, BossCash = 60;
        private const float RegionGrowth = 0.25f;
        /// <summary>
        /// Region 1 is ×1, region 3 is ×1.5, region 5 is ×2.
        /// </summary>
        private float RegionScale => 1f + RegionGrowth * (Region - 1);
        private int Scaled(int cash) => Mathf.RoundToInt(cash * RegionScale);
        /// <summary>
        /// cheats numbers cheat awards so that each one gets a distinct wallet key.
        /// </summary>
        private int pendingBounty; private int cheats;
        /// <summary>
        /// Game time before which kill cash is accumulated but not shown.
        /// </summary>
        private float nextBountyPopup;
        private bool scatterPending; private float scatterDeadline;
        private float greedCarry;   // fractional kill cash carried over to the next kill
        public float GoldRushLeft { get; private set; }

        /// <summary>
        /// The player's Greed stat clamped at zero (1 without a player), multiplied during a gold
        /// rush; a Greed of 0 pays nothing for kills or objectives.
        /// </summary>
        private float Greed =>
            (Player.Instance != null ? Mathf.Max(0f, Player.Instance.Stats.Get(StatType.Greed)) : 1f)
            * (GoldRushLeft > 0f ? GoldRushMultiplier : 1f);

        /// <summary>
        /// Subscribes to the static kill event; OnDestroy must unsubscribe, or the static event
        /// would keep calling a destroyed instance.
        /// </summary>
        private void Awake() { Instance = this; Enemy.Killed += Killed; }
        private void OnDestroy()
        {
            Enemy.Killed -= Killed;
            if (Instance == this) Instance = null;
        }
        /// <summary>
        /// Start prepares the first region; later regions need an explicit SetupRegion call.
        /// </summary>
        private void Start() => SetupRegion();

        /// <summary>Put a loot chest down at <paramref name="ground"/>.</summary>
        public void DropChest(Vector3 ground, bool free, bool plain = false)
        {
            // Unlike SpawnChest, this levels the spot first and can mark the chest plain, meaning
            // no relic and no Luck on its item roll.
            EquipmentStation s = EquipmentStation.CreateChest(EquipmentStation.LevelChestSpot(ground), free);
            s.Plain = plain;
            Stations.Add(s);
        }

        /// <summary>
        /// Repeated calls for the same region do nothing, so stations are not wiped and scattered
        /// again. A new region clears the stations and defers the scatter to Update, giving the
        /// navigation map up to three real-time seconds to appear.
        /// </summary>
        public void SetupRegion()
        {
            if (initializedRegion == Region) return;
            initializedRegion = Region;
            ClearStations();
            if (ChestPriceResetsEachRegion) chestsBought = 0;
            scatterPending = true;
            scatterDeadline = Time.realtimeSinceStartup + 3f;
        }

        public void ClearStations()
        {
            // Cleared first so that no reference remains to a station about to be destroyed.
            Open = null;
            Nearby = null;
            foreach (EquipmentStation s in Stations)
                if (s != null) Destroy(s.gameObject);
            Stations.Clear();
        }

        /// <summary>
        /// Places the region's stations. Update calls this each frame while scatterPending is set,
        /// and it returns early while still waiting for navigation.
        /// </summary>
        private void TryScatter()
        {
            Player p = Player.Instance;
            if (p == null) return;
            StageDirector dir = StageDirector.Current;
            CampaignNavigation rm = CampaignNavigation.Current;
            bool rmReady = rm != null && rm.MapWidth > 0;
            // Wait a few seconds for the navigation map before falling back to sampling.
            if (dir != null && !rmReady && Time.realtimeSinceStartup < scatterDeadline) return;
            // Cleared here, before any placement, so the scatter runs at most once per region.
            scatterPending = false;
            // Coop and daily runs seed from the shared seed and region (seed × 17 + region ×
            // 7919), so the same seed and region give the same layout; other runs keep drawing
            // from the existing generator.
            if (Coop.Active) random = new System.Random(Coop.Seed * 17 + Region * 7919);
            else if (DailyRun.Active) random = new System.Random(DailyRun.Seed * 17 + Region * 7919);
            // Pushes pending transform changes to physics so the raycasts and overlap tests below
            // see current colliders.
            Physics.SyncTransforms();
            Vector3 start = dir != null ? dir.playerStart : p.Position;

            // Floors come from the navigation map when it is ready, otherwise from random raycast
            // sampling.
            var pool = new List<Vector3>();
            if (dir != null && rmReady) rm.ConnectedFloors(start, pool);
            else SampleFloors(dir, pool);
            // Drops spots within 12 units of the start, inside the boss area, or in liquid.
            pool.RemoveAll(delegate (Vector3 v) {
                return (v - start).sqrMagnitude < 12f * 12f
                    || (dir != null && dir.IsBossArea(v))
                    || Liquids.Sample(v).InLiquid;  // never in a liquid
            });
            // Shuffled because Spread takes spots in list order, which would otherwise give the
            // same positions every time.
            Shuffle(pool);

            // Shared by every scatter below: each one picks away from the spots already in it and
            // adds its own, so later kinds keep clear of earlier ones. Torches and demi-boss camps
            // are placed only with a ready navigation map, and shrines only with a stage director.
            var reserved = new List<Vector3>();
            int charges = dir != null && rmReady ? ChargeTorch.Scatter(dir, rm, pool, reserved, random) : 0;
            int camps = dir != null && rmReady ? DemiBossCamp.Scatter(dir, rm, pool, reserved, random) : 0;
            int shrines = dir != null ? CurseShrine.Scatter(dir, pool, reserved, random) : 0;

            // Spots that fail a fit test are counted as uneven.
            int uneven = 0;
            // Wraps a fit test so every failed spot bumps uneven for the log line; Spread caches
            // rejects, so each spot is tested at most once per Spread call.
            Func<Func<Vector3, bool>, Func<Vector3, bool>> counted = test => v =>
            {
                if (test(v)) return true;
                uneven++;
                return false;
            };

            int vendors = 0;
            // Vendors need 45 units of clearance, which Spread relaxes if too few spots qualify.
            foreach (Vector3 spot in Spread(pool, random.Next(VendorsMin, VendorsMax + 1), 45f,
                                             reserved, counted(EquipmentStation.VendorFits)))
            {
                // When SpawnVendor finds nothing to sell at a tier, the next lower tier is tried,
                // down to common. If even common fails, the spot stays unused but reserved, and
                // the vendor isn't counted.
                Rarity tier = RollVendorTier();
                while (true)
                {
                    if (SpawnVendor(spot, tier)) { vendors++; break; }
                    if (tier == Rarity.Common) break;
                    tier -= 1;
                }
            }

            // Level-authored extra chests are added to the rolled count; negative values are
            // ignored.
            int target = random.Next(ChestsMin, ChestsMax + 1) + (dir != null ? Mathf.Max(0, dir.extraChests) : 0);
            int placed = 0;
            Func<Vector3, bool> fits = counted(EquipmentStation.ChestFits);
            // Authored chest spots fill up to half the chests first.
            var nooks = new List<Vector3>();
            if (dir != null)
                foreach (Vector3 n in dir.chestSpots)
                    if (!dir.IsBossArea(n)) nooks.Add(n);
            Shuffle(nooks);
            // Nooks get a small 6-unit gap and are capped both by the target and by half the nook
            // count.
            foreach (Vector3 spot in Spread(nooks, Mathf.Min(target, Mathf.RoundToInt(nooks.Count * NookShare)), 6f, reserved, fits))
            { SpawnChest(spot, false); placed++; }
            // Gap that spreads the remaining chests over the floor pool, scaled by 0.7: 4000 cells
            // and 45 chests give sqrt(4000 × 9 / 45) × 0.7 ≈ 19.8 units. Max(1, target) avoids
            // dividing by zero.
            float gap = Mathf.Sqrt(pool.Count * 9f / Mathf.Max(1, target)) * 0.7f;
            // target - placed can be zero, in which case Spread returns nothing.
            foreach (Vector3 spot in Spread(pool, target - placed, gap, reserved, fits))
            { SpawnChest(spot, false); placed++; }
            // Runs after the chests, so caches avoid all stations through reserved.
            if (dir != null) XpCache.Scatter(dir, pool, reserved, random);
            Debug.Log($"[Economy] region {Region}: {placed} chests ({nooks.Count} nooks, " +
                      $"{pool.Count} floor cells, {uneven} uneven spots skipped), {vendors} vendors, {charges} torches, " +
                      $"{camps} demi-boss camps, {shrines} curse shrines");
        }

        /// <summary>Random walkable, flat, unobstructed floor points inside the playable area.</summary>
        private void SampleFloors(StageDirector dir, List<Vector3> into)
        {
            // Without a director, the whole world bounds are sampled.
            Rect area = dir != null
                ? dir.NavigationArea
                : Rect.MinMaxRect(-World.HalfSize, World.MinZ, World.HalfSize, World.MaxZ);
            const int layers = Physics.DefaultRaycastLayers;   // everything but Ignore Raycast
            // 4000 tries, each inset 4 units from the area edges; the list gets at most that many
            // points and can hold far fewer.
            for (int i = 0; i < 4000; i++)
            {
                var c = new Vector3(Mathf.Lerp(area.xMin + 4f, area.xMax - 4f, (float)random.NextDouble()), 0f,
                                    Mathf.Lerp(area.yMin + 4f, area.yMax - 4f, (float)random.NextDouble()));
                if (dir != null && !dir.NavigationIncludes(c)) continue;
                // Casts down from height 90 over 140 units, so ground between 90 and -50 is found;
                // slopes with a normal y below 0.6 (steeper than about 53 degrees) are rejected.
                if (!Physics.Raycast(new Vector3(c.x, 90f, c.z), Vector3.down, out RaycastHit hit, 140f,
                                     layers, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f) continue;
                c.y = hit.point.y;
                // The capsule spans 0.3 to 2.0 above the ground point (spheres of radius 0.4
                // centered at 0.7 and 1.6), so the floor itself is not an obstruction while
                // anything at body height is.
                if (!Physics.CheckCapsule(c + Vector3.up * 0.7f, c + Vector3.up * 1.6f, 0.4f,
                                          layers, QueryTriggerInteraction.Ignore))
                    into.Add(c);
            }
        }

        /// <summary>Picks up to <paramref name="count"/> spots at least <paramref name="gap"/> apart
        /// from everything taken, relaxing the gap over up to five passes.</summary>
        private static List<Vector3> Spread(List<Vector3> pool, int count, float gap, List<Vector3> taken,
                                            Func<Vector3, bool> fits = null)
        {
            // Picks are also appended to taken, which the caller shares, so the next Spread
            // respects them; a spot already picked lies at distance zero from itself and is not
            // picked again in a later pass.
            var picked = new List<Vector3>();
            // Spots that failed fits are remembered so later passes skip the test.
            HashSet<Vector3> rejected = fits != null ? new HashSet<Vector3>() : null;
            // Up to five passes, each shrinking the gap by 0.7; the last pass uses about 0.24 of
            // the original gap. A count of zero or less returns an empty list at once.
            for (int pass = 0; pass < 5 && picked.Count < count; pass++, gap *= 0.7f)
            {
                foreach (Vector3 v in pool)
                {
                    if (picked.Count >= count) break;
                    bool ok = true;
                    foreach (Vector3 t in taken)
                        if ((t - v).sqrMagnitude < gap * gap) { ok = false; break; }
                    if (ok && fits != null && (rejected.Contains(v) || !fits(v)))
                    {
                        rejected.Add(v);
                        ok = false;
                    }
                    if (ok) { picked.Add(v); taken.Add(v); }
                }
            }
            return picked;
        }

        /// <summary>
        /// Fisher–Yates shuffle drawing from the run's generator, so seeded runs shuffle
        /// identically.
        /// </summary>
        private void Shuffle(List<Vector3> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                Vector3 tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        /// <summary>
        /// Places the chest at the given spot without leveling; Plain keeps its default.
        /// </summary>
        private void SpawnChest(Vector3 ground, bool free) =>
            Stations.Add(EquipmentStation.CreateChest(ground, free));

        /// <summary>
        /// Public entry for placing a vendor outside the scatter; returns false when the vendor
        /// would have nothing to sell.
        /// </summary>
        public bool PlaceVendor(Vector3 ground, Rarity tier) => SpawnVendor(ground, tier);
        private bool SpawnVendor(Vector3 ground, Rarity tier)
        {
            // Three offers of the vendor's tier; an epic vendor mixes a rare, a legendary and
            // one more rare or legendary. A relic may replace the third.
            Rarity[] tiers = tier == Rarity.Epic
                ? new[] { Rarity.Rare, Rarity.Legendary, random.Next(2) == 0 ? Rarity.Rare : Rarity.Legendary }
                : new[] { tier, tier, tier };
            // Chosen ids, checked when filling later slots, so one vendor never offers the same
            // item twice.
            var bought = new List<int>();
            foreach (Rarity t in tiers)
            {
                var defs = new List<int>();
                // For an epic vendor's legendary slot, rare items are the fallback when no
                // legendary qualifies.
                foreach (Rarity u in tier == Rarity.Epic && t == Rarity.Legendary
                    ? new[] { t, Rarity.Rare } : new[] { t })
                {
                    foreach (var def in EquipmentCatalog.All)
                        if (def.Tier == u && def.Eligible(Player.Instance) && Progression.Available(def) && !bought.Contains(def.Id)) defs.Add(def.Id);
                    if (defs.Count > 0) break;
                }
                // A slot with no candidates is dropped, so a vendor can carry fewer than three
                // items.
                if (defs.Count > 0) bought.Add(defs[random.Next(defs.Count)]);
            }
            if (bought.Count == 0) return false;
            // Offers are listed in tier order.
            bought.Sort((a, b) => EquipmentCatalog.Get(a).Tier.CompareTo(EquipmentCatalog.Get(b).Tier));
            EquipmentStation s = EquipmentStation.CreateVendor(ground, tier);
            s.Items.AddRange(bought);
            // Relic chance is 35% at a legendary vendor and 21% at an epic one. This roll uses
            // UnityEngine.Random rather than the run's generator, so it does not follow the coop
            // or daily seed.
            if ((tier == Rarity.Legendary || tier == Rarity.Epic) &&
                UnityEngine.Random.value < VendorRelicChance * (tier == Rarity.Epic ? 0.6f : 1f))
            {
                string fallback = GodRelicCatalog.RandomUnlocked();
                if (fallback != null)
                {
                    // The relic replaces the last, highest-tier offer only when there are three;
                    // with fewer offers it is added alongside them.
                    if (s.Items.Count >= 3) s.Items.RemoveAt(s.Items.Count - 1);
                    s.Relic = fallback;
                }
            }
            Stations.Add(s);
            return true;
        }

        /// <summary>
        /// Negative Luck counts as zero, and Luck is 0 without a player.
        /// </summary>
        private static float Luck => Player.Instance != null ? Mathf.Max(0f, Player.Instance.Stats.Get(StatType.Luck)) : 0f;

        /// <summary>
        /// Dividing the roll by 1 + Luck pushes it toward the rarer bands. With Luck 0, a roll of
        /// 0.3 falls in the rare band (0.23 to 0.53); with Luck 1 it becomes 0.15, which gives an
        /// epic vendor.
        /// </summary>
        private Rarity RollVendorTier()
        {
            float f = (float)random.NextDouble() / (1f + Luck);
            if (f < VendorLegendaryChance) return Rarity.Legendary;
            if (f < VendorLegendaryChance + VendorEpicChance) return Rarity.Epic;
            if (f < VendorLegendaryChance + VendorEpicChance + VendorRareChance) return Rarity.Rare;
            return Rarity.Common;
        }

        /// <summary>Which item a chest gives. Luck raises the legendary and rare odds.</summary>
        private int RollChestItem(int exclude = 0, bool lucky = true)
        {
            Player p = Player.Instance;
            EquipmentInventory inv = EquipmentCombat.Inventory;
            // Luck raises the chance of missing each band to a power: legendary is 1 - (1 -
            // 0.06)^(1 + Luck), which is 6% at Luck 0 and about 11.6% at Luck 1. The rare cutoff
            // works the same way on 0.33, giving 33% and about 55%. Rolls without Luck, as for
            // plain chests, use power 1.
            float luckMul = 1f + (lucky ? Luck : 0f);
            float legend = 1f - Mathf.Pow(1f - Mathf.Clamp01(ChestLegendaryChance), luckMul);
            float rare = 1f - Mathf.Pow(1f - Mathf.Clamp01(ChestLegendaryChance + ChestRareChance), luckMul);
            // Band widths; at Luck 0 these are 0.06, 0.27 and 0.67.
            float[] odds = { legend, rare - legend, 1f - rare };
            Rarity[] tiers = { Rarity.Legendary, Rarity.Rare, Rarity.Common };
            // Each tier's odds spread evenly over its eligible items; the share of items that
            // can't be rolled carries down to the next tier. Owned copies are damped.
            var pool = new List<int>();
            var w = new List<float>();
            float carried = 0f, totalW = 0f;
            for (int band = 0; band < tiers.Length; band++)
            {
                // eligible counts every item of the tier the player could use, while pool holds
                // only those that are also available and not excluded; the difference decides how
                // much share moves down.
                int eligible = 0;
                int start = pool.Count;
                foreach (var def in EquipmentCatalog.All)
                    if (def.Tier == tiers[band] && !def.Bargain && def.Eligible(p))
                    {
                        eligible++;
                        if (def.Id != exclude && Progression.Available(def)) pool.Add(def.Id);
                    }
                // Example: a legendary share of 0.06 with 4 eligible and 3 pooled gives 0.015 per
                // item and carries 0.015 into the rare band. A tier with no eligible items passes
                // its whole share on. What the common band leaves over is dropped; because the
                // roll is scaled by totalW, the weights only count relative to each other.
                float share = odds[band] + carried;
                float per = eligible > 0 ? share / eligible : 0f;
                carried = share - per * (pool.Count - start);
                for (int i = start; i < pool.Count; i++)
                {
                    // Damped by owned stacks: an item held twice gets half the weight.
                    float wi = per / (1f + ChestRepeatDamping * (inv != null ? inv.Stacks(pool[i]) : 0));
                    w.Add(wi);
                    totalW += wi;
                }
            }
            // 0 means nothing can be rolled, and callers treat it as failure.
            if (pool.Count == 0) return 0;
            float f = (float)random.NextDouble() * totalW;
            for (int i = 0; i < pool.Count; i++)
            {
                if (f < w[i]) return pool[i];
                f -= w[i];
            }
            // Reached only if float rounding leaves f at or above the last weight.
            return pool[pool.Count - 1];
        }

        /// <summary>Chance that a re-roll wins: 50%, improved by half the Luck.</summary>
        public static float RerollOdds => 1f - RerollChance / (1f + Luck / RerollBustHalf);

        /// <summary>Destroy an owned item; on a win, add one random chest item in its place.</summary>
        public int Reroll(int thrown)
        {
            // The thrown item is removed before the roll and stays removed whether the roll busts
            // or the new item can't be added.
            EquipmentInventory inv = EquipmentCombat.Inventory;
            if (inv == null || !inv.Remove(thrown)) return 0;
            float odds = RerollOdds;
            if (random.NextDouble() >= odds)
            {
                Debug.Log($"[Economy] rerolled {thrown} at {odds:P0}: bust");
                return 0;
            }
            // Excludes the thrown item first; if that leaves nothing, any item, including the
            // thrown one, is allowed.
            int win = RollChestItem(thrown);
            if (win == 0) win = RollChestItem();
            if (win == 0 || inv.Add(win) == 0) return 0;
            Debug.Log($"[Economy] rerolled {thrown} into {win}");
            return win;
        }

        /// <summary>Opens a chest without the interaction: pays its price, adds the item and
        /// removes the station. Returns the item, or 0.</summary>
        public int FastForwardChest(EquipmentStation st)
        {
            // Unlike OpenChest, this never rolls a relic and always applies Luck, and it destroys
            // the station at once instead of playing the open animation.
            EquipmentInventory inv = EquipmentCombat.Inventory;
            if (st == null || st.Exhausted || st.Kind != StationKind.Chest || inv == null) return 0;
            int item = RollChestItem();
            // When Purchase fails, nothing is consumed and the chest stays.
            if (item == 0 || !Wallet.Purchase(st.Free ? 0 : ChestPrice, delegate() { return inv.Add(item) > 0; })) return 0;
            if (!st.Free) chestsBought++;
            ChestsOpened++;
            st.Exhausted = true;
            Stations.Remove(st);
            if (Nearby == st) Nearby = null;
            Destroy(st.gameObject);
            return item;
        }

        /// <summary>
        /// Buys one offer of a vendor without opening the shop. As in Buy, the whole vendor is
        /// removed after one sale, and capacity is checked before any cash changes hands.
        /// </summary>
        public bool FastForwardBuy(EquipmentStation st, int offer)
        {
            EquipmentInventory inv = EquipmentCombat.Inventory;
            if (st == null || st.Exhausted || st.Kind != StationKind.Vendor || inv == null ||
                offer < 0 || offer >= st.Items.Count) return false;
            int id = st.Items[offer];
            if (!inv.CanAdd(id) || !Wallet.Purchase(ItemPrice(id), delegate() { return inv.Add(id) > 0; })) return false;
            st.Exhausted = true;
            Stations.Remove(st);
            if (Nearby == st) Nearby = null;
            Destroy(st.gameObject);
            return true;
        }

        /// <summary>
        /// A chest roll with no price and no station; ChestsOpened grows but chestsBought doesn't,
        /// so chest prices are unaffected.
        /// </summary>
        public int FastForwardFreeItem()
        {
            EquipmentInventory inv = EquipmentCombat.Inventory;
            if (inv == null) return 0;
            int item = RollChestItem();
            if (item == 0 || inv.Add(item) == 0) return 0;
            ChestsOpened++;
            return item;
        }

        /// <summary>
        /// Additive: two calls in a row give 60 seconds.
        /// </summary>
        public void StartGoldRush() => GoldRushLeft += GoldRushSeconds;

        /// <summary>
        /// Region 1 with 3 non-boss encounters pays 150 / 3 = 50 × Greed. The division is integer,
        /// so with 4 encounters it truncates to 37 before Greed applies. Keys include the region
        /// and the encounter.
        /// </summary>
        public void EncounterComplete(int encounter) =>
            Award($"{Region}:objective:{encounter}",
                  Mathf.RoundToInt(Scaled(ObjectiveCash) / Mathf.Max(1, NonBossCount) * Greed));

        /// <summary>
        /// A main boss pays a flat 60 scaled by region, not divided by the encounter count.
        /// </summary>
        public void BossComplete() =>
            Award($"{Region}:boss", Mathf.RoundToInt(Scaled(BossCash) * Greed));

        public void WardenComplete(Enemy e) =>
            Award($"{Region}:warden:{e.Definition.model}",
                  Mathf.RoundToInt(Scaled(ObjectiveCash) / Mathf.Max(1, NonBossCount) * Greed));

        /// <summary>
        /// Half the per-objective amount.
        /// </summary>
        public void DemiBossComplete(string id) =>
            Award($"{Region}:demi:{id}",
                  Mathf.RoundToInt(Scaled(ObjectiveCash) / Mathf.Max(1, NonBossCount) * 0.5f * Greed));

        /// <summary>
        /// The per-objective amount scaled by the hunter's share and tithe.
        /// </summary>
        public void HunterComplete(string id, float share, float tithe) =>
            Award($"{Region}:hunter:{id}",
                  Mathf.RoundToInt(Scaled(ObjectiveCash) / Mathf.Max(1, NonBossCount) * share * tithe * Greed));

        /// <summary>
        /// Shows a popup at the player only when the wallet reports a positive amount paid for this
        /// key.
        /// </summary>
        public void Award(string key, int amount)
        {
            int paid = Wallet.Award(key, amount);
            if (paid > 0) Notify(paid, Player.Instance.Position);
        }
        public void CheatCash(int amount) => Award($"cheat:{++cheats}", amount);

        /// <summary>
        /// Bosses pay through the objective rewards instead of kill cash; side bosses count as
        /// wardens.
        /// </summary>
        private void Killed(Enemy e)
        {
            if (GameManager.Instance == null || !GameManager.Instance.IsPlaying || e.EquipmentNoReward) return;
            if (e.IsBoss)
            {
                if (e.IsSideBoss) WardenComplete(e);
                else BossComplete();
                return;
            }
            // Elites pay five times a normal kill; fractions carry over to the next kill.
            greedCarry += (e.IsElite ? 5 : 1) * Greed * Hubris.Tithe(e.FeetPosition) * HotStreak.Pay * Curses.Cash;
            // Only whole cash is paid: at 0.4 per kill, kills pay 0, 0 and 1, leaving 0.2 carried.
            int cash = Mathf.FloorToInt(greedCarry);
            greedCarry -= cash;
            // Earned amounts pile up while popups are throttled and show together on the next kill
            // once 0.6 seconds of game time have passed.
            pendingBounty += Wallet.Earn(cash);
            if (pendingBounty <= 0 || Time.time < nextBountyPopup) return;
            Notify(pendingBounty, e.Position);
            pendingBounty = 0;
            nextBountyPopup = Time.time + 0.6f;
        }

        private void Notify(int amount, Vector3 at)
        {
            DamagePopups.Spawn(at + Vector3.up, $"+{amount} CASH", new Color(1f, 0.8f, 0.3f), 0.9f);
            Debug.Log($"[Economy] earned {amount}; wallet {Wallet.Cash}; region {Region}");
        }

        /// <summary>
        /// The scatter is retried before any state check, so it proceeds even while paused or
        /// shopping.
        /// </summary>
        private void Update()
        {
            if (scatterPending) TryScatter();
            GameManager g = GameManager.Instance;
            if (g == null) return;

            if (g.State == GameState.Shopping)
            {
                if (GameInput.BackPressed) { Close(); return; }
                // Choices 0–2 buy vendor offers, with the relic at index Items.Count; choices 3–5
                // buy draft charges 0–2.
                for (int i = 0; i < 3; i++)
                    if (GameInput.ChoicePressed(i)) { Buy(i); break; }
                for (int i = 0; i < 3; i++)
                    if (GameInput.ChoicePressed(3 + i)) { DraftCharges.Current?.Buy((DraftCharge)i); return; }
                return;
            }

            if (!g.IsPlaying || Player.Instance == null) return;
            // Gold rush time runs down only while playing.
            if (GoldRushLeft > 0f) GoldRushLeft = Mathf.Max(0f, GoldRushLeft - Time.deltaTime);

            Nearby = null;
            // Picks the nearest live station within 3.5 units, recomputed every frame.
            float best = 3.5f * 3.5f;
            foreach (EquipmentStation s in Stations)
            {
                if (s == null || s.Exhausted) continue;
                float d = (s.transform.position - Player.Instance.Position).sqrMagnitude;
                if (d < best) { best = d; Nearby = s; }
            }
            if (Nearby == null || !GameInput.InteractPressed) return;

            EquipmentStation st = Nearby;
            // Chests open on the spot; vendors switch the game to the shopping state, where the
            // block above handles input.
            if (st.Kind == StationKind.Chest) { OpenChest(st); }
            else { Open = st; Message = ""; DraftCharges.Current?.ClearShopMessage(); g.BeginShopping(); }
        }

        public string Prompt(EquipmentStation s)
        {
            if (s.Kind == StationKind.Vendor)
                return $"{s.Title}  ·  {EquipmentCatalog.TierName(s.Tier)} vendor  ·  {VendorPrices(s)} each";
            if (s.Free) return "Open free chest";
            int price = ChestPrice;
            // Shows the shortfall: a price of 200 with 150 in hand reads "need $50 more".
            if (Wallet.Cash < price)
                return $"Open chest  ·  ${price:N0}   (need ${price - Wallet.Cash:N0} more)";
            return $"Open chest  ·  ${price:N0}";
        }

        private void OpenChest(EquipmentStation st)
        {
            // Free chests cost nothing and don't advance the price.
            int price = st.Free ? 0 : ChestPrice;
            Vector3 above = st.transform.position + Vector3.up * 2.2f;
            EquipmentInventory inv = EquipmentCombat.Inventory;
            if (inv == null) return;
            // Cash is checked before any roll, so a failed attempt uses no random draw.
            if (Wallet.Cash < price)
            {
                DamagePopups.Spawn(above, $"NEED ${price:N0}", new Color(1f, 0.4f, 0.35f), 1.1f);
                Sfx.Play(SfxId.Click, 0.7f, 0.6f, 0.06f);
                return;
            }
            // A chest may hold a god relic instead; plain chests never do.
            if (!st.Plain && UnityEngine.Random.value < ChestRelicChance * (1f + Luck))
            {
                // The relic chance is 3% × (1 + Luck), 6% at Luck 1; if no relic is unlocked, the
                // chest falls through to a normal item roll.
                string relicId = GodRelicCatalog.RandomUnlocked();
                if (relicId != null)
                {
                    // A blocked grant keeps the chest and its price.
                    if (!Wallet.Purchase(price, delegate() { return GodRelicPickup.Spawn(relicId, st.transform.position) != null; })) return;
                    // price was read before this increment, so the log reports the price paid and
                    // the doubled next one, for example 100 and then 200.
                    if (!st.Free) chestsBought++;
                    ChestsOpened++;
                    st.Exhausted = true;
                    Stations.Remove(st);
                    Nearby = null;
                    st.Chest.Open(null);
                    st.Chest.Vanish(1.1f, st.gameObject);
                    Sfx.Play(SfxId.Jackpot, 0.8f, 0.8f, 0f);
                    StageDirector.Current?.ShowBanner("THE CHEST HOLDS A GOD RELIC", GodRelicCatalog.ForRegion(relicId).Name);
                    Debug.Log($"[Economy] chest gave the relic {relicId} for {price}; next chest {ChestPrice}; wallet {Wallet.Cash}");
                    return;
                }
            }
            // Plain chests roll without Luck.
            int item = RollChestItem(0, !st.Plain);
            if (item == 0 || !Wallet.Purchase(price, delegate() { return inv.Add(item) > 0; })) return;

            if (!st.Free) chestsBought++;
            ChestsOpened++;
            st.Exhausted = true;
            Stations.Remove(st);
            Nearby = null;
            // Receives the stack count after the add.
            ChestJackpot.Play(item, inv.Stacks(item), price, st.Free);
            st.Chest.Open(null);
            st.Chest.Vanish(1.1f, st.gameObject);
            Debug.Log($"[Economy] chest gave {item} for {price}; next chest {ChestPrice}; wallet {Wallet.Cash}");
        }

        /// <summary>Try to buy offer <paramref name="offer"/> of the open vendor: its items first,
        /// then the relic if there is one.</summary>
        public bool Buy(int offer)
        {
            GameManager g = GameManager.Instance;
            // An offer equal to Items.Count means the relic; any offer past that fails.
            if (g == null || g.State != GameState.Shopping || Open == null || offer < 0) return false;
            if (offer == Open.Items.Count && Open.Relic != null) return BuyRelic();
            if (offer >= Open.Items.Count) return false;
            EquipmentDefinition item = EquipmentCatalog.Get(Open.Items[offer]);
            EquipmentInventory inv = EquipmentCombat.Inventory;
            int price = ItemPrice(item.Id);
            // Capacity first, then cash: no sale until there's room.
            if (inv == null || !inv.CanAdd(item.Id)) { Message = "You can't use that."; return false; }
            if (Wallet.Cash < price) { Message = $"Not enough cash for {item.Name} (${price:N0})."; Sfx.Play(SfxId.Click, 0.7f, 0.6f, 0.06f); return false; }
            if (!Wallet.Purchase(price, delegate() { return inv.Add(item.Id) > 0; })) return false;

            // Records the purchase for display the same way ShowItem does, with the upper-cased
            // vendor title as the source.
            int total = inv.Stacks(item.Id);
            EquipmentStation inShop = Open;
            LastItem = item.Id; LastStacks = total;
            LastSource = inShop.Title.ToUpperInvariant(); LastItemAt = Time.unscaledTime;
            Sfx.Play(SfxId.Jackpot, 0.6f, 1.2f, 0f);
            Debug.Log($"[Economy] bought {item.Id} x{total} for {price} from {inShop.Title}; wallet {Wallet.Cash}");
            // A vendor sells once: after any purchase it is removed and vanishes.
            inShop.Exhausted = true;
            Stations.Remove(inShop);
            Nearby = null;
            VendorWizard.Vanish(inShop.gameObject, inShop.Tier);
            Close();
            return true;
        }

        /// <summary>
        /// Priced at RelicPrice whatever the vendor's tier; the vendor is consumed only when Claim
        /// succeeds.
        /// </summary>
        private bool BuyRelic()
        {
            EquipmentStation inShop = Open;
            GodRelicDefinition relicDef = GodRelicCatalog.ForRegion(inShop.Relic);
            int price = RelicPrice;
            if (relicDef == null) return false;
            if (Wallet.Cash < price) { Message = $"Not enough cash for {relicDef.Name} (${price:N0})."; Sfx.Play(SfxId.Click, 0.7f, 0.6f, 0.06f); return false; }
            if (!Wallet.Purchase(price, delegate() { return GodRelics.Claim(inShop.Relic); })) return false;
            Sfx.Play(SfxId.Jackpot, 0.6f, 1.2f, 0f);
            Debug.Log($"[Economy] bought the relic {inShop.Relic} for {price} from {inShop.Title}; wallet {Wallet.Cash}");
            inShop.Exhausted = true;
            Stations.Remove(inShop);      // the vendor goes with the deal
            Nearby = null;
            VendorWizard.Vanish(inShop.gameObject, inShop.Tier);
            Close();
            return true;
        }

        /// <summary>
        /// Leaves the shopping state; both successful purchases and the back input end here.
        /// </summary>
        public void Close() { Open = null; GameManager.Instance.EndShopping(); }
    }
}
