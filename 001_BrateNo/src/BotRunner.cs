/*
 * Drives the real game as an automated player from one persistent MonoBehaviour. A load hook
 * creates it when BotConfig.Resolve returns a configuration, or TakeOver attaches it to a live
 * run. Begin then starts the Main coroutine, which walks the menu and runs the flow suite, the
 * soak suite or training, in that order. Input reaches the game only through the static BotInput
 * flags: keys are queued, applied at the start of Update and cleared as one-shots in LateUpdate.
 * Update also enforces the time scale, times frames and ticks the soak, clip and scene logic, all
 * sharing the current BotRun, BotBrain and runResult. Findings, events, timeline rows, screenshots
 * and clips go to a BotReport, which Finish flushes before quitting with an exit code.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// <summary>
    /// The game plays itself.
    ///
    /// It drives the real game through its own systems: the main menu, the level-up
    /// screen, the pause screen, the boss, the stage chain, the death screen and the
    /// restart. It presses keys through BotInput the way a person would, and it reports
    /// anything that goes wrong. It also runs soak runs, measured lab fights, filmed
    /// clips and brain training.
    ///
    /// It is off unless asked for; see BotConfig.Resolve.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class BotRunner : MonoBehaviour
    {
        /// <summary>
        /// Set by Begin and cleared by OnDestroy or the static reset. TakeOver refuses to start a
        /// second runner while it is set, and the TakingOver and HandBack statics reach the live
        /// runner through it.
        /// </summary>
        public static BotRunner Instance { get; private set; }

        // ---------------------------------------------------------------------
        // Bootstrap
        // ---------------------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Domain reload is off. Never let one mode leak into the next.
            BotInput.Active = false;
            BotInput.Reset();
            Instance = null;
            // Puts the default weights back, so a brain loaded in an earlier play session does not
            // carry into this one; LoadBrain and TrainRun replace it later when asked to.
            BotGenome.Active = new BotGenome();
        }

        /// <summary>Start the bot after the first scene loads, if the configuration asks for it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallIfRequested()
        {
            // A null configuration means nobody asked for the bot, and nothing is created at all.
            var cfg = BotConfig.Resolve();
            if (cfg == null) return;

            // DontDestroyOnLoad keeps the runner alive through the scene changes caused by menu
            // returns, restarts and stage changes. Begin is called in the same statement, before
            // any Update, because Update reads cfg without a null check.
            var go = new GameObject("Bot Runner");
            DontDestroyOnLoad(go);
            go.AddComponent<BotRunner>().Begin(cfg);
        }

        /// <summary>
        /// True while a bot has taken over a run the player was already playing.
        /// </summary>
        public static bool TakingOver => Instance != null && Instance.cfg != null && Instance.cfg.Attach;

        /// <summary>
        /// Start this bot on the run that is in progress, continuing the same run
        /// rather than beginning a new one.
        /// </summary>
        public static void TakeOver()
        {
            // Only one runner at a time, and only while a game manager and a player both exist;
            // otherwise the call does nothing.
            if (Instance != null || GameManager.Instance == null || Player.Instance == null) return;
            var go = new GameObject("Bot Runner (ace takeover)");
            DontDestroyOnLoad(go);
            // Main takes the take-over path only when this configuration has Attach set;
            // TakingOver reads the same flag.
            go.AddComponent<BotRunner>().Begin(BotConfig.ForTakeover());
        }

        /// <summary>Hand the controller back to the player.</summary>
        public static void HandBack()
        {
            // Does nothing unless the live runner was attached to a run in progress.
            if (!TakingOver) return;
            Instance.report.Notes.Add("Handed back to the player mid-run.");
            // EndRun keeps the first result, so "handed-back" is recorded only if the run had not
            // already ended; PlayOneRun then sees runResult and tears the run down, and Main
            // finishes the session.
            Instance.EndRun("handed-back");
        }

        /// <summary>
        /// Builds a one-item plan from the live run and plays it with PlayOneRun, skipping the
        /// menu, the restart and the fresh-run setup that ordinary plans go through.
        /// </summary>
        IEnumerator TakeOverRun()
        {
            var player = Player.Instance;
            var gm = GameManager.Instance;
            // The plan reuses the player's own character definition, so a missing player, manager,
            // kit or definition is reported as an error, and Main goes straight on to Finish.
            if (player == null || gm == null || player.Kit == null || player.Kit.Definition == null)
            {
                report.Add("error", "takeover", "There was no run in progress to take over.");
                yield break;
            }

            // A run in progress has already been running for a while.
            cfg.MaxRunSeconds = gm.RunTime + 90 * 60f;

            // Same character, the bootstrap's current seed (0 without a bootstrap), and ace policy
            // and style. The run cap set just above is the current clock plus 90 game minutes: at
            // 600 s in, the cap is 6000 s, because CheckRunEnd adds nothing for a StartMinute of
            // zero.
            var plan = new PlanItem
            {
                Character = player.Kit.Definition,
                Seed = GameBootstrap.Instance != null ? GameBootstrap.Instance.seed : 0,
                Policy = "ace",
                Style = "ace"
            };

            // No menu, no fresh run: the game is already the one in progress.
            yield return PlayOneRun(plan);
        }

        /// <summary>Jump the fresh run ahead to the plan's start minute.</summary>
        IEnumerator FastForward(PlanItem item)
        {
            // Fast-forward needs the economy to have finished scattering, a spawner, and a game in
            // the Playing state. The wait gives up after 20 real seconds, and Apply is attempted
            // either way.
            yield return WaitUntil(() => RunEconomy.Instance != null && !RunEconomy.Instance.Scattering
                && EnemySpawner.Instance != null && GameManager.Instance != null
                && GameManager.Instance.State == GameState.Playing, 20f);

            string policy = item.Policy;
            // Each upgrade hand dealt during the jump is picked by the current brain under this
            // plan's policy, the same way HandleLevelUp picks during play.
            var result = RunFastForward.Apply(item.StartMinute, hand => brain.PickUpgrade(hand, policy));
            // The fast-forward line is stored on the run even when the jump failed, so the report
            // and BeginLab can show what was attempted.
            run.FastForward = result.Line;
            // A failed jump is an error, but the run is still played from wherever the clock
            // stands; BeginLab checks gm.FastForwarded and the reached time separately.
            if (!result.Ok)
            {
                report.Add("error", "fast-forward", $"Fast-forward to minute {item.StartMinute:0.#} failed: {result.Error}", run: run);
                yield break;
            }

            var gm = GameManager.Instance;
            report.Event(run, gm.RunTime, "fast-forward", result.Line);
            // The picks made during the jump are logged as one event, joined with " | ", and only
            // when there were any.
            if (result.Picks.Count > 0) report.Event(run, gm.RunTime, "fast-forward-picks", string.Join(" | ", result.Picks));

            // Moves the run's baselines to the new clock. Without this, Track would log every
            // level skipped in the jump as gained at this moment. The first timeline window would
            // also span the whole jump, and periodic screenshots would fire right away.
            lastLevelSeen = Player.Instance.Experience.Level;
            nextSampleAt = gm.RunTime + 5f;
            lastSampleSim = gm.RunTime;
            // The next periodic screenshot is one full interval after the jump, not at the
            // interval measured from zero.
            nextShotAt = gm.RunTime + cfg.ShotInterval;
            yield return null;
        }

        // ---------------------------------------------------------------------
        // State
        // ---------------------------------------------------------------------

        BotConfig cfg;
        /// <summary>
        /// Replaced by NewTrainReport between training generations and benchmarks, so it must be
        /// read fresh rather than kept in a local across those calls.
        /// </summary>
        BotReport report;
        /// <summary>
        /// Created anew for each run in PlayOneRun with the run's seed; lab and scene code steer it
        /// through LabTarget, LabHold and LabStandoff.
        /// </summary>
        BotBrain brain;
        /// <summary>
        /// Non-null only from the start of PlayOneRun to its end. The event handlers return early
        /// while it is null, SoakTick does nothing without it, and CommonChecks uses the flow
        /// context only when it is null.
        /// </summary>
        BotRun run;
        /// <summary>
        /// The result of the current run. PlayOneRun resets it to null and waits until EndRun sets
        /// it; EndRun only sets it when it is still null, so the first reason given wins.
        /// </summary>
        string runResult;
        /// <summary>
        /// Set once by Finish. After that Update, OnLog and OnGUI do nothing, and OnDestroy and
        /// OnApplicationQuit skip their partial flush.
        /// </summary>
        bool finished;
        /// <summary>
        /// When set, Finish uses it as the exit code instead of the one worked out from the
        /// findings; training sets 3 to ask for a fresh worker.
        /// </summary>
        int? exitCode;

        /// <summary>
        /// Real time when the runner began; Update compares against it for the whole-session
        /// budget.
        /// </summary>
        float startedReal;
        /// <summary>
        /// Label attached to flow-suite findings, e.g. "flow: &lt;hero&gt;, stage 2"; null during
        /// the soak, where findings carry the run instead.
        /// </summary>
        string flowContext;

        // frame timing
        double lastRealFrame;
        /// <summary>
        /// Set after a screenshot or clip-frame readback, so MeasureFrame drops the next frame's
        /// duration rather than counting the GPU readback as game cost.
        /// </summary>
        bool skipNextFrameTiming;

        // UI-flow bookkeeping
        int checkFrame;
        /// <summary>
        /// Outcome of the last WaitUntil or WaitSimUntil. Callers must read it right after yielding
        /// the wait, since the next wait overwrites it. WaitSim never touches it.
        /// </summary>
        bool waitOk;
        /// <summary>
        /// Totals for the flow suite's closing note: every Check adds to the first, and every
        /// failed one to the second.
        /// </summary>
        int flowChecks;
        int flowFailures;

        // ---------------------------------------------------------------------
        // Main
        // ---------------------------------------------------------------------

        IEnumerator Main()
        {
            // Nothing can be driven until the game's bootstrap object exists; 30 real seconds
            // without it aborts the whole session with exit code 2.
            yield return WaitUntil(() => GameBootstrap.Instance != null, 30f);
            if (!waitOk)
            {
                Abort("GameBootstrap never appeared (is there a scene with the game?)");
                yield break;
            }

            // On Attach we are mid-run: skip the menu and the flow suite, and play on.
            if (cfg.Attach)
            {
                // Take-over skips the menu, the flow suite and the soak plan, and plays only the
                // run already in progress.
                yield return Safe(TakeOverRun(), "take over");
                Finish(null);
                // With KeepOpen, Finish does not quit the application, so the runner destroys
                // itself here; OnDestroy then turns BotInput off and the player's own input takes
                // over again.
                if (cfg.KeepOpen) Destroy(gameObject);
                yield break;
            }

            yield return Frames(5);
            // Every fresh session starts from the main menu, going back to it if a run is already
            // loaded.
            yield return Safe(EnsureMenu(), "menu");

            if (cfg.Train)
            {
                // Training replaces both suites and plays its own runs, chosen by the trainer.
                yield return Safe(TrainSuite(), "training");
            }
            else
            {
                // In All mode the flow suite runs first and then the soak; SoakSuite goes back to
                // the menu before its first run in that mode.
                var wantFlow = cfg.Mode == BotMode.Flow || cfg.Mode == BotMode.All;
                var wantSoak = cfg.Mode == BotMode.Soak || cfg.Mode == BotMode.All;

                if (wantFlow)
                {
                    yield return Safe(FlowSuite(), "flow suite");
                }

                if (wantSoak)
                {
                    yield return Safe(SoakSuite(), "soak suite");
                }
            }

            // Finish with no abort reason works the exit code out from the findings, unless
            // training set one.
            Finish(null);
        }

        /// <summary>A routine that must not crash the bot: report it and carry on.</summary>
        IEnumerator Safe(IEnumerator inner, string what)
        {
            // yield return is not allowed inside a try block that has a catch, so the inner
            // routine is stepped by hand with only MoveNext inside the try. The value it yields (a
            // nested routine, a wait or null) is passed on to Unity outside the try.
            while (true)
            {
                object current;
                try
                {
                    // MoveNext returning false means the inner routine finished normally, and Safe
                    // ends with it.
                    if (!inner.MoveNext()) break;
                    current = inner.Current;
                }
                catch (System.Exception e)
                {
                    // The detail keeps only the first 200 characters of the full exception text,
                    // so a long stack trace does not fill the finding.
                    report.Add("error", "bot-crash", $"The bot itself failed during {what}: {e.GetType().Name}: {e.Message}",
                        e.ToString().Substring(0, System.Math.Min(200, e.ToString().Length)));
                    Debug.Log("[Bot] " + e);
                    // A crash releases any input the brain was holding and stops SoakTick;
                    // LabCanGoOn reads soakTicking being false as the sign that a test crashed.
                    // The routine that called Safe then carries on with its next step.
                    BotBrain.Release();
                    soakTicking = false;
                    yield break;
                }

                // Handing the yielded value on makes nested waits and routines behave as if the
                // inner routine had been started directly.
                yield return current;
            }
        }

        // ---------------------------------------------------------------------
        // Start / finish
        // ---------------------------------------------------------------------

        void Begin(BotConfig config)
        {
            // Instance and cfg must be set before the first Update, which reads cfg unguarded.
            Instance = this;
            cfg = config;

            // The report is created from the configuration, and its folder is where shots, clips
            // and the markdown report are written.
            report = new BotReport(cfg);
            startedReal = Time.realtimeSinceStartup;

            // Clears any stale input flags before the bot takes control of BotInput.
            BotInput.Reset();
            BotInput.Active = true;
            // Fresh runs play at the configured difficulty; a take-over leaves the difficulty the
            // run already had.
            if (!cfg.Attach) Difficulty.Pinned = cfg.Difficulty;

            // Keeps the game updating while its window is not focused, so long unattended sessions
            // do not stall.
            Application.runInBackground = true;
            Application.logMessageReceived += OnLog;

            // Fast mode fixes the step at 60 frames per second of game time: Time.deltaTime
            // becomes 1/60 times the time scale per rendered frame, whatever the real frame took.
            // Vsync and the frame cap are off, so frames come as fast as the machine can draw
            // them.
            if (cfg.Fast)
            {
                Time.captureFramerate = 60;
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
            }

            // Screenshots need a graphics device; under -nographics the device type is Null and no
            // capture is attempted.
            shotsAvailable = cfg.Shots && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            if (cfg.Shots && !shotsAvailable)
            {
                report.Notes.Add("Screenshots were requested but this run has no graphics device (-nographics). Run without -nographics to capture them.");
            }

            if (shotsAvailable) Directory.CreateDirectory(Path.Combine(report.Dir, "shots"));

            // Recording is set up before any run starts, because BeginRecording also forces
            // silence and writes the clips.csv header.
            BeginRecording();

            // A brain file is loaded only outside training, where TrainRun sets the genome for
            // each run itself.
            if (!string.IsNullOrEmpty(cfg.BrainPath) && !cfg.Train) LoadBrain(cfg.BrainPath);

            Debug.Log("[Bot] Starting. " + cfg.Describe());
            Debug.Log("[Bot] Report folder: " + report.Dir);

            // Main is the single top-level coroutine; Abort's StopAllCoroutines ends it along with
            // every routine it started.
            StartCoroutine(Main());
        }

        void OnDestroy()
        {
            // Unhooks the console watcher on every destroy, even for a runner that is not the
            // current instance.
            Application.logMessageReceived -= OnLog;
            // Only the current instance undoes the global state, so a stray runner being destroyed
            // cannot take input away from a live one.
            if (Instance == this)
            {
                BotInput.Active = false;
                BotInput.Reset();
                Instance = null;
                // When finished is true, Finish has already stopped recording and flushed, so
                // these steps run only for a runner destroyed before it finished.
                if (!finished) StopRecording();
                // Returns game time to real time after a fast or recorded session.
                Time.captureFramerate = 0;
                if (report != null && !finished) report.Flush();
            }
        }

        void Finish(string abortReason)
        {
            // Finish may be reached from Main, Abort and training, but only the first call acts.
            if (finished) return;
            finished = true;
            soakTicking = false;
            BotBrain.Release();
            // Stops the current clip, restores the player's volumes and waits for queued frame
            // encodes before the report is written.
            StopRecording();

            report.AbortReason = abortReason;
            report.Finished = true;
            report.Flush();

            // An explicit exitCode wins (training's recycle sets 3); otherwise an abort gives 2,
            // any error gives 1, and a clean session gives 0. Four warnings and no errors still
            // give 0.
            int code = exitCode ?? (abortReason != null ? 2 : report.Errors > 0 ? 1 : 0);

            Debug.Log($"[Bot] DONE: {(abortReason != null ? "ABORTED" : code == 0 ? "PASS" : "FAIL")}, {report.Errors} error(s), {report.Warnings} warning(s), {report.Runs.Count} run(s).");
            Debug.Log("[Bot] Report: " + Path.Combine(report.Dir, "report.md"));

            // KeepOpen leaves the game running after the report is written, with the bot's input
            // still active unless the runner is destroyed.
            if (cfg.KeepOpen) return;

            Time.captureFramerate = 0;
            // Resets the capture rate before quitting with the computed code, which a launcher can
            // read as the process exit status.
            Application.Quit(code);
        }

        void Abort(string reason)
        {
            // The reason is recorded both as an error finding and as the report's abort reason.
            report.Add("error", "bot-abort", reason);
            // Stops Main and every routine it started, including clip capture and pending
            // screenshots, before the report is finished.
            StopAllCoroutines();
            Finish(reason);
        }

        void OnApplicationQuit()
        {
            // Closing the game early still leaves a flushed report that says why it is incomplete.
            if (report != null && !finished)
            {
                report.AbortReason = "the game was closed before the bot finished";
                report.Flush();
            }
        }

        void Update()
        {
            // Once finished, the runner does nothing more, even with KeepOpen.
            if (finished) return;

            // The budget is real seconds for the whole session, not per run: a BudgetSeconds of
            // 3600 aborts an hour after Begin with the message "60 minute".
            if (Time.realtimeSinceStartup - startedReal > cfg.BudgetSeconds)
            {
                Abort($"the session used up its {cfg.BudgetSeconds / 60f:0} minute real-time budget (-botbudget)");
                return;
            }

            // DefaultExecutionOrder(-1000) makes this Update run before the game's own scripts, so
            // keys applied here are seen by them in this same frame.
            ApplyQueuedKeys();
            EnforceSpeed();
            MeasureFrame();

            // Each tick runs only while its part is active: the soak during a run, recording when
            // enabled, and the scene logic during a scene take.
            if (soakTicking) SoakTick();
            if (recording) RecordTick();
            if (scene != null) SceneTick();
            // CommonChecks runs in every mode, flow and soak alike, but only does its work on
            // every 30th frame.
            CommonChecks();
        }

        void LateUpdate()
        {
            // Clearing after the frame's Updates makes each pressed flag last exactly one frame,
            // as a real key press would.
            BotInput.ClearOneShots();
            // Re-applied every frame so a lab's held clock never drifts, however the game advanced
            // it.
            HoldLabClock();
        }

        // ---------------------------------------------------------------------
        // Keys (one-shot, delivered on the next frame)
        // ---------------------------------------------------------------------

        enum Key { Confirm, Back, Pause, Restart, Jump, Ability, Choice0, Choice1, Choice2, Choice3 }

        /// <summary>
        /// Coroutines run after Update, so a key enqueued there waits here until the start of the
        /// next frame's Update.
        /// </summary>
        readonly Queue<Key> queuedKeys = new Queue<Key>();

        void ApplyQueuedKeys()
        {
            // Several keys queued in one frame are all applied in the same frame.
            while (queuedKeys.Count > 0)
            {
                var k = queuedKeys.Dequeue();
                switch (k)
                {
                    case Key.Confirm: BotInput.ConfirmPressed = true; break;
                    case Key.Back: BotInput.BackPressed = true; break;
                    case Key.Pause: BotInput.PausePressed = true; break;
                    case Key.Restart: BotInput.RestartPressed = true; break;
                    case Key.Jump: BotInput.JumpPressed = true; break;
                    case Key.Ability: BotInput.AbilityPressed = true; break;
                    // Choice keys map by their offset from Choice0: Choice2 becomes ChoiceIndex 2.
                    default: if (k >= Key.Choice0) BotInput.ChoiceIndex = k - Key.Choice0; break;
                }
            }
        }

        IEnumerator Tap(Key key)
        {
            // The key is applied in the next Update and cleared in that frame's LateUpdate.
            queuedKeys.Enqueue(key);
            yield return null;
            // The second frame gives the game a frame to react to the key before the caller checks
            // the result.
            yield return null;
        }

        IEnumerator Frames(int n)
        {
            // A frame count, not a time: at high speed a few frames can cover several simulated
            // seconds, which is why WaitSim exists.
            for (int i = 0; i < n; i++) yield return null;
        }

        void EnforceSpeed()
        {
            // A build moment runs at its own pace; the speed resumes the moment it ends.
            if (BuildMoments.Instance != null && BuildMoments.Instance.Playing) return;
            // While a clip is filming this is real speed, or a scene's slow motion.
            float speed = RecordSpeed();
            var gm = GameManager.Instance;
            // Only enforced while Playing. The pause, level-up and game-over screens set their own
            // time scale, and the flow checks expect 0 there, so forcing the run's speed then
            // would unfreeze them.
            if (gm != null && gm.State == GameState.Playing && !Mathf.Approximately(Time.timeScale, speed))
            {
                Time.timeScale = speed;
            }
        }

        /// <summary>
        /// The speed the bot wants right now: the run's speed, or real speed (a scene's
        /// slow motion, if set) while a clip is being filmed.
        /// </summary>
        float RecordSpeed()
        {
            // No clip: the configured run speed.
            if (clip == null) return cfg.Speed;
            // A scene's slow-motion cue sets sceneTimeScale above zero until its length runs out.
            if (sceneTimeScale > 0f) return sceneTimeScale;
            return 1f;
        }

        // ---------------------------------------------------------------------
        // Waiting
        // ---------------------------------------------------------------------

        IEnumerator WaitUntil(System.Func<bool> condition, float realSeconds)
        {
            // Timed in real seconds, so the limit holds even while the time scale is 0 on menus
            // and loading screens.
            float end = Time.realtimeSinceStartup + realSeconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup > end)
                {
                    // On timeout the wait simply ends with waitOk false; the caller decides what
                    // that means.
                    waitOk = false;
                    yield break;
                }
                yield return null;
            }
            // Reached only when the condition held, possibly on the very first check with no frame
            // waited.
            waitOk = true;
        }

        /// <summary>
        /// Wait for simulated seconds rather than for frames. At high speed there are few
        /// frames per simulated second, so a frame-count wait is the wrong unit.
        /// </summary>
        IEnumerator WaitSim(float seconds)
        {
            // Adds up scaled deltaTime, so the wait matches game seconds at any speed; a paused
            // game adds nothing.
            float elapsed = 0f;
            // Real-time guard of at least 30 s or eight times the requested span (6 simulated
            // seconds allow 48 real ones), so a frozen game cannot stall the bot forever.
            float realEnd = Time.realtimeSinceStartup + Mathf.Max(30f, seconds * 8f);
            while (elapsed < seconds && Time.realtimeSinceStartup < realEnd)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        IEnumerator WaitSimUntil(System.Func<bool> condition, float simSeconds)
        {
            float elapsed = 0f;
            // Same real-time guard as WaitSim; running out of either budget leaves waitOk false.
            float realEnd = Time.realtimeSinceStartup + Mathf.Max(30f, simSeconds * 8f);
            while (!condition())
            {
                // The simulated budget is checked before the frame is counted, so the condition
                // gets one last look at the limit.
                if (elapsed >= simSeconds || Time.realtimeSinceStartup > realEnd) { waitOk = false; yield break; }
                elapsed += Time.deltaTime;
                yield return null;
            }
            waitOk = true;
        }

        // ---------------------------------------------------------------------
        // Driving the game's own menus
        // ---------------------------------------------------------------------

        IEnumerator EnsureMenu()
        {
            // Already on the menu: nothing to do.
            if (FindAnyObjectByType<MainMenu>() != null) yield break;

            // A loaded run is quit through the bootstrap; with no manager, the wait below just
            // watches for a menu to appear on its own.
            if (GameManager.Instance != null) GameBootstrap.Instance.ReturnToMenu();
            yield return WaitUntil(() => FindAnyObjectByType<MainMenu>() != null, 20f);
            // Only a warning here; StartRunViaMenu reports and works around a missing menu itself.
            if (!waitOk) report.Add("warn", "ui-flow", "The main menu never appeared at launch.");
            yield return Frames(5);
        }

        /// <summary>Open the menu, walk to START GAME, pick the character, press start.</summary>
        IEnumerator StartRunViaMenu(CharacterDefinition character, int seed, bool wander = false)
        {
            // The seed must be on the bootstrap before the run is created, so the new run is built
            // from it.
            GameBootstrap.Instance.seed = seed;

            yield return WaitUntil(() => FindAnyObjectByType<MainMenu>() != null, 20f);
            if (!waitOk)
            {
                // Reported as an error, then the run is started without the menu so the rest of
                // the suite still has a run to test.
                Expect(false, "ui-flow", "The main menu didn't appear, so the run was started directly.");
                GameBootstrap.Instance.BeginRun(character);
            }
            else
            {
                yield return Frames(4);

                // Open the character screen and back out first, as a person browsing would.
                if (wander) { yield return Tap(Key.Confirm); yield return Tap(Key.Back); }

                yield return Tap(Key.Confirm);                         // START GAME
                // The character's roster index picks the choice key; a character missing from the
                // roster gives -1, which ChoiceKey clamps to the first card.
                yield return Tap(ChoiceKey(System.Array.IndexOf(CharacterRoster.All, character)));
                yield return Tap(Key.Confirm);                         // START
            }

            // First stage of the wait: the load has begun (loading screen up) or the run already
            // exists; 15 real seconds allowed.
            yield return WaitUntil(() => LoadingScreen.Up || (Player.Instance != null && GameManager.Instance != null), 15f);
            bool began = waitOk;
            if (began)
            {
                // Second stage: up to 90 real seconds for the loading screen to go and the player
                // and manager to exist.
                yield return WaitUntil(() => Player.Instance != null && GameManager.Instance != null && !LoadingScreen.Up, 90f);
            }

            if (!began || !waitOk)
            {
                // The message says which stage failed: a load that never ended, or a key press
                // that never began one.
                Expect(false, "ui-flow", began
                    ? $"{character.Name}'s run never finished loading (90 s)."
                    : $"Picking {character.Name} in the menu with the keyboard did not start a run.");
                // Fallback start through the bootstrap so the suite can go on; its 20-second wait
                // is not checked again.
                GameBootstrap.Instance.BeginRun(character);
                yield return WaitUntil(() => Player.Instance != null && GameManager.Instance != null && !LoadingScreen.Up, 20f);
            }

            // A few frames for the new run's objects to finish starting before callers read them.
            yield return Frames(3);
        }

        /// <summary>
        /// Indices above 3 still produce a Key value past Choice3, and ApplyQueuedKeys turns any
        /// value at or above Choice0 back into that index, so index 5 becomes ChoiceIndex 5.
        /// </summary>
        static Key ChoiceKey(int index) => Key.Choice0 + Mathf.Max(0, index);

        /// <summary>Quit to the main menu and check nothing from the run is left behind.</summary>
        IEnumerator ReturnToMenuAndCheck(string where)
        {
            // Leaves through the manager's own quit path when a run exists, otherwise through the
            // bootstrap.
            if (GameManager.Instance != null) GameManager.Instance.QuitToMenu();
            else GameBootstrap.Instance.ReturnToMenu();

            yield return WaitUntil(() => FindAnyObjectByType<MainMenu>() != null, 20f);
            Expect(waitOk, "ui-flow", "Quitting to the main menu never showed the menu.", where);

            // Ten frames for destroyed objects to go before the leak checks read the registries.
            yield return Frames(10);

            // Any player, enemy or XP gem left after the menu appears is reported as a leak, with
            // where telling which step left it.
            Expect(Player.Instance == null, "leak", "The player still exists after returning to the main menu.", where);
            Expect(EnemyRegistry.All.Count == 0, "leak",
                $"{EnemyRegistry.All.Count} enemies are still registered after returning to the main menu.", where);
            Expect(XpGem.Active.Count == 0, "leak",
                $"{XpGem.Active.Count} XP gems are still active after returning to the main menu.", where);
        }

        // ======================================================================
        // FLOW SUITE
        //
        // One method per character, run through every character the game has. Each one
        // exercises the transitions between the game's own states.
        // ======================================================================

        class PlanItem
        {
            public CharacterDefinition Character;
            /// <summary>
            /// BuildPlan spaces seeds 7919 apart per plan item, so base seed 100 gives 100, 8019,
            /// 15938 and so on.
            /// </summary>
            public int Seed;
            /// <summary>
            /// Passed to the brain's upgrade picks; "ace" also makes HandleLevelUp spend banish and
            /// re-roll charges first.
            /// </summary>
            public string Policy;
            public string Style;
            public float StartMinute;   // fast-forward to here before soaking
            public bool Lab;            // measure what one hero costs in detail
            public BotScene Scene;      // set only when scenes replace the soak
            /// <summary>
            /// One-based take number of a scene, used in the clip's tag; zero for ordinary runs.
            /// </summary>
            public int Take;
        }

        IEnumerator FlowSuite()
        {
            foreach (var character in cfg.Characters)
            {
                // Every finding until the next character carries this label, unless a step sets a
                // more specific one.
                flowContext = "flow: " + character.Name;
                Debug.Log("[Bot] Flow test: " + character.Name);
                // Wrapped in Safe so a crash in one character's flow is reported and the next
                // character still runs.
                yield return Safe(FlowForCharacter(character), "flow for " + character.Name);
                // Flushed after each character so the findings so far survive a later crash or
                // budget abort.
                report.Flush();
            }

            flowContext = null;
            // Totals over every Check call in every character.
            report.Notes.Add($"Flow test: {flowChecks} checks, {flowFailures} failed ({cfg.Characters.Count} character(s), {cfg.FlowStages} stage(s) each).");
        }

        bool Check(bool ok, string message, string category = "flow")
        {
            // Counts every check, then lets Expect report a failure; returning ok lets callers
            // stop a branch when a precondition failed.
            flowChecks++;
            if (!ok) flowFailures++;
            return Expect(ok, category, message, flowContext);
        }

        IEnumerator FlowForCharacter(CharacterDefinition character)
        {
            // Begin from the menu, the way a person does.
            if (FindAnyObjectByType<MainMenu>() == null) yield return Safe(EnsureMenu(), "menu");
            // Starts through the menu with the wander detour and the configured seed.
            yield return Safe(StartRunViaMenu(character, cfg.Seed, true), "start run");

            var gm = GameManager.Instance;
            var player = Player.Instance;
            // Without a manager and a player nothing else can be checked, so this character's flow
            // ends here.
            if (!Check(gm != null && player != null, $"Starting a run as {character.Name} through the menu failed.")) yield break;

            Check(gm.State == GameState.Playing, "A new run didn't start in the Playing state.");
            Check(player.Weapons.Weapons.Count >= 1, $"{character.Name} started the run without a weapon.");
            Check(player.Kit != null, $"{character.Name} has no character kit (ability) component.");

            // Enemies cannot end the run while the transitions are tested; DeathAndRestart turns
            // this off when it wants a death.
            player.Health.Invulnerable = true;

            yield return WaitSim(3f);
            // Three simulated seconds of a fresh run should be enough for the spawner to put
            // something on the field.
            Check(EnemyRegistry.All.Count > 0, "No enemies spawned in the first 3 seconds.");

            var opening = StageDirector.Current;
            // Only checked on a stage whose first seal is still intact, i.e. the opening area of a
            // fresh run.
            if (opening != null && opening.UnlockedZone == 0)
            {
                // Breaking the opening seal must keep the opening area spawning, and
                // credit each spawn to the encounter it stands in.
                var entrance = player.Position;
                // Breaking the seal and despawning everything means any enemy seen three seconds
                // later was spawned after the break.
                opening.BreakSeal();
                EnemySpawner.DespawnAll();
                yield return WaitSim(3f);
                Check(EnemyRegistry.All.Count > 0, "The opening area stopped spawning after its seal broke.", "spawning");
                bool unlockedEncounterSpawned = false;
                foreach (var enemy in EnemyRegistry.All)
                {
                    // Only the first enemy standing in the same encounter as the player's starting
                    // point is checked, and the search stops there.
                    if (opening.EncounterAt(enemy.Position) == opening.EncounterAt(entrance))
                    {
                        unlockedEncounterSpawned = true;
                        // That enemy's encounter id must match the encounter containing its
                        // position, not the newly unlocked one.
                        Check(enemy.EncounterId == opening.EncounterAt(enemy.Position),
                            "An old-area spawn was credited to the next encounter.", "spawning");
                        break;
                    }
                }
                Check(unlockedEncounterSpawned, "No fresh enemies appeared in the unlocked opening encounter.", "spawning");
            }

            // --- Pause ---
            yield return Tap(Key.Pause);
            // Three frames give the pause key time to land and the state to change.
            yield return Frames(3);
            Check(gm.State == GameState.Paused, "The pause key did not pause the game.");
            Check(Time.timeScale < 0.001f, "Time.timeScale is not 0 while paused.");

            // The clock read here must still match after 15 frames; paused, RunTime should not
            // advance at all.
            float clock = gm.RunTime;
            yield return Frames(15);
            // Mathf.Approximately is used so a float copy of the same value is not counted as the
            // clock moving.
            Check(Mathf.Approximately(clock, gm.RunTime), "The run clock kept ticking while paused.");

            yield return Tap(Key.Pause);
            yield return Frames(3);
            Check(gm.State == GameState.Playing, "The pause key did not resume the game.");
            // Resuming must give back a running time scale, not just the Playing state.
            Check(Time.timeScale > 0.001f, "Time.timeScale is still 0 after resuming.");

            // Move, jump, slide and use the ability.
            yield return PokeMovement(player);

            // --- Level-up screen: one card at a time, as the real game does it ---
            gm.QueueUpgrade(0f, "LEVEL UP!");
            // Queues a level-up with no delay; three frames later the screen should be up.
            yield return Frames(3);

            if (Check(gm.State == GameState.LevelUp, "Queuing an upgrade did not open the level-up screen."))
            {
                // A hand of fewer than two cards gives the player no real choice and is reported.
                Check(gm.Choices.Count >= 2, $"The level-up screen offered only {gm.Choices.Count} card(s).");
                Check(Time.timeScale < 0.001f, "The game is not frozen on the level-up screen.");

                // Choose with the number keys, the way a person does.
                yield return Tap(Key.Choice0);
                yield return Frames(3);
                // Pressing 1 maps to ChoiceIndex 0 and should close the screen.
                Check(gm.State == GameState.Playing, "Pressing 1 on the level-up screen did not choose a card and resume.");
            }

            // A second upgrade queued while the first is still on offer must wait its
            // turn rather than replacing it.
            gm.QueueUpgrade(0f, "LEVEL UP!");
            // Two offers queued back to back; the second must wait behind the first rather than
            // replace it.
            gm.QueueUpgrade(1f, "CHEST!");
            yield return Frames(3);
            if (Check(gm.State == GameState.LevelUp, "Two queued upgrades did not open the level-up screen."))
            {
                // Picks the second card of the first hand; the second queued offer should then
                // take the screen's place.
                yield return Tap(Key.Choice1);
                yield return Frames(3);
                Check(gm.State == GameState.LevelUp, "After choosing the first of two queued upgrades, the second did not appear.");
                yield return Tap(Key.Choice0);
                yield return Frames(3);
                // After both hands are chosen the queue is empty and play should resume.
                Check(gm.State == GameState.Playing, "After choosing the second queued upgrade, play did not resume.");
            }

            // --- Hammer the upgrade system with things a player can get into ---
            yield return Safe(UpgradeStress(player), "upgrade stress");

            // --- Die, restart, and check the new run is genuinely new ---
            yield return Safe(DeathAndRestart(character), "death and restart");

            // The restart built a new manager and player, so the old references are stale and must
            // be fetched again.
            gm = GameManager.Instance;
            player = Player.Instance;
            if (gm == null || player == null) yield break;
            // The new run's player is made invulnerable again for the stage chain.
            player.Health.Invulnerable = true;

            yield return Safe(StageChain(character), "stage chain");

            // Leave the run, so the next character starts from a clean menu.
            yield return Safe(ReturnToMenuAndCheck("flow: " + character.Name), "return to menu");
            // Restores the plain character label that StageChain replaced with stage-specific
            // ones.
            flowContext = "flow: " + character.Name;
        }

        /// <summary>Make the player move, jump, slide and use the ability, then check it is sane.</summary>
        IEnumerator PokeMovement(Player player)
        {
            // The controller is read now so the slide check at the end does not depend on the
            // player still existing.
            var ctrl = player.Controller;
            // A move vector of (0, 1) pushes forward relative to the camera, the same axis ToInput
            // maps a world forward onto.
            BotInput.Move = new Vector2(0f, 1f);
            yield return WaitSim(0.4f);

            yield return Tap(Key.Jump);
            yield return WaitSim(0.6f);

            // Slide is a held input, not a one-shot, so it is set and later released by hand.
            BotInput.SlideHeld = true;
            yield return WaitSim(0.5f);
            BotInput.SlideHeld = false;

            // The ability key is pressed only for characters with a kit, since nothing else can
            // use it.
            if (player.Kit != null)
            {
                yield return Tap(Key.Ability);
                yield return WaitSim(0.8f);
            }

            // Releasing the stick before the checks leaves the player idle while they run.
            BotInput.Move = Vector2.zero;

            // A NaN or infinite position after the burst of moves is reported before the slide
            // check.
            Check(IsFinite(player.Position), "The player's position went invalid after jumping, sliding and using the ability.");
            // Half a second lets the slide state end after the key is released before it is
            // checked.
            yield return WaitSim(0.5f);
            if (ctrl != null)
            {
                Check(!ctrl.IsSliding, "The player is stuck in the sliding state after releasing slide.");
            }
        }

        /// <summary>
        /// Take as many upgrades as possible, repeatedly, and make sure the player is
        /// still functional afterwards: alive, able to move, and the numbers still sane.
        /// </summary>
        IEnumerator UpgradeStress(Player player)
        {
            var options = new List<UpgradeOption>();
            int applied = 0;

            for (int round = 0; round < 8; round++)
            {
                // Eight rounds, alternating the roll's third argument between 0 and 3. Each round
                // applies every card the roll put into the list.
                UpgradeSystem.Roll(player, 999, round % 2 == 0 ? 0f : 3f, options);
                foreach (var option in options.ToArray())
                {
                    // A new weapon with the slots full is refused by the game itself.
                    if (option.Title != null && option.Title.StartsWith("NEW:") && !player.Weapons.HasFreeSlot) continue;

                    // A card that throws is reported and skipped, and the rest of the hand is
                    // still applied.
                    try
                    {
                        option.Apply();
                        applied++;
                    }
                    catch (System.Exception e)
                    {
                        report.Add("error", "upgrade", $"Applying the card \"{option.Title}\" threw {e.GetType().Name}: {e.Message}",
                            option.Title, runTime: GameManager.Instance.RunTime, flowContext: flowContext);
                    }
                }
                // Simulated time between rounds lets each round's upgrades take part in play
                // before the next batch.
                yield return WaitSim(1.5f);
            }

            // Then deliberately take every weapon to its cap.
            foreach (var weapon in player.Weapons.Weapons.ToArray())
            {
                // At most 30 level-ups per weapon, so a weapon whose IsMaxLevel never turns true
                // cannot loop forever.
                int guard = 0;
                while (weapon != null && !weapon.IsMaxLevel && guard++ < 30)
                {
                    try { weapon.LevelUp(); }
                    catch (System.Exception e)
                    {
                        report.Add("error", "upgrade", $"Levelling {weapon.GetType().Name} threw {e.GetType().Name}: {e.Message}",
                            weapon.GetType().Name, flowContext: flowContext);
                        // One failure stops that weapon's levelling; the other weapons are still
                        // levelled.
                        break;
                    }
                }
            }

            // Six simulated seconds of play with every weapon capped before the numbers are
            // checked.
            yield return WaitSim(6f);

            // Derived stats must not have gone non-finite from repeated clamping.
            bool finite = true;
            // Every StatType value is read, so a stat added later is covered without changing this
            // loop.
            foreach (StatType t in System.Enum.GetValues(typeof(StatType)))
            {
                float v = player.Stats.Get(t);
                if (float.IsNaN(v) || float.IsInfinity(v))
                {
                    finite = false;
                    report.Add("error", "invalid-state", $"Stat {t} is {v} after taking every upgrade.", "stat-" + t, flowContext: flowContext);
                }
            }
            // One summary check on top of the per-stat findings, so the flow totals count this as
            // one failure.
            Check(finite, "A player stat became NaN or infinite after taking every upgrade.");
            Check(GameManager.Instance != null && GameManager.Instance.State == GameState.Playing,
                $"The game was not in the Playing state after applying {applied} upgrades.");
        }

        IEnumerator DeathAndRestart(CharacterDefinition character)
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            // The current manager is kept so the restart wait can tell a new run from the old one.
            var oldGm = gm;

            // Death is wanted now, so invulnerability comes off.
            player.Health.Invulnerable = false;

            // Die by ordinary damage until the death screen is up.
            for (int tries = 0; tries < 20 && gm.State != GameState.GameOver; tries++)
            {
                // Ten million damage per try, up to 20 tries of 15 frames (300 frames in all),
                // until the game-over state appears.
                player.Health.TakeDamage(10000000f, null);
                yield return Frames(15);
            }

            if (!Check(gm.State == GameState.GameOver, "Taking lethal damage didn't end the run (game over)."))
            {
                // If the player would not die, the flow goes on with the same run, so
                // invulnerability goes back on.
                player.Health.Invulnerable = true;
                yield break;
            }

            // The death screen must freeze time as the pause and level-up screens do.
            Check(Time.timeScale < 0.001f, "The game is not frozen on the game-over screen.");

            yield return Frames(20);
            // The restarted run uses the configured seed rather than whatever the bootstrap held.
            GameBootstrap.Instance.seed = cfg.Seed;

            // Press the restart button on the death screen the way a person does.
            yield return Tap(Key.Restart);

            // A new run means a manager that is not the old one, a player, and no loading screen.
            yield return WaitUntil(() => GameManager.Instance != null && GameManager.Instance != oldGm && Player.Instance != null && !LoadingScreen.Up, 15f);
            if (!Check(waitOk, "Pressing R on the game-over screen did not start a new run."))
            {
                // Fallback restart so the rest of the flow can continue, after the failure was
                // counted.
                GameBootstrap.Instance.Restart();
                yield return WaitUntil(() => GameManager.Instance != null && GameManager.Instance != oldGm && Player.Instance != null && !LoadingScreen.Up, 15f);
            }
            yield return Frames(5);

            // Re-read after the restart; if either is still missing, the remaining checks are
            // skipped.
            gm = GameManager.Instance;
            player = Player.Instance;
            if (gm == null || player == null) yield break;

            Check(gm.State == GameState.Playing, "The restarted run is not in the Playing state.");
            // Less than 3 s on the clock allows for the frames passed since the new run began.
            Check(gm.RunTime < 3f, $"The restarted run's clock didn't reset (it reads {gm.RunTime:0.0}s).");
            Check(!player.Health.IsDead && player.Health.Current > 0f, "The player is dead at the start of the restarted run.");
            Check(player.Experience.Level == 1, "The restarted run didn't reset the player's level.");
            // A fresh run should carry exactly the starting weapon, not the capped weapons of the
            // last run.
            Check(player.Weapons.Weapons.Count == 1, $"The restarted run starts with {player.Weapons.Weapons.Count} weapons instead of 1.");
            Check(player.Character() == character, "The restarted run picked a different character.");
        }

        /// <summary>Put the player on the ground at (x, z).</summary>
        void TeleportTo(Player player, float x, float z)
        {
            // Finds the ground height under (x, z) and drops the player 1.3 units above it,
            // keeping the facing argument at 0.
            float y = World.GroundY(new Vector3(x, 0, z), 80f, 200f);
            player.Controller.Teleport(new Vector3(x, y + 1.3f, z), 0f);
        }

        /// <summary>
        /// Put the player down on the floor nearest floorY at (x, z). Levels can stack
        /// floors, so the highest ground is not always the right one.
        /// </summary>
        void TeleportTo(Player player, float x, float z, float floorY)
        {
            // Looks for the floor nearest floorY, since stacked floors would make the plain ground
            // height pick the wrong one.
            if (!World.TryGround(new Vector3(x, 0f, z), floorY, out float y))
            {
                // No floor found there: fall back to the plain ground height.
                TeleportTo(player, x, z);
                return;
            }
            // Same 1.3-unit drop as the plain overload, on the chosen floor.
            player.Controller.Teleport(new Vector3(x, y + 1.3f, z), 0f);
        }

        // ---------------------------------------------------------------------
        // The stage chain: break every seal, visit the zones, summon and kill
        // the boss, step into the portal and arrive in the next stage.
        // ---------------------------------------------------------------------

        IEnumerator StageChain(CharacterDefinition character)
        {
            // The manager and player are read once; the player is fetched again after each portal
            // in case it was replaced.
            var gm = GameManager.Instance;
            var player = Player.Instance;

            // Stages are counted from 1 to FlowStages; each loop ends in the next stage through
            // the portal.
            for (int stage = 1; stage <= cfg.FlowStages; stage++)
            {
                // Findings in this stage carry the stage number as well as the character.
                flowContext = $"flow: {character.Name}, stage {stage}";

                var dir = StageDirector.Current;
                // No director means the level never built, and the chain cannot go on.
                if (!Check(dir != null, $"Stage {stage} has no StageDirector (the level did not build)."))
                {
                    yield break;
                }
                // The bootstrap's stage count must match the loop's count of portals taken.
                Check(GameBootstrap.Instance.Stage == stage, $"Expected to be in stage {stage} but the bootstrap says {GameBootstrap.Instance.Stage}.");

                // --- Seals: each one must unlock the next zone ---
                while (dir.SealsRemaining > 0)
                {
                    // The state before the break is kept to check that this break moved both
                    // counts.
                    int unlocked = dir.UnlockedZone;
                    int sealsLeft = dir.SealsRemaining;
                    int zoneBeingCleared = unlocked;

                    // Breaks whichever seal the director has next, without fighting for it.
                    dir.BreakSeal();
                    yield return Frames(3);

                    // Both counts must change: the unlocked zone goes up and the remaining seals
                    // go down.
                    Check(dir.UnlockedZone > unlocked && dir.SealsRemaining < sealsLeft,
                        $"Breaking the seal of zone {zoneBeingCleared + 1} did not unlock the next zone.");

                    // A seal that will not break would otherwise be tried forever.
                    if (dir.SealsRemaining >= sealsLeft) yield break;

                    // Open stages do not walk zone by zone here; all their zones are visited after
                    // the seals.
                    if (dir is OpenStageDirector) continue;

                    // The player is put 0.2 units above the new zone's checkpoint.
                    player.Controller.Teleport(dir.zones[dir.UnlockedZone].checkpoint + Vector3.up * 0.2f, 0f);
                    yield return WaitSim(3f);
                    // zoneBeingCleared is the 0-based zone whose seal broke, so the messages say
                    // "zone 1" for that seal and "zone 2" for the arrival.
                    Check(player != null && dir.ZoneIndexAt(player.Position) == dir.UnlockedZone,
                        $"After teleporting into zone {zoneBeingCleared + 2}, the player isn't in it (z = {player.Position.z:0}).");
                    // Falling below -20 after three simulated seconds means the checkpoint was
                    // over no floor.
                    Check(player.Position.y > -20f,
                        $"The player fell through the floor in zone {zoneBeingCleared + 2}.");
                }

                // --- Each zone of an open stage: teleport in and check we arrived ---
                if (dir is OpenStageDirector)
                {
                    // Each zone is visited in index order, two simulated seconds apiece.
                    for (int zone = 0; zone < dir.zones.Count; zone++)
                    {
                        Vector3 pos = dir.zones[zone].checkpoint;
                        player.Controller.Teleport(pos + Vector3.up * 0.2f, 0f);
                        yield return WaitSim(2f);

                        // The zone the director finds at the player's position must be the one
                        // just teleported to.
                        Check(player != null && dir.ZoneIndexAt(player.Position) == zone,
                            $"After teleporting to {dir.zones[zone].name}, the player is in {dir.PlayerZone.name} instead.");
                        // More than 8 units under the checkpoint after two seconds counts as
                        // falling through.
                        Check(player.Position.y > pos.y - 8f,
                            $"The player fell through the floor in {dir.zones[zone].name}.");
                    }
                }

                // --- The boss: stand at the trigger and wait for it to arrive ---
                TeleportTo(player, dir.bossPoint.x, dir.bossTriggerZ + 2f, dir.bossPoint.y);
                // Stands two units past the boss trigger line, on the floor nearest the boss
                // point's height, and gives the boss 10 simulated seconds to appear.
                yield return WaitSimUntil(() => gm.Boss != null, 10f);
                if (!Check(waitOk, $"Reaching the ritual circle did not summon the boss (stage {stage})."))
                {
                    yield break;
                }

                // The boss fights for four simulated seconds before being killed, so its spawn and
                // opening attacks are exercised.
                yield return WaitSim(4f);
                var boss = gm.Boss;
                if (boss != null && boss.IsAlive)
                {
                    // Damage large enough to kill any boss outright, without a critical flag and
                    // with no hit direction.
                    boss.TakeDamage(999999999f, false, Vector3.zero);
                }
                yield return Frames(5);
                // A boss reference that has gone null counts as dead too.
                Check(boss == null || !boss.IsAlive, "The boss did not die from lethal damage.");

                // --- Portal ---
                yield return WaitSimUntil(() => dir.portal != null && dir.portal.IsActive, 3f);
                // The portal has three simulated seconds to open; without it the chain cannot
                // continue.
                if (!Check(waitOk, "Killing the boss did not open the portal.")) yield break;

                yield return WaitSim(1f);
                var pp = dir.portal.transform.position;
                // Placing the player at the portal's position is how it is stepped into.
                player.Controller.Teleport(pp, 0f);
                yield return WaitSimUntil(() => GameBootstrap.Instance.Stage == stage + 1, 8f);
                // The bootstrap's stage count should move on within eight simulated seconds.
                Check(waitOk, "Stepping into the portal did not move on to the next stage.");

                // The new level takes a moment to build.
                yield return WaitSimUntil(() => StageDirector.Current != null && StageDirector.Current != dir && StageDirector.Current.UnlockedZone == 0, 5f);
                // The new director must be a different object with only its first zone open.
                Check(waitOk, "The next stage's level did not build.");
                yield return WaitSim(3f);

                // The player may be a new object in the new stage.
                player = Player.Instance;
                if (player == null) yield break;
                // The arrival point must be above the fall line and finite.
                Check(player.Position.y > -20f && IsFinite(player.Position), "The player is in an invalid position at the start of the next stage.");
                Check(gm.State == GameState.Playing, "The game isn't Playing after entering the next stage.");
            }
        }

        // ---------------------------------------------------------------------
        // Seal, warden and gate tracking
        // ---------------------------------------------------------------------

        bool gateSeen;

        /// <summary>Forget the seals, wardens and gate seen so far, for a new stage or run.</summary>
        void ResetGateTracking()
        {
            // Called when a run starts and when the stage changes, so seal labels, warden marks
            // and the gate mark start afresh in each stage.
            sealsSeen.Clear();
            wardensSeen.Clear();
            gateSeen = false;
        }

        /// <summary>
        /// Seals already named in a seal-broken event, so SealLabel hands each broken seal out
        /// once.
        /// </summary>
        readonly HashSet<OpenStageDirector.Seal> sealsSeen = new HashSet<OpenStageDirector.Seal>();
        /// <summary>
        /// Wardens already logged as slain in this stage.
        /// </summary>
        readonly HashSet<OpenStageDirector.Warden> wardensSeen = new HashSet<OpenStageDirector.Warden>();

        /// <summary>Note each warden as it falls, and the minute the boss gate is reached.</summary>
        void TrackGate(GameManager gm, StageDirector dir, Vector3 pos, float t)
        {
            if (dir is OpenStageDirector open)
            {
                foreach (var w in open.wardens)
                {
                    // HashSet.Add returns false for a warden already logged, so each warden is
                    // logged once. The mark's index is the order in which they fell: the first
                    // gets s1.warden.0.
                    if (!w.slain || !wardensSeen.Add(w)) continue;
                    run.Marks[$"s{lastStage}.warden.{wardensSeen.Count - 1}"] = t;
                    report.Event(run, t, "warden-slain", $"stage {lastStage}: {w.name} ({w.where})");
                }

                // In an open stage the gate counts as reached once the final area is open and the
                // player stands in the boss area.
                if (!gateSeen && open.FinalOpen && open.IsBossArea(pos))
                {
                    MarkGate(t);
                }
            }

            // In any stage the boss spawning counts as reaching the gate, if nothing marked it
            // first.
            if (!gateSeen && gm.BossSpawned) MarkGate(t);
        }

        void MarkGate(float t)
        {
            // Once set, neither branch marks the gate again until ResetGateTracking.
            gateSeen = true;
            run.Marks[$"s{lastStage}.gate"] = t;
            report.Event(run, t, "gate-reached", $"stage {lastStage}");
        }

        /// <summary>
        /// Names a newly broken seal for the seal-broken event; each call uses up one broken seal
        /// not yet named.
        /// </summary>
        string SealLabel(StageDirector dir, int index)
        {
            if (dir is OpenStageDirector open)
            {
                // Whichever broken seal is new, not the one at the count's index: seals
                // are not broken in the same order in every run.
                foreach (var seal in open.seals)
                {
                    // The first broken seal not yet named; Add both checks and records it.
                    if (!seal.broken || !sealsSeen.Add(seal)) continue;
                    return seal.name + " (" + seal.where + ")";
                }
            }
            // The fallback for stages that are not open, or when no new broken seal is found:
            // index 2 gives "zone 3 seal".
            return $"zone {index + 1} seal";
        }

        // ---------------------------------------------------------------------
        // The lab. One hero at a chosen minute of the run, put through the same
        // measured fights. While it runs the run clock is held, and the spawner,
        // Hubris and the dragon are switched off so nothing else joins the fight.
        // ---------------------------------------------------------------------

        /// <summary>Seconds of fighting measured after the first hit lands.</summary>
        const float LabFightSeconds = 60f;

        /// <summary>
        /// Longest the horde soak spends gathering enemies before it starts measuring.
        /// </summary>
        const float LabWarmupSeconds = 25f;
        /// <summary>
        /// A target test with no hit landed after this many seconds ends as "no hit".
        /// </summary>
        const float LabFirstHitSeconds = 25f;
        /// <summary>
        /// Length of the horde soak's measured part, in simulated seconds.
        /// </summary>
        const float LabSoakSeconds = 60f;

        /// <summary>How far off the measured target is spawned.</summary>
        const float LabSpawnDistance = 13f;
        /// <summary>
        /// Every 3 simulated seconds without damage on the target, the standoff shrinks by 1.5,
        /// never below 0.8: a standoff of 6 goes to 4.5, 3, 1.5 and then 0.8.
        /// </summary>
        const float LabStepEvery = 3f;
        const float LabStepIn = 1.5f;
        const float LabMinStandoff = 0.8f;

        /// <summary>
        /// The lab record of the current run, added to the report by BeginLab and dropped by
        /// EndLab.
        /// </summary>
        BotLab lab;
        /// <summary>
        /// The test being measured; OnLabHit counts damage only while this is set.
        /// </summary>
        BotLabTest labTest;
        /// <summary>
        /// The single enemy a target test is about; null during the horde soak.
        /// </summary>
        Enemy labTarget;
        /// <summary>
        /// The target's Life value when spawned. If an enemy object is reused for another enemy its
        /// Life differs, and hits on it no longer count.
        /// </summary>
        int labTargetLife;
        /// <summary>
        /// Simulated seconds since the current measurement began; OnLabHit stamps the first hit
        /// with it.
        /// </summary>
        float labSince;
        /// <summary>
        /// Damage to the target since the last standoff step, which decides whether the bot steps
        /// closer.
        /// </summary>
        float labTargetRecent;
        /// <summary>
        /// The run time the lab holds the clock at; -1 means no hold.
        /// </summary>
        float labClock = -1f;

        EnemySpawner labSpawner;
        Hubris labHubris;
        DragonEvent labDragon;
        /// <summary>
        /// Enabled states before the lab, restored by EndLab.
        /// </summary>
        bool labSpawnerWas;
        bool labHubrisWas;
        bool labDragonWas;

        /// <summary>
        /// CheckRunEnd reads this so the held clock is not reported as a hang.
        /// </summary>
        bool LabHoldsClock => labClock >= 0f;

        void HoldLabClock()
        {
            var gm = GameManager.Instance;
            // Any advance beyond the held time is subtracted: held at 900 and reading 900.02, the
            // clock gets -0.02.
            if (labClock >= 0f && gm != null && gm.RunTime > labClock) gm.AddRunTime(labClock - gm.RunTime);
        }

        void BeginLab(PlanItem item)
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;

            // The lab record is added even when nothing can be measured, so the report shows why.
            lab = new BotLab
            {
                Run = run.Id, Character = item.Character.Name, CharacterId = item.Character.Id,
                Seed = item.Seed, Minute = item.StartMinute, FastForward = run.FastForward
            };
            report.Labs.Add(lab);

            // A run that ended during fast-forward leaves no player or brain to measure.
            if (gm == null || player == null || brain == null)
            {
                lab.Note = "The run had ended before the lab could start.";
                return;
            }
            // The lab needs the fast-forward to have reached within one second of its target: a
            // start minute of 10 needs at least 599 s on the clock.
            if (!gm.FastForwarded || gm.RunTime < item.StartMinute * 60f - 1f)
            {
                lab.Note = "The fast-forward failed, so nothing was measured.";
                return;
            }

            // From here the clock is held at this time until EndLab.
            labClock = gm.RunTime;

            // The spawner, Hubris and the dragon are switched off so nothing joins the measured
            // fights, and each one's previous state is kept.
            labSpawner = EnemySpawner.Instance;
            if (labSpawner != null) { labSpawnerWas = labSpawner.enabled; labSpawner.enabled = false; }

            labHubris = Hubris.Instance;
            if (labHubris != null) { labHubrisWas = labHubris.enabled; labHubris.enabled = false; }

            labDragon = DragonEvent.Current;
            if (labDragon != null) { labDragonWas = labDragon.enabled; labDragon.enabled = false; }

            // Lab hits are counted through Enemy.Hit until EndLab unsubscribes.
            Enemy.Hit += OnLabHit;
            // Clears the field of mobile enemies so the first test starts empty.
            ClearLabField();

            // Hold position until the first test begins.
            brain.LabHold = player.Position;

            // A snapshot of the hero's build at the lab minute, shown with the results.
            lab.Level = player.Experience.Level;
            lab.MaxHp = player.Health.Max;
            lab.Armor = player.Stats.Get(StatType.Armor);
            var weapons = new List<string>();
            foreach (var w in player.Weapons.Weapons)
            {
                if (w == null) continue;
                // Each weapon is listed with its level and a signature tag where it has one.
                weapons.Add($"{w.DisplayName} Lv {w.Level}{(w.Signature ? " (signature)" : "")}");
            }
            lab.Weapons = weapons.Count;
            lab.Build = "Weapons: " + string.Join(", ", weapons) + ".";

            var inv = EquipmentCombat.Inventory;
            if (inv != null)
            {
                lab.Items = inv.TotalItems;
                var names = new List<string>();
                foreach (int id in inv.Owned)
                {
                    // Unknown items are listed by their id, e.g. "item 42".
                    string n = EquipmentCatalog.Get(id)?.Name ?? $"item {id}";
                    int s = inv.Stacks(id);
                    // Stacked items show their count, e.g. "x3"; single items show only their
                    // name.
                    names.Add(s > 1 ? $"{n} x{s}" : n);
                }
                lab.ItemList = string.Join(", ", names);
            }

            report.Event(run, gm.RunTime, "lab-start", $"minute {item.StartMinute:0.#}: Lv {lab.Level}, {lab.Items} items. {lab.Build}");
        }

        IEnumerator LabRoutine()
        {
            // Nothing runs if BeginLab gave up before holding the clock.
            if (labClock < 0f) yield break;

            // The boss test always runs first; the later tests run only while LabCanGoOn allows
            // them.
            yield return Safe(LabTargetTest("Rat King", SpawnLabBoss), "lab: Rat King");
            if (LabCanGoOn()) yield return Safe(LabTargetTest("Bone anchor", SpawnLabAnchor), "lab: Bone anchor");
            if (LabCanGoOn()) yield return Safe(LabSoakTest(), "lab: Horde soak");
        }

        /// <summary>
        /// Whether the next lab test may run: not once the run is over, and not once a
        /// test crashed the bot's own code.
        /// </summary>
        bool LabCanGoOn()
        {
            // The run ended (died, capped and so on): no more tests.
            if (runResult != null) return false;
            // Safe sets soakTicking false when a test crashes, so true means the last test ended
            // normally.
            if (soakTicking) return true;
            // The lab note explains the skipped tests.
            if (lab != null) lab.Note = "The bot's own code failed during a test (see the findings), so the tests after it were skipped.";
            return false;
        }

        void EndLab()
        {
            // Stops counting hits before the target is despawned.
            Enemy.Hit -= OnLabHit;

            // Despawns the target only if it is still the same enemy, not a reused object or one
            // already dead.
            if (labTarget != null && labTarget.IsAlive && labTarget.Life == labTargetLife) labTarget.Despawn();
            labTarget = null;
            labTest = null;
            // Releases the run clock; from the next frame it advances again.
            labClock = -1f;

            // Puts the spawner, Hubris and the dragon back as they were before the lab.
            if (labSpawner != null) labSpawner.enabled = labSpawnerWas;
            if (labHubris != null) labHubris.enabled = labHubrisWas;
            if (labDragon != null) labDragon.enabled = labDragonWas;
            labSpawner = null; labHubris = null; labDragon = null;

            // Releases the brain from holding or chasing, so ordinary play resumes.
            if (brain != null)
            {
                brain.LabTarget = null;
                brain.LabHold = null;
            }

            // The end event is written with the clock at the lab's end, or 0 without a manager.
            if (lab != null) report.Event(run, GameManager.Instance != null ? GameManager.Instance.RunTime : 0f, "lab-end", $"{lab.Tests.Count} test(s)");
            lab = null;
        }

        Enemy SpawnLabBoss(Vector3 at)
        {
            var spawner = EnemySpawner.Instance;
            if (spawner == null) return null;
            // The boss is spawned at the given point and flagged as a warden with no loot.
            var boss = spawner.SpawnBossAt(at);
            boss.IsWarden = true;
            boss.NoLoot = true;
            return boss;
        }

        Enemy SpawnLabAnchor(Vector3 at)
        {
            var spawner = EnemySpawner.Instance;
            if (spawner == null) return null;

            // Take the anchor's health and damage from the stage's sever event, if it has one.
            float hp = 1500f, dmg = 8f;
            if (StageDirector.Current is OpenStageDirector open)
            {
                foreach (var seal in open.seals)
                {
                    // The first seal whose event is a sever event supplies the values; later seals
                    // are not looked at.
                    if (seal.evt is SeverEvent sev) { hp = sev.anchorHealth; dmg = sev.anchorDamage; break; }
                }
            }

            var def = new EnemyDefinition
            {
                name = "Bone Anchor",
                model = EnemyModel.OrbitingEyes,
                health = hp,
                speed = 0f, // held in place
                damage = dmg,
                xp = 40f,
                spawnWeight = 0f
            };
            // The anchor is spawned from a definition built here, not from the spawner's own list.
            var anchor = spawner.Spawn(def, at, false, false);
            // Anchored, and marked with no end time. ClearLabField skips marked enemies and
            // enemies with no speed, so only the current target check would remove it.
            anchor.Anchored = true;
            anchor.MarkedUntil = float.MaxValue;
            return anchor;
        }

        IEnumerator LabTargetTest(string name, System.Func<Vector3, Enemy> spawn)
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            if (gm == null || player == null || lab == null) yield break;

            // Each test starts with an empty field and full health.
            ClearLabField();
            player.Health.SetFraction(1f);

            // LevelFrom and LevelTo show whether the hero levelled up during the test.
            var test = new BotLabTest { Name = name, LevelFrom = player.Experience.Level };
            lab.Tests.Add(test);

            var target = spawn(LabSpawnPoint(player, LabSpawnDistance));
            // A spawner that is missing, or a failed spawn, ends the test with a note and no
            // measurement.
            if (target == null) { test.Note = "couldn't spawn it"; yield break; }

            // The spawner's threat values are recorded once per lab, by whichever test runs first;
            // a health multiplier of zero or less means not yet taken.
            if (lab.HealthMult <= 0f) SnapshotLabThreat();

            labTarget = target;
            // Remembering Life lets every later check tell this enemy from a reused object.
            labTargetLife = target.Life;
            test.Target = target.Definition.name;
            test.TargetHp = target.MaxHealth;

            // The brain stops holding position and chases the target, starting from its usual boss
            // standoff.
            brain.LabHold = null;
            brain.LabTarget = target;
            brain.LabStandoff = brain.BossStandoff;
            // Baselines, so the test's kills and damage taken are differences over the test alone.
            int killsAt = gm.Kills;
            float takenAt = run.DamageTaken;
            float enemySum = 0f;
            float sinceStep = 0f;
            int samples = 0;
            labSince = 0f;
            labTargetRecent = 0f;
            // Setting labTest switches OnLabHit on for this test.
            labTest = test;

            report.Event(run, gm.RunTime, "lab-test", $"{name}: {test.Target}, {test.TargetHp:0} health");

            while (true)
            {
                // Yields first, so each loop pass is one frame and the target gets a frame to
                // react.
                yield return null;
                // The run ended during the test; only "died" counts as a death.
                if (runResult != null) { test.Died = runResult == "died"; break; }
                // Frames on level-up or other screens are not measured.
                if (gm.State != GameState.Playing) continue;

                float dt = Time.deltaTime;
                labSince += dt;
                // Seconds count from the first hit and never drop below one sixtieth of a second.
                if (test.FirstHitAfter >= 0f) test.Seconds = Mathf.Max(labSince - test.FirstHitAfter, 1f / 60f);

                // The target is gone. It counts as killed if its health reached zero or at least
                // 99.9% of its health was dealt: 4995 recorded on a 5000-health target counts.
                if (!target.IsAlive || target.Life != labTargetLife)
                {
                    test.Killed = target.Health <= 0f || test.TargetDamage >= test.TargetHp * 0.999f;
                    if (test.Killed) break;
                    test.Note = "it vanished before dying";
                    break;
                }

                enemySum += EnemyRegistry.All.Count;
                samples++;
                test.PeakEnemies = Mathf.Max(test.PeakEnemies, EnemyRegistry.All.Count);
                // Tops the hero up if it falls below 30% health, counting the save.
                LabSave(player, test);

                // No hit after 25 simulated seconds: the hero could not reach or hurt the target.
                if (test.FirstHitAfter < 0f && labSince > LabFirstHitSeconds)
                {
                    test.Note = $"no hit landed in {LabFirstHitSeconds:0} s";
                    break;
                }
                // The measurement ends 60 simulated seconds after the first hit.
                if (test.FirstHitAfter >= 0f && test.Seconds >= LabFightSeconds) break;

                // Every few seconds without damage on the target, step in closer.
                sinceStep += dt;
                if (sinceStep >= LabStepEvery)
                {
                    // Steps closer only if the target took no damage since the last step.
                    if (labTargetRecent <= 0f) brain.LabStandoff = Mathf.Max(LabMinStandoff, brain.LabStandoff - LabStepIn);
                    labTargetRecent = 0f;
                    sinceStep = 0f;
                }
            }

            labTest = null;
            // A test counts as measured if a hit landed, or if no hit ever landed and the hero
            // lived, since zero damage is a result too.
            test.Measured = test.FirstHitAfter >= 0f || (!test.Died && test.Note.StartsWith("no hit"));
            // Kills and damage taken are differences from the baselines taken at the start of the
            // test.
            test.Kills = gm.Kills - killsAt;
            test.Taken = run.DamageTaken - takenAt;
            test.AvgEnemies = samples > 0 ? enemySum / samples : 0f;
            test.Standoff = brain.LabStandoff;
            test.LevelTo = Player.Instance != null ? Player.Instance.Experience.Level : test.LevelFrom;

            brain.LabTarget = null;
            // The target is despawned only if it is still the same living enemy.
            if (target.IsAlive && target.Life == labTargetLife) target.Despawn();
            labTarget = null;

            report.Event(run, gm.RunTime, "lab-result", name + ": " +
                (test.Killed ? $"killed in {test.Seconds:0.0}s" : $"{test.Share * 100f:0}% in {test.Seconds:0.0}s") +
                $", {test.SingleTargetDps:0} single-target DPS, {test.Taken:0} damage taken, {test.Saves} save(s)");

            // Between tests the field is cleared, the hero holds position and waits 1.5 simulated
            // seconds, so the next test does not start mid-fight.
            if (runResult == null)
            {
                ClearLabField();
                if (player != null) brain.LabHold = player.Position;
                yield return WaitSim(LabStepIn);
            }
        }

        IEnumerator LabSoakTest()
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            if (gm == null || player == null || lab == null) yield break;

            ClearLabField();
            player.Health.SetFraction(1f);

            var test = new BotLabTest { Name = "Horde soak", Target = "the horde", LevelFrom = player.Experience.Level };
            lab.Tests.Add(test);
            // The soak needs the spawner the lab switched off; without one there is nothing to
            // soak.
            if (labSpawner == null) { test.Note = "no spawner"; yield break; }

            if (lab.HealthMult <= 0f) SnapshotLabThreat();

            brain.LabTarget = null;
            brain.LabHold = player.Position;
            // Only the spawner comes back on; Hubris and the dragon stay off.
            labSpawner.enabled = true;

            // Let the horde gather before measuring.
            float warm = 0f;
            // Gathering ends after 25 simulated seconds, or once the field holds LabMinStandoff
            // (0.8) times the population limit: 240 enemies when the limit is 300.
            while (warm < LabWarmupSeconds && EnemyRegistry.All.Count < LabMinStandoff * labSpawner.CurrentPopulationLimit)
            {
                yield return null;
                if (runResult != null) { test.Died = runResult == "died"; test.Note = "died while the horde gathered"; break; }
                if (gm.State != GameState.Playing) continue;
                warm += Time.deltaTime;
                LabSave(player, test);
            }

            // The soak is measured only if the run survived the gathering.
            if (runResult == null)
            {
                // The note records how far the gathering got, e.g. "warm-up 25s to 180 of 300
                // enemies".
                test.Note = $"warm-up {warm:0}s to {EnemyRegistry.All.Count} of {labSpawner.CurrentPopulationLimit} enemies";

                int killsAt = gm.Kills;
                float takenAt = run.DamageTaken;
                float enemySum = 0f;
                int samples = 0;
                labSince = 0f;
                labTest = test;

                // Sixty simulated seconds of fighting the horde in place.
                while (labSince < LabSoakSeconds)
                {
                    yield return null;
                    if (runResult != null) { test.Died = runResult == "died"; break; }
                    if (gm.State != GameState.Playing) continue;

                    labSince += Time.deltaTime;
                    test.Seconds = labSince;
                    enemySum += EnemyRegistry.All.Count;
                    samples++;
                    test.PeakEnemies = Mathf.Max(test.PeakEnemies, EnemyRegistry.All.Count);
                    LabSave(player, test);
                }

                labTest = null;
                // Measured whenever any measured time passed.
                test.Measured = test.Seconds > 0f;
                test.Kills = gm.Kills - killsAt;
                test.Taken = run.DamageTaken - takenAt;
                test.AvgEnemies = samples > 0 ? enemySum / samples : 0f;
            }

            test.LevelTo = Player.Instance != null ? Player.Instance.Experience.Level : test.LevelFrom;
            // The spawner is switched off again; EndLab later restores the state it had before the
            // lab.
            labSpawner.enabled = false;
            brain.LabHold = null;
            report.Event(run, gm.RunTime, "lab-result", $"{test.Name}: {test.Kills} kills in {test.Seconds:0.0}s, {test.Dps:0} DPS, {test.Taken:0} damage taken, {test.Saves} save(s)");
        }

        void OnLabHit(Enemy e, float amount)
        {
            var test = labTest;
            if (test == null || e == null) return;

            // Assumes Health already shows the hit: an enemy at 30 health hit for 100 sits at -70,
            // so only 30 counts as dealt.
            float overkill = Mathf.Min(0f, e.Health);
            float dealt = Mathf.Max(0f, amount + overkill);
            // The source bucket is decided from the game's current damage context at the moment of
            // the hit.
            int src = LabSource();

            // All damage counts toward the test's total.
            test.Damage += dealt;
            // With no target, as in the horde soak, every hit also counts toward its source.
            if (labTarget == null) { test.BySource[src] += dealt; return; }

            // In a target test only hits on that very enemy, in the same life, count toward the
            // target and the sources.
            if (e != labTarget || e.Life != labTargetLife) return;
            test.TargetDamage += dealt;
            test.BySource[src] += dealt;
            labTargetRecent += dealt;
            // The first hit on the target starts the clock the fight is measured by.
            if (test.FirstHitAfter < 0f) test.FirstHitAfter = labSince;
        }

        /// <summary>Which damage source bucket the current hit belongs to.</summary>
        static int LabSource()
        {
            // Buckets, checked in this order: 3 for an item dealing the damage, 0 for a signature
            // carrier, 1 for any other carrier, 4 for suppressed elements, 2 for an element, 5 for
            // plain damage.
            var inv = EquipmentCombat.Inventory;
            if (inv != null)
            {
                // An item takes the hit before any carrier or element is looked at.
                if (inv.DealingItem > 0) return 3;
            }

            var carrier = ElementContext.Carrier;
            if (carrier == CarrierType.Signature) return 0;
            if (carrier != CarrierType.None) return 1;

            if (ElementContext.Suppress) return 4;
            return ElementContext.Current == Element.None ? 5 : 2;
        }

        /// <summary>
        /// Top the hero back up when it drops below 30% health, so a test measures the
        /// fight rather than a death.
        /// </summary>
        static void LabSave(Player player, BotLabTest test)
        {
            var h = player.Health;
            // A save happens only below 30% of maximum health: with 200 maximum, below 60. A dead
            // hero is not revived.
            if (h.IsDead || h.Max <= 0f || h.Current >= h.Max * 0.3f) return;
            h.SetFraction(1f);
            test.Saves++;
        }

        /// <summary>
        /// Apply the -botspawner field=value overrides to public float, int or bool
        /// fields of the spawner. Returns what was applied.
        /// </summary>
        string ApplySpawnerOverrides()
        {
            var spawner = EnemySpawner.Instance;
            // No overrides or no spawner: nothing is applied, and the empty string keeps "what-if"
            // out of the run-start event.
            if (string.IsNullOrEmpty(cfg.SpawnerOverrides) || spawner == null) return "";

            var inv = CultureInfo.InvariantCulture;
            var shown = new List<string>();
            // Overrides are comma-separated field=value pairs, such as
            // "maxAlive=400,someFlag=true".
            foreach (string piece in cfg.SpawnerOverrides.Split(','))
            {
                int eq = piece.IndexOf('=');
                // A piece without '=', or with it first, finds no field and is reported below.
                FieldInfo field = eq > 0 ? typeof(EnemySpawner).GetField(piece.Substring(0, eq).Trim()) : null;
                string want = eq > 0 ? piece.Substring(eq + 1).Trim() : "";

                object value = null;
                if (field != null)
                {
                    // Parsing uses the invariant culture, so "1.5" means the same on every system
                    // locale.
                    if (field.FieldType == typeof(float) && float.TryParse(want, NumberStyles.Float, inv, out float f)) value = f;
                    else if (field.FieldType == typeof(int) && int.TryParse(want, NumberStyles.Integer, inv, out int i)) value = i;
                    else if (field.FieldType == typeof(bool) && bool.TryParse(want, out bool b)) value = b;
                }

                // An unknown field, an unsupported type or an unparsable value is reported and
                // skipped; the rest still apply.
                if (value == null)
                {
                    report.Add("error", "bot-args", $"-botspawner can't set '{piece}': it takes public float, int or bool fields of EnemySpawner.", "botspawner:" + piece, run);
                    continue;
                }

                // Sets the field on the live spawner by reflection.
                field.SetValue(spawner, value);
                shown.Add(field.Name + "=" + want);
            }
            // Returns the applied pieces, e.g. "maxAlive=400", for the run-start event.
            return string.Join(",", shown);
        }

        void SnapshotLabThreat()
        {
            var spawner = EnemySpawner.Instance;
            if (spawner == null || lab == null) return;
            // The threat name and multipliers at the start of the measured fights, for reading the
            // results.
            lab.Threat = spawner.ThreatName;
            lab.HealthMult = spawner.HealthMult;
            lab.DamageMult = spawner.DamageMult;
        }

        void ClearLabField()
        {
            // Walks backwards because Despawn can remove entries from the registry.
            for (int i = EnemyRegistry.All.Count - 1; i >= 0; i--)
            {
                // Skips an index that has fallen off the end, in case one despawn removed several
                // entries.
                if (i >= EnemyRegistry.All.Count) continue;
                var e = EnemyRegistry.All[i];
                if (e == null) continue;
                // Dormant enemies, puppets, marked enemies, those without a definition and
                // stationary ones stay, except that the current target is always removed.
                if (e != labTarget && (e.Dormant || e.IsPuppet || e.IsMarked || e.Definition == null || e.Definition.speed <= 0f)) continue;
                e.Despawn();
            }
        }

        /// <summary>
        /// A ground point ahead of the player, fanning out to either side, on about the
        /// player's own floor and with a clear line from the player.
        /// </summary>
        static Vector3 LabSpawnPoint(Player player, float distance)
        {
            var from = player.Position;
            var stage = StageDirector.Current;

            var heading = player.transform.forward;
            heading.y = 0f;
            // A heading with almost no horizontal part falls back to world forward.
            heading = heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.forward;

            for (int i = 0; i < 16; i++)
            {
                // Fans out to alternate sides: i = 0 is straight ahead, 1 is -22.5°, 2 is +22.5°,
                // 3 is -45°, up to i = 15 at -180°.
                float angle = (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 22.5f;
                var dir = Quaternion.Euler(0f, angle, 0f) * heading;

                // At each angle, distances 13, 9.75 and 6.5 are tried, from the full distance down
                // to half of it.
                for (float d = distance; d >= distance * 0.5f; d -= distance * 0.25f)
                {
                    var p = from + dir * d;
                    // The point must lie inside the world with a 4-unit margin and be accessible
                    // in the stage.
                    if (!World.InBounds(p, 4f)) continue;
                    if (stage != null && !stage.IsAccessible(p)) continue;
                    if (!World.TryGround(p, from.y, out float y)) continue;
                    // The ground found must be within 2.5 units of a height one unit under the
                    // player's position, i.e. on about the same floor.
                    if (Mathf.Abs(y - (from.y - 1f)) > 2.5f) continue;
                    p.y = y;
                    // The line from the player to a point 1.2 units above the spot must hit
                    // nothing solid; triggers are ignored.
                    if (Physics.Linecast(from, p + Vector3.up * 1.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    return p;
                }
            }

            // No spot passed: straight ahead at the full distance, on the ground there.
            var fallback = from + heading * distance;
            fallback.y = World.GroundY(fallback, 50f, 100f);
            return fallback;
        }

        // ---------------------------------------------------------------------
        // Promo-footage recording
        //
        // Clips are filmed at real speed at a fixed capture rate; between clips the
        // run goes back to the bot's own speed. Clean clips hide the HUD and the
        // minimap. Each frame is saved as an image in the clip's folder.
        // ---------------------------------------------------------------------

        class Clip
        {
            /// <summary>
            /// Running clip number over the session, shared with the folder name.
            /// </summary>
            public int Seq;
            public string Tag;      // boss, portal, pack, dragon, stage2...
            /// <summary>
            /// Folder the clip's frames, stills and sound are written to.
            /// </summary>
            public string Dir;
            /// <summary>
            /// Frames captured so far; the clip's length is this divided by the recording fps.
            /// </summary>
            public int Frames;
            /// <summary>
            /// The character id of the run, written to clips.csv.
            /// </summary>
            public string Hero;
            /// <summary>
            /// Clean clips hide the HUD and minimap while in play.
            /// </summary>
            public bool Clean;
            /// <summary>
            /// Set once a level-up, jackpot, shop or build moment has shown during the clip,
            /// allowing 30 extra seconds.
            /// </summary>
            public bool ScreenSeen;

            /// <summary>
            /// Run time when the clip began.
            /// </summary>
            public float StartT;
            public float MinSeconds;
            public float MaxSeconds;
            public float Tail;      // seconds of quiet required after the moment ends
            /// <summary>
            /// Seconds of quiet so far; the clip ends once it reaches Tail after the minimum
            /// length.
            /// </summary>
            public float QuietFor;
            /// <summary>
            /// While this returns true the moment is still going on, and quiet does not count.
            /// </summary>
            public System.Func<bool> Holds;

            /// <summary>
            /// Most enemies alive during the clip.
            /// </summary>
            public int PeakEnemies;
            /// <summary>
            /// Kill count at the start; the csv row shows the kills made during the clip.
            /// </summary>
            public int KillsAtStart;
            /// <summary>
            /// Hero level at the start of the clip.
            /// </summary>
            public int Level;

            /// <summary>
            /// Stage the clip was filmed in.
            /// </summary>
            public int Stage;

            // audio
            public FileStream Wav;
            /// <summary>
            /// Audio sample frames written; the wav header is rewritten from this at the end.
            /// </summary>
            public long AudioFrames;

            // honesty about speed
            public double UnscaledSum;
            /// <summary>
            /// Free-text notes for the csv row; quotes are turned into apostrophes when written.
            /// </summary>
            public string Note = "";
        }

        /// <summary>
        /// An action clip is filmed this many seconds after it is due even if the crowd never gets
        /// big enough.
        /// </summary>
        const float ActionPatience = 25f;
        /// <summary>
        /// A PNG still is saved on frames 60, 180, 300 and so on.
        /// </summary>
        const int StillEvery = 120;

        /// <summary>
        /// True only when recording was asked for and a graphics device exists.
        /// </summary>
        bool recording;
        /// <summary>
        /// Clips may start only between BeginRunClips and EndRunClips.
        /// </summary>
        bool clipsArmed;
        int clipSeq;
        /// <summary>
        /// Once-per-run keys such as "boss", "bossfight" and "portal2"; cleared for each run.
        /// </summary>
        readonly HashSet<string> filmedOnce = new HashSet<string>();
        /// <summary>
        /// Objects already filmed this run (camps, wardens, torches), so each gets one clip.
        /// </summary>
        readonly HashSet<Object> filmedThings = new HashSet<Object>(); // each thing once
        /// <summary>
        /// Clips started in this run, checked against cfg.RecordClips.
        /// </summary>
        int clipsThisRun;
        /// <summary>
        /// Per-run counts of each kind of clip, each with its own cap in PickClip.
        /// </summary>
        int actionClips;
        int packClips;
        int jackpotClips;
        int shopClips;
        int dragonClips;
        int demiClips;
        int wardenClips;
        int torchClips;
        int revealClips;
        /// <summary>
        /// Run time the run's clips were armed.
        /// </summary>
        float runClipStart;
        /// <summary>
        /// Run time the next action clip becomes due.
        /// </summary>
        float nextActionAt;
        /// <summary>
        /// Starts far in the past, so the first dragon clip is not held back by the 60-second gap.
        /// </summary>
        float lastDragonClipAt = -1000f;
        /// <summary>
        /// The first stage clip's tag, "intro" or "late", used once per run.
        /// </summary>
        string introTag;
        /// <summary>
        /// Last stage already given its stage clip.
        /// </summary>
        int stageFilmed;

        /// <summary>
        /// Frame encodes queued or running on worker threads; read with Volatile and changed with
        /// Interlocked because the workers decrement it.
        /// </summary>
        int encoding;
        /// <summary>
        /// Written by worker threads when an encode fails; only the latest message is kept and
        /// reported.
        /// </summary>
        string encodeError;
        /// <summary>
        /// Reusable frame buffers, shared with worker threads under a lock.
        /// </summary>
        readonly Stack<byte[]> framePool = new Stack<byte[]>();

        /// <summary>
        /// The player's mute setting, put back by StopRecording.
        /// </summary>
        bool savedMuted;
        /// <summary>
        /// The player's four volumes, saved once before the first clip and restored at the end.
        /// </summary>
        float[] savedVolumes;
        /// <summary>
        /// The scripted camera of the current clip, if it has one.
        /// </summary>
        BotDirectorCamera director;

        /// <summary>Game times at which the level-up packs are shown while filming.</summary>
        float[] packMarks = new float[0];

        /// <summary>
        /// The clip being filmed, or null between clips; ClipFrames stops when this changes.
        /// </summary>
        Clip clip;

        /// <summary>
        /// Every finished clip is appended to this file as one row.
        /// </summary>
        string ClipsCsv => Path.Combine(report.Dir, "clips.csv");

        void BeginRecording()
        {
            // Without a graphics device there is nothing to capture, and the note below explains
            // it.
            recording = cfg.Record && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            if (!cfg.Record) return;
            if (!recording)
            {
                report.Notes.Add("Recording was asked for (-botrecord) but this run has no graphics device (-nographics).");
                return;
            }

            // Asks BotInput to show the build moments on screen while recording.
            BotInput.ShowMoments = true;

            // Uncapped between clips; each clip sets its own frame rate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // Silent between clips; a clip turns the sound up while it records it.
            AudioListener.volume = 0f;

            Directory.CreateDirectory(Path.Combine(report.Dir, "clips"));
            // The header's column order matches the row EndClip writes.
            File.WriteAllText(ClipsCsv,
                "clip,hero,run,tag,clean,start_s,seconds,frames,fps,level,kills,peak_enemies,stage,audio,ended,note\n");

            report.Notes.Add("Promo footage: clips in " + Path.Combine(report.Dir, "clips") + ", listed in clips.csv.");
        }

        void StopRecording()
        {
            if (!recording) return;
            // A clip in progress is closed with the reason "session over".
            EndClip("session over");

            // The card holds and the pack and moment showing are turned off, so the game does not
            // stay held.
            BotInput.ShowPacks = BotInput.ShowMoments = false;
            GameManager.HoldChoices = false;

            // Volumes are put back only if BeginRunClips saved them.
            if (savedVolumes != null)
            {
                GameSettings.MasterVolume = savedVolumes[0];
                GameSettings.EffectsVolume = savedVolumes[1];
                GameSettings.AmbienceVolume = savedVolumes[2];
                GameSettings.MusicVolume = savedVolumes[3];
                GameSettings.Muted = savedMuted;
                savedVolumes = null;
            }

            // Give the encoder up to 20 seconds to save the frames still queued.
            float end = Time.realtimeSinceStartup + 20f;
            while (Volatile.Read(ref encoding) > 0 && Time.realtimeSinceStartup < end) Thread.Sleep(5);
            // A failed frame save is a warning, not an error.
            if (encodeError != null) report.Add("warn", "recording", "A clip frame failed to save: " + encodeError, "record-encode");
        }

        void BeginRunClips(PlanItem item)
        {
            if (!recording) return;
            // Any clip from a previous run is closed first.
            EndClip("new run");

            var gm = GameManager.Instance;
            runClipStart = gm != null ? gm.RunTime : 0f;
            // The per-run clip caps all start over.
            clipsThisRun = actionClips = packClips = jackpotClips = shopClips = dragonClips = demiClips = wardenClips = torchClips = revealClips = 0;
            filmedOnce.Clear();
            filmedThings.Clear();
            // The first action clip comes 22 seconds into the run.
            nextActionAt = runClipStart + 22f;
            lastDragonClipAt = -1000f;

            // The level-up packs are filmed around these run times: 9, 150 and 330 s for a fresh
            // run, 9 and 170 s after a fast-forward. At start 600 they become 609 and 770.
            packMarks = item.StartMinute > 0f ? new[] { 9f, 170f } : new[] { 9f, 150f, 330f };
            for (int i = 0; i < packMarks.Length; i++) packMarks[i] += runClipStart;

            // A fast-forwarded run opens with a "late" clip instead of "intro".
            introTag = item.StartMinute > 0f ? "late" : "intro";
            stageFilmed = 1;
            BotInput.ShowPacks = false;
            // Packs are shown only once their mark comes; clips may now start.
            clipsArmed = true;

            // Record with fixed volumes, and put the player's own back afterwards.
            if (savedVolumes == null)
            {
                // The player's volumes are saved only before the first run's clips, so later runs
                // cannot save the fixed recording volumes as the player's own.
                savedVolumes = new[] { GameSettings.MasterVolume, GameSettings.EffectsVolume, GameSettings.AmbienceVolume, GameSettings.MusicVolume };
                savedMuted = GameSettings.Muted;
            }
            // Fixed mix for every clip, so sound levels match from clip to clip.
            GameSettings.MasterVolume = 0.9f;
            GameSettings.EffectsVolume = 0.9f;
            GameSettings.AmbienceVolume = 0.77f;
            GameSettings.MusicVolume = 0.74f;
            GameSettings.Muted = false;

            // A look setting of -1 or below leaves the art look alone.
            if (cfg.Look >= 0)
            {
                LookTest.Look = (ArtLook)cfg.Look;
                LookTest.RetroPixels = cfg.LookPixels;
                LookTest.Apply();
            }
        }

        void EndRunClips()
        {
            // Disarms clips before closing the current one, so RecordTick starts no new clip.
            if (!recording) return;
            clipsArmed = false;
            EndClip("run over");
            BotInput.ShowPacks = false;
            GameManager.HoldChoices = false;
        }

        /// <summary>While recording, hold the pick until the cards on screen have been shown.</summary>
        bool HoldsPick(GameManager gm)
        {
            // Never holds when not recording.
            if (!recording) return false;
            // Holds while a card reveal or a pack opening is playing.
            if (gm.RevealIndex >= 0 || gm.Pack.Opening) return true;
            // A hand not dealt by the last pack is not held any longer.
            if (gm.Pack.HandAt != gm.ChoiceShownAt) return false;

            // Holds 1.4 real seconds from the later of the hand being shown and the pack
            // finishing: shown at 10.0 and done at 11.0, the pick can happen at 12.4.
            float from = Mathf.Max(gm.ChoiceShownAt, gm.Pack.DoneAt);
            return Time.unscaledTime - from < 1.4f;
        }

        /// <summary>Keep the current clip going, or pick the next one.</summary>
        void RecordTick()
        {
            // Runs every frame while recording, whether or not a clip is going.
            var gm = GameManager.Instance;
            var player = Player.Instance;

            // Silent between clips.
            if (clip == null) AudioListener.volume = 0f;

            // With no armed run, a finished run or a missing player, any open clip is closed and
            // nothing new starts.
            if (!clipsArmed || run == null || runResult != null || gm == null || player == null)
            {
                EndClip("run over");
                return;
            }

            // While a clip is open it is only updated; picking waits until it ends.
            if (clip != null) { UpdateClip(gm); return; }

            // A scene makes its own single clip.
            if (scene != null) return;                  // a scene is its whole film
            // No more clips than cfg.RecordClips in one run.
            if (clipsThisRun >= cfg.RecordClips) return;

            PickClip(gm, player);
        }

        void PickClip(GameManager gm, Player player)
        {
            float t = gm.RunTime;
            var at = player.Position;
            // A build moment playing now makes the moment clip possible below.
            bool made = BuildMoments.Instance != null && BuildMoments.Instance.Playing;

            // --- Screens that stop play ---
            if (gm.State == GameState.LevelUp)
            {
                // A pack clip is filmed only while a pack opens and packs are being shown.
                if (gm.Pack.Opening && BotInput.ShowPacks)
                {
                    packClips++;
                    StartClip("pack", false, 4f, 30f,
                        holds: () => gm.State != GameState.Playing || Moment(),
                        tail: 1.2f, holdCards: false);
                }
                else if (gm.RevealIndex >= 0 && revealClips < 4)
                {
                    // Reveal and moment clips share a cap of four per run.
                    revealClips++;
                    StartClip("reveal", false, 3f, 16f,
                        holds: () => gm.State != GameState.Playing || Moment(),
                        tail: 1.2f, holdCards: false);
                }
                // Nothing else is filmed on the level-up screen.
                return;
            }

            // At most two jackpot clips per run, held while the slot machine is up.
            if (gm.State == GameState.Jackpot) { if (jackpotClips < 2) { jackpotClips++; StartClip("jackpot", false, 3f, 20f, holds: () => gm.State == GameState.Jackpot, tail: 1f, holdCards: false); } return; }
            // At most one vendor clip per run, held while the shop is open.
            if (gm.State == GameState.Shopping) { if (shopClips < 1) { shopClips++; StartClip("vendor", false, 2f, 12f, holds: () => gm.State == GameState.Shopping, tail: 0.8f, holdCards: false); } return; }
            // Everything else is filmed only in open play.
            if (gm.State != GameState.Playing) return;

            // --- Something happened that is worth a clip of its own ---
            if (made && revealClips < 4)
            {
                // A build moment during play gets a short clip held for as long as it lasts.
                revealClips++;
                StartClip("moment", false, 2f, 8f, Moment, tail: 1f);
                return;
            }

            // Film a stage BEFORE any bosses are filmed in it, so the tour reads in order.
            if (introTag != null || lastStage > stageFilmed)
            {
                // The first clip of a run is its intro or late clip, then each new stage gets
                // "stage2", "stage3" and so on before anything else is filmed there.
                string tag = introTag ?? ("stage" + lastStage);
                introTag = null;
                stageFilmed = lastStage;
                // Stage clips are clean and exactly seven seconds long.
                StartClip(tag, clean: true, min: 7f, max: 7f, holds: null, tail: 1f);
                return;
            }

            var boss = gm.Boss;
            if (gm.BossSpawned && boss != null && boss.IsAlive)
            {
                float dist = Vector3.Distance(boss.Position, at);
                // Keys are per run, so one "boss" clip as soon as the boss is alive; "bossfight"
                // clips need the hero within 22 units and 15 or 45 seconds since the spawn.
                if (Once("boss")) { StartClip("boss", clean: true, min: 13f, max: 13f, holds: null, tail: 1f); return; }
                if (dist < 22f && t - bossSpawnT > 15f && Once("bossfight")) { StartClip("bossfight", clean: false, min: 12f, max: 12f, holds: null, tail: 1f); return; }
                if (dist < 22f && t - bossSpawnT > 45f && Once("bossfight2")) { StartClip("bossfight", clean: true, min: 10f, max: 10f, holds: null, tail: 1f); return; }
            }

            // Filmed once per run after a boss death seen within 600 seconds of its spawn.
            if (bossDeadSeen && t - bossSpawnT < 600f && Once("bossdown")) { StartClip("bossdown", clean: true, min: 8f, max: 8f, holds: null, tail: 1f); return; }

            var dragon = DragonEvent.Current;
            // At most two dragon clips per run, at least 60 seconds of run time apart.
            if (dragon != null && dragon.Busy && dragonClips < 2 && t - lastDragonClipAt > 60f)
            {
                dragonClips++;
                lastDragonClipAt = t;
                StartClip("dragon", clean: true, min: 8f, max: 16f, holds: () => dragon != null && dragon.Busy, tail: 1.5f);
                return;
            }

            // A roused demi-boss or a nearby warden gets a clip of its own.
            if (demiClips < 2)
            {
                // A roused camp's enemy within 28 units of the hero is filmed once; the clips
                // alternate HUD (first) and clean (second).
                foreach (var camp in DemiBossCamp.All)
                {
                    if (camp == null || !camp.Roused) continue;
                    var rousted = camp.Enemy;
                    if (rousted == null || Vector3.Distance(rousted.Position, at) > 28f) continue;
                    if (!filmedThings.Add(camp)) continue;
                    demiClips++;
                    StartClip("demiboss", clean: demiClips % 2 == 0, min: 8f, max: 14f,
                        holds: () => camp != null && camp.Enemy != null, tail: 1.5f);
                    return;
                }
            }

            if (wardenClips < 2)
            {
                foreach (var e in EnemyRegistry.All)
                {
                    // Live, awake wardens within 24 units are candidates.
                    if (e == null || !e.IsWarden || !e.IsAlive || e.Dormant) continue;
                    if (Vector3.Distance(e.Position, at) > 24f) continue;
                    if (!filmedThings.Add(e)) continue;
                    wardenClips++;
                    // Copied to a local so the hold lambda refers to this warden.
                    var keeper = e;
                    StartClip("warden", clean: wardenClips % 2 == 0, min: 8f, max: 14f,
                        holds: () => keeper != null && keeper.IsAlive, tail: 1.5f);
                    return;
                }
            }

            if (torchClips < 2)
            {
                foreach (var torch in ChargeTorch.All)
                {
                    // A torch that is charging but not yet lit is filmed until it lights, once per
                    // torch.
                    if (torch == null || torch.Lit || !torch.Charging || !filmedThings.Add(torch)) continue;
                    torchClips++;
                    var held = torch;
                    StartClip("torch", clean: true, min: 4f, max: 14f,
                        holds: () => held != null && !held.Lit, tail: 2.5f);
                    return;
                }
            }

            var dir = StageDirector.Current;
            // A live portal within 30 units is filmed once per stage, since the stage number is
            // part of the key.
            if (dir != null && dir.portal != null && dir.portal.IsActive &&
                Vector3.Distance(dir.portal.transform.position, at) < 30f &&
                Once("portal" + lastStage)) { StartClip("portal", clean: true, min: 10f, max: 10f, holds: null, tail: 1f); return; }

            // Packs start showing when the run reaches the mark for the next pack clip: after one
            // pack clip, the second mark.
            if (!BotInput.ShowPacks && packClips < packMarks.Length && t >= packMarks[packClips]) BotInput.ShowPacks = true;

            // --- Action: early in a run, wait for a bigger crowd before filming ---
            if (t >= nextActionAt && clipsThisRun < cfg.RecordClips - 3)
            {
                // Early in a fresh run (first 120 s) 9 nearby enemies are enough; later it takes
                // 18.
                int need = (t - runClipStart < 120f && run.StartMinute <= 0f) ? 9 : 18;
                // Filmed anyway once ActionPatience seconds have passed past the due time.
                if (brain.EnemiesNear >= need || t >= nextActionAt + ActionPatience)
                {
                    actionClips++;
                    // The next action clip is due ClipGap seconds later. Action clips stop once
                    // fewer than three clip slots remain: with 12 allowed, after 9.
                    nextActionAt = t + cfg.ClipGap;
                    // Action clips alternate, the first clean and the second with the HUD.
                    StartClip("action", clean: actionClips % 2 == 1, min: 8f, max: 8f, tail: 1f);
                }
            }
        }

        static bool Moment() => BuildMoments.Instance != null && BuildMoments.Instance.Playing;

        /// <summary>The configured camera for ordinary clips, if one was asked for.</summary>
        SceneCamera AutoCamera()
        {
            // With no camera mode configured the game's own camera films ordinary clips.
            return string.IsNullOrEmpty(cfg.CamMode)
                ? null
                : new SceneCamera { mode = cfg.CamMode, distance = 12f, height = 4.5f, fov = 50f, toDistance = 18f, toHeight = 10f, seconds = 8f, orbit = 12f };
        }

        /// <summary>
        /// True the first time a key is used in this run, false after.
        /// </summary>
        bool Once(string key) => filmedOnce.Add(key);

        void StartClip(string tag, bool clean, float min, float max, System.Func<bool> holds = null, float tail = 1f, bool holdCards = true)
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;

            // Folder names read like "007_hero_boss_2m05s" for clip 7, filmed at 125 s.
            var c = new Clip
            {
                Seq = ++clipSeq, Tag = tag, Hero = run.CharacterId, Clean = clean,
                StartT = gm.RunTime, MinSeconds = min, MaxSeconds = max, Holds = holds, Tail = tail,
                KillsAtStart = gm.Kills, Level = player.Experience.Level, Stage = lastStage,
                Dir = Path.Combine(report.Dir, "clips", $"{clipSeq:000}_{run.CharacterId}_{tag}_{Mmss(gm.RunTime).Replace(":", "m")}s")
            };
            // The folder is created before any frame is queued for it.
            Directory.CreateDirectory(c.Dir);

            clipsThisRun++;
            clip = c;

            // Capture at a fixed step for the clip's frame rate.
            Time.captureDeltaTime = 1f / cfg.RecordFps;
            // With the capture step fixed at 1/RecordFps, each rendered frame advances exactly one
            // film frame of game time, however long it took to render, so the footage plays at
            // true speed.
            Application.targetFrameRate = cfg.RecordFps;

            // Play is filmed at real speed.
            bool inPlay = gm.State == GameState.Playing && !Moment();
            // Open play is filmed at real speed; screens and build moments keep their own time
            // scale.
            Time.timeScale = inPlay ? 1f : Time.timeScale;

            // Holds the cards on screen while filming, unless the clip says not to.
            GameManager.HoldChoices = holdCards;

            // Sound is recorded only when asked for.
            if (cfg.RecordAudio) StartClipAudio(c);

            // A named scene decides how its own film is made.
            var shot = sceneCamera ?? AutoCamera();
            // A scene's camera overrides the configured one; the scene yaw is passed only during
            // scene takes.
            if (shot != null && player != null)
            {
                director = BotDirectorCamera.Attach(shot, player.transform, scene == null ? (float?)null : sceneYaw);
            }

            Debug.Log($"[Bot] Filming clip {c.Seq} \"{tag}\" ({(clean ? "clean" : "HUD")}) at {Mmss(gm.RunTime)}, {run.Character} level {c.Level}");
            // Frame capture runs as its own coroutine until this clip is no longer the current
            // one.
            StartCoroutine(ClipFrames(c));
        }

        void UpdateClip(GameManager gm)
        {
            var c = clip;
            // The clip's length in film seconds: 240 frames at 30 fps is 8 s.
            float encoded = c.Frames / (float)cfg.RecordFps;
            // Any of these screens or a build moment counts as the moment still going on.
            bool onStart = gm.State == GameState.LevelUp || gm.State == GameState.Jackpot || gm.State == GameState.Shopping || Moment();
            if (onStart) c.ScreenSeen = true;

            // Quiet resets while a screen shows, or while Holds is true. With no Holds, quiet
            // starts only after a screen was seen, so a clip that never sees one runs to its
            // maximum.
            if (onStart || (c.Holds != null ? c.Holds() : !c.ScreenSeen))
                c.QuietFor = 0f;
            else
                c.QuietFor += 1f / cfg.RecordFps;

            c.PeakEnemies = Mathf.Max(c.PeakEnemies, EnemyRegistry.All.Count);

            // A clip that showed a screen may run beyond its ordinary length, but never
            // more than 30 seconds beyond it.
            float limit = c.ScreenSeen ? c.MaxSeconds + 30f : c.MaxSeconds;

            // A pack clip with minimum 4, maximum 30 and tail 1.2 ends after 4 s filmed plus 1.2 s
            // of quiet, or at 30 s (60 if a screen was seen).
            if (encoded >= limit || (encoded >= c.MinSeconds && c.QuietFor >= c.Tail))
            {
                EndClip(encoded >= limit ? "length" : "done");
                return;
            }
            // The HUD is hidden only for clean clips and only in open play, so screens stay
            // visible.
            HideHud(c.Clean && gm.State == GameState.Playing);
        }

        void EndClip(string why)
        {
            var c = clip;
            // Safe to call with no clip open.
            if (c == null) return;
            // Clearing clip first makes ClipFrames stop at its next check.
            clip = null;

            // Real-speed capture ends: the rest of the run may race again.
            Time.captureDeltaTime = 0f;
            // Game time returns to the normal step and the frame cap is lifted, so the run can
            // race again.
            Application.targetFrameRate = -1;
            GameManager.HoldChoices = false;
            // The mean real frame time, compared with the film rate: 91 frames whose gaps sum to
            // 4.5 s gives 50 ms against 33.3 ms at 30 fps.
            if (c.Frames > 1)
            {
                float realMs = (float)(c.UnscaledSum / (c.Frames - 1) * 1000.0);
                c.Note = $"real {realMs:0.0} ms/frame (true speed {1000f / cfg.RecordFps:0.0}); " + c.Note;
            }
            HideHud(false);

            if (director != null) { director.Detach(); director = null; }
            // Showing packs was only for the pack clip.
            if (c.Tag == "pack") BotInput.ShowPacks = false;
            // Closes the sound file before the row is written, so the audio column is final.
            StopClipAudio(c);

            // Back to silence between clips.
            AudioListener.volume = 0f;

            var gm = GameManager.Instance;
            // The row's columns match the header written by BeginRecording.
            string row = string.Join(",",
                Path.GetFileName(c.Dir), c.Hero, run != null ? run.Id : 0, c.Tag, c.Clean ? 1 : 0,
                F(c.StartT), F(c.Frames / (float)cfg.RecordFps), c.Frames, cfg.RecordFps,
                c.Level, gm != null ? gm.Kills - c.KillsAtStart : 0, c.PeakEnemies, c.Stage,
                c.AudioFrames > 0 ? 1 : 0, why, "\"" + c.Note.Replace("\"", "'") + "\"");
            // A failure to write the row is only logged, so filming goes on.
            try { File.AppendAllText(ClipsCsv, row + "\n"); } catch (System.Exception e) { Debug.Log("[Bot] clips.csv: " + e.Message); }

            Debug.Log($"[Bot] Clip {c.Seq} \"{c.Tag}\" done: {c.Frames} frames ({why}){(c.Note.Length > 0 ? ", " + c.Note : "")}");
        }

        /// <summary>
        /// Invariant culture keeps decimal points in the csv whatever the system locale.
        /// </summary>
        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Capture one frame at the end of every rendered frame while the clip lasts.</summary>
        IEnumerator ClipFrames(Clip c)
        {
            var end = new WaitForEndOfFrame();
            yield return null; // let the fresh capture timing apply
            // Each end of frame adds one frame, until EndClip replaces the current clip.
            while (clip == c)
            {
                yield return end;
                // The clip may have ended during the frame.
                if (clip != c) yield break;
                CaptureFrame(c);
            }
        }

        /// <summary>
        /// Read the screen back, then save it as a JPG (and now and then a PNG still) on
        /// a worker thread. The readback is left out of the frame timing.
        /// </summary>
        void CaptureFrame(Clip c)
        {
            Texture2D tex = null;
            // A failed readback skips this frame and records the message for StopRecording.
            try { tex = ScreenCapture.CaptureScreenshotAsTexture(); }
            catch (System.Exception e) { encodeError = e.Message; }
            if (tex == null) return;
            int w = tex.width, h = tex.height;
            var fmt = tex.graphicsFormat;
            // A view of the texture's bytes, copied into a pooled buffer before the texture is
            // destroyed.
            NativeArray<byte> data = tex.GetRawTextureData<byte>();

            byte[] raw = RentFrame(data.Length);
            data.CopyTo(raw);
            Object.Destroy(tex);

            // The frame number is taken and the count advanced before encoding.
            int frameNo = c.Frames++;
            // The first frame has no gap before it, so only later frames add to the timing sum.
            if (frameNo > 0) c.UnscaledSum += Time.unscaledDeltaTime;
            // The resolution is noted only if it is not 1920x1080, checked on the second frame.
            if (frameNo == 1 && (w != 1920 || h != 1080)) c.Note = $"{w}x{h}";

            string frame = Path.Combine(c.Dir, $"f{frameNo:00000}.jpg");
            // A PNG still on frames 60, 180, 300 and so on.
            string still = frameNo % StillEvery == 60 ? Path.Combine(c.Dir, $"still_{frameNo:00000}.png") : null;
            // The quality is copied to a local for the worker thread.
            int quality = cfg.RecordQuality;

            while (Volatile.Read(ref encoding) >= 16) Thread.Sleep(1);
            // Counted before the work is queued, so StopRecording can never see zero while a frame
            // is still pending.
            Interlocked.Increment(ref encoding);
            // Encoding and writing happen off the main thread; the buffer goes back to the pool
            // and the count drops whether or not the encode succeeded.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    File.WriteAllBytes(frame, ImageConversion.EncodeArrayToJPG(raw, fmt, (uint)w, (uint)h, 0, quality));
                    if (still != null) File.WriteAllBytes(still, ImageConversion.EncodeArrayToPNG(raw, fmt, (uint)w, (uint)h, 0));
                }
                catch (System.Exception e) { encodeError = e.Message; }
                finally { ReturnFrame(raw); Interlocked.Decrement(ref encoding); }
            });

            // The readback stalled this frame, so its time is left out of the frame measurements.
            skipNextFrameTiming = true;
            // Sound is captured once per filmed frame, keeping it in step with the pictures.
            if (c.Wav != null) CaptureAudio(c);
        }

        byte[] RentFrame(int length)
        {
            lock (framePool)
            {
                // Buffers of another size are dropped while searching, so a change of resolution
                // empties the old pool.
                while (framePool.Count > 0) { var b0 = framePool.Pop(); if (b0.Length == length) return b0; }
            }
            return new byte[length];
        }

        /// <summary>
        /// At most 24 buffers are kept; extras are left for the garbage collector.
        /// </summary>
        void ReturnFrame(byte[] b) { lock (framePool) { if (framePool.Count < 24) framePool.Push(b); } }

        // ------------------------------------------------------------------
        // Clean frames: nothing of a HUD in them
        // ------------------------------------------------------------------

        readonly List<Behaviour> hiddenHud = new List<Behaviour>();
        bool hudHidden;
        int savedMinimapMode;

        void HideHud(bool hide)
        {
            // Hiding twice or showing twice does nothing.
            if (hide == hudHidden) return;
            hudHidden = hide;

            if (hide)
            {
                hiddenHud.Clear();
                // Each HUD, equipment HUD and torch HUD in the scene is collected.
                foreach (var hud in Object.FindObjectsByType<HUD>(FindObjectsSortMode.None)) hiddenHud.Add(hud);
                foreach (var hud in Object.FindObjectsByType<EquipmentHUD>(FindObjectsSortMode.None)) hiddenHud.Add(hud);
                foreach (var torch in Object.FindObjectsByType<TorchHud>(FindObjectsSortMode.None)) hiddenHud.Add(torch);

                foreach (var c in hiddenHud)
                {
                    // Only enabled components are switched off.
                    if (c.enabled) c.enabled = false;
                }
                savedMinimapMode = GameSettings.MinimapMode;
                // The minimap is put in mode 2 for clean shots, and its previous mode is saved.
                GameSettings.MinimapMode = 2;
            }
            else
            {
                foreach (var c in hiddenHud)
                {
                    // Components destroyed since hiding are skipped.
                    if (c != null) c.enabled = true;
                }
                hiddenHud.Clear();
                // The minimap goes back to the mode saved when hiding.
                GameSettings.MinimapMode = savedMinimapMode;
            }
        }

        // ------------------------------------------------------------------
        // Audio
        //
        // AudioRenderer renders the mixer in step with the frame capture, into
        // a 16-bit WAV file in the clip's folder.
        // ------------------------------------------------------------------

        int audioChannels;

        /// <summary>
        /// AudioRenderer.Start may return false or throw; either way the clip is filmed without
        /// sound, with a note if it threw.
        /// </summary>
        void StartClipAudio(Clip c)
        {
            bool started;
            try { started = AudioRenderer.Start(); }
            catch (System.Exception e)
            {
                started = false;
                c.Note += " no sound: " + e.Message;
            }
            if (!started) return;

            // Channel count from the output speaker mode; the wav header uses it.
            audioChannels = SpeakerChannels(AudioSettings.speakerMode);
            // Turns the listener up to the gain for the master volume, so the clip's sound is
            // heard and rendered.
            AudioListener.volume = GameSettings.Gain(GameSettings.MasterVolume);
            c.Wav = new FileStream(Path.Combine(c.Dir, "audio.wav"), FileMode.Create, FileAccess.Write);
            // The header is written with a zero length for now and rewritten once the clip ends.
            WriteWavHeader(c.Wav, AudioSettings.outputSampleRate, audioChannels, 0);
        }

        void CaptureAudio(Clip c)
        {
            // The number of sample frames the mixer rendered for this capture frame; none means
            // nothing is written.
            int frames = AudioRenderer.GetSampleCountForCaptureFrame();
            if (frames <= 0) return;

            // Interleaved samples, one per channel per frame, freed in the finally below.
            var buffer = new NativeArray<float>(frames * audioChannels, Allocator.Temp, NativeArrayOptions.ClearMemory);
            try
            {
                // A failed render writes nothing for this frame.
                if (!AudioRenderer.Render(buffer)) return;

                var bytes = new byte[buffer.Length * 2];
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Floats are clamped to -1..1 and scaled to 16 bits, low byte first: 0.5
                    // becomes 16384.
                    short s = (short)Mathf.RoundToInt(Mathf.Clamp(buffer[i], -1f, 1f) * 32767f);
                    bytes[2 * i] = (byte)s;
                    bytes[2 * i + 1] = (byte)(s >> 8);
                }
                c.Wav.Write(bytes, 0, bytes.Length);
                // Counted in frames, not samples, for the header's length.
                c.AudioFrames += frames;
            }
            finally
            {
                buffer.Dispose();
            }
        }

        void StopClipAudio(Clip c)
        {
            if (c.Wav == null) return;

            // A failure to stop the renderer is noted, but the file is still closed.
            try { AudioRenderer.Stop(); }
            catch (System.Exception e) { c.Note += " audio stop: " + e.Message; }

            try
            {
                // Rewrite the header now that the length is known.
                c.Wav.Seek(0, SeekOrigin.Begin);
                // The data length is frames times channels times 2 bytes: one second of 48 kHz
                // stereo is 192000 bytes.
                WriteWavHeader(c.Wav, AudioSettings.outputSampleRate, audioChannels, c.AudioFrames * audioChannels * 2L);
                c.Wav.Dispose();
            }
            catch (System.Exception e) { c.Note += " wav: " + e.Message; }
            // Cleared so a second call does nothing.
            c.Wav = null;
        }

        /// <summary>The channel count of a speaker mode.</summary>
        static int SpeakerChannels(AudioSpeakerMode mode)
        {
            // Speaker modes not listed here are treated as stereo.
            switch (mode)
            {
                case AudioSpeakerMode.Mono: return 1;
                case AudioSpeakerMode.Quad: return 4;
                case AudioSpeakerMode.Surround: return 5;
                case AudioSpeakerMode.Mode5point1: return 6;
                case AudioSpeakerMode.Mode7point1: return 8;
                default: return 2;
            }
        }

        static void WriteWavHeader(Stream s, int rate, int channels, long dataBytes)
        {
            // The writer is not disposed, because disposing a BinaryWriter would close the clip's
            // stream.
            var w = new BinaryWriter(s);
            w.Write(new[] { 'R', 'I', 'F', 'F' });
            // The RIFF size is the 44-byte header minus its first 8 bytes, plus the data: 36 +
            // data.
            w.Write((int)(36 + dataBytes));
            w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
            // A format chunk of 16 bytes, PCM, with the channel count and sample rate.
            w.Write(16);
            w.Write((short)1);                  // PCM
            w.Write((short)channels);
            w.Write(rate);
            // Bytes per second: 48000 Hz stereo at 2 bytes per sample is 192000.
            w.Write(rate * channels * 2);
            // Bytes per sample frame: 2 per channel.
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(new[] { 'd', 'a', 't', 'a' });
            // The data chunk's length, zero until StopClipAudio rewrites it.
            w.Write((int)dataBytes);
            w.Flush();
        }

        // ---------------------------------------------------------------------
        // Scenes: a staged, scripted take filmed as one clip
        // ---------------------------------------------------------------------

        BotScene scene;
        /// <summary>
        /// A scene's camera for its clip; used by StartClip instead of the configured one.
        /// </summary>
        SceneCamera sceneCamera;
        /// <summary>
        /// The scene's slow-motion time scale; zero means none.
        /// </summary>
        float sceneTimeScale;
        /// <summary>
        /// Negative during the warm-up, counting up to zero in game time; during filming it is the
        /// film time in seconds.
        /// </summary>
        float takeClock;
        /// <summary>
        /// True once the warm-up is over and the clip is rolling.
        /// </summary>
        bool filming;
        /// <summary>
        /// The facing the scene was staged with; cues turn their directions by it.
        /// </summary>
        float sceneYaw;
        /// <summary>
        /// The world direction a move cue pushes in, until moveUntil.
        /// </summary>
        Vector3 moveWorld;
        /// <summary>
        /// Set by an ability cue for this tick only.
        /// </summary>
        bool cueAbility;
        /// <summary>
        /// Take-clock times at which the slow motion and the move end.
        /// </summary>
        float slowUntil = -1f;
        float moveUntil = -1f;
        /// <summary>
        /// The player's brightness, saved before a scene changes it; negative means not saved.
        /// </summary>
        float savedBrightness = -1f;

        /// <summary>
        /// Cues already fired in this take; each fires once.
        /// </summary>
        readonly HashSet<SceneCue> fired = new HashSet<SceneCue>();

        List<PlanItem> ScenePlan()
        {
            var plan = new List<PlanItem>();
            foreach (var s in cfg.Scenes)
            {
                // A scene whose hero cannot be found is skipped with a warning.
                var hero = FindHero(s.hero);
                if (hero == null)
                {
                    Debug.LogWarning($"[Bot] Scene {s.name}: no hero \"{s.hero}\".");
                    continue;
                }
                // At least one take; each take uses a seed 7919 further on.
                for (int take = 0; take < Mathf.Max(1, s.takes); take++)
                {
                    plan.Add(new PlanItem { Character = hero, Seed = s.seed + take * 7919, Policy = "ace", Style = cfg.Style, Scene = s, Take = take + 1 });
                }
            }
            return plan;
        }

        /// <summary>A hero by its 1-based roster number, its id or its name.</summary>
        static CharacterDefinition FindHero(string token)
        {
            // Hero tokens ignore case, spaces and underscores: " 3 " picks the third hero, and
            // "Some Hero" matches a hero named "Some hero".
            token = (token ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "");
            if (int.TryParse(token, out int n) && n >= 1 && n <= CharacterRoster.All.Length) return CharacterRoster.All[n - 1];
            foreach (var c in CharacterRoster.All)
            {
                if (c.Id.ToLowerInvariant() == token || c.Name.ToLowerInvariant().Replace(" ", "") == token) return c;
            }
            return null;
        }

        IEnumerator SceneTake(PlanItem item)
        {
            var s = item.Scene;
            // Resets everything a previous take left behind.
            scene = s;
            fired.Clear();
            filming = false;
            sceneTimeScale = 0f;
            slowUntil = moveUntil = -1f;
            takeClock = float.NegativeInfinity;

            yield return Frames(5);
            var player = Player.Instance;
            var gm = GameManager.Instance;
            if (player == null || gm == null) yield break;

            // Places and builds the hero before the warm-up starts.
            Stage(s, player, gm);
            Debug.Log($"[Bot] Scene {s.name}, take {item.Take}: staged at {Mmss(gm.RunTime)}, level {player.Experience.Level}, {player.Position}");

            // Warm-up: the take clock counts up to zero before filming starts.
            takeClock = -Mathf.Max(0f, s.warmup);
            // The warm-up is given at most 120 real seconds.
            float realEnd = Time.realtimeSinceStartup + 120f;
            while (takeClock < 0f && runResult == null && Time.realtimeSinceStartup < realEnd) yield return null;
            // A run that ended in the warm-up films nothing.
            if (runResult != null) yield break;

            sceneCamera = s.camera;
            takeClock = 0f;
            filming = true;
            // A scene clip's minimum and maximum are both its length, so it runs exactly that long
            // unless a screen extends it. The HUD shows only if the scene asks for it.
            StartClip($"{Slug(s.name)}_t{item.Take}", !s.hud, s.length, s.length);

            // Filming gets at most 600 real seconds.
            realEnd = Time.realtimeSinceStartup + 600f;
            while (clip != null && runResult == null && Time.realtimeSinceStartup < realEnd) yield return null;
            // A clip still open at the cap is closed here.
            if (clip != null) EndClip("take over");
        }

        void EndScene()
        {
            scene = null;
            sceneCamera = null;
            sceneTimeScale = 0f;
            filming = false;
            BotInput.ShowPacks = false;
            // Brightness is restored only if a scene changed it.
            if (savedBrightness >= 0f)
            {
                GameSettings.Brightness = savedBrightness;
                SettingsRuntime.Sync();
            }
        }

        static string Slug(string s)
        {
            var sb = new StringBuilder();
            // Every character that is not a letter or digit becomes a dash: "Boss Fight!" becomes
            // "boss-fight-".
            foreach (char ch in s.ToLowerInvariant()) sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
            return sb.ToString();
        }

        /// <summary>Set the scene up: place the player, set the clock, level and build.</summary>
        void Stage(BotScene s, Player player, GameManager gm)
        {
            Vector3? at = null;
            // An explicit position wins over a named zone; with neither, the player stays where it
            // is.
            if (s.usePos)
            {
                at = s.Pos;
            }
            else if (!string.IsNullOrEmpty(s.zone))
            {
                var dir = StageDirector.Current;
                if (dir != null)
                {
                    // Looks the zone up by exact name first, then by part of its name.
                    int zone = FindZone(dir, s.zone);
                    if (zone < 0)
                    {
                        var names = new List<string>();
                        foreach (var z in dir.zones) names.Add(z.name);
                        Debug.LogWarning($"[Bot] Scene {s.name}: no zone \"{s.zone}\". Zones: {string.Join(", ", names)}");
                    }
                    else
                    {
                        // A walled zone has its gates opened, unless the stage is set to keep
                        // them.
                        if (dir is OpenStageDirector open && open.walledZones != null
                            && System.Array.IndexOf(open.walledZones, zone) >= 0 && !open.KeepOpen)
                        {
                            open.OpenGates();
                        }
                        at = dir.zones[zone].checkpoint;
                    }
                }
            }

            // A negative yaw keeps the player's current facing.
            float yaw = s.yaw >= 0f ? s.yaw : player.transform.eulerAngles.y;
            if (at.HasValue)
            {
                // The player is dropped two units above the point and the checkpoint moved there,
                // so a respawn returns to the scene's spot.
                player.Controller.Teleport(at.Value + Vector3.up * 2f, yaw);
                player.Controller.SetCheckpoint(at.Value);
            }
            sceneYaw = yaw;
            // The camera is snapped behind the player so the first filmed frame is not a swing.
            if (Camera.main != null && Camera.main.TryGetComponent(out ThirdPersonCamera cam)) cam.SnapBehindTarget();

            // The clock and the level only move forward; a scene asking for less leaves them as
            // they are.
            if (s.clock > gm.RunTime) gm.AddRunTime(s.clock - gm.RunTime);
            if (s.level > player.Experience.Level) player.Experience.SetLevel(s.level);

            var kit = player.Kit;
            if (kit != null)
            {
                while (kit.AbilityLevel < s.abilityLevel && !kit.AbilityMaxed) kit.LevelUpAbility();
                // Each perk name adds one rank; empty entries are skipped.
                foreach (string perk in s.perks)
                {
                    if (!string.IsNullOrEmpty(perk)) kit.AddRank(perk);
                }
            }

            foreach (var w in s.weapons)
            {
                var type = WeaponType(w.name);
                if (type == null)
                {
                    Debug.LogWarning($"[Bot] Scene {s.name}: no weapon \"{w.name}\".");
                    continue;
                }
                // An owned weapon is reused; otherwise it is added, then levelled up to the asked
                // level or its maximum.
                var weapon = player.Weapons.Get(type) ?? player.Weapons.Add(type);
                while (weapon != null && weapon.Level < w.level && !weapon.IsMaxLevel) weapon.LevelUp();
            }

            // Invulnerable if the scene or the whole session asks for it.
            player.Health.Invulnerable = s.god || cfg.God;

            if (s.brightness > 0f)
            {
                // The player's own brightness is saved only before the first change.
                if (savedBrightness < 0f) savedBrightness = GameSettings.Brightness;
                GameSettings.Brightness = s.brightness;
                SettingsRuntime.Sync();
            }
        }

        /// <summary>A zone by exact name, else by part of its name (ignoring case).</summary>
        static int FindZone(StageDirector dir, string name)
        {
            // Matching ignores case and surrounding spaces; a zone name containing the text
            // matches if none is exact, e.g. "gate" matches "NORTH GATE".
            string want = name.Trim().ToUpperInvariant();
            for (int i = 0; i < dir.zones.Count; i++)
            {
                if ((dir.zones[i].name ?? "").ToUpperInvariant() == want) return i;
            }
            for (int i = 0; i < dir.zones.Count; i++)
            {
                if ((dir.zones[i].name ?? "").ToUpperInvariant().Contains(want)) return i;
            }
            return -1;
        }

        static System.Type WeaponType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A weapon matches by its display name or its type name, ignoring case.
            foreach (var entry in WeaponCatalog.All)
            {
                if (string.Equals(entry.Name, name, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Type.Name, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Type;
                }
            }
            return null;
        }

        void SceneTick()
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            // Needs a live run, manager and player.
            if (gm == null || player == null || run == null) return;

            if (filming)
            {
                // During filming the take clock follows the frames captured, so cues land on exact
                // film times.
                if (clip != null) takeClock = clip.Frames / (float)cfg.RecordFps;
            }
            else if (gm.State == GameState.Playing)
            {
                // During the warm-up the take clock advances in game time, only in Playing, and
                // stops at zero.
                takeClock = Mathf.Min(0f, takeClock + Time.deltaTime);
            }

            // Cleared every tick, so an ability cue presses for a single frame.
            cueAbility = false;
            foreach (var cue in scene.cues)
            {
                // Negative cues fire during the warm-up as the clock passes them: with a 5 s
                // warm-up, a cue at -2 fires 3 s in.
                if (fired.Contains(cue) || takeClock < cue.at) continue;
                // Cues at or after zero wait for the filming to start.
                if (cue.at >= 0f && !filming) continue;
                fired.Add(cue);
                Fire(cue, player, gm);
            }

            // A move cue keeps pushing until its end time.
            if (takeClock < moveUntil) BotInput.Move = ToInput(moveWorld);

            // With no cue pressing it, the ability is held off unless the scene lets the bot use
            // it.
            if (cueAbility) BotInput.AbilityPressed = true;
            else if (!scene.botAbility) BotInput.AbilityPressed = false;

            // Slow motion ends when the take clock reaches its end time.
            if (sceneTimeScale > 0f && takeClock >= slowUntil) sceneTimeScale = 0f;
        }

        void Fire(SceneCue cue, Player player, GameManager gm)
        {
            Debug.Log($"[Bot] Scene cue {cue.action} at {takeClock:0.00}");
            switch (cue.action)
            {
                case "ability":
                    cueAbility = true;
                    break;
                case "jump":
                    BotInput.JumpPressed = true;
                    break;
                case "move":
                {
                    // A move direction missing or short defaults to straight ahead, (0, 1), turned
                    // by the scene's yaw.
                    float x = cue.dir != null && cue.dir.Length > 0 ? cue.dir[0] : 0f;
                    float z = cue.dir != null && cue.dir.Length > 1 ? cue.dir[1] : 1f;
                    moveWorld = Quaternion.Euler(0f, sceneYaw, 0f) * new Vector3(x, 0f, z);
                    moveUntil = takeClock + cue.len;
                    break;
                }
                case "slowmo":
                    // Slow motion is clamped between 0.05 and 1.
                    sceneTimeScale = Mathf.Clamp(cue.value, 0.05f, 1f);
                    slowUntil = takeClock + cue.len;
                    break;
                case "spawn":
                    SpawnCrowd(player, cue);
                    break;
                case "clear":
                    EnemySpawner.DespawnAll();
                    break;
                case "dragon":
                    // The value is passed as a yes/no, true when above 0.5.
                    DragonEvent.Summon(cue.value > 0.5f);
                    break;
                case "boss":
                {
                    var spawner = FindSpawner();
                    // No second boss while one is alive.
                    if (spawner == null || (gm.Boss != null && gm.Boss.IsAlive)) break;
                    gm.BossSpawned = true;
                    // The boss appears 14 units ahead of the player along the scene's facing, on
                    // the ground there.
                    gm.Boss = spawner.SpawnBossAt(Ground(player, player.Position + Quaternion.Euler(0f, sceneYaw, 0f) * Vector3.forward * 14f));
                    break;
                }
                case "levelup":
                    DealFeatured(player, gm);
                    break;
                default:
                    Debug.LogWarning($"[Bot] Scene {scene.name}: unknown cue \"{cue.action}\".");
                    break;
            }
        }

        /// <summary>A world direction as move input relative to the camera.</summary>
        static Vector2 ToInput(Vector3 world)
        {
            // A near-zero direction means no input.
            if (world.sqrMagnitude < 0.0001f) return Vector2.zero;
            world.y = 0f;
            world.Normalize();
            if (Camera.main != null && Camera.main.TryGetComponent(out ThirdPersonCamera cam))
            {
                // Projects the world direction onto the camera's flat right and forward axes, the
                // axes move input is read in.
                return new Vector2(Vector3.Dot(world, cam.FlatRight), Vector3.Dot(world, cam.FlatForward));
            }
            return new Vector2(world.x, world.z);
        }

        void SpawnCrowd(Player player, SceneCue cue)
        {
            var spawner = FindSpawner();
            // Nothing to spawn without a spawner and enemy types.
            if (spawner == null || spawner.enemyTypes.Count == 0) return;

            var gm = GameManager.Instance;
            var pool = new List<EnemyDefinition>();
            foreach (var def in spawner.enemyTypes)
            {
                // Only types already unlocked by the run clock and with a spawn weight; if none
                // qualify, the first type is used.
                if (def.unlockTime <= gm.RunTime && def.spawnWeight > 0f) pool.Add(def);
            }
            if (pool.Count == 0) pool.Add(spawner.enemyTypes[0]);

            // Seeded from the run's seed and the cues fired so far, so a take's crowd is the same
            // each time it is filmed.
            var rng = new System.Random(run.Seed + fired.Count);
            for (int i = 0; i < cue.count; i++)
            {
                // A crowd ahead spreads 60° either side of the scene's facing; otherwise any
                // direction.
                float angle = cue.ahead ? sceneYaw + (float)(rng.NextDouble() * 120.0 - 60.0) : (float)(rng.NextDouble() * 360.0);
                // Distance between 0.75 and 1.25 times the radius: radius 10 gives 7.5 to 12.5.
                float dist = cue.radius * (0.75f + 0.5f * (float)rng.NextDouble());
                var p = player.Position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist;
                spawner.Spawn(pool[rng.Next(pool.Count)], Ground(player, p), false, false);
            }
        }

        static Vector3 Ground(Player player, Vector3 p)
        {
            // Looks for ground near one unit below the player; if the point is out of bounds or
            // has none, uses the player's own spot at that height.
            float floor = player.Position.y - 1f;
            if (World.InBounds(p, 2f) && World.TryGround(p, floor, out float y)) return new Vector3(p.x, y, p.z);
            return new Vector3(player.Position.x, floor, player.Position.z);
        }

        /// <summary>Deal a level-up hand that holds the scene's featured card, if it has one.</summary>
        void DealFeatured(Player player, GameManager gm)
        {
            // With no featured card, a normal level-up is dealt and shown.
            if (string.IsNullOrEmpty(scene.offer))
            {
                BotInput.ShowPacks = true;
                gm.QueueUpgrade(0f, "LEVEL UP!", false);
                return;
            }

            var hand = new List<UpgradeOption>();
            UpgradeOption featured = null;
            // Up to 300 rolls to find the featured card.
            for (int i = 0; i < 300 && featured == null; i++)
            {
                var o = UpgradeSystem.RollOne(player, 0f, hand);
                if (o != null && Featured(o)) featured = o;
            }

            if (featured == null) Debug.LogWarning($"[Bot] Scene {scene.name}: no \"{scene.offer}\" card could be rolled; dealing a normal hand.");
            else hand.Add(featured);

            // Fill the hand with other cards, the featured one in the middle.
            for (int i = 0; i < 40 && hand.Count < 3; i++)
            {
                var o = UpgradeSystem.RollOne(player, 0f, hand);
                if (o == null) break;
                // The featured card sits in the middle: the first extra is put before it and the
                // second after it, giving [extra, featured, extra].
                if (!Featured(o)) hand.Insert(hand.Count == 1 ? 0 : hand.Count, o);
            }

            // Drop anything already queued, so this hand is the next one shown.
            var pending = typeof(GameManager).GetField("pending", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(gm) as ICollection;
            // Empties the manager's private pending queue by reflection, so this hand is shown
            // next; if the field is missing, nothing is cleared.
            pending?.GetType().GetMethod("Clear")?.Invoke(pending, null);

            BotInput.ShowPacks = true;
            // An empty hand falls back to a normal level-up.
            if (hand.Count > 0) gm.QueueChoices("LEVEL UP!", hand);
            else gm.QueueUpgrade(0f, "LEVEL UP!", false);
        }

        bool Featured(UpgradeOption o)
        {
            // A card is featured when its title contains the scene's offer, ignoring case.
            return scene != null && !string.IsNullOrEmpty(scene.offer) && o.Title != null
                && o.Title.IndexOf(scene.offer, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        int ScenePick(List<UpgradeOption> choices)
        {
            // Outside a scene there is no preferred card; -1 leaves the pick to the brain.
            if (scene == null) return -1;
            for (int i = 0; i < choices.Count; i++)
            {
                if (Featured(choices[i])) return i;
            }
            return -1;
        }

        // ---------------------------------------------------------------------
        // Brains and training
        // ---------------------------------------------------------------------

        BotTrainer trainer;
        /// <summary>
        /// The hero of the last training run; the same hero next time restarts in place instead of
        /// going through the menu.
        /// </summary>
        CharacterDefinition trainLastHero;

        void LoadBrain(string path)
        {
            try
            {
                // The loaded genome becomes the active brain for the whole session; the note lists
                // up to 12 of its changes from the default.
                BotGenome.Active = BotGenome.Load(path);
                string note = $"Played with the trained brain '{BotGenome.Active.name}' ({path}): {BotGenome.Active.DescribeChanges(new BotGenome(), 12)}.";
                report.Notes.Add(note);
                Debug.Log("[Bot] " + note);
            }
            catch (System.Exception e)
            {
                // A brain that fails to load is reported, and play uses the default weights.
                BotGenome.Active = new BotGenome();
                report.Add("error", "brain", $"Couldn't load the brain {path} ({e.Message}); played with the default weights.");
            }
        }

        IEnumerator TrainSuite()
        {
            // Opens the trainer's saved state; the status is saved straight away.
            trainer = BotTrainer.Open(cfg);
            var s = trainer.S;
            s.status = "starting";
            s.finishedAt = "";
            trainer.Save();
            Debug.Log($"[Train] Island {s.island}: generation {s.generation}, champion '{s.champion.name}', until {trainer.Deadline:HH:mm}. Folder {trainer.Dir}");

            // The first island benchmarks the default and starting brains once.
            if (s.island == 0)
            {
                // The first island benchmarks the default brain once, and the starting brain once
                // if it differs.
                if (!trainer.HasBench("default")) yield return Benchmark("default", new BotGenome());
                if (!s.start.SameAs(new BotGenome()) && !trainer.HasBench("start")) yield return Benchmark("start", s.start);
            }

            while (!trainer.OutOfTime && !trainer.StopRequested)
            {
                // Each generation gets its own report folder, named like "gen-007".
                var g = trainer.NextGeneration();
                NewTrainReport($"gen-{g.Number:000}");
                yield return PlayGeneration(g);
                // The generation's findings are merged into the trainer before the report is
                // flushed.
                trainer.MergeFindings(report);
                report.Flush();

                // Only a generation that played enough maps with every candidate is scored.
                int complete = 0;
                // A map counts as complete when every candidate finished it.
                for (int i = 0; i < g.Items.Count; i++)
                {
                    if (g.Candidates.TrueForAll(c => c.Done[i])) complete++;
                }
                // A generation is scored only with at least max(3, half the maps rounded up)
                // complete maps: 8 maps need 4, 4 maps need 3.
                if (complete >= Mathf.Max(3, (g.Items.Count + 1) / 2)) trainer.Conclude(g);
                else s.log.Add($"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} generation {g.Number} cut short by the deadline after {complete} map(s): not scored");

                trainer.Save();
                // The champion is benchmarked when one is due and there is more time left than the
                // last benchmark took.
                if (trainer.BenchDue(false) && trainer.MinutesLeft > trainer.LastBenchMinutes) yield return Benchmark("champion", s.champion);

                // Past the memory limit the worker stops with exit code 3 for a fresh start, after
                // saving.
                if (MemoryMb() > cfg.TrainRecycleMb && !trainer.OutOfTime)
                {
                    s.status = $"recycling at {MemoryMb():0} MB (the launcher restarts this worker)";
                    s.log.Add($"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} recycled at {MemoryMb():0} MB after generation {s.generation}");
                    trainer.Save();
                    exitCode = 3;
                    yield break;
                }
            }

            // A final benchmark if one is due at the end.
            if (trainer.BenchDue(true)) yield return Benchmark("champion", s.champion);

            s.status = "done";
            s.finishedAt = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            trainer.Save();
            Debug.Log($"[Train] Island {s.island} done: {s.generation} generations, {s.promotions} promotion(s), {s.runs} runs ({s.invalid} invalid).");
        }

        IEnumerator PlayGeneration(BotTrainer.Generation g)
        {
            // Maps are played in order, and every candidate plays a map before the next map
            // starts, so the same hero plays back to back and restarts in place.
            for (int i = 0; i < g.Items.Count; i++)
            {
                for (int c = 0; c < g.Candidates.Count; c++)
                {
                    // Checked before each run; a generation cut short here is judged by its
                    // complete maps.
                    if (trainer.OutOfTime) yield break;

                    var candidate = g.Candidates[c];
                    trainer.S.status = $"generation {g.Number}: map {i + 1}/{g.Items.Count} ({g.Items[i].Hero.Name}), brain {c + 1}/{g.Candidates.Count} ({candidate.Role} {candidate.Genome.name})";
                    BotRun r = null;
                    // The run's record is passed back through the callback, or null if it never
                    // started.
                    yield return TrainRun(g.Items[i], candidate.Genome, g.CapMinutes, x => r = x);
                    trainer.Record(g, c, i, r);
                    trainer.Heartbeat(trainer.S.status);
                    // The trainer state is saved every fifth run.
                    if (g.RunsDone % 5 == 0) trainer.Save();
                }
            }
        }

        IEnumerator Benchmark(string label, BotGenome genome)
        {
            // Each benchmark gets its own report folder, named by label and generation.
            NewTrainReport($"bench-{label}-g{trainer.S.generation:000}");
            var items = trainer.BenchItems();
            var runs = new List<BotRun>();
            var started = System.DateTime.Now;

            for (int i = 0; i < items.Count; i++)
            {
                trainer.S.status = $"benchmark '{label}' ({genome.name}): hero {i + 1}/{items.Count} ({items[i].Hero.Name})";
                if (i % 2 == 0) trainer.Save();
                BotRun r = null;
                // Benchmark runs use their own time cap.
                yield return TrainRun(items[i], genome, cfg.TrainBenchCap, x => r = x);
                runs.Add(r);
                trainer.Heartbeat(trainer.S.status);
            }

            trainer.MergeFindings(report);
            report.Flush();
            // The summary gets every run, null for runs that never started.
            trainer.SummarizeBench(label, genome, items, runs, started);
            trainer.Save();
        }

        IEnumerator TrainRun(BotTrainer.Item item, BotGenome genome, float capMinutes, System.Action<BotRun> done)
        {
            // The genome becomes the active brain for this run only; the next run sets its own.
            BotGenome.Active = genome;
            cfg.MaxRunSeconds = capMinutes * 60f;
            // A run may take 900 real seconds or three quarters of its game-time cap, whichever is
            // more: a 30-minute cap allows 1350 s.
            cfg.MaxRealSecondsPerRun = Mathf.Max(900f, capMinutes * 60f * 0.75f);
            var plan = new PlanItem { Character = item.Hero, Seed = item.Seed, Policy = "ace", Style = "ace" };

            // The same hero again restarts in place; a new hero goes through the menu.
            if (trainLastHero == item.Hero && GameManager.Instance != null)
            {
                // The same hero with a live manager restarts in place.
                yield return Safe(RestartRun(plan), "restart run");
            }
            else
            {
                // A new hero goes back to the menu first, if a run is loaded.
                if (GameManager.Instance != null) yield return Safe(ReturnToMenuAndCheck("before " + item.Hero.Name), "return to menu");
                yield return Safe(StartRunViaMenu(item.Hero, item.Seed), "start run");
            }
            // Remembered before the start is checked, so the next run knows which hero was tried.
            trainLastHero = item.Hero;

            if (Player.Instance == null || GameManager.Instance == null)
            {
                report.Add("error", "ui-flow", $"A training run for {item.Hero.Name} could not be started.");
                // A failed start forgets the hero, so the next run goes through the menu.
                trainLastHero = null;
                done(null);
                yield break;
            }

            // PlayOneRun adds its run to the report, so a longer list means this run's record is
            // the last one.
            int before = report.Runs.Count;
            yield return Safe(PlayOneRun(plan), "play run");
            report.Flush();
            done(report.Runs.Count > before ? report.Runs[report.Runs.Count - 1] : null);
        }

        void NewTrainReport(string name)
        {
            // Flushes the old report before replacing it.
            report?.Flush();
            // The new report's folder sits inside the island's folder.
            cfg.OutDir = Path.Combine(trainer.IslandDir, name);
            report = new BotReport(cfg);
        }

        // ---------------------------------------------------------------------
        // Soak state
        // ---------------------------------------------------------------------

        bool soakTicking;
        /// <summary>
        /// Frames without a player or manager; more than 180 in a row ends the run as an error.
        /// </summary>
        int noPlayerFrames;
        /// <summary>
        /// Frames on the current level-up screen; the pick happens on the fourth.
        /// </summary>
        int levelUpFrames;
        /// <summary>
        /// Frames paused without the bot asking for it; at 30 it unpauses.
        /// </summary>
        int pausedFrames;
        /// <summary>
        /// Frames in Playing with a stopped clock; more than 300 ends the run as a hang.
        /// </summary>
        int hangFrames;
        /// <summary>
        /// The clock's value on the last frame, for the hang check.
        /// </summary>
        float lastRunTime = -1f;

        /// <summary>
        /// Run ids keep counting across the whole session.
        /// </summary>
        int nextRunId = 1;

        // timing
        float runRealStart;
        /// <summary>
        /// Run time of the next timeline row, every 5 s.
        /// </summary>
        float nextSampleAt;
        /// <summary>
        /// Run time of the next periodic screenshot.
        /// </summary>
        float nextShotAt;

        // window since the last timeline row
        float windowDealt;
        /// <summary>
        /// Damage taken and idle seconds since the last timeline row.
        /// </summary>
        float windowTaken;
        float windowIdle;
        /// <summary>
        /// Run time of the last timeline row; the damage rate is worked out over the span since.
        /// </summary>
        float lastSampleSim;

        // frames
        float winFrameSum;
        float winFrameMax;
        int winFrameN;
        /// <summary>
        /// The worst frame of the run, with its time and enemy count for the hitch warning.
        /// </summary>
        float worstFrameMs;
        float worstFrameAt;
        int worstFrameEnemies;

        // progress tracking
        int lastStage = 1;
        /// <summary>
        /// Zones unlocked as of the last tick; new unlocks since then are logged.
        /// </summary>
        int lastUnlocked;
        /// <summary>
        /// The highest level already given a time in LevelTimes.
        /// </summary>
        int lastLevelSeen = 1;
        /// <summary>
        /// Screenshots taken this run, checked against the per-run cap.
        /// </summary>
        int shotsThisRun;
        /// <summary>
        /// Frames spent on a level-up screen with no cards; at 120 the run ends as a hang.
        /// </summary>
        int pickedWait;
        /// <summary>
        /// Reused list for the nearest-enemy lookup, so each hit does not allocate.
        /// </summary>
        readonly List<Enemy> tmpEnemies = new List<Enemy>();
        /// <summary>
        /// Set after a fall is reported, until the player is back above -10.
        /// </summary>
        bool fallen;
        /// <summary>
        /// Per-stage flags so each boss spawn, death and portal is logged once.
        /// </summary>
        bool bossSpawnSeen;
        bool bossDeadSeen;
        bool portalSeen;
        bool stuckReportedThisRun;
        /// <summary>
        /// Run time the boss spawned, for the fight length and the boss clips.
        /// </summary>
        float bossSpawnT;
        /// <summary>
        /// Run time of the last stuck report; reports come at most every 20 seconds.
        /// </summary>
        float lastStuckReport = -100f;
        /// <summary>
        /// The source the last hit was put down to; a death is blamed on it.
        /// </summary>
        string lastHitBy = "";
        /// <summary>
        /// Memory at the one-minute mark, the baseline for the growth check.
        /// </summary>
        float mem60;

        /// <summary>
        /// The card chosen by key press, until the screen closes or the hand changes.
        /// </summary>
        UpgradeOption pickedOption;
        /// <summary>
        /// The policy of the current run, used by HandleLevelUp.
        /// </summary>
        string currentPolicy;

        /// <summary>
        /// The pace record of the current run, or null when it is not recorded.
        /// </summary>
        PaceRun pace;
        /// <summary>
        /// The next whole minute to sample into the pace record.
        /// </summary>
        int nextPaceMinute;

        /// <summary>
        /// Frames on the shop and jackpot screens, used to time presses.
        /// </summary>
        int shopFrames;
        int jackpotFrames;
        /// <summary>
        /// Real time and unscaled time the jackpot screen first showed.
        /// </summary>
        float jackpotSince;
        float jackpotShownAt;
        /// <summary>
        /// The vendor bought from, until the sale is counted or play resumes.
        /// </summary>
        EquipmentStation shopVisit;

        // ---------------------------------------------------------------------
        // The soak: whole runs, driven by the bot's brain
        // ---------------------------------------------------------------------

        List<PlanItem> BuildPlan()
        {
            // Scenes replace the soak plan entirely.
            if (cfg.Scenes != null) return ScenePlan();

            var plan = new List<PlanItem>();
            int n = 0;
            foreach (var character in cfg.Characters)
            {
                // Plan order is each character, then each run number, then each start minute; the
                // policy cycles by run number. Two characters, two runs and minutes {0, 10} make 8
                // items with seeds base + 0 to 7 times 7919.
                for (int k = 0; k < cfg.RunsPerCharacter; k++)
                {
                    foreach (float minute in cfg.StartMinutes)
                    {
                        plan.Add(new PlanItem
                        {
                            Character = character, Seed = cfg.Seed + n * 7919, Policy = cfg.Policies[k % cfg.Policies.Length],
                            Style = cfg.Style, StartMinute = minute, Lab = cfg.Lab
                        });
                        n++;
                    }
                }
            }
            return plan;
        }

        IEnumerator SoakSuite()
        {
            var plan = BuildPlan();
            flowContext = null;

            // In All mode the flow suite may have left a run loaded, so the soak begins from the
            // menu.
            if (cfg.Mode == BotMode.All && GameManager.Instance != null)
            {
                yield return Safe(ReturnToMenuAndCheck("before soak"), "return to menu");
            }

            for (int i = 0; i < plan.Count; i++)
            {
                var item = plan[i];
                // The same hero as the item before restarts in place, which skips the menu.
                bool sameHero = i > 0 && plan[i - 1].Character == item.Character;

                // A new hero goes through the menu; the same hero restarts in place.
                if (!sameHero)
                {
                    // A new hero goes back to the menu, checking for leaks, before starting
                    // through it.
                    if (i > 0 && GameManager.Instance != null)
                    {
                        yield return Safe(ReturnToMenuAndCheck($"after run {nextRunId - 1}"), "return to menu");
                    }
                    yield return Safe(StartRunViaMenu(item.Character, item.Seed), "start run");
                }
                else
                {
                    yield return Safe(RestartRun(item), "restart run");
                }

                // A run that could not be started is reported and skipped; the plan goes on.
                if (Player.Instance == null || GameManager.Instance == null)
                {
                    report.Add("error", "ui-flow", $"Run {nextRunId} for {item.Character.Name} could not be started.");
                    continue;
                }

                yield return Safe(PlayOneRun(item), "play run");
                // Flushed after every run, so a crash later keeps the findings so far.
                report.Flush();
            }
        }

        IEnumerator RestartRun(PlanItem item)
        {
            // The seed must be on the bootstrap before the new run is built.
            GameBootstrap.Instance.seed = item.Seed;
            var oldGm = GameManager.Instance;
            // The R key only restarts from the game-over screen; otherwise the manager's own
            // restart is called.
            bool viaKey = oldGm != null && oldGm.State == GameState.GameOver;

            if (viaKey) yield return Tap(Key.Restart);
            else if (oldGm != null) oldGm.Restart();

            // Up to 10 real seconds for the restart to begin: a loading screen, or a manager that
            // is not the old one.
            yield return WaitUntil(() => LoadingScreen.Up || (GameManager.Instance != null && GameManager.Instance != oldGm), 10f);
            bool began = waitOk;
            if (began)
            {
                // Then up to 90 real seconds for the new run to be ready.
                yield return WaitUntil(() => GameManager.Instance != null && GameManager.Instance != oldGm && Player.Instance != null && !LoadingScreen.Up, 90f);
            }

            // A restart that began but took too long is a performance warning on top of the flow
            // error below.
            if (began && !waitOk)
            {
                report.Add("warn", "performance", "A restart's load took over 90 s of real time.", "slow-restart", run);
            }

            // The error says which stage failed; the bootstrap restart is the fallback.
            if (!began || !waitOk)
            {
                Expect(false, "ui-flow", !began
                    ? (viaKey ? "Pressing R on the game-over screen did not start a new run." : "Restart did not start a new run.")
                    : "A restart never finished loading.");
                GameBootstrap.Instance.Restart();
                yield return WaitUntil(() => GameManager.Instance != null && GameManager.Instance != oldGm && Player.Instance != null && !LoadingScreen.Up, 15f);
            }

            // A few frames for the new run's objects to start.
            yield return Frames(3);
        }

        IEnumerator PlayOneRun(PlanItem item)
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;

            // Lab runs are measured through the lab record and are not added to the run list.
            run = new BotRun
            {
                Id = nextRunId++, Character = item.Character.Name, Seed = item.Seed,
                Policy = item.Policy, Style = item.Style
            };
            if (!item.Lab) report.Runs.Add(run);
            currentPolicy = item.Policy;

            // A fresh brain per run, seeded from the plan.
            brain = new BotBrain(cfg, item.Seed);
            // Unreachable pickups are fingerprinted on a 10-unit grid: a pickup at (123, 0, -47)
            // becomes "Kind@12,-5", so repeats at one spot fold together.
            brain.PickupGivenUp = (pk, pos) => report.Add("warn", "unreachable-pickup",
                $"The bot circled a {pk.Kind} pickup for 12s and never collected it (at {Pos(pos)}); it may be behind or on top of geometry.",
                $"{pk.Kind}@{Mathf.RoundToInt(pos.x / 10f)},{Mathf.RoundToInt(pos.z / 10f)}",
                run, gm != null ? gm.RunTime : 0f, Pos(pos));

            // Everything a run tracks is reset, so nothing carries over from the run before.
            runResult = null;
            runRealStart = Time.realtimeSinceStartup;
            nextSampleAt = 5f;
            nextShotAt = cfg.ShotInterval;
            lastSampleSim = 0f;
            windowDealt = windowTaken = windowIdle = 0f;
            winFrameSum = winFrameMax = 0f;
            winFrameN = 0;
            worstFrameMs = 0f;
            worstFrameAt = 0f;
            worstFrameEnemies = 0;
            lastStage = 1;
            lastUnlocked = 0;
            lastLevelSeen = 1;
            shotsThisRun = 0;
            fallen = bossSpawnSeen = bossDeadSeen = portalSeen = stuckReportedThisRun = false;
            bossSpawnT = 0f;
            lastStuckReport = -100f;
            mem60 = 0f;
            pickedOption = null;
            levelUpFrames = 0;
            pausedFrames = 0;
            hangFrames = 0;
            noPlayerFrames = 0;
            lastRunTime = -1f;
            lastHitBy = "";
            ResetGateTracking();

            // Memory at the start, kept for the report alongside the end value.
            run.MemStartMb = MemoryMb();
            run.CharacterId = item.Character.Id;
            run.StartMinute = item.StartMinute;
            run.Ace = cfg.Ace;

            // Only a plain ace run from minute zero is recorded into the pace profile.
            pace = cfg.Ace && !cfg.God && !cfg.Attach && !cfg.Train && item.StartMinute <= 0f
                ? new PaceRun
                {
                    character = item.Character.Id,
                    difficulty = Difficulty.Level.ToString(),
                    recorded = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                }
                : null;
            // Pace samples are taken at the end of each game minute, starting with minute 1.
            nextPaceMinute = 1;
            shopFrames = jackpotFrames = 0;
            shopVisit = null;

            // Invulnerability in god mode; the handlers below count damage and kills for this run.
            if (cfg.God) player.Health.Invulnerable = true;
            player.Health.Damaged += OnPlayerDamaged;
            player.Health.DamagedBy += OnPlayerDamagedBy;
            Enemy.Hit += OnEnemyHit;
            Enemy.DamageDealt += OnElementHit;
            Enemy.Killed += OnEnemyKilled;

            // Spawner overrides are applied at the start of each run, and what was applied goes
            // into the run-start event.
            string overrides = ApplySpawnerOverrides();
            report.Event(run, gm.RunTime, "run-start",
                $"{run.Character} seed {run.Seed} policy {run.Policy} style {run.Style} standoff {brain.Standoff:0.0}" +
                (cfg.Attach ? " (took over a run in progress)" : "") +
                (overrides.Length > 0 ? ", spawner what-if " + overrides : ""));
            Debug.Log($"[Bot] Run {run.Id}: {run.Character}, policy {run.Policy}, style {run.Style}, seed {run.Seed}" +
                (item.StartMinute > 0f ? $", fast-forward to {item.StartMinute:0.#} min" : ""));

            // Fast-forward happens before the lab, which checks where it got to.
            if (item.StartMinute > 0f) yield return FastForward(item);
            if (item.Lab) BeginLab(item);

            // From here SoakTick plays the run every frame.
            soakTicking = true;
            // Thirty frames pass before clips are armed and the first screenshot is taken.
            yield return Frames(30);
            BeginRunClips(item);
            Shot("start");

            // A scene ends the run once its take is filmed.
            if (item.Scene != null)
            {
                yield return Safe(SceneTake(item), "scene");
                EndScene();
                EndRun("scene");
            }

            // A lab ends the run once its tests are done.
            if (item.Lab)
            {
                yield return Safe(LabRoutine(), "lab");
                EndLab();
                EndRun("lab");
            }

            while (runResult == null) yield return null;

            // Teardown once the run has a result: clips stop first, then the soak tick, input and
            // event handlers.
            EndRunClips();
            soakTicking = false;
            BotBrain.Release();
            Enemy.Hit -= OnEnemyHit;
            Enemy.DamageDealt -= OnElementHit;
            Enemy.Killed -= OnEnemyKilled;
            // Copies the game's reaction counters into the run's array, as many as the array
            // holds.
            System.Array.Copy(StatusReactions.Counts, run.Reactions, run.Reactions.Length);
            if (player != null)
            {
                player.Health.Damaged -= OnPlayerDamaged;
                player.Health.DamagedBy -= OnPlayerDamagedBy;
            }

            // Frame and memory stats are worked out before the result is stored, and the result is
            // stored before SnapshotEnd, which reads it for the end health.
            FinishRunStats();
            run.Result = runResult;
            SnapshotEnd(run);

            // Runs ending in an error, hang or watchdog are left out of the pace profile.
            if (pace != null && runResult != "error" && runResult != "hang" && runResult != "watchdog")
            {
                pace.result = runResult;
                pace.lastedMinutes = run.SimSeconds / 60f;
                PaceProfile.Record(pace);
                // The note appears only when the run produced at least two pace samples.
                if (pace.samples.Count >= 2)
                {
                    report.Notes.Add($"Run {run.Id} ({run.Character}) was recorded into the pace profile that fast-forward copies ({PaceProfile.FilePath}).");
                }
            }
            pace = null;

            report.Event(run, run.SimSeconds, "run-end", $"{runResult} stage {run.Stage} zone {run.MaxZone} level {run.Level} kills {run.Kills}");
            Debug.Log($"[Bot] Run {run.Id} finished: {runResult} after {run.SimSeconds:0}s sim ({run.RealSeconds:0}s real), stage {run.Stage} zone {run.MaxZone}, level {run.Level}, {run.Kills} kills");

            // A death or victory gets a forced end screenshot after 20 frames, even past the
            // per-run cap.
            if (runResult == "died" || runResult == "victory")
            {
                yield return Frames(20);
                Shot("end-" + runResult, true);
            }

            yield return Frames(3);
            // Clearing run makes the handlers and ticks treat the bot as between runs.
            run = null;
        }

        void EndRun(string result)
        {
            // The first call wins; later reasons are ignored.
            if (runResult == null) runResult = result;
        }

        void OnPlayerDamaged(float dealt)
        {
            // Damage between runs is not counted.
            if (run == null) return;
            run.DamageTaken += dealt;
            windowTaken += dealt;

            // Best guess at the source: a ground hazard whose tick matches, else the nearest enemy.
            string source = "environment";
            var player = Player.Instance;
            if (player != null)
            {
                float max = player.Health.Max;
                // A tick that matches the poison or burn amount for the player's maximum health is
                // put down to that ground.
                if (ElementalGround.PlayerPoisoned && Mathf.Approximately(dealt, ElementalGround.PoisonTick(max)))
                {
                    source = "toxic bog (poison)";
                }
                else if (ElementalGround.PlayerBurning && Mathf.Approximately(dealt, ElementalGround.BurnTick(max)))
                {
                    source = "burning ground";
                }
                else
                {
                    // Otherwise the nearest enemy within 8 units, or "environment" if there is
                    // none.
                    EnemyRegistry.GetNearest(player.Position, 8f, 1, tmpEnemies);
                    if (tmpEnemies.Count > 0) source = tmpEnemies[0].IsBoss ? "BOSS" : tmpEnemies[0].Definition.name;
                }
            }

            // Remembered so OnPlayerDamagedBy can move the hit, and so a death can be blamed on
            // it.
            lastHitBy = source;
            run.DamageByEnemy.TryGetValue(source, out float sofar);
            run.DamageByEnemy[source] = sofar + dealt;
        }

        void OnPlayerDamagedBy(float dealt, Enemy attacker)
        {
            if (run == null) return;
            // Bosses are grouped as "BOSS"; with no attacker the source is guessed from nearby
            // projectiles and zones.
            string source = attacker != null && attacker.Definition != null
                ? (attacker.IsBoss ? "BOSS" : attacker.Definition.name)
                : NoAttackerSource();
            // The guess was right: nothing to move.
            if (source == lastHitBy) return;

            // Move this hit from the guessed source to the real one.
            run.DamageByEnemy.TryGetValue(lastHitBy, out float guessed);
            // Assumes this hit was first put down to the guess. With 25 on a guessed enemy and a
            // real hit of 10 from another, the guess keeps 15 and the other gains 10; a guess left
            // at or under 0.001 is removed.
            if (guessed - dealt > 0.001f) run.DamageByEnemy[lastHitBy] = guessed - dealt;
            else run.DamageByEnemy.Remove(lastHitBy);

            lastHitBy = source;
            run.DamageByEnemy.TryGetValue(source, out float sofar);
            run.DamageByEnemy[source] = sofar + dealt;
        }

        /// <summary>What most likely hurt the player when no enemy is named.</summary>
        internal static string NoAttackerSource()
        {
            var player = Player.Instance;
            if (player == null) return "environment";
            var at = player.Position;

            // A bolt within 3 units (squared distance 9) is blamed first, then an arrow, then a
            // fire zone under the player.
            foreach (var bolt in HostileProjectile.Live)
            {
                if (bolt != null && (bolt.transform.position - at).sqrMagnitude < 9f) return "enemy bolt";
            }
            foreach (var arrow in ArrowProjectile.Live)
            {
                if (arrow != null && (arrow.transform.position - at).sqrMagnitude < 9f) return "arrow";
            }
            foreach (var zone in StatusZone.Active)
            {
                if (zone != null && zone.ZoneKind == StatusZone.Kind.Fire && zone.Contains(at + Vector3.down)) return "fire zone (yours or swamp gas)";
            }
            // Nothing nearby to blame.
            return "hazard, fall or self-damage";
        }

        void OnEnemyHit(Enemy e, float amount)
        {
            if (run == null) return;
            // Counts all damage the run deals, and the window's share for the timeline.
            run.DamageDealt += amount;
            windowDealt += amount;
        }

        void OnElementHit(Enemy e, float amount, Element element, CarrierType carrier)
        {
            if (run == null) return;
            // Indexed by element times 6 plus carrier: element 2 with carrier 1 goes to slot 13.
            run.DamageByElement[(int)element * 6 + (int)carrier] += amount;
        }

        void OnEnemyKilled(Enemy e)
        {
            if (run == null || e == null || e.Definition == null) return;
            // Bosses are counted together as "BOSS".
            string name = e.IsBoss ? "BOSS" : e.Definition.name;
            run.KillsByEnemy.TryGetValue(name, out int kills);
            run.KillsByEnemy[name] = kills + 1;
        }

        void Track(GameManager gm, Player player, float dt)
        {
            float t = gm.RunTime;
            Vector3 pos = player.Position;
            var bootstrap = GameBootstrap.Instance;
            var dir = StageDirector.Current;

            // Stage advanced?
            if (bootstrap != null && bootstrap.Stage != lastStage)
            {
                // A stage change closes the stage just left with its portal mark, and the
                // per-stage tracking starts over.
                report.Event(run, t, "stage-clear", $"stage {lastStage} cleared, now stage {bootstrap.Stage}");
                Shot("stage" + bootstrap.Stage);

                // The portal mark closes the stage just left.
                run.Marks[$"s{lastStage}.portal"] = t;
                lastStage = bootstrap.Stage;
                lastUnlocked = 0;
                bossSpawnSeen = bossDeadSeen = portalSeen = false;
                ResetGateTracking();

                // Going past the configured last stage ends the run: with MaxStages 2, arriving in
                // stage 3 ends it as "stages-cleared".
                if (lastStage > cfg.MaxStages)
                {
                    EndRun("stages-cleared");
                    return;
                }
            }

            // The run's stage is the one being played.
            run.Stage = lastStage;

            // Hubris: note the minute each of its effects first appears.
            var hub = Hubris.Instance;
            // The first time each Hubris effect appears, its run time is marked and logged once.
            if (hub != null)
            {
                if (hub.LocalUntouchedTithe > 0f && !run.Marks.ContainsKey("hubris.untouched"))
                {
                    run.Marks["hubris.untouched"] = t;
                    report.Event(run, t, "hubris-untouched", $"kills pay less: untouched at level {run.Level}");
                }
                if (hub.ChaseWaves > 0 && !run.Marks.ContainsKey("hubris.chase"))
                {
                    run.Marks["hubris.chase"] = t;
                    report.Event(run, t, "hubris-chase", $"first pursuers at level {run.Level}");
                }
            }

            // Zone tracking.
            if (dir != null && dir.zones.Count > 0)
            {
                // Each zone is marked the first time the player stands in it, per stage.
                int zone = dir.ZoneIndexAt(pos);
                string key = $"s{lastStage}.enter.{zone}";
                if (!run.Marks.ContainsKey(key))
                {
                    run.Marks[key] = t;
                    report.Event(run, t, "zone-enter", $"stage {lastStage}: {dir.zones[zone].name}");
                    // A screenshot for each zone entered, except the first zone of stage 1.
                    if (zone > 0 || lastStage > 1) Shot($"s{lastStage}z{zone + 1}");
                }
                // MaxZone is 1-based, so the first zone counts as 1.
                run.MaxZone = Mathf.Max(run.MaxZone, zone + 1);

                // Logs every seal broken since the last tick: unlocked going from 0 to 2 logs two
                // breaks.
                for (int z = lastUnlocked; z < dir.UnlockedZone; z++)
                {
                    run.Marks[$"s{lastStage}.seal.{z}"] = t;
                    report.Event(run, t, "seal-broken", $"stage {lastStage}: {SealLabel(dir, z)} after {run.Kills} kills");
                }
                lastUnlocked = dir.UnlockedZone;

                TrackGate(gm, dir, pos, t);

                // The boss spawn is marked once per stage, and its time starts the fight timer.
                if (gm.BossSpawned && !bossSpawnSeen)
                {
                    bossSpawnSeen = true;
                    bossSpawnT = t;
                    run.Marks[$"s{lastStage}.boss.spawn"] = t;
                    report.Event(run, t, "boss-spawn", $"stage {lastStage}");
                    Shot("boss");
                }

                // A boss seen dead is marked once; the fight length is kept only for stage 1.
                if (bossSpawnSeen && !bossDeadSeen && gm.Boss != null && !gm.Boss.IsAlive)
                {
                    bossDeadSeen = true;
                    run.Marks[$"s{lastStage}.boss.dead"] = t;
                    if (lastStage == 1) run.BossKillSeconds = t - bossSpawnT;
                    report.Event(run, t, "boss-dead", $"stage {lastStage} after {t - bossSpawnT:0}s of fighting");
                }

                // The portal opening is logged once per stage.
                if (dir.portal != null && dir.portal.IsActive && !portalSeen)
                {
                    portalSeen = true;
                    report.Event(run, t, "portal-open", $"stage {lastStage}");
                    Shot("portal");
                }
            }

            // Levels that passed while we weren't looking still count.
            int lv = player.Experience.Level;
            // Each level gained since the last tick gets this tick's time, so a batch of levels
            // all get one time.
            while (lastLevelSeen < lv)
            {
                lastLevelSeen++;
                run.LevelTimes.Add(t);
            }
            run.Level = lv;

            // A pace sample is taken only in stage 1, once per whole minute passed.
            if (pace != null && lastStage == 1 && t >= nextPaceMinute * 60f)
            {
                pace.samples.Add(PaceNow(gm, player, nextPaceMinute));
                nextPaceMinute++;
            }

            // Stats that only get interesting at their peak.
            int enemies = EnemyRegistry.All.Count;
            int gems = XpGem.Active.Count;
            // Peak enemies and gems over the run.
            run.PeakEnemies = Mathf.Max(run.PeakEnemies, enemies);
            run.PeakGems = Mathf.Max(run.PeakGems, gems);

            // Idle: nothing close enough to hurt us.
            if (brain.NearestEnemyDist > 15f)
            {
                // Counts time with no enemy within 15 units as idle.
                run.IdleSeconds += dt;
                windowIdle += dt;
            }

            // Fell off the world
            if (pos.y < -24f && !fallen && !World.TryGround(pos, pos.y, out _))
            {
                // A fall below -24 with no ground under the player is reported once. The
                // fingerprint uses a 15-unit grid, so falls at one spot fold together.
                fallen = true;
                run.Falls++;
                report.Add("warn", "fell-off-world",
                    $"The player fell off the map at {Pos(pos)} (zone {(dir != null ? dir.ZoneIndexAt(pos) + 1 : 0)}). Is there a gap in the floor, or did the bot just walk off an edge?",
                    $"{Mathf.RoundToInt(pos.x / 15f)},{Mathf.RoundToInt(pos.z / 15f)}", run, t, Pos(pos));
            }
            else if (pos.y > -10f)
            {
                // Climbing back above -10 re-arms the fall report.
                fallen = false;
            }

            // Memory trend
            if (t >= 60f && mem60 <= 0f) mem60 = MemoryMb();

            // Stuck
            if (brain.BlockedSeconds >= 2.5f) run.StuckSeconds += dt;
            // Pinned for 12 seconds or more is reported, at most every 20 seconds of run time.
            if (brain.BlockedSeconds >= 12f && t - lastStuckReport > 20f)
            {
                lastStuckReport = t;
                report.Add("warn", "stuck", "The bot was pinned for 12s+ against \"" + brain.BlockerName +
                    "\" at " + Pos(brain.BlockedAt) + " while trying to " + brain.GoalText + ". " +
                    "Either a level trap or a gap in the bot's steering.",
                    $"{brain.BlockerName}@{Mathf.RoundToInt(brain.BlockedAt.x / 10f)},{Mathf.RoundToInt(brain.BlockedAt.z / 10f)}",
                    run, t, Pos(brain.BlockedAt));
                Shot("stuck");
            }

            // Timeline sample
            if (t >= nextSampleAt)
            {
                // The window's length in run time, at least 0.1: 2500 dealt over 5 s gives 500 per
                // second.
                float dtReal = Mathf.Max(0.1f, t - lastSampleSim);
                lastSampleSim = t;
                nextSampleAt = t + 5f;

                // The mean frame time over the window, 0 if no frames were measured.
                float avg = winFrameN > 0 ? winFrameSum / winFrameN : 0f;
                report.TimelineRow(run, t, dir != null ? dir.ZoneIndexAt(pos) + 1 : 0,
                    player.Health.Current, player.Health.Max,
                    enemies, gems, windowIdle, windowDealt / dtReal, windowTaken,
                    avg, winFrameMax, MemoryMb(), player.Weapons.Weapons.Count);

                // The window totals start over after each row.
                windowDealt = windowTaken = windowIdle = 0f;
                winFrameSum = winFrameMax = 0f;
                winFrameN = 0;
            }

            // Periodic screenshots (only when asked for)
            if (cfg.Shots && cfg.ShotInterval > 0f && t >= nextShotAt)
            {
                // The next periodic shot is one interval after this one.
                nextShotAt = t + cfg.ShotInterval;
                Shot($"t{Mathf.RoundToInt(t)}");
            }
        }

        void SoakTick()
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            // Does nothing between runs or once the run has a result.
            if (run == null || runResult != null) return;

            if (gm == null || player == null)
            {
                // Up to 180 frames are allowed without a player or manager, covering a load,
                // before the run ends as an error.
                if (++noPlayerFrames > 180)
                {
                    report.Add("error", "softlock", "The player or game manager disappeared mid-run.", run: run, runTime: run.SimSeconds);
                    EndRun("error");
                }
                return;
            }
            noPlayerFrames = 0;

            float dt = Time.deltaTime;
            // The run's clocks and kills are copied from the game each frame.
            run.SimSeconds = gm.RunTime;
            run.RealSeconds = Time.realtimeSinceStartup - runRealStart;
            run.Kills = gm.Kills;

            switch (gm.State)
            {
                case GameState.Playing:
                    levelUpFrames = 0;
                    pausedFrames = 0;
                    // Back in play, the old pick is forgotten and the brain steers.
                    pickedOption = null;
                    brain.Tick(dt);
                    break;

                case GameState.LevelUp:
                    // On every screen the brain's held input is let go, so no stick or key stays
                    // down.
                    BotBrain.Release();
                    HandleLevelUp(gm);
                    break;

                case GameState.Paused:
                    BotBrain.Release();
                    // Nobody pressed pause: report it and unpause.
                    if (++pausedFrames == 30)
                    {
                        // After 30 frames paused without cause the bot presses pause itself,
                        // through the key queue.
                        report.Add("warn", "ui-flow", "The game was paused with nobody pressing pause; the bot unpaused it.",
                            run: run, runTime: run.SimSeconds);
                        queuedKeys.Enqueue(Key.Pause);
                        pausedFrames = 0;
                    }
                    break;

                case GameState.Shopping:
                    BotBrain.Release();
                    HandleShop();
                    break;

                case GameState.Jackpot:
                    BotBrain.Release();
                    HandleJackpot();
                    break;

                case GameState.GameOver:
                    EndRun("died");
                    // A death is blamed on the last source of damage; the death time is kept only
                    // if not yet set.
                    run.KilledBy = lastHitBy;
                    if (run.DeathSeconds < 0) run.DeathSeconds = gm.RunTime;
                    break;

                case GameState.Victory:
                    EndRun("victory");
                    break;
            }

            // Leaving a screen resets its frame count, so the next visit starts its timing afresh.
            if (gm.State != GameState.Shopping) shopFrames = 0;
            if (gm.State != GameState.Jackpot) jackpotFrames = 0;
            CountVendorSale(gm);

            // A run that just ended skips tracking and the end checks.
            if (runResult != null) return;

            Track(gm, player, dt);
            CheckRunEnd(gm, dt);
        }

        void HandleShop()
        {
            var shop = BrateNo.RunEconomy.Instance;
            var gm = GameManager.Instance;
            if (shop == null || gm == null) return;

            shopFrames++;
            // The bot buys on frame 6, or frame 40 while recording so the stock is on film.
            int wait = recording ? 40 : 6;   // recording films the vendor's stock a beat longer

            if (shopFrames == wait)
            {
                var vendor = shop.Open;
                // The best offer by the ace rules, or -1 if none is worth buying.
                int pick = AceDraft.BestVendorOffer(vendor, shop, true);
                // Any errand the brain had is dropped once the shop is dealt with.
                if (brain != null) brain.ForgetErrand(true);
                if (vendor != null && pick >= 0)
                {
                    // The vendor is remembered so the sale is counted once its stock runs out.
                    shopVisit = vendor;
                    // An index past the items is the god relic.
                    string what = pick < vendor.Items.Count ? EquipmentCatalog.Get(vendor.Items[pick])?.Name : "its god relic";
                    report.Event(run, gm.RunTime, "vendor", $"{vendor.Title}: {what} (wallet {shop.Wallet.Cash})");
                    // The first three offers are bought with the number keys, the rest directly.
                    if (pick < vendor.Items.Count && pick < 3) BotInput.ChoiceIndex = pick;
                    else shop.Buy(pick);
                }
                else
                {
                    // Nothing worth buying: Esc closes the shop.
                    BotInput.BackPressed = true;
                }
            }
            else if (shopFrames == wait + 54)
            {
                // Fifty-four frames after buying, Esc closes the shop.
                BotInput.BackPressed = true;
            }
            else if (shopFrames > 240)
            {
                // Still open after 240 frames: reported, and the shop is closed directly.
                report.Add("error", "softlock", "The vendor's shop stayed open after the bot bought something or pressed Esc.",
                    fingerprint: "shop-stuck", run: run, runTime: run.SimSeconds);
                shop.Close();
                shopFrames = 0;
            }
        }

        void HandleJackpot()
        {
            // The first frame on the jackpot stamps the real and unscaled start times.
            if (jackpotFrames++ == 0)
            {
                jackpotSince = Time.realtimeSinceStartup;
                jackpotShownAt = Time.unscaledTime;
            }
            // While recording, let the spin play out before pressing.
            bool holdForFilm = recording && Time.unscaledTime - jackpotShownAt < 4.6f;
            // Enter is pressed every 20 frames, after 4.6 seconds of spin while recording.
            if (jackpotFrames % 20 == 0 && !holdForFilm) BotInput.ConfirmPressed = true;

            // Reported every 30 real seconds while it stays up; the run is not ended here.
            if (Time.realtimeSinceStartup - jackpotSince > 30f)
            {
                report.Add("error", "softlock", "The chest slot machine never finished after 30 s of pressing Enter.",
                    fingerprint: "jackpot-stuck", run: run, runTime: run.SimSeconds);
                jackpotSince = Time.realtimeSinceStartup;
            }
        }

        void CountVendorSale(GameManager gm)
        {
            // A sale is counted when the vendor's stock runs out before play resumes; otherwise
            // the visit is dropped.
            if (shopVisit == null) return;
            if (shopVisit.Exhausted) { run.VendorBuys++; shopVisit = null; }
            else if (gm.State == GameState.Playing) shopVisit = null;
        }

        /// <summary>Banish before re-rolling: every banish and every re-roll are recorded.</summary>
        bool AceDraftCharges(GameManager gm)
        {
            // The draft rules judge cards by the run's minute.
            var charges = gm.Draft;
            float minute = gm.RunTime / 60f;

            // A banish is spent on the worst card first, when one is allowed.
            int worst = charges.CanBanish(gm) ? AceDraft.BanishTarget(gm.Choices, minute) : -1;
            if (worst >= 0)
            {
                string title = gm.Choices[worst].Title;
                charges.Banish(gm, worst);
                report.Event(run, gm.RunTime, "banish", title);
                // After a banish, true only if the level-up screen is still up with a new hand.
                return gm.State == GameState.LevelUp;
            }

            // Then a re-roll, if one is allowed and the rules want it; true tells HandleLevelUp to
            // look at the new hand.
            if (charges.CanReroll(gm) && AceDraft.ShouldReroll(gm.Choices, minute))
            {
                report.Event(run, gm.RunTime, "reroll", string.Join(" | ", gm.Choices.ConvertAll(o => o.Title)));
                charges.Reroll(gm);
                return true;
            }

            return false;
        }

        /// <summary>
        /// One pace sample with the run's state at the given minute, for fast-forward to copy.
        /// </summary>
        PaceSample PaceNow(GameManager gm, Player player, int minute) => new PaceSample
        {
            minute = minute,
            level = player.Experience.Level,
            kills = gm.Kills,
            chestsBought = RunEconomy.Instance != null ? RunEconomy.Instance.ChestsBought : 0,
            chestsOpened = RunEconomy.Instance != null ? RunEconomy.Instance.ChestsOpened : 0,
            items = EquipmentCombat.Inventory != null ? EquipmentCombat.Inventory.TotalItems : 0,
            torches = ChargeTorch.LitCount,
            vendorBuys = run.VendorBuys,
            seals = SealsBroken(),
            wardens = WardensSlain(),
            cashEarned = RunEconomy.Instance != null ? RunEconomy.Instance.Wallet.Earned : 0,
            cash = RunEconomy.Instance != null ? RunEconomy.Instance.Wallet.Cash : 0,
            hp = player.Health.Max > 0f ? player.Health.Current / player.Health.Max : 0f
        };

        void SnapshotEnd(BotRun r)
        {
            // The spawner's threat and multipliers at the end of the run.
            var spawner = EnemySpawner.Instance;
            var shop = BrateNo.RunEconomy.Instance;
            if (spawner != null)
            {
                r.EndThreat = spawner.ThreatName;
                r.EndHealthMult = spawner.HealthMult;
                r.EndDamageMult = spawner.DamageMult;
                r.EndSpawnMult = spawner.SpawnMult;
                r.EndSpeedMult = spawner.SpeedMult;
            }
            if (shop != null)
            {
                r.ChestsOpened = shop.ChestsOpened;
                r.ChestsBought = shop.ChestsBought;
                r.CashEarned = shop.Wallet.Earned;
            }
            r.Items = EquipmentCombat.Inventory != null ? EquipmentCombat.Inventory.TotalItems : 0;
            r.Torches = ChargeTorch.LitCount;
            r.Seals = SealsBroken();
            var hero = Player.Instance;
            // End health as a fraction, 0 if the run ended in death.
            r.EndHp01 = (hero != null && hero.Health.Max > 0f && r.Result != "died")
                ? Mathf.Clamp01(hero.Health.Current / hero.Health.Max) : 0f;
            if (brain != null)
            {
                r.StrikesAimed = brain.StrikesAimed;
                r.StrikesLanded = brain.StrikesLanded;
                r.StrikesDodged = brain.StrikesDodged;
                r.OwnFireSeconds = brain.OwnFireSeconds;
            }
        }

        static int SealsBroken()
        {
            var dir = StageDirector.Current;
            if (dir == null) return 0;
            // Open stages count broken seals; other stages count unlocked zones.
            return dir is OpenStageDirector open ? open.seals.Count - open.SealsRemaining : dir.UnlockedZone;
        }

        static int WardensSlain()
        {
            var open = StageDirector.Current as OpenStageDirector;
            if (open == null) return 0;
            int slain = 0;
            // Counts the wardens flagged as slain in the current open stage.
            foreach (var w in open.wardens) if (w.slain) slain++;
            return slain;
        }

        /// <summary>
        /// Minutes and zero-padded seconds: 125.7 becomes "2:05".
        /// </summary>
        static string Mmss(float seconds) => $"{(int)(seconds / 60f)}:{(int)(seconds % 60f):00}";

        void HandleLevelUp(GameManager gm)
        {
            // A level-up screen with no cards is a softlock: the game is frozen.
            if (gm.Choices.Count == 0)
            {
                // A hand with no cards leaves the game frozen, so it is reported every frame it
                // lasts.
                report.Add("error", "softlock", "The level-up screen is showing with no cards to choose from.",
                    run: run, runTime: run.SimSeconds);
                // After 120 such frames the run ends as a hang.
                if (++pickedWait > 120) { pickedWait = 0; EndRun("hang"); }
                return;
            }

            // The chosen card is gone from the hand, so the screen moved on: start the count
            // again.
            if (pickedOption != null && !gm.Choices.Contains(pickedOption))
            {
                pickedOption = null;
                levelUpFrames = 0;
            }
            // The frame count drives the steps below: 1 logs the offer, 4 picks.
            levelUpFrames++;

            if (pickedOption == null)
            {
                // The first frame logs the offer and takes a screenshot.
                if (levelUpFrames == 1)
                {
                    report.Offer(gm.Choices);
                    Shot("levelup");
                }

                // While filming, wait until the cards have been shown.
                if (HoldsPick(gm)) { levelUpFrames = Mathf.Min(levelUpFrames, 3); return; }

                // An ace run spends its banish and re-roll charges before picking,
                // unless a scene wants one of the cards.
                if (levelUpFrames == 4 && currentPolicy == "ace" && ScenePick(gm.Choices) < 0)
                {
                    // An ace run spends banish or re-roll on frame 4, then goes back to frame 1 so
                    // the new hand gets its own reveal.
                    if (AceDraftCharges(gm)) { levelUpFrames = 1; return; }
                    // The charges may have closed the screen or emptied the hand.
                    if (gm.State != GameState.LevelUp || gm.Choices.Count == 0) return;   // the hand changed under it
                }

                // Give the reveal a moment to play out before choosing.
                if (levelUpFrames == 4)
                {
                    // A scene's featured card wins; otherwise the brain picks under the run's
                    // policy.
                    int pick = ScenePick(gm.Choices);
                    if (pick < 0) pick = brain.PickUpgrade(gm.Choices, currentPolicy);
                    pickedOption = gm.Choices[pick];
                    // Every pick goes into the run's record, and into the events with the full
                    // hand.
                    run.Picks.Add(pickedOption.Title);
                    report.Event(run, gm.RunTime, "pick",
                        $"{pickedOption.Title} (lv {Player.Instance.Experience.Level}, {pickedOption.Rarity}) from [{string.Join(" | ", gm.Choices.ConvertAll(o => o.Title))}]");

                    // Choose with the number keys, the way a player does.
                    BotInput.ChoiceIndex = pick;
                    // Frame 1 again, so the 45-frame fallback counts from the key press.
                    levelUpFrames = 1;
                }
            }
            else if (levelUpFrames > 45 && gm.RevealIndex < 0)
            {
                // Our input never landed and the screen is still up: choose directly so
                // the batch can keep going, but report it.
                report.Add("error", "ui-flow", "Pressing a number key on the level-up screen did not choose the card; the bot chose it directly.",
                    run: run, runTime: run.SimSeconds);
                // The key press never landed after 45 frames, with no reveal running: the card is
                // chosen directly, or the first card if it is no longer found.
                int idx = gm.Choices.IndexOf(pickedOption);
                gm.Choose(Mathf.Max(0, idx));
                pickedOption = null;
                levelUpFrames = 0;
            }
        }

        // ----- the run ending -----

        void CheckRunEnd(GameManager gm, float dt)
        {
            // The cap is on top of the start minute: MaxRunSeconds 1800 from minute 10 ends at
            // 2400 s of run time.
            if (gm.RunTime >= cfg.MaxRunSeconds + run.StartMinute * 60f) { EndRun("time-cap"); return; }

            // A heavy scene at high speed can burn real time with little game progress.
            // Cap the real cost of one run, so the bot always finishes and the report
            // says "too slow".
            if (run.RealSeconds > cfg.MaxRealSecondsPerRun)
            {
                // Real time spent on one run beyond its limit ends it as a watchdog, with the game
                // time it had reached.
                report.Add("error", "performance", $"A run used more than {cfg.MaxRealSecondsPerRun / 60f:0} real minutes before reaching its cap ({run.SimSeconds:0}s of game time); the game is running far too slowly.",
                    run: run, runTime: run.SimSeconds);
                EndRun("watchdog");
                return;
            }

            // More than 90 seconds of being stuck ends the run.
            if (run.StuckSeconds > 90f) { EndRun("stuck"); return; }

            // The run clock stopping while we are nominally playing = a soft lock.
            // A lab holds the clock on purpose.
            if (gm.State == GameState.Playing && !LabHoldsClock && Mathf.Approximately(gm.RunTime, lastRunTime)) hangFrames++;
            else hangFrames = 0;
            // The clock is compared frame to frame; a lab's held clock is left out.
            lastRunTime = gm.RunTime;

            // Three hundred frames in Playing with a stopped clock is a hang.
            if (hangFrames > 300)
            {
                report.Add("error", "softlock", $"The run clock stopped for 300 frames while the game was in the Playing state (timeScale {Time.timeScale}).",
                    run: run, runTime: run.SimSeconds);
                EndRun("hang");
            }
        }

        void FinishRunStats()
        {
            // Memory at the end, for the growth check below.
            run.MemEndMb = MemoryMb();
            if (run.FrameMs.Count > 0)
            {
                // Percentiles come from a sorted copy, leaving the stored order alone.
                var sorted = new List<float>(run.FrameMs);
                sorted.Sort();
                run.FrameP50 = BotReport.Percentile(sorted, 0.5f);
                run.FrameP95 = BotReport.Percentile(sorted, 0.95f);
                run.FrameP99 = BotReport.Percentile(sorted, 0.99f);
                run.FrameMax = sorted[sorted.Count - 1];
            }

            // A 95th percentile over 33 ms, i.e. below about 30 fps, is a warning.
            if (run.FrameP95 > 33f)
            {
                report.Add("warn", "performance", $"Frame cost p95 was {run.FrameP95:0.0} ms (p99 {run.FrameP99:0.0}, max {run.FrameMax:0.0}) with up to {run.PeakEnemies} enemies on this machine ({SystemInfo.processorType}).",
                    fingerprint: "p95-" + run.Character, run: run, runTime: run.SimSeconds);
            }
            // Any single frame over 250 ms is reported as a hitch, with its time and enemy count.
            if (run.FrameMax > 250f)
            {
                report.Add("warn", "performance", $"A single frame took {run.FrameMax:0} ms at {worstFrameAt:0}s into run {run.Id} ({worstFrameEnemies} enemies alive): a visible hitch.",
                    fingerprint: "hitch-" + run.Character, run: run, runTime: worstFrameAt);
            }

            // Memory growth: what the run adds between one minute and the end, as MB
            // per game-minute.
            if (run.SimSeconds >= 180f && mem60 > 0f)
            {
                // Growth per game minute after the first: 500 MB at 1:00 and 800 MB at the end of
                // a 360 s run is 300 / 5 = 60, over the 40 limit.
                float growth = (run.MemEndMb - mem60) / ((run.SimSeconds - 60f) / 60f);
                if (growth > 40f)
                    report.Add("warn", "memory", $"Memory grew {growth:0} MB per game-minute over run {run.Id} ({mem60:0} MB at 1:00, {run.MemEndMb:0} MB at the end): a possible leak.",
                        fingerprint: "mem-" + run.Character, run: run, runTime: run.SimSeconds);
            }

            // The frame list is emptied and its memory given back after the stats are taken.
            run.FrameMs.Clear();
            run.FrameMs.TrimExcess();
        }

        void MeasureFrame()
        {
            // Real time in double precision, so long sessions keep millisecond accuracy.
            double now = Time.realtimeSinceStartupAsDouble;
            // The first frame has nothing to measure against.
            if (lastRealFrame > 0)
            {
                float ms = (float)((now - lastRealFrame) * 1000.0);
                if (skipNextFrameTiming)
                {
                    // A screenshot readback, not the game.
                    skipNextFrameTiming = false;
                }
                else if (soakTicking && run != null && runResult == null && GameManager.Instance != null && GameManager.Instance.IsPlaying)
                {
                    // Frames count only during a live run in play, not on menus, screens or loads.
                    run.FrameMs.Add(ms);
                    winFrameSum += ms;
                    winFrameN++;
                    if (ms > winFrameMax) winFrameMax = ms;
                    if (ms > worstFrameMs)
                    {
                        worstFrameMs = ms;
                        worstFrameAt = GameManager.Instance.RunTime;
                        worstFrameEnemies = EnemyRegistry.All.Count;
                    }
                }
            }
            // Updated on every frame, measured or not, so the next gap is one frame long.
            lastRealFrame = now;
        }

        static float MemoryMb()
        {
            // The managed heap plus Unity's own allocations, in MB.
            long mono = System.GC.GetTotalMemory(false);
            long total = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
            return (mono + total) / 1048576f;
        }

        void CommonChecks()
        {
            // Every 30th frame, to keep the checks cheap.
            if ((++checkFrame) % 30 != 0) return;

            // Findings during a run carry the run; outside runs they carry the flow label.
            string ctx = run != null ? null : flowContext;
            float t = GameManager.Instance != null ? GameManager.Instance.RunTime : 0f;

            var player = Player.Instance;
            if (player != null)
            {
                var pos = player.Position;
                // A position that is not finite, or beyond 5000 on any axis, is invalid.
                if (!IsFinite(pos) || Mathf.Abs(pos.x) > 5000f || Mathf.Abs(pos.y) > 5000f || Mathf.Abs(pos.z) > 5000f)
                {
                    report.Add("error", "invalid-state", $"The player position is invalid ({pos}).", "player-pos", run, t, ctx);
                }
                var h = player.Health;
                // Health over its maximum by more than half a point, or not finite, is invalid.
                if (float.IsNaN(h.Current) || float.IsInfinity(h.Current) || h.Current > h.Max + 0.5f)
                {
                    report.Add("error", "invalid-state", $"Player health is invalid ({h.Current} of {h.Max}).", "player-hp", run, t, ctx);
                }
            }

            // Enemies
            var all = EnemyRegistry.All;
            int count = all.Count;
            // At most 400 enemies are checked per pass.
            for (int i = 0; i < count && i < 400; i++)
            {
                var e = all[i];
                // Unity's null check catches destroyed enemies still in the registry.
                if (e == null)
                {
                    report.Add("error", "invalid-state", "A destroyed enemy is still in the enemy registry.", "null-enemy", run, t, ctx);
                    continue;
                }
                if (!IsFinite(e.Position))
                    report.Add("error", "invalid-state", $"Enemy \"{(e.Definition != null ? e.Definition.name : "?")}\" has an invalid position.", "enemy-pos", run, t, ctx);
            }

            var spawner = FindSpawner();
            // With no spawner, a cap of 350 is assumed.
            int cap = spawner != null ? spawner.maxAlive : 350;
            // Ten over the cap is allowed: a cap of 350 warns at 361.
            if (count > cap + 10)
                report.Add("warn", "invalid-state", $"{count} enemies alive, over the cap of {cap}.", "enemy-cap", run, t, ctx);

            // Over 2500 gems at once is a warning.
            if (XpGem.Active.Count > 2500)
                report.Add("warn", "invalid-state", $"{XpGem.Active.Count} XP gems are active at once; gems are not merging or being collected.", "gems", run, t, ctx);

            // Time.timeScale must not be zero while the game says it is Playing: that is
            // a silent freeze. Reported once it has lasted 120 frames.
            var gm = GameManager.Instance;
            if (gm != null)
            {
                // Each check covers 30 frames, so the count goes up by 30 while the world is
                // frozen in Playing.
                if (gm.State == GameState.Playing && Time.timeScale < 0.001f) zeroScaleFrames += 30;
                else zeroScaleFrames = 0;

                // At 120, four checks in a row, the freeze is reported and the count starts again.
                if (zeroScaleFrames >= 120)
                {
                    zeroScaleFrames = 0;
                    report.Add("error", "softlock", "The game says it is Playing but Time.timeScale is 0: the world is frozen.",
                        "frozen", run, t, ctx);
                }
            }
        }

        EnemySpawner FindSpawner()
        {
            // A destroyed spawner compares equal to null under Unity's rules, so the cache finds a
            // new one after a stage change.
            if (cachedSpawner == null) cachedSpawner = FindAnyObjectByType<EnemySpawner>();
            return cachedSpawner;
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        static bool IsFinite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                                           && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        /// <summary>
        /// A position rounded to whole units for messages.
        /// </summary>
        static string Pos(Vector3 p) => $"({p.x:0}, {p.y:0}, {p.z:0})";

        EnemySpawner cachedSpawner;
        bool shotsAvailable;
        int zeroScaleFrames;
        int emptyChoiceFrames;

        // ---------------------------------------------------------------------
        // Console watcher
        // ---------------------------------------------------------------------

        void OnLog(string message, string stackTrace, LogType type)
        {
            // Log lines before the report exists, or after finishing, are ignored.
            if (report == null || finished) return;

            float t = GameManager.Instance != null ? GameManager.Instance.RunTime : 0f;

            // Exceptions are errors, fingerprinted by message and top frame, so the same one in
            // the same place folds together.
            if (type == LogType.Exception)
            {
                if (run != null) run.Exceptions++;
                string short1 = FirstLine(message);
                string top = TopFrame(stackTrace);
                report.Add("error", "exception", short1 + "  [" + top + "]",
                    fingerprint: short1 + top, run: run, runTime: t, flowContext: run == null ? flowContext : null);
            }
            else if (type == LogType.Error || type == LogType.Assert)
            {
                // Error and assert logs are warnings, with the message cut to 220 characters and
                // the fingerprint to 90.
                report.Add("warn", "error-log", Trunc(FirstLine(message), 220),
                    fingerprint: Trunc(FirstLine(message), 90), run: run, runTime: t, flowContext: run == null ? flowContext : null);
            }
        }

        static string FirstLine(string s)
        {
            // Only the first line, trimmed; empty for an empty message.
            if (string.IsNullOrEmpty(s)) return "";
            int n = s.IndexOf('\n');
            return (n >= 0 ? s.Substring(0, n) : s).Trim();
        }

        static string TopFrame(string stack)
        {
            if (string.IsNullOrEmpty(stack)) return "no stack";
            foreach (var raw in stack.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Skips Unity and System frames so the fingerprint points at the game's own code.
                if (line.StartsWith("UnityEngine.") || line.StartsWith("System.")) continue;
                return Trunc(line, 120);
            }
            // With only engine frames, the whole trace is used, cut to 120 characters.
            return Trunc(stack.Trim(), 120);
        }

        /// <summary>
        /// Cut strings end in an ellipsis.
        /// </summary>
        static string Trunc(string s, int n) => s.Length > n ? s.Substring(0, n) + "…" : s;

        // ---------------------------------------------------------------------
        // Checking
        // ---------------------------------------------------------------------

        bool Expect(bool ok, string category, string message, string where = null)
        {
            // Only failures are reported; the time and context come from the live run if there is
            // one.
            if (!ok)
            {
                float t = GameManager.Instance != null ? GameManager.Instance.RunTime : 0f;
                report.Add("error", category, message, run: run, runTime: t, flowContext: where ?? flowContext);
            }
            // Returns ok so callers can branch on it.
            return ok;
        }

        void Shot(string tag, bool force = false)
        {
            // Shots are taken only during a run and with a graphics device.
            if (!shotsAvailable || run == null) return;
            // Forced shots ignore the per-run cap.
            if (!force && shotsThisRun >= cfg.MaxShotsPerRun) return;
            shotsThisRun++;
            // The run and time are captured now, since the shot is taken at the end of the frame.
            StartCoroutine(ShotRoutine(run, tag, GameManager.Instance != null ? GameManager.Instance.RunTime : 0f));
        }

        System.Collections.IEnumerator ShotRoutine(BotRun r, string tag, float t)
        {
            // Waits until the frame is drawn, so the capture shows it.
            yield return new WaitForEndOfFrame();

            Texture2D tex = null;
            try { tex = ScreenCapture.CaptureScreenshotAsTexture(); }
            catch (System.Exception e) { Debug.Log("[Bot] Screenshot failed: " + e.Message); }
            if (tex == null) yield break;

            // File names look like "run03_boss_125s.png".
            string file = $"run{r.Id:00}_{tag}_{Mathf.RoundToInt(t)}s.png";
            try
            {
                // The picture is checked for black or flat images before saving.
                CheckScreenshot(tex, r, tag, t, file);
                File.WriteAllBytes(Path.Combine(report.Dir, "shots", file), tex.EncodeToPNG());
                report.Shots.Add(new BotShot { Run = r.Id, T = t, Tag = tag, File = file });
            }
            catch (System.Exception e) { Debug.Log("[Bot] Couldn't save screenshot: " + e.Message); }

            // The captured texture is freed whether or not it saved.
            Destroy(tex);

            // The screenshot readback is a GPU sync that has nothing to do with how long
            // the game took to draw the frame, so the frame is left out of the timing.
            skipNextFrameTiming = true;
        }

        void CheckScreenshot(Texture2D tex, BotRun r, string tag, float t, string file)
        {
            var px = tex.GetPixels32();
            if (px.Length == 0) return;

            // Samples about 4000 pixels: 1920 x 1080 is 2073600, giving a step of 518.
            int step = Mathf.Max(1, px.Length / 4000);
            double sum = 0, sq = 0;
            int n = 0;
            for (int i = 0; i < px.Length; i += step)
            {
                // Luminance with the Rec. 709 weights, scaled to 0..1.
                double lum = (0.2126 * px[i].r + 0.7152 * px[i].g + 0.0722 * px[i].b) / 255.0;
                sum += lum;
                sq += lum * lum;
                n++;
            }
            double mean = sum / n;
            // The standard deviation from the mean square minus the squared mean, clamped at zero
            // against rounding.
            double sd = System.Math.Sqrt(System.Math.Max(0, sq / n - mean * mean));

            // An entirely black or entirely flat image is the usual symptom of a camera
            // that lost its target, a UI canvas blocking the screen, or a lost device.
            if (mean < 0.004)
            {
                // A mean luminance under 0.004 is black.
                report.Add("error", "visual", $"The \"{tag}\" screenshot is completely black (shots/{file}).",
                    "black-" + tag, r, t, file);
            }
            else if (sd < 0.004)
            {
                // A spread under 0.004 is a single flat colour.
                report.Add("warn", "visual", $"The \"{tag}\" screenshot is a single flat colour (shots/{file}); nothing seems to be rendering.",
                    "flat-" + tag, r, t, file);
            }
        }

        GUIStyle overlayStyle;

        void OnGUI()
        {
            // The overlay shows only if asked for, and not once finished.
            if (cfg == null || !cfg.Overlay || finished) return;

            // GUI.skin is only available inside OnGUI, so the style is built on the first call.
            if (overlayStyle == null)
            {
                overlayStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    richText = false
                };
            }

            string text;
            // During a run the overlay shows the run, goal and findings; otherwise the flow label
            // and findings.
            if (run != null && brain != null && GameManager.Instance != null)
            {
                var gm = GameManager.Instance;
                var player = Player.Instance;
                text = $"{(cfg.Ace ? "ACE BOT" : "BOT")}  run {run.Id}/{PlanCount()}  {run.Character}  [{run.Policy}/{run.Style}]  t={Mmss(gm.RunTime)}" +
                       (run.StartMinute > 0 ? $" (from {run.StartMinute:0.#}:00)" : "") + $"  x{Time.timeScale:0.#}" +
                       (EnemySpawner.Instance != null ? "   threat " + EnemySpawner.Instance.ThreatName : "") + "\n" +
                       $"goal: {brain.GoalText}   enemies near: {brain.EnemiesNear}   Lv {(player != null ? player.Experience.Level : 0)}   kills {gm.Kills}\n" +
                       $"findings: {report.Errors} error(s), {report.Warnings} warning(s)";
            }
            else
            {
                text = $"BOT  {flowContext ?? "starting"}   findings: {report.Errors} error(s), {report.Warnings} warning(s)";
            }

            // A black shadow keeps it readable over bright terrain.
            var rect = new Rect(12, 10, 900, 70);
            // The text is drawn twice, in black one pixel offset and then in green, for a shadow.
            GUI.color = Color.black;
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, overlayStyle);
            GUI.color = new Color(0.6f, 1f, 0.6f);
            GUI.Label(rect, text, overlayStyle);
            // Restores the GUI colour for anything drawn after.
            GUI.color = Color.white;
        }

        /// <summary>
        /// One run for a take-over; otherwise characters times runs times start minutes: 3 x 2 x 2
        /// gives 12.
        /// </summary>
        int PlanCount() => cfg.Attach ? 1 : cfg.Characters.Count * cfg.RunsPerCharacter * cfg.StartMinutes.Length;
    }
}
