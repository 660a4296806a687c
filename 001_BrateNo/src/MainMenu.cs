/*
 * Runs the game's front menu as a single MonoBehaviour. Update reads keyboard and gamepad input
 * for whichever Page is open, and OnGUI redraws that page on every GUI event with the
 * immediate-mode UIKit and HudKit helpers. Go is the only place the page changes: it restamps the
 * page timers, cancels the quit prompt and opens or fetches what the new page needs. Every
 * animation is computed from unscaled time elapsed since stored timestamps, run through Appear.
 * The high-score page draws from a cached row list that RefreshScores rebuilds when the board,
 * mode or world/local source changes, or when a download lands. Starting a run hands the picked
 * hero to GameBootstrap and disables the component, which stops its drawing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Layout values are in GUI units on a reference canvas whose height OnGUI fixes at 1080;
        /// the width comes from UIKit.Begin. MenuX lines up the logo and footer hints, while the
        /// menu rows use their own fixed left edge of 62.
        /// </summary>
        const float MenuX = 92f;
        const float LogoY = 24f;
        /// <summary>
        /// Top of the first menu row. Rows stack downward, separated by ItemGap; the first is
        /// PrimaryH tall and the rest ItemH, so the second row starts at 456 + 96 + 4 = 556.
        /// </summary>
        const float ItemsY = 456f;
        const float ItemW = 540f;
        const float ItemH = 58f;
        const float PrimaryH = 96f;
        const float ItemGap = 4f;
        /// <summary>
        /// Navigate uses this for the row count and the card index; DrawCharacters places cards
        /// with i % 2 and i / 2.
        /// </summary>
        const int GridColumns = 2;
        /// <summary>
        /// Card i sits in column i % 2 and row i / 2. Card 5 lands at x = 30 + 1 * (196 + 8) = 234
        /// and y = 122 + 2 * (96 + 8) = 330 once it has slid in.
        /// </summary>
        const float CardW = 196f;
        const float CardH = 96f;
        const float CardGap = 8f;
        const float GridX = 30f;
        const float GridY = 122f;
        /// <summary>
        /// Base keys for UIKit.Ease. Each menu row passes ItemKey + its index and each card passes
        /// CardKey + its index, so different elements pass different keys.
        /// </summary>
        const int ItemKey = 1296387584;
        const int CardKey = 1129464832;
        /// <summary>
        /// Caps the rows taken into scoreRows. It is also the bound Digit checks before indexing
        /// the ten-entry digits table.
        /// </summary>
        const int ScoreRows = 10;
        /// <summary>
        /// Reference width of the score table. It equals ColX[6] + ColW[6] = 1056 + 216, so
        /// DrawScores multiplies every column by usable / 1272 to fill the live width.
        /// </summary>
        const float TableRefW = 1272f;

        /// <summary>
        /// The screen being shown. Update and OnGUI both switch on it, and only Go assigns it.
        /// </summary>
        enum Page
        {
            Title,
            Settings,
            Characters,
            Scores,
            Unlocks,
            Coop,
            Collection,
            Credits,
        }

        static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
        static readonly Color Danger = new Color(1f, 0.5f, 0.45f);
        static readonly Color Bone = new Color(0.9f, 0.86f, 0.78f);
        static readonly Color Muted = new Color(0.8f, 0.72f, 0.6f);

        /// <summary>
        /// The order matters. Activate switches on the index, MenuItem treats index 0 as the tall
        /// primary row and the last entry as QUIT in the Danger colour, and DrawMenu adds a gap
        /// before the last row.
        /// </summary>
        static readonly string[] ItemNames =
        {
            "START RUN", "CO-OP (BETA)", "HIGH SCORES", "UNLOCKS", "SETTINGS", "CONTROLS", "CREDITS", "QUIT",
        };

        /// <summary>
        /// Runs parallel to ItemNames. MenuItem replaces a null entry with a hint built in Start:
        /// startHint for row 0, scoresHint for row 2 and unlocksHint for any other null row.
        /// </summary>
        static readonly string[] ItemHints =
        {
            null,
            "Host or join an online game, 2-4 players",
            null,
            null,
            "Audio, video and gameplay",
            "Every key, in one place",
            "Who made it, and whose fonts it uses",
            "Back to the desktop",
        };

        /// <summary>
        /// DrawTip rotates through these every eight seconds, starting from the random tipOffset
        /// picked in Start.
        /// </summary>
        static readonly string[] Tips =
        {
            "Weapons fire on their own. Your job is the running.",
            "Every hero has a movement ability on E or right-click. It's usually the way out.",
            "Hold Tab during a run to check your stats and build.",
            "Hold M for the world map.",
            "Chests cost cash, and every one you buy doubles the price of the next.",
            "When a chest pays out, R rerolls the prize. Feeling lucky?",
            "Vendor wizards sell you one thing, then vanish in a puff of smoke.",
            "The longer a run goes, the nastier the horde gets.",
            "Hold Shift or Ctrl to slide.",
            "Hard means it. Pick your difficulty on the character screen.",
            "Locked heroes join once you meet their goal. Check UNLOCKS to see how close you are.",
            "Bosses and demi-bosses can drop vault items. Find one and it turns up in shops from then on.",
            "About one level-up pack in 250 hides a collector card. Press C here to see the ones you've pulled.",
        };

        /// <summary>
        /// Tints for the first three ranks, indexed by row. Rows at or past Medals.Length get no
        /// tint and draw their rank number in Muted.
        /// </summary>
        static readonly Color[] Medals =
        {
            new Color(1f, 0.82f, 0.3f),
            new Color(0.8f, 0.83f, 0.88f),
            new Color(0.82f, 0.52f, 0.3f),
        };

        /// <summary>
        /// Digit returns these cached strings for 0 to 9 instead of formatting a new string on each
        /// GUI event.
        /// </summary>
        static readonly string[] digits = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        /// <summary>
        /// Indexed by complexity level minus one, after Complexity clamps the level to 1..3. The
        /// short words label the cards and the long lines label the details panel.
        /// </summary>
        static readonly string[] ComplexityWord = { "SIMPLE", "TRICKY", "EXPERT" };
        static readonly string[] ComplexityLine = { "SIMPLE TO PLAY", "TRICKY TO PLAY", "FOR EXPERTS" };
        static readonly Color[] ComplexityColor =
        {
            new Color(0.55f, 0.9f, 0.4f),
            new Color(1f, 0.76f, 0.25f),
            new Color(1f, 0.42f, 0.36f),
        };

        Page page;
        /// <summary>
        /// Index of the highlighted title row. The keyboard (through Update) and mouse hover
        /// (through MenuItem) both move it via SetFocus.
        /// </summary>
        int focus;
        /// <summary>
        /// While quitPrompt is true, Update sends input to the yes/no prompt, and the menu rows and
        /// collection badge ignore clicks. In quitFocus, 0 is STAY and 1 is QUIT.
        /// </summary>
        bool quitPrompt;
        int quitFocus;
        /// <summary>
        /// Timestamps in unscaled time. opened is when the menu started and drives the logo, first
        /// fade and tips. pageOpened is when the current page was entered. pageStart is when the
        /// page or the picked hero last changed and drives the details fade-in. quitOpened drives
        /// the prompt's pop-in.
        /// </summary>
        float opened, pageOpened, pageStart, quitOpened;
        int tipOffset;
        /// <summary>
        /// Latch for NavPress. It is set when a direction fires and cleared only when the stick
        /// returns near neutral.
        /// </summary>
        bool navHeld;
        /// <summary>
        /// mouseKnown stays false until the first GUI event. mouseMoved is true only for events in
        /// which the pointer moved more than half a unit since the previous event.
        /// </summary>
        bool mouseKnown, mouseMoved;
        Vector2 lastMouse;
        /// <summary>
        /// Built once in Start, so they do not change while the menu stays open.
        /// </summary>
        string startHint, scoresHint, unlocksHint;

        /// <summary>
        /// Index of the picked hero, or -1 for none. hovered is the card under the mouse as of the
        /// last repaint. lockedAt starts at -10 so the refused-start shake has already died out.
        /// </summary>
        int selected = -1;
        int hovered = -1;
        float lockedAt = -10f;

        /// <summary>
        /// These are static, so they are shared by every MainMenu instance and outlive any one of
        /// them; the high-score page reopens on the last board, mode and source. boardMode is 0 for
        /// solo, 1 for co-op and 2 for daily, and it also indexes world, fetching and fetchFailed.
        /// </summary>
        static ScoreBoard board;
        static int boardMode;
        static bool worldBoards = true;
        static bool coopBoards => boardMode == 1;
        static bool dailyBoards => boardMode == 2;

        /// <summary>
        /// The record whose details are open. DrawScoreRows clears it when it is no longer in
        /// scoreRows.
        /// </summary>
        RunRecord expandedRun;
        /// <summary>
        /// Time of the last RefreshScores. Each row's slide-in is staggered from this moment.
        /// </summary>
        float boardAt;
        /// <summary>
        /// Last successful download for each mode. A failed fetch does not overwrite an entry, so
        /// older data stays on screen.
        /// </summary>
        readonly OnlineScores.WorldBoards[] world = new OnlineScores.WorldBoards[3];
        readonly bool[] fetching = new bool[3];
        readonly bool[] fetchFailed = new bool[3];
        /// <summary>
        /// Rows currently shown on the high-score page, at most ScoreRows long.
        /// </summary>
        List<RunRecord> scoreRows = new List<RunRecord>();

        MenuStage stage;
        readonly TitleLogo logo = new TitleLogo();
        /// <summary>
        /// Reused for every CalcSize measurement, with its text swapped in just before each call.
        /// </summary>
        readonly GUIContent measure = new GUIContent();

        /// <summary>
        /// Every style is built lazily by EnsureStyles on the first OnGUI call.
        /// </summary>
        GUIStyle tagline, itemPrimary, itemLabel, itemHint, chevron, footLabel, tipHead, tipText, version, plate;
        GUIStyle promptTitle, promptBody, placeholder, header, nameStyle, heading, smallName, smallTitle;
        GUIStyle rankStyle, scoreStyle, cellStyle, cellName, cellSmall, colHead, colHeadCenter, tagStyle, lockedLine;

        void Start()
        {
            // Time.timeScale is set back to 1 on entry, so time-scaled code runs at normal speed
            // while the menu is up. The menu's own animation uses unscaled time.
            Time.timeScale = 1f;

            // Settings live on disk; apply them on the very first frame so the title already uses them.
            GameSettings.Apply();

            stage = MenuStage.Build(transform);
            // All three timestamps start together. This is what lets DrawMenu tell a first visit
            // (pageOpened equal to opened) from a return to the title.
            opened = pageOpened = pageStart = Time.unscaledTime;
            // Random.Range with int arguments excludes the upper bound, so this is a valid index
            // from 0 to Tips.Length - 1.
            tipOffset = Random.Range(0, Tips.Length);

            // With 5 of 12 heroes unlocked the hint reads "5 of 12 heroes."; once all are
            // unlocked, only the total is shown.
            int unlocked = Progression.HeroesUnlocked;
            int total = CharacterRoster.All.Length;
            startHint = unlocked >= total
                ? $"{total} heroes. 0 qualifications."
                : $"{unlocked} of {total} heroes. 0 qualifications.";
            // Best run on the time board among solo records (false means not co-op); null when
            // none exist.
            RunRecord best = HighScores.Best(ScoreBoard.Time, false);
            scoresHint = best == null
                ? "No runs on the books yet"
                : $"Longest run: {HighScores.Clock(best.Seconds)} as {best.CharacterName}";
            unlocksHint = $"{unlocked} / {total} heroes   ·   {Progression.VaultFound} / {Progression.VaultSize} vault items";

            // Locked heroes on the preview stage are shaded once here. Unlocking a hero while the
            // menu is open does not unshade it.
            if (stage != null)
                foreach (PreviewActor actor in stage.Actors)
                    if (!Progression.Unlocked(actor.Def))
                        UnlocksPage.Shade(actor.transform);

            // A pending co-op notice skips the title and opens the co-op page directly, so the
            // notice is seen.
            if (CoopMenu.PendingNotice != null) Go(Page.Coop);
        }

        void Go(Page p)
        {
            page = p;
            // Restamping pageOpened replays the new page's intro animation, and restamping
            // pageStart restarts the details fade.
            pageOpened = pageStart = Time.unscaledTime;
            // The quit prompt never carries over into another page.
            quitPrompt = false;
            // Returning to the title clears the pick, so the character page reopens with no hero
            // chosen and the stage spotlight off.
            if (p == Page.Title) { selected = -1; hovered = -1; }
            // Entering scores starts a download for all three modes, so switching mode later finds
            // data ready; FetchWorld skips any mode still in flight. RefreshScores fills rows from
            // whatever is cached now, and the name field reloads from Coop.PlayerName.
            if (p == Page.Scores) { FetchWorld(0); FetchWorld(1); FetchWorld(2); RefreshScores(); scoreName = Coop.PlayerName; }
            if (p == Page.Unlocks) UnlocksPage.Open();
            if (p == Page.Coop) CoopMenu.Open();
            if (p == Page.Collection) CollectionPage.Open();
        }

        /// <summary>
        /// Update passes (int)board ± 1 here as an index. That works only while each board's enum
        /// value matches its position in HighScores.Boards.
        /// </summary>
        void ShowBoard(int i)
        {
            int n = HighScores.Boards.Length;
            // The index wraps in both directions: with n = 4, i = -1 gives ((-1 % 4) + 4) % 4 = 3,
            // and i = 4 gives 0.
            ScoreBoard b = HighScores.Boards[((i % n) + n) % n];
            // Picking the board already shown is a no-op, with no refresh and no click sound.
            if (b == board) return;
            board = b;
            RefreshScores();
            Sfx.Play(SfxId.Click, 0.4f, 1.15f);
        }

        // Solo board, co-op board, or today's daily: one at a time.
        void ShowMode(int mode)
        {
            // Wraps like ShowBoard: -1 becomes 2 and 3 becomes 0, so up and down cycle solo, co-op
            // and daily endlessly.
            mode = ((mode % 3) + 3) % 3;
            if (mode == boardMode) return;
            boardMode = mode;
            RefreshScores();
            Sfx.Play(SfxId.Click, 0.4f, 1.15f);
        }

        // Everyone's runs or just yours on this PC.
        void ShowWorldBoards(bool on)
        {
            // Same no-op rule as ShowBoard and ShowMode. Only a real change refreshes and clicks.
            if (on == worldBoards) return;
            worldBoards = on;
            RefreshScores();
            Sfx.Play(SfxId.Click, 0.4f, 1.15f);
        }

        /// <summary>
        /// Rows for the open board + mode, from the online boards or from this PC's records.
        /// </summary>
        void RefreshScores()
        {
            // The world source reads the cached download for the open mode. Before any download
            // lands, world[boardMode] is null and the table is empty.
            if (worldBoards)
            {
                List<RunRecord> all = world[boardMode]?.Top(board);
                // The count is capped at the list length, so a board of 7 runs yields 7 rows
                // rather than a range error, and a board of 50 yields 10.
                scoreRows = all == null ? new List<RunRecord>() : all.GetRange(0, Mathf.Min(ScoreRows, all.Count));
            }
            else scoreRows = dailyBoards
                ? HighScores.TopDaily(board, ScoreRows, DailyRun.Today)
                : HighScores.Top(board, ScoreRows, coopBoards);
            boardAt = Time.unscaledTime;   // the rows animate in again
        }

        /// <summary>
        /// Fetch one mode's boards from the site in the background, one request per mode at a time.
        /// </summary>
        void FetchWorld(int m)
        {
            // One request per mode at a time. A second call while one is in flight is ignored, so
            // Go can call this freely.
            if (fetching[m]) return;
            fetching[m] = true;
            // The callback gets null on failure and the mode's boards on success.
            OnlineScores.Fetch(m, boards =>
            {
                if (this == null) return;        // the menu closed while the request was in flight
                // The flag is cleared before anything else, so a later visit to the page can fetch
                // this mode again.
                fetching[m] = false;
                // On failure, world[m] keeps whatever was downloaded before, so earlier results
                // stay visible.
                fetchFailed[m] = boards == null;
                if (boards != null) world[m] = boards;
                // Rows are rebuilt only if the player is looking at this exact mode in world view.
                // Otherwise the new data waits in world[m] until RefreshScores next runs.
                if (page == Page.Scores && worldBoards && boardMode == m) RefreshScores();
            });
        }

        void Update()
        {
            // The cursor is forced free and visible every frame, whatever state it was left in, so
            // the mouse always works in the menu.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            switch (page)
            {
                case Page.Title:
                {
                    // NavPress runs once per frame before the branch, so its latch stays current
                    // whether or not the prompt is open.
                    Vector2Int d = NavPress();
                    if (quitPrompt)
                    {
                        // The prompt has two buttons, so any direction toggles between them: 0
                        // becomes 1 and 1 becomes 0.
                        if (d != Vector2Int.zero) { quitFocus = 1 - quitFocus; Sfx.Play(SfxId.Click, 0.3f, 1.25f); }
                        // Confirm quits only when QUIT is focused; on STAY it closes the prompt,
                        // matching Back.
                        if (GameInput.ConfirmPressed) { if (quitFocus == 1) Quit(); else CloseQuitPrompt(); }
                        else if (GameInput.BackPressed) CloseQuitPrompt();
                    }
                    else
                    {
                        // Up gives d.y = +1 and rows are listed top-down, so subtracting d.y moves
                        // up. Adding the length keeps the value non-negative: from row 0, up gives
                        // (0 - 1 + 8) % 8 = 7, wrapping to QUIT.
                        if (d.y != 0) SetFocus((focus - d.y + ItemNames.Length) % ItemNames.Length);
                        // Confirm is checked before Back, so if both arrive in one frame the
                        // focused row is activated.
                        if (GameInput.ConfirmPressed) Activate(focus);
                        else if (GameInput.BackPressed) OpenQuitPrompt();
                    }
                    break;
                }
                case Page.Settings:
                    // Volume and video apply the instant a value moves; leaving the page saves them.
                    if (GameInput.BackPressed) { GameSettings.Save(); Go(Page.Title); }
                    break;
                case Page.Characters:
                    // Number keys pick a hero by index. Select is a no-op for the hero already
                    // picked.
                    for (int i = 0; i < CharacterRoster.All.Length; i++) if (GameInput.ChoicePressed(i)) Select(i);
                    Navigate();
                    // Confirm needs a picked hero. Begin then refuses locked heroes with a shake
                    // rather than starting.
                    if (GameInput.ConfirmPressed && selected >= 0) Begin();
                    else if (GameInput.BackPressed) Go(Page.Title);
                    break;
                case Page.Scores:
                    // typingName is set by DrawScoreNameField from which control has keyboard
                    // focus.
                    if (typingName)
                    {
                        // Enter or Esc finishes with the field rather than leaving the board.
                        if (GameInput.ConfirmPressed || GameInput.BackPressed)
                        {
                            // Clearing keyboardControl takes focus from the text field, so the
                            // next OnGUI sees it unfocused and DrawScoreNameField resets
                            // typingName too.
                            GUIUtility.keyboardControl = 0;
                            typingName = false;
                            Sfx.Play(SfxId.Click, 0.5f, 1.15f);
                        }
                        // Breaking here stops arrow keys and number keys pressed while typing from
                        // also switching boards or modes.
                        break;
                    }

                    {
                        Vector2Int d = NavPress();
                        // Left and right step through boards. Up and down step through modes, with
                        // up moving to the lower mode: DAILY to CO-OP to SOLO, then wrapping to
                        // DAILY.
                        if (d.x != 0) ShowBoard((int)board + d.x);
                        if (d.y != 0) ShowMode(boardMode - d.y);
                        if (GameInput.TabPressed) ShowWorldBoards(!worldBoards);
                    }
                    // Choice keys pick a board directly by its position in HighScores.Boards.
                    for (int i = 0; i < HighScores.Boards.Length; i++) if (GameInput.ChoicePressed(i)) ShowBoard(i);
                    if (GameInput.BackPressed) { Sfx.Play(SfxId.Click, 0.5f, 1f); Go(Page.Title); }
                    break;
                case Page.Unlocks:
                    // Leaving unlocks with Back marks new items seen, just as the page's own close
                    // path in OnGUI does.
                    if (GameInput.BackPressed) { Sfx.Play(SfxId.Click, 0.5f, 1f); Progression.MarkItemsSeen(); Go(Page.Title); }
                    break;
                case Page.Coop:
                    // The party screen may keep Back for itself.
                    if (GameInput.BackPressed && CoopMenu.Back()) Go(Page.Title);
                    break;
                case Page.Collection:
                case Page.Credits:
                    if (GameInput.BackPressed) { Sfx.Play(SfxId.Click, 0.5f, 1f); Go(Page.Title); }
                    break;
            }

            // The stage spotlights the picked or hovered hero on the character page; elsewhere nobody.
            if (stage != null)
                stage.Focus = page == Page.Characters
                    ? (selected >= 0 ? selected : hovered)
                    : -1;
        }

        /// <summary>
        /// One discrete step per flick, one cardinal direction at a time. Held stick input reads as
        /// nothing until it comes back toward neutral, so holding a direction can't scroll away.
        /// </summary>
        Vector2Int NavPress()
        {
            // GameInput.Move is read as a two-axis vector; for a keyboard it is presumably a unit
            // or zero vector, so the same latch applies.
            Vector2 v = GameInput.Move;
            // A squared length of at most 0.25 means a length of at most 0.5. Inside that radius
            // the stick counts as neutral and the latch re-arms.
            if (v.sqrMagnitude <= 0.25f) { navHeld = false; return Vector2Int.zero; }
            if (navHeld) return Vector2Int.zero;
            navHeld = true;
            // The dominant axis wins, and an exact tie goes vertical. For example, (0.6, 0.3)
            // gives (1, 0) and (0.5, -0.5) gives (0, -1).
            return Mathf.Abs(v.x) > Mathf.Abs(v.y) ? new Vector2Int(v.x > 0 ? 1 : -1, 0)
                                                   : new Vector2Int(0, v.y > 0 ? 1 : -1);
        }

        /// <summary>
        /// Keyboard / gamepad walk over the two-column card grid, wrapping at the top and bottom.
        /// </summary>
        void Navigate()
        {
            Vector2Int d = NavPress();
            if (d == Vector2Int.zero) return;

            int count = CharacterRoster.All.Length;
            // With nothing picked, the first press in any direction picks card 0 and goes no
            // further.
            if (selected < 0) { Select(0); return; }

            // Column and row follow the same i % 2 and i / 2 layout DrawCharacters uses. Index 5
            // is column 1, row 2.
            int col = selected % 2, row = selected / 2;
            if (d.x != 0) col = (col + (d.x > 0 ? 1 : 1)) % 2;   // two columns, so left and right both hop to the other one
            else row += d.y > 0 ? -1 : 1;

            // The row count is rounded up. Seven heroes give (7 + 1) / 2 = 4 rows, and (row +
            // rows) % rows wraps -1 to 3 and 4 to 0.
            int rows = (count + GridColumns - 1) / GridColumns;
            row = (row + rows) % rows;
            // The clamp handles the empty slot in a short last row. With 7 heroes, row 3 column 1
            // would be index 7, which clamps to 6.
            Select(Mathf.Clamp(row * GridColumns + col, 0, count - 1));
        }

        void SetFocus(int i)
        {
            // Repeated hover over the same row changes nothing and plays no sound. Only a real
            // move of the highlight clicks.
            if (focus == i) return;
            focus = i;
            Sfx.Play(SfxId.Click, 0.25f, 1.3f);
        }

        void Activate(int i)
        {
            // Cases follow the order of ItemNames. The default covers QUIT and any other index, so
            // an unknown index asks to quit rather than doing nothing.
            switch (i)
            {
                case 0: Sfx.Play(SfxId.Confirm, 0.6f); Go(Page.Characters); break;
                case 1: Sfx.Play(SfxId.Confirm, 0.6f); Go(Page.Coop); break;
                case 2: Sfx.Play(SfxId.Click, 0.6f); Go(Page.Scores); break;
                case 3: Sfx.Play(SfxId.Click, 0.6f); Go(Page.Unlocks); break;
                case 4: Sfx.Play(SfxId.Click, 0.6f); Go(Page.Settings); break;
                // Controls opens the ordinary settings page with the controls section requested
                // first. Settings are saved on the way out as for any settings visit.
                case 5: Sfx.Play(SfxId.Click, 0.6f); SettingsPanel.ShowControls(); Go(Page.Settings); break;
                case 6: Sfx.Play(SfxId.Click, 0.6f); Go(Page.Credits); break;
                default: OpenQuitPrompt(); break;
            }
        }

        void OpenQuitPrompt()
        {
            quitPrompt = true;
            // STAY is preselected every time the prompt opens, so a Confirm pressed right after
            // Esc keeps the game running.
            quitFocus = 0;
            quitOpened = Time.unscaledTime;
            Sfx.Play(SfxId.Click, 0.6f, 0.8f);
        }

        void CloseQuitPrompt()
        {
            quitPrompt = false;
            Sfx.Play(SfxId.Click, 0.5f, 1f);
        }

        void Select(int i)
        {
            if (selected == i) return;
            // Locked heroes can still be picked, so the details panel can show their goal. The
            // early return below skips only the seen mark and the stage cheer.
            selected = i;
            // Restamping pageStart replays the details fade-in for the newly picked hero.
            pageStart = Time.unscaledTime;

            CharacterDefinition def = CharacterRoster.All[i];
            if (!Progression.Unlocked(def))
            {
                Sfx.Play(SfxId.Click, 0.5f, 0.7f);   // dull thud, not a confirmation
                return;
            }

            Sfx.Play(SfxId.Confirm, 0.5f);
            Progression.MarkSeen(def.Id);
            // The index is bounds-checked because stage.Actors is a separate list from the roster
            // and may hold fewer entries.
            if (stage != null && i < stage.Actors.Count) stage.Actors[i].Cheer();
        }

        void Begin()
        {
            if (selected < 0) return;
            if (!Progression.Unlocked(CharacterRoster.All[selected]))
            {
                // Stamping lockedAt starts the 0.6 s shake and red flash on the locked banner in
                // DrawDetails.
                lockedAt = Time.unscaledTime;
                Sfx.Play(SfxId.Click, 0.7f, 0.55f);
                return;
            }

            Sfx.Play(SfxId.Confirm, 0.8f, 0.8f);
            // The run starts only if a GameBootstrap exists. The component is disabled either way;
            // that stops Update, and the guard at the top of OnGUI also returns once enabled is
            // false.
            if (GameBootstrap.Instance != null) GameBootstrap.Instance.BeginRun(CharacterRoster.All[selected]);
            enabled = false;
        }

        static void Quit()
        {
            Application.Quit();
        }

        // ---- Styles ---------------------------------------------------------
        static GUIStyle Text(int size, FontStyle fontStyle, TextAnchor anchor)
        {
            // Each style is a copy of UIKit.Label with size, weight and alignment overridden. No
            // wrapping plus overflow clipping lets text spill past its rect instead of being cut.
            return new GUIStyle(UIKit.Label)
            {
                fontSize = size,
                fontStyle = fontStyle,
                alignment = anchor,
                wordWrap = false,
                clipping = TextClipping.Overflow,
            };
        }

        void EnsureStyles()
        {
            // tagline is the sentinel: all styles are built together on the first call, so a new
            // style must be assigned after this check or it stays null.
            if (tagline != null) return;
            tagline = Text(26, FontStyle.Normal, TextAnchor.MiddleLeft);

            // Menu labels and headings take the shout face; body text keeps the plain one.
            itemPrimary = GameFonts.Shout(Text(44, FontStyle.Bold, TextAnchor.MiddleLeft));
            itemLabel = GameFonts.Shout(Text(34, FontStyle.Bold, TextAnchor.MiddleLeft));
            itemHint = Text(17, FontStyle.Normal, TextAnchor.MiddleLeft);
            chevron = Text(50, FontStyle.Bold, TextAnchor.MiddleCenter);
            footLabel = Text(17, FontStyle.Normal, TextAnchor.MiddleLeft);
            tipHead = Text(15, FontStyle.Bold, TextAnchor.MiddleLeft);
            // Tip text clips rather than overflowing, because its width depends on the space left
            // in the footer.
            tipText = new GUIStyle(footLabel) { clipping = TextClipping.Clip };
            version = Text(16, FontStyle.Normal, TextAnchor.MiddleRight);
            plate = Text(17, FontStyle.Bold, TextAnchor.MiddleCenter);
            promptTitle = GameFonts.Shout(Text(40, FontStyle.Bold, TextAnchor.MiddleCenter));
            // The prompt body wraps so its sentence fits the fixed panel width.
            promptBody = new GUIStyle(Text(21, FontStyle.Normal, TextAnchor.MiddleCenter)) { wordWrap = true };
            placeholder = GameFonts.Shout(Text(40, FontStyle.Bold, TextAnchor.MiddleCenter));
            header = GameFonts.Shout(Text(44, FontStyle.Bold, TextAnchor.MiddleLeft));
            nameStyle = GameFonts.Shout(Text(60, FontStyle.Bold, TextAnchor.MiddleLeft));
            heading = GameFonts.Shout(Text(20, FontStyle.Bold, TextAnchor.MiddleLeft));
            // These two come straight from UIKit.Label, not Text, so they keep its alignment.
            // smallName is passed through ComicTheme.Fit before each card name is drawn.
            smallName = new GUIStyle(UIKit.Label) { fontSize = 21, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            smallTitle = new GUIStyle(UIKit.Label) { fontSize = 14, wordWrap = true, clipping = TextClipping.Clip };
            rankStyle = GameFonts.Shout(Text(30, FontStyle.Bold, TextAnchor.MiddleCenter));
            scoreStyle = GameFonts.Shout(Text(32, FontStyle.Bold, TextAnchor.MiddleLeft));
            cellStyle = Text(21, FontStyle.Normal, TextAnchor.MiddleLeft);
            cellName = new GUIStyle(Text(22, FontStyle.Bold, TextAnchor.MiddleLeft)) { clipping = TextClipping.Clip };
            cellSmall = new GUIStyle(Text(15, FontStyle.Normal, TextAnchor.MiddleLeft)) { clipping = TextClipping.Clip };
            colHead = GameFonts.Shout(Text(18, FontStyle.Bold, TextAnchor.MiddleLeft));
            colHeadCenter = GameFonts.Shout(Text(18, FontStyle.Bold, TextAnchor.MiddleCenter));
            tagStyle = GameFonts.Shout(Text(15, FontStyle.Bold, TextAnchor.MiddleCenter));
            lockedLine = Text(22, FontStyle.Normal, TextAnchor.MiddleLeft);
        }

        void OnGUI()
        {
            // After Begin disables the menu, nothing more is drawn.
            if (!enabled) return;
            // All layout works in reference units: the width comes from UIKit.Begin and the height
            // is fixed at 1080.
            float w = UIKit.Begin();
            float h = 1080f;
            EnsureStyles();
            TrackMouse();
            UIKit.DrawPopups(Camera.main);

            switch (page)
            {
                case Page.Title: DrawTitle(w, h); break;
                case Page.Settings:
                    Backdrop(w, h);
                    UIKit.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.4f));
                    // SettingsPanel.Draw returning true closes the page. Update's Back path also
                    // calls GameSettings.Save before Go.
                    if (SettingsPanel.Draw(w, h)) Go(Page.Title);
                    break;
                case Page.Characters: DrawCharacters(w, h); break;
                case Page.Scores: DrawScores(w, h); break;
                case Page.Unlocks:
                    Backdrop(w, h);
                    UIKit.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.45f));
                    // The unlocks page gets the seconds since it opened for its own animation.
                    // Closing it from its own control also marks items seen, the same as Back in
                    // Update.
                    if (UnlocksPage.Draw(w, h, Time.unscaledTime - pageOpened))
                    {
                        Progression.MarkItemsSeen();
                        Go(Page.Title);
                    }
                    break;
                case Page.Coop:
                    Backdrop(w, h);
                    if (CoopMenu.Draw(w, h)) Go(Page.Title);
                    break;
                case Page.Collection:
                    Backdrop(w, h);
                    UIKit.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.5f));
                    if (CollectionPage.Draw(w, h, Time.unscaledTime - pageOpened)) Go(Page.Title);
                    break;
                case Page.Credits:
                    Backdrop(w, h);
                    UIKit.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.45f));
                    if (CreditsPage.Draw(w, h, Time.unscaledTime - pageOpened)) Go(Page.Title);
                    break;
            }

            // A slow fade in, so menus feel like menus and not loading screens.
            float fade = 1f - Mathf.Clamp01((Time.unscaledTime - opened) / 0.9f);
            // The fade lasts 0.9 s and is squared, so it lifts quickly at first. At 0.45 s, fade =
            // 0.5 and the overlay alpha is 0.25. It is filled only on Repaint events.
            if (fade > 0f && Event.current.type == EventType.Repaint)
                UIKit.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, fade * fade));
        }

        /// <summary>
        /// Only a real mouse move steals the highlight from the keyboard.
        /// </summary>
        void TrackMouse()
        {
            // mousePosition is read from whatever GUI event is current, so the comparison runs
            // event by event.
            Vector2 m = Event.current.mousePosition;
            // The threshold is a squared distance of 0.25, that is, half a unit. mouseKnown keeps
            // the very first event from counting, so a pointer resting over a row never takes
            // focus from the keyboard.
            mouseMoved = mouseKnown && (m - lastMouse).sqrMagnitude > 0.25f;
            mouseKnown = true;
            lastMouse = m;
        }

        /// <summary>Current value of a 0..1 animation that starts after <paramref name="delay"/> seconds and lasts <paramref name="duration"/>, easing out.</summary>
        static float Appear(float elapsed, float delay, float duration)
        {
            // Example with delay 0.2 and duration 0.6: at elapsed 0.5, t = 0.5 and the result is 1
            // - 0.25 = 0.75. Before the delay it is 0, after delay + duration it is 1, and it
            // rises fastest at the start.
            float t = Mathf.Clamp01((elapsed - delay) / duration);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>Same colour with its alpha multiplied.</summary>
        static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }

        // Single digits come from a cached table; anything else is formatted on the spot.
        static string Digit(int n) { return n >= 0 && n < ScoreRows ? digits[n] : n.ToString(); }

        /// <summary>Vignette plus edge/under/over fades, shared by every page's backdrop.</summary>
        static void Backdrop(float w, float h, float left = 0f, float right = 0f)
        {
            // Every page gets the vignette and the top and bottom fades. The side fades are drawn
            // only when a width is passed; the title passes left: 980 to darken the area behind
            // the menu column.
            UIKit.Vignette(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.6f));
            UIKit.Fade(new Rect(0, 0, w, 160), UIKit.Side.Top, new Color(0, 0, 0, 0.5f));
            UIKit.Fade(new Rect(0, h - 200, w, 200), UIKit.Side.Bottom, new Color(0, 0, 0, 0.75f));
            if (left > 0f) UIKit.Fade(new Rect(0, 0, left, h), UIKit.Side.Left, new Color(0, 0, 0, 0.85f));
            if (right > 0f) UIKit.Fade(new Rect(w - right, 0, right, h), UIKit.Side.Right, new Color(0, 0, 0, 0.85f));
        }

        void DrawTitle(float w, float h)
        {
            // Title animations run from when the menu first opened, not from this page's entry, so
            // the logo does not replay when returning from another page.
            float t = Time.unscaledTime - opened;
            Backdrop(w, h, left: 980f);

            // Name tags fade in after 1.2 s. clearOf = 702 keeps them from crowding the menu
            // column.
            DrawNameTags(702f, w, Appear(t, 1.2f, 0.8f));
            DrawLogo(MenuX, LogoY, t);
            // On the first visit the rows wait 0.6 s for the logo. On a return, pageOpened is
            // later than opened and the rows start after 0.05 s.
            DrawMenu(Time.unscaledTime - pageOpened, pageOpened - opened < 0.05f ? 0.6f : 0.05f);
            DrawFooter(w, h, Appear(t, 1.0f, 0.6f));
            // The collection badge sits top right; a click on it or the C key opens the collection.
            float badgeIn = Appear(t, 1.1f, 0.6f);
            // The C key is consumed with Use so no later control sees the same event. keyOpen is
            // already false while the prompt is open.
            bool keyOpen = !quitPrompt && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.C;
            if (keyOpen) Event.current.Use();
            // && binds tighter than ||, so a badge click opens the collection only with no prompt,
            // while the C key opens it on its own. Under the prompt the badge is still drawn, at
            // 40% of its fade-in.
            if (CollectionPage.DrawBadge(new Rect(w - 420f, 28f, 390f, 124f),
                                         quitPrompt ? badgeIn * 0.4f : badgeIn, Time.unscaledTime) && !quitPrompt || keyOpen)
                Go(Page.Collection);

            // The prompt is drawn last so its dimming covers the menu, footer and badge.
            if (quitPrompt) DrawQuitPrompt(w, h);
        }

        /// <summary>
        /// The title logo with a red glow behind it that swells with the stage's flash, and the
        /// tagline fading in below it.
        /// </summary>
        void DrawLogo(float x, float y, float since)
        {
            // With no stage, the glow and logo get a flash of 0.
            float flash = stage != null ? stage.Flash : 0f;

            // The logo is positioned by TitleLogo.CapLeft so its word lines up with x. The glow is
            // anchored to the same point.
            float armLeft = x - TitleLogo.CapLeft;
            UIKit.Glow(new Rect(armLeft - 200f, y - 120f, 1248.88f, 639.99f),
                       new Color(0.6f, 0.04f, 0.03f, (0.2f + 0.3f * flash) * Appear(since, 0.2f, 1f)));
            logo.Draw(new Vector2(armLeft, y), since, flash, !quitPrompt);

            // The tagline appears last, after 1.3 s, and sits 40 units under the logo word's
            // bottom.
            float tagIn = Appear(since, 1.3f, 0.6f);
            UIKit.Shadow(new Rect(x + 2, y + TitleLogo.WordBottom + 40, 800, 34),
                         "A roguelite of questionable decisions.", tagline, Alpha(Muted, tagIn));
        }

        void DrawMenu(float onPage, float delay)
        {
            float y = ItemsY;
            for (int i = 0; i < ItemNames.Length; i++)
            {
                bool primary = i == 0;
                if (i == ItemNames.Length - 1) y += 14f;   // cool-off gap before QUIT

                // Rows are staggered 0.08 s apart, each taking 0.4 s. On a first visit, row 3
                // starts at 0.6 + 0.24 = 0.84 s.
                float appear = Appear(onPage, delay + i * 0.08f, 0.4f);
                // Each row slides in from 50 units left of its resting x of 62. The primary row is
                // wider and taller than the others.
                Rect r = new Rect(62f - (1f - appear) * 50f, y,
                                  primary ? 570f : ItemW, primary ? PrimaryH : ItemH);
                if (MenuItem(r, i, appear)) Activate(i);

                // The next row starts under this one's actual height, so the tall primary row
                // pushes every later row down.
                y += r.height + ItemGap;
            }
        }

        bool MenuItem(Rect r, int i, float a)
        {
            // Under the prompt, rows neither take hover focus nor act as buttons, and they draw as
            // unfocused.
            bool interactive = !quitPrompt;
            // Only a real mouse move changes focus. A keyboard-chosen row keeps its highlight
            // while the pointer rests over another row.
            if (interactive && mouseMoved && r.Contains(Event.current.mousePosition)) SetFocus(i);

            bool primary = i == 0;
            Color accent = i == ItemNames.Length - 1 ? Danger : Gold;
            // k is the eased focus amount for this row from UIKit.Ease, used below as a 0 to 1
            // blend for tint, bar, text offset and chevron.
            float k = UIKit.Ease(ItemKey + i, interactive && focus == i, 8f);

            UIKit.Fade(r, UIKit.Side.Left, new Color(0.02f, 0.015f, 0.025f, 0.78f * a));
            // The primary row keeps a base tint of 0.1 that pulses by ±0.04 at 2.5 rad/s, even
            // when not focused, on top of 0.3 * k.
            float tint = 0.3f * k + (primary ? 0.1f + 0.04f * Mathf.Sin(Time.unscaledTime * 2.5f) : 0f);
            UIKit.Fade(r, UIKit.Side.Left, Alpha(accent, tint * a));
            UIKit.Fade(new Rect(r.x, r.yMax - 1, r.width, 1), UIKit.Side.Left, Alpha(accent, (0.18f + 0.5f * k) * a));

            // The side bar grows from 40% of the row height to the full height and from 4 to 7
            // units wide as focus eases in. It stays vertically centred.
            float barH = Mathf.Lerp(r.height * 0.4f, r.height, k);
            UIKit.Fill(new Rect(r.x, r.y + (r.height - barH) * 0.5f, 4f + 3f * k, barH), Alpha(accent, (0.5f + 0.5f * k) * a));

            // Label text nudges 14 units right at full focus and blends from bone white to the
            // accent colour.
            float tx = r.x + 30f + 14f * k;
            Color ink = Alpha(Color.Lerp(new Color(0.93f, 0.9f, 0.85f), accent, k), a);
            Color under = Alpha(Muted, (0.5f + 0.4f * k) * a);
            string hint = ItemHints[i] ?? (primary ? startHint : i == 2 ? scoresHint : unlocksHint);
            if (primary)
            {
                UIKit.Shadow(new Rect(tx, r.y + 8, r.width - 110, 54), ItemNames[i], itemPrimary, ink);
                UIKit.Shadow(new Rect(tx + 2, r.y + 60, r.width - 110, 26), hint, itemHint, under);
            }
            else
            {
                UIKit.Shadow(new Rect(tx, r.y + 2, r.width - 110, 40), ItemNames[i], itemLabel, ink);
                UIKit.Shadow(new Rect(tx + 2, r.y + 37, r.width - 110, 20), hint, itemHint, under);
            }
            // The chevron is skipped until focus is visible, and then slides 14 units right as k
            // grows.
            if (k > 0.01f)
                UIKit.Shadow(new Rect(r.xMax - 76f + 14f * k, r.y, 40, r.height - 6f), "›", chevron, Alpha(accent, k * a));

            // An invisible, unstyled button over the whole row catches clicks after the visuals
            // are drawn. It is disabled while the prompt is up.
            return interactive && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        void DrawFooter(float w, float h, float a)
        {
            if (a <= 0f) return;
            float y = h - 54;
            UIKit.Fade(new Rect(62f, y - 16, Mathf.Min(1200f, w - MenuX), 1), UIKit.Side.Left, new Color(1, 1, 1, 0.14f * a));

            float x = MenuX;
            x = KeyHint(x, y, "Arrow Keys", "Navigate", a);
            x = KeyHint(x, y, "Enter", "Select", a);
            // Under the prompt, Esc closes the prompt instead of opening it, so the label switches
            // to Cancel.
            x = KeyHint(x, y, "Esc", quitPrompt ? "Cancel" : "Quit", a);

            // The last 480 units hold the build label. A tip is drawn only if more than 440 units
            // remain: if the key hints end at x = 600 on a 1920-wide canvas, 840 are left and the
            // tip gets 800.
            float end = w - 480;
            if (end - x > 440) DrawTip(x + 20, y, end - x - 40, a);

            UIKit.Shadow(new Rect(w - 460, y - 2, 420, 30), BuildInfo.Label, version, new Color(1, 1, 1, 0.42f * a));
        }

        /// <summary>Key chip with its action beside it. Returns the next x.</summary>
        float KeyHint(float x, float y, string cap, string action, float a)
        {
            // UIKit.KeyCap returns the chip's right edge, and the label starts 9 units after it.
            x = UIKit.KeyCap(x, y, 30, cap, a) + 9f;
            measure.text = action;
            float w = footLabel.CalcSize(measure).x;
            UIKit.Shadow(new Rect(x, y - 2, w + 4, 30), action, footLabel, new Color(1, 1, 1, 0.66f * a));
            // The returned x leaves a 28-unit gap before the next chip, so hints can be chained
            // left to right.
            return x + w + 28f;
        }

        /// <summary>A tip every eight seconds, crossfading so the change reads as a message, not a flicker.</summary>
        void DrawTip(float x, float y, float width, float a)
        {
            const float period = 8f;
            float t = Time.unscaledTime - opened;
            // The tip index advances once per period from the random start. With 13 tips, t = 17 s
            // and tipOffset = 11 gives (2 + 11) % 13 = 0.
            int i = (Mathf.FloorToInt(t / period) + tipOffset) % Tips.Length;
            float phase = Mathf.Repeat(t, period);
            // The fade rises over the first 0.4 s of each period and falls over the last 0.4 s. At
            // phase 0.2 it is 0.5; in mid-period it is 1.
            float fade = Mathf.Clamp01(phase * 2.5f) * Mathf.Clamp01((period - phase) * 2.5f);

            UIKit.Fill(new Rect(x, y + 4, 2, 22), Alpha(Gold, 0.6f * a));
            UIKit.Shadow(new Rect(x + 12, y - 2, 44, 30), "TIP", tipHead, Alpha(Gold, 0.85f * a));
            UIKit.Shadow(new Rect(x + 50, y - 2, width - 50, 30), Tips[i], tipText, new Color(1, 1, 1, 0.68f * a * fade));
        }

        /// <summary>
        /// One name tag per hero, hung just under their feet, fading out near the menu column
        /// and the right edge of the screen.
        /// </summary>
        void DrawNameTags(float clearOf, float w, float fade)
        {
            Camera cam = Camera.main;
            // Without a camera or stage there is nothing to anchor tags to, and before the fade
            // starts there is nothing to draw.
            if (cam == null || stage == null || fade <= 0f) return;

            const float band = 140f;
            foreach (PreviewActor actor in stage.Actors)
            {
                // The anchor is 1.35 world units below the actor's home position, projected to
                // screen space.
                Vector3 s = cam.WorldToScreenPoint(actor.Home + Vector3.down * 1.35f);
                // A non-positive z means the point is behind the camera, and its projected x and y
                // are meaningless.
                if (s.z <= 0f) continue;

                // Screen coordinates count y up from the bottom and GUI coordinates count down
                // from the top. Dividing by UIKit.Scale converts to the reference units the layout
                // uses.
                float x = s.x / UIKit.Scale, y = (Screen.height - s.y) / UIKit.Scale;

                // Tags fade over a 140-unit band past the menu column and before the right edge.
                // At x = 772 with clearOf = 702 the left factor is 0.5.
                float visible = fade * Mathf.Clamp01((x - clearOf) / band) * Mathf.Clamp01((w - 30f - x) / band);
                if (visible <= 0.01f) continue;

                measure.text = actor.Def.Name;
                // The plate is the name's width plus 26 units of padding, centred on the actor's x
                // and hanging below the anchor.
                float pw = plate.CalcSize(measure).x + 26f;
                Rect r = new Rect(x - pw * 0.5f, y, pw, 30f);

                // Locked heroes get a grey tag instead of their accent.
                Color accent = Progression.Unlocked(actor.Def)
                    ? actor.Def.Accent : new Color(0.45f, 0.43f, 0.42f);
                UIKit.Fill(r, new Color(0.02f, 0.02f, 0.03f, 0.6f * visible));
                UIKit.Fill(new Rect(r.x, r.yMax - 2, r.width, 2), Alpha(accent, 0.9f * visible));
                UIKit.Shadow(r, actor.Def.Name, plate, Alpha(accent, visible));
            }
        }

        /// <summary>
        /// Quit asks a yes/no question first. STAY is already selected, so a stray Enter cannot quit.
        /// </summary>
        void DrawQuitPrompt(float w, float h)
        {
            // The prompt pops in over 0.2 s from quitOpened, separately from the menu's own
            // timers.
            float appear = Appear(Time.unscaledTime - quitOpened, 0f, 0.2f);
            UIKit.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.62f * appear));

            const float width = 660f, height = 310f;
            // The panel is centred and starts 30 units low, rising into place as appear reaches 1.
            Rect panel = new Rect((w - width) * 0.5f, (h - height) * 0.5f + (1f - appear) * 30f, width, height);
            UIKit.Glow(new Rect(panel.x - 200, panel.y - 160, panel.width + 400, panel.height + 320),
                       new Color(0.5f, 0.03f, 0.03f, 0.35f * appear));
            UIKit.Fill(panel, new Color(0.045f, 0.04f, 0.055f, 0.98f * appear));
            UIKit.Frame(panel, new Color(1, 1, 1, 0.08f * appear), 1f);
            UIKit.Fill(new Rect(panel.x, panel.y, panel.width, 5), Alpha(Danger, appear));

            UIKit.Outlined(new Rect(panel.x, panel.y + 28, panel.width, 70), "QUIT TO DESKTOP?", promptTitle,
                           new Color(1, 1, 1, appear), new Color(0, 0, 0, 0.8f * appear));
            UIKit.Shadow(new Rect(panel.x + 40, panel.y + 100, panel.width - 80, 60),
                         "The dead will still be here when you get back.", promptBody, Alpha(Muted, appear));

            Rect keepR = new Rect(panel.x + 40, panel.yMax - 104, 280, 66);
            Rect quitR = new Rect(panel.xMax - 320, panel.yMax - 104, 280, 66);
            Vector2 m = Event.current.mousePosition;
            // As with the menu rows, only a real mouse move changes the focused button, so
            // keyboard focus survives a resting pointer.
            if (mouseMoved && keepR.Contains(m)) quitFocus = 0;
            if (mouseMoved && quitR.Contains(m)) quitFocus = 1;
            // Each button highlights when quitFocus points at it, so keyboard and mouse share one
            // selection.
            if (UIKit.Button(keepR, "STAY", Gold, quitFocus == 0)) CloseQuitPrompt();
            if (UIKit.Button(quitR, "QUIT", Danger, quitFocus == 1)) Quit();
        }

        // ---- High Scores page -----------------------------------------------
        void DrawScores(float w, float h)
        {
            float t = Time.unscaledTime - pageOpened;
            Backdrop(w, h);
            UIKit.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.45f));

            float appear = Appear(t, 0f, 0.35f);
            HudKit.Letter(new Rect(34 - (1 - appear) * 30, 14, 760, 80), "HIGH SCORES", header, Alpha(Gold, appear), 3f);

            // Null until the current mode's first download succeeds.
            OnlineScores.WorldBoards online = world[boardMode];
            // Inserted into run counts, so they read "run" for solo, "co-op run" or "daily run".
            string mode = coopBoards ? "co-op " : (dailyBoards ? "daily " : "");
            string tally;
            if (worldBoards)
            {
                // Until the mode's data arrives, or while the service reports it unavailable, a
                // fixed description is shown. Otherwise the line gives the build, run count and
                // player count, each made singular when the count is 1.
                tally = online == null || !online.Available
                    ? (dailyBoards ? "Today's daily run: everyone on the same map" : "Everyone's best runs, the same boards as leaderboard.example/scores")
                    : $"{(dailyBoards ? "Today's daily (" + DailyRun.Today + ")" : "Everyone")} on build v{online.Version}   ·   "
                      + $"{online.Runs:N0} {mode}run{(online.Runs == 1 ? "" : "s")} by {online.Players:N0} player{(online.Players == 1 ? "" : "s")}"
                      + $"   ·   the same boards as leaderboard.example/scores";

                // The tally line links to the same boards on the site.
                Rect link = new Rect(36, 84, w - 72, 30);
                // An invisible button over the tally line opens the site page for the current
                // mode. It only exists in world view and once the header is more than half in.
                if (appear > 0.5f && GUI.Button(link, GUIContent.none, GUIStyle.none))
                    Application.OpenURL(coopBoards ? "https://leaderboard.example/scores?mode=coop"
                                        : dailyBoards ? "https://leaderboard.example/scores?mode=daily"
                                        : "https://leaderboard.example/scores");
            }
            else if (dailyBoards)
            {
                int streak = DailyRun.Streak;
                // The local daily tally shows today's best time and the streak when today's daily
                // has been played, and otherwise explains how to play it.
                tally = DailyRun.DoneToday
                    ? $"Your daily runs today ({DailyRun.Today})   ·   best {HighScores.Clock(DailyRun.BestToday)}   ·   {streak} day{(streak == 1 ? "" : "s")} in a row"
                    : "No daily run yet today. Switch DAILY on in the character select: one map a day, the same for everyone.";
            }
            else
            {
                int runs = HighScores.RunsPlayed(coopBoards);
                // With no local runs in the mode, a nudge is shown; otherwise totals of runs,
                // kills, time survived and gold for solo or co-op.
                tally = runs == 0
                    ? (coopBoards ? "No co-op runs yet. Round up a crew from the CO-OP menu." : "Nobody has died yet. Go fix that.")
                    : $"{runs:N0} {mode}run{(runs == 1 ? "" : "s")}   ·   {HighScores.TotalKills(coopBoards):N0} kills   ·   {HighScores.Clock(HighScores.TotalSeconds(coopBoards))} survived   ·   ${HighScores.TotalGold(coopBoards):N0} earned";
            }
            UIKit.Shadow(new Rect(36, 84, w - 72, 30), tally, UIKit.Small, new Color(1, 1, 1, 0.75f * appear));

            if (appear > 0.5f)
            {
                // The source toggles, like the mode buttons below, only appear and take clicks
                // once the header is more than half in.
                if (UIKit.Button(new Rect(w - 34 - 360, 22, 175, 58), "WORLD", Gold, worldBoards)) ShowWorldBoards(true);
                if (UIKit.Button(new Rect(w - 34 - 175, 22, 175, 58), "MINE", Gold, !worldBoards)) ShowWorldBoards(false);
            }

            if (appear > 0.5f)
            {
                // Three boards: SOLO / CO-OP / DAILY.
                float modeLeft = w - 34 - 360 - 24 - 450 - 20;
                // On a 1920-wide canvas modeLeft = 1920 - 888 = 1032. The three 150-wide buttons
                // on a 160 stride end at 1502, 24 units short of WORLD at 1526.
                if (UIKit.Button(new Rect(modeLeft, 22, 150, 58), "SOLO", Gold, boardMode == 0)) ShowMode(0);
                if (UIKit.Button(new Rect(modeLeft + 160, 22, 150, 58), "CO-OP", Gold, boardMode == 1)) ShowMode(1);
                if (UIKit.Button(new Rect(modeLeft + 320, 22, 150, 58), "DAILY", Gold, boardMode == 2)) ShowMode(2);
            }

            float tableIn = Appear(t, 0.05f, 0.35f);
            // The table is capped at 1320 wide with at least 40 units of margin on each side, and
            // it slides up 30 units as it fades in.
            float width = Mathf.Min(w - 80, 1320f);
            Rect frame = new Rect((w - width) * 0.5f, 130 + (1 - tableIn) * 30, width, h - 254);
            HudKit.Sheet(frame, Gold, tableIn);

            float left = frame.x + 24, usable = frame.width - 48;
            // Scale from reference columns to the live table. With usable = 1272, s = 1 and every
            // column gets its reference width.
            float scale = usable / TableRefW;
            int boards = HighScores.Boards.Length;
            // Board tabs share the usable width with 12-unit gaps. Four boards at usable 1272 give
            // (1272 - 36) / 4 = 309 each.
            float tabW = (usable - 12f * (boards - 1)) / boards;

            for (int i = 0; i < boards; i++)
            {
                ScoreBoard b = HighScores.Boards[i];
                // Each tab shows its 1-based key digit, matching the choice keys Update checks.
                if (UIKit.Button(new Rect(left + i * (tabW + 12), frame.y + 22, tabW, 60),
                                 HighScores.Name(b), Gold, b == board, Digit(i + 1))) ShowBoard(i);
            }

            float head = frame.y + 100;
            float rowsTop = frame.y + 134;

            // The other boards, in Boards order, fill reference columns 3 upward. ColX has slots
            // 3, 4 and 5 for them before RESULT at 6.
            List<ScoreBoard> others = new List<ScoreBoard>();
            foreach (ScoreBoard b in HighScores.Boards) if (b != board) others.Add(b);

            // Column headers, then a rule under them.
            Color headInk = Alpha(HudKit.Dim, tableIn);
            HudKit.Letter(Cell(left, scale, 0, head, 24), "#", colHeadCenter, headInk, 1.5f);
            HudKit.Letter(Cell(left, scale, 1, head, 24), worldBoards ? "PLAYER" : "HERO", colHead, headInk, 1.5f);
            // The open board's column header is drawn in Gold to mark it as the main score.
            HudKit.Letter(Cell(left, scale, 2, head, 24), HighScores.Name(board), colHead, Alpha(Gold, tableIn), 1.5f);
            for (int i = 0; i < others.Count; i++)
                HudKit.Letter(Cell(left, scale, 3 + i, head, 24), HighScores.Name(others[i]), colHead, headInk, 1.5f);
            HudKit.Letter(Cell(left, scale, 6, head, 24), "RESULT", colHead, headInk, 1.5f);
            UIKit.Fill(new Rect(left, rowsTop - 6, usable, 1), new Color(1, 1, 1, 0.1f * tableIn));

            // The empty-state checks run in order: local view first, then a fetch in flight, then
            // no data at all (failed or never fetched), then a board the service reports
            // unavailable, and finally a board that really has no runs.
            if (scoreRows.Count == 0)
            {
                // The placeholder pulses between 0.2 and 1.0 alpha at 3 rad/s.
                float pulse = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 3f);
                float cy = rowsTop + (frame.yMax - rowsTop) * 0.4f;
                string line1, line2;
                if (!worldBoards)
                {
                    line1 = coopBoards ? "NO CO-OP RUNS YET" : (dailyBoards ? "NO DAILY RUNS TODAY" : "NO RUNS YET");
                    line2 = coopBoards
                        ? "Finish a run with friends (or die together) and it lands here."
                        : (dailyBoards ? "Switch DAILY on in the character select and play today's map."
                           : "Finish a run (or die trying) and it lands here.");
                }
                else if (online == null && fetching[boardMode])
                {
                    line1 = "FETCHING THE BOARD"; line2 = "Asking leaderboard.example for everyone's best runs...";
                }
                else if (online == null)
                {
                    line1 = "CAN'T REACH THE BOARD";
                    line2 = "Check your connection, or press Tab for your own runs.";
                }
                else if (!online.Available)
                {
                    line1 = "NO BOARD YET"; line2 = "The online boards open with the first published build.";
                }
                else
                {
                    line1 = coopBoards ? "NO CO-OP RUNS YET" : (dailyBoards ? "NO DAILY RUNS TODAY" : "NO RUNS YET");
                    line2 = dailyBoards
                        ? "Nobody has posted today's daily yet. Be the first."
                        : "Nobody has posted a run on this build yet. Be the first.";
                }
                HudKit.Letter(new Rect(frame.x, cy - 40, frame.width, 80), line1, placeholder, new Color(1, 1, 1, pulse * tableIn), 2.5f);
                UIKit.Shadow(new Rect(frame.x, cy + 40, frame.width, 40), line2, UIKit.Center,
                             new Color(1, 1, 1, 0.6f * tableIn));
            }

            // The row pass still runs when the list is empty; its loop simply draws nothing.
            DrawScoreRows(left, scale, usable, rowsTop, frame.yMax - 16, others, tableIn);

            if (UIKit.Button(new Rect(frame.x, h - 94, 340, 64), "BACK", Gold, false, "Esc")) Go(Page.Title);

            // Type your own name: future runs post under it. The field sits bottom right, under the sheet.
            float nextRight = DrawScoreNameField(frame.xMax, h - 92f, tableIn);

            // Footer keys, laid left to right and clamped against the name field: narrow windows
            // drop the trailing hints instead of overlapping.
            float keyY = h - 77;
            // Footer hints start right of the 340-wide BACK button, with a 40-unit gap.
            float keysX = frame.x + 380;
            // While the name field has focus, only the Enter hint is shown, since Update ignores
            // board keys then.
            if (typingName) keysX = KeyHint(keysX, keyY, "Enter", "Done", tableIn);
            else
            {
                keysX = FittedHint(keysX, keyY, "Arrow Keys", "Switch board", tableIn, nextRight);
                keysX = FittedHint(keysX, keyY, "1-4", "Pick a board", tableIn, nextRight);
                keysX = FittedHint(keysX, keyY, "Up/Down", "Solo / co-op / daily", tableIn, nextRight);
                keysX = FittedHint(keysX, keyY, "Tab", "World / mine", tableIn, nextRight);
                // The return value of the last hint is not needed, since nothing follows it.
                FittedHint(keysX, keyY, "Esc", "Back", tableIn, nextRight);
            }
        }

        /// <summary>KeyHint, skipped entirely if the pair would run into the name field.</summary>
        float FittedHint(float x, float y, string cap, string action, float a, float limit)
        {
            // The width checked is cap + 9-unit gap + label. When it would pass limit - 20, the
            // hint is skipped and x is returned unchanged, so the next, possibly shorter, pair is
            // tried at the same spot.
            measure.text = action;
            if (x + UIKit.KeyCapWidth(cap, 30) + 9f + footLabel.CalcSize(measure).x > limit - 20f) return x;
            return KeyHint(x, y, cap, action, a);
        }

        // Table columns in reference px: rank, name, the selected board, the other three boards, result.
        static readonly float[] ColX = { 0, 76, 376, 606, 756, 906, 1056 };
        /// <summary>
        /// Reference widths for the seven columns, paired with ColX and scaled by Cell.
        /// </summary>
        static readonly float[] ColW = { 64, 290, 220, 140, 140, 140, 216 };

        // ---- Your name on the board ----------------------------------------
        // The name is the same one the co-op lobby uses.
        const string ScoreNameControl = "scores-online-name";
        /// <summary>
        /// Built lazily on the first draw of the field, because it copies GUI.skin.textField, which
        /// is only reachable inside OnGUI.
        /// </summary>
        GUIStyle scoreNameStyle;
        /// <summary>
        /// The field's current text. It can be blank while typing, even though Coop.PlayerName
        /// keeps the last non-blank value.
        /// </summary>
        string scoreName;
        /// <summary>
        /// True while the named field holds keyboard focus. Update reads it to divert Enter and
        /// Esc.
        /// </summary>
        bool typingName;

        /// <summary>
        /// A caption plus an editable field for the name your runs carry. Returns the caption's
        /// left edge, so the footer hints can stop short of it.
        /// </summary>
        float DrawScoreNameField(float right, float y, float a)
        {
            if (scoreNameStyle == null)
            {
                scoreNameStyle = new GUIStyle(GUI.skin.textField)
                {
                    font = GameFonts.Body,   // a typed name is body text; the caption above it is the comic face
                    fontSize = 24, alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(14, 14, 6, 6),
                };
                // Backgrounds are removed in every state so the HudKit.Strip drawn behind shows
                // through, and the text stays white in all of them.
                scoreNameStyle.normal.background = scoreNameStyle.focused.background =
                    scoreNameStyle.hover.background = scoreNameStyle.active.background = null;
                scoreNameStyle.normal.textColor = scoreNameStyle.focused.textColor =
                    scoreNameStyle.hover.textColor = Color.white;
            }
            // Falls back to the shared player name if the field has not been filled yet.
            if (scoreName == null) scoreName = Coop.PlayerName;

            const float width = 360f, height = 60f, caption = 190f;
            // The field's right edge is the table's right edge, and the caption sits 12 units to
            // its left.
            Rect field = new Rect(right - width, y, width, height);

            HudKit.Letter(new Rect(field.x - caption - 12, y + 6, caption, 26), "YOUR NAME", colHead, Alpha(Gold, a), 1.5f);
            UIKit.Shadow(new Rect(field.x - caption - 12, y + 32, caption, 22),
                         typingName ? "Enter when done" : "Click to change", cellSmall, Alpha(Muted, a));
            HudKit.Strip(field, Gold, a);

            // Below half fade-in the name is drawn as plain text with no live field, so it cannot
            // take focus or keystrokes yet.
            if (a < 0.5f)
            {
                // While fading in, the name is drawn plain; the live box only takes input once awake.
                UIKit.Shadow(field, "   " + scoreName, cellName, Alpha(Color.white, a));
                return field.x - caption - 12f;
            }

            // Named, so Update can tell when the field has the keyboard.
            GUI.SetNextControlName(ScoreNameControl);
            // Input is capped at 16 characters.
            string typed = GUI.TextField(field, scoreName, 16, scoreNameStyle);
            // Focus is read back by control name on every event, so clicking into or out of the
            // field updates typingName straight away.
            typingName = GUI.GetNameOfFocusedControl() == ScoreNameControl;
            if (typed != scoreName)
            {
                scoreName = typed;
                // Only a non-blank name is written to Coop.PlayerName, so clearing the box never
                // blanks the shared name.
                if (!string.IsNullOrWhiteSpace(typed)) Coop.PlayerName = typed;
            }
            // Blanked out, put the old name back.
            if (!typingName && string.IsNullOrWhiteSpace(scoreName)) scoreName = Coop.PlayerName;
            // The caption's left edge is returned as the limit for FittedHint.
            return field.x - caption - 12f;
        }

        /// <summary>A column's rect, from reference px scaled to the live table width.</summary>
        static Rect Cell(float x0, float s, int col, float y, float height)
        {
            // Example: col 2 at s = 0.9 gives x = x0 + 376 * 0.9 = x0 + 338.4 and width 220 * 0.9
            // = 198.
            return new Rect(x0 + ColX[col] * s, y, ColW[col] * s, height);
        }

        void DrawScoreRows(float x0, float s, float width, float top, float bottom, List<ScoreBoard> others, float pa)
        {
            const int visible = 10;
            // Ten row slots divide the height between top and bottom, so at most ten collapsed
            // rows fit.
            float rowHeight = (bottom - top) / visible;

            // When the expanded record is no longer among the current rows, the expansion is
            // dropped.
            int open = expandedRun != null ? scoreRows.IndexOf(expandedRun) : -1;
            if (open < 0) expandedRun = null;

            // The details panel is at most 430 reference units tall and always leaves room for at
            // least one row.
            float detailHeight = open >= 0 ? Mathf.Min(430f * s, bottom - top - rowHeight) : 0f;
            // Rows are skipped from the top until the open row and its details fit. With 700 units
            // of height, rowHeight 70, details 430 and open = 5: 850, 780 and 710 all overflow, so
            // first becomes 3 (640 fits).
            int first = 0;
            while (open >= 0 && first < open && (open - first + 1) * rowHeight + detailHeight > bottom - top) first++;

            float y = top;
            for (int i = first; i < scoreRows.Count; i++)
            {
                // A row that would pass the bottom by more than one unit ends the list, so partly
                // hidden rows are never drawn.
                if (y + rowHeight - 6 > bottom + 1) break;

                RunRecord rec = scoreRows[i];
                Rect r = new Rect(x0, y, width, rowHeight - 6);
                DrawScoreRow(rec, i, x0, s, width, y, rowHeight - 6, others, pa);

                bool wide = i == open;
                bool hovered = r.Contains(Event.current.mousePosition);
                // The marker shows − on the open row and + otherwise, lit in Gold on hover or when
                // open.
                UIKit.Shadow(new Rect(r.xMax - 34, r.y, 26, r.height), wide ? "−" : "+", cellName,
                             Alpha(hovered || wide ? Gold : Muted, pa));

                // A click on a row opens its details, or closes them if they are open.
                if (pa > 0.5f && GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    // A click on the open row collapses it. A click on another row moves the
                    // expansion there, since only one record is kept.
                    expandedRun = wide ? null : rec;
                    Sfx.Play(SfxId.Click, 0.45f, wide ? 0.95f : 1.15f);
                }

                y += rowHeight;
                // The details take the space right under their row and push every later row down
                // by detailHeight.
                if (wide)
                {
                    // The open row's details go right under it.
                    RunDetails.Draw(new Rect(x0 + 18f, y - 2, width - 18f, detailHeight - 8f), rec, HeroAccent(rec), pa);
                    y += detailHeight;
                }
            }
        }

        void DrawScoreRow(RunRecord rec, int i, float x0, float s, float width, float y, float height,
                          List<ScoreBoard> others, float pa)
        {
            // Row i starts 0.04 s after boardAt, takes 0.25 s, and is also scaled by the table's
            // fade. Row 5 starts 0.2 s after a refresh.
            float a = Appear(Time.unscaledTime - boardAt, 0.04f * i, 0.25f) * pa;
            // Rows not yet started draw nothing at all.
            if (a <= 0f) return;

            float slide = (1f - a) * 24f;    // rows slide into place
            x0 += slide;
            Rect r = new Rect(x0, y, width, height);

            Color accent = HeroAccent(rec);
            // Only local records can be marked. The one whose Id equals HighScores.LastId gets the
            // pulsing frame and LAST RUN tag.
            bool mine = !rec.Online && rec.Id == HighScores.LastId;

            // Medal tint for the top three, the hero's accent strip, and a pulsing frame on the latest run.
            Rect row = HudKit.Panel(r, HudKit.Slab, 2.5f, a);
            if (i < Medals.Length) UIKit.Fade(row, UIKit.Side.Left, Alpha(Medals[i], 0.16f * a));
            UIKit.Fill(new Rect(row.x, row.y, 5, row.height), Alpha(accent, a));
            UIKit.Fill(new Rect(row.x + 5, row.y, 2, row.height), Alpha(HudKit.Ink, a));
            if (mine)
                UIKit.Frame(row, Alpha(Gold, (0.55f + 0.3f * Mathf.Sin(Time.unscaledTime * 4f)) * a), 2f);

            // Digit formats the rank. Rank 10 is past the cached table and comes from ToString.
            HudKit.Letter(Cell(x0, s, 0, y, height), Digit(i + 1), rankStyle, Alpha(i < Medals.Length ? Medals[i] : Muted, a), 2f);

            Rect nameCell = Cell(x0, s, 1, y + 4, 32);
            // Online rows show the player's name and local rows the hero's name, in the hero's
            // accent.
            UIKit.Shadow(nameCell, rec.Online ? rec.Player : rec.CharacterName, cellName, Alpha(accent, a));
            if (mine)
            {
                measure.text = rec.CharacterName;
                // The tag sits 10 units after the measured name, but never more than 70 units from
                // the cell's right end, so the 66-wide tag stays inside the cell.
                float tagX = nameCell.x + Mathf.Min(cellName.CalcSize(measure).x + 10, nameCell.width - 70);
                Rect tag = new Rect(tagX, nameCell.y + 6, 66, 20);
                UIKit.Fill(tag, Alpha(HudKit.Ink, a));
                UIKit.Fill(HudKit.Inset(tag, 2f), Alpha(ComicTheme.Yellow, a));
                ComicTheme.Label(new Rect(tag.x, tag.y - 1, tag.width, tag.height), "LAST RUN", tagStyle, Alpha(HudKit.Ink, a));
            }

            Difficulty.Profile mode = Difficulty.Get((DifficultyLevel)rec.Difficulty);
            // Online rows show hero plus player count or date. Local co-op rows name the crew when
            // one is stored, and other local rows show the date.
            string sub = rec.Online
                ? $"{rec.CharacterName}   ·   {(rec.Coop ? $"{rec.Players} players" : Date(rec))}"
                : rec.Coop ? (string.IsNullOrEmpty(rec.Crew) ? $"{rec.Players} players" : "with " + rec.Crew) : Date(rec);
            // The difficulty name is wrapped in a rich-text colour tag built from its profile
            // colour, then joined to the subline.
            UIKit.Shadow(Cell(x0, s, 1, y + 34, 22), "<color=#" + UIKit.Hex(mode.Color) + ">" + mode.Name + "</color>   ·   " + sub,
                         cellSmall, Alpha(Muted, a));

            // The open board's score is the large gold figure. The other boards follow in smaller
            // white text.
            HudKit.Letter(Cell(x0, s, 2, y, height), HighScores.Format(board, rec), scoreStyle, Alpha(Gold, a), 2f);

            for (int o = 0; o < others.Count; o++)
                UIKit.Shadow(Cell(x0, s, 3 + o, y, height), HighScores.Format(others[o], rec), cellStyle,
                             new Color(1, 1, 1, 0.85f * a));

            // Online runs only show whether they won.
            if (rec.Online)
            {
                // Online rows show only VICTORY or a dash, then return before the local result and
                // stage lines.
                Rect onlineCell = Cell(x0, s, 6, y + 4, 32);
                UIKit.Shadow(onlineCell, rec.Won ? "VICTORY" : "-", cellName, Alpha(rec.Won ? Gold : Muted, a));
                return;
            }

            string result;
            Color resultColor;
            // A run that won and then died shows "Won, then died" in Gold. Any ending other than
            // Died or Won falls to the quit variants.
            switch (rec.Outcome)
            {
                case RunEnding.Died:      result = rec.Won ? "Won, then died" : "Died";   resultColor = rec.Won ? Gold : Danger; break;
                case RunEnding.Won:       result = "VICTORY";                             resultColor = Gold;                     break;
                default:                  result = rec.Won ? "Won, then quit" : "Quit";   resultColor = rec.Won ? Gold : Muted;  break;
            }
            Rect resultCell = Cell(x0, s, 6, y + 4, 32);
            UIKit.Shadow(resultCell, result, cellName, Alpha(resultColor, a));

            // The region is appended only when one was recorded, giving "Stage 3" or "Stage 3  ·
            // region".
            string stageLine = string.IsNullOrEmpty(rec.Region)
                ? $"Stage {rec.Stage}"
                : $"Stage {rec.Stage}  ·  {rec.Region}";
            UIKit.Shadow(Cell(x0, s, 6, y + 34, 22), stageLine, cellSmall, Alpha(Muted, a));
        }

        /// <summary>The hero a run was played as, or the default accent for one whose hero no longer exists.</summary>
        static Color HeroAccent(RunRecord r)
        {
            // Linear search by id over the roster. A record whose hero id matches none falls back
            // to Bone.
            foreach (CharacterDefinition def in CharacterRoster.All)
                if (def.Id == r.CharacterId) return def.Accent;
            return Bone;
        }

        /// <summary>Local-date label for a run; runs that predate dated records have none.</summary>
        static string Date(RunRecord r)
        {
            // A When of zero or less means no date was stored, and an empty string is shown.
            if (r.When <= 0) return "";
            // When is read as UTC ticks and converted to the player's local time.
            System.DateTime local = new System.DateTime(r.When, System.DateTimeKind.Utc).ToLocalTime();
            // Dates in the current year omit the year, as in "Mar 4"; older ones keep it, as in
            // "Mar 4, 2023".
            return local.Year == System.DateTime.Now.Year ? local.ToString("MMM d") : local.ToString("MMM d, yyyy");
        }

        // ---- Character Selection page --------------------------------------
        void DrawCharacters(float w, float h)
        {
            CharacterDefinition[] defs = CharacterRoster.All;
            float t = Time.unscaledTime - pageOpened;
            // The details panel takes what is left after about 850 units for the grid and
            // difficulty picker, kept between 480 and 820. At w = 1920 it is capped at 820; at w =
            // 1280, 430 is raised to 480.
            float detailsWidth = Mathf.Clamp(w - 430f - 420f, 480f, 820f);
            // The right fade covers the panel plus 260 units so the details sit on darker ground.
            Backdrop(w, h, left: 520f, right: detailsWidth + 260f);

            float appear = Appear(t, 0f, 0.35f);
            HudKit.Letter(new Rect(34 - (1 - appear) * 30, 14, 760, 80), "PICK YOUR DISASTER", header, Alpha(Gold, appear), 3f);
            int unlocked = Progression.HeroesUnlocked;
            UIKit.Shadow(new Rect(36, 84, 500, 30),
                         unlocked >= defs.Length
                             ? $"All {defs.Length} are unlocked. None are qualified."
                             : $"{unlocked} of {defs.Length} unlocked. None are qualified.",
                         UIKit.Small, new Color(1, 1, 1, 0.75f * appear));

            // Two columns of cards; 1-9 and 0 pick the first ten.
            int hovered = -1;
            // Cards are staggered 0.025 s apart after a 0.05 s start, each taking 0.3 s.
            for (int i = 0; i < defs.Length; i++)
            {
                float appear2 = Appear(t, 0.05f + i * 0.025f, 0.3f);
                // Each card slides in from up to GridX units left of its grid slot.
                Rect r = new Rect(GridX + (i % 2) * (CardW + CardGap) - (1 - appear2) * GridX, GridY + (i / 2) * (CardH + CardGap), CardW, CardH);
                bool isSel = i == selected;
                bool isHover = r.Contains(Event.current.mousePosition);
                if (isHover) hovered = i;
                // The invisible button comes before the card is drawn. A click selects even a
                // locked hero, so its goal shows in the details panel.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) Select(i);
                // Focus eases in on hover or selection, keyed per card by CardKey + i.
                DrawCard(r, defs[i], i, isSel, UIKit.Ease(CardKey + i, isHover || isSel, 9f), appear2);
            }
            // The hovered index is stored only on Repaint, so Update reads the value from the last
            // drawn frame rather than from a layout or input pass.
            if (Event.current.type == EventType.Repaint) this.hovered = hovered;

            if (UIKit.Button(new Rect(GridX, h - 94, 400, 64), "BACK", Gold, false, "Esc")) Go(Page.Title);

            float pa = Appear(t, 0.05f, 0.35f);
            // The details panel slides in from 60 units right of its resting place.
            Rect panel = new Rect(w - detailsWidth - 40 + (1 - pa) * 60, GridX, detailsWidth, h - 60);
            // The difficulty picker is placed in the gap between the card grid, which ends near x
            // = 478, and the details panel.
            DrawDifficulty(478f, w - detailsWidth - 98, h);
            Color accent = selected >= 0 ? defs[selected].Accent : Gold;
            Rect sheet = HudKit.Sheet(new Rect(panel.x - 28, panel.y - 16, panel.width + 48, panel.height + 32), accent, pa);
            UIKit.Fade(new Rect(sheet.x, sheet.y + 5, sheet.width, 240), UIKit.Side.Top, Alpha(accent, 0.08f * pa));

            // With no hero picked, the panel shows a pulsing invitation and returns before any
            // details are drawn.
            if (selected < 0)
            {
                // An empty panel reads as "the game forgot to fill this in"; an invitation doesn't.
                float pulse = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 3f);
                HudKit.Letter(new Rect(panel.x, h * 0.42f - 10, panel.width, 80), "CHOOSE A CHARACTER", placeholder, new Color(1, 1, 1, pulse * pa), 2.5f);
                UIKit.Shadow(new Rect(panel.x, h * 0.42f + 62, panel.width, 40), "Click a card, press 1-9 / 0, or use the arrow keys", UIKit.Center, new Color(1, 1, 1, 0.6f * pa));
                return;
            }

            DrawDetails(defs[selected], panel);
        }

        void DrawCard(Rect r, CharacterDefinition def, int i, bool isSel, float k, float a)
        {
            // Locked heroes get their own card layout and return early.
            if (!Progression.Unlocked(def))
            {
                DrawLockedCard(r, def, i, isSel, k, a);
                return;
            }

            Color accent = def.Accent;
            Rect card = HudKit.Panel(r, HudKit.Slab, 3f, a);
            UIKit.Fade(card, UIKit.Side.Left, Alpha(accent, (0.06f + 0.2f * k + (isSel ? 0.1f : 0f)) * a));

            // Accent strip down the left side, widest on the selected card, with an ink rule behind it.
            float barW = isSel ? 9f : Mathf.Round(4f + 4f * k);
            // The strip is 9 units wide when selected; otherwise it grows from 4 to 8 with focus,
            // rounded to whole units, so k = 0.5 gives 6.
            UIKit.Fill(new Rect(card.x, card.y, barW, card.height), Alpha(accent, a));
            UIKit.Fill(new Rect(card.x + barW, card.y, 2f, card.height), Alpha(HudKit.Ink, a));
            if (isSel)
                UIKit.Frame(card, Alpha(accent, 0.9f * a), 2f);

            ComicTheme.Fit(smallName, def.Name, r.width - 64, 21, 14);
            UIKit.Shadow(new Rect(r.x + 16, r.y + 8, r.width - 64, 30), def.Name, smallName,
                         Alpha(isSel ? accent : Color.white, a));
            // Only the first ten cards get key caps. (i + 1) % 10 makes card 10 show "0", matching
            // the "1-9 / 0" hint.
            if (i < 10)
            {
                string hint = Digit((i + 1) % 10);
                UIKit.KeyCap(r.xMax - 10 - UIKit.KeyCapWidth(hint, 24), r.y + 10, 24, hint, 0.8f * a);
            }
            UIKit.Shadow(new Rect(r.x + 16, r.y + 38, r.width - 24, 40), def.Title, smallTitle, new Color(1, 1, 1, 0.75f * a));

            // The card's complexity meter uses 9-unit beads and a 44-unit word column, so long
            // words shrink in Complexity.
            Complexity(r.x + 16, r.yMax - 17, def.Complexity, 9f, ComplexityWord, 15, 44, a);

            HudKit.Letter(new Rect(r.x + 104, r.yMax - 24, 24, 24), "HP", HudKit.Display(14, TextAnchor.MiddleLeft), new Color(1, 1, 1, 0.7f * a), 1.5f);
            UIKit.Pips(new Rect(r.x + 124, r.yMax - 17, 62, 9), def.Durability, accent, a);

            // Stickers: the recommended first pick, and heroes not looked at yet.
            if (def.FirstRunPick)
                ComicCollector.Sticker(new Rect(r.xMax - 116, r.y - 8, 74, 20), "START HERE", a);
            // The NEW sticker stays until Select marks the hero seen.
            if (Progression.IsNew(def.Id))
                ComicCollector.Sticker(new Rect(r.xMax - 86, r.y - 6, 44, 20), "NEW", a);
        }

        /// <summary>
        /// A locked hero's card: same geometry, name and key hint, dulled, with the unlock goal
        /// and its progress in place of the stats.
        /// </summary>
        void DrawLockedCard(Rect r, CharacterDefinition def, int i, bool isSel, float k, float a)
        {
            // The goal can be null. The card then reads "Locked" and draws no gauge.
            HeroUnlock goal = Progression.For(def.Id);
            Color muted = new Color(0.55f, 0.52f, 0.5f);

            Rect card = HudKit.Panel(r, new Color(0.035f, 0.032f, 0.042f, 0.94f), 3f, a);
            UIKit.Fade(card, UIKit.Side.Left, new Color(1, 1, 1, (0.02f + 0.06f * k) * a));

            // Same strip and focus treatment as a live card, dulled.
            float barW = isSel ? 9f : Mathf.Round(4f + 4f * k);
            // A locked card shows the hero's accent on its strip only when selected; otherwise the
            // strip is grey.
            UIKit.Fill(new Rect(card.x, card.y, barW, card.height), Alpha(isSel ? def.Accent : muted, 0.6f * a));
            UIKit.Fill(new Rect(card.x + barW, card.y, 2f, card.height), Alpha(HudKit.Ink, a));
            if (isSel)
                UIKit.Frame(card, Alpha(def.Accent, 0.7f * a), 2f);

            UnlocksPage.Padlock(new Rect(r.x + 16, r.y + 12, 14, 18), Alpha(muted, a));
            ComicTheme.Fit(smallName, def.Name, r.width - 86, 21, 14);
            UIKit.Shadow(new Rect(r.x + 38, r.y + 8, r.width - 86, 30), def.Name, smallName, Alpha(muted, a));
            if (i < 10)
            {
                string hint = Digit((i + 1) % 10);
                UIKit.KeyCap(r.xMax - 10 - UIKit.KeyCapWidth(hint, 24), r.y + 10, 24, hint, 0.5f * a);
            }
            UIKit.Shadow(new Rect(r.x + 16, r.y + 38, r.width - 24, 40),
                         goal != null ? goal.Text : "Locked", smallTitle,
                         new Color(1, 1, 1, 0.6f * a));

            // The gauge fill comes from Progression.Fraction for the hero's goal.
            if (goal != null)
                HudKit.Gauge(new Rect(r.x + 16, r.yMax - 16, r.width - 32, 9), Progression.Fraction(goal),
                             Alpha(def.Accent, 0.85f), 2f, 0f, a);
        }

        /// <summary>
        /// Easy / Normal / Hard, plus the daily-run toggle above them. An armed daily run is
        /// always on Normal.
        /// </summary>
        void DrawDifficulty(float left, float right, float h)
        {
            // The picker is at most 620 wide and is skipped entirely below 240, so narrow windows
            // show no difficulty row.
            float width = Mathf.Min(right - left, 620f);
            if (width < 240f) return;
            float x0 = left + (right - left - width) * 0.5f;
            float y = h - 94f;

            // An armed daily run is on Normal, so the picker shows Normal and ignores clicks.
            const float gap = 10f;
            // Three buttons share the width with two 10-unit gaps. At width 620 each is (620 - 20)
            // / 3 = 200.
            float cell = (width - gap * 2f) / 3f;
            bool locked = DailyRun.Armed;
            // An armed daily run is shown as Normal, whatever the saved difficulty.
            DifficultyLevel cursor = locked ? DifficultyLevel.Normal : GameSettings.Difficulty;

            Rect sheet = new Rect(x0 - 16, y - 96, width + 32, 176);
            HudKit.Sheet(sheet, Difficulty.Get(cursor).Color, 1f);

            HudKit.Letter(new Rect(x0, y - 86, width, 26), "DIFFICULTY", heading, Gold, 1.5f);
            UIKit.Shadow(new Rect(x0, y - 58, width, 50),
                         locked ? "The daily run is on Normal for everyone, so its board is fair." : Difficulty.Get(cursor).Blurb,
                         UIKit.Small, new Color(1, 1, 1, 0.8f));

            for (int i = 0; i < 3; i++)
            {
                var level = (DifficultyLevel)i;
                Difficulty.Profile profile = Difficulty.Get(level);
                Rect r = new Rect(x0 + i * (cell + gap), y, cell, 64);
                // A click changes difficulty only when it picks a different level and no daily run
                // is armed. The change is saved to disk at once.
                if (UIKit.Button(r, profile.Name.ToUpperInvariant(), profile.Color, level == cursor) && level != cursor && !locked)
                {
                    GameSettings.Difficulty = level;
                    GameSettings.Save();
                }
            }

            // The daily toggle sits just above the difficulty panel.
            float dailyRowY = sheet.y - 14 - 56;
            // The toggle is lit exactly when a daily run is armed.
            if (UIKit.Button(new Rect(x0, dailyRowY, width, 56), locked ? "DAILY RUN  ·  ON" : "DAILY RUN  ·  OFF", Gold, locked))
            {
                // Each click flips DailyRun.Armed and plays a higher click when arming.
                DailyRun.Armed = !locked;
                Sfx.Play(SfxId.Click, 0.5f, locked ? 0.9f : 1.2f);
            }

            // Streak and what is waiting: best, streak, daily chest.
            int streak = DailyRun.Streak;
            // The reward line varies: today's result and streak when already played, the streak at
            // stake when one is running, and a plain pitch otherwise.
            string reward = DailyRun.DoneToday
                ? $"Today's done ({streak} day{(streak == 1 ? "" : "s")} in a row). Play it again to beat {HighScores.Clock(DailyRun.BestToday)}."
                : (streak > 0
                    ? $"{streak} day{(streak == 1 ? "" : "s")} in a row: finish today's to keep it going, and bank a free chest."
                    : "Today's map, the same for everyone. Finish it to bank a free chest for your next run.");
            // A waiting daily chest is mentioned after whichever line was chosen.
            if (DailyRun.ChestWaiting) reward += "  A daily chest is waiting.";
            UIKit.Shadow(new Rect(x0 - 40, dailyRowY - 30, width + 80, 28), reward, UIKit.Small,
                         new Color(1f, 0.92f, 0.7f, 0.85f));
        }

        /// <summary>One rating row: comic label + pip meter.</summary>
        void Rating(float x, float y, string label, int value, Color accent, float column)
        {
            HudKit.Letter(new Rect(x, y - 3, 90, 24), label, heading, new Color(1, 1, 1, 0.8f), 1.5f);
            // The pips get the column minus 84, at most 90. A 230 column gives 90; a 150 column
            // gives 66.
            UIKit.Pips(new Rect(x + 74, y + 2, Mathf.Min(90f, column - 84f), 14f), value, accent, 1f);
        }

        /// <summary>
        /// Three beads lit up to the complexity band, followed by the band's word in its colour.
        /// </summary>
        void Complexity(float x, float y, int level, float pip, string[] words, int size, float width, float a = 1f)
        {
            // The level is clamped to 1..3 and then made zero-based, so 0 or below lights one bead
            // and 5 lights all three.
            int lit = Mathf.Clamp(level, 1, 3) - 1;
            Color colour = ComplexityColor[lit];
            for (int i = 0; i < 3; i++)
            {
                Rect bead = new Rect(x + i * (pip + 3), y, pip, pip);
                UIKit.Fill(bead, Alpha(HudKit.Ink, a));
                // Bigger beads get a thicker ink border, 2 units instead of 1.5.
                Rect well = HudKit.Inset(bead, pip >= 12f ? 2f : 1.5f);
                if (i <= lit) HudKit.Lit(well, 0, 1, colour, a, false);
                else UIKit.Fill(well, Alpha(HudKit.Well, a));
            }
            // Shrink the word until it fits the column.
            string report = words[lit];
            while (size > 12 && HudKit.Width(report, HudKit.Display(size, TextAnchor.MiddleLeft)) > width) size--;
            // The word's font size was shrunk one step at a time, down to 12, until it fit the
            // width. It sits after the three beads, vertically centred on them.
            HudKit.Letter(new Rect(x + 3 * (pip + 3) + 5, y + pip * 0.5f - 12, width + 10, 24), report,
                          HudKit.Display(size, TextAnchor.MiddleLeft), Alpha(colour, a), 1.5f);
        }

        void DrawDetails(CharacterDefinition def, Rect panel)
        {
            // tPage goes from 0 to 1 over 0.25 s after pageStart, so picking a different hero
            // re-fades the panel.
            float x = panel.x, y = panel.y, w = panel.width;
            // Per-character fade so choosing someone different isn't an instant snap.
            float tPage = Mathf.Clamp01((Time.unscaledTime - pageStart) * 4f);

            // Name first, shrunk if it would not fit the panel.
            string titleText = def.Name.ToUpper();
            // The size is reset before measuring because nameStyle is shared and keeps any shrunk
            // size from an earlier hero.
            nameStyle.fontSize = 60;
            measure.text = titleText;
            float nameWidth = nameStyle.CalcSize(measure).x;
            // A name measuring 900 units wide in a 820-unit panel gets floor(60 * 820 / 900) = 54.
            if (nameWidth > w) nameStyle.fontSize = Mathf.FloorToInt(60 * w / nameWidth);

            HudKit.Letter(new Rect(x, y - 6, w, 84), titleText, nameStyle, def.Accent, 3f);

            // The recommendation rides beside the title, or above its right end when the name
            // is too long for both.
            if (def.FirstRunPick)
            {
                // The badge is its text width plus 24 units of padding.
                float badgeW = HudKit.Width("RECOMMENDED FIRST RUN", HudKit.Display(19, TextAnchor.MiddleCenter)) + 24;
                float titleWidth = Mathf.Min(nameWidth, w);
                // The badge sits 20 units right of the title when it fits; otherwise it moves
                // above the title's right end.
                ComicCollector.Sticker(titleWidth + 20 + badgeW <= w
                                           ? new Rect(x + titleWidth + 20, y + 23, badgeW, 26)
                                           : new Rect(x + w - badgeW, y - 16, badgeW, 26), "RECOMMENDED FIRST RUN", 1f);
            }

            y += 70;
            // UIKit.Paragraph returns the height it used, so y advances by exactly what was drawn.
            y += UIKit.Paragraph(x, y, w, def.Title + "   " + def.Quote, UIKit.Label, Gold) + 8;

            // Ratings in three columns, two rows.
            float pipColumn = Mathf.Min(w / 3f, 230f);
            // Ratings fill a grid of two rows with three columns each, at most 230 units per
            // column. Complexity takes the top-right cell.
            Rating(x, y + 4, "HP", def.Durability, def.Accent, pipColumn);
            Rating(x + pipColumn, y + 4, "SPEED", def.Mobility, def.Accent, pipColumn);
            // The complexity word gets the rest of the row after two columns, minus 56 for the
            // beads and spacing.
            Complexity(x + pipColumn * 2, y + 6, def.Complexity, 14f, ComplexityLine, 20, w - pipColumn * 2 - 56);

            Rating(x, y + 34, "CROWD", def.Crowd, def.Accent, pipColumn);
            Rating(x + pipColumn, y + 34, "BOSS", def.Boss, def.Accent, pipColumn);
            Rating(x + pipColumn * 2, y + 34, "CHAOS", def.Chaos, def.Accent, pipColumn);
            y += 64;

            y += UIKit.Paragraph(x, y, w, def.Description, UIKit.Small, new Color(1, 1, 1, 0.85f)) + 16;

            // Each Section returns the y below its body, so the sections stack without fixed
            // offsets.
            y = Section(x, y, w, "STARTING WEAPON", def.WeaponName, def.WeaponText, def.Accent);
            y = Section(x, y, w, "UNIQUE MECHANIC", def.MechanicName, def.MechanicText, def.Accent);
            y = Section(x, y, w, "MOVEMENT ABILITY  [E / RIGHT-CLICK]", def.AbilityName, def.AbilityText, def.Accent);
            // Weakness and playstyle have no name line. A null name makes Section print the text
            // alone.
            y = Section(x, y, w, "WEAKNESS", null, def.Weakness, Danger);
            y = Section(x, y, w, "PLAYSTYLE", null, def.Playstyle, Gold);

            // Group the upgrade list by path
            List<string> order = new List<string>();
            // The order list records each path the first time it appears, because Dictionary
            // enumeration order is not guaranteed.
            Dictionary<string, List<string>> byPath = new Dictionary<string, List<string>>();
            foreach (PerkDefinition perk in def.Perks)
            {
                if (!byPath.TryGetValue(perk.Path, out List<string> names))
                {
                    names = new List<string>();
                    byPath[perk.Path] = names;
                    order.Add(perk.Path);
                }
                names.Add(perk.Name);
            }

            Heading(x, y, w, "UPGRADE PATHS", def.Accent);
            y += 22;
            // One paragraph per path, in first-seen order, listing that path's perk names.
            foreach (string path in order)
                y += UIKit.Paragraph(x, y, w, $"<b>{path}:</b> " + string.Join("  ·  ", byPath[path]), UIKit.Small, Color.white) + 2;

            y += 8;
            y += UIKit.Paragraph(x, y, w, $"<b>Late-run goal:</b> {def.LateRunGoal}", UIKit.Small, new Color(1, 1, 1, 0.6f));

            // Big action button slides in with the rest of the panel.
            Rect confirm = new Rect(x + w * (1f - tPage) * 0.3f, panel.yMax - 84, w, 84);
            // null means the hero is unlocked. Otherwise it holds the goal shown on the banner.
            HeroUnlock locked = Progression.Unlocked(def) ? null : Progression.For(def.Id);
            if (locked == null)
            {
                // Unlocked heroes get the confirm button, which calls the same Begin as Enter.
                if (UIKit.Button(confirm, "BEGIN RUN AS " + def.Name.ToUpper(), def.Accent, true, "Enter")) Begin();
                return;
            }

            // Locked: a banner with the goal and its progress, shaking briefly after a refused start.
            float refused = Mathf.Clamp01(1f - (Time.unscaledTime - lockedAt) / 0.6f);
            // refused falls from 1 to 0 over 0.6 s after lockedAt. The shake swings up to 8 units
            // at 60 rad/s and dies out with it.
            float shake = refused * Mathf.Sin((Time.unscaledTime - lockedAt) * 60f) * 8f;
            Rect banner = new Rect(confirm.x + shake, confirm.y, confirm.width, confirm.height);
            // The banner takes the confirm button's place and moves with the shake.
            Rect face = HudKit.Panel(banner, new Color(0.05f, 0.045f, 0.06f, 0.95f), 3f, 1f);
            UIKit.Fill(face, new Color(Danger.r, Danger.g, Danger.b, 0.25f * refused));
            // The frame blends from the hero's accent to Danger and brightens while the refusal is
            // fresh.
            UIKit.Frame(face, Alpha(Color.Lerp(def.Accent, Danger, refused), 0.35f + 0.5f * refused), 2f);
            UnlocksPage.Padlock(new Rect(banner.x + 22, banner.y + 18, 20, 26), Color.Lerp(Gold, Danger, refused));
            string hint = $"<b>LOCKED</b>   ·   {locked.Text}";
            // The locked line is passed to ComicTheme.Fit with the banner width minus 80, sizes 22
            // down to 15.
            ComicTheme.Fit(lockedLine, hint, banner.width - 80, 22, 15);
            UIKit.Shadow(new Rect(banner.x + 60, banner.y + 10, banner.width - 80, 34), hint, lockedLine, Color.white);
            // The bar leaves 300 units of the banner free on the right, where the progress text
            // goes.
            Rect bar = new Rect(banner.x + 60, banner.y + 52, banner.width - 300, 13);
            HudKit.Gauge(bar, Progression.Fraction(locked), def.Accent, 2.5f, 0f, 1f);
            UIKit.Shadow(new Rect(bar.xMax + 16, banner.y + 44, 220, 30), Progression.ProgressText(locked),
                         UIKit.Small, Alpha(Muted, 0.95f));
        }

        /// <summary>A comic-style section heading with a short accent rule beneath it.</summary>
        void Heading(float x, float y, float width, string label, Color accent)
        {
            // The rule under the heading is at most 420 units wide, whatever the section width.
            HudKit.Letter(new Rect(x, y - 1, width, 22), label, heading, accent, 1.5f);
            UIKit.Fade(new Rect(x, y + 21, Mathf.Min(width, 420f), 1f), UIKit.Side.Left, Alpha(accent, 0.4f));
        }

        /// <summary>
        /// Draws a heading and its body, and returns the y 12 units below the body for the next
        /// section.
        /// </summary>
        float Section(float x, float y, float width, string label, string name, string text, Color accent)
        {
            Heading(x, y, width, label, accent);
            y += 22;

            // A named entry starts with its name in bold and a full stop, followed by the text.
            string body = name != null ? $"<b>{name}.</b> {text}" : text;
            y += UIKit.Paragraph(x, y, width, body, UIKit.Small, Color.white);
            return y + 12;
        }
    }
}
