/*
 * Runs per-frame glue for a play session on one MonoBehaviour. Each Update first tries to hand out
 * the daily chest. Then, while a run is playing and no economy interactable is nearby, it finds
 * the closest unspent curse shrine and asks for the interact input twice before taking its curse.
 * Update sets the near and armed fields, and OnGUI reads them to draw the shrine prompt beside a
 * heat readout. Two static helpers build the end-of-run summary: EndBadges says what kind of run
 * it was, and CloseCalls picks at most two near misses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public sealed class RunHooks : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at this component, so a
        /// newer instance isn't cleared when an older one is torn down.
        /// </summary>
        public static RunHooks Instance { get; private set; }

        /// <summary>
        /// Window in unscaled seconds after the first press in which a second press on the same
        /// shrine takes the curse.
        /// </summary>
        private const float ArmFor = 3f;
        /// <summary>
        /// Reset to null at the start of every Update, so any early return also hides the prompt
        /// that OnGUI draws from it.
        /// </summary>
        private CurseShrine near;
        /// <summary>
        /// The shrine the first press picked. armedAt is only read while armed equals near, so its
        /// starting value never opens a window alone.
        /// </summary>
        private CurseShrine armed;
        private float armedAt = -10f;
        /// <summary>
        /// Set once the chest decision is made, so DailyChest asks DailyRun at most once in this
        /// component's lifetime.
        /// </summary>
        private bool chestChecked;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            Player player = Player.Instance;
            near = null;
            if (gm == null || player == null)
            {
                return;
            }

            // Called before the IsPlaying check, so the chest logic runs whether or not the game
            // reports it is playing.
            DailyChest(gm, player);
            if (!gm.IsPlaying)
            {
                return;
            }

            RunEconomy economy = RunEconomy.Instance;
            // Another interactable owns the interact input here, so the shrine search is skipped
            // and near stays null.
            if (economy != null && economy.Nearby != null)
            {
                return;
            }
            Vector3 at = player.Position;
            // Holds the squared horizontal distance, so 9 limits the search to within 3 units.
            float best = 9f;
            foreach (CurseShrine shrine in CurseShrine.All)
            {
                if (shrine == null || shrine.Spent)
                {
                    continue;
                }
                // Drops shrines more than 3 units above or below the player's position less 1. For
                // example, a player at y 5 passes a shrine with ground at 2 (|5-1-2| = 2) but not
                // one at 0 (4).
                if (Mathf.Abs(at.y - 1f - shrine.Ground.y) > 3f)
                {
                    continue;
                }
                float dx = at.x - shrine.Ground.x;
                float dz = at.z - shrine.Ground.z;
                // Compared squared, with no square root. For example, dx 2 and dz 2 give 8 and
                // count as in range, while dx 3 and dz 0 give 9, which is not below 9.
                float d = dx * dx + dz * dz;
                if (d < best)
                {
                    best = d;
                    near = shrine;
                }
            }
            // Walking off or moving to a different shrine disarms, so the confirming press must
            // land on the same shrine it armed.
            if (near != armed)
            {
                armed = null;
            }
            if (near == null || BotInput.Active || !GameInput.InteractPressed)
            {
                return;
            }
            // Example: armed at 10.0, a press at 12.5 gives 2.5, which is under 3, so the curse is
            // taken. A press at 13.2 re-arms instead and restarts the window with another click.
            if (armed == near && Time.unscaledTime - armedAt < ArmFor)
            {
                near.Take();
                armed = null;
            }
            else
            {
                armed = near;
                // Unscaled time keeps the window at 3 real seconds whatever the time scale is.
                armedAt = Time.unscaledTime;
                Sfx.Play(SfxId.Click, 0.6f, 0.7f, 0.06f);
            }
        }

        /// <summary>
        /// Waits until the run is 1.5 s old and the economy exists and isn't scattering. It marks
        /// the check done before DailyRun.TakeChest, so a false answer is never asked again. The
        /// chest goes at the point World.Standing gives for a spot 5 units in front of the player,
        /// lowered by one unit.
        /// </summary>
        void DailyChest(GameManager gm, Player player)
        {
            if (chestChecked || gm.RunTime < 1.5f)
            {
                return;
            }
            RunEconomy economy = RunEconomy.Instance;
            if (economy == null || economy.Scattering)
            {
                return;
            }
            chestChecked = true;
            if (!DailyRun.TakeChest())
            {
                return;
            }
            Vector3 spot = player.Position + player.transform.forward * 5f;
            economy.DropChest(World.Standing(spot, 60f) + Vector3.down, true, false);
            StageDirector.Current?.ShowBanner("YOUR DAILY CHEST", "A free chest for finishing a daily run  ·  play today's for another");
        }

        void OnGUI()
        {
            GameManager gm = GameManager.Instance;
            // Draws only on Repaint events, and not during a cinematic moment, so the prompt and
            // heat readout are laid out once a frame.
            if (gm == null || Event.current.type != EventType.Repaint || !gm.IsPlaying || BuildMoments.Cinematic)
            {
                return;
            }
            float width = UIKit.Begin();
            // Layout uses a fixed 1080 height alongside the width that UIKit.Begin returns.
            float h = 1080f;

            GUI.depth = -3;
            if (near != null)
            {
                Curses.Info info = near.Curse;
                // Same test Update uses to take the curse, so the wording switches to the confirm
                // text exactly while a second press would take it.
                bool again = armed == near && Time.unscaledTime - armedAt < ArmFor;
                string tail = again ? "Press again to take it, for good  ·  " + info.Bane + "  ·  " + info.Boon : "Take the " + info.Name + "  ·  " + info.Bane + "  ·  " + info.Boon;
                HudKit.Prompt(width, h, KeyBindings.Prompt(GameAction.Interact, "?"), tail, !again);
            }
            int heat = Curses.Heat;
            if (heat > 0 && !MapHUD.Showing)
            {
                // The heat label's right edge sits 128 px left of screen centre. Skull icons run
                // leftwards from it, 24 px apart.
                float x = Mathf.Round(width * 0.5f - 128f);
                GUIStyle style = HudKit.Display(18, TextAnchor.MiddleRight);
                HudKit.Letter(new Rect(x - 220f, 22f, 220f, 24f), "HEAT " + heat, style, new Color(1f, 0.42f, 0.32f), 1.5f);
                // At most six skulls, however high heat goes. Each is indexed into Curses.Taken,
                // so this needs Taken to hold at least that many entries.
                for (int i = 0; i < Mathf.Min(heat, 6); i++)
                {
                    HudKit.Icon(MapIcon.Skull, new Rect(x - 22f - i * 24f, 46f, 22f, 22f), Curses.Get(Curses.Taken[i]).Color);
                }
            }
        }

        /// Badges for the death summary: what this run was.
        public static List<Badge> EndBadges(GameManager gm, bool died)
        {
            List<Badge> badges = new List<Badge>();
            // The streak day appears only once the streak is above 1. The tip depends on whether
            // this was today's first finished daily.
            if (DailyRun.Active)
            {
                badges.Add(new Badge { Text = DailyRun.Streak > 1 ? $"DAILY · DAY {DailyRun.Streak}" : "DAILY", Color = HudKit.Gold, Tip = DailyRun.FirstToday ? "Today's daily is done: a free chest waits at the start of your next run." : "Today's map, the same for everyone. Its runs have their own board online." });
            }
            if (Curses.Heat > 0)
            {
                List<string> names = new List<string>();
                foreach (CurseKind kind in Curses.Taken)
                {
                    names.Add(Curses.Get(kind).Name);
                }
                badges.Add(new Badge { Text = "HEAT " + Curses.Heat, Color = new Color(1f, 0.42f, 0.32f), Tip = string.Join("  ·  ", names) });
            }
            SecondWind wind = SecondWind.Instance;
            // A used Second Wind always gives GOT BACK UP. DEATHLESS is given only outside co-op,
            // and its tip tells a declined Second Wind apart from one never offered.
            if (wind != null && wind.Used)
            {
                badges.Add(new Badge { Text = "GOT BACK UP", Color = new Color(0.75f, 0.72f, 0.68f), Tip = "Took the Second Wind this run: the high scores mark it." });
            }
            else if (!Coop.Active)
            {
                badges.Add(new Badge { Text = "DEATHLESS", Color = new Color(0.85f, 0.95f, 1f), Tip = wind != null && wind.Declined ? "Turned the Second Wind down and went out on your own terms." : "Never got back up." });
            }
            RunContracts contracts = RunContracts.Instance;
            if (contracts != null && contracts.RunMedals > 0)
            {
                int medals = contracts.RunMedals;
                // Singular only for exactly one medal. For example, 1 gives "1 MEDAL" and 3 gives
                // "3 MEDALS".
                badges.Add(new Badge { Text = medals == 1 ? "1 MEDAL" : medals + " MEDALS", Color = new Color(1f, 0.82f, 0.3f), Tip = $"Contract marks reached this run ({contracts.RunGolds} gold). Ever: {RunContracts.Lifetime.Item1} bronze, {RunContracts.Lifetime.Item2} silver, {RunContracts.Lifetime.Item3} gold." });
            }
            return badges;
        }

        /// Near-misses a finished run came close to: high-score beats and unlocks still within reach.
        public static List<string> CloseCalls(GameManager gm, Player player)
        {
            List<(float, string)> found = new List<(float, string)>();
            // Keeps only progress from 60% up to just under 100%. For example, with need 600 and
            // have 450 the ratio 0.75 is kept. Have 300 (0.5) or have 600 (already reached) are
            // dropped, and a need of 0 or less is skipped before any division.
            void Near(float have, float need, string line)
            {
                if (need <= 0f || have >= need || have < need * 0.6f)
                {
                    return;
                }
                found.Add((have / need, line));
            }

            bool co = Coop.Active;
            RunRecord best = HighScores.Best(ScoreBoard.Time, co);
            // Skips the comparison when the best record is this run itself, since a run can't fall
            // short of its own score.
            if (best != null && best.Id != gm.RunId)
            {
                Near(gm.RunTime, best.Seconds, HighScores.Clock(best.Seconds - gm.RunTime) + " short of your best time (" + HighScores.Clock(best.Seconds) + ")");
            }
            RunRecord kills = HighScores.Best(ScoreBoard.Kills, co);
            if (kills != null && kills.Id != gm.RunId)
            {
                Near(gm.Kills, kills.Kills, $"{kills.Kills - gm.Kills:N0} kills short of your best ({kills.Kills:N0})");
            }

            if (Progression.Tracking)
            {
                RunEconomy economy = RunEconomy.Instance;
                foreach (HeroUnlock unlock in Progression.Heroes)
                {
                    // Only locked, non-starter heroes whose definition resolves are considered.
                    if (unlock.Starter || Progression.Unlocked(unlock.Hero))
                    {
                        continue;
                    }
                    CharacterDefinition hero = Progression.Hero(unlock.Hero);
                    if (hero == null)
                    {
                        continue;
                    }
                    switch (unlock.Goal)
                    {
                        case UnlockGoal.RunSeconds:
                            Near(gm.RunTime, unlock.Target, HighScores.Clock(unlock.Target - gm.RunTime) + " more in one run unlocks " + hero.Name);
                            break;
                        case UnlockGoal.RunKills:
                            Near(gm.Kills, unlock.Target, $"{unlock.Target - gm.Kills:N0} more kills in one run unlocks {hero.Name}");
                            break;
                        case UnlockGoal.RunLevel:
                            // Level and cash goals are skipped when their source is missing, so
                            // that unlock gives no line.
                            if (player.Experience != null)
                            {
                                Near(player.Experience.Level, unlock.Target, $"{unlock.Target - player.Experience.Level} more levels in one run unlocks {hero.Name}");
                            }
                            break;
                        case UnlockGoal.RunGold:
                            if (economy != null)
                            {
                                Near(economy.Wallet.Earned, unlock.Target, $"${unlock.Target - economy.Wallet.Earned:N0} more cash in one run unlocks {hero.Name}");
                            }
                            break;
                        case UnlockGoal.RunChests:
                            if (economy != null)
                            {
                                Near(economy.ChestsOpened, unlock.Target, $"{unlock.Target - economy.ChestsOpened} more chests in one run unlocks {hero.Name}");
                            }
                            break;
                        case UnlockGoal.DemiBosses:
                        case UnlockGoal.Discoveries:
                        case UnlockGoal.Deaths:
                        {
                            // These counters come from Progression rather than this run. The noun
                            // is singular only when exactly one is left.
                            long have = Progression.Value(unlock);
                            long left = unlock.Target - have;
                            string noun = unlock.Goal == UnlockGoal.DemiBosses
                                ? (left == 1 ? "demi-boss" : "demi-bosses")
                                : unlock.Goal == UnlockGoal.Deaths
                                    ? (left == 1 ? "death" : "deaths")
                                    : (left == 1 ? "vault discovery" : "vault discoveries");
                            Near(have, unlock.Target, $"{left} more {noun} unlocks {hero.Name}");
                            break;
                        }
                    }
                }
            }

            RunContracts contracts = RunContracts.Instance;
            if (contracts != null)
            {
                RunContracts.Contract missing = contracts.Closest(out float fraction);
                if (missing != null && fraction >= 0.6f && fraction < 1f)
                {
                    // The tier named is the next one after Earned: 0 gives BRONZE, 1 gives SILVER,
                    // and anything higher gives GOLD.
                    found.Add((fraction, RunContracts.Format(missing, missing.Next - missing.Value) + " more for " + (missing.Earned == 0 ? "BRONZE" : missing.Earned == 1 ? "SILVER" : "GOLD") + " on " + missing.Title));
                }
            }
            // Sorted by ratio from highest to lowest, so the loop below keeps the two closest
            // calls.
            found.Sort((p, q) => q.Item1.CompareTo(p.Item1));

            List<string> lines = new List<string>();
            for (int i = 0; i < found.Count && lines.Count < 2; i++)
            {
                lines.Add(found[i].Item2);
            }
            return lines;
        }

        /// One death-summary badge. Tip shows on hover.
        public struct Badge
        {
            public string Text;
            public string Tip;
            public Color Color;
        }
    }
}
