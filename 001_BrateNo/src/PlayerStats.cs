using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The player's mutable numbers: base value + flat bonus, times (1 + percent bonus).
    // Every ability reads these every frame, so buffs go straight into damage/speed/etc.
    public class PlayerStats : MonoBehaviour
    {
        /// <summary>
        /// Table size follows the enum, so every StatType value must be a valid index from 0 up to
        /// Count - 1.
        /// </summary>
        private static readonly int Count = Enum.GetValues(typeof(StatType)).Length;

        // The inspector defaults for each stat.
        [Serializable]
        public struct BaseStat
        {
            public StatType stat;
            public float value;
            public BaseStat(StatType s, float v) { stat = s; value = v; }
        }

        public List<BaseStat> baseStats;
        public float critMultiplier; // damage multiplier on a crit hit (2 = double damage)

        private float[] baseValues, flat, percent;
        private int[] sigils; // how many Sigils of each stat were taken - drives the portrait's toy body

        /// <summary>
        /// Defaults are set in the constructor, so serialized inspector values replace them on
        /// load.
        /// </summary>
        public PlayerStats()
        {
            baseStats = new List<BaseStat> {
                new BaseStat(StatType.MaxHealth, 100f),
                new BaseStat(StatType.HealthRegen, 0f),
                new BaseStat(StatType.Armor, 0f),
                new BaseStat(StatType.MoveSpeed, 8f),
                new BaseStat(StatType.Damage, 1f),
                new BaseStat(StatType.AttackSpeed, 1f),
                new BaseStat(StatType.Area, 1f),
                new BaseStat(StatType.ProjectileCount, 0f),
                new BaseStat(StatType.ProjectileSpeed, 1f),
                new BaseStat(StatType.CritChance, 0.05f),
                new BaseStat(StatType.PickupRange, 4.4f),
                new BaseStat(StatType.XpGain, 1f),
                new BaseStat(StatType.Luck, 0f),
                // Jumps spent before needing the ground. 1 = a double jump.
                new BaseStat(StatType.ExtraJumps, 0f),
                // Bonus damage on a crit, added to critMultiplier.
                new BaseStat(StatType.CritDamage, 0f),
                // Chance to dodge an incoming hit.
                new BaseStat(StatType.Evasion, 0f),
                // Money gain multiplier.
                new BaseStat(StatType.Greed, 1f),
                // How long each ability lasts.
                new BaseStat(StatType.Duration, 1f),
                new BaseStat(StatType.Difficulty, 0f),
            };
            critMultiplier = 2f;
        }

        // Builds the value tables from baseStats the first time anything asks.
        private void EnsureInit()
        {
            // Tables are built once; edits to baseStats after the first read are not picked up,
            // and SetBase is the only way to change a base afterwards.
            if (baseValues != null) return;
            baseValues = new float[Count];
            flat = new float[Count];
            percent = new float[Count];
            // A stat missing from baseStats keeps base 0; a duplicate entry wins over the earlier
            // one.
            foreach (BaseStat b in baseStats)
                baseValues[(int)b.stat] = b.value;
        }

        // Current value: (base + flat) * (1 + percent).
        public float Get(StatType s)
        {
            EnsureInit();
            int i = (int)s;
            // Example: base 8, flat +2, percent 0.5 gives (8 + 2) * 1.5 = 15. Percent bonuses add
            // together rather than compounding.
            float value = (baseValues[i] + flat[i]) * (1f + percent[i]);
            // Glass Lunch Tray: each stack takes a fifth off max HP. It's a multiplier over the whole value,
            // so the flat part is untouched and nothing leaks.
            if (i == (int)StatType.MaxHealth && EquipmentCombat.Has(EquipmentId.GlassLunchTray))
                value *= Mathf.Pow(0.8f, EquipmentCombat.Stacks(EquipmentId.GlassLunchTray));
            // Rusty Spikes: while it's on, you make no health.
            if (s == StatType.HealthRegen && EquipmentCombat.Has(EquipmentId.RustySpikes))
                value = 0f;
            return value;
        }

        public float Base(StatType s)
        {
            EnsureInit();
            return baseValues[(int)s];
        }

        public void SetBase(StatType s, float value)
        {
            EnsureInit();
            baseValues[(int)s] = value;
            Changed?.Invoke();
        }

        // Clears all buff bonuses, keeping the current base values.
        public void ResetBonuses()
        {
            EnsureInit();
            // Base values and Sigil counts are kept.
            Array.Clear(flat, 0, Count);
            Array.Clear(percent, 0, Count);
            Changed?.Invoke();
        }

        public void AddFlat(StatType s, float amount)
        {
            EnsureInit();
            flat[(int)s] += amount;
            Changed?.Invoke();
        }

        public void AddPercent(StatType s, float amount)
        {
            EnsureInit();
            percent[(int)s] += amount;
            Changed?.Invoke();
        }

        public event Action Changed;

        // ===================== Sigils =====================
        // Counted per stat here so the portrait can ask "how many MaxHealth Sigils do they
        // have?" and draw the toy to match.
        public event Action<StatType> SigilTaken;

        // Sigils of this stat taken this run (0 if none).
        public int SigilCount(StatType s)
        {
            // No Sigil taken yet means no array, which reads as 0 for every stat.
            return sigils == null ? 0 : sigils[(int)s];
        }

        // Record one Sigil of the stat and tell whoever is drawing the body.
        public void CountSigil(StatType s)
        {
            if (sigils == null) sigils = new int[Count];
            sigils[(int)s]++;
            SigilTaken?.Invoke(s);
        }

        // ===================== Run growth =====================
        // Whole-run damage multiplier from run-growth buffs, applied to every rolled hit.
        public float DynamicDamageBonus;

        // Damage dealt by an ability: base * stat multiplier * run-growth bonus, with a small
        // random spread, rolling a crit. Returns the final amount; crit tells the caller.
        public float RollDamage(float baseDamage, out bool crit)
        {
            return RollDamage(baseDamage, out crit, 0f, 0f);
        }
        // Same roll, with extra crit chance and crit multiplier from the caller on top.
        public float RollDamage(float baseDamage, out bool crit, float bonusCritChance, float bonusCritMultiplier)
        {
            // Chance is compared against a uniform 0 - 1 roll, so 1 or more always crits and 0 or
            // less never does.
            crit = UnityEngine.Random.value < Get(StatType.CritChance) + bonusCritChance;
            // Example: base 10, Damage 1.5, DynamicDamageBonus 0.2 gives 18 before the roll of 0.9
            // - 1.1, so 16.2 - 19.8.
            float damage = baseDamage * Get(StatType.Damage) * (1f + DynamicDamageBonus)
                           * UnityEngine.Random.Range(0.9f, 1.1f);
            // Crit bonuses add to critMultiplier rather than multiplying it: 2 + 0.5 CritDamage
            // doubles then adds half again, x2.5.
            return crit ? damage * (critMultiplier + Get(StatType.CritDamage) + bonusCritMultiplier) : damage;
        }

        public static string DisplayName(StatType s)
        {
            switch (s)
            {
                case StatType.MaxHealth: return "Max HP";
                case StatType.HealthRegen: return "HP Regen/s";
                case StatType.MoveSpeed: return "Move Speed";
                case StatType.AttackSpeed: return "Attack Speed";
                case StatType.Area: return "Attack Size";
                case StatType.ProjectileCount: return "Projectiles";
                case StatType.ProjectileSpeed: return "Projectile Speed";
                case StatType.CritChance: return "Crit Chance";
                case StatType.PickupRange: return "Pickup Range";
                case StatType.XpGain: return "XP Gain";
                case StatType.ExtraJumps: return "Extra Jumps";
                case StatType.CritDamage: return "Bonus Crit Dmg";
                case StatType.Greed: return "Money Gain";
                // Stats with no case here show their enum name.
                default: return s.ToString();
            }
        }

        // Multipliers read better as +X%; flat values print plain.
        public static bool ShowAsPercent(StatType s) =>
            s == StatType.Damage || s == StatType.AttackSpeed || s == StatType.Area
            || s == StatType.ProjectileSpeed || s == StatType.CritChance || s == StatType.XpGain || s == StatType.Luck
            || s == StatType.CritDamage || s == StatType.Evasion || s == StatType.Greed
            || s == StatType.Duration || s == StatType.Difficulty;

        // Counts read as whole; everything else keeps its decimals.
        public static bool IsInteger(StatType s) =>
            s == StatType.ProjectileCount || s == StatType.ExtraJumps;
    }
}
