using System;
using System.Globalization;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// One score, one day.
    ///
    /// Every core tuning input is forced to a Normal baseline so the seed means the
    /// same thing to everyone. The save gives the island its memory:
    /// a returning streak, and one chest waiting after the day's first run.
    /// </summary>
    public static class DailyRun
    {
        private static SaveData data;

        /// <summary>Showing the picker. Also arms <see cref="Active"/> for the next run.</summary>
        public static bool Armed;

        private static bool pinned;

        /// <summary>The run already counted, so the same run is never counted twice.</summary>
        private static string counted;

        private static string FilePath => System.IO.Path.Combine(Application.persistentDataPath, "daily.json");

        /// <summary>A daily run is being played right now.</summary>
        public static bool Active { get; private set; }

        // Clearing these lets a fresh session start clean, so `armed` and `active`
        // never become stuck across a reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            data = null;
            pinned = Active = Armed = false;
            RunDay = "";
            counted = null;
            FirstToday = false;
        }

        /// <summary>Today's day key, UTC, so the whole world rolls it together.</summary>
        public static string Today => Day(DateTime.UtcNow);

        private static string Day(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>This is the first time today's seed was played. The chest attaches to that
        /// one run - everything after counts as practice.</summary>
        public static bool FirstToday { get; private set; }

        /// The day the run actually RUNS on, not the day it was armed. A player armed three minutes before
        /// midnight played yesterday's seed and must be checked against yesterday's streak - otherwise the
        /// streak quietly breaks for the crossing of one line and a second run today is wrongly the first.
        public static string RunDay { get; private set; } = "";

        /// <summary>
        /// The day's seed. A pure function of the day, so every copy of the game on
        /// earth plays the same run until the date rolls over.
        ///
        /// FNV-1a rather than <see cref="string.GetHashCode"/>, which .NET randomises
        /// per process: the daily must mean the same thing to everyone.
        /// </summary>
        public static int SeedFor(string day)
        {
            unchecked
            {
                var hash = 2166136261u;
                // The prefix keeps this seed distinct from any other hash built from the same date
                // string.
                foreach (var c in "bonk-daily-" + day)
                {
                    hash ^= c;
                    hash *= 16777619u;
                }
                // The sign bit is masked off so the seed is never negative, and 0 is turned into
                // 1, so every day gets a positive seed.
                var seed = (int)(hash & int.MaxValue);
                return seed == 0 ? 1 : seed;
            }
        }

        /// <summary>The seed of the run being played: the day it was armed, not the day it is finished.</summary>
        public static int Seed => SeedFor(Active && RunDay.Length > 0 ? RunDay : Today);

        private static void Load()
        {
            if (data != null) return;
            // A missing or unreadable file gives fresh data, and a null LastDay becomes "" so the
            // comparisons below never see null.
            data = SafeJsonFile.Load<SaveData>(FilePath, "[Daily]") ?? new SaveData();
            data.LastDay ??= "";
        }

        private static void Save() => SafeJsonFile.Save(FilePath, data, "[Daily]");

        public static int Streak
        {
            get
            {
                Load();
                // A streak still counts when the last counted day was yesterday; it shows 0 only
                // after a missed day.
                return data.LastDay == Today || data.LastDay == Yesterday ? data.Streak : 0;
            }
        }

        /// <summary>Today's daily has already been counted.</summary>
        public static bool DoneToday
        {
            get
            {
                Load();
                return data.LastDay == Today;
            }
        }

        /// <summary>
        /// A chest is waiting, earned by the first counted run of a day.
        /// </summary>
        public static bool ChestWaiting
        {
            get
            {
                Load();
                return data.ChestWaiting;
            }
        }

        /// <summary>The best time played today. Saved rather than only remembered, so it
        /// survives quitting.</summary>
        public static float BestToday
        {
            get
            {
                Load();
                return data.LastDay == Today ? data.BestToday : 0f;
            }
        }

        /// <summary>
        /// The day before today's, by the calendar.
        /// </summary>
        private static string Yesterday => Day(DateTime.UtcNow.AddDays(-1));

        /// <summary>Called at run start. Forces normal tuning whenever the daily is armed.</summary>
        public static void BeginRun()
        {
            FirstToday = false;
            // Co-op, bot-driven and batch-mode runs never count as a daily, even when the picker
            // armed one.
            Active = Armed && !Coop.Active && !BotInput.Active && !Application.isBatchMode;
            // The day is fixed at run start, so a run crossing midnight is scored against the day
            // it began.
            RunDay = Active ? Today : "";
            if (Active)
            {
                Difficulty.Pinned = DifficultyLevel.Normal;
                pinned = true;
            }
            else if (pinned)
            {
                Difficulty.Pinned = null;
                pinned = false;
            }
        }

        /// <summary>
        /// Called once per finished run. Counts the day; the chest goes to the
        /// first run of the day.
        /// </summary>
        public static void Ended(GameManager gm)
        {
            // Counting keys on RunId, so a second Ended call for the same run is ignored.
            if (!Active || gm == null || !Progression.Tracking || counted == gm.RunId) return;
            // Only a run that reached game over or victory counts; a quit or a restart mid-run
            // does nothing.
            if (gm.State != GameState.GameOver && gm.State != GameState.Victory) return;
            counted = gm.RunId;

            Load();
            // Only the first counted run of a day moves the streak, resets the best time and sets
            // the chest; later runs only raise BestToday.
            if (data.LastDay != RunDay)
            {
                FirstToday = true;
                var dayBefore = Day(DateTime.ParseExact(RunDay, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(-1));
                // The streak grows only when the last counted day is exactly the one before
                // RunDay, otherwise it starts again at 1.
                data.Streak = data.LastDay == dayBefore ? data.Streak + 1 : 1;
                data.BestStreak = Mathf.Max(data.BestStreak, data.Streak);
                data.LastDay = RunDay;
                data.BestToday = 0f;
                data.ChestWaiting = true;
            }
            data.BestToday = Mathf.Max(data.BestToday, gm.RunTime);
            Save();
        }

        /// <summary>
        /// The chest, if one is waiting. Taken once.
        /// </summary>
        public static bool TakeChest()
        {
            // Role gate here, for every caller: hosts and solos only, so a remote responder's
            // ChestWaiting edge never reaches the save.
            if (Coop.Active || !Progression.Tracking) return false;
            Load();
            // Taking clears the flag and saves at once, so the chest is handed out at most once
            // per earned day.
            if (!data.ChestWaiting) return false;
            data.ChestWaiting = false;
            Save();
            return true;
        }

        [Serializable]
        private class SaveData
        {
            public int Version = 1;
            public string LastDay = "";
            public int Streak, BestStreak;
            public bool ChestWaiting;
            public float BestToday;
        }
    }
    /// <summary>
    /// One normalization at the settings boundary: any level read through here is
    /// clamped to a legal profile.
    /// </summary>
    public static class Difficulty
    {
        /// <summary>The daily forces the core tuning on regardless of settings.</summary>
        public static DifficultyLevel? Pinned;

        /// <summary>The level in force: the daily's, else the player's.</summary>
        public static DifficultyLevel Level => Pinned ?? GameSettings.Difficulty;

        /// <summary>All numbers in one place, so the slider, the preview and the label
        /// cannot drift apart, and future multipliers have a home.</summary>
        public readonly struct Profile
        {
            public readonly string Name, Blurb;
            public readonly float EnemyHealth, EnemyDamage, HazardDamage, Horde, ThreatPace;
            public readonly Color Color;

            public Profile(string name, string blurb, float enemyHealth, float enemyDamage, float hazardDamage, float horde, float threatPace, Color color)
            {
                Name = name;
                Blurb = blurb;
                EnemyHealth = enemyHealth;
                EnemyDamage = enemyDamage;
                HazardDamage = hazardDamage;
                Horde = horde;
                ThreatPace = threatPace;
                Color = color;
            }
        }

        private static readonly Profile[] Profiles =
        {
            new Profile("Easy", "Softer monsters that hit much lighter, and a thinner horde that grows slower.",
                0.75f, 0.65f, 0.65f, 0.7f, 0.8f, new Color(0.45f, 0.9f, 0.5f)),
            new Profile("Normal", "The intended madness.",
                1f, 1f, 1f, 1f, 1f, new Color(1f, 0.85f, 0.35f)),
            new Profile("Hard", "Tougher monsters that hit harder, and a bigger horde.",
                1.3f, 1.35f, 1.3f, 1.2f, 1f, new Color(1f, 0.35f, 0.3f)),
        };

        /// <summary>Current live knobs.</summary>
        public static Profile Current => Get(Level);

        /// <summary>Read every level as one immutable table without Unity object churn.</summary>
        public static Profile Get(DifficultyLevel level) =>
            Profiles[Mathf.Clamp((int)level, 0, Profiles.Length - 1)];

        public static float EnemyHealth => Current.EnemyHealth;
        public static float EnemyDamage => Current.EnemyDamage;
        /// <summary>The world, not the monsters.</summary>
        public static float HazardDamage => Current.HazardDamage;
        public static float Horde => Current.Horde;
        public static float ThreatPace => Current.ThreatPace;

        /// <summary>XP per defeat scales inversely with horde size, so fewer-but-tougher
        /// and more-but-softer rooms earn roughly the same level-up rate.</summary>
        public static float XpPerKill => 1f / Mathf.Max(0.1f, Horde);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Pinned = null;
        }

        /// <summary>Parse 0-based numbers and case-insensitive names equally.</summary>
        public static bool TryParse(string text, out DifficultyLevel level)
        {
            level = DifficultyLevel.Normal;
            if (string.IsNullOrEmpty(text)) return false;
            text = text.Trim();
            if (int.TryParse(text, out var n))
            {
                // Numbers are accepted only from 0 to 2, matching the three profiles.
                if (n < 0 || n > 2) return false;
                level = (DifficultyLevel)n;
                return true;
            }
            // Enum.TryParse alone would also accept unnamed numbers, so IsDefined rejects anything
            // that is not a declared level.
            return Enum.TryParse(text, true, out level) && Enum.IsDefined(typeof(DifficultyLevel), level);
        }
    }
}
