/*
 * Keeps local run records and lifetime totals in one JSON save file, loaded lazily on the first
 * read or submit and cached in a static field until the next subsystem reset. Submit builds a
 * record from the game's live singletons and merges it with any earlier record of the same run id.
 * It then shifts the totals by the difference, works out which boards it beat, prunes the list and
 * writes the file. Top, TopDaily and Best filter the cached runs and order them with a shared
 * comparer. Solo figures are never stored: each is the overall total minus the co-op total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The local high-score boards and lifetime totals, kept apart for solo and co-op runs and saved as
    /// JSON under the persistent data path. A run submitted more than once (its id stays the same) replaces
    /// its earlier record, and the totals only take the difference.
    /// </summary>
    public static class HighScores
    {
        /// <summary>How many runs each board keeps, per side (solo and co-op).</summary>
        public const int Kept = 25;

        /// <summary>
        /// The boards checked for new bests and used by Prune to decide which runs survive.
        /// </summary>
        public static readonly ScoreBoard[] Boards = { ScoreBoard.Time, ScoreBoard.Kills, ScoreBoard.Gold, ScoreBoard.Level };

        /// <summary>The boards the last submitted run set a new best on.</summary>
        public static readonly List<ScoreBoard> NewBests = new List<ScoreBoard>();

        /// <summary>
        /// Null until Load runs; ResetStatics sets it back to null so the next read goes to disk
        /// again.
        /// </summary>
        static SaveData data;
        static RunRecord current;   // the record last submitted this session

        public static string LastId { get; private set; }

        static string FilePath => Path.Combine(Application.persistentDataPath, "high-scores.json");

        public static int RunsPlayed(bool coop)
        {
            Load();
            // RunsPlayed counts every new run id and CoopRuns only the co-op ones, so 10 played
            // with 3 co-op reads as 7 solo.
            return coop ? data.CoopRuns : data.RunsPlayed - data.CoopRuns;
        }

        public static long TotalKills(bool coop)
        {
            Load();
            return coop ? data.CoopKills : data.TotalKills - data.CoopKills;
        }

        public static long TotalGold(bool coop)
        {
            Load();
            return coop ? data.CoopGold : data.TotalGold - data.CoopGold;
        }

        public static double TotalSeconds(bool coop)
        {
            Load();
            return coop ? data.CoopSeconds : data.TotalSeconds - data.CoopSeconds;
        }

        /// <summary>
        /// Clears cached state at subsystem registration, so a play session that starts without a
        /// domain reload does not carry stale runs or bests.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            data = null;
            current = null;
            LastId = null;
            NewBests.Clear();
        }

        static void Load()
        {
            if (data != null) return;
            // When the file load yields null, the boards start empty and the file is only written
            // on the next Submit.
            data = SafeJsonFile.Load<SaveData>(FilePath, "[HighScores]") ?? new SaveData();
            // A JSON file can hold a null Runs list, which would make FindAll and FindIndex throw.
            if (data.Runs == null) data.Runs = new List<RunRecord>();
        }

        static void Save()
        {
            SafeJsonFile.Save(FilePath, data, "[HighScores]");
        }

        public static List<RunRecord> Top(ScoreBoard board, int count, bool coop = false)
        {
            Load();
            var list = data.Runs.FindAll(r => r.Coop == coop);
            Sort(list, board);
            // A count at or above the list size leaves the whole list.
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
            return list;
        }

        public static List<RunRecord> TopDaily(ScoreBoard board, int count, string day)
        {
            Load();
            // Daily boards hold solo runs only, matched on the exact day string the run was
            // recorded with.
            var list = data.Runs.FindAll(r => r.Daily == day && !r.Coop);
            Sort(list, board);
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
            return list;
        }

        public static RunRecord Best(ScoreBoard board, bool coop = false)
        {
            var top = Top(board, 1, coop);
            return top.Count > 0 ? top[0] : null;
        }

        // Best value first; ties go to the earlier run.
        static void Sort(List<RunRecord> list, ScoreBoard board)
        {
            list.Sort((a, b) =>
            {
                // Comparing b against a gives descending values; equal values fall back to
                // ascending When ticks.
                int c = b.Value(board).CompareTo(a.Value(board));
                return c != 0 ? c : a.When.CompareTo(b.When);
            });
        }

        public static void Submit(GameManager gm)
        {
            PlayLog.Submit(gm);
            // PlayLog.Submit runs before these guards, so fast-forwarded, bot-driven and batch
            // runs still reach the play log but never the boards.
            if (gm == null || gm.FastForwarded || BotInput.Active || Application.isBatchMode) return;
            var player = Player.Instance;
            if (player == null) return;
            // A 0.5 second run with no kills is dropped, but a 0.5 second run with one kill is
            // kept.
            if (gm.RunTime < 1f && gm.Kills == 0) return;   // nothing happened worth keeping
            Load();

            CharacterDefinition character = player.Kit != null ? player.Kit.Definition
                : GameBootstrap.Instance != null ? GameBootstrap.Instance.Character : null;
            var econ = RunEconomy.Instance;
            var stage = StageDirector.Current;
            // Any state other than GameOver or Victory is recorded as a quit.
            RunEnding ending = gm.State == GameState.GameOver ? RunEnding.Died
                : gm.State == GameState.Victory ? RunEnding.Won : RunEnding.Quit;

            var record = new RunRecord
            {
                Id = gm.RunId,
                CharacterId = character != null ? character.Id : "",
                CharacterName = character != null ? character.Name : "Unknown",
                Seconds = gm.RunTime,
                Kills = gm.Kills,
                Gold = econ != null ? econ.Wallet.Earned : 0L,
                Level = player.Experience != null ? player.Experience.Level : 1,
                Stage = GameBootstrap.Instance != null ? GameBootstrap.Instance.Stage : 1,
                Region = stage != null ? stage.RegionName : "",
                Difficulty = (int)Difficulty.Level,
                Ending = (int)ending,
                When = DateTime.UtcNow.Ticks,
                Revived = SecondWind.Instance != null && SecondWind.Instance.Used,
                Heat = Curses.Heat,
                Daily = DailyRun.Active ? DailyRun.RunDay : "",
                Medals = RunContracts.Instance != null ? RunContracts.Instance.RunMedals : 0,
            };

            DailyRun.Ended(gm);
            PaceGhost.Instance?.Finish(gm);
            NoteCrew(record);

            // A loadout that fails to capture only logs a warning; the record is still saved
            // without it.
            try
            {
                record.Loadout = RunLoadout.Capture(gm, player);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[HighScores] Couldn't note the loadout: " + e.Message);
            }

            int index = data.Runs.FindIndex(r => r.Id == record.Id);
            // The in-memory current record is preferred, because Prune may have removed the stored
            // copy; without it, a pruned run submitted again would be counted as new and its
            // totals added twice.
            RunRecord previous = current != null && current.Id == record.Id ? current
                : index >= 0 ? data.Runs[index] : null;

            // A run once won stays won, and keeps its original date and crew.
            record.Won = ending == RunEnding.Won || (previous != null && previous.Won);
            // Keeping the first submission's time holds the run's place in tie-breaks across
            // resubmissions.
            if (previous != null) record.When = previous.When;
            // A later submission that has lost the co-op crew inherits the earlier one's players
            // and crew.
            if (previous != null && previous.Coop && !record.Coop)
            {
                record.Players = previous.Players;
                record.Crew = previous.Crew;
            }

            // Totals take only the change: a run first submitted with 40 kills adds 40, and the
            // same id resubmitted with 55 adds 15.
            if (previous == null) data.RunsPlayed++;
            data.TotalKills += record.Kills - (previous != null ? previous.Kills : 0);
            data.TotalGold += record.Gold - (previous != null ? previous.Gold : 0L);
            data.TotalSeconds += record.Seconds - (previous != null ? previous.Seconds : 0f);
            if (record.Coop)
            {
                // When the earlier record was solo, the whole co-op record is counted, e.g. 55
                // kills add 55 to CoopKills.
                bool wasCoop = previous != null && previous.Coop;
                if (!wasCoop) data.CoopRuns++;
                data.CoopKills += record.Kills - (wasCoop ? previous.Kills : 0);
                data.CoopGold += record.Gold - (wasCoop ? previous.Gold : 0L);
                data.CoopSeconds += record.Seconds - (wasCoop ? previous.Seconds : 0f);
            }

            NewBests.Clear();
            foreach (var board in Boards)
            {
                // This run's own id is skipped so a resubmission is not measured against itself.
                // With no other run on the side, best stays negative infinity and no new best is
                // flagged. A tie does not count, since the value must strictly exceed best.
                double best = double.NegativeInfinity;
                foreach (var r in data.Runs)
                    if (r.Id != record.Id && r.Coop == record.Coop)
                        best = Math.Max(best, r.Value(board));
                if (best > double.NegativeInfinity && record.Value(board) > best)
                    NewBests.Add(board);
            }

            // Replaces the stored record in place, or appends it when the id was not stored.
            if (index >= 0) data.Runs[index] = record;
            else data.Runs.Add(record);
            current = record;
            LastId = record.Id;
            Prune();
            Save();
            OnlineScores.Submit(record);
        }

        // Keeps every run that makes the top of any board on its own side.
        static void Prune()
        {
            // Up to Kept runs are held with no pruning. Past that, a run survives if it ranks in
            // the top Kept on any board of its side, so at most 25 × 4 boards × 2 sides = 200 ids
            // remain.
            if (data.Runs.Count <= Kept) return;
            var keep = new HashSet<string>();
            foreach (bool coop in new[] { false, true })
            {
                var side = data.Runs.FindAll(r => r.Coop == coop);
                foreach (var board in Boards)
                {
                    // Sorting the side list again for each board is harmless, because only ids are
                    // collected from it.
                    Sort(side, board);
                    for (int i = 0; i < Mathf.Min(Kept, side.Count); i++)
                        keep.Add(side[i].Id);
                }
            }
            data.Runs.RemoveAll(r => !keep.Contains(r.Id));
        }

        static void NoteCrew(RunRecord record)
        {
            var session = CoopSession.Instance;
            if (!Coop.Active || session == null || session.PlayerCount < 2) return;
            // Sessions above four players are still recorded as four.
            record.Players = Mathf.Clamp(session.PlayerCount, 2, 4);
            var crew = new List<string>();
            foreach (var p in session.Players)
                if (!p.Local)
                    crew.Add((string.IsNullOrWhiteSpace(p.Name) ? "Player" : p.Name) + " (" + p.Definition.Name + ")");
            record.Crew = string.Join(", ", crew);
        }

        public static string Format(ScoreBoard board, RunRecord r)
        {
            switch (board)
            {
                case ScoreBoard.Kills: return r.Kills.ToString("N0");
                case ScoreBoard.Gold: return "$ " + r.Gold.ToString("N0");
                case ScoreBoard.Level: return "LV " + r.Level;
                default: return Clock(r.Seconds);
            }
        }

        public static string Clock(double seconds)
        {
            // Fractions are dropped: 125.7 seconds reads "02:05", and 3725 seconds switches to
            // hours as "1:02:05".
            long s = (long)Math.Floor(seconds);
            if (s < 3600L) return string.Format("{0:00}:{1:00}", s / 60L, s % 60L);
            return string.Format("{0}:{1:00}:{2:00}", s / 3600L, s / 60L % 60L, s % 60L);
        }

        public static string Name(ScoreBoard board)
        {
            switch (board)
            {
                case ScoreBoard.Gold: return "GOLD";
                case ScoreBoard.Kills: return "KILLS";
                case ScoreBoard.Time: return "TIME";
            }
            // Level, and any board value not matched above, is labelled LEVEL.
            return "LEVEL";
        }

        [Serializable]
        class SaveData
        {
            public int RunsPlayed;
            public long TotalKills;
            public long TotalGold;
            public double TotalSeconds;
            public int CoopRuns;
            public long CoopKills;
            public long CoopGold;
            public double CoopSeconds;
            public int Version = 1;
            public List<RunRecord> Runs = new List<RunRecord>();
        }
    }
}
