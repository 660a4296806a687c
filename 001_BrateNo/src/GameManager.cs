using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrateNo
{
    /// <summary>Top-level game state: levelling, the level-up draft, pause and restart.</summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>Real seconds the hero gets to choose before the rarest card is taken for them.</summary>
        public const float AutoPickDelay = 0.75f;

        /// <summary>True while a quietly taken card is being applied, so anything it queues waits
        /// for the quiet pick to finish instead of opening a window in the middle of it.</summary>
        private bool pickingQuietly;

        /// <summary>Real seconds a level-up's cards are held before a click is taken, so the
        /// button still down from dismissing the chest or killing the enemy cannot land.</summary>
        public const float ChoiceLockout = 0.25f;

        /// <summary>Real time before which the next level-up window is withheld, so the level
        /// sound can play out and the fight briefly be seen before it opens.</summary>
        private float holdUntil;

        /// <summary>How long a transformation or completed set holds the screen on the card itself
        /// before it clears by itself; clicking or skip ends it sooner (RevealSkipAfter).</summary>
        public const float RevealTime = 2.4f;

        /// <summary>The reveal can be dismissed this early, so a reader is never locked out for its
        /// whole length.</summary>
        public const float RevealSkipAfter = 0.8f;

        /// <summary>Holds new pack openings so consecutive level-ups play instead of stacking.</summary>
        public static bool HoldChoices;
        public static GameManager Instance { get; private set; }

        /// <summary>
        /// The quiet pick needs both settings and is never used in bot runs, which always see their
        /// cards.
        /// </summary>
        public static bool PicksQuietly => GameSettings.AutoPickRarest && GameSettings.QuietAutoPick
            && !BotInput.Active;

        void Awake()
        {
            // The newest instance takes over Instance; OnDestroy only clears it if it still points
            // here.
            Instance = this;
            SetState(GameState.Playing);
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// Quitting mid-run still files the run's score.
        /// </summary>
        private void OnApplicationQuit() => HighScores.Submit(this);

        public GameState State { get; private set; }

        /// <summary>This game's id, so every score it files can be grouped by run.</summary>
        public string RunId { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Excludes the local player being downed and a frozen co-op session as well as any menu.
        /// </summary>
        public bool IsPlaying => State == GameState.Playing && !Coop.LocalDowned && !CoopPause.Frozen;

        /// <summary>The fight is in motion: playing, or a co-op drop/respawn vote screen while it
        /// carries on behind the vote.</summary>
        public bool WorldActive => State == GameState.Playing
            || (Coop.Active && (State == GameState.LevelUp || State == GameState.Paused
                || State == GameState.Shopping || State == GameState.Jackpot));

        /// <summary>Elapsed run time in seconds — the run's score for the medal tiers.</summary>
        public float RunTime { get; private set; }

        /// <summary>Total enemies killed this run — the kill-tier score.</summary>
        public int Kills { get; private set; }

        /// <summary>Whether the run was fast-forwarded.</summary>
        public bool FastForwarded { get; set; }

        /// <summary>True once this stage's boss has spawned. Cleared by ResetForNewStage.</summary>
        public bool BossSpawned { get; set; }

        /// <summary>When set, the boss spawns once RunTime reaches bossTime. Stage fights leave
        /// it off and summon their boss in the final zone instead.</summary>
        [Tooltip("Spawn the boss on a timer (open field). Stages turn this off and summon the "
                 + "boss in their final zone.")]
        public bool timedBoss = true;

        /// <summary>Seconds into the run when the (final, timed) boss spawns. Kill it to win a standalone run.</summary>
        [Tooltip("Seconds into the run when the final boss spawns. Kill it to win.")]
        public float bossTime = 600f;

        /// <summary>The live boss enemy, if any (drives the arena HUD bar).</summary>
        public Enemy Boss { get; set; }

        /// <summary>The offered cards, already rolled.</summary>
        public List<UpgradeOption> Choices { get; } = new List<UpgradeOption>();

        /// <summary>Header over pending cards — "LEVEL UP!" from kills, "STASH!" / "SCRAPS!" from a chest.</summary>
        public string ChoiceTitle { get; private set; } = "LEVEL UP!";

        /// <summary>Highest-tier offered card, taken automatically; -1 when auto-pick is off or held.</summary>
        public int AutoPick { get; private set; } = -1;

        /// <summary>Real time after which the auto-pick fires; PackOpened() restarts it once the
        /// pack has finished opening.</summary>
        public float AutoPickAt { get; private set; }

        /// <summary>Cards taken by quiet auto-picks, and the pulls rolled along with them.</summary>
        public List<QuietPick> QuietPicks { get; } = new List<QuietPick>();

        /// <summary>When the current cards came up, for the selection lockout.</summary>
        public float ChoiceShownAt { get; private set; }

        /// <summary>True once the current cards have been visible for ChoiceLockout, so a click that
        /// was already down when they appeared, or is still mid-release, does not take a card. Bot
        /// runs skip the wait.</summary>
        public bool ChoiceReady => BotInput.Active && !Pack.Opening
            || (!Pack.Opening && Time.unscaledTime - Mathf.Max(ChoiceShownAt, Pack.DoneAt)
                >= ChoiceLockout);

        /// <summary>The real time the current index was revealed, throttling the skip.</summary>
        public float RevealAt { get; private set; }

        /// <summary>Whether the held card may be dismissed yet (RevealSkipAfter).</summary>
        public bool RevealSkippable => RevealIndex >= 0 && Time.unscaledTime - RevealAt >= RevealSkipAfter;

        /// <summary>Card held on screen after a transformation or set completion, before clearing.</summary>
        public int RevealIndex { get; private set; } = -1;
        /// <summary>
        /// No lower bound is enforced here; ShowNextChoice passes this to UpgradeSystem.Roll as it
        /// stands.
        /// </summary>
        [Tooltip("How many cards are offered per level-up / chest.")]
        public int choicesPerUpgrade = 3;

        /// <summary>Index, time and card of the last choice made.</summary>
        public int LastPickIndex { get; private set; } = -1;
        public float LastPickAt { get; private set; } = -10f;
        public UpgradeOption LastPick { get; private set; }

        /// <summary>Luck carried by the open pack, for discards.</summary>
        public float ChoiceLuck { get; private set; }

        /// <summary>Whether the open pack was rolled here rather than handed over prepared.</summary>
        public bool ChoiceRolled { get; private set; }

        /// <summary>Real seconds a level gained plays out in the world (the chime and pulse,
        /// PlayerExperience) before its cards come up. 0 = at once.</summary>
        [Tooltip("Real seconds a level gained plays out in the world (the chime and pulse, "
                 + "PlayerExperience) before its cards come up. 0 = at once.")]
        public float levelUpBeat = 0.4f;

        /// <summary>Banked reroll/banish charges.</summary>
        public DraftCharges Draft { get; } = new DraftCharges();

        /// <summary>The booster-pack opening run for the open cards.</summary>
        public CardPack Pack { get; } = new CardPack();

        /// <summary>Levels, chests and completed sets queue up one after another; only the head
        /// of the queue is on screen, the rest wait here instead of two cards sets stacking up.</summary>
        private readonly Queue<(float luck, string title, List<UpgradeOption> options)> pending
            = new Queue<(float, string, List<UpgradeOption>)>();

        /// <summary>Queues level-ups: bonus luck favours rarer cards.
        /// <paramref name="beat"/> is the level chime (the first into an empty queue is the one
        /// worth watching) and respects the level-up beat; otherwise the cards come up at once.</summary>
        public void QueueUpgrade(float bonusLuck = 0f, string title = "LEVEL UP!", bool beat = false)
        {
            // A finished run takes no more cards, so nothing can reopen a window over the end
            // screen.
            if (State == GameState.GameOver || State == GameState.Victory) return;
            pending.Enqueue((bonusLuck, title, null));
            // Outside play the entry only waits in the queue; Update, Resume, EndShopping,
            // EndJackpot or EndTransition bring it up later.
            if (State != GameState.Playing) return;          // picked up when play resumes
            if (beat && levelUpBeat > 0f)
            {
                // Only the first level into an empty queue sets the hold; later ones join behind
                // it without pushing the window further back.
                if (pending.Count == 1) holdUntil = Time.unscaledTime + levelUpBeat;
            }
            else ShowNextChoice();
        }

        /// <summary>Queues a prebuilt group of cards, shown exactly as given (completed sets).</summary>
        public void QueueChoices(string title, List<UpgradeOption> options)
        {
            // An empty or null group would have nothing to show, so it is never queued.
            if (State == GameState.GameOver || State == GameState.Victory
                || options == null || options.Count == 0) return;
            pending.Enqueue((0f, title, options));
            if (State == GameState.Playing) ShowNextChoice();
        }

        private void ShowNextChoice()
        {
            while (pickingQuietly) return;                  // a still-running quiet pick does this when it ends
            // An entry that rolls no cards, or is taken quietly, is passed over and the loop moves
            // on to the next one.
            while (pending.Count > 0)
            {
                // Luck is kept per entry, so each queued level rolls with its own bonus rather
                // than the last one queued.
                var (luck, title, prepared) = pending.Dequeue();
                if (prepared != null)
                {
                    Choices.Clear();
                    Choices.AddRange(prepared);
                }
                else UpgradeSystem.Roll(Player.Instance, choicesPerUpgrade, luck, Choices);

                // Quiet auto-pick takes the rarest card straight through without showing the cards.
                if (Choices.Count > 0 && PicksQuietly)
                {
                    PickQuietly(luck);
                    continue;
                }

                if (Choices.Count > 0)
                {
                    ChoiceTitle = title;
                    // Bot runs never auto-pick, so their own input is what chooses; -1 means
                    // nothing is taken by the clock.
                    AutoPick = GameSettings.AutoPickRarest && !BotInput.Active
                        ? UpgradeSystem.Rarest(Choices) : -1;
                    // The clock starts here, but PackOpened restarts it once the shuffle ends, so
                    // a slow opening does not use up the delay.
                    AutoPickAt = Time.unscaledTime + AutoPickDelay;
                    ChoiceShownAt = Time.unscaledTime;
                    ChoiceLuck = luck;
                    ChoiceRolled = prepared == null;
                    // The remaining queue length goes to the pack, so it can show how many more
                    // are waiting.
                    Pack.Begin(this, Choices, title, luck, pending.Count, false);
                    SetState(GameState.LevelUp);
                    return;
                }
            }
            // When the queue runs dry from any screen (shop, jackpot, transition, pause), play
            // resumes here.
            if (State != GameState.Playing) SetState(GameState.Playing);
        }

        /// <summary>Takes the rarest card without showing the window: the rest are dropped, the
        /// card's effect is applied, it is recorded as a quiet pick, and a qualifying pull may be
        /// rolled and recorded on top of it.</summary>
        private void PickQuietly(float luck)
        {
            // The rarest is chosen before the list is cleared, since Apply may queue more entries
            // that must not see stale cards.
            var picked = Choices[UpgradeSystem.Rarest(Choices)];
            Choices.Clear();
            var quiet = new QuietPick(picked);
            // The flag is cleared in finally, so an exception thrown by Apply cannot leave every
            // later window held.
            pickingQuietly = true;
            try { picked.Apply(); }
            finally { pickingQuietly = false; }
            // The pick is recorded only after Apply has returned, which keeps its record after
            // anything Apply itself adds.
            QuietPick.Add(QuietPicks, quiet);

            if (CardPack.RollQuiet(luck, out var extra))
                QuietPick.Add(QuietPicks, new QuietPick(extra));
        }

        /// <summary>Choosing a card dismisses the whole window. Completed sets and transformations
        /// use the hold-and-reveal beat, so a combo does not slam shut through an unread bonus.</summary>
        public void Choose(int index)
        {
            // A held reveal blocks a second choice, and an out-of-range index (such as a stale
            // auto-pick) is ignored.
            if (State != GameState.LevelUp || RevealIndex >= 0 || index < 0 || index >= Choices.Count) return;
            var chosen = Choices[index];
            LastPick = chosen;
            LastPickIndex = index;
            LastPickAt = Time.unscaledTime;
            // Apply runs before the reveal check, so a set it completes is already queued behind
            // this window.
            chosen.Apply();                              // may enqueue a completed-set reveal
            if (chosen.Completes != null || chosen.Transformation)
            {
                // Bot runs without moments skip the reveal.
                if (!BotInput.Active || BotInput.ShowMoments) { RevealIndex = index; RevealAt = Time.unscaledTime; return; }
            }
            Choices.Clear();
            ShowNextChoice();                            // a further queued window replaces it
        }

        /// <summary>Closes a completed-set reveal. Called directly by a remote client.</summary>
        public void EndReveal()
        {
            // Returns when nothing is held, so a late remote call after the reveal has closed does
            // nothing.
            if (RevealIndex < 0) return;
            RevealIndex = -1;
            Choices.Clear();
            ShowNextChoice();
        }

        /// <summary>Re-deals the whole open pack, same luck. Caller has paid.</summary>
        public void Redeal()
        {
            if (State != GameState.LevelUp) return;
            ChoiceShownAt = Time.unscaledTime;
            // A redealt pack is never auto-taken, since the hero has already shown they are
            // choosing.
            AutoPick = -1;
            // The last argument marks this Begin as a redeal, unlike the first dealing in
            // ShowNextChoice.
            Pack.Begin(this, Choices, ChoiceTitle, ChoiceLuck, pending.Count, true);
        }

        /// <summary>A booster turn finished, so the level-up clock starts now rather than while shuffling.</summary>
        public void PackOpened() => AutoPickAt = Time.unscaledTime + AutoPickDelay;

        /// <summary>Someone is reading the screen, so the auto-pick is called off.</summary>
        public void HoldAutoPick() => AutoPick = -1;

        /// <summary>Throws the open cards away and moves on to the next queued pack.</summary>
        public void DismissChoice()
        {
            // Discarding during a reveal is refused, so the applied card's bonus is not skipped
            // unread.
            if (State != GameState.LevelUp || RevealIndex >= 0) return;
            Choices.Clear();
            ShowNextChoice();
        }

        /// <summary>Closes the pause menu and resumes, carrying straight on into a queued level-up.</summary>
        public void Resume()
        {
            if (State != GameState.Paused) return;
            CoopPause.LeftPauseMenu();
            // A queued level goes straight on screen instead of resuming play for a frame first.
            if (pending.Count > 0) ShowNextChoice();
            else SetState(GameState.Playing);
        }
        /// <summary>Folds away the inventory screen. Resumes when it was opened from the game,
        /// returns to the pause it came from when it was opened there.</summary>
        public void CloseInventory()
        {
            // The flag is read before Hide, which could change it.
            bool fromPause = InventoryPanel.FromPause;
            InventoryPanel.Hide();
            if (!fromPause) Resume();
        }

        /// <summary>Brings up the pause menu (with its map) from the game.</summary>
        public void PauseForMap()
        {
            if (State == GameState.Playing) SetState(GameState.Paused);
        }

        /// <summary>A shop screen takes the cards: the world holds until it closes (EndShopping).</summary>
        public void BeginShopping()
        {
            if (IsPlaying) SetState(GameState.Shopping);
        }

        /// <summary>The shop closes and any card queued underneath it comes up.</summary>
        public void EndShopping()
        {
            // ShowNextChoice resumes play itself when nothing is queued.
            if (State != GameState.Shopping) return;
            ShowNextChoice();
        }

        /// <summary>A jackpot draws its own slots: the world holds until it pays out or walks away
        /// (EndJackpot).</summary>
        public void BeginJackpot()
        {
            if (IsPlaying) SetState(GameState.Jackpot);
        }

        public void EndJackpot()
        {
            if (State != GameState.Jackpot) return;
            ShowNextChoice();
        }

        /// <summary>The between-stage travel screen. The fight does not resume until it closes.</summary>
        public void BeginTransition()
        {
            SetState(GameState.Transition);
        }

        public void EndTransition()
        {
            ShowNextChoice();
        }

        /// <summary>The boss died: a stage director takes it from here, otherwise the standalone run is won.</summary>
        public void BossDefeated()
        {
            // With a stage director the stage flow decides what comes next, so no victory is set
            // here.
            if (StageDirector.Current != null) StageDirector.Current.OnBossDefeated();
            else SetState(GameState.Victory);
        }

        /// <summary>Clears the boss state for the next stage.</summary>
        public void ResetForNewStage()
        {
            BossSpawned = false;
            Boss = null;
        }

        public void CompleteCampaign()
        {
            SetState(GameState.Victory);
            CoopWorld.Victory();               // the host's run is over: the others' are too
        }

        /// <summary>Brings the next stage up, here or at the host.</summary>
        public void ContinueEndless()
        {
            // Only a won stage run can continue; a standalone timed-boss win has no next stage.
            if (State != GameState.Victory || StageDirector.Current == null) return;
            if (Coop.IsClient) CoopWorld.RequestNextStage();
            else GameBootstrap.Instance.NextStage();
        }

        /// <summary>Game over from running out of hearts: a run ender in single-player, a downed body in co-op.</summary>
        public void PlayerDied()
        {
            // In co-op the local player is only downed; the run ends through CoopGameOver.
            if (Coop.Active) { CoopPlayers.OnLocalDowned(); return; }
            SetState(GameState.GameOver);
        }

        /// <summary>The crew ran out of hearts; ignored once the run has already ended.</summary>
        public void CoopGameOver()
        {
            if (State != GameState.GameOver && State != GameState.Victory) SetState(GameState.GameOver);
        }

        private void Update()
        {
            // Scaled delta time, so paused or frozen time never counts towards the run's score.
            if (WorldActive) RunTime += Time.deltaTime;

            if (GameInput.InventoryPressed)
            {
                if (State == GameState.Playing) { InventoryPanel.Show(false); SetState(GameState.Paused); }
                else if (State == GameState.Paused && !HUD.SettingsOpen)
                {
                    // Swapping from the map opens the inventory in the mode MapHUD.Hide reports.
                    if (MapHUD.IsOpen) InventoryPanel.Show(MapHUD.Hide());
                    else if (InventoryPanel.IsOpen) CloseInventory();
                    else InventoryPanel.Show(true);
                }
            }
            else if (GameInput.PausePressed)
            {
                if (State == GameState.Playing)
                {
                    // Esc first unpins the map, then lets co-op handle it, and only pauses when
                    // neither does.
                    if (!MapHUD.Unpin() && !CoopPause.EscFromPlay()) SetState(GameState.Paused);
                }
                else if (State == GameState.Paused)
                {
                    if (HUD.SettingsOpen) HUD.CloseSettings();
                    else if (InventoryPanel.IsOpen) CloseInventory();
                    else if (!MapHUD.Close()) Resume();
                }
            }

            // Queued levels wait for the beat hold and for HoldChoices, so consecutive level-ups
            // play one after another.
            if (State == GameState.Playing && pending.Count > 0 && Time.unscaledTime >= holdUntil
                && !HoldChoices)
                ShowNextChoice();

            if (State == GameState.LevelUp && RevealIndex >= 0)
            {
                // Card held on screen: click, 1-3 or skip dismisses.
                bool dismiss = false;
                // Any of the first three choice keys counts, whatever the number of cards shown.
                for (int i = 0; i < 3; i++) if (GameInput.ChoicePressed(i)) dismiss = true;
                dismiss |= GameInput.SkipHeld;
                // The reveal closes by itself after RevealTime; input only ends it once
                // RevealSkippable allows.
                if (Time.unscaledTime - RevealAt >= RevealTime || (dismiss && RevealSkippable))
                    EndReveal();
            }
            // Opening the pack rather than read from it: nothing picks while it is shuffling.
            else if (State == GameState.LevelUp && Pack.Opening) Pack.Tick(this);
            else if (State == GameState.LevelUp)
            {
                // Reroll and banish input is handled first; when it acts, no card is taken this
                // frame.
                bool chose = Draft.HandleInput(this);
                for (int i = 0; !chose && i < Choices.Count; i++)
                    if (GameInput.ChoicePressed(i) && ChoiceReady) { Choose(i); chose = true; break; }
                // An auto-pick runs only if no card was chosen by hand this frame.
                if (!chose && AutoPick >= 0 && Time.unscaledTime >= AutoPickAt)
                {
                    Sfx.Play(SfxId.Confirm, 0.6f, 1f, 0.06f);
                    Choose(AutoPick);
                }
                // Co-op: once no cards are left to weigh, the rarest is taken.
                else if (!chose && Coop.Active && CoopMenus.CardsLeft(this) <= 0f)
                {
                    Sfx.Play(SfxId.Confirm, 0.6f, 1f, 0.06f);
                    Choose(UpgradeSystem.Rarest(Choices));
                }
            }

            if (State == GameState.GameOver || State == GameState.Victory)
            {
                if (GameInput.RestartPressed) Restart();
            }
        }

        public void AddKill() => Kills++;

        /// <summary>Credits a whole blast's worth of kills in one go, so an AoE counts every one.</summary>
        public void AddKills(int count)
        {
            // Zero or negative counts are ignored, so the kill total never falls.
            if (count > 0) Kills += count;
        }

        /// <summary>Shifts the run clock by the given seconds; never below the start.</summary>
        public void AddRunTime(float seconds)
        {
            // A negative shift below zero stops at 0; for example 30 with -50 gives 0.
            RunTime = Mathf.Max(0f, RunTime + seconds);
        }

        private void SetState(GameState s)
        {
            var entering = State;
            State = s;
            // Co-op is told only of real changes, not of a state set again to itself.
            if (Coop.Active && s != entering) CoopMenus.OnStateChanged(entering, s);
            // Co-op keeps the world running behind menus unless the session is frozen.
            Time.timeScale = (s == GameState.Playing
                || (Coop.Active && s != GameState.GameOver && s != GameState.Victory)) && !CoopPause.Frozen
                ? 1f : 0f;
            Cursor.lockState = s == GameState.Playing ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = s != GameState.Playing;
            // A score is filed each time an end state is set, even again; a separate RunEnded call
            // fires only on the change.
            if (s == GameState.GameOver || s == GameState.Victory) HighScores.Submit(this);
            if ((s == GameState.GameOver || s == GameState.Victory) && s != entering)
                ComicMoments.RunEnded(s == GameState.GameOver);
        }

        public void Restart()
        {
            if (Coop.Active)
            {
                // Only the host restarts in co-op, so clients are not sent their own reload.
                if (!Coop.IsHost) { CoopHud.Toast("Only the host can restart the run"); return; }
                HighScores.Submit(this);
                Coop.Session.RestartRun();
                return;
            }
            HighScores.Submit(this);
            if (GameBootstrap.Instance != null) GameBootstrap.Instance.Restart();
            else
            {
                // The scale is reset before the reload, as a paused run would otherwise load with
                // time stopped.
                Time.timeScale = 1f;
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
            }
        }

        /// <summary>Back to the main menu (destroys this run's objects).</summary>
        public void QuitToMenu()
        {
            HighScores.Submit(this);
            var session = CoopSession.Instance;
            // The co-op session is left and disposed of before the menu loads, so it does not
            // outlive the run.
            if (session != null) { session.Leave(null); session.Dispose(); }
            if (GameBootstrap.Instance != null) GameBootstrap.Instance.ReturnToMenu();
        }
    }
}
