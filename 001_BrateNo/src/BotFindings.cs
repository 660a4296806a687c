using System;
using System.Collections.Generic;

namespace BrateNo {
    // ---- Findings + Run ----------------------------------------------------

    public class BotFinding {
        public int Run;
        public string Severity;     // crash, stuck, soft-lock, perf, balance
        public string Category;
        public string Message;
        /// <summary>
        /// Starts at 1 so a finding counts its first occurrence.
        /// </summary>
        public int Count = 1;
        public float SimTime;
        public string Where;
        public string Key;
    }

    public class BotEvent {
        public int Run;
        public float T;
        public string Type;   // spawn, boss, miniboss, chest, vendor, tower, wave, map-hazard, death, level-up, seal, weapon, build...
        public string Detail;
    }

    public class BotRun {
        public int Id;
        public string Character, Policy, Style;
        public int Seed;
        public float SimSeconds;
        public float RealSeconds;
        public int Kills;
        public float DamageDealt, DamageTaken;
        public float IdleSeconds;
        public int PeakEnemies, PeakGems;
        public int Falls;                  // map-border escapes
        public int Exceptions;
        public float FrameP50, FrameP95, FrameP99, FrameMax;
        public float MemStartMb, MemEndMb;
        public float StuckSeconds;
        /// <summary>
        /// Holds "running" until the run ends with one of the listed results.
        /// </summary>
        public string Result = "running";   // timeout, death, story-complete, error
        public int Stage = 1, MaxZone = 1, Level = 1;
        public string KilledBy = "";
        public bool Ace;                    // survived the whole horizon
        // Story-run fields: where this run begins, and what the shop/relics/seals did.
        public float StartMinute;
        public int Items, Torches, ChestsOpened, ChestsBought, VendorBuys, Seals;
        public long CashEarned;
        public float EndHp01;
        // Damage and kills by enemy.
        public readonly Dictionary<string, float> DamageByEnemy = new Dictionary<string, float>();
        public readonly Dictionary<string, int> KillsByEnemy = new Dictionary<string, int>();
        public readonly List<float> LevelTimes = new List<float>();
        // Story markers, each the run's time when first crossed (or -1).
        // Read through MarkAt, write Marks directly.
        public readonly Dictionary<string, float> Marks = new Dictionary<string, float>();
        /// <summary>
        /// A missing key reads as -1, the same value as a marker never crossed, so callers need no
        /// key check.
        /// </summary>
        public float MarkAt(string key) { float t; return Marks.TryGetValue(key, out t) ? t : -1f; }
        /// <summary>
        /// -1 until a boss kill is recorded.
        /// </summary>
        public float BossKillSeconds = -1f;
        public readonly List<string> Picks = new List<string>();
        // Main-thread frame times (ms).
        public readonly List<float> FrameMs = new List<float>();
        // Damage dealt by element.
        public readonly float[] DamageByElement =
            new float[30];
        // The status reactions the character inflicted, by kind.
        public readonly int[] Reactions =
            new int[StatusReactions.Count];
        public string CharacterId = "";
        public string FastForward = "";
        // What stood on screen when the run stopped, and the seal modifiers in force then.
        public string EndThreat = "";
        /// <summary>
        /// Multipliers default to 1, meaning no modifier, so a run without seals scales nothing.
        /// </summary>
        public float EndHealthMult = 1f, EndDamageMult = 1f, EndSpawnMult = 1f, EndSpeedMult = 1f;
        /// <summary>
        /// -1 means the character did not die.
        /// </summary>
        public float DeathSeconds = -1f;
        public int StrikesAimed, StrikesLanded, StrikesDodged;
        // Own-weapon attack seconds.
        public float OwnFireSeconds;
    }

    public class BotShot {
        public string File;
        public string Tag;
        public int Run;
        public float T;
    }
}
