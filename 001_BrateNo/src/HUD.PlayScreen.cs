/*
 * Draws the play-screen HUD on each OnGUI call. It covers a particle layer with a full-screen
 * flash and a transient banner, the top XP bar and level badge, the objective tracker, the clock
 * and kill count, a top-centre boss/event bar or hint, and the bottom-left player panel.
 * DrawPlayHud calls the drawers in a fixed order, so later ones paint over earlier ones and some
 * read timestamps set by others. Most drawers keep cached strings in fields keyed on the value
 * shown (level, second, kill count, torch counts, castle signature, camp, headline, hero) and
 * rebuild them only when that key changes. Most animation is timed from Time.unscaledTime stamps,
 * so it keeps running when time scale changes.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Play-screen chrome: always-visible level track, clock, kill count, boss bar,
    /// player panel. Drawn in logical points by UIKit.</summary>
    public partial class HUD : MonoBehaviour
    {
        /// <summary>
        /// Particles are simulated only on the Repaint event but drawn on every call. OnGUI runs
        /// several events per frame, and stepping on each of them would advance particles several
        /// times per frame.
        /// </summary>
        void PackParticles(float w, float h)
        {
            float now = Time.unscaledTime;
            if (Event.current.type == EventType.Repaint)
            {
                // The first step (bitsAt below zero) uses dt 0, and dt is capped at 0.05 s so a
                // hitch cannot fling particles across the screen.
                float dt = bitsAt < 0 ? 0 : Mathf.Clamp(now - bitsAt, 0, 0.05f);
                bitsAt = now;
                // Walking backward lets a dead bit be replaced by the last one. That last bit sits
                // above i, so it was already stepped this frame and is not stepped twice.
                for (int i = bits.Count - 1; i >= 0; i--)
                {
                    Bit b = bits[i];
                    float age = now - b.Born;
                    // Swap-with-last removal is constant time but does not keep draw order.
                    if (age > b.Life) { bits[i] = bits[bits.Count - 1]; bits.RemoveAt(bits.Count - 1); continue; }
                    b.Vel.y += b.Gravity * dt;
                    // Exponential drag is frame-rate independent. With Drag 2 and dt 0.05,
                    // velocity is multiplied by e^-0.1 ≈ 0.905.
                    b.Vel *= Mathf.Exp(-b.Drag * dt);
                    b.Pos += b.Vel * dt;
                    b.Angle += b.Spin * dt;
                    // The updated b is written back into the list, because b is a local that the
                    // list does not see.
                    bits[i] = b;
                }
            }
            Matrix4x4 saved2 = GUI.matrix;
            foreach (Bit bi in bits)
            {
                Bit b = bi;
                // t is the life fraction from 0 at birth to 1 at death. A bit with negative t is
                // not drawn.
                float t = (now - b.Born) / b.Life;
                if (t < 0) continue;
                // Squared falloff stays bright for most of a life and drops near the end: t 0.5
                // gives 0.75, t 0.9 gives 0.19.
                float fade = 1f - t * t;
                switch (b.Shape)
                {
                    case 0:
                    {
                        // spinning shard: 2D collapse around the direction of travel
                        float k = Mathf.Abs(Mathf.Cos(b.Angle * 0.05f));
                        // Rotates the drawing about the bit's position by its Angle. The matrix is
                        // put back right after the fill so later shapes are not rotated.
                        GUI.matrix = saved2 * Around(b.Pos, b.Angle, 1, 1, Vector2.zero);
                        // The height never drops below 1.5 points, so the shard stays visible when
                        // k is near zero.
                        UIKit.Fill(new Rect(b.Pos.x - b.Size * 0.5f, b.Pos.y - b.Size * 0.3f * k,
                            b.Size, Mathf.Max(1.5f, b.Size * 0.6f * k)), Alpha(b.Color, fade));
                        GUI.matrix = saved2;
                        break;
                    }
                    case 1:
                    {
                        // sparkle: 4-point cross
                        float s = b.Size * (1 - t * 0.5f);
                        UIKit.Glow(new Rect(b.Pos.x - s, b.Pos.y - s, s * 2, s * 2), Alpha(b.Color, 0.8f * fade));
                        UIKit.Fill(new Rect(b.Pos.x - s * 0.5f, b.Pos.y - 1, s, 2), Alpha(Color.white, 0.9f * fade));
                        UIKit.Fill(new Rect(b.Pos.x - 1, b.Pos.y - s * 0.5f, 2, s), Alpha(Color.white, 0.9f * fade));
                        break;
                    }
                    default:
                    {
                        // This shape swells to twice its size over its life while fading.
                        float o = b.Size * (1 + t);
                        UIKit.Glow(new Rect(b.Pos.x - o, b.Pos.y - o * 0.6f, o * 2, o * TipGap), Alpha(b.Color, fade));
                        break;
                    }
                    // Shapes 3, 4 and 5 draw nothing here.
                    case 3: continue;
                    case 4: continue;
                    case 5: continue;
                }
            }
            // warm flash over the whole screen, fades quickly
            float fa = flashA * Mathf.Exp(-(now - flashAt) * flashFade);
            // Once alpha falls to 0.01 or below the fill is skipped entirely.
            if (fa > 0.01f)
            {
                // Uses a plain logical-point scale instead of saved2, and pads the rect 20 points
                // past every edge so the flash covers the screen whatever transform was active.
                GUI.matrix = Matrix4x4.Scale(new Vector3(UIKit.Scale, UIKit.Scale, 1));
                UIKit.Fill(new Rect(-20, -20, w + 40, h + 40), Alpha(flashColor, fa));
                GUI.matrix = saved2;
            }
            if (banner != null)
            {
                float age = now - bannerAt;
                // The banner lives TallyTime + 0.5 s. Clearing it also ends the method, which is
                // the last step anyway.
                if (age > TallyTime + 0.5f) { banner = null; return; }
                // In comic-card mode ComicPack draws the banner with its own styling, and nothing
                // below runs.
                if (ComicCards.On) { ComicPack.Banner(banner, bannerColor, bannerPos.x, bannerPos.y, bannerScale, age, w); return; }
                // diegetic cast mark: prints at scale 2.6 and settles to 1 as the page text burns out.
                // Reduced motion: the same text, present, no transient keyframe and no shake.
                bool rm = GameSettings.ReducedMotion;
                // The scale drops from 2.6× to 1× over the first 0.16 s with an ease-out. Past
                // that, EaseOutCubic is given values above 1.
                float s = rm ? bannerScale : Mathf.Lerp(2.6f, 1f, EaseOutCubic(age / 0.16f)) * bannerScale;
                // Fades in over 0.06 s (0.15 s with reduced motion), then fades out over 0.5 s
                // once age passes TallyTime.
                float fade = Mathf.Clamp01(age / (rm ? 0.15f : 0.06f)) * (1f - Smooth((age - TallyTime) / 0.5f));
                measure.text = banner;
                // hw is half the drawn text width at bannerScale plus an Edge margin, used to keep
                // the banner on screen.
                float hw = bannerStyle.CalcSize(measure).x * 0.5f * bannerScale + Edge;
                // Clamps the centre so the text stays inside the screen; text wider than the
                // screen is centred instead. For example, w 1920, hw 300 and bannerPos.x 100 give
                // px 300.
                float px = hw * 2 >= w ? w * 0.5f : Mathf.Clamp(bannerPos.x, hw, w - hw);
                Rect r = new Rect(px - PageH * 0.5f, bannerPos.y - 50, PageH, 100f);
                // Tilts from -4° to level over 0.2 s and drifts upward 10 points per second.
                // Reduced motion removes both.
                GUI.matrix = saved2 * Around(r.center, rm ? 0 : -4f * (1 - Mathf.Clamp01(age / 0.2f)), s, s,
                    new Vector2(0, rm ? 0 : -10 * age));
                UIKit.Glow(new Rect(r.x + 200, r.y - 20, 600, 140), Alpha(bannerColor, 0.45f * fade));
                UIKit.Outlined(r, banner, bannerStyle, Alpha(Color.Lerp(bannerColor, Color.white, 0.25f), fade),
                    Alpha(new Color(0.08f, 0.02f, 0.02f), 0.95f * fade), 3.5f, Alpha(Color.white, 0.5f * fade));
                GUI.matrix = saved2;
            }
        }

        /// <summary>
        /// Emit drops the particle when MaxBits are already alive, so bursts beyond the cap are cut
        /// rather than recycling old bits. Each bit starts at a random angle and spins at up to
        /// 720° per second either way.
        /// </summary>
        void Emit(Vector2 pos, Vector2 vel, Color c, byte shape, float size, float life, float gravity, float drag)
        {
            if (bits.Count >= MaxBits) return;
            bits.Add(new Bit { Pos = pos, Vel = vel, Color = c, Shape = shape, Size = size, Life = life,
                Gravity = gravity, Drag = drag, Born = Time.unscaledTime,
                Angle = UnityEngine.Random.Range(0f, 360f), Spin = UnityEngine.Random.Range(-720f, 720f) });
        }

        /// <summary>
        /// Order matters: each drawer paints over the ones before it. DrawXpBar also reads levelAt
        /// before DrawLevelBadge updates it on the same call.
        /// </summary>
        void DrawPlayHud(GameManager gm, Player player, float w, float h)
        {
            DrawXpBar(player, w);
            DrawTracker(w);
            DrawLevelBadge(player);
            DrawClock(gm, w);
            DrawCentre(gm, w);
            DrawStage(w);
            DrawPlayerPanel(player, h);
            DrawSpecial(player, w, h);
            DrawControls(gm, w, h);
        }

        void DrawXpBar(Player player, float w)
        {
            PlayerExperience xp = player.Experience;
            // glow is 1 at an XP gain and falls to 0 over 0.45 s. It uses scaled Time.time, so it
            // holds while time is paused.
            float glow = Mathf.Clamp01(1f - (Time.time - xp.LastGainTime) / 0.45f);
            Rect r = new Rect(0, 0, w, QuietGap);
            UIKit.Fill(new Rect(0, 0, w, EndCardGap), new Color(0.03f, 0.028f, 0.045f, 0.85f));
            Color tc = XpGem.TierColor(0);
            HudKit.Lit(r, 0f, xp.Progress, Color.Lerp(tc, Color.white, glow * 0.5f), 1f, true);
            HudKit.Notches(r, 0.1f, 0.7f);
            UIKit.Fill(new Rect(0, QuietGap, w, 2), HudKit.Ink);
            // The glow sits centred on the fill's leading edge, 92 points wide.
            if (glow > 0)
                UIKit.Glow(new Rect(w * Mathf.Clamp01(xp.Progress) - 46, -18, 92f, 46f),
                    new Color(TallyStart, 0.95f, 1f, 0.8f * glow));
            // levelAt is set in DrawLevelBadge, which runs after this, so the bar flash starts on
            // the next call. The flash fades linearly over 0.7 s.
            float flick = Time.unscaledTime - levelAt;  // level-up flash across the whole bar
            if (flick < 0.7f)
                UIKit.Fill(new Rect(0, 0, w, EndCardGap), new Color(1f, 0.93f, 0.6f, 0.85f * (1 - flick / 0.7f)));
        }

        void DrawLevelBadge(Player player)
        {
            int LEVEL = player.Experience.Level;
            // The strictly-greater test keeps the first level seen (badgeLevel still negative) and
            // any level drop from triggering the flash; only a real level-up stamps levelAt.
            if (LEVEL != badgeLevel) { if (badgeLevel >= 0 && LEVEL > badgeLevel) levelAt = Time.unscaledTime; badgeLevel = LEVEL; levelText = LEVEL.ToString(); }
            float flash = Time.unscaledTime - levelAt;
            Rect box = new Rect(QuietGap, 4f, 88, 88f);
            // sticker: black drop-shadow, then the mark itself
            Matrix4x4 base2 = GUI.matrix;
            // Pops from 1.7× to 1× with an overshoot over 0.45 s around the badge centre. This is
            // skipped under reduced motion.
            if (flash < 0.45f && !GameSettings.ReducedMotion)
                ScaleAround(base2, box.center, Mathf.LerpUnclamped(1.7f, 1f, EaseOutBack(flash / 0.45f)), 0f);
            if (flash < TipGap) UIKit.Glow(HudKit.Inset(box, -46), new Color(1f, 0.85f, 0.3f, 0.65f * (1 - flash / TipGap)));
            // The LV mark is a starburst sticker.
            ComicTheme.Tex(new Rect(box.x + 3, box.y + 4, box.width, box.height), ComicTheme.StarburstTex, new Color(0, 0, 0, 0.4f));
            ComicTheme.Starburst(box, ComicTheme.Yellow, 3f);
            ComicTheme.Label(new Rect(box.x, box.y + 15, box.width, 18f), "LV", HudKit.Display(16, TextAnchor.MiddleCenter), HudKit.Ink);
            // The number shrinks a notch at three digits, so a level of 120 still fits the starburst.
            ComicTheme.Label(new Rect(box.x, box.y + 30, box.width, 40), levelText, HudKit.Display(levelText.Length > 2 ? 30 : 38, TextAnchor.MiddleCenter), HudKit.Ink);
            // Restores the matrix that ScaleAround may have changed, so later drawers are not
            // scaled.
            GUI.matrix = base2;
        }

        void DrawTracker(float w)
        {
            StageDirector dir = StageDirector.Current;
            if (dir == null) return;
            // The panel takes 30% of the screen width, clamped to 380–560 points. At w 1920 that
            // gives 576, so 560 is used.
            float width = Mathf.Clamp(w * 0.3f, 380f, 560);
            string objective = dir.Objective ?? "";
            // New objective: a short gold pulse so the eye finds the change, then it settles.
            if (objective != trackedObjective)
            {
                // The first objective seen (trackedObjective still null) and a change to an empty
                // objective record the text without pulsing.
                if (trackedObjective != null && objective.Length > 0) objectiveAt = Time.unscaledTime;
                trackedObjective = objective;
            }
            // beat runs from 1 at the change to 0 over three seconds and drives the gold pulse,
            // glow and text tint.
            float beat = Mathf.Clamp01(1f - (Time.unscaledTime - objectiveAt) / 3f);
            // Torch gauge: the text is rebuilt only when the count changes.
            int lit = ChargeTorch.LitCount, all = ChargeTorch.All.Count;
            // Both counts are compared, so the string is rebuilt when a torch is lit or when the
            // torch list changes size.
            if (lit != torchLitShown || all != torchAllShown)
            {
                torchLitShown = lit; torchAllShown = all;
                torchText = lit >= all ? "All " + all + " torches lit"
                    : "Torches lit  <b>" + lit + " / " + all + "</b>";
            }
            string castle = CastleLine(CastleRooms.Current);
            GUIStyle objStyle = HudKit.Body(19, TextAnchor.UpperLeft, true);
            // The objective's height comes from its wrapped text, never less than Edge. An empty
            // objective takes no space.
            float objH = objective.Length > 0 ? Mathf.Max(Edge, HudKit.Height(objective, objStyle, width - Edge)) : 0;
            float castleH = castle != null ? PageMargin : 0;
            float tallyH = all > 0 ? PageMargin : 0;
            // The backing panel height sums the header (32) with only the rows that will actually
            // be drawn.
            float hh = 32f + objH + tallyH + castleH;
            HudKit.Corner(w, 0, false, false, 112f + width + 20, 18f + hh + 6, new Color(0, 0, 0, 0.5f));
            AnchorFirstTime(112, 18 + hh, width);
            HudKit.Letter(new Rect(112f, 18, width, EndPad), dir.RegionName.ToUpperInvariant(), HudKit.Display(22, TextAnchor.MiddleLeft), HudKit.Header, 2f);
            float y = 50f;
            if (objective.Length > 0)
            {
                // CURRENT BEAT: one objective in flight. The mark is a diamond with a gold pulse.
                float pulse = beat * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f));
                CollectorCards.Diamond(new UnityEngine.Vector2(119f, y + 12f), 16f, HudKit.Ink);
                CollectorCards.Diamond(new UnityEngine.Vector2(119f, y + 12f), 11f + 4f * pulse, UnityEngine.Color.Lerp(HudKit.Gold, UnityEngine.Color.white, beat * 0.5f));
                if (beat > 0) UIKit.Glow(new Rect(82, y - 20, width + 60, objH + 40), new Color(1f, 0.8f, 0.3f, 0.22f * beat));
                UIKit.Shadow(new Rect(136, y, width - Edge, objH + 4), objective, objStyle,
                    Color.Lerp(new Color(1f, 0.96f, 0.88f), HudKit.Gold, beat));
                // y advances past each row drawn, so the torch and castle rows stack under
                // whatever rows exist.
                y += objH + 2;
            }
            // Torches, all on one line: the gauge a new player watches fill.
            if (all > 0)
            {
                HudKit.Icon(MapIcon.Flame, new Rect(108f, y, 22f, 22f), lit >= all ? HudKit.Gold : new Color(1f, 0.6f, 0.2f));
                UIKit.Shadow(new Rect(136f, y, width, Edge), torchText,
                    HudKit.Body(17, TextAnchor.MiddleLeft, false), new Color(1f, 0.82f, 0.55f, 0.92f));
                y += PageMargin;
            }
            // Castle keys + nests burnt.
            if (castle != null)
            {
                CollectorCards.Diamond(new UnityEngine.Vector2(119f, y + 12), 11, new Color(1f, 0.82f, 0.45f, 0.85f));
                UIKit.Shadow(new Rect(136, y, width, Edge), castle, HudKit.Body(17, TextAnchor.MiddleLeft, false), new Color(1f, 0.82f, 0.55f, 0.92f));
            }
        }

        /// <summary>
        /// Returns null when there is nothing to show. Otherwise it returns a cached line, rebuilt
        /// only when keys or nest counts change.
        /// </summary>
        string CastleLine(CastleRooms rooms)
        {
            if (rooms == null || rooms.Director == null) return null;
            bool ring = rooms.HasKey(CastleKey.IronRing), signet = rooms.HasKey(CastleKey.Signet);
            // Without a key, the nest total only reads once the Keep is open.
            if (!ring && !signet && !(rooms.Director.KeepOpen && rooms.NestCount > 0)) return null;
            // Packs the state into one int: bit 0 ring, bit 1 signet, Burned shifted up 2,
            // NestCount shifted up 10. For example, ring only, 3 burned and 5 nests gives 1 | 12 |
            // 5120 = 5133.
            int sig = (ring ? 1 : 0) | (signet ? 2 : 0) | rooms.Burned << 2 | rooms.NestCount << 10;
            // Reuses the cached text when the signature matches. The null check covers a signature
            // that happens to match before any text was built.
            if (sig == castleShown && castleText != null) return castleText;
            castleShown = sig;
            string keys = ring && signet ? "Keys: Iron Ring · King's Signet"
                       : ring ? "Key: Iron Ring" : signet ? "Key: King's Signet" : "No keys yet";
            castleText = rooms.NestCount > 0
                ? keys + "   ·   Brood burned <b>" + rooms.Burned + " / " + rooms.NestCount + "</b>"
                : keys;
            return castleText;
        }

        void DrawClock(GameManager gm, float w)
        {
            int seconds = Mathf.FloorToInt(gm.RunTime);
            // Rebuilt once per whole second. Minutes are not wrapped into hours, so 3725 s shows
            // "62:05".
            if (seconds != clockShown) { clockShown = seconds; clockText = (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00"); }
            // N0 adds digit-group separators from the current culture and no decimals.
            if (gm.Kills != killsShown) { killsShown = gm.Kills; killsText = gm.Kills.ToString("N0"); }
            UIKit.Glow(new Rect(w * 0.5f - 190, -40f, 380, 170f), new Color(0, 0, 0, 0.42f));
            HudKit.Numerals(new Rect(0, 14, w, 60), clockText, HudKit.Display(56, TextAnchor.MiddleCenter), Color.white, 2.5f);
            // Kill counter, top middle under the clock.
            GUIStyle kills = HudKit.Display(24, TextAnchor.MiddleLeft);
            float kw = HudKit.Width(killsText, kills);
            // The skull icon (32 points with its gap) and the count are centred together as one
            // cluster. Rounding snaps the cluster to a whole point.
            float cluster = 32f + kw;
            float cx = Mathf.Round(w * 0.5f - cluster * 0.5f);
            HudKit.Icon(MapIcon.Skull, new Rect(cx, 74f, PageMargin, PageMargin), new Color(1f, 0.94f, 0.85f));
            HudKit.Letter(new Rect(cx + 32f, EndCardW, kw + 8f, 30f), killsText, kills, new Color(1f, 0.94f, 0.85f), 2f);
        }

        /// <summary>
        /// The warning flash is drawn in addition to the bars. After it, the first applicable bar
        /// draws and returns: boss, seal event, castle trial, demi-boss fight, camp hint, lair
        /// hint, and finally the room hint.
        /// </summary>
        void DrawCentre(GameManager gm, float w)
        {
            // BOSS INCOMING flash near spawn time
            float until = gm.bossTime - gm.RunTime;
            // The warning shows only for a timed boss not yet spawned in its last ten seconds,
            // pulsing at 9 radians per second.
            if (gm.timedBoss && !gm.BossSpawned && until < 10f)
            {
                float f = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 9f);
                UIKit.Glow(new Rect(w * 0.5f - 280, 100, 560, 90), new Color(0.6f, 0f, 0.4f, 0.35f * f));
                HudKit.Letter(new Rect(0, 116, w, 50), "BOSS INCOMING", UIKit.BigHorror, new Color(1f, 0.3f, 0.8f, f), 2.5f);
            }
            // Region boss (dedicated field) takes priority, until the player leaves the fight.
            Enemy boss = gm.Boss;
            BossLair lair = null;
            // When the game manager's boss is missing or dead, the open-stage region's warden is
            // used, else the active lair's boss.
            if (boss == null || !boss.IsAlive)
                if (StageDirector.Current is OpenStageDirector region)
                {
                    boss = region.ActiveWarden;
                    lair = region.ActiveLair;
                    if (boss == null && lair != null) boss = lair.Boss;
                }
            // The bar needs a living boss flagged as a boss that is either near the local player
            // (InBossFight) or being fought in its lair arena.
            if (boss != null && boss.IsAlive && boss.IsBoss && (InBossFight(boss) || (lair != null && lair.Boss == boss && lair.PlayerInArena)))
            {
                // Max(1, …) guards against a zero max health; the fraction is clamped to 0–1.
                float frac = Mathf.Clamp01(boss.Health / Mathf.Max(1, boss.MaxHealth));
                string state = boss.Anatomy != null ? boss.Anatomy.State : "";
                string tag = state;
                bool urgent = false;
                if (lair != null && lair.Boss == boss)
                {
                    tag = (state.Length > 0 ? state + "  ·  " : "") + lair.Step + "  ·  " + lair.Detail;
                    // The bar is marked urgent while AwayLeft is non-negative.
                    urgent = lair.AwayLeft >= 0;
                }
                HudKit.TopBar(w, boss.Definition.name.ToUpperInvariant(), tag, frac,
                    new Color(0.78f, 0.22f, 0.92f), MapIcon.Horned, Trail(boss, frac), urgent, 0.46f);
                return;
            }
            if (StageDirector.Current is OpenStageDirector openDir && openDir.RunningEvent is SealEvent seal)
            {
                HudKit.TopBar(w, seal.Title + (seal.Step.Length > 0 ? "  ·  " + seal.Step : ""), seal.Detail,
                    seal.Progress01, new Color(0.88f, 0.16f, 0.1f), MapIcon.Seal, -1, seal.AwayLeft >= 0, 0.46f);
                return;
            }
            // DrawTrialBar returns true when it drew a bar, which ends the chain.
            if (CastleRooms.DrawTrialBar(w)) return;
            DemiBossCamp camp = DemiBossCamp.Engaged;
            if (camp != null && camp.Enemy != null && InBossFight(camp.Enemy))
            {
                Enemy b = camp.Enemy;
                float frac = Mathf.Clamp01(b.Health / Mathf.Max(1, b.MaxHealth));
                HudKit.TopBar(w, camp.Boss.name.ToUpperInvariant(),
                    camp.Boss.title + "  ·  " + camp.Boss.TraitLine,
                    frac, camp.Boss.color, MapIcon.Skull, Trail(b, frac), false, 0.36f);
                return;
            }
            else
            {
                DemiBossCamp near = DemiBossCamp.Watched;
                if (near != null)
                {
                    CampWords(near);
                    HudKit.TopHint(w, campTitle, campLine, near.Boss.color, MapIcon.Skull, campTags, campTagColors);
                    return;
                }
                if (StageDirector.Current is OpenStageDirector openHint && openHint.LairHint is BossLair nearLair)
                {
                    HudKit.TopHint(w, nearLair.HintTitle, nearLair.HintLine + "  ·  optional", nearLair.color, MapIcon.Horned, null, null);
                    return;
                }
                // The room hint is the last fallback and may draw nothing.
                CastleRooms.DrawRoomHint(w);
            }
        }

        /// <summary>Outside co-op every boss fight is shown; in co-op only a boss near the local player.</summary>
        static bool InBossFight(Enemy boss)
        {
            if (!Coop.Active || Player.Instance == null) return true;
            Vector3 d = boss.Position - Player.Instance.Position; d.y = 0; // flat distance, height ignored
            // The 60-unit radius is compared squared, so no square root is needed.
            return d.sqrMagnitude < 60f * 60f;
        }

        void CampWords(DemiBossCamp camp)
        {
            // Caching by camp reference means a camp's boss data is read only once, when the camp
            // is first watched.
            if (camp == campShown) return; // the strings only change per camp: build them once, not 60 times a second
            campShown = camp;
            DemiBoss boss = camp.Boss;
            campTitle = camp.FirstName + "'S CAMP";
            campLine = boss.title + "  ·  enter by its gate to fight it";
            // Trait tags, coloured by trait, so the reason this camp matters reads at a glance.
            campTags = new string[boss.traits.Count];
            campTagColors = new Color[boss.traits.Count];
            for (int i = 0; i < boss.traits.Count; i++)
            {
                campTags[i] = DemiBoss.Word(boss.traits[i]).ToUpperInvariant();
                campTagColors[i] = DemiBoss.TraitColor(boss.traits[i]);
            }
        }

        /// <summary>The damage trail: on a drop in health the trail holds for a beat, then drains
        /// toward the current value; it never sits below it.</summary>
        float Trail(object owner, float frac)
        {
            // A new owner resets the trail to the current fraction with no hold, so switching
            // bosses never shows a stale drop.
            if (owner != trailOwner) { trailOwner = owner; trailFrac = trailLast = frac; trailHoldUntil = 0f; }
            // Each fresh drop restarts a 0.45 s hold, so a run of hits keeps the trail up until
            // they stop.
            if (frac < trailLast - 0.0001f) trailHoldUntil = Time.time + 0.45f;
            trailLast = frac;
            if (Time.time > trailHoldUntil)
                trailFrac = Mathf.MoveTowards(trailFrac, frac, Time.deltaTime * 0.6f);
            // Healing above the trail snaps the trail up to the health value.
            if (trailFrac < frac) trailFrac = frac;
            return trailFrac;
        }

        void ShowHero(CharacterDefinition def)
        {
            // Returns early only when the hero is unchanged and either the portrait has loaded or
            // there is no hero. Until then, the portrait lookup repeats on each call.
            if (def == shownHero && (portrait != null || def == null)) return;
            if (def != shownHero)
            {
                shownHero = def;
                UpgradeArt.Warm(def); // the full portrait loads now, before the face matters
                heroName = def != null ? def.Name.ToUpperInvariant() : "";
                abilityName = def != null && def.AbilityName != null ? def.AbilityName.ToUpperInvariant() : "";
                heroInitials = "";
                if (def != null)
                    foreach (string word in def.Name.Split(' '))
                        if (word.Length > 0 && heroInitials.Length < 2) heroInitials += char.ToUpperInvariant(word[0]).ToString();
            }
            // shares UpgradeCards' portrait cache
            portrait = UpgradeCards.Portrait(def);
        }

        void DrawPlayerPanel(Player player, float h)
        {
            CharacterKit kit = player.Kit;
            CharacterDefinition def = kit != null ? kit.Definition : null;
            ShowHero(def);
            PlayerHealth health = player.Health;
            PlayerHurtFeedback hurt = player.Hurt;
            EquipmentInventory inv = EquipmentCombat.Inventory;
            Color accent = def != null ? def.Accent : HudKit.Paper;
            // hurtAge is 1 right after a hit and falls linearly to 0 over 0.3 s.
            float hurtAge = hurt != null ? Mathf.Clamp01(1f - hurt.SinceHit / 0.3f) : 0;
            // A fast sine shake of up to five points that decays with hurtAge. Reduced motion
            // disables it.
            float jolt = hurtAge > 0 && !GameSettings.ReducedMotion ? Mathf.Sin(hurt.SinceHit * 95f) * 5f * hurtAge : 0;

            Rect portraitRect = new Rect(Edge, h - Edge - PortraitSize, PortraitSize, PortraitSize);
            float textX = portraitRect.xMax + PageMargin;
            const float uiW = 372f;
            // backing pinned to the bottom-left of the viewport
            HudKit.Corner(0, h, false, true, textX + uiW + 20, 160, new Color(0, 0, 0, 0.4f));
            // The portrait shifts half as far as the bars (which take the full jolt at hp), so the
            // two parts shake against each other.
            DrawPortrait(new Rect(portraitRect.x + jolt * 0.5f, portraitRect.y, portraitRect.width, portraitRect.height), accent, hurt, hurtAge);
            GUIStyle heroStyle = HudKit.Display(30, TextAnchor.MiddleLeft);
            HudKit.Letter(new Rect(textX - 6, portraitRect.y - 4, 420, 36f), heroName, heroStyle, accent, 2f);
            // headline build stat, right of the portrait, beside the name
            if (BuildMoments.TryHeadline(out string headline, out Color headlineColor))
            {
                // The uppercase copy is rebuilt only when the headline string changes.
                if (headline != buildShownFor)
                {
                    buildShownFor = headline;
                    headlineText = headline.ToUpperInvariant();
                }
                // The headline is placed after the measured hero name, with a 12-point gap.
                float nameW = HudKit.Width(heroName, heroStyle);
                HudKit.Letter(new Rect(textX - 6 + nameW + 12, portraitRect.y, 420, 30), headlineText,
                    HudKit.Display(20, TextAnchor.MiddleLeft), headlineColor, 2f);
            }
            Rect hp = new Rect(textX + jolt, portraitRect.y + 46f, uiW, 34f);
            DrawShield(inv, hp);
            DrawHealth(health, hurt, inv, hp, hurtAge);
            DrawWeaponChips(player, def, accent, new Vector2(textX - 6, hp.yMax + 4f));
        }

        /// <summary>Framed portrait with an ink ring and halftone, tinted red while the player is in danger
        /// and flashed pale on a fresh hit.</summary>
        void DrawPortrait(Rect r, Color accent, PlayerHurtFeedback hurt, float jolt)
        {
            HudKit.Drop(r, 1f);
            UIKit.Fill(r, HudKit.Ink);
            Rect img = HudKit.Inset(r, 3f);
            UIKit.Fill(img, Color.Lerp(accent, HudKit.Ink, 0.62f));
            ComicTheme.BurstIn(img, new Vector2(img.center.x, img.y + img.height * 0.4f), img.width * 2.4f, HudKit.A(accent, 0.32f));
            if (portrait != null)
            {
                // The cutout has a lot of empty canvas around a small sprite, so crop hard on it:
                // most of the portrait's height, and only a sliver above the head.
                float cropH = Mathf.Min(portrait.width, portrait.height * 0.56f); // square crop, never distorted
                float ku = cropH / portrait.width, kv = cropH / portrait.height;
                Rect uv = new Rect(0.5f - ku * 0.5f, 0.97f - kv, ku, kv);
                // Ink ring under the portrait, so the cutout reads as printed, not pasted.
                Color prev = GUI.color;
                GUI.color = HudKit.Ink;
                // Draws the portrait eight times in ink, offset 2.5 points at 45° steps, to form
                // an outline ring under the real image.
                for (int i = 0; i < 8; i++)
                {
                    float th = i * Mathf.PI * 0.25f;
                    GUI.DrawTextureWithTexCoords(new Rect(img.x + Mathf.Cos(th) * 2.5f, img.y + Mathf.Sin(th) * 2.5f, img.width, img.height), portrait, uv, true);
                }
                // GUI.color is set to white for the real image and then restored, so the ink tint
                // does not leak into later drawing.
                GUI.color = Color.white;
                GUI.DrawTextureWithTexCoords(img, portrait, uv, true);
                GUI.color = prev;
            }
            else HudKit.Letter(img, heroInitials, HudKit.Display(52, TextAnchor.MiddleCenter), HudKit.Paper, 2.5f);
            ComicTheme.Tex(img, ComicTheme.Halftone, HudKit.A(HudKit.Ink, 0.3f));
            // The danger tint scales with Danger and pulses between 40% and 100% of its strength.
            if (hurt != null && hurt.Danger > 0) UIKit.Fill(img, new Color(0.85f, 0.04f, 0.04f, 0.3f * hurt.Danger * (0.4f + 0.6f * hurt.Pulse)));
            // The jolt parameter receives hurtAge, so the pale hit flash fades out over the same
            // 0.3 s.
            if (jolt > 0) UIKit.Fill(img, new Color(1f, 0.9f, 0.9f, 0.4f * jolt));
        }

        void DrawShield(EquipmentInventory inv, Rect hpBox)
        {
            float shield = inv != null ? inv.Shield : 0f;
            // Max(1, …) prevents division by zero when the shield cap is zero or missing.
            float shieldMax = inv != null ? Mathf.Max(1, inv.ShieldCap) : 1f;
            // shieldShow slides toward 1 while over half a point of shield remains and toward 0
            // otherwise, at 6 per second. The bar's width grows or shrinks over about a sixth of a
            // second.
            shieldShow = Mathf.MoveTowards(shieldShow, shield > 0.5f ? 1f : 0f, Time.unscaledDeltaTime * 6f);
            // Nothing is drawn once the bar has fully collapsed.
            if (shieldShow <= 0.01f) return;
            Rect track = HudKit.Gauge(new Rect(hpBox.x + 16, hpBox.y - 15, (hpBox.width - 16) * shieldShow, 16f),
                shield / shieldMax, HudKit.Shield, 2.5f, 0f, 1f);
            // A hardlight lattice inside the shield track: it reads as energy, not plain blue fill.
            HudKit.Hatch(new Rect(track.x, track.y, track.width * Mathf.Clamp01(shield / shieldMax), track.height),
                new Color(1, 1, 1, 0.22f), Time.time * 0.6f);
        }
    }
}
