/*
 * Holds the campaign's fixed content: serializable sector and region records, a region table built
 * in code, and a cache of enemy definitions. Region expands a list of sector names into encounters
 * with derived ids, objectives, quotas and leaders. Enemy and Warden build each definition once
 * and keep it in one shared dictionary keyed by enemy kind plus an offset, so repeated calls
 * return the same instance. HomeOf maps a boss kind back to its region id.
 */
#pragma warning disable 0649 // deserialized from JSON
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// One sector contract of a campaign region.
    /// </summary>
    [Serializable]
    public sealed class EncounterDefinition
    {
        /// <summary>
        /// Built from the region id, a dash and the sector's index, as in "keep-2".
        /// </summary>
        public string id;
        public string name;
        public EncounterObjective objective;
        public int quota;
        [Tooltip("The marked enemy a Hunt encounter sends after you.")]
        public EnemyModel leader;
    }

    [Serializable]
    public sealed class RegionDefinition
    {
        public string id;
        public string name;
        public EnemyModel boss;
        /// <summary>
        /// Entry 1 becomes every sector's leader, so a roster needs at least two kinds.
        /// </summary>
        public EnemyModel[] roster;
        public EncounterDefinition[] encounters;
        public Color color;
    }

    /// <summary>
    /// The campaign's content table: its regions, their sectors, and the base definitions of enemy kinds.
    /// </summary>
    public static class CampaignDefinition
    {
        /// <summary>
        /// The campaign's regions, each with its boss, map colour, enemy roster and sectors.
        /// </summary>
        public static readonly RegionDefinition[] Regions = new[]
        {
            Region("keep", "The Forsaken Keep", EnemyModel.RatKing, new Color(0.35f, 0.31f, 0.32f),
                new[] { EnemyModel.Smiler, EnemyModel.GraveRat, EnemyModel.Crawler, EnemyModel.Wailer, EnemyModel.Skinwalker }, "The Outer Bailey", "The Royal Graveyard", "The Catacombs", "The Demon Gate"),
            Region("blackwood", "The Blackwood Hunt", EnemyModel.Gatehound, new Color(0.16f, 0.30f, 0.22f),
                new[] { EnemyModel.GraveRat, EnemyModel.GallowsHound, EnemyModel.Falseborn, EnemyModel.AntleredPursuer, EnemyModel.Stalker, EnemyModel.Bloomjaw }, "Execution Verge", "Antler Grove", "Abandoned Nursery", "Hunting Hollow"),
            Region("prison", "The Living Prison", EnemyModel.Gaoler, new Color(0.32f, 0.27f, 0.23f),
                new[] { EnemyModel.Crawler, EnemyModel.Cagebearer, EnemyModel.Hollowback, EnemyModel.Chainbound, EnemyModel.Skinwalker }, "Chainworks", "Cell Warrens", "Rib Foundry", "Warden's Yard"),
            Region("parish", "The Drowned Parish", EnemyModel.Mother, new Color(0.18f, 0.34f, 0.40f),
                new[] { EnemyModel.Crawler, EnemyModel.AshDeacon, EnemyModel.ChoirWailer, EnemyModel.BelfryFiend, EnemyModel.MothersHand }, "Sunken Causeway", "Bell Islands", "Ossuary Marsh", "Root Cathedral"),
            Region("ruins", "The Walking Ruins", EnemyModel.Procession, new Color(0.48f, 0.36f, 0.25f),
                new[] { EnemyModel.Smiler, EnemyModel.StarvedSeraph, EnemyModel.HollowSaint, EnemyModel.Hollowback, EnemyModel.SplitBloomjaw, EnemyModel.MothersHand, EnemyModel.AshDeacon }, "Fallen District", "Processional Road", "Hanging Gardens", "Giant's Crossing"),
            Region("expanse", "The Unborn Expanse", EnemyModel.UnbornSky, new Color(0.32f, 0.24f, 0.48f),
                new[] { EnemyModel.Bloomjaw, EnemyModel.OrbitingEyes, EnemyModel.VeiledStalker, EnemyModel.AntleredPursuer, EnemyModel.StarvedSeraph, EnemyModel.HollowSaint }, "Shattered Observatory", "Orbiting Graveyard", "Eye of the World")
        };

        /// <summary>
        /// Shared by Enemy (the kind, plus 100 for the boss variant) and Warden (the kind plus
        /// 200). The keys stay apart only while enemy kind values stay below 100.
        /// </summary>
        private static readonly Dictionary<int, EnemyDefinition> enemyCatalog = new Dictionary<int, EnemyDefinition>();

        private static RegionDefinition Region(string id, string name, EnemyModel boss, Color color, EnemyModel[] roster, params string[] sectors)
        {
            // The last sector is always the boss fight. Earlier sectors take objective value (i +
            // offset) % 4, with offset 3 for prison and expanse, so prison's first three get 3, 0,
            // 1 while keep's get 0, 1, 2. Quotas are (45 + 15i) * 4: 180, 240, 300, then 360 on a
            // fourth sector.
            RegionDefinition region = new RegionDefinition { id = id, name = name, boss = boss, color = color,
                roster = roster, encounters = new EncounterDefinition[sectors.Length] };
            for (int i = 0; i < sectors.Length; i++)
            {
                region.encounters[i] = new EncounterDefinition { id = id + "-" + i, name = sectors[i],
                    objective = i == sectors.Length - 1 ? EncounterObjective.Boss : (EncounterObjective)((i + (id == "prison" || id == "expanse" ? 3 : 0)) % 4),
                    quota = (45 + i * 15) * 4, leader = region.roster[1] };
            }
            return region;
        }

        public static RegionDefinition ForStage(int stage)
        {
            return Regions[0];
        }

        public static RegionDefinition Visitors => Regions[1];

        /// <summary>Which campaign region a boss belongs to; null for a kind no region's boss is.</summary>
        public static string HomeOf(EnemyModel boss)
        {
            // Returns the id of the first region whose boss matches.
            foreach (RegionDefinition region in Regions)
            {
                if (region.boss == boss)
                {
                    return region.id;
                }
            }
            return null;
        }

        public static int Tier(int stage)
        {
            // Stage 0 or 1 gives 0, stage 3 gives 2, and any stage from 6 up gives 5.
            return Mathf.Min(5, Mathf.Max(1, stage) - 1);
        }

        public static EnemyDefinition Enemy(EnemyModel model, bool boss = false)
        {
            int key = (int)model + (boss ? 100 : 0);
            if (enemyCatalog.TryGetValue(key, out EnemyDefinition cached))
            {
                return cached;
            }
            // Splits camel case at each lower-to-upper step, so RatKing becomes "Rat King". The
            // two Mother kinds then get their names written out.
            string humanName = Regex.Replace(model.ToString(), "([a-z])([A-Z])", "$1 $2");
            if (model == EnemyModel.MothersHand)
            {
                humanName = "Mother's Hand";
            }
            if (model == EnemyModel.Mother)
            {
                humanName = "The Mother";
            }
            // Three kinds, the default one included, get the weak numbers and a spawn weight of
            // 12. The boss flag overrides health, damage, speed and xp, but not the spawn weight.
            bool humble = model == default(EnemyModel) || model == EnemyModel.Crawler || model == EnemyModel.GraveRat;
            EnemyDefinition definition = new EnemyDefinition { name = humanName, model = model,
                health = boss ? 5000f : (humble ? 12f : 65f), damage = boss ? 28f : (humble ? 7f : 14f),
                speed = boss ? 2f : (humble ? 4.4f : 3.2f), xp = boss ? 120f : (humble ? 2f : 6f),
                spawnWeight = humble ? 12f : 2f, scale = 1f };
            // These three kinds replace the whole definition, boss flag or not.
            if (model == EnemyModel.TowerArcher)
            {
                definition = new EnemyDefinition { name = "Tower Archer", model = model, health = 70f, damage = 15f, speed = 0f, xp = 8f, spawnWeight = 0f, scale = 1f };
            }
            if (model == EnemyModel.Bat)
            {
                definition = new EnemyDefinition { name = "Belfry Bat", model = model, health = 5f, damage = 4f, speed = 6.5f, flying = true, xp = 1.5f, spawnWeight = 0f, scale = 1f };
            }
            if (model == EnemyModel.Housefly)
            {
                definition = new EnemyDefinition { name = "Midden Fly", model = model, health = 10f, damage = 5f, speed = 4f, flying = true, xp = 2f, spawnWeight = 0f, scale = 1f };
            }
            // Cached, so later calls with the same kind and flag return this same instance.
            enemyCatalog[key] = definition;
            return definition;
        }

        /// <summary>
        /// The lesser-boss definition of a kind: the boss's name with a fixed warden's numbers.
        /// </summary>
        public static EnemyDefinition Warden(EnemyModel model)
        {
            const float lesserBossFloor = 1800f;
            EnemyDefinition existing;
            int key = (int)model + 200;
            if (enemyCatalog.TryGetValue(key, out existing))
            {
                return existing;
            }
            // Takes the boss variant's name and makes sure it starts with "The ": RatKing gives
            // "The Rat King", while Mother stays "The Mother". The numbers are the same for every
            // kind.
            string name = Enemy(model, true).name;
            EnemyDefinition warden = new EnemyDefinition { name = name.StartsWith("The ") ? name : "The " + name,
                model = model, health = lesserBossFloor, damage = 20f, speed = 2.2f, xp = 60f, spawnWeight = 0f, scale = 1f };
            enemyCatalog[key] = warden;
            return warden;
        }
    }
}
