/*
 * Draws a full-screen IMGUI settings sheet, and its caller runs Draw on every GUI event and closes
 * the sheet once Draw returns true. Each call first builds the styles if needed. A gap of more
 * than two frames since the last call counts as a fresh opening and resets the per-open state.
 * Draw then polls any key capture, lays out the sheet, and hands the active tab's page to
 * DrawContent. Every tab function threads a running y through Row-based helpers, which cull rows
 * outside the view, set the hovered row's hint, and report changes so GameSettings.Apply runs once
 * per tab. Shared statics such as scroll, hint, the notice and reset timers, the switch knobs and
 * the page heights measured on repaint carry state between frames, and BACK saves the settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The settings window: every option that should survive a run, on four tabs.
    //
    // The "Controls" tab has the keys you CAN change: click a key, press the
    // new one, and GameInput listens through KeyBindings from then on. Below
    // them, every gameplay key is listed in two columns.
    public static class SettingsPanel
    {
        // ---- Layout ----
        // Three column settings (left label, right control, value to the end)
        private const float RowH = 60, RowGap = 4, LabelW = 400, ValueW = 140, ControlH = 44;
        // Key binding rows: one action name, then key caps
        private const float KeyRowH = 28, GroupHeaderH = 30, GroupGap = 12;
        // Key bindings tab: two tables side by side
        private const float ActionW = 250; // action name, the rest is the keys
        // Rebind rows: the action's name, then its two slots
        private const float BindRowH = 42, BindLabelW = 230;

        /// <summary>
        /// The active tab, whose int value indexes TabNames, TabKeys, TabHints and contentHeight,
        /// so the enum order and those four arrays must stay aligned.
        /// </summary>
        private static Tab tab;
        /// <summary>
        /// DrawContent clamps this every frame to between 0 and the last measured page height minus
        /// the view height.
        /// </summary>
        private static float scroll;        // px scrolled down within the active tab
        /// <summary>
        /// Draw clears this each frame before the page draws, so only a row hovered in this frame
        /// can set it; the reset button's hover text is written last and wins.
        /// </summary>
        private static string hint;         // description of the hovered setting
        /// <summary>
        /// Unscaled time of the last volume preview sound, which limits the preview to one every
        /// 0.15 s while a slider is dragged.
        /// </summary>
        private static float lastPreview;
        /// <summary>
        /// Shown only while noticeUntil lies ahead and no row is hovered.
        /// </summary>
        private static string notice;       // message from the last rebind, shown in the hint line
        /// <summary>
        /// DrawContent sets these before the tab functions run, and Visible, Row and the column
        /// maths all read them, so those helpers only give sensible layouts when called from inside
        /// DrawContent.
        /// </summary>
        private static float viewW, viewH;  // the visible scroll area, for row culling

        /// <summary>
        /// Four entries, one per Tab value. DrawTabs splits the strip width by this length, and the
        /// hotkey loop in Draw passes each index to GameInput.ChoicePressed.
        /// </summary>
        private static readonly string[] TabNames = { "AUDIO", "VIDEO", "GAMEPLAY", "CONTROLS" };
        /// <summary>
        /// The key cap text drawn in the corner of each tab plate, parallel to TabNames.
        /// </summary>
        private static readonly string[] TabKeys = { "1", "2", "3", "4" };
        /// <summary>
        /// The fallback text for the footer strip on each tab, used when nothing is hovered and no
        /// rebind notice is running.
        /// </summary>
        private static readonly string[] TabHints =
        {
            "Hover over a setting to see what it does.",
            "Hover over a setting to see what it does.",
            "Hover over a setting to see what it does.",
            "Mouse and camera options, your keys (click one to change it), then every key the game listens for.",
        };

        /// <summary>
        /// Gold, used for the sheet frame, the active tab, slider fills, value text and the rebind
        /// notice.
        /// </summary>
        private static readonly Color Accent = new Color(1f, 0.85f, 0.35f);

        /// <summary>
        /// Tints the reset button while it is armed and waiting for the confirming click.
        /// </summary>
        private static readonly Color Danger = new Color(1f, 0.50f, 0.45f);
        /// <summary>
        /// Used for secondary text: footer fallback hints, asides, empty key slots and the "or"
        /// between keys.
        /// </summary>
        private static readonly Color Faint = new Color(1f, 1f, 1f, 0.55f);
        private static readonly Color OffGrey = new Color(0.50f, 0.50f, 0.55f);
        private static readonly Color MouseTint = new Color(0.60f, 0.82f, 1f);
        /// <summary>
        /// Hover fill shared by tabs, segments, arrows and key slots.
        /// </summary>
        private static readonly Color ButtonHover = new Color(0.24f, 0.24f, 0.31f, 0.95f);

        // The online name box's control name, so typing in it doesn't switch tabs.
        private const string NameControl = "settings-online-name";
        /// <summary>
        /// Null until the Online Name row first draws after an opening, then seeded from
        /// Coop.PlayerName. Opened sets it back to null, so each reopening reads the stored name
        /// afresh.
        /// </summary>
        private static string nameText;       // live copy of the box while you type
        /// <summary>
        /// EnsureStyles builds all of these styles together, and a null title is its signal that
        /// they still need building.
        /// </summary>
        private static GUIStyle nameField;
        private static GUIStyle title, keysHint, tabLabel, rowLabel, valueLabel, valueCenter;
        private static GUIStyle segmentLabel, arrowLabel, hintLabel, footNote;
        private static GUIStyle blurb, sectionLabel, asideLabel, groupLabel, actionLabel, orLabel, noteLabel;
        /// <summary>
        /// clearThumb keeps the size of UIKit.Thumb but drops every background, so the GUI slider
        /// still takes drags while Slider paints the visible knob itself.
        /// </summary>
        private static GUIStyle clearTrack, clearThumb; // invisible hit area, on top of painted sliders

        /// <summary>
        /// Declared in the same order as TabNames, since each value is cast to and from its array
        /// index.
        /// </summary>
        private enum Tab
        {
            Audio, Video, Gameplay, Controls
        }

        // Frame rate limits on offer, in order. 0 means unlimited.
        private static readonly int[] FpsCaps = { 0, 30, 60, 90, 120, 144, 165, 240 };
        /// <summary>
        /// Parallel to FpsCaps. A saved MaxFps that is not in FpsCaps has an index of -1, which
        /// VideoTab clamps to 0, so the picker shows Unlimited until the player changes it.
        /// </summary>
        private static readonly string[] FpsNames = { "Unlimited", "30", "60", "90", "120", "144", "165", "240" };

        // A handful of sensible strengths (Easy to Hard), so the picker fits on
        // one row: the exact per axis tuning behind each name lives in Difficulty.
        private static readonly string[] DifficultyNames = { "EASY", "NORMAL", "HARD" };

        /// <summary>
        /// The picked index is stored directly in GameSettings.CardStyle.
        /// </summary>
        private static readonly string[] CardStyleNames = { "COMIC", "CLASSIC" };

        /// <summary>
        /// These three positions map onto two booleans, AutoPickRarest and QuietAutoPick;
        /// GameplayTab translates between them.
        /// </summary>
        private static readonly string[] AutoPickNames = { "OFF", "SHOW", "QUIET" };

        /// <summary>
        /// The index is stored directly as GameSettings.MinimapMode, and likewise the zoom index
        /// below as MinimapZoom.
        /// </summary>
        private static readonly string[] MinimapModeNames = { "TURNS", "NORTH UP", "OFF" };
        private static readonly string[] MinimapZoomNames = { "NEAR", "NORMAL", "FAR" };

        /// <summary>
        /// Distinct screen sizes sorted by width and then height, rebuilt by ReadResolutions;
        /// resolutionNames is kept parallel to this list.
        /// </summary>
        private static readonly List<Vector2Int> resolutions = new List<Vector2Int>();
        private static string[] resolutionNames = new string[0];
        /// <summary>
        /// Parallel to QualitySettings.names, so an index here is also the engine's quality level.
        /// </summary>
        private static string[] qualityNames = new string[0];
        private static string[] windowModeNames = new string[0];
        /// <summary>
        /// Parallel to windowModeNames and filled in by Opened according to the platform.
        /// </summary>
        private static FullScreenMode[] windowModes = new FullScreenMode[0];
        /// <summary>
        /// Cleared on every opening, after APPLY and by a Video reset.
        /// </summary>
        private static int pendingResolution = -1;   // index the APPLY button will switch to; -1 while it matches the screen

        /// <summary>
        /// Read once when the class initialises, in Easy, Normal, Hard order, so that it lines up
        /// with DifficultyNames when passed to Segments.
        /// </summary>
        private static readonly Color[] DifficultyColors = {
            Difficulty.Get(DifficultyLevel.Easy).Color,
            Difficulty.Get(DifficultyLevel.Normal).Color,
            Difficulty.Get(DifficultyLevel.Hard).Color,
        };

        /// <summary>
        /// The value text formatters for SliderRow. Percent turns 0.5 into "50%".
        /// </summary>
        private static readonly Func<float, string> Percent = v => $"{Mathf.RoundToInt(v * 100)}%";
        /// <summary>
        /// Times keeps one decimal, so 1.5 becomes "1.5×".
        /// </summary>
        private static readonly Func<float, string> Times = v => $"{v:0.0}×";
        /// <summary>
        /// Degrees shows whole degrees, so 72.4 becomes "72°".
        /// </summary>
        private static readonly Func<float, string> Degrees = v => $"{v:0}°";

        // Each tab's page height, measured on the last repaint, for scrolling.
        private static readonly float[] contentHeight = new float[4];
        /// <summary>
        /// The frame of the last Draw call. It starts at -10 so that the very first Draw sees a gap
        /// of more than two frames and runs Opened.
        /// </summary>
        private static int lastFrame = -10;

        // ---------------------------------------------------------------
        // Statics can outlive a play session when Domain Reload is off. This
        // clears the tab, the switch knobs and the styles at
        // SubsystemRegistration, and lets the next Draw count as an opening.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // A null title makes EnsureStyles rebuild every style on the next Draw.
            title = null;
            tab = Tab.Audio;
            // This makes the next Draw count as an opening, so Opened runs again.
            lastFrame = -10;
            // With the knobs cleared, each switch starts at its target position instead of sliding
            // in from an old one.
            knobs.Clear();
        }

        // Opens the sheet on the Controls tab.
        public static void ShowControls() => SetTab(Tab.Controls);

        // ---------------------------------------------------------------
        // Returns true when the player pressed BACK, so the caller can close
        // itself too.

        public static bool Draw(float w, float h)
        {
            // Every helper below draws with these styles, so they must exist before anything is
            // drawn.
            EnsureStyles();

            // The scroll resets every time the window opens.
            if (Time.frameCount - lastFrame > 2) Opened();
            // Stored after the check, so only a break of more than two frames between calls resets
            // the sheet. Calls on frames 100 and 101 keep the scroll, but a call on frame 200
            // after the last one on 101 runs Opened.
            lastFrame = Time.frameCount;
            // Polled before the page draws, so a capture that ended this frame already shows its
            // new key, and a left click has cancelled the old capture before any slot button sees
            // it.
            PollRebind();

            // Hotkeys: 1-4 switch tabs.
            if (GUI.GetNameOfFocusedControl() != NameControl)
                for (int i = 0; i < TabNames.Length; i++)
                    if ((int)tab != i && GameInput.ChoicePressed(i)) { Sfx.Play(SfxId.Click, 0.6f); SetTab((Tab)i); }

            // The sheet: title, tab strip, the active page and the footer.
            float width = Mathf.Min(1240f, w - 40f);
            // The sheet is capped at 1240 × 1000 and keeps a 20 px margin on smaller screens. On a
            // 1920 × 1080 screen it is 1240 × 1000, placed at (340, 40).
            float height = Mathf.Min(1000f, h - 40f);
            Rect panel = new Rect((w - width) * 0.5f, (h - height) * 0.5f, width, height);

            const float pad = 40f;
            float x = panel.x + pad;
            // There are 40 px of padding on each side, so a 1240-wide sheet has 1160 px of content
            // width.
            float content = width - pad * 2f;

            HudKit.Sheet(panel, Accent);
            HudKit.Letter(new Rect(x, panel.y + 14f, 600f, 70f), "SETTINGS", title, Accent, 3);
            // The two key hints are laid out right to left. The inner call draws "1-4" at an x
            // chosen so that both hints end 14 px inside the right edge, and its return value
            // becomes the x of the "Esc" hint.
            UIKit.KeyHint(UIKit.KeyHint(panel.xMax - 14f - UIKit.KeyHintWidth(30f, "1-4", "Switch tabs", keysHint) - UIKit.KeyHintWidth(30f, "Esc", "Close", keysHint), panel.y + 36f, 30f, "1-4", "Switch tabs", keysHint, Faint, 1f), panel.y + 36f, 30f, "Esc", "Close", keysHint, Faint, 1f);

            // The tab strip is 54 px tall and sits 88 px below the top of the sheet.
            DrawTabs(new Rect(x, panel.y + 88f, content, 54f));

            // The hint is cleared before the page draws, so a hint from a row hovered last frame
            // cannot linger.
            hint = null;
            // The page runs from 162 px below the top of the sheet to 156 px above its bottom, a
            // height of height - 318, which is 682 px on a 1000-tall sheet.
            Rect area = new Rect(x, panel.y + 162f, content, height - 162f - 156f);
            DrawContent(area); // computes the hint
            
            Rect reset = new Rect(x, panel.yMax - 86f, 340f, 58f);
            // RESET sits at the left edge and BACK at the right, both 340 × 58 and 86 px above the
            // bottom of the sheet.
            Rect back = new Rect(x + content - 340f, panel.yMax - 86f, 340f, 58f);
            // Checked after the page has drawn, so hovering the reset button overrides any row
            // hint.
            if (reset.Contains(Event.current.mousePosition))
                hint = "Puts every option on this tab back to its default." + (tab == Tab.Video ? " Window mode and resolution stay as they are." : "");

            // The status strip: the hovered setting's note, or a recent rebind
            // notice when nothing is hovered.
            Rect footer = new Rect(x, panel.yMax - 150f, content, 52f);
            HudKit.Strip(footer, Accent, 1f);
            // Any hover hint hides the notice without stopping its timer, so the notice comes back
            // when the cursor leaves, provided its 4 seconds have not run out.
            bool noticing = hint == null && Time.unscaledTime < noticeUntil;
            // The text priority is the notice (gold), then a hover hint (white), then the tab's
            // fallback text (faint).
            UIKit.Shadow(new Rect(footer.x + 18f, footer.y, footer.width - 30f, footer.height), noticing ? notice : hint ?? TabHints[(int)tab], hintLabel, noticing ? Accent : hint != null ? Color.white : Faint);

            // Reset and back: two footer buttons, side by side
            bool armed = Time.unscaledTime < resetArmedUntil;
            // The first click arms the button for 3 seconds of unscaled time and relabels it
            // CONFIRM RESET. A second click within that window runs ResetTab, and otherwise the
            // button falls back to RESET on its own.
            if (UIKit.Button(reset, armed ? "CONFIRM RESET" : "RESET " + TabNames[(int)tab], armed ? Danger : OffGrey, armed, null))
            {
                if (armed) ResetTab(); else resetArmedUntil = Time.unscaledTime + 3f;
            }
            // Changes save the moment you close the window,
            // so BACK is how a change gets confirmed and kept.
            UIKit.Shadow(new Rect(reset.xMax + 20f, reset.y, back.x - reset.xMax - 40f, reset.height), "Changes apply right away and are saved when you close this.", footNote, Faint);
            // UIKit.Button receives "Esc" as its key hint label.
            bool quit = UIKit.Button(back, "BACK", Accent, false, "Esc");
            // In the code shown, this is the only place that writes the settings to storage; the
            // Apply calls elsewhere only push values into the running game.
            if (quit) GameSettings.Save();

            return quit;
        }

        // ---------------------------------------------------------------
        // Switching tabs cancels a key capture in progress.
        private static void SetTab(Tab next) { KeyBindings.CancelCapture(); tab = next; scroll = 0f; resetArmedUntil = -1f; }

        /// <summary>
        /// Clears the per-open state, cancels any capture, and rebuilds the lists that depend on
        /// the platform: the resolutions, the quality names and the window modes.
        /// </summary>
        private static void Opened()
        {
            scroll = 0f;
            resetArmedUntil = -1f;
            noticeUntil = -1f;
            KeyBindings.CancelCapture();
            pendingResolution = -1;
            nameText = null;

            ReadResolutions();

            // QualitySettings.names gives one name per quality level. "Mobile" is shown as LOW and
            // "PC" as HIGH, while every other name is simply uppercased.
            string[] names = QualitySettings.names;
            qualityNames = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
                qualityNames[i] = (names[i] == "Mobile" ? "Low" : names[i] == "PC" ? "High" : names[i]).ToUpperInvariant();

            // Exclusive fullscreen is offered only in the Windows player and editor; every other
            // platform gets just the borderless and windowed modes.
            bool windowed = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
            windowModes = windowed
                ? new[] { FullScreenMode.ExclusiveFullScreen, FullScreenMode.FullScreenWindow, FullScreenMode.Windowed }
                : new[] { FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };
            windowModeNames = windowed
                ? new[] { "FULLSCREEN", "BORDERLESS", "WINDOWED" }
                : new[] { "FULLSCREEN", "WINDOWED" };
        }

        private static void ReadResolutions()
        {
            // Screen.resolutions can list the same size several times, once for each refresh rate,
            // so sizes are only added if they are not already in the list.
            resolutions.Clear();
            foreach (Resolution r in Screen.resolutions)
            {
                Vector2Int size = new Vector2Int(r.width, r.height);
                if (!resolutions.Contains(size)) resolutions.Add(size);
            }

            // The current size is offered too, even when the list lacks it.
            Vector2Int current = new Vector2Int(Screen.width, Screen.height);
            // The current size can be missing from the list, for example in a resized window, so
            // it is appended to keep the picker able to show it.
            if (!resolutions.Contains(current)) resolutions.Add(current);

            // Sorted by width first and then by height, giving for example 1280×720, 1280×1024,
            // 1920×1080.
            resolutions.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));

            resolutionNames = new string[resolutions.Count];
            for (int i = 0; i < resolutions.Count; i++)
                resolutionNames[i] = $"{resolutions[i].x} × {resolutions[i].y}";
        }

        /// <summary>
        /// Resets only the active tab's group in GameSettings. The Video reset also drops any
        /// staged resolution, which matches the footer hint saying that window mode and resolution
        /// stay as they are.
        /// </summary>
        private static void ResetTab()
        {
            switch (tab)
            {
                case Tab.Audio: GameSettings.ResetAudio(); break;
                case Tab.Video: GameSettings.ResetVideo(); pendingResolution = -1; break;
                case Tab.Gameplay: GameSettings.ResetGameplay(); break;
                case Tab.Controls: GameSettings.ResetControls(); break;
            }
            // Disarming here means the next click on the button arms it again instead of resetting
            // a second time.
            resetArmedUntil = -1f;
            Sfx.Play(SfxId.Confirm, 0.6f);
        }

        // ---------------------------------------------------------------
        // The tab strip

        private static void DrawTabs(Rect bar)
        {
            // Cells are separated by 8 px gaps, so a 1160-wide strip gives (1160 - 24) / 4 = 284
            // px per tab.
            float cellW = (bar.width - 8f * (TabNames.Length - 1)) / TabNames.Length;
            for (int i = 0; i < TabNames.Length; i++)
            {
                Rect cell = new Rect(bar.x + i * (cellW + 8f), bar.y, cellW, bar.height);
                bool on = (int)tab == i;
                bool hover = cell.Contains(Event.current.mousePosition);

                // A plate with its key in the corner, a wash fading in behind
                // the hovered one, and the active one underlined in ink.
                float lift = UIKit.Ease(1397052416 + i, hover && !on, 9f);
                Rect p = HudKit.Panel(cell, on ? Accent : Color.Lerp(HudKit.Slab, ButtonHover, lift), 3f, 1f);
                // The active tab gets a dark underline, while inactive tabs get a gold wash from
                // the left that grows with lift.
                if (on) UIKit.Fill(new Rect(p.x, p.yMax - 4f, p.width, 4f), Color.Lerp(Accent, HudKit.Ink, 0.30f));
                else UIKit.Fade(p, UIKit.Side.Left, HudKit.A(Accent, 0.06f + 0.20f * lift));
                UIKit.KeyCap(p.x + 10f, cell.y + (cell.height - KeyRowH) * 0.5f + 1f, KeyRowH, TabKeys[i], on ? 1f : 0.75f, default);
                if (on)
                {
                    ComicTheme.Label(new Rect(cell.x, cell.y - 1f, cell.width, cell.height), TabNames[i], tabLabel, HudKit.Ink);
                }
                else
                {
                    // The lettering goes from a faded cream to gold as the
                    // wash comes in.
                    HudKit.Letter(new Rect(cell.x, cell.y - 1f, cell.width, cell.height), TabNames[i], tabLabel,
                        Color.Lerp(HudKit.A(HudKit.Paper, 0.75f), Accent, lift), 2f);
                }

                // An invisible button covers the whole cell. Clicking the tab that is already
                // active plays no sound and leaves the scroll where it is.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none) && !on)
                {
                    Sfx.Play(SfxId.Click, 0.6f);
                    SetTab((Tab)i);
                }
            }

            // A thin gold rule under the bar.
            UIKit.Fill(new Rect(bar.x, bar.yMax + 6f, bar.width, 2f), new Color(Accent.r, Accent.g, Accent.b, 0.25f));
        }

        // The scrollable page of the active tab. Settings with a description
        // set the hint line when the cursor is over them.
        private static void DrawContent(Rect area)
        {
            int index = (int)tab;
            // Uses the page height measured on an earlier repaint. For example, a 1400 px page in
            // a 682 px area gives a maxScroll of 718.
            float maxScroll = Mathf.Max(0f, contentHeight[index] - area.height);

            Event ev = Event.current;
            // The wheel scrolls only when the page is taller than the area and the cursor is over
            // it, at 20 px per unit of wheel delta. Using the event keeps other GUI code from
            // acting on it.
            if (ev.type == EventType.ScrollWheel && maxScroll > 0f && area.Contains(ev.mousePosition))
            {
                scroll += ev.delta.y * 20f;
                ev.Use();
            }
            // Clamped every frame, which also pulls the scroll back when the page gets shorter,
            // for example when the Retro Pixels row disappears.
            scroll = Mathf.Clamp(scroll, 0f, maxScroll);
            viewW = area.width;
            viewH = area.height;

            // The group makes the page's coordinates local to the area and clips to it. Starting y
            // at -scroll gives rows above the view a negative y, so Visible can skip them.
            GUI.BeginGroup(area);
            float y = -scroll;
            switch (tab)
            {
                case Tab.Audio: y = AudioTab(y); break;
                case Tab.Video: y = VideoTab(y); break;
                case Tab.Gameplay: y = GameplayTab(y); break;
                case Tab.Controls: y = ControlsTab(y); break;
            }
            GUI.EndGroup();

            // Measured only on Repaint and used from the next frame on. y + scroll is the bottom
            // of the last row counted from the top of the page.
            if (ev.type == EventType.Repaint) contentHeight[index] = y + scroll;

            // A thin scrollbar, only once there's somewhere to scroll.
            if (maxScroll <= 0f) return;
            // The track sits 14 px to the right of the area, outside the clipping group.
            Rect track = new Rect(area.xMax + 14f, area.y, 6f, area.height);
            UIKit.Fill(track, new Color(1f, 1f, 1f, 0.08f));
            // The thumb size is proportional to the visible share of the page, with a minimum of
            // 30 px. A 682 px view of a 1400 px page gives about 332 px.
            float thumb = Mathf.Max(GroupHeaderH, track.height * area.height / contentHeight[index]);
            // The thumb's top moves from the top of the track to its bottom minus the thumb height
            // as the scroll goes from 0 to maxScroll.
            UIKit.Fill(new Rect(track.x, track.y + (track.height - thumb) * (scroll / maxScroll), track.width, thumb),
                new Color(Accent.r, Accent.g, Accent.b, 0.6f));
        }

        private static float AudioTab(float y)
        {
            bool dirty = false;
            // These values are snapshots taken before the sliders, compared afterwards to decide
            // which previews to play.
            float master = GameSettings.MasterVolume, effects = GameSettings.EffectsVolume, voice = GameSettings.VoiceVolume;
            // SliderRow draws, handles the drag and reports changes; dirty
            // collects the reports so Apply runs once.
            dirty |= SliderRow(ref y, "Master Volume", "How loud the whole game is.", ref GameSettings.MasterVolume, 0f, 1f, 0.9f, Percent);
            dirty |= SliderRow(ref y, "Effects Volume", "Every sound effect: hits, pickups, monsters, scares, the dragon, chests and menus.", ref GameSettings.EffectsVolume, 0f, 1f, 0.9f, Percent);
            // The seventh number only places the default tick that Slider draws, here at 77%. It
            // does not change what a reset restores.
            dirty |= SliderRow(ref y, "Ambience Volume", "The world around you: wind, rain and thunder, and each place's own sounds (distant howls, bell towers, whispers, the drowned choir).", ref GameSettings.AmbienceVolume, 0f, 1f, 0.77f, Percent);
            dirty |= SliderRow(ref y, "Music Volume", "The soundtrack: every area has its own, and the drums come in when the horde does.", ref GameSettings.MusicVolume, 0f, 1f, 0.74f, Percent);
            dirty |= SliderRow(ref y, "Voice Volume", "The heroes' spoken lines.", ref GameSettings.VoiceVolume, 0f, 1f, 0.9f, Percent);
            // Mute All flips only the flag, so the slider values are kept for when the sound comes
            // back.
            dirty |= ToggleRow(ref y, "Mute All", "Silences the game without moving the sliders.", ref GameSettings.Muted);
            dirty |= ToggleRow(ref y, "Mute in Background", "Silences the game while another window has focus.", ref GameSettings.MuteInBackground);
            dirty |= ToggleRow(ref y, "Pickup Pings", "Hearts (while you're hurt), magnets, Gold Rush coins and nukes nearby each ping their own sound, quicker the closer you get, so you can hear one you can't see.", ref GameSettings.PickupPings);

            // Apply runs once, no matter how many rows changed.
            if (dirty) GameSettings.Apply();
            // A change to Master or Effects plays a short sound at the new level, at most once
            // every 0.15 s while dragging.
            if ((!Mathf.Approximately(master, GameSettings.MasterVolume) || !Mathf.Approximately(effects, GameSettings.EffectsVolume)) && Time.unscaledTime - lastPreview > 0.15f)
            {
                lastPreview = Time.unscaledTime;
                Sfx.Play(SfxId.Bonk, 0.6f);
            }

            // A changed voice volume previews a spoken line.
            if (!Mathf.Approximately(voice, GameSettings.VoiceVolume)) HeroChatter.PreviewVoice();
            // The returned y is the bottom of the page, which DrawContent uses to measure the page
            // height.
            return y;
        }

        private static float VideoTab(float y)
        {
            bool dirty = false;
            // Appended to the Window Mode and Resolution descriptions only when running in the
            // editor.
            string note = Application.isEditor ? "  (Only in a built game: the editor ignores it.)" : "";

            // --- Window ---
            if (Row(ref y, RowH, "Window Mode", "Fullscreen takes over the monitor. Borderless is a fullscreen window that alt-tabs instantly. Windowed can be resized." + note, out Rect r, out Rect c))
            {
                // The index is -1 when the current mode is not among those on offer, and then no
                // segment is lit, though a click still picks a mode.
                int cur = Array.IndexOf(windowModes, Screen.fullScreenMode);
                int pick = Segments(c, windowModeNames, null, cur);
                // The window mode goes straight to Screen. It bypasses GameSettings and the dirty
                // flag, so it does not trigger Apply.
                if (pick >= 0) Screen.fullScreenMode = windowModes[pick];
            }

            // A resolution change isn't instant on slower computers (and Screen.SetResolution
            // makes even a capable one hitch for a moment), so the picked size goes to a
            // staged APPLY button rather than taking effect the moment it is clicked.
            if (Row(ref y, RowH, "Resolution", "How many pixels the game draws. Pick a size, then press Apply." + note, out r, out c))
            {
                // When the current size is missing, for example after the window was resized, the
                // list is read again once so the picker can find it.
                int current = resolutions.IndexOf(new Vector2Int(Screen.width, Screen.height));
                if (current < 0) { ReadResolutions(); current = resolutions.IndexOf(new Vector2Int(Screen.width, Screen.height)); }

                // The picker shows the staged pick while there is one, and the live screen size
                // otherwise.
                int shown = pendingResolution >= 0 ? pendingResolution : current;
                int pick = Choice(c, resolutionNames, shown, false);
                // Stepping back to the current size clears the staged pick to -1, which hides the
                // APPLY button.
                if (pick != shown) pendingResolution = pick == current ? -1 : pick;

                if (pendingResolution >= 0)
                {
                    // APPLY sits 24 px to the right of the picker, in the value column.
                    Rect apply = new Rect(c.xMax + 24f, c.y, 130f, c.height);
                    if (UIKit.Button(apply, "APPLY", Accent, true, null))
                    {
                        Vector2Int chosen = resolutions[pendingResolution];
                        // The new size keeps the current fullscreen mode, and the staged pick is
                        // cleared once it has been applied.
                        Screen.SetResolution(chosen.x, chosen.y, Screen.fullScreenMode);
                        pendingResolution = -1;
                    }
                }
            }

            // --- Frame rate ---
            dirty |= ToggleRow(ref y, "VSync", "Matches the frame rate to the monitor's refresh rate, which stops screen tearing. Can add a touch of input delay.", ref GameSettings.VSync);

            if (Row(ref y, RowH, "Frame Rate Limit", GameSettings.VSync ? "VSync is on, so the monitor sets the frame rate. This limit takes over when VSync is off." : "The most frames the game draws each second. A limit keeps fans quiet and laptops cool.", out r, out c))
            {
                // Any cap not in FpsCaps becomes index 0, which shows as Unlimited.
                int cur = Mathf.Max(0, Array.IndexOf(FpsCaps, GameSettings.MaxFps));
                // The picker is dimmed while VSync is on, but it can still be changed so the limit
                // is ready for when VSync goes off.
                int pick = Choice(c, FpsNames, cur, dim: GameSettings.VSync);
                if (pick != cur) { GameSettings.MaxFps = FpsCaps[pick]; dirty = true; }

                if (GameSettings.VSync)
                    HudKit.Letter(new Rect(c.xMax + 24f, c.y, ValueW, c.height), "VSYNC", valueLabel, OffGrey, 1.5f);
            }

            // --- Picture ---
            if (qualityNames.Length > 1)
            {
                // This row is only drawn when there are at least two quality levels to choose
                // between.
                if (Row(ref y, RowH, "Graphics Quality", "Low trades sharpness and shadow detail for speed on slower computers. High is the full look.", out r, out c))
                {
                    // A Quality of -1 means no choice has been saved yet, so the engine's current
                    // level is shown instead.
                    int shown = GameSettings.Quality >= 0 ? GameSettings.Quality : QualitySettings.GetQualityLevel();
                    int pick = Segments(c, qualityNames, null, shown);
                    if (pick >= 0) { GameSettings.Quality = pick; dirty = true; }
                }
            }

            // The default tick sits at 1, shown as 100%.
            dirty |= SliderRow(ref y, "Brightness", "Brightens or darkens the picture. Turn it up if the nights are too dark to see what's coming.", ref GameSettings.Brightness, GameSettings.MinBrightness, GameSettings.MaxBrightness, 1f, Percent);
            dirty |= LookTestRows(ref y);
            // The slider works on a local copy so the result can be rounded before it is stored.
            float fov = GameSettings.FieldOfView;
            if (SliderRow(ref y, "Field of View", "How wide the camera sees during a run. Wider shows more of the horde around you.", ref fov, GameSettings.MinFieldOfView, GameSettings.MaxFieldOfView, RowH, Degrees))
            {
                // Stored as a whole number of degrees, so 72.6 becomes 73.
                GameSettings.FieldOfView = Mathf.Round(fov);
                dirty = true;
            }
            dirty |= ToggleRow(ref y, "Show FPS", "Frames per second, in the top-right corner.", ref GameSettings.ShowFps);

            // Apply runs only if something on the page changed, including the look rows.
            if (dirty) GameSettings.Apply();
            return y;
        }

        // The art look, and the pixel option that only the retro look has.
        private static bool LookTestRows(ref float y)
        {
            // The result goes back to VideoTab so a look change is included in its single Apply
            // call.
            bool dirty = false;
            if (Row(ref y, RowH, "Look", "How the world is drawn. Retro Horror (the default): thick fog, crushed blacks and a small blood-and-bog palette. Classic: the plain voxel look. Comic Ink: dark outlines and stronger colour, like the cards.", out _, out Rect c))
            {
                // The segment index is cast straight to ArtLook, so LookTest.Names must follow the
                // enum's order.
                int pick = Segments(c, LookTest.Names, null, (int)LookTest.Look);
                if (pick >= 0) { LookTest.Look = (ArtLook)pick; dirty = true; }
            }
            // The Retro Pixels row exists only under RetroHorror, so the page height changes with
            // the look; the next repaint measures the new height and the scroll clamp adjusts.
            if (LookTest.Look == ArtLook.RetroHorror)
                dirty |= ToggleRow(ref y, "Retro Pixels", "Retro Horror only: chunky low-resolution pixels with an ordered dither, like a 90s shooter.", ref LookTest.RetroPixels);
            return dirty;
        }

        private static float GameplayTab(float y)
        {
            bool dirty = false;
            // The live-change note is added only while a GameManager instance exists.
            string live = GameManager.Instance != null ? " Changing it now only affects monsters that spawn afterwards." : "";

            // This row is 96 px tall so the difficulty blurb fits below the segments.
            if (Row(ref y, 96f, "Difficulty", "How tough the monsters are, how hard they hit, and how many come." + live, out Rect tail, out Rect c))
            {
                // Each segment is lit in its own difficulty colour instead of the accent.
                int chosen = Segments(c, DifficultyNames, DifficultyColors, (int)GameSettings.Difficulty);
                if (chosen >= 0) { GameSettings.Difficulty = (DifficultyLevel)chosen; dirty = true; }

                string blurbText = Difficulty.Get(GameSettings.Difficulty).Blurb;
                DifficultyLevel? pinned = Difficulty.Pinned;
                // When Difficulty.Pinned has a value, the blurb also names the pinned level.
                if (pinned.HasValue) blurbText += $"  (The test bot has pinned this run to {Difficulty.Get(pinned.Value).Name}.)";
                // The blurb spans the picker plus the value column, 6 px below the picker.
                UIKit.Shadow(new Rect(c.x, c.yMax + 6f, c.width + ValueW, 30f), blurbText, blurb, Faint);
            }

            dirty |= ToggleRow(ref y, "Damage Numbers", "Numbers that pop off enemies when you hit them.", ref GameSettings.ShowDamageNumbers);
            dirty |= ToggleRow(ref y, "Attack Effects", "Your weapons' visual effects. Turn them off to keep a crowded fight readable: the damage stays the same.", ref GameSettings.ShowAttackEffects);
            if (Row(ref y, RowH, "Auto-Pick Rarest", "Takes the rarest card on every level-up. Show: the cards still come up for a short look, and a click or number key chooses yourself first. Quiet: the game never stops: the card is taken at once and slides in at the left edge.", out tail, out c))
            {
                // Shows OFF when AutoPickRarest is false, QUIET when both flags are set, and SHOW
                // when only AutoPickRarest is set.
                int shown = !GameSettings.AutoPickRarest ? 0 : GameSettings.QuietAutoPick ? 2 : 1;
                int chosen = Segments(c, AutoPickNames, null, shown);
                // Picking 0 clears both flags, 1 sets only AutoPickRarest, and 2 sets both.
                if (chosen >= 0) { GameSettings.AutoPickRarest = chosen > 0; GameSettings.QuietAutoPick = chosen == 2; dirty = true; }
            }
            // KeyBindings.Prompt puts the currently bound key into the text, so the description
            // follows a rebind.
            if (Row(ref y, RowH, "Card Packs", "Level-up cards come torn out of a booster pack and turn over one by one, best last. Quick plays it faster; Off just deals them. Drag along a pack's top to tear it yourself; a click or a number key hurries it along, and holding " + KeyBindings.Prompt(GameAction.Jump) + " skips through it. A rare collector card always gets its pack.", out tail, out c))
            {
                // The index of the picked entry in CardPack.SpeedNames is stored as PackOpening,
                // and likewise CardPack.SkipNames for PackSkip below.
                int chosen = Segments(c, CardPack.SpeedNames, null, GameSettings.PackOpening);
                if (chosen >= 0) { GameSettings.PackOpening = chosen; dirty = true; }
            }
            if (Row(ref y, RowH, "Skip Packs", "Plays a pack opening in a blink. Stacked: only while more packs are waiting behind it (a big stack of level-ups), so the last one still opens properly. Always: every pack. A collector card still stops to be seen.", out tail, out c))
            {
                int chosen = Segments(c, CardPack.SkipNames, null, GameSettings.PackSkip);
                if (chosen >= 0) { GameSettings.PackSkip = chosen; dirty = true; }
            }
            if (Row(ref y, RowH, "Card Style", "Comic: inked comic-book cards on cream paper, each benefit on its own line. Classic: the original dark cards. The arrow keys and Enter pick a card in either.", out tail, out c))
            {
                int chosen = Segments(c, CardStyleNames, null, GameSettings.CardStyle);
                if (chosen >= 0) { GameSettings.CardStyle = chosen; dirty = true; }
            }
            if (Row(ref y, RowH, "Minimap", "Turns: the minimap turns with the camera, so what's ahead of you is up. North Up: it keeps north at the top and your arrow turns instead. Off hides it (" + KeyBindings.Prompt(GameAction.Map) + " still opens the world map).", out tail, out c))
            {
                int chosen = Segments(c, MinimapModeNames, null, GameSettings.MinimapMode);
                if (chosen >= 0) { GameSettings.MinimapMode = chosen; dirty = true; }
            }
            if (Row(ref y, RowH, "Minimap Range", "How far the minimap reaches: 30 m, 45 m or 70 m to its rim. Seals, bosses, friends and your waypoint stay pinned to the rim when they're further.", out tail, out c))
            {
                int chosen = Segments(c, MinimapZoomNames, null, GameSettings.MinimapZoom);
                if (chosen >= 0) { GameSettings.MinimapZoom = chosen; dirty = true; }
            }
            dirty |= ToggleRow(ref y, "Reduced Motion", "Card packs and level-up cards stop shaking, pulsing, flashing and tilting: they fade in and out instead, and every label stays. Camera Shake has its own slider.", ref GameSettings.ReducedMotion);
            dirty |= SliderRow(ref y, "Camera Shake", "How hard the camera shakes for hits, explosions and scares. 0% turns it off.", ref GameSettings.CameraShake, 0f, 1f, 1f, Percent);
            dirty |= ToggleRow(ref y, "Tutorial Hints", "The control reminders at the start of each run.", ref GameSettings.TutorialHints);
            dirty |= ToggleRow(ref y, "Hero Chatter", "Your hero's speech bubbles: a line now and then on a kill streak, a boss, the dragon or a close call.", ref GameSettings.HeroChatter);
            dirty |= ToggleRow(ref y, "Second Wind", "Once a run, when you'd die, the game offers to get you back up at 30% health. Runs that take it are marked on the high scores; turning it down keeps a run DEATHLESS. Off: every death is final.", ref GameSettings.SecondWind);
            // The suffix is added only when OnlineScores.BuildPosts is false.
            dirty |= ToggleRow(ref y, "Online High Scores", "Posts each run's time, kills, cash and level to the high score boards at highscores.example/scores, under your Online Name." + (OnlineScores.BuildPosts ? "" : " (This copy never posts: only the builds on the download page do.)"), ref GameSettings.PostScores);
            dirty |= ToggleRow(ref y, "Share Play Logs", "Uploads each run's play log (health, damage taken and what dealt it, picks, frame times) to highscores.example under your Online Name, so the developer can find bugs and tune difficulty. Never shown on the site." + (OnlineScores.BuildPosts ? "" : " (This copy never uploads: only the builds on the download page do.)"), ref GameSettings.SharePlayLogs);

            // The name row takes no part in dirty, because it writes Coop.PlayerName directly.
            NameRow(ref y);

            if (dirty) GameSettings.Apply();
            return y;
        }

        // The name on your high score row and in co-op games. The box is a
        // named control, so the tab hotkeys stay quiet while you type.
        private static void NameRow(ref float y)
        {
            // Returns at once while the row is scrolled out of view, so nothing below runs.
            if (!Row(ref y, RowH, "Online Name", "Your name on the highscores.example high scores and in co-op games, up to 16 characters.", out _, out Rect c)) return;
            // Seeded only while nameText is null, which is at most once per opening.
            nameText ??= Coop.PlayerName;
            Rect field = new Rect(c.x, c.y, Mathf.Min(420f, c.width), c.height);
            HudKit.Strip(field, Accent, 1f);
            // Naming the field lets Draw recognise it through GUI.GetNameOfFocusedControl and skip
            // the tab hotkeys, so typing a digit into the name does not switch tabs.
            GUI.SetNextControlName(NameControl);
            // GUI.TextField limits the text to 16 characters.
            string typed = GUI.TextField(field, nameText, 16, nameField);
            if (typed == nameText) return;
            nameText = typed;
            // Text that is blank or only whitespace stays in the box but is not stored, so the
            // saved name keeps its last non-blank value.
            if (!string.IsNullOrWhiteSpace(typed)) Coop.PlayerName = typed;
        }

        // ---------------------------------------------------------------
        // The Controls tab: mouse and camera options, the rebindable keys,
        // then every key the game listens for.

        private static float ControlsTab(float y)
        {
            bool dirty = false;
            dirty |= SliderRow(ref y, "Mouse Sensitivity", "How far the camera turns when you move the mouse.", ref GameSettings.MouseSensitivity, GameSettings.MinMouseSensitivity, GameSettings.MaxMouseSensitivity, 1f, Times);
            dirty |= ToggleRow(ref y, "Invert Mouse Y", "Pushing the mouse forward tilts the camera down instead of up, like a flight stick.", ref GameSettings.InvertY);
            dirty |= SliderRow(ref y, "Zoom Speed", "How far each notch of the mouse wheel moves the camera in or out.", ref GameSettings.ZoomSpeed, GameSettings.MinZoomSpeed, GameSettings.MaxZoomSpeed, 1f, Times);
            // Apply runs here, before the key sections, because those sections change no
            // GameSettings fields.
            if (dirty) GameSettings.Apply();

            y = Section(y, "YOUR KEYS", "click a key, then press the new one  ·  Backspace clears  ·  Esc cancels");
            // The rebind block is followed by a gap before the reference tables.
            y = Rebinds(y) + GroupGap;
            y = Section(y, "KEYBOARD & MOUSE", null);
            // Returns the bottom of the taller of the two reference columns as the page's end.
            return KeyReference(y);
        }

        // A section heading with its hairline, shared by both halves of the page.
        private static float Section(float y, string heading, string aside)
        {
            // Each section uses 50 px in all: an 8 px margin above, a 36 px heading and a 6 px gap
            // below.
            y += 8f;
            if (Visible(y, 36f))
            {
                HudKit.Letter(new Rect(0f, y, viewW, GroupHeaderH), heading, sectionLabel, HudKit.Paper, 2f);
                if (aside != null) UIKit.Shadow(new Rect(0f, y, viewW, GroupHeaderH), aside, asideLabel, Faint);
                // The hairline sits 32 px down, just under the 30 px heading.
                UIKit.Fill(new Rect(0f, y + 32f, viewW, 2f), new Color(1f, 1f, 1f, 0.12f));
            }
            return y + 36f + 6f;
        }

        // ---------------------------------------------------------------
        // Rebinding, and the switches' knob positions.

        private static readonly Dictionary<string, float> knobs = new Dictionary<string, float>();
        private static float resetArmedUntil = -1f;
        private static float noticeUntil = -1f;
        private static int polledAt = -1;

        // A left click cancels a capture in progress. The capture itself is
        // polled once per frame; its message, if any, becomes the notice.
        private static void PollRebind()
        {
            Event ev = Event.current;
            // A left mouse-down cancels a running capture before PollCapture runs, so the click is
            // never taken as the new binding.
            if (KeyBindings.Capturing && ev.type == EventType.MouseDown && ev.button == 0) KeyBindings.CancelCapture();
            // Draw runs once for every GUI event, which can be several times a frame, so
            // PollCapture is called only on the first of them.
            if (polledAt == Time.frameCount) return; // once per frame, whichever caller polls first

            polledAt = Time.frameCount;
            // Null means there is nothing to report. An empty string plays a click and ends the
            // notice at once, while any other text plays a confirm sound and shows for 4 seconds.
            string message = KeyBindings.PollCapture();
            if (message == null) return;
            Sfx.Play(message.Length > 0 ? SfxId.Confirm : SfxId.Click, 0.6f);
            notice = message;
            noticeUntil = message.Length > 0 ? Time.unscaledTime + 4f : -1f;
        }

        // The rebindable actions in two columns.
        private static float Rebinds(float y)
        {
            // Two columns with a 40 px gap between them, so a 1160 px view gives 560 px columns.
            float column = (viewW - 40f) * 0.5f;
            // half rounds up, so 9 actions give 5 in the left column and 4 in the right.
            int count = KeyBindings.Count, half = (count + 1) / 2;
            for (int action = 0; action < count; action++)
            {
                float x = action < half ? 0f : column + 40f;
                // The row within a column is action % half. With half at 5, action 7 lands in the
                // right column's third row (row 2).
                float top = y + (action % half) * BindRowH;
                // Rows outside the view are skipped but still counted, because their positions
                // come from their index and not from a running y.
                if (Visible(top, BindRowH)) RebindRow(new Rect(x, top, column, BindRowH), (GameAction)action);
            }
            // The block is as tall as the longer, left column.
            return y + half * BindRowH;
        }

        private static void RebindRow(Rect r, GameAction a)
        {
            if (r.Contains(Event.current.mousePosition)) UIKit.Fill(r, new Color(1f, 1f, 1f, 0.04f)); // a quiet wash over the whole row
            // ComicTheme.Fit is given the label, the 218 px box width and the font sizes 18 and
            // 13, before the label is drawn in that box.
            ComicTheme.Fit(actionLabel, KeyBindings.Labels[(int)a], 218f, 18, 13);
            UIKit.Shadow(new Rect(r.x + 8f, r.y, 218, r.height), KeyBindings.Labels[(int)a], actionLabel, Color.white);

            // The two slots share the width after the label.
            float slot = (r.width - BindLabelW - 8f) * 0.5f;
            // Each slot is (width - 230 - 8) / 2 wide, so a 560 px column gives two slots of 161
            // px each, with the second starting 169 px after the first.
            for (int s = 0; s < 2; s++) RebindSlot(new Rect(r.x + BindLabelW + s * (slot + 8f), r.y + 3f, slot, r.height - 6f), a, s);
        }

        // One key slot: its key cap, a dash when empty, or a pulsing prompt
        // while it waits for a key. A click starts the capture.
        private static void RebindSlot(Rect r, GameAction a, int slot)
        {
            Vector2 mouse = Event.current.mousePosition;
            bool capturing = KeyBindings.IsCapturing(a, slot);
            // The y bounds keep the cursor from counting as hovering a slot clipped above or below
            // the visible strip.
            bool hover = r.Contains(mouse) && mouse.y >= 0f && mouse.y < viewH;
            HudKit.Panel(r, capturing ? Color.Lerp(HudKit.Slab, Accent, 0.3f) : hover ? ButtonHover : HudKit.Well, 2.5f, 1f);

            // Null means the slot has no key bound.
            string key = KeyBindings.Name(a, slot);
            if (capturing)
            {
                // The alpha swings between 0.3 and 1.0 at 8 radians per second, about 1.27 pulses
                // a second.
                float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 8f);
                HudKit.Letter(new Rect(r.x, r.y - 1f, r.width, r.height), "PRESS A KEY", segmentLabel, HudKit.A(Accent, pulse), 1.5f);
            }
            else if (key == null)
            {
                UIKit.Shadow(r, "—", orLabel, Faint);
            }
            else
            {
                float capH = r.height - 10f;
                // The key cap is centred in the slot using its measured width.
                KeyCap(r.center.x - UIKit.KeyCapWidth(key, capH) * 0.5f, r.y + 5f, capH, key);
            }

            if (hover)
            {
                string label = KeyBindings.Labels[(int)a];
                // While the slot is capturing, the hint explains the capture keys; otherwise it
                // gives the action's description and which of its two keys the slot holds.
                hint = capturing
                    ? "Press the key or mouse button for " + label + ". Backspace clears it; Esc or a click elsewhere cancels."
                    : KeyBindings.Descriptions[(int)a] + "  Click to change its " + (slot == 0 ? "key" : "second key") + ".";
            }

            // Only the left button starts a capture, and a slot that is already capturing does not
            // start it again.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none) && Event.current.button == 0 && !capturing)
            {
                Sfx.Play(SfxId.Click, 0.6f);
                KeyBindings.BeginCapture(a, slot);
            }
        }

        // ---------------------------------------------------------------
        // The keyboard & mouse references, two columns of key tables.

        private static float KeyReference(float y)
        {
            float column = (viewW - 40f) * 0.5f;
            // The total height of every listed group, used to find the point where the second
            // column starts.
            float height = 0f;
            foreach (var g in ControlBindings.Groups) if (Listed(g)) height += GroupHeight(g);

            // Groups are stacked whole, moving to the right column at the
            // midway point by height, so a group never splits across columns.
            float left = y, right = y, placed = 0f;
            bool filledRight = false;
            foreach (var g in ControlBindings.Groups)
            {
                if (!Listed(g)) continue;
                float h = GroupHeight(g);
                // Once true, filledRight stays true, so the column switch happens once and groups
                // keep their order. For heights 200, 300 and 250 (total 750, half 375), the
                // midpoints fall at 100 and 350 for the first two, which stay left, and at 625 for
                // the third, which goes right.
                filledRight |= placed + h * 0.5f > height * 0.5f;
                if (filledRight) right = KeyGroup(column + 40f, right, column, g); else left = KeyGroup(0f, left, column, g);
                placed += h;
            }
            // The taller column decides where the page ends.
            return Mathf.Max(left, right);
        }

        // Developer-only groups stay out of the reference.
        private static bool Listed(ControlBindings.Group g) => !g.DevOnly;
        /// <summary>
        /// For example, a group with 5 bindings is 30 + 5 × 28 + 12 = 182 px tall.
        /// </summary>
        private static float GroupHeight(ControlBindings.Group g) => GroupHeaderH + g.Bindings.Length * KeyRowH + GroupGap;

        private static float KeyGroup(float x, float y, float width, ControlBindings.Group g)
        {
            // Group headers and key rows are culled one by one, but y always advances so the
            // layout stays the same.
            if (Visible(y, GroupHeaderH))
            {
                HudKit.Letter(new Rect(x + 8f, y, width, 26f), g.Title, groupLabel, Accent, 1.5f);
                UIKit.Fill(new Rect(x, y + GroupHeaderH - 4f, width, 1f), new Color(Accent.r, Accent.g, Accent.b, 0.25f));
            }
            y += GroupHeaderH;
            foreach (var b in g.Bindings)
            {
                if (Visible(y, KeyRowH)) KeyRow(new Rect(x, y, width, KeyRowH), b);
                y += KeyRowH;
            }
            return y + GroupGap;
        }

        private static void KeyRow(Rect r, ControlBindings.Binding b)
        {
            if (r.Contains(Event.current.mousePosition)) UIKit.Fill(r, new Color(1f, 1f, 1f, 0.04f));

            ComicTheme.Fit(actionLabel, b.Action, 238f, 18, 13);
            UIKit.Shadow(new Rect(r.x + 8f, r.y, 238f, r.height), b.Action, actionLabel, Color.white);

            // Keys start at ActionW, 250 px into the row, after the action name.
            float kx = r.x + ActionW;
            for (int i = 0; i < b.Keys.Length; i++)
            {
                // Alternatives for one action are separated by a 30 px "or", and the keys within
                // one alternative sit 4 px apart.
                if (i > 0)
                {
                    UIKit.Shadow(new Rect(kx, r.y, 30f, r.height), "or", orLabel, Faint);
                    kx += 30f;
                }
                // KeyCap returns an x that becomes the next x, with 4 px added as the gap.
                for (int k = 0; k < b.Keys[i].Length; k++) kx = KeyCap(kx, r.y + 2f, r.height - 4f, b.Keys[i][k]) + 4f;
            }

            // The note takes whatever width is left on the row, clamped so it is never negative.
            if (b.Note != null)
                UIKit.Shadow(new Rect(kx + 6f, r.y, Mathf.Max(0f, r.xMax - kx - 6f), r.height), b.Note, noteLabel, Faint);
        }

        private static float KeyCap(float x, float y, float h, string cap)
        {
            // Mouse buttons get a blue tint.
            bool tinted = cap.Contains("Click") || cap.StartsWith("Mouse", StringComparison.Ordinal);
            return UIKit.KeyCap(x, y, h, cap, 1f, tinted ? MouseTint : default);
        }

        // ---------------------------------------------------------------
        // One setting: label on the left, control at LabelW, the value after
        // it. Returns false while the row is scrolled out of view; hovering it
        // lights the row and sets the hint line to the description.

        private static bool Visible(float y, float height) => y + height > 0f && y < viewH;

        private static bool Row(ref float y, float height, string label, string description, out Rect row, out Rect control)
        {
            row = new Rect(0f, y, viewW, height);
            // The control starts at LabelW (400) and is at most 520 wide, leaving room for the
            // value column. It sits 8 px down, so a 44 px control is centred in a 60 px row.
            control = new Rect(LabelW, y + 8f, Mathf.Min(520f, viewW - LabelW - ValueW - 24f), ControlH);
            // y advances before the cull, so hidden rows still take up space and the measured page
            // height stays correct.
            y += height + RowGap;
            if (!Visible(row.y, row.height)) return false;

            Vector2 mouse = Event.current.mousePosition;
            // The y bounds stop rows clipped above or below the view from picking up hover.
            if (row.Contains(mouse) && mouse.y >= 0f && mouse.y < viewH)
            {
                UIKit.Fill(row, new Color(1f, 1f, 1f, 0.05f));
                UIKit.Fill(new Rect(row.x, row.y, 4f, row.height), Accent);
                hint = description;
            }

            // The label box is always RowH tall, so in a taller row such as Difficulty the label
            // sits in the top 60 px.
            UIKit.Shadow(new Rect(24f, row.y, LabelW - 34f, RowH), label, rowLabel, Color.white);
            return true;
        }

        // A changed value returns true.
        private static bool SliderRow(ref float y, string label, string description, ref float value, float min, float max, float defaultValue, Func<float, string> format)
        {
            if (!Row(ref y, RowH, label, description, out _, out Rect c)) return false;
            float v = Slider(c, value, min, max, defaultValue);
            // The value text shows the slider's new position during a drag.
            HudKit.Letter(new Rect(c.xMax + 24f, c.y, ValueW, c.height), format(v), valueLabel, Accent, 1.5f);
            // Changes too small for Mathf.Approximately to notice are ignored and leave the stored
            // value untouched.
            if (Mathf.Approximately(v, value)) return false;
            value = v;
            return true;
        }

        // A changed setting returns true, so the caller can apply it. A click
        // anywhere on the row flips the switch.
        private static bool ToggleRow(ref float y, string label, string description, ref bool value)
        {
            if (!Row(ref y, RowH, label, description, out Rect row, out Rect c)) return false;
            // The label is the knob's key in the knobs dictionary, so two switches with the same
            // label would share one animation.
            Switch(c, label, value);
            // The invisible button covers the whole row, so clicking the label flips the switch
            // too.
            if (!GUI.Button(row, GUIContent.none, GUIStyle.none)) return false;
            Sfx.Play(SfxId.Click, 0.6f);
            value = !value;
            return true;
        }

        // ---------------------------------------------------------------
        // Sliders: a painted gauge with a tick at the default, a paper knob,
        // and a clear GUI slider on top for the mouse handling.
        private static float Slider(Rect c, float value, float min, float max, float defaultValue)
        {
            // t is the value's position between min and max, from 0 to 1.
            float t = Mathf.InverseLerp(min, max, value);
            Rect track = HudKit.Gauge(new Rect(c.x, c.center.y - 8f, c.width, 16f), 0f, Accent, 2.5f, 0f, 1f);
            // The lit part of the gauge ends at the knob's centre, 11 + (width - 22) × t from the
            // left.
            HudKit.Lit(track, 0f, (11f + (c.width - 22f) * t - 2.5f) / track.width, Color.Lerp(Accent, HudKit.Ink, 0.15f), 1f, false);

            // The default tick uses the same mapping as the knob's centre, so the knob covers it
            // exactly when the value equals the default.
            float home = c.x + 11f + (c.width - 22f) * Mathf.InverseLerp(min, max, defaultValue);
            UIKit.Fill(new Rect(home - 1f, c.center.y - 13f, 2f, 26f), new Color(1f, 1f, 1f, 0.4f));

            // The invisible GUI slider handles clicks and drags over a 30 px strip, while the
            // visible gauge is painted separately underneath.
            float v = GUI.HorizontalSlider(new Rect(c.x, c.center.y - 15f, c.width, 30f), value, min, max, clearTrack, clearThumb);
            // The knob is placed from the slider's returned value, so it follows a drag in the
            // same frame.
            Rect knob = new Rect(c.x + (c.width - 22f) * Mathf.InverseLerp(min, max, v), c.center.y - 15f, 22f, 30f);
            UIKit.Fill(new Rect(knob.x + 2f, knob.y + 3f, knob.width, knob.height), new Color(0f, 0f, 0f, 0.45f));
            ComicTheme.Plate(knob, HudKit.Paper, 2.5f);
            UIKit.Fill(new Rect(knob.x + 2.5f, knob.yMax - 6f, knob.width - 5f, 3.5f), ComicTheme.PaperShadow);
            return v;
        }

        // ---------------------------------------------------------------
        // Pill switches; the knob slides over on repaints.
        private static void Switch(Rect c, string key, bool on)
        {
            float target = on ? 1f : 0f;
            // A switch seen for the first time starts at its target, so it does not slide on first
            // view.
            if (!knobs.TryGetValue(key, out float knob)) knob = target;
            // The knob moves only on Repaint, at 8 units a second, so a full slide takes 0.125 s.
            if (Event.current.type == EventType.Repaint) knob = Mathf.MoveTowards(knob, target, Time.unscaledDeltaTime * 8f);
            knobs[key] = knob;

            // The pill's colour blends from the empty well to the dark gold as the knob slides
            // over.
            Rect pill = HudKit.Panel(new Rect(c.x, c.center.y - 18f, 84f, 36f), Color.Lerp(HudKit.Well, Color.Lerp(Accent, HudKit.Ink, 0.3f), knob), 2.5f, 1f);
            // The knob travels from 3 px inside the left edge to 28 px short of the right edge of
            // the 84 px pill.
            ComicTheme.Plate(new Rect(pill.x + 3f + (pill.width - 31f) * knob, pill.y + 3f, 25f, pill.height - 6f), Color.Lerp(new Color(0.62f, 0.6f, 0.64f), HudKit.Paper, knob), 2.5f);
            HudKit.Letter(new Rect(pill.xMax + 21f, c.y, 100f, c.height), on ? "ON" : "OFF", valueLabel, on ? Accent : OffGrey, 1.5f);
        }

        // ---------------------------------------------------------------
        // A picker: < value > with arrows either side. Clicking the value
        // itself steps to the next one; short lists show a dot per option.
        // Returns the index to show.
        private static int Choice(Rect c, string[] options, int index, bool dim)
        {
            // An empty list returns the index unchanged and draws nothing.
            int count = options.Length;
            if (count == 0) return index;

            Rect left = new Rect(c.x, c.y, 48f, c.height);
            Rect right = new Rect(c.xMax - 48f, c.y, 48f, c.height);
            // The value box fills the space between the two 48 px arrows, each with a 6 px gap, so
            // the box is width - 108 wide.
            Rect box = new Rect(left.xMax + 6f, c.y, c.width - 108f, c.height);
            HudKit.Panel(box, HudKit.Well, 2.5f, 1f);

            // Dots are drawn only for lists of 2 to 16 options, and when they are, the text is
            // moved up 4 px to make room.
            bool dots = count > 1 && count <= 16;
            // An index outside the list, such as -1, is shown as a dash.
            HudKit.Letter(new Rect(box.x, box.y - (dots ? 4f : 1f), box.width, box.height), index >= 0 && index < count ? options[index] : "—", valueCenter, dim ? OffGrey : HudKit.Paper, 1.5f);
            if (dots)
            {
                // The dots are 8 px wide with 5 px gaps, centred in the box, so 3 options take 34
                // px.
                float dx = box.center.x - (count * 8f + (count - 1) * 5f) * 0.5f;
                for (int i = 0; i < count; i++)
                    UIKit.Fill(new Rect(dx + i * 13f, box.yMax - 8f, 8f, 3f), i == index ? (dim ? OffGrey : Accent) : new Color(1f, 1f, 1f, 0.18f));
            }

            int pick = index;
            // Stepping wraps in both directions, so going left from 0 gives count - 1 and going
            // right from the last option gives 0.
            if (Arrow(left, "<")) pick = (index - 1 + count) % count;
            if (Arrow(right, ">")) pick = (index + 1) % count;
            // Clicking the value box itself steps forward, just like the right arrow.
            if (GUI.Button(box, GUIContent.none, GUIStyle.none)) pick = (index + 1) % count;
            // A click plays only when the index actually changes.
            if (pick != index) Sfx.Play(SfxId.Click, 0.6f);
            return pick;
        }

        private static bool Arrow(Rect r, string glyph)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            HudKit.Panel(r, hover ? ButtonHover : HudKit.Slab, 2.5f, 1f);
            HudKit.Letter(new Rect(r.x, r.y - 1f, r.width, r.height), glyph, arrowLabel, hover ? Accent : HudKit.Paper, 2f);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // ---------------------------------------------------------------
        // A row of equal segments, one per option. Returns the index of a
        // newly clicked segment, or -1.
        private static int Segments(Rect c, string[] labels, Color[] colors, int selected)
        {
            int count = labels.Length;
            int clicked = -1;
            // Segments are separated by 6 px gaps, so 520 px split three ways gives (520 - 12) / 3
            // ≈ 169 px each.
            float segW = (c.width - 6f * (count - 1)) / count;
            for (int i = 0; i < count; i++)
            {
                Rect cell = new Rect(c.x + i * (segW + 6f), c.y, segW, c.height);
                // When colours are given, the array must hold one colour per label.
                Color color = colors != null ? colors[i] : Accent;
                bool on = i == selected;
                bool hover = cell.Contains(Event.current.mousePosition);

                Rect p = HudKit.Panel(cell, on ? color : hover ? ButtonHover : HudKit.Slab, 2.5f, 1f);
                if (on) UIKit.Fill(new Rect(p.x, p.yMax - 4f, p.width, 4f), Color.Lerp(color, HudKit.Ink, 0.3f));

                // ComicTheme.Fit is given the label, the cell width minus 14 px and the font sizes
                // 20 and 13, before the label is drawn.
                ComicTheme.Fit(segmentLabel, labels[i], cell.width - 14f, 20, 13);
                if (on)
                    ComicTheme.Label(new Rect(cell.x, cell.y - 1f, cell.width, cell.height), labels[i], segmentLabel, HudKit.Ink);
                else
                    HudKit.Letter(new Rect(cell.x, cell.y - 1f, cell.width, cell.height), labels[i], segmentLabel, hover ? HudKit.Paper : HudKit.A(HudKit.Paper, 0.7f), 1.5f);

                // Clicking the segment that is already selected returns -1, so the caller sees no
                // change.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none) && !on)
                {
                    Sfx.Play(SfxId.Click, 0.6f);
                    clicked = i;
                }
            }
            return clicked;
        }

        // ---------------------------------------------------------------
        // The styles, built on first use.
        private static void EnsureStyles()
        {
            // A non-null title is the sign that every style has already been built.
            if (title != null) return;

            title = HudKit.Display(60, TextAnchor.MiddleLeft);
            keysHint = new GUIStyle(UIKit.Label) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            tabLabel = HudKit.Display(28, TextAnchor.MiddleCenter);
            rowLabel = new GUIStyle(UIKit.Label) { fontSize = 24, alignment = TextAnchor.MiddleLeft };
            valueLabel = HudKit.Display(26, TextAnchor.MiddleLeft);
            valueCenter = HudKit.Display(24, TextAnchor.MiddleCenter);
            // This is built as a copy, because Fit changes the style's settings for each label.
            segmentLabel = new GUIStyle(HudKit.Display(20, TextAnchor.MiddleCenter));
            arrowLabel = HudKit.Display(30, TextAnchor.MiddleCenter);
            hintLabel = new GUIStyle(UIKit.Label) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            footNote = new GUIStyle(UIKit.Center) { fontSize = 16 };
            blurb = new GUIStyle(UIKit.Label) { fontSize = 17, alignment = TextAnchor.UpperLeft };
            sectionLabel = HudKit.Display(26, TextAnchor.MiddleLeft);
            asideLabel = new GUIStyle(UIKit.Label) { fontSize = 16, alignment = TextAnchor.MiddleRight };
            groupLabel = HudKit.Display(20, TextAnchor.LowerLeft);
            actionLabel = new GUIStyle(UIKit.Label) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
            orLabel = new GUIStyle(UIKit.Label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            noteLabel = new GUIStyle(UIKit.Label) { fontSize = 15, alignment = TextAnchor.MiddleLeft };

            clearTrack = new GUIStyle();
            clearThumb = new GUIStyle(UIKit.Thumb);
            // With every thumb background cleared, the GUI slider is invisible, and only its hit
            // area and dragging are used.
            clearThumb.normal.background = clearThumb.hover.background = clearThumb.active.background = clearThumb.focused.background = null;

            nameField = new GUIStyle(GUI.skin.textField)
            {
                font = GameFonts.Body,
                fontSize = 24,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(14, 14, 6, 6),
            };
            // The field's own backgrounds are cleared, because NameRow paints its own strip behind
            // the text.
            nameField.normal.background = nameField.focused.background = nameField.hover.background = nameField.active.background = null;
            nameField.normal.textColor = nameField.focused.textColor = nameField.hover.textColor = Color.white;
        }
    }
}
