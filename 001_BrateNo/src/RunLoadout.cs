using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// What a finished run looked like: the build, meaning every weapon with its level, every item with its
    /// stacks and damage, the favours the gods owed, and the stat sheet as it stood. No instance is
    /// connected, so it carries copies, not references.
    /// </summary>
    [Serializable]
    public class RunLoadout
    {
        public List<Gun> Weapons = new List<Gun>();
        public List<Item> Items = new List<Item>();
        public List<Relic> Relics = new List<Relic>();
        public List<Stat> Stats = new List<Stat>();
        public string Build;       // the lead build moment the HUD was last showing
        public string Ability;     // the movement ability
        public int AbilityLevel;
        public float MaxHealth;
        public float DamageDealt;  // the run report's own totals
        public float DamageTaken;
        public string KilledBy;
        public long Spent;
        public int Chests;

        [Serializable]
        public class Gun
        {
            public string Name;
            public int Level;
            public int MaxLevel;
            public bool Signature;
        }

        [Serializable]
        public class Item
        {
            public int Id;
            public int Stacks;
            public float Dealt;
        }

        [Serializable]
        public class Relic
        {
            public string Region;
            public int Rank;
        }

        [Serializable]
        public class Stat
        {
            public int Type;        // a StatType, raw — the value as it stood at the end
            public float Value;
            public float Base;
        }

        /// <summary>
        /// Builds a snapshot from the live player and the run's singletons. Each part is filled
        /// only when its source exists, so a missing system leaves that part empty or zero rather
        /// than failing.
        /// </summary>
        public static RunLoadout Capture(GameManager gm, Player player)
        {
            var l = new RunLoadout();
            var kit = player.Kit != null ? player.Kit.Definition : null;
            // Build stays null when no headline is showing.
            if (BuildMoments.TryHeadline(out var headline, out _))
                l.Build = headline;
            l.Ability = kit != null ? kit.AbilityName : "";
            // A player with no kit records ability level 1 and an empty ability name.
            l.AbilityLevel = player.Kit != null ? player.Kit.AbilityLevel : 1;

            if (player.Weapons != null)
                foreach (var w in player.Weapons.Weapons)
                    if (w != null)
                        l.Weapons.Add(new Gun
                        {
                            Name = UpgradeCards.WeaponName(player, w),
                            Level = w.Level, MaxLevel = w.MaxLevel,
                            Signature = w.Signature,
                        });

            // Items come from the static combat inventory, not from the player passed in.
            var inv = EquipmentCombat.Inventory;
            if (inv != null)
            {
                // Highest tier first, then the most stacks.
                foreach (var id in inv.Owned)
                    l.Items.Add(new Item { Id = id, Stacks = inv.Stacks(id), Dealt = inv.Dealt(id) });
                // Comparing b to a puts the higher tier and the larger stack count first. Example:
                // tier 3 with 1 stack sorts before tier 2 with 9 stacks.
                l.Items.Sort((a, b) =>
                {
                    int t = ((int)EquipmentCatalog.Get(b.Id).Tier).CompareTo((int)EquipmentCatalog.Get(a.Id).Tier);
                    return t != 0 ? t : b.Stacks.CompareTo(a.Stacks);
                });
            }

            if (GodRelics.Instance != null)
                foreach (var kv in GodRelics.Instance.Owned)
                    l.Relics.Add(new Relic { Region = kv.Key, Rank = kv.Value });

            var stats = player.Stats;
            if (stats != null)
                foreach (StatType t in Enum.GetValues(typeof(StatType)))
                    l.Stats.Add(new Stat { Type = (int)t, Value = stats.Get(t), Base = stats.Base(t) });

            // A player with no health component records a max health of 0.
            l.MaxHealth = player.Health != null ? player.Health.Max : 0f;
            // Damage totals and the killer are set only when the report succeeds, so otherwise
            // they keep 0 and null.
            if (PlayLog.Report(gm, out float dealt, out float taken, out string killer))
            {
                l.DamageDealt = dealt;
                l.DamageTaken = taken;
                l.KilledBy = killer;
            }

            var econ = RunEconomy.Instance;
            if (econ != null)
            {
                l.Spent = econ.Wallet.Spent;
                l.Chests = econ.ChestsOpened;
            }

            return l;
        }
    }
}
