/*
 * Draws the HUD's card-pick and end-of-run extras: the build summary panel, a stamp over the card
 * just picked, particle bursts when a card is revealed, and a browsable comic-book results page
 * that can be saved. NoteHand records the hand's layout on each Repaint. DrawPickStamp later
 * compares the game's last pick time with stampFor to spot a new pick and place the stamp over the
 * matching slot. ComicRevealBurst sends particles through Emit, and DrawComicBits draws those of
 * shape 3 and up in GUI space. The comic screen opens with OpenComicPage, changes pages through
 * TurnComicPage and ShowComicPage, and draws each frame with DrawComicPage, which scales a fixed
 * 1500 by 1000 page to the window and hands off to DrawComicSheet for the banner, the panel grid
 * and the footer. comicPage, comicTurn and comicAt are shared by these methods, and ShowComicPage
 * resets the last two.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public partial class HUD : MonoBehaviour
    {
        // Where the cards in hand are, remembered each frame the choose screen draws:
        // the stamp's place for the pick that happened a moment ago, which may be a
        // different card, and a different part of the screen, every time.
        private int handCount;
        private float handX0, handY0, handCw, handCh, handGap;
        private UpgradeOption stampOpt;
        private Rect stampRect;

        /// <summary>
        /// The comic page is laid out in this fixed 1500 by 1000 space, and DrawComicPage scales it
        /// uniformly to fit the window.
        /// </summary>
        private const float PageW = 1500f;
        private const float PageH = 1000f;
        private const float PageMargin = 26f;
        private const float PageGutter = 16f;
        private const float PageBanner = 128f;
        private const float PageFoot = 48f;
        /// <summary>
        /// Set by OpenComicPage and cleared by the Back to Results button.
        /// </summary>
        private bool comicOpen;
        /// <summary>
        /// While true, DrawComicPage ignores page-turn keys and draws no buttons, and TurnComicPage
        /// does nothing.
        /// </summary>
        private bool comicSaving;
        private string comicKey;
        private string comicSaved;
        private string comicError;
        /// <summary>
        /// Unscaled time the current page was shown. The slide, the fade and the button readiness
        /// all count their age from here.
        /// </summary>
        private float comicAt;
        private int comicLanded;
        /// <summary>
        /// One list of panels per page, loaded from ComicMoments.Pages on open, or on first draw if
        /// the screen is drawn before it was opened.
        /// </summary>
        private List<List<ComicPanel>> comicPages;
        private int comicPage;
        /// <summary>
        /// Direction of the last page change: 0 for the first page shown, +1 or -1 when browsing.
        /// It chooses between the settle-up entrance and the sideways slide.
        /// </summary>
        private int comicTurn;
        private Rect comicPageRect;
        private TitleLogo comicLogo;
        private static Material comicMat;
        private const float EndWidth = 1240f;
        private const float EndPad = 28f;
        private const float EndPortrait = 166f;
        private const float EndTileGap = 14f;
        private const float EndCell = 54f;
        private const float EndCellGap = 8f;
        private const float EndChipH = 38f;
        private const float EndCardW = 72f;
        private const float EndCardH = 101f;
        private const float EndCardGap = 12f;
        private const float TallyStart = 0.75f;
        private const float TallyTime = 1.1f;
        private const int EndCardKey = 1162757120;
        private EndSheet endSheet;
        private GUIStyle endHorror;
        private string endTip;
        private string endTipBody;
        private Color endTipColor;
        private static FirstTip[] tips;
        private static bool tipSeenLoaded;
        private static string heroTipFor;
        private float tipAge;
        private float tipHeldAge;
        private float tipTick;
        private float tipScanAt;
        private float tipGapUntil;
        private float tipVisible;
        private bool mapUsed;
        private const float TipsFrom = 14f;
        private const float HeroTipFrom = 5f;
        private const float TipGap = 1.2f;
        private const float ChestSight = 16f;
        private const float VendorSight = 40f;
        private const float TorchSight = 40f;
        private const float WardenSight = 45f;
        private const float MapAfter = 40f;
        private const int MaxBits = 600;
        private float shakeAmp;
        private float shakeAt;
        private float flashA;
        private float flashAt;
        private Color flashColor;
        private string banner;
        private Color bannerColor;
        private float bannerAt;
        private float bannerScale;
        private Vector2 bannerPos;
        private float lastTear;
        private float tearDust;
        private float grabX;
        private float grabFrom;
        private GUIStyle bannerStyle;
        private GUIStyle packSmall;
        private GUIStyle packBig;
        private GUIStyle packHint;
        private GUIStyle stampStyle;
        private const float FlapRadius = 64f;
        private const float FlapColumn = 8f;
        private const float Edge = 24f;
        private const float PortraitSize = 120f;
        private const float StatsWidth = 568f;
        private const int RingTrack = 1213547521;
        private const int RingFill = 1213547522;
        private string castleText;
        private string trackedObjective;
        private string buildShownFor;
        private float shieldShow;
        private object trailOwner;
        private float trailHoldUntil;
        private CharacterDefinition shownHero;
        private Texture portrait;
        private static StatType[] statOrder;
        private const float BossBarRange = 60f;
        private DemiBossCamp campShown;
        private string campTitle;
        private string campLine;
        private string[] campTags;
        private Color[] campTagColors;
        private static string[] controlKeys;
        private const string AutoFire = "Weapons fire on their own";
        private const float QuietW = 440f;
        private const float QuietH = 104f;
        private const float QuietGap = 10f;
        private const float QuietTop = 340f;
        private const float QuietIn = 0.25f;
        private const float QuietOut = 0.3f;
        private const int QuietShown = 4;
        private GUIStyle quietKind;
        private GUIStyle quietTitle;
        private const float RefHeight = 1080f;
        private const float DealStart = 0.08f;
        private const float DealStagger = 0.07f;
        private const float DealTime = 0.3f;
        private int dealt;
        private const float RevealFly = 0.32f;
        private const float RevealFlip = 0.24f;
        private const float RevealBackWidth = 600f;
        private int revealSounds;

        /// <summary>
        /// Rebuilds buildText only when the ledger's Version changes. With no ledger the version is
        /// -1, so the text is built once for the null ledger and then kept until a ledger appears.
        /// </summary>
        private void RefreshBuildText()
        {
            BuildLedger l = BuildLedger.Instance;
            int v = l != null ? l.Version : -1;
            if (v == buildVersion) return;
            buildVersion = v;
            buildText = BuildSummary.Full(l, true);
        }

        private void DrawBuildPanel(Rect panel)
        {
            // Panels narrower than 240 draw nothing at all.
            if (panel.width < 240f) return;

            RefreshBuildText();
            GUIStyle buildLine = HudKit.Body(19, TextAnchor.UpperLeft, true);
            // The card shrinks to its text: the text height is measured at the panel width less
            // 42, then 84 is added for the heading and rule, with a floor of 220 and a ceiling of
            // the height given. For example, text 100 high gives 184, which is raised to 220, so a
            // 600-high panel draws 220 high.
            panel.height = Mathf.Min(panel.height,
                Mathf.Max(220f, HudKit.Height(buildText, buildLine, panel.width - 6f - 36f) + 84f));
            Rect card = HudKit.Panel(panel, HudKit.Slab, 3f, 1f);
            HudKit.Letter(new Rect(card.x + 18f, card.y + 6f, card.width - 36f, 36f),
                "BUILD", HudKit.Display(28, TextAnchor.MiddleLeft), HudKit.Gold, 2f);
            UIKit.Fill(new Rect(card.x + 18f, card.y + 48f, card.width - 36f, 2f),
                new Color(1f, 1f, 1f, 0.1f));
            GUI.Label(new Rect(card.x + 18f, card.y + 60f, card.width - 36f, card.height - 72f),
                buildText, buildLine);
        }

        /// <summary>
        /// Remembers which options fill the hand slots and the slot geometry, so the stamp can be
        /// placed after the choices change.
        /// </summary>
        private void NoteHand(GameManager gm, float x0, float y0, float cw, float ch, float gap)
        {
            // Layout passes re-run this with different matrices between them, so only
            // trust the final Repaint.
            if (Event.current.type != EventType.Repaint) return;
            // Capped by both the choice count and the slot array. Five choices with three slots
            // record three, and the slots past handCount are set to null so an old option cannot
            // match a new pick.
            handCount = Mathf.Min(gm.Choices.Count, handOpts.Length);
            for (int i = 0; i < handOpts.Length; i++) handOpts[i] = i < handCount ? gm.Choices[i] : null;
            handX0 = x0; handY0 = y0; handCw = cw; handCh = ch; handGap = gap;
        }

        /// <summary>Stamp the card that was just picked.</summary>
        private void DrawPickStamp(GameManager gm)
        {
            // stampFor holds the pick time already handled, so the layout check runs once per new
            // pick rather than every frame.
            if (gm.LastPickAt != stampFor)
            {
                stampFor = gm.LastPickAt;
                stampOpt = null;
                int i = gm.LastPickIndex;
                // A stamp is set up only when the picked index lies inside the recorded hand, the
                // option recorded in that slot is the very object picked, and no reveal is running
                // (RevealIndex below zero).
                if (i >= 0 && i < handCount && ReferenceEquals(handOpts[i], gm.LastPick) && gm.RevealIndex < 0)
                {
                    // While BotInput is active, the stamp shows only if ShowMoments is set.
                    if (!BotInput.Active || BotInput.ShowMoments)
                    {
                        stampOpt = gm.LastPick;
                        // Slot i sits at x0 + i × (cw + gap). For example, x0 100, cw 200, gap 20
                        // and i 2 give x 540.
                        stampRect = new Rect(handX0 + i * (handCw + handGap), handY0, handCw, handCh);
                    }
                }
            }
            // With ComicCards off, the stamp state is kept but nothing is drawn.
            if (stampOpt == null || !ComicCards.On) return;

            float age = Time.unscaledTime - stampFor;
            // The stamp lives for 0.42 s of unscaled time from the pick and is then dropped.
            if (age >= 0.42f) { stampOpt = null; return; }

            ComicPack.Stamp(stampRect, age);
        }

        /// <summary>
        /// flair grades the burst. 0 gives a few motes rising from the bottom edge, 1 and up add
        /// upward confetti, 2 and up add ink slashes, and the screen kick grows with it.
        /// </summary>
        private void ComicRevealBurst(Rect slot, Color c, int flair)
        {
            // Motes spray off the edges of the reveal.
            float m = GameSettings.ReducedMotion ? 0.5f : 1f;
            // Mote count: flair 0 gives 5, flair 2 gives 12. Reduced motion halves it before
            // rounding, so 12 becomes 6.
            int motes = Mathf.RoundToInt((flair <= 0 ? 5 : 6 + 3 * flair) * m);
            for (int i = 0; i < motes; i++)
            {
                // e is a random distance around the perimeter. The four branches walk the bottom,
                // right, top and left edges in turn, each with its outward direction; in GUI space
                // +y points down. For example, with a 100 by 150 slot, e = 180 lands on the right
                // edge at yMax − 80.
                float e = UnityEngine.Random.value * 2f * (slot.width + slot.height);
                Vector2 at, dir;
                if (e < slot.width) { at = new Vector2(slot.x + e, slot.yMax); dir = new Vector2(0f, 1f); }
                else if (e < slot.width + slot.height) { at = new Vector2(slot.xMax, slot.yMax - (e - slot.width)); dir = new Vector2(1f, 0f); }
                else if (e < 2f * slot.width + slot.height) { at = new Vector2(slot.xMax - (e - slot.width - slot.height), slot.y); dir = new Vector2(0f, -1f); }
                else { at = new Vector2(slot.x, slot.y + (e - 2f * slot.width - slot.height)); dir = new Vector2(-1f, 0f); }
                // Outward speed runs from 90 up to 200 + 60 × flair, plus a random sideways jitter
                // of up to 40.
                Vector2 push = dir * UnityEngine.Random.Range(90f, 200f + 60f * flair) + UnityEngine.Random.insideUnitCircle * 40f;
                if (flair <= 0)
                {
                    // With no flair the motes rise from the bottom edge instead.
                    at = new Vector2(slot.x + UnityEngine.Random.value * slot.width, slot.yMax);
                    // Negative y moves up the screen, so these motes drift upward and spread
                    // sideways.
                    push = new Vector2(UnityEngine.Random.Range(-120f, 120f), UnityEngine.Random.Range(-60f, -10f));
                }
                // Shape 3, which DrawComicBits draws as a swelling inked puff.
                Emit(at, push, Color.Lerp(ComicTheme.Paper, c, UnityEngine.Random.value * 0.25f), 3,
                    UnityEngine.Random.Range(10f, 18f + 4f * flair),
                    UnityEngine.Random.Range(0.4f, 0.65f), 0f, 4f);
            }
            // Pick flair: ink slashes flying out from the card's edge.
            if (flair >= 2)
                for (int i = Mathf.RoundToInt(7 * flair * m); i > 0; i--)
                {
                    // Each slash starts on the ellipse inscribed in the card and flies outward
                    // along the same angle. There are 7 × flair of them, halved under reduced
                    // motion.
                    float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    Vector2 at = slot.center + new Vector2(Mathf.Cos(ang) * slot.width * 0.5f, Mathf.Sin(ang) * slot.height * 0.5f);
                    // Shape 4, which DrawComicBits draws as a shrinking disc.
                    Emit(at, new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * UnityEngine.Random.Range(350f, 650f + 150f * flair),
                        ComicTheme.Ink, 4, UnityEngine.Random.Range(4f, 8f), UnityEngine.Random.Range(0.45f, 0.75f), 900f, 1.6f);
                }
            // Confetti in the card's colours, thrown upward.
            if (flair >= 1)
                for (int i = 0, n = Mathf.RoundToInt((flair == 2 ? 22 : flair == 1 ? 10 : 64) * m); i < n; i++)
                {
                    // Angles from −170° to −10° have a negative sine, so every piece is thrown
                    // upward in GUI space.
                    float ang = UnityEngine.Random.Range(-170f, -10f) * Mathf.Deg2Rad;
                    // Colours cycle every four pieces: paper, yellow, the card colour, then the
                    // card colour lightened.
                    Color sc = i % 4 == 0 ? ComicTheme.Paper : i % 4 == 1 ? ComicTheme.Yellow : i % 4 == 2 ? c
                        : Color.Lerp(c, Color.white, 0.4f);
                    // Shape 5, drawn by DrawComicBits as a spinning rectangle.
                    Emit(new Vector2(slot.center.x + UnityEngine.Random.Range(-60f, 60f), slot.y + 20f),
                        new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * UnityEngine.Random.Range(300f, 700f + 220f * (flair - 1)),
                        sc, 5, UnityEngine.Random.Range(9f, 15f), UnityEngine.Random.Range(1.0f, 1.8f), 1000f, 1.2f);
                }
            // Kick strength is 2, 6 or 13 and length 0.05, 0.12 or 0.3 s for flair 1, 2 or 3 and
            // up. Flair 0 passes zero for both.
            float kick = flair > 0 ? (flair >= 3 ? 13f : flair == 2 ? 6f : 2f) : 0f;
            float kickLen = flair > 0 ? (flair >= 3 ? 0.3f : flair == 2 ? 0.12f : 0.05f) : 0f;
            Kick(kick, kickLen, Color.Lerp(c, ComicTheme.Paper, 0.6f), flair >= 3 ? 4f : 7f);
        }

        // ---- comic pages: turn, browse, save ---------------------------------

        /// <summary>Draw the comic-style bits (shapes 3 and up) in GUI space.</summary>
        private void DrawComicBits()
        {
            // Draws only on Repaint; bits of shape below 3 are left out here.
            if (Event.current.type != EventType.Repaint || bits.Count == 0) return;
            float now = Time.unscaledTime;
            Matrix4x4 page = GUI.matrix;
            foreach (Bit b in bits)
            {
                if (b.Shape < 3) continue;
                // t runs from 0 to 1 over the bit's life, and bits outside that range (not yet
                // born or already expired) are skipped.
                float t = (now - b.Born) / b.Life;
                if (t < 0f || t > 1f) continue;
                // Alpha of 1 − t² fades slowly at first: at t 0.5 it is still 0.75.
                float a = 1f - t * t;
                if (b.Shape == 3)
                {
                    // A puff: three inked discs with a coloured core, swelling as it fades.
                    float s = b.Size * (0.6f + 0.9f * t);
                    float r = s * 0.62f;
                    Vector2 left = b.Pos + new Vector2(-s * 0.55f, s * 0.2f);
                    Vector2 right = b.Pos + new Vector2(s * 0.55f, s * 0.25f);
                    Color ink = ComicTheme.A(ComicTheme.Ink, 0.85f * a);
                    ComicTheme.Disc(b.Pos, s, ink);
                    ComicTheme.Disc(left, r, ink);
                    ComicTheme.Disc(right, r, ink);
                    Color core = ComicTheme.A(b.Color, a);
                    // The cores are 2.5 smaller than the ink discs, so the ink shows as an
                    // outline.
                    ComicTheme.Disc(b.Pos, s - 2.5f, core);
                    ComicTheme.Disc(left, r - 2.5f, core);
                    ComicTheme.Disc(right, r - 2.5f, core);
                }
                else if (b.Shape == 4)
                {
                    // A pom-pom that shrinks as it fades.
                    ComicTheme.Disc(b.Pos, b.Size * (1f - 0.4f * t), ComicTheme.A(b.Color, a));
                }
                else
                {
                    // Rotates around the bit's own position. The page matrix is restored right
                    // after, so later bits are not rotated.
                    GUI.matrix = page * Around(b.Pos, b.Angle, 1f, 1f, Vector2.zero);
                    // The height is scaled by |cos(Angle × 0.05)| to fake a tumbling flip, with a
                    // floor of 1.5 so the piece never vanishes edge-on.
                    float c = Mathf.Abs(Mathf.Cos(b.Angle * 0.05f));
                    UIKit.Fill(new Rect(b.Pos.x - b.Size * 0.5f, b.Pos.y - b.Size * 0.3f * c,
                        b.Size, Mathf.Max(1.5f, b.Size * 0.6f * c)), ComicTheme.A(b.Color, a));
                    GUI.matrix = page;
                }
            }
        }

        /// <summary>Open the comic screen on its first page.</summary>
        private void OpenComicPage(string key)
        {
            // Clears any old save message or error and reloads the pages. The screen starts on
            // page 0 with turn 0, so it gets the settle-up entrance.
            comicOpen = true; comicKey = key;
            comicSaved = comicError = null;
            comicPages = ComicMoments.Pages();
            comicPage = 0;
            ShowComicPage(0);
            Sfx.Play(SfxId.Whoosh, 0.45f, 0.9f, 0f);
        }

        private void ShowComicPage(int turn)
        {
            // Restarting comicAt replays the entrance and makes the Save button wait again.
            comicTurn = turn;
            comicAt = Time.unscaledTime;
            comicLanded = 0;
        }

        private void TurnComicPage(int step)
        {
            int to = comicPage + step;
            // Ignored while saving, with no pages, or past either end. With 3 pages and the last
            // one shown, a +1 step does nothing.
            if (comicSaving || comicPages == null || to < 0 || to >= comicPages.Count) return;
            comicPage = to;
            ShowComicPage(step);
            // The whoosh is pitched higher for forward turns than for backward ones.
            Sfx.Play(SfxId.Whoosh, 0.4f, step > 0 ? 1.25f : 1.1f, 0f);
        }

        /// <summary>Draw the comic screen: the page, its buttons and the message below.</summary>
        private void DrawComicPage(GameManager gm, float w, float h, bool died, EndSheet s)
        {
            float age = Time.unscaledTime - comicAt;
            bool reduced = GameSettings.ReducedMotion;
            int pages = comicPages != null ? comicPages.Count : 0;

            // Arrow keys, A/D and Page Up/Down flip.
            Event e = Event.current;
            // Keys work only when not saving and with more than one page. e.Use() consumes the
            // event so nothing else handles it this frame.
            if (!comicSaving && pages > 1 && e.type == EventType.KeyDown)
            {
                int step = e.keyCode == KeyCode.RightArrow || e.keyCode == KeyCode.D || e.keyCode == KeyCode.PageDown ? 1
                    : e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.A || e.keyCode == KeyCode.PageUp ? -1 : 0;
                if (step != 0)
                {
                    TurnComicPage(step);
                    e.Use();
                }
            }

            UIKit.Fill(new Rect(0f, 0f, w, h), new Color(0.02f, 0.015f, 0.03f, 0.94f));
            UIKit.Vignette(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.6f));

            // The fit leaves 40 of width and 150 of height for the button strip. On 1920 by 1080
            // the height limits it: min(1880/1500, 930/1000) = 0.93, so the page is 1395 by 930,
            // centred across and 18 from the top.
            float scale = Mathf.Min((w - 40f) / PageW, (h - 150f) / PageH);
            float pw = PageW * scale, ph = PageH * scale;
            Vector2 o = new Vector2(Mathf.Round((w - pw) * 0.5f), 18f);
            comicPageRect = new Rect(o.x, o.y, pw, ph);

            // Page turn: a new page settles up into place, or slides sideways when
            // you browse to another moment. Reduced motion jumps.
            float travel = Mathf.Clamp01(age / 0.35f);
            // travel reaches 1 after 0.35 s, and settle eases from 1 to 0. The first page rises
            // from 50 below, while turns slide in from 90 on the side of the step, so a next page
            // comes in from the right.
            float settle = 1f - EaseOutCubic(travel);
            float dy = reduced || comicTurn != 0 ? 0f : 50f * settle;
            float dx = reduced ? 0f : comicTurn * 90f * settle;
            // The caller's matrix is kept and restored so the buttons below are drawn in screen
            // space, while the sheet draws in page units.
            Matrix4x4 prev = GUI.matrix;
            Matrix4x4 pageMatrix = prev * Matrix4x4.TRS(new Vector3(o.x + dx, o.y + dy, 0f),
                Quaternion.identity, new Vector3(scale, scale, 1f));
            GUI.matrix = pageMatrix;
            DrawComicSheet(pageMatrix, s, died, age, reduced);
            GUI.matrix = prev;

            // The new page fades in from the background.
            if (!reduced && age < 0.35f)
                UIKit.Fill(comicPageRect, new Color(0.02f, 0.015f, 0.03f, (1f - age / 0.35f)
                    * (comicTurn != 0 ? 0.6f : 1f))); // turns ease from a soft cross-fade

            if (comicSaving) return;   // no buttons while saving

            // Buttons + message below the page.
            Color accent = died ? new Color(1f, 0.3f, 0.28f) : HudKit.Gold;
            // Three main buttons are centred as a row, with the Prev and Next buttons, 170 wide,
            // either side when there are several pages. For example, with pages: bw 260, row = 780
            // + 40 + 380 = 1200, and the first main button starts 190 right of the row's left
            // edge.
            float bw = pages > 1 ? 260f : 280f, bar = pages > 1 ? 170f : 0f;
            float row = 3f * bw + 40f + (pages > 1 ? 2f * (bar + 20f) : 0f), bx = Mathf.Round((w - row) * 0.5f) + (pages > 1 ? bar + 20f : 0f), by = o.y + ph + 18f;
            bool ready = age > 1.2f;   // the bottom strip's buttons, once the page lands
            string save = comicSaved != null ? "Save Again" : pages > 1 ? "Save All Pages" : "Save Page";
            // The non-short-circuit & still draws the button, but saving starts only once the page
            // has landed.
            if (UIKit.Button(new Rect(bx, by, bw, 56f), save, accent, ready, null) & ready)
                StartCoroutine(SaveComicPage());
            if (UIKit.Button(new Rect(bx + bw + 20f, by, bw, 56f), "Open Folder", accent, false, null)) OpenComicFolder();
            if (UIKit.Button(new Rect(bx + 2f * (bw + 20f), by, bw, 56f), "Back to Results", accent, false, null))
            {
                // Returning here skips the page buttons and the message for the frame in which the
                // screen closes.
                comicOpen = false; return;
            }
            // Page turns sit either side of the strip, mirrored by the keys above.
            if (pages > 1)
            {
                if (UIKit.Button(new Rect(bx - 20f - bar, by, bar, 56f), "< Prev Page", accent, false, null))
                    TurnComicPage(-1);
                if (UIKit.Button(new Rect(bx + 3f * bw + 60f, by, bar, 56f), "Next Page >", accent, comicPage < pages - 1, null))
                    TurnComicPage(+1);
            }
            // An error takes priority over the saved path, which takes priority over the share
            // line. The page number is prefixed only when there is no error.
            string msg = comicError ?? (comicSaved != null ? "Saved " + comicSaved : "Share it: every page carries comics.example");
            if (pages > 1 && comicError == null)
                msg = string.Format("Page {0} of {1}  ·  ", comicPage + 1, pages) + msg;
            UIKit.Shadow(new Rect(0f, by + 56f + 6f, w, 28f),
                msg, HudKit.Body(17, TextAnchor.MiddleCenter, false), comicError != null ? new Color(1f, 0.55f, 0.5f) : new Color(1f, 0.96f, 0.88f, 0.75f));
        }

        /// <summary>The letter-page comic: a banner, a panel grid, the footer.</summary>
        private void DrawComicSheet(Matrix4x4 pageMatrix, EndSheet s, bool died, float t, bool calm)
        {
            // Everything here is in page units: a drop shadow offset by (8, 10), an ink sheet,
            // then paper inset by 5 with grain.
            Rect page = new Rect(0f, 0f, PageW, PageH);
            UIKit.Fill(new Rect(8f, 10f, PageW, PageH), new Color(0f, 0f, 0f, 0.5f));
            UIKit.Fill(page, HudKit.Ink);
            Rect paper = HudKit.Inset(page, 5f);
            UIKit.Fill(paper, HudKit.Paper);
            ComicTheme.GrainIn(paper, new Color(0.45f, 0.35f, 0.2f, 0.18f));

            // banner
            Rect banner = new Rect(PageMargin, 20f, PageW - 2f * PageMargin, PageBanner);
            DrawComicBanner(pageMatrix, banner, s, died);
            // the panel grid, above the footer:
            float gridTop = banner.yMax + PageGutter, features = 942f;
            Rect grid = new Rect(PageMargin, gridTop, PageW - 2f * PageMargin, features - gridTop);

            // Loads pages here too, in case the sheet is drawn without OpenComicPage having run.
            if (comicPages == null) comicPages = ComicMoments.Pages();
            int pageCount = comicPages.Count;
            // A page index past the end gives an empty list, which falls through to the NO PANELS
            // label.
            List<ComicPanel> panels = comicPage < pageCount ? comicPages[comicPage] : new List<ComicPanel>();
            // last is also true when there are no pages, since 0 ≥ −1.
            bool last = comicPage >= pageCount - 1;
            // ComicLayout fills comicQuads for this panel count, and both loops stop at whichever
            // list is shorter.
            ComicLayout(panels.Count, grid);
            for (int i = 0; i < panels.Count && i < comicQuads.Count; i++)
            {
                // Only the page's last panel can be fancy: always on a non-final page (tagged
                // CONTINUED...), and on the final page only if that panel is marked Final (THE END
                // on death, otherwise THE END... FOR NOW).
                bool fancy = i == panels.Count - 1 && (panels[i].Final || !last);
                string tag = !fancy ? null : !last ? "CONTINUED..." : died ? "THE END" : "THE END... FOR NOW";
                DrawComicPanel(comicQuads[i], panels[i], fancy, tag);
            }
            // Sound effects are drawn in a second pass so each sits above every panel's art, not
            // just its own.
            for (int i = 0; i < panels.Count && i < comicQuads.Count; i++)
                DrawComicSound(pageMatrix, comicQuads[i], panels[i], i, i == panels.Count - 1 && (panels[i].Final || !last), t, calm);
            // An empty page still needs to speak: say so.
            if (panels.Count == 0)
                ComicTheme.Label(grid, "NO PANELS THIS RUN", HudKit.Display(48, TextAnchor.MiddleCenter),
                    HudKit.A(HudKit.Ink, 0.5f));

            // footer: the date and page count, and the site.
            float foot = 948f;
            // Uses the local clock, with the month spelled out and uppercased.
            string date = System.DateTime.Now.ToString("MMMM d, yyyy").ToUpperInvariant();
            string pageNo = pageCount > 1 ? string.Format("  ·  PAGE {0} OF {1}", comicPage + 1, pageCount) : "";
            ComicTheme.Label(new Rect(30f, foot, 900f, PageFoot), "A VELRALIA COMIC  ·  " + date + pageNo,
                HudKit.Display(22, TextAnchor.MiddleLeft), HudKit.A(HudKit.Ink, 0.75f));
            GUIStyle site = HudKit.Display(30, TextAnchor.MiddleCenter);
            // The chip is the text width plus 36, right-aligned to the page margin.
            float sw = HudKit.Width("COMICS.EXAMPLE", site) + 36f;
            Rect chip = new Rect(PageW - PageMargin - sw, foot + 6f, sw, 38f);
            ComicTheme.Plate(chip, ComicTheme.Yellow, 3f);
            ComicTheme.Label(new Rect(chip.x, chip.y - 1f, chip.width, chip.height), "COMICS.EXAMPLE", site, HudKit.Ink);
        }

        private void DrawComicBanner(Matrix4x4 pageMatrix, Rect r, EndSheet s, bool died)
        {
            // Without a hero the banner uses gold as its accent.
            Color accent = s.Hero != null ? s.Hero.Accent : HudKit.Gold;
            UIKit.Fill(r, HudKit.Ink);
            Rect inner = HudKit.Inset(r, 4f);
            UIKit.Fill(inner, Color.Lerp(accent, HudKit.Ink, 0.62f));
            ComicTheme.BurstIn(inner, new Vector2(inner.x + 150f, inner.center.y), 1100f,
                HudKit.A(accent, 0.45f));
            // The logo, scaled to the banner's height.
            if (comicLogo == null) comicLogo = new TitleLogo();
            // The logo and the title text share this scale: the text starts ls × 848.88 + 24 past
            // the banner's inner left edge, so both move together when the banner height changes.
            float ls = (inner.height + 10f) / 399.99f;
            Matrix4x4 lm = pageMatrix * Matrix4x4.TRS(new Vector3(inner.x + 6f, inner.y - 8f, 0f),
                Quaternion.identity, new Vector3(ls, ls, 1f));
            // Restores pageMatrix rather than an earlier matrix, which is the matrix
            // DrawComicSheet is drawn under.
            GUI.matrix = lm;
            comicLogo.Draw(Vector2.zero, 30f, 0f, false);
            GUI.matrix = pageMatrix;

            // The stats card.
            Rect card = new Rect(inner.xMax - 270f, inner.y + 10f, 258f, inner.height - 20f);
            UIKit.Fill(new Rect(card.x + 4f, card.y + 5f, card.width, card.height), new Color(0f, 0f, 0f, 0.45f));
            ComicTheme.Plate(card, ComicTheme.Yellow, 3f);
            GUIStyle rowName = HudKit.Display(20, TextAnchor.MiddleLeft), rowVal = HudKit.Display(26, TextAnchor.MiddleRight);
            // Three equal rows share the card height less 12, each with a label on the left and
            // s.Finals[i] on the right, so Finals needs at least three entries.
            for (int i = 0; i < 3; i++)
            {
                Rect row = new Rect(card.x + 14f, card.y + 6f + i * (card.height - 12f) / 3f, card.width - 28f, (card.height - 12f) / 3f);
                ComicTheme.Label(row, i == 0 ? "SURVIVED" : i == 1 ? "KILLS" : "LEVEL", rowName,
                    HudKit.A(HudKit.Ink, 0.7f));
                ComicTheme.Label(row, s.Finals[i], rowVal, HudKit.Ink);
            }

            // Title stack right of the logo: the hero name, the subtitle, the build.
            float textX = inner.x + ls * 848.88f + 24f, textW = card.x - 20f - textX;
            string name = s.HeroName;
            // EndFit chooses a size between 62 and 34 so the name fits textW.
            HudKit.Letter(new Rect(textX, inner.y + 2f, textW, 62f), name,
                HudKit.Display(EndFit(name, 62, 34, textW), TextAnchor.MiddleLeft),
                Color.Lerp(accent, Color.white, 0.25f), 3.5f);
            // The subtitle is quoted, and it gains an exclamation mark only when the hero did not
            // die.
            string sub = "IN \"" + s.Subtitle + (died ? "\"" : "!\"");
            HudKit.Letter(new Rect(textX, inner.y + 64f, textW, 32f), sub,
                HudKit.Display(EndFit(sub, 30, 18, textW), TextAnchor.MiddleLeft), ComicTheme.Yellow, 2.5f);
            if (s.Build != null)
                HudKit.Letter(new Rect(textX, inner.y + 94f, textW, 24f), "FEATURING " + s.Build,
                    HudKit.Display(EndFit("FEATURING " + s.Build, 20, 14, textW), TextAnchor.MiddleLeft),
                    Color.Lerp(s.BuildColor, Color.white, 0.3f), 2f);
        }

        private void DrawComicPanel(Vector2[] q, ComicPanel p, bool final, string endTag)
        {
            // border: a fat ink quad, then the art cover-filled inside
            ComicQuad(Grow(q, 5f), Texture2D.whiteTexture, HudKit.Ink, new Rect(0f, 0f, 1f, 1f));
            Rect bounds = Bounds(q);
            Texture2D tex = p.Texture;
            if (tex != null)
                ComicQuad(q, tex, Color.white, Cover(bounds, (float)tex.width / tex.height));
            else
            {
                // With no texture, the panel gets its colour darkened toward ink and a burst, plus
                // DEVELOPING... if the moment is still developing.
                ComicQuad(q, Texture2D.whiteTexture, Color.Lerp(p.Color, HudKit.Ink, 0.72f), new Rect(0f, 0f, 1f, 1f));
                Rect v = Safe(q);
                ComicTheme.BurstIn(v, v.center, Mathf.Max(v.width, v.height) * 1.6f, HudKit.A(p.Color, 0.3f));
                if (p.Developing)
                    ComicTheme.Label(new Rect(v.x, v.yMax - 40f, v.width, 30f), "DEVELOPING...",
                        HudKit.Display(20, TextAnchor.MiddleCenter), HudKit.A(HudKit.Paper, 0.6f));
            }

            // caption plate across the top: the run's clock + place, then the line
            Rect box = Safe(q);
            // Caption plate width: final panels take 36% of the safe width up to 360, others 58%
            // up to 280. A 600-wide box that is not final gets min(348, 280) = 280.
            float bw = Mathf.Min(box.width * (final ? 0.36f : 0.58f), final ? 360f : 280f);
            float hd = final ? 24f : 20f;
            GUIStyle head = HudKit.Display(final ? 18 : 15, TextAnchor.MiddleLeft);
            GUIStyle line = HudKit.Body(final ? 15 : 13, TextAnchor.UpperLeft, true);
            // The caption height is measured at 90% of the width it is drawn in, plus 4.
            float lh = HudKit.Height(p.Caption, line, (bw - 16f) * 0.9f) + 4f;
            Rect plate = new Rect(box.x + 8f, box.y + 8f, bw, hd + lh + 8f);
            UIKit.Fill(new Rect(plate.x + 3f, plate.y + 4f, plate.width, plate.height), new Color(0f, 0f, 0f, 0.4f));
            ComicTheme.Plate(plate, ComicTheme.Yellow, 2f);
            ComicTheme.Label(new Rect(plate.x + 8f, plate.y + 3f, plate.width - 16f, hd - 2f),
                HighScores.Clock(p.RunTime) + "  ·  " + p.Head, head, HudKit.Ink);
            // The caption takes its colour from GUI.color, which is set back to white right after
            // so later draws are not tinted.
            GUI.color = HudKit.Ink;
            GUI.Label(new Rect(plate.x + 8f, plate.y + hd, plate.width - 16f, lh + 4f), p.Caption, line);
            GUI.color = Color.white;

            if (endTag != null)
            {
                string word = endTag;
                GUIStyle ws = HudKit.Display(22, TextAnchor.MiddleCenter);
                // The end tag sits at the bottom-left of the safe area, as wide as its word plus
                // 28.
                Rect tagR = new Rect(box.x + 10f, box.yMax - 44f, HudKit.Width(word, ws) + 28f, 34f);
                UIKit.Fill(new Rect(tagR.x + 4f, tagR.y + 5f, tagR.width, tagR.height), new Color(0f, 0f, 0f, 0.45f));
                ComicTheme.Plate(tagR, HudKit.Ink, 0f);
                UIKit.Frame(HudKit.Inset(tagR, 3f), HudKit.Paper, 2f);
                ComicTheme.Label(new Rect(tagR.x, tagR.y - 1f, tagR.width, tagR.height), word, ws, HudKit.Paper);
            }
        }
    }
}
