using System;
using System.Collections.Generic;

namespace BrateNo {
    // ---- Laboratory --------------------------------------------------------
    //
    // Measurements of one character under a fixed setup: what it deals to a single target, what it
    // takes, and how its damage splits by source.

    public class BotLabTest {
        public string Name;
        public string Target = "";
        public float TargetHp;
        public float Seconds;
        public bool Killed;
        /// <summary>
        /// -1 means no hit was recorded.
        /// </summary>
        public float FirstHitAfter = -1f;
        public float TargetDamage;
        public float Damage;
        public int Kills;
        public float Taken;
        public int Saves;
        public bool Died;
        /// <summary>
        /// -1 means not measured.
        /// </summary>
        public float Standoff = -1f;
        public int LevelFrom;
        public int LevelTo;
        public int PeakEnemies;
        public float AvgEnemies;
        public bool Measured;
        public string Note = "";
        // What dealt what, by source. Index BySource by BotLab.Src*.
        public readonly float[] BySource = new float[BotLab.SourceCount];

        /// <summary>
        /// A test counts as a single-target test only when the target had positive HP; zero or
        /// negative HP means no target.
        /// </summary>
        public bool IsTarget { get { return TargetHp > 0f; } }
        public float SingleTargetDps {
            // Zero seconds yields zero rather than dividing; the same guard holds for every
            // per-second rate below.
            get { return Seconds > 0f ? TargetDamage / Seconds : 0f; }
        }
        public float Dps { get { return Seconds > 0f ? Damage / Seconds : 0f; } }
        public float KillsPerSecond { get { return Seconds > 0f ? Kills / Seconds : 0f; } }
        public float TakenPerSecond { get { return Seconds > 0f ? Taken / Seconds : 0f; } }
        /// <summary>
        /// Capped at 1, so overkill still reads as a full share: 1500 damage on a 1000 HP target
        /// gives 1.
        /// </summary>
        public float Share { get { return TargetHp > 0f ? Math.Min(1f, TargetDamage / TargetHp) : 0f; } }
        public float KillSeconds {
            // Unkilled targets get a projected time from the observed rate, e.g. 1000 HP at 250
            // DPS gives 4 seconds; -1 when no damage landed.
            get { return Killed ? Seconds : (SingleTargetDps > 0f ? TargetHp / SingleTargetDps : -1f); }
        }
    }

    public class BotLab {
        // The damage-source taxonomy: index it by the name.
        public const int SrcSignature = 0, SrcKit = 1, SrcShared = 2, SrcItems = 3, SrcStatuses = 4, SrcOther = 5;
        /// <summary>
        /// Must stay one past the last Src* index, since it sizes BySource.
        /// </summary>
        public const int SourceCount = 6;
        // What the tests share across sets, so two files comparing them cannot disagree.
        public const float SaveBelow = 0.3f;
        /// <summary>
        /// Kept in Src* index order, so SourceNames[i] labels BySource[i].
        /// </summary>
        public static readonly string[] SourceNames =
            { "Signature", "Kit", "Shared weapons", "Items", "Statuses", "Other" };

        public int Run, Seed;
        public string Character, CharacterId;
        public float Minute;
        public float HealthMult, DamageMult;
        public int Level, Items, Weapons;
        public float MaxHp, Armor;
        public string Threat = "";
        public string Build = "";
        public string ItemList = "";
        public string FastForward = "";
        public string Note = "";
        public readonly List<BotLabTest> Tests = new List<BotLabTest>();

        /// <summary>
        /// Returns the first test with that name, or null if none matches.
        /// </summary>
        public BotLabTest Test(string name) { return Tests.Find(t => t.Name == name); }
    }
}
