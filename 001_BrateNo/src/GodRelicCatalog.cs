/*
 * Defines the fixed table of god relics, one per region key, each with a name, color and stat
 * bonuses. Each bonus is flagged as percent or flat. Lookups find a relic by region, check warden
 * membership, and pick uniformly among the warden relics unlocked in Progression.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    public sealed class GodRelicDefinition
    {
        public readonly string Region;
        public readonly string Name;
        public readonly string Description;
        public readonly Color Color;
        /// <summary>
        /// Percent true goes through AddPercent and false through AddFlat when granted.
        /// </summary>
        public readonly (StatType Stat, float Amount, bool Percent)[] Bonuses;

        public GodRelicDefinition(string region, string name, string description, Color color,
                                  params (StatType, float, bool)[] bonuses)
        { Region = region; Name = name; Description = description; Color = color; Bonuses = bonuses; }
    }

    public static class GodRelicCatalog
    {
        /// <summary>
        /// ForRegion returns the first match, so region keys must stay unique.
        /// </summary>
        public static readonly GodRelicDefinition[] All =
        {
            new GodRelicDefinition("keep", "Rat King's Crown",
                "+25% damage, +30% XP gain, +50% pickup range.", new Color(1, 0.78f, 0.25f),
                (StatType.Damage, 0.25f, true), (StatType.XpGain, 0.3f, true),
                (StatType.PickupRange, 0.5f, true)),
            new GodRelicDefinition("blackwood", "Gatehound's Collar",
                "+20% move speed, +25% attack speed, +1 extra jump.", new Color(0.35f, 1, 0.5f),
                (StatType.MoveSpeed, 0.2f, true), (StatType.AttackSpeed, 0.25f, true),
                (StatType.ExtraJumps, 1f, false)),
            new GodRelicDefinition("prison", "Gaoler's Key-Ring",
                "+40% max HP, +3 armor.", new Color(0.8f, 0.8f, 0.88f),
                (StatType.MaxHealth, 0.4f, true), (StatType.Armor, 3f, false)),
            new GodRelicDefinition("parish", "The Mother's Heart",
                "+25% max HP, +2 HP regeneration per second, +0.2 luck.", new Color(0.35f, 0.85f, 1),
                (StatType.MaxHealth, 0.25f, true), (StatType.HealthRegen, 2f, false),
                (StatType.Luck, 0.2f, false)),
            new GodRelicDefinition("ruins", "Procession Idol",
                "+35% area, +1 projectile, +20% projectile speed.", new Color(1, 0.55f, 0.25f),
                (StatType.Area, 0.35f, true), (StatType.ProjectileCount, 1f, false),
                (StatType.ProjectileSpeed, 0.2f, true)),
            new GodRelicDefinition("expanse", "Eye of the Unborn",
                "+20% crit chance, +30% damage, +0.3 luck.", new Color(0.75f, 0.45f, 1),
                (StatType.CritChance, 0.2f, false), (StatType.Damage, 0.3f, true),
                (StatType.Luck, 0.3f, false)),
        };

        /// <summary>
        /// Claiming one of these regions unlocks it in Progression.
        /// </summary>
        public static readonly string[] WardenRelics = { "prison", "blackwood" };

        /// <summary>
        /// Not readonly, so it can be changed at runtime.
        /// </summary>
        public static float WardenDropChance = 0.1f;

        public static GodRelicDefinition ForRegion(string region)
        {
            foreach (var relic in All) if (relic.Region == region) return relic;
            return null;
        }

        public static bool IsWardenRelic(string region) => Array.IndexOf(WardenRelics, region) >= 0;

        /// <summary>
        /// Counts the unlocked warden relics first, then walks the list again to the chosen one.
        /// With only blackwood unlocked, count is 1 and pick 0 returns blackwood, and with none
        /// unlocked it returns null.
        /// </summary>
        public static string RandomUnlocked()
        {
            int count = 0;
            foreach (string region in WardenRelics) if (Progression.RelicUnlocked(region)) count++;
            if (count == 0) return null;
            int pick = UnityEngine.Random.Range(0, count);
            foreach (string region in WardenRelics)
            {
                if (!Progression.RelicUnlocked(region)) continue;
                if (pick-- == 0) return region;
            }
            return null;
        }
    }
}
