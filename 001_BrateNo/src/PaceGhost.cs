/*
 * Records the current solo run's kills, level and money earned every 15 seconds of run time, and
 * races them against the stored best run on the same difficulty in the HUD. Update samples rows
 * and raises timed callouts. Finish stores the recording as the new best when it lasted at least
 * as long as the stored one. OnGUI draws the best time, a progress bar and the latest callout.
 * Bests live in a static SaveData that is loaded lazily from a JSON file and shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Your own best run's pace on this difficulty, shown in the corner while you play, with milestone callouts
    /// comparing your kills against it.
    ///
    /// One record per difficulty; co-op and untracked runs keep none.
    /// </summary>
    public sealed class PaceGhost : MonoBehaviour
    {
        /// <summary>One row per quarter minute.</summary>
        public const float Step = 15f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so a
        /// newer instance isn't unset by an older one being destroyed.
        /// </summary>
        public static PaceGhost Instance { get; private set; }
        /// <summary>
        /// Null when there is nothing to race. Update sets it once per component, and OnGUI draws
        /// nothing while it is null.
        /// </summary>
        public Pace Best { get; private set; }

        private static string FilePath =>
            System.IO.Path.Combine(Application.persistentDataPath, "best-pace.json");
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => data = null;

        /// <summary>
        /// Co-op and untracked runs neither record, compare nor save.
        /// </summary>
        private static bool On => !Coop.Active && Progression.Tracking;

        [Serializable]
        public class Pace
        {
            public int Difficulty;
            public float Seconds;
            public string Hero;
            /// <summary>
            /// Kills, Levels and Cash are parallel lists indexed by quarter-minute row: row k holds
            /// the values sampled once run time reached k × 15 seconds.
            /// </summary>
            public List<int> Kills = new List<int>();
            public List<int> Levels = new List<int>();
            public List<long> Cash = new List<long>(); // Earned, not held.
        }

        [Serializable]
        private class SaveData
        {
            public int Version = 1;
            public List<Pace> Bests = new List<Pace>();
        }
        private static SaveData data;
        private readonly Pace mine = new Pace();
        private int nextCall = 1; // Milestone callouts on the way, in minutes: 1, 2, 3, 5, 10, 15, ...
        /// <summary>
        /// Starting well in the past makes the callout's age exceed CallFor, so nothing shows
        /// before the first Call.
        /// </summary>
        private float callAt = -10f;
        private bool warned, passed, started;
        private string call;
        private Color callColor;
        private const float CallFor = 4f;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static void Load()
        {
            if (data != null) return;
            data = SafeJsonFile.Load<SaveData>(FilePath, "[PaceGhost]") ?? new SaveData();
            data.Bests ??= new List<Pace>();
        }

        /// <summary>
        /// Returns null when no best is stored for that difficulty.
        /// </summary>
        public static Pace BestOn(int difficulty)
        {
            Load();
            return data.Bests.Find(p => p.Difficulty == difficulty);
        }

        #region Recording

        private void Update()
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            if (gm == null || player == null || !On || gm.FastForwarded) return;

            // The difficulty, hero and best are read once, on the first qualifying frame of this
            // component's life.
            if (!started)
            {
                started = true;
                mine.Difficulty = (int)Difficulty.Level;
                mine.Hero = player.Kit != null ? player.Kit.Definition.Name : "";
                Best = BestOn(mine.Difficulty);
                if (Best != null && Best.Seconds < 30f) Best = null; // A best under half a minute is no ruler.
            }
            if (!gm.IsPlaying) return;

            // Fills every row up to the current one, so a long frame adds several rows with the
            // same values. Example: at 31 s of run time, floor(31/15) = 2, so rows 0, 1 and 2
            // exist.
            while (mine.Kills.Count <= Mathf.FloorToInt(gm.RunTime / Step))
            {
                mine.Kills.Add(gm.Kills);
                mine.Levels.Add(player.Experience != null ? player.Experience.Level : 1);
                mine.Cash.Add(RunEconomy.Instance != null ? RunEconomy.Instance.Wallet.Earned : 0L);
            }
            if (Best == null) return; // No best to race: the row above still remembers, for the next run.

            float t = gm.RunTime;
            // The one-minute warning needs a best longer than 90 s; it fires at best minus 60 s
            // and never after the best is passed.
            if (!warned && !passed && t >= Best.Seconds - 60f && Best.Seconds > 90f)
            {
                warned = true;
                Call("A MINUTE TO BEAT YOUR BEST", HudKit.Gold);
            }
            if (!passed && t > Best.Seconds)
            {
                passed = true;
                Call("PAST YOUR BEST: " + HighScores.Clock(Best.Seconds) + "!", HudKit.Gold);
                Sfx.Play(SfxId.WinFanfare, 0.5f, 1.15f);
                DamagePopups.Spawn(player.Position + Vector3.up * 4f, "NEW BEST TIME!", HudKit.Gold, 1.8f);
            }

            // One comparison callout per milestone, read from the best run's quarter-minute rows.
            if (t >= nextCall * 60f)
            {
                int m = nextCall;
                // Advances 1 → 2 → 3 → 5 → 10 → 15 and so on in steps of 5 minutes.
                nextCall = m < 3 ? m + 1 : m < 5 ? 5 : m + 5;
                // Four rows per minute, so the minute-2 callout reads row 8.
                int row = Mathf.FloorToInt(m * 60f / Step);
                // No callout when the best run ended before that row existed, or once the best is
                // already passed.
                if (row < Best.Kills.Count && !passed)
                {
                    int ahead = gm.Kills - Best.Kills[row];
                    if (ahead >= 0) Call($"{HighScores.Clock(m * 60)}  ·  +{ahead:N0} KILLS ON YOUR BEST", new Color(0.55f, 1f, 0.5f));
                    else Call($"{HighScores.Clock(m * 60)}  ·  {-ahead:N0} KILLS BEHIND YOUR BEST", new Color(1f, 0.62f, 0.5f));
                }
            }
        }

        private void Call(string text, Color color) { call = text; callColor = color; callAt = Time.unscaledTime; }

        public void Finish(GameManager gm)
        {
            // Nothing is saved for runs that never recorded a row.
            if (!On || gm == null || gm.FastForwarded || mine.Kills.Count == 0) return;
            mine.Seconds = gm.RunTime;
            Load();
            var old = data.Bests.Find(p => p.Difficulty == mine.Difficulty);
            // A longer time wins. If the stored record is this very object from an earlier Finish,
            // it is replaced without comparing.
            if (old != null && old != mine && old.Seconds >= mine.Seconds) return; // Your best still stands.
            data.Bests.RemoveAll(p => p.Difficulty == mine.Difficulty);
            data.Bests.Add(mine);
            SafeJsonFile.Save(FilePath, data, "[PaceGhost]");
        }
        #endregion
        #region Display

        /// <summary>
        /// Your best time with a bar filling toward it, gold once you are past it, and the newest milestone call
        /// held for a few seconds below.
        /// </summary>
        private void OnGUI()
        {
            var gm = GameManager.Instance;
            // Drawing only on Repaint avoids laying the HUD out again on every input event.
            if (Best == null || gm == null || Event.current.type != EventType.Repaint) return;
            if (!gm.IsPlaying || BuildMoments.Cinematic || MapHUD.Showing) return;

            float w = UIKit.Begin();
            GUI.depth = -3;
            float x = Mathf.Round(w * 0.5f + 128f);
            // The fill fraction of run time over best time, clamped to 0..1. The best is floored
            // at 1 s to avoid dividing by zero.
            float lead = Mathf.Clamp01(gm.RunTime / Mathf.Max(1f, Best.Seconds));
            bool ahead = gm.RunTime > Best.Seconds;
            HudKit.Letter(new Rect(x, 22f, 220f, 24f), ahead ? "PAST YOUR BEST" : "BEST " + HighScores.Clock(Best.Seconds),
                HudKit.Display(18, TextAnchor.MiddleLeft), ahead ? HudKit.Gold : HudKit.Dim, 1.5f);
            HudKit.Gauge(new Rect(x, 48f, 150f, 9f), lead, ahead ? HudKit.Gold : new Color(0.9f, 0.85f, 0.75f, 0.85f), 2, 0, 1);

            float age = Time.unscaledTime - callAt;
            if (call == null || age >= CallFor) return;
            // Fades in over 0.2 s and out over the last 0.5 s of the 4-second hold. For example,
            // at age 3.75 the alpha is 0.5.
            float a = Mathf.Clamp01(Mathf.Min(age / 0.2f, (CallFor - age) / 0.5f));
            UIKit.Shadow(new Rect(x, 60f, Mathf.Max(200f, w - 300f - x), 26f),
                call, HudKit.Body(17, TextAnchor.MiddleLeft, false), HudKit.A(callColor, a));
        }
        #endregion
    }
}
