using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The comic screen for a run with friends: everyone's names over their heads, a team strip at
    /// the top, the downed plate and the revive beat, and the toasts that say who picked what.
    /// </summary>
    public sealed class CoopHud : MonoBehaviour
    {
        void EnsureStyles()
        {
            // Styles are built once and lazily inside OnGUI, because GUI skin styles can only be
            // read during OnGUI. A non-null nameTag means all six have been built.
            if (nameTag != null) return;

            nameTag = HudKit.Display(22);
            tagNote = HudKit.Display(17);
            small = new GUIStyle(HudKit.Body(17, TextAnchor.MiddleLeft, false)) { clipping = TextClipping.Clip };
            smallRight = new GUIStyle(small) { alignment = TextAnchor.MiddleRight };
            tiny = new GUIStyle(HudKit.Body(14, TextAnchor.MiddleRight, false)) { clipping = TextClipping.Clip };

            down = new GUIStyle(UIKit.HugeHorror) { fontSize = 96, wordWrap = false };
        }

        void OnGUI()
        {
            CoopSession s = CoopSession.Instance;
            // Nothing is drawn until the session is in a run and ready for it.
            if (s == null || !s.InRun || !s.RunReady) return;

            GameManager gm = GameManager.Instance;
            if (gm == null) return;

            GUI.depth = 5;
            float w = UIKit.Begin();
            // The layout uses a fixed virtual height of 1080, and w comes from UIKit.Begin.
            float h = 1080f;
            EnsureStyles();

            // Draw on Repaint only.
            if (Event.current.type != EventType.Repaint) return;

            // No world tags during level-up or transitions.
            bool calm = gm.State == GameState.LevelUp || gm.State == GameState.Transition;

            // The team strip, downed plate and toasts still draw during level-up and transitions.
            // Only the world tags are held back.
            if (!calm) DrawTags(s, w, h);

            DrawTeam(s);

            if (s.LocalDowned && gm.State != GameState.GameOver)
                DrawDowned(w, h);
            else
                downAt = -1f;

            if (CoopPause.Frozen && gm.State == GameState.Playing) DrawTeamPause(w);
            DrawToasts(w);

            if (gm.State == GameState.Paused) DrawPauseInfo(s, w);

            // In a menu: the shield countdown, or who is holding the pause.
            if (!s.LocalDowned && CoopMenus.IsMenu(gm.State) && (gm.State != GameState.Paused || MapHUD.IsOpen || InventoryPanel.IsOpen))
                DrawMenuHint(gm, w);
        }

        /// <summary>One toast carries both pieces of info: while the local player can resume, just
        /// point at Esc; while a friend is paused, name off the player who started it.</summary>
        void DrawTeamPause(float w)
        {
            const float top = 130f;

            if (CoopPause.Phase == CoopPause.State.Resuming)
            {
                // "3 - 2 - 1": each whole second the number swells so the group sees the count.
                float t = CoopPause.CountdownLeft;
                // CeilToInt means 2.4 s left reads "3", so the number changes right on each whole
                // second.
                int n = Mathf.Max(1, Mathf.CeilToInt(t));
                // beat is the part of the current second still left. At t = 2.4, n = 3 and beat =
                // 0.4, so scale = 1 + 0.35 * 0.16 ≈ 1.056. Just after each whole second the scale
                // is near 1.35, then it shrinks. Max(1) keeps a 1 on screen as t reaches 0.
                float beat = Mathf.Clamp01(t - (n - 1));
                float scale = 1f + 0.35f * beat * beat;
                UIKit.Glow(new Rect(w * 0.5f - 260f, top - 30f, 520f, 240f), new Color(0f, 0f, 0f, 0.5f));

                var big = HudKit.Display(Mathf.RoundToInt(130 * scale));
                HudKit.Letter(new Rect(0, top, w, 160f), n.ToString(), big, HudKit.Gold, 4f);
                HudKit.Letter(new Rect(0, top + 160f, w, 36f), "GET READY", tagNote, Cream, 1.5f);
                return;
            }

            CoopPlayer pauser = CoopPause.Pauser;
            string who = pauser == null ? "A PLAYER" : (pauser.Local ? "YOU" : pauser.Name.ToUpperInvariant());

            UIKit.Glow(new Rect(w * 0.5f - 440f, top - 30f, 880f, 230f), new Color(0f, 0f, 0f, 0.55f));
            HudKit.Letter(new Rect(0, top, w, 84f), "PAUSED", HudKit.Display(78), Cream, 3f);
            HudKit.Letter(new Rect(0, top + 84f, w, 40f), "BY " + who, HudKit.Display(32),
                pauser == null ? HudKit.Gold : pauser.Color, 2f);

            GUIStyle body = HudKit.Body(20, TextAnchor.MiddleLeft, false);
            if (CoopPause.LocalCanResume)
            {
                const float badgeH = 34f;
                float badgeW = HudKit.KeyWidth("ESC", badgeH);
                float msgW = HudKit.Width("resumes the run for everyone", body);
                float left = (w - (badgeW + 12f + msgW)) * 0.5f;
                float baseline = top + 84f + 52f;
                HudKit.Key(left, baseline, badgeH, "ESC");
                UIKit.Shadow(new Rect(left + badgeW + 12f, baseline, msgW + 4f, badgeH), "resumes the run for everyone", body, Cream);
            }
            else
            {
                UIKit.Shadow(new Rect(0, top + 84f + 52f, w, 34f), (pauser == null ? "Whoever paused" : pauser.Name) + " or the host can resume.",
                    HudKit.Body(20, TextAnchor.MiddleCenter, false), HudKit.A(Cream, 0.85f));
            }
        }

        /// <summary>The hint at the top while the local player is in a menu: who paused, the card
        /// countdown during level-up, or what the whole-team shield is doing.</summary>
        static void DrawMenuHint(GameManager gm, float w)
        {
            Color beat = new Color(1f, 0.85f, 0.5f, 0.9f);

            if (CoopPause.Frozen)
            {
                CoopPlayer pauser = CoopPause.Pauser;
                string who = pauser == null ? "" : (pauser.Local ? " by you" : " by " + pauser.Name);
                string msg = CoopPause.Phase == CoopPause.State.Resuming
                    ? string.Format("<b>Back in {0}...</b>", Mathf.Max(1, Mathf.CeilToInt(CoopPause.CountdownLeft)))
                    : "<b>Paused" + who + ".</b>  The fight is on hold for everyone.";
                HudKit.Hint(w, 14f, msg, beat);
                return;
            }

            if (gm.State == GameState.LevelUp)
            {
                float left = CoopMenus.CardsLeft(gm);
                string msg = "<b>The fight goes on while you choose.</b>  You can't be hurt, but your friends can.";
                // The seconds count is only added in the last 10 s before a card is picked for the
                // player.
                if (left <= 10f) msg += string.Format("  The rarest card is picked for you in {0} s.", Mathf.Max(1, Mathf.CeilToInt(left)));
                HudKit.Hint(w, 14f, msg, beat);
                return;
            }

            bool shielded = CoopMenus.ShieldLeft(gm.State) > 0f;
            string line = ShieldLine(gm.State, top: true);
            // Once the shield is gone it reads as a warning.
            HudKit.Hint(w, 14f, line, shielded ? beat : HudKit.A(HudKit.Alarm, 0.95f));
        }

        /// <summary>What the top hint and the pause card say about the whole-team shield.</summary>
        static string ShieldLine(GameState state, bool top)
        {
            float left = CoopMenus.ShieldLeft(state);
            // CeilToInt makes 0.2 s read as "1 s", so a live shield never shows 0.
            int s = Mathf.CeilToInt(left);
            if (top)
                return left > 0f
                    ? string.Format("<b>The fight goes on.</b>  You can't be hurt for {0} s.", s)
                    : "<b>Your shield is down.</b>  The horde can reach you here.";
            return left > 0f
                ? string.Format("The run goes on. You're safe for {0} s.", s)
                : "The run goes on. Your shield is down.";
        }

        // Where the team strip starts and how far apart its rows sit.
        public const float TeamTop = 330f;
        public const float TeamRow = 58f;
        const float Edge = 24f;
        const float TeamWidth = 300f;

        GUIStyle nameTag, tagNote, small, smallRight, tiny, down;
        const float MarkInset = 70f;
        const float MarkDisc = 21f;
        static readonly Color Revive = new Color(0.50f, 1.00f, 0.60f);
        static readonly Color Cream = new Color(1f, 0.96f, 0.88f);

        /// <summary>Ring ids for the per-player world marks: base + player id.</summary>
        const int MarkTrack = 0x434F5000;
        const int MarkFill  = 0x434F5010;

        /// <summary>
        /// One lettered row per friend, with their level or status, health and hero.
        /// </summary>
        void DrawTeam(CoopSession s)
        {
            float y = TeamTop;
            int friends = 0;

            foreach (CoopPlayer p in s.Players)
            {
                if (p.Local) continue; // the local player is already in the orange HUD

                friends++;
                var row = HudKit.Panel(new Rect(Edge, y, TeamWidth, 52f), HudKit.Slab, 2.5f);
                UIKit.Fill(new Rect(row.x, row.y, 5f, row.height), p.Color);

                // Before the first state arrives, default leaves every flag false and Level at
                // zero. The checks below then fall through without error.
                var st = p.HasState ? p.State : default;
                string tag = !p.HasState ? "joining..."
                    : st.IsDowned ? "<color=#" + UIKit.Hex(HudKit.Alarm) + "><b>DOWN</b></color>"
                    : st.IsShielded ? "in a menu"
                    : $"Lv {st.Level}";

                float tx = row.x + 14f;
                float tw = row.width - 22f;
                HudKit.Letter(new Rect(tx, row.y + 1f, tw - 90f, 24f), p.Name,
                    HudKit.Display(21, TextAnchor.MiddleLeft), p.Color, 1.5f);
                UIKit.Shadow(new Rect(tx + tw - 90f, row.y + 2f, 90f, 22f), tag, smallRight, Cream);

                HudKit.Gauge(new Rect(tx, row.y + 27f, tw - 78f, 13f),
                    p.HasState ? st.Health : 0f,
                    st.IsDowned ? Color.Lerp(HudKit.Health, HudKit.Ink, 0.5f) : HudKit.Health);
                // The hero's name, down at the foot of the row.
                UIKit.Shadow(new Rect(tx + tw - 74f, row.y + 23f, 74f, 20f), p.Definition.Name.Split(' ')[0], tiny, HudKit.A(Cream, 0.6f));

                y += TeamRow;
            }

            // Clients see their ping to the host under the strip.
            if (friends > 0 && !s.IsHost && s.PingMs >= 0)
            {
                UIKit.Shadow(new Rect(Edge + 4f, y - 2f, TeamWidth, 22f), $"Ping {s.PingMs} ms", HudKit.Body(14, TextAnchor.MiddleLeft, false),
                    HudKit.A(Cream, s.PingMs > 200 ? 0.9f : 0.5f));
            }
        }

        // ---------- in the world ----------

        /// <summary>
        /// Marks over every remote player's head, in their colour: name, health and whether they
        /// are down or in a menu.
        /// </summary>
        void DrawTags(CoopSession s, float w, float h)
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            Rect inside = new Rect(MarkInset, MarkInset, w - 2 * MarkInset, h - 2 * MarkInset);

            foreach (CoopPlayer p in s.Players)
            {
                if (p.Local || p.Avatar == null || !p.Avatar.gameObject.activeInHierarchy) continue;

                Vector3 head = p.Avatar.transform.position + Vector3.up * 1.6f;
                Vector3 sp = cam.WorldToScreenPoint(head);
                // Screen pixels are divided by UIKit.Scale so they match the virtual layout. y is
                // flipped because screen space counts up from the bottom and GUI space counts
                // down.
                float px = sp.x / UIKit.Scale, py = (Screen.height - sp.y) / UIKit.Scale;
                // Tags are fully opaque up to 48 units away. At 120 units alpha is 0.4, and at 168
                // units or beyond it reaches 0. Anything behind the camera gets 0.
                float alpha = sp.z > 0f ? Mathf.Clamp01(1.4f - sp.z / 120f) : 0f;

                // A downed teammate who is off-screen, behind the camera or too far away gets a
                // marker pinned to the view.
                if (p.HasState && p.State.IsDowned &&
                    (sp.z <= 0f || alpha < 0.35f || !inside.Contains(new Vector2(px, py))))
                {
                    DrawDownedMarker(s, p, cam, head, new Vector2(px, py), sp.z > 0f && inside.Contains(new Vector2(px, py)), inside, w);
                    continue;
                }

                if (sp.z <= 0f || alpha <= 0f) continue;

                HudKit.Letter(new Rect(px - 150f, py - 42f, 300f, 28f), p.Name, nameTag, HudKit.A(p.Color, alpha), 2f);
                var st = p.Avatar.Shown;
                HudKit.Gauge(new Rect(px - 52f, py - 13f, 104f, 12f), st.Health, HudKit.Health, 2f, 0f, alpha);
                if (st.IsDowned)
                {
                    HudKit.Letter(new Rect(px - 150f, py + 2f, 300f, 24f),
                        st.Revive > 0f ? $"REVIVING {Mathf.RoundToInt(st.Revive * 100f)}%" : "DOWN  ·  STAND OVER THEM",
                        tagNote, HudKit.A(HudKit.Alarm, alpha), 1.5f);
                    if (st.Revive > 0f)
                        HudKit.Gauge(new Rect(px - 62f, py + 28f, 124f, 12f), st.Revive, Revive, 2f, 0f, alpha);
                }
                else if (st.IsShielded)
                {
                    // Tells the viewer this teammate is in a menu.
                    HudKit.Letter(new Rect(px - 150f, py + 2f, 300f, 22f), "IN A MENU", tagNote,
                        HudKit.A(HudKit.Dim, alpha), 1.5f);
                }
            }
        }

        /// <summary>
        /// A downed teammate's marker: clamped to the view with an arrow toward them when off-screen,
        /// a disc in their colour with a heart, the revive ring, and their name, distance and status.
        /// </summary>
        void DrawDownedMarker(CoopSession s, CoopPlayer p, Camera cam, Vector3 head, Vector2 shown, bool onScreen, Rect inside, float w)
        {
            Vector2 at = shown;
            Vector2 d = Vector2.zero; // unused when onScreen

            if (!onScreen)
            {
                Vector3 vp = cam.transform.InverseTransformPoint(head);
                d = new Vector2(vp.x, -vp.y);
                // GUI y grows downward. When the head is behind the camera, d.y is made positive
                // and grows with depth, so the marker slides toward the bottom edge and does not
                // flip to the top.
                if (vp.z < 0f) d.y = Mathf.Abs(d.y) - vp.z * 0.5f; // behind the camera: pile it toward the edge
                // A head straight ahead or straight behind gives a zero vector, which cannot be
                // normalised. Point it down instead.
                if (d.sqrMagnitude < 1e-6f) d = new Vector2(0f, 1f);
                d.Normalize();

                Vector2 cc = inside.center;
                float halfa = inside.width * 0.5f, halfb = inside.height * 0.5f;
                // These are the ray lengths to the side edges and to the top and bottom edges. The
                // shorter one is where the ray first leaves the rect. With half sizes 890 and 470
                // and d = (0.6, 0.8), tx ≈ 1483 and ty = 587.5, so the marker sits on the bottom
                // edge.
                float tx = Mathf.Abs(d.x) > 1e-4f ? halfa / Mathf.Abs(d.x) : float.MaxValue;
                float ty = Mathf.Abs(d.y) > 1e-4f ? halfb / Mathf.Abs(d.y) : float.MaxValue;
                at = cc + d * Mathf.Min(tx, ty);

                // Keep the marker clear of the top-right corner unless the minimap is in mode 2.
                if (GameSettings.MinimapMode != 2 && at.x > w - 310f && at.y < 450f)
                {
                    // This compares |dx| / halfa with |dy| / halfb. If the ray leans more toward
                    // the side edge, the marker drops to y = 450. Otherwise it moves left to x = w
                    // - 310.
                    if (Mathf.Abs(d.x) * halfb > Mathf.Abs(d.y) * halfa) at.y = 450f;
                    else                                                         at.x = w - 310f;
                }
                // Push the marker below the team rows when it would sit on top of them.
                float teamBottom = CoopHud.TeamTop + CoopHud.TeamRow * Mathf.Max(1, s.Players.Count - 1);
                // The 354 and 290 limits frame the area of the team strip on the left side of the
                // screen.
                if (at.x < 354f && at.y > 290f && at.y < teamBottom + 40f) at.y = teamBottom + 40f;
            }

            CoopPlayerState st = p.State;
            // A reviving marker holds still instead of pulsing.
            bool reviving = (st.Flags & CoopPlayerState.Reviving) != 0;
            float t = Time.unscaledTime;
            // A gentle pulse, held still while a revive is under way.
            float pop = reviving ? 1f : 1f + 0.08f * Mathf.Sin(t * 6f);

            if (!onScreen)
            {
                // The angle is measured clockwise from straight up in GUI space. d = (0, -1) gives
                // 0° and d = (1, 0) gives 90°.
                float ang = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
                Vector2 tip = at + d * 33f;
                Matrix4x4 outer = GUI.matrix;
                // The turn is added on top of the current matrix, not put in its place, so UIKit
                // scaling still applies.
                GUI.matrix = outer * CollectorCards.Turn(ang, tip);
                HudKit.Icon(MapIcon.Arrow, new Rect(tip.x - 11, tip.y - 11, 22f, 22f), p.Color);
                // Put the matrix back, or every later draw this frame would be turned as well.
                GUI.matrix = outer;
            }

            HudKit.Ring(MarkTrack + p.Id, at, 28f, 5f, 1f, new Color(0, 0, 0, 0.55f)); // a soft backing
            // The fill ring starts only once progress is above 0.5 %, so a stray tiny value does
            // not show a sliver.
            if (st.Revive > 0.005f) HudKit.Ring(MarkFill + p.Id, at, 28f, 5f, st.Revive, Revive);

            ComicTheme.InkDisc(at, MarkDisc * pop, p.Color, 3f);

            HudKit.Icon(MapIcon.Heart, new Rect(at.x - 14f, at.y - 13f, 28f, 28f), Color.white);

            var pm = Player.Instance;
            int metres = pm != null ? Mathf.RoundToInt(new Vector2(head.x - pm.Position.x, head.z - pm.Position.z).magnitude) : 0;
            string ln = reviving ? $"REVIVING {Mathf.RoundToInt(st.Revive * 100f)}%" : "DOWN";
            // Above the disc when the arrow points down, below it otherwise.
            float labelTop = d.y > 0.6f ? at.y - MarkDisc - 54f : at.y + MarkDisc + 9f;
            HudKit.Letter(new Rect(at.x - 150f, labelTop, 300f, 24f), $"{p.Name}  {metres} m", tagNote, p.Color, 1.5f);
            HudKit.Letter(new Rect(at.x - 150f, labelTop + 22f, 300f, 22f), ln, tagNote, reviving ? Revive : HudKit.Alarm, 1.5f);
        }

        // ---------- the downed plate and its revive beat ----------

        float downAt = -1f;
        float downClock = 1f;
        const int DownTrack = 0x444F574E;  // revive ring round the counter
        const int DownFill  = 0x444F574F;

        static readonly System.Collections.Generic.List<(string text, float at)> toasts = new System.Collections.Generic.List<(string, float)>();
        static readonly Color DownRed = new Color(1f, 0.30f, 0.28f);

        /// <summary>
        /// The static list is cleared at subsystem registration, so toasts do not carry over into a
        /// new play session when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { toasts.Clear(); }

        /// <summary>Shows a short line, such as who picked what.</summary>
        public static void Toast(string text)
        {
            if (text == null || text.Length == 0) return;
            toasts.Add((text, Time.unscaledTime));
            // At most four toasts are kept. The oldest is dropped first.
            if (toasts.Count > 4) toasts.RemoveAt(0);
        }

        static float EaseOutBack(float k)
        {
            k = Mathf.Clamp01(k);
            const float c = 1.70158f, c3 = c + 1f;
            float a = k - 1f;
            // This curve is 0 at k = 0, since 1 - 2.70158 + 1.70158 = 0, and exactly 1 at k = 1.
            // Between them it rises above 1, which gives the overshoot.
            return 1f + c3 * a * a * a + c * a * a;
        }

        static Matrix4x4 Around(Vector2 pivot, float angle, float s)
        {
            return Matrix4x4.TRS((Vector3)pivot, Quaternion.Euler(0f, 0f, angle), new Vector3(s, s, 1f))
                 * Matrix4x4.TRS((Vector3)(-pivot), Quaternion.identity, Vector3.one);
        }

        void DrawDowned(float w, float h)
        {
            float t = Time.unscaledTime;
            float left = CoopPlayers.RespawnIn;
            // downAt is set on the first downed frame only. OnGUI puts it back to -1 when the
            // player is no longer down, so the next downing starts the beat again. downClock keeps
            // the respawn time from that moment so left / downClock runs the ring from 1 to 0.
            // Max(1) keeps the divisor from being zero.
            if (downAt < 0f) { downAt = t; downClock = Mathf.Max(1f, left); }
            float age = t - downAt;
            bool still = GameSettings.ReducedMotion;
            bool beingHelped = CoopPlayers.BeingRevived;
            float frac = CoopPlayers.ReviveProgress;

            // The whole screen goes wrong the moment they go down: strong red haze at
            // the rim under the horror title, and a second red wash for the plate.
            UIKit.Vignette(new Rect(0, 0, w, h), new Color(0.60f, 0f, 0f, 0.45f));
            UIKit.Fill(new Rect(0, 0, w, h), new Color(0.15f, 0f, 0f, 0.2f));

            // The beat, in thirds: the title first, then the hint, then the revive plate.
            Matrix4x4 prior = GUI.matrix;

            float ty = Mathf.Round(h * 0.27f);
            // The title fades in over 0.06 s, or 0.25 s with reduced motion.
            float titleA = Mathf.Clamp01(age / (still ? 0.25f : 0.06f));

            // The title punches in, tilted and oversized, then settles.
            float flash = Mathf.Clamp01(age / 0.30f);
            var titleRect = new Rect(0f, ty, w, 100f);
            UIKit.Glow(new Rect(w * 0.5f - 480f, ty - 50f, 960f, 210f), new Color(0f, 0f, 0f, 0.5f * titleA));
            // Around moves the pivot to the origin, scales and turns there, then moves it back, so
            // the title spins and shrinks about its own centre. EaseOutBack gives 0 at 0 and 1 at
            // 1 and overshoots past 1 in between. LerpUnclamped lets the scale dip just under 1
            // before it settles, so the title lands with a small bounce.
            GUI.matrix = prior * Around(titleRect.center, -3f - (still ? 0f : 6f * (1f - flash)), still ? 1f : Mathf.LerpUnclamped(1.7f, 1f, EaseOutBack(flash)));
            HudKit.Letter(titleRect, "YOU'RE DOWN", down, HudKit.A(DownRed, titleA), 4f);
            GUI.matrix = prior;

            // The hint fades in from 0.18 s to 0.33 s after going down, and the plate from 0.28 s
            // to 0.43 s. With reduced motion both just follow the title fade.
            float hintT = Mathf.Clamp01((age - 0.18f) / 0.15f);
            if (still) hintT = titleA;
            string hint = beingHelped ? "A teammate is getting you up! Hold on..."
                                      : "Hang on! A teammate can revive you by standing over you.";
            var hintStyle = HudKit.Body(20, TextAnchor.MiddleCenter, false);
            float hw = HudKit.Width(hint, hintStyle) + 40f;
            var hintRect = new Rect(Mathf.Round((w - hw) * 0.5f), ty + 104f, hw, 40f);
            GUI.matrix = prior * CollectorCards.Turn(1.5f, hintRect.center);
            UIKit.Fill(new Rect(hintRect.x + 5f, hintRect.y + 6f, hintRect.width, hintRect.height), HudKit.A(HudKit.Ink, 0.5f * hintT));
            UIKit.Fill(hintRect, HudKit.A(HudKit.Ink, hintT));
            var bedInner = HudKit.Inset(hintRect, 2.5f);
            UIKit.Fill(bedInner, HudKit.A(beingHelped ? Color.Lerp(HudKit.Paper, Revive, 0.35f) : HudKit.Paper, hintT));
            ComicTheme.GrainIn(bedInner, HudKit.A(ComicTheme.PaperShadow, 0.6f * hintT));
            ComicTheme.Label(new Rect(hintRect.x, hintRect.y + 1f, hintRect.width, hintRect.height), hint, hintStyle, HudKit.A(HudKit.Ink, hintT));
            GUI.matrix = prior;

            float dropT = Mathf.Clamp01((age - 0.28f) / 0.15f);
            if (still) dropT = titleA;
            // Until the plate starts to drop nothing below the hint is drawn. This also skips the
            // revive rings for those first frames.
            if (dropT <= 0f) { return; }

            float rayTop = Mathf.Round(w * 0.5f - 290f);
            var panel = HudKit.Sheet(new Rect(rayTop, ty + 168f, 580f, 112f), beingHelped ? Revive : HudKit.Health, dropT);
            Vector2 c = new Vector2(panel.x + 54f, panel.center.y + 2f);
            HudKit.Ring(DownTrack, c, 40f, 7f, 1f, HudKit.A(HudKit.Well, dropT));
            // The ring turns to the alarm colour once 5 s or less are left.
            if (left > 0f) HudKit.Ring(DownFill, c, 40f, 7f, left / downClock, HudKit.A(left <= 5f ? HudKit.Alarm : HudKit.Gold, dropT));
            ComicTheme.InkDisc(c, 29f, HudKit.A(new Color(0.16f, 0.13f, 0.18f), dropT));
            if (left > 0f) HudKit.Numerals(new Rect(c.x - 30f, c.y - 20f, 60f, 40f), Mathf.CeilToInt(left).ToString(), HudKit.Display(32, TextAnchor.MiddleCenter), HudKit.A(HudKit.Paper, dropT));
            else            HudKit.Icon(MapIcon.Heart, new Rect(c.x - 15f, c.y - 15f, 30f, 30f), HudKit.A(Color.white, dropT));
            float rx = panel.x + 112f, rw = panel.xMax - 20f - rx;
            HudKit.Letter(new Rect(rx, panel.y + 12f, rw, 28f), beingHelped ? "REVIVING!" : "REVIVE", HudKit.Display(26, TextAnchor.MiddleLeft), HudKit.A(Revive, dropT));
            HudKit.Letter(new Rect(rx, panel.y + 12f, rw, 28f), $"{Mathf.RoundToInt(frac * 100f)}%", HudKit.Display(26, TextAnchor.MiddleRight), HudKit.A(HudKit.Paper, dropT));
            Rect track = HudKit.Gauge(new Rect(rx, panel.y + 44f, rw, 22f), frac, Revive, 3f, 0.25f, dropT);
            if (beingHelped && frac > 0.005f) HudKit.Hatch(new Rect(track.x, track.y, track.width * frac, track.height), new Color(1f, 1f, 1f, 0.18f * dropT), still ? 0f : t * 1.5f);

            string fine = left > 0f
                ? $"Or back in the fight next to a teammate in <b>{Mathf.CeilToInt(left)} s</b>"
                : "Back in the fight as soon as a teammate is on solid ground";
            UIKit.Shadow(new Rect(rx, panel.y + 70f, rw, 24f), fine, HudKit.Body(17, TextAnchor.MiddleLeft, false), HudKit.A(HudKit.Dim, dropT));
        }

        void DrawToasts(float w)
        {
            float t = Time.unscaledTime;
            // Walk backwards so RemoveAt does not skip entries.
            for (int i = toasts.Count - 1; i >= 0; i--)
                if (t - toasts[i].at > 4f) toasts.RemoveAt(i);

            float y = 214f;
            var s = HudKit.Display(26, TextAnchor.MiddleCenter);
            foreach (var (text, at) in toasts)
            {
                // A toast fades in over its first 1/6 s and fades out over its last second, so its
                // full life is 4 s.
                float life = Mathf.Clamp01(4f - (t - at)) * Mathf.Clamp01((t - at) * 6f);
                float wth = HudKit.Width(text, s);
                UIKit.Glow(new Rect((w - wth) * 0.5f - 60f, y - 12f, wth + 120f, 56f), new Color(0f, 0f, 0f, 0.45f * life));
                HudKit.Letter(new Rect(0f, y, w, 32f), text, s, new Color(1f, 0.85f, 0.45f, life));
                y += 36f;
            }
        }

        /// <summary>The pause screen grows a second plate: what is going on with the team.</summary>
        void DrawPauseInfo(CoopSession s, float w)
        {
            var box = new Rect(w - Edge - 460f, HUD.PauseStatsBottom + 16f, 460f, 150f + s.Players.Count * 30f);
            HudKit.Panel(box, HudKit.Slab, 3f);

            HudKit.Letter(new Rect(box.x + 18f, box.y + 8f, box.width - 36f, 32f), "CO-OP  ·  " + s.ServerName.ToUpperInvariant(), HudKit.Display(24, TextAnchor.MiddleLeft), HudKit.Gold, 2f);

            bool shielded = CoopMenus.ShieldLeft(GameState.Paused) > 0f;
            string shieldLine = ShieldLine(GameState.Paused, top: false);
            Color shieldCol = shielded ? new Color(1f, 0.7f, 0.6f) : HudKit.Alarm;
            // A team pause takes priority over the shield line and is shown in gold.
            if (CoopPause.Frozen)
            {
                CoopPlayer who = CoopPause.Pauser;
                string whoName = who != null ? who.Name : "a player";
                shieldLine = who != null && who.Local ? "Paused for everyone. Resume counts 3-2-1."
                           : (CoopPause.LocalCanResume ? "Paused by " + whoName + ". Esc in the game resumes."
                                                       : "Paused for everyone by " + whoName + ".");
                shieldCol = HudKit.Gold;
            }

            UIKit.Shadow(new Rect(box.x + 18f, box.y + 42f, box.width - 36f, 26f), shieldLine, small, shieldCol);

            float ry = box.y + 74f;
            foreach (CoopPlayer p in s.Players)
            {
                // The host has a ping for every peer. A client only knows its ping to the host, so
                // that ping is shown on the row with Id 0.
                string ping = p.Local ? "you" : (s.IsHost ? (p.PingMs >= 0 ? p.PingMs + " ms" : "") : (p.Id == 0 && s.PingMs >= 0 ? s.PingMs + " ms" : ""));
                UIKit.Shadow(new Rect(box.x + 18f, ry, box.width - 140f, 26f), p.Name + "  ·  " + p.Definition.Name, small, p.Color);
                UIKit.Shadow(new Rect(box.xMax - 120f, ry, 100f, 26f), ping, smallRight, HudKit.A(Cream, 0.6f));
                ry += 30f;
            }

            if (!string.IsNullOrEmpty(s.InviteCode))
            {
                string label = s.BackendName == "LAN" ? "Address " : "Code ";
                UIKit.Shadow(new Rect(box.x + 18f, box.yMax - 36f, box.width - 36f, 26f), label + s.InviteCode + "  ·  Main Menu leaves the game",
                    small, HudKit.A(Cream, 0.6f));
            }
        }
    }
}
