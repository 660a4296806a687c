/*
 * Draws the pause screen and holds the HUD's cached display state and helper types, plus the card
 * objects fed to the headline feed. DrawPause dims the screen, then either hands the whole frame
 * to the settings or bug report panel or lays out a column of menu buttons, with the PAUSED title
 * and build panel drawn only on repaint. The FirstTime enum sizes the tip arrays, and the
 * end-of-run arrays and EndSheet slots share a four-entry order. QuietPick turns either an upgrade
 * option or a collector pull into one feed entry, and Add staggers each entry's start age behind
 * the previous one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public partial class HUD : MonoBehaviour
    {
        private void DrawPause(GameManager gm, float w, float h)
        {
            // With the inventory or map open, that panel owns the screen, so the pause menu draws
            // nothing, not even the dim layer.
            if (InventoryPanel.IsOpen || MapHUD.IsOpen)
                return;

            UIKit.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.5f));
            // Settings mode replaces the menu entirely; whichever panel is active returns true
            // when it is finished, which drops back to the button column on the next pass.
            if (SettingsOpen)
            {
                bool done = BugReport.PanelOpen ? BugReport.DrawPanel(w, h) : SettingsPanel.Draw(w, h);
                if (done)
                    SettingsOpen = false;
                return;
            }

            Color gold = HudKit.Gold;
            // With the Report a Bug button the menu has one more row, so rows sit 74 apart instead
            // of 80 and the column starts higher (0.36 of the height instead of 0.38).
            float step = BugReport.Ready ? 74f : 80f;
            // Takes the smaller of a column centred on the screen (w/2 - 170, so 790 at w = 1920)
            // and a limit measured from the right edge, so the column moves left rather than
            // overlap the stats area; it is rounded to whole pixels.
            float left = Mathf.Round(Mathf.Min(w * 0.5f - 170f, w - Edge - StatsWidth - EndPad - QuietTop));
            float top = h * (BugReport.Ready ? 0.36f : 0.38f);
            float center = left + 170f;

            // Row n sits n steps below top; a fractional n is allowed.
            Rect Row(float n) => new Rect(left, top + step * n, QuietTop, FlapRadius);

            // Decoration is drawn only in the Repaint event, while the buttons below run in every
            // event so their clicks are still handled.
            if (Event.current.type == EventType.Repaint)
            {
                UIKit.Glow(new Rect(center - 320f, h * RevealFlip - 40f, 640f, 170f), new Color(0f, 0f, 0f, 0.5f));
                HudKit.Letter(new Rect(center - 400f, h * RevealFlip, 800f, 90f), "PAUSED", HudKit.Display(84, TextAnchor.MiddleCenter), HudKit.Paper, 3f);
                // The build panel's width is capped at 620 and otherwise ends 58 to the left of
                // the button column.
                DrawBuildPanel(new Rect(30f, h * 0.16f, Mathf.Min(620f, left - 58f), h * 0.66f));
            }

            if (UIKit.Button(Row(0f), "Resume", gold, false, "Esc"))
                gm.Resume();
            if (UIKit.Button(Row(1f), "Inventory", gold, false, "I"))
                InventoryPanel.Show(true);
            if (UIKit.Button(Row(2f), "World Map", gold, false, "M"))
                MapHUD.OpenFromPause();
            if (UIKit.Button(Row(3f), "Settings", gold, false, null))
                SettingsOpen = true;
            // Controls opens the same settings panel, switched to its controls view first.
            if (UIKit.Button(Row(4f), "Controls", gold, false, null))
            {
                SettingsPanel.ShowControls();
                SettingsOpen = true;
            }

            float row = 5f;
            // Cleared on each pass through the menu, so the settings branch above falls back to
            // SettingsPanel unless the Report a Bug press below opens the bug panel.
            BugReport.PanelOpen = false;
            // row++ shifts the rows below it only when the bug button is shown: with it, Restart
            // is row 6 and Main Menu row 7, otherwise rows 5 and 6.
            if (BugReport.Ready && UIKit.Button(Row(row++), "Report a Bug", gold, false, null))
            {
                BugReport.Open();
                SettingsOpen = true;
            }
            if (UIKit.Button(Row(row), "Restart", gold, false, null))
                gm.Restart();
            if (UIKit.Button(Row(row + 1f), "Main Menu", gold, false, null))
                gm.QuitToMenu();

            Difficulty.Profile difficulty = Difficulty.Current;
            GUIStyle body = HudKit.Body(18, TextAnchor.MiddleCenter, false);
            // The difficulty line keeps the profile's colour but fixes its alpha at 0.85.
            UIKit.Shadow(new Rect(center - 300f, h - 76f, RevealBackWidth, 30f), difficulty.Name + " difficulty", body,
                new Color(difficulty.Color.r, difficulty.Color.g, difficulty.Color.b, 0.85f));
            UIKit.Shadow(new Rect(center - 300f, h - 46f, RevealBackWidth, 30f), BuildInfo.Label, body, new Color(1f, 0.96f, 0.88f, 0.55f));
        }

        private int buildVersion = -1;
        private string buildText = "";
        private readonly UpgradeOption[] handOpts = new UpgradeOption[4];
        private float stampFor = -10f;
        private readonly List<Vector2[]> comicQuads = new List<Vector2[]>();

        /// <summary>
        /// Count must stay last, because its value sizes tipWaiting and tipSeen; a new tip goes
        /// before it.
        /// </summary>
        private enum FirstTime
        {
            Hero,
            LevelUp,
            Seal,
            Warden,
            Vendor,
            Chest,
            Torch,
            Map,
            Count,
        }

        /// <summary>
        /// Per-HUD pending flags, indexed by FirstTime.
        /// </summary>
        private readonly bool[] tipWaiting = new bool[(int)FirstTime.Count];
        private int tipShowing = -1;
        private int tipHeld = -1;
        private Color vendorTint = HudKit.Gold;

        private float tipRunTime = -1f;
        private float tipX = 112f;
        private float tipTop = 100f;
        private float tipWidth = 420f;

        /// <summary>
        /// Pre-sized for 600 entries so the list does not have to grow while filling.
        /// </summary>
        private readonly List<Bit> bits = new List<Bit>(600);
        private float bitsAt = -1f;
        private float flashFade = 6f;
        private float packShownFor = -1f;
        private float tearFor = -1f;
        /// <summary>
        /// shownAt and shownFlair hold four slots, the same count as handOpts.
        /// </summary>
        private float[] shownAt = new float[4];
        private int[] shownFlair = new int[4];
        private float binderPulse = -10f;
        private int badgeLevel = -1;
        private int clockShown = -1;
        private int killsShown = -1;
        private int hpShown = -1;
        private int hpMaxShown = -1;
        private int shieldShown = -1;
        private int coolShown = -1;
        private int torchLitShown = -1;
        private int torchAllShown = -1;
        private int castleShown = -1;
        private string levelText = "";
        private string clockText = "";
        private string killsText = "";
        private string hpText = "";
        private string shieldText = "";
        private string coolText = "";
        private string torchText = "";
        private string headlineText = "";
        private float levelAt = -10f;
        private float objectiveAt = -10f;
        private float abilityReadyAt = -10f;
        private bool abilityWasReady = true;
        private float trailFrac = 1f;
        private float trailLast = 1f;
        private string heroName = "";
        private string heroInitials = "";
        private string abilityName = "";
        private float dealtFor = -1f;
        private int cardFocus = -1;
        private float revealSoundsFor = -1f;

        /// <summary>
        /// Six fixed angles with alternating signs.
        /// </summary>
        private static readonly float[] SoundTurn = { -9f, 7f, -5f, 10f, -7f, 6f };
        /// <summary>
        /// EndBoards and EndLabels are parallel: index 0 is time/SURVIVED, then kills, level and
        /// gold, so reordering one without the other mislabels the boards.
        /// </summary>
        private static readonly ScoreBoard[] EndBoards = new[] { ScoreBoard.Time, ScoreBoard.Kills, ScoreBoard.Level, ScoreBoard.Gold };
        private static readonly string[] EndLabels = new[] { "SURVIVED", "KILLS", "LEVEL", "GOLD" };
        private static readonly List<Rect> endChips = new List<Rect>();
        private static int tipsKeys = -1;
        /// <summary>
        /// Static, so tips marked seen are shared by every HUD instance, unlike the per-instance
        /// tipWaiting.
        /// </summary>
        private static readonly bool[] tipSeen = new bool[(int)FirstTime.Count];
        private static readonly Color PackGold = new Color(1f, 0.82f, 0.36f);

        public static float PauseStatsBottom { get; private set; } = 200f;

        /// <summary>
        /// Thirty-two cached strings shared by all instances.
        /// </summary>
        private static readonly string[] digits = new string[32];

        private static int controlKeysFor = -1;
        private static readonly string[] ControlWords = { "Move", "Look", "Jump", "Slide", "Ability", "Map", "Pause" };

        private static readonly GUIContent measure = new GUIContent();

        private struct RowEdge
        {
            public float Start;
            public float End;

            public RowEdge(float start, float end)
            {
                Start = start;
                End = end;
            }
        }

        private struct Lean
        {
            public float Angle;
            public float Shift;

            public Lean(float angle, float shift)
            {
                Angle = angle;
                Shift = shift;
            }
        }

        /// <summary>
        /// One run summary; its four-slot arrays follow the EndBoards order.
        /// </summary>
        private sealed class EndSheet
        {
            public string Key;
            public string HeroName;
            public string Build;
            public string Subtitle;
            public string Difficulty;
            public string ChestsText;
            public string SpentText;
            public string CountText;
            public float At;
            public float NextTick;
            public int Played;
            public CharacterDefinition Hero;
            public Color BuildColor;
            public Color DifficultyColor;
            public readonly double[] Values = new double[4];
            public readonly string[] Finals = new string[4];
            public readonly string[] Standing = new string[4];
            public readonly bool[] Best = new bool[4];
            public readonly List<int> Items = new List<int>();
            public readonly List<int> Stacks = new List<int>();
            public readonly List<EndUnlock> Unlocks = new List<EndUnlock>();
            public readonly List<Collectibles.Pull> Pulls = new List<Collectibles.Pull>();
            public readonly List<string> Close = new List<string>();
            public readonly List<RunHooks.Badge> Badges = new List<RunHooks.Badge>();
            /// <summary>
            /// ItemsSeen, UnlocksSeen and PullsSeen start at -1, and BestsSeen at int.MinValue,
            /// below any real count.
            /// </summary>
            public int ItemsSeen = -1;
            public int UnlocksSeen = -1;
            public int PullsSeen = -1;
            public int BestsSeen = int.MinValue;
        }

        private sealed class FirstTip
        {
            public string Pref;
            public string Title;
            public string Line;
            public string Badge;
            public MapIcon Icon;
            public Color Tint;
            public string[] Caps;
            public string[] Words;
            public float Seconds;
        }

        private struct Bit
        {
            public Vector2 Pos;
            public Vector2 Vel;
            public float Born;
            public float Life;
            public float Size;
            public float Spin;
            public float Angle;
            public float Gravity;
            public float Drag;
            public Color Color;
            public byte Shape;
        }

        private struct EndUnlock
        {
            public string Name;
            public string Note;
            public Color Color;
            public CharacterDefinition Hero;
            public int Item;
        }

        private struct StripLook
        {
            public bool Comic;
            public Rect Top;
            public CardPack Pack;
            public float Now;
            public float Tease;
            public Color Best;
            public Color Foil;
            public Color Shine;
            public Color Trim;
            public int Power;
        }
    }

    /// <summary>
    /// One quiet pick card on its way to the feed. A collector card travels the same path.
    /// </summary>
    public sealed class QuietPick
    {
        public const float Stagger = 0.2f;
        public readonly UpgradeOption Option;
        public readonly CardLook Look;
        public readonly Collectible Collector;
        public readonly string Kind;
        public readonly string Title;
        public readonly string Line;
        public readonly Color Color;
        public readonly int Flair;
        public float Age;
        public bool Sounded;

        /// <summary>
        /// Seconds on screen by flair: 4 or more gives 7, 3 gives 6, 2 gives 5, and anything lower,
        /// including 0 and negatives, gives 4.
        /// </summary>
        public float Life
        {
            get
            {
                return Flair >= 4
                    ? 7f
                    : Flair == 3
                        ? 6f
                        : Flair == 2
                            ? 5f
                            : 4f;
            }
        }

        public QuietPick(UpgradeOption o)
        {
            Option = o;
            Look = UpgradeCards.Look(o);
            Flair = CardPack.Flair(o);
            Color = UpgradeCards.FrameColor(o);
            // Uses the reveal word for this flair when there is one, otherwise the plain label.
            string ceremony = UpgradeCards.RevealWord(o, Flair) ?? UpgradeCards.Label(o);
            // The chip is appended only when it exists and is not the generic "UPGRADE"; for
            // example, ceremony "RARE" with chip "WEAPON" gives "RARE  ·  WEAPON".
            Kind = Look.Chip != null && Look.Chip != "UPGRADE"
                ? ceremony + "  ·  " + Look.Chip
                : ceremony;
            Title = Look.Title ?? o.Title;
            string body = Look.Body ?? "";
            // Only the body's first line is kept; with no newline the whole body is used.
            int line = body.IndexOf('\n');
            Line = line >= 0 ? body.Substring(0, line) : body;
            // An empty first line, including a missing body, falls back to the look's sub line.
            if (Line.Length == 0)
                Line = Look.Sub;
        }

        public QuietPick(Collectibles.Pull pull)
        {
            Collector = pull.Card;
            // Collector cards always get flair 4, so Life gives them 7 seconds; Option and Look
            // stay at their defaults on this path.
            Flair = 4;
            Color = Collectibles.FinishColor(pull.Finish);
            Kind = "COLLECTOR CARD!  ·  " + Collectibles.FinishName(pull.Finish) + (pull.IsNew ? "  ·  NEW" : "");
            Title = pull.Card.Name;
            // A new card reads "Into your binder"; a repeat adds its copy number, such as "Into
            // your binder  ·  copy 3".
            Line = pull.IsNew ? "Into your binder" : "Into your binder  ·  copy " + pull.Count;
        }

        /// <summary>Queues a pick so headlines land one after the other, never two at once.</summary>
        public static void Add(List<QuietPick> feed, QuietPick p)
        {
            // Each pick starts Stagger seconds behind the last one's age, capped at zero: into an
            // empty feed it gets 0, behind a pick at 0 it gets -0.2, then -0.4; behind one already
            // at 1.5 it gets min(0, 1.3) = 0.
            p.Age = feed.Count > 0 ? Mathf.Min(0f, feed[feed.Count - 1].Age - Stagger) : 0f;
            feed.Add(p);
        }
    }
}
