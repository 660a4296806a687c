/*
 * Holds the table of curses, each pairing a penalty with an XP or cash reward expressed as
 * multipliers, and tracks which curses the run has taken. Take and Reset rebuild the combined
 * multipliers from 1 by multiplying in every taken curse's factors. Stacking is therefore
 * multiplicative, and a curse taken twice counts twice. Heat is the number of curses taken.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class Curses
    {
        /// <summary>
        /// Every factor defaults to 1, so a curse changes only the factors it sets.
        /// </summary>
        public sealed class Info
        {
            public CurseKind Kind;
            public string Name;
            public string Bane;
            public string Boon;
            public Color  Color;
            public float EnemyDamage = 1f, Horde = 1f, EnemyHealth = 1f, EnemySpeed = 1f;
            public float Hurt = 1f, HeartShare = 1f, Xp = 1f, Cash = 1f;
        }

        /// <summary>
        /// Get indexes this array by the enum value, so its order must match CurseKind's numeric
        /// order.
        /// </summary>
        public static readonly Info[] All =
        {
            new Info { Kind = CurseKind.BloodMoon,  Name = "Curse of the Blood Moon", Bane = "enemies hit 25% harder",          Boon = "kills give 35% more XP",                       Color = new Color(0.90f, 0.15f, 0.12f), EnemyDamage = 1.25f, Xp = 1.35f },
            new Info { Kind = CurseKind.Swarm,      Name = "Curse of the Swarm",      Bane = "25% more of them",                  Boon = "kills pay 40% more cash",                      Color = new Color(0.55f, 0.85f, 0.25f), Horde = 1.25f, Cash = 1.40f },
            new Info { Kind = CurseKind.IronHides,  Name = "Curse of Iron Hides",     Bane = "enemies 35% tougher",               Boon = "kills give 20% more XP and cash",              Color = new Color(0.62f, 0.66f, 0.74f), EnemyHealth = 1.35f, Xp = 1.20f, Cash = 1.20f },
            new Info { Kind = CurseKind.Quick,      Name = "Curse of the Quick",      Bane = "enemies 12% faster",                Boon = "kills give 15% more XP and 25% more cash",     Color = new Color(0.35f, 0.80f, 1.00f), EnemySpeed = 1.12f, Xp = 1.15f, Cash = 1.25f },
            new Info { Kind = CurseKind.GlassBones, Name = "Curse of Glass Bones",    Bane = "you take 20% more damage",          Boon = "kills give 35% more XP",                       Color = new Color(0.85f, 0.90f, 1.00f), Hurt = 1.20f, Xp = 1.35f },
            new Info { Kind = CurseKind.Famine,     Name = "Curse of Famine",         Bane = "hearts come half as often",         Boon = "kills pay 50% more cash",                      Color = new Color(0.80f, 0.60f, 0.30f), HeartShare = 2.0f, Cash = 1.50f },
        };

        public static Info Get(CurseKind k) => All[(int)k];
        public static IReadOnlyList<CurseKind> Taken => taken;
        public static int Heat => taken.Count;

        /// <summary>
        /// May contain duplicates; Take does not check.
        /// </summary>
        static readonly List<CurseKind> taken = new List<CurseKind>();
        public static float EnemyDamage { get; private set; } = 1f;
        public static float Horde       { get; private set; } = 1f;
        public static float EnemyHealth { get; private set; } = 1f;
        public static float EnemySpeed  { get; private set; } = 1f;
        public static float Hurt        { get; private set; } = 1f;
        public static float HeartShare  { get; private set; } = 1f;
        public static float Xp          { get; private set; } = 1f;
        public static float Cash        { get; private set; } = 1f;

        /// <summary>
        /// Clears the run state at load, so static values do not carry over between play sessions
        /// when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Reset();

        public static void Reset() { taken.Clear(); Recount(); }

        public static void Take(CurseKind k) { taken.Add(k); Recount(); }

        /// <summary>
        /// Resets every product to 1, then multiplies in each taken curse. Blood Moon plus Glass
        /// Bones gives EnemyDamage 1.25, Hurt 1.2 and Xp 1.35 * 1.35 = 1.8225.
        /// </summary>
        static void Recount()
        {
            EnemyDamage = Horde = EnemyHealth = EnemySpeed = Hurt = HeartShare = Xp = Cash = 1f;
            foreach (var k in taken)
            {
                var c = Get(k);
                EnemyDamage *= c.EnemyDamage; Horde *= c.Horde; EnemyHealth *= c.EnemyHealth; EnemySpeed *= c.EnemySpeed;
                Hurt *= c.Hurt; HeartShare *= c.HeartShare; Xp *= c.Xp; Cash *= c.Cash;
            }
        }
    }
}
