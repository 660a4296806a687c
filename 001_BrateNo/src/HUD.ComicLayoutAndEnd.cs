/*
 * Lays out and draws the comic page's slanted panels, their sound effects and textures, saves
 * every page as a PNG, and draws the end-of-run results sheet. ComicLayout fills comicQuads with
 * four-corner panels through Row and Meet. Bounds, Safe, Grow and Cover derive boxes and UV
 * rectangles from those quads, and ComicQuad maps a texture onto one with GL. DrawComicSound uses
 * the comicLanded bits so each effect's sound plays once. SaveComicPage steps comicPage through
 * the pages, captures each finished frame, crops it to comicPageRect, then restores the shown page
 * and its timers. DrawEnd either hands off to DrawComicPage, when the open page belongs to the
 * same sheet key, or stacks the heading, near-win lines, hero, trophies, cards and buttons around
 * one shared y.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrateNo {
    public partial class HUD : MonoBehaviour {
        /// <summary>
        /// t is the page's animation clock; the index staggers each panel's effect so they land one
        /// after another.
        /// </summary>
        private void DrawComicSound(Matrix4x4 pageMatrix, Vector2[] q, ComicPanel p, int index, bool final, float t, bool calm) {
            if (string.IsNullOrEmpty(p.Sound)) {
                return;
            }
            // Each effect starts 0.3 + 0.12·index seconds in and grows over 0.22 s; for index 2 at
            // t = 0.65 that is (0.65 − 0.3 − 0.24) / 0.22 = 0.5, half grown.
            float grow = Mathf.Clamp01((t - 0.3f - index * 0.12f) / 0.22f);
            if (grow <= 0f) {
                return;
            }
            // Only the repaint pass may play the sound, since OnGUI also runs for layout and input
            // events; once the bit is set, later frames stay silent, and comicLanded = -1 marks
            // every bit so nothing plays.
            if ((comicLanded & (1 << index)) == 0 && grow >= 1f && Event.current.type == EventType.Repaint) {
                comicLanded |= 1 << index;  // one sound per effect, the first time it lands
                Sfx.Play(SfxId.Bonk, 0.22f, 0.8f + index * 0.08f);
            }
            Rect panel = Safe(q);
            // The final page takes 8.5% of the panel width clamped to 44–80, other panels 12%
            // clamped to 30–58; a 400-wide ordinary panel gives 48.
            int size = Mathf.RoundToInt(final ? Mathf.Clamp(panel.width * 0.085f, 44, 80) : Mathf.Clamp(panel.width * 0.12f, 30, 58));
            // Shrinks the font in steps of 2 until the word fits 34% (final) or 48% of the panel
            // width, stopping once size is 24 or less.
            while (size > 24 && HudKit.Width(p.Sound, HudKit.Display(size)) > panel.width * (final ? 0.34f : 0.48f)) {
                size -= 2;
            }
            GUIStyle style = HudKit.Display(size);
            float letters = HudKit.Width(p.Sound, style), letterHeight = size * 1.15f;
            // These beats, and a panel whose beat is left at its default, get a yellow starburst
            // behind the word and sit higher in the panel.
            bool burst = p.Beat == default(ComicBeat) || p.Beat == ComicBeat.Warden || p.Beat == ComicBeat.Boss
                || p.Beat == ComicBeat.Nuke || p.Beat == ComicBeat.Dragon;
            // over is the distance from the panel edge to the word's centre: half its width (0.62
            // with a burst, since the starburst spans 1.24 widths) plus a 14 px margin.
            float over = letters * (burst ? 0.62f : 0.5f) + 14;
            bool left = !final && p.HeroX > 0.5f;  // the effect sits on the side away from the hero
            Vector2 at = new Vector2(left ? panel.x + over : panel.xMax - over, panel.yMax - letterHeight * (burst ? 0.75f : 0.55f) - 8);
            // Scales from 2× down to 1× as grow reaches 1; with reduced motion the word appears at
            // full size.
            float pop = calm ? 1f : Mathf.LerpUnclamped(2f, 1f, EaseOutBack(grow));
            // Read right to left: move at to the origin, scale by pop, move back, then turn, so
            // the pop and the turn both pivot on the word's centre; the turn angle cycles through
            // SoundTurn by index.
            GUI.matrix = pageMatrix * CollectorCards.Turn(SoundTurn[index % SoundTurn.Length], at) * Matrix4x4.TRS(at, Quaternion.identity, new Vector3(pop, pop, 1))
                * Matrix4x4.TRS(-at, Quaternion.identity, Vector3.one);
            // Full opacity arrives once grow reaches a third, so the word is solid while it is
            // still shrinking; in calm mode it simply fades in with grow.
            float shown = calm ? grow : Mathf.Clamp01(grow * 3f);
            if (burst) {
                ComicTheme.Starburst(new Rect(at.x - letters * 0.62f, at.y - letterHeight * 0.8f, letters * 1.24f, letterHeight * 1.6f),
                    HudKit.A(ComicTheme.Yellow, 0.92f * shown), 2.5f);
            }
            // The text box is centred on at and padded 12 px each side so the outlined letters are
            // not clipped.
            Rect around = new Rect(at.x - letters * 0.5f - 12, at.y - letterHeight * 0.5f, letters + 24, letterHeight);
            Color was = GUI.color;
            GUI.color = HudKit.A(HudKit.Ink, shown);
            float scale = size / 40f;
            // Three ink copies, each shifted further down and right and scaled with the font size,
            // build the stepped shadow under the face.
            for (int ring = 1; ring <= 3; ring++) {
                GUI.Label(new Rect(around.x + 2f * scale * ring, around.y + 2.4f * scale * ring, around.width, around.height), p.Sound, style);
            }
            GUI.color = was;
            // The face is the panel colour lifted 12% toward white, with a thicker outline on the
            // final page.
            HudKit.Letter(around, p.Sound, style, HudKit.A(Color.Lerp(p.Color, Color.white, 0.12f), shown), final ? 4.5f : 3.5f);
            // Restores the page matrix so later drawing is not turned or scaled.
            GUI.matrix = pageMatrix;
        }

        /// <summary>
        /// Each table lists a row's panel widths as fractions of the page width and adds up to 1; n
        /// = 3 gives two panels over one, n = 5 three over two, and six or more beats all get the 3
        /// + 3 layout.
        /// </summary>
        private void ComicLayout(int n, Rect a) {  // the panel layout for n beats
            // Cleared first, so zero or negative n leaves no panels at all.
            comicQuads.Clear();
            if (n <= 0) {
                return;
            }
            float[] top, bottom;
            switch (n - 1) {
                case 0: top = null; bottom = new[] { 1f }; break;
                case 1: top = null; bottom = new[] { 0.38f, 0.62f }; break;
                case 2: top = new[] { 0.55f, 0.45f }; bottom = new[] { 1f }; break;
                case 3: top = new[] { 0.52f, 0.48f }; bottom = new[] { 0.36f, 0.64f }; break;
                case 4: top = new[] { 0.31f, 0.38f, 0.31f }; bottom = new[] { 0.36f, 0.64f }; break;
                default: top = new[] { 0.31f, 0.38f, 0.31f }; bottom = new[] { 0.24f, 0.25f, 0.51f }; break;
            }
            const float gap = 8;
            // A RowEdge is the line y = Start + End·x; these two are the flat top and bottom of
            // the page.
            RowEdge left = new RowEdge(a.y, 0), right = new RowEdge(a.yMax, 0);
            if (top == null) {  // a single row fills the page
                Row(bottom, a, left, right, a.center.y, 1);
                return;
            }
            // The row split sits at 46% of the height.
            float cut = a.y + a.height * 0.46f;
            // The seam is y = seam − 0.02·x, which passes through cut at the page's centre x; on a
            // page from x 0 to 1000 it runs from cut + 10 at the left to cut − 10 at the right.
            float seam = cut - -0.02f * a.center.x;
            // Each row stops gap px short of the seam, leaving a 16 px sloped gutter; lean −1
            // mirrors the bottom row's column tilts against the top row's.
            Row(top, a, left, new RowEdge(seam - gap, -0.02f), (a.y + cut) * 0.5f, 1);
            Row(bottom, a, new RowEdge(seam + gap, -0.02f), right, (cut + a.yMax) * 0.5f, -1);
        }

        /// <summary>
        /// Splits one band into panels: each column divider is a Lean, the line x = Angle +
        /// Shift·y, and each panel's corners are where its two dividers cross the band's top and
        /// bottom edges.
        /// </summary>
        private void Row(float[] widths, Rect a, RowEdge top, RowEdge bottom, float mid, float lean) {
            const float bandGap = 8f;
            float x = a.x;
            // The first panel starts at the page's left edge, upright.
            Lean prev = new Lean(a.x, 0);
            for (int i = 0; i < widths.Length; i++) {
                Lean next;
                // The last panel ends at the page's right edge, upright, so rounding in the widths
                // never leaves a sliver.
                if (i == widths.Length - 1) {
                    next = new Lean(a.xMax, 0);
                } else {
                    // x is the running sum of widths, the divider's position across the band.
                    x += widths[i] * a.width;
                    // Inner dividers alternate between tilting one way (0.075) and the other
                    // (−0.06), flipped by lean.
                    float offset = (i % 2 == 0 ? 90f / 1200f : -72f / 1200f) * lean;  // out of the mockup's 1200px belt
                    // Subtracting offset·mid makes the tilted divider cross x exactly at the
                    // band's middle: with x = 380, offset 0.075 and mid 300, Angle is 357.5 and at
                    // y = 300 the line is back at 380.
                    next = new Lean(x - offset * mid, offset);
                }
                // The panel's right side sits bandGap left of the divider, except the last, which
                // reaches the page edge.
                Lean to = new Lean(next.Angle - (i == widths.Length - 1 ? 0 : bandGap), next.Shift);
                // Corners go top-left, top-right, bottom-right, bottom-left; Grow, Bounds and Safe
                // read them in that order.
                comicQuads.Add(new[] { Meet(prev, top), Meet(to, top), Meet(to, bottom), Meet(prev, bottom) });
                // The next panel starts bandGap right of the divider, so neighbours are 16 px
                // apart.
                prev = new Lean(next.Angle + bandGap, next.Shift);
            }
        }

        // where a leaning column line meets a sloped row edge
        private static Vector2 Meet(Lean v, RowEdge h) {
            // Solves x = Angle + Shift·y together with y = Start + End·x; the layout's shifts and
            // slopes are small, so the divisor stays close to 1.
            float x = (v.Angle + v.Shift * h.Start) / (1 - v.Shift * h.End);
            return new Vector2(x, h.Start + h.End * x);
        }

        private static Vector2[] Grow(Vector2[] q, float b) {
            // Pushes each corner outward by b in both axes, growing the panel evenly; it relies on
            // the corner order Row produces.
            return new[] { q[0] + new Vector2(-b, -b), q[1] + new Vector2(b, -b), q[2] + new Vector2(b, b), q[3] + new Vector2(-b, b) };
        }

        private static Rect Bounds(Vector2[] q) {
            // The outer box: the leftmost of the two left corners, the rightmost of the two right
            // ones, and likewise for top and bottom.
            float minX = Mathf.Min(q[0].x, q[3].x), maxX = Mathf.Max(q[1].x, q[2].x), minY = Mathf.Min(q[0].y, q[1].y), maxY = Mathf.Max(q[2].y, q[3].y);
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        private static Rect Safe(Vector2[] q) {  // the largest axis-aligned box inside the quad
            // Takes the inner corner of each pair, so the box stays within the slanted edges.
            float left = Mathf.Max(q[0].x, q[3].x), right = Mathf.Min(q[1].x, q[2].x), top = Mathf.Max(q[0].y, q[1].y), bottom = Mathf.Min(q[2].y, q[3].y);
            return Rect.MinMaxRect(left, top, right, bottom);
        }

        private static Rect Cover(Rect box, float aspect) {
            // Returns a centred UV window that crops an image of the given aspect to fill the box;
            // a 400×200 box (2) with a square image (1) gets Rect(0, 0.25, 1, 0.5), the middle
            // half. The Max keeps a zero-height box from dividing by zero.
            float source = box.width / Mathf.Max(1, box.height);
            return source > aspect
                ? new Rect(0, 0.5f - aspect / source * 0.5f, 1, aspect / source)
                : new Rect(0.5f - source / aspect * 0.5f, 0, source / aspect, 1);
        }

        private static void ComicQuad(Vector2[] q, Texture tex, Color c, Rect uv) {  // a textured quad, its UVs spread across the quad's bounds
            // GL drawing only lands on screen in the repaint pass.
            if (Event.current.type != EventType.Repaint || tex == null) {
                return;
            }
            // The material is made once and kept for every later quad; HideAndDontSave keeps it
            // out of the scene and from being unloaded with it.
            if (comicMat == null) {
                Shader s = Shader.Find("Sprites/Default");
                if (s == null) {
                    return;
                }
                comicMat = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
            }
            Rect bounds = Bounds(q);
            comicMat.mainTexture = tex;
            comicMat.SetPass(0);
            GL.PushMatrix();
            // Pixel coordinates with y running down, as GUI uses; multiplying by GUI.matrix lets
            // the quad follow the same scaling and turns as the GUI around it.
            GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
            GL.MultMatrix(GUI.matrix);
            GL.Begin(GL.QUADS);
            GL.Color(c);
            for (int i = 0; i < 4; i++) {
                // Each corner's UV is its position inside the bounding box, mapped into the uv
                // window, so a slanted quad shows the texture unskewed with its overhang cropped.
                float u = uv.x + (q[i].x - bounds.x) / bounds.width * uv.width;
                // v is flipped because texture v runs up while GUI y runs down.
                float v = uv.y + (1 - (q[i].y - bounds.y) / bounds.height) * uv.height;
                GL.TexCoord2(u, v);
                GL.Vertex3(q[i].x, q[i].y, 0);
            }
            GL.End();
            GL.PopMatrix();
        }

        // saved pages go under the user's pictures, or the app's data folder when there is none
        private static string ComicFolder() {
            string pictures = null;
            try {
                // A failed lookup leaves pictures null, which the check below treats the same as
                // an empty path.
                pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            } catch (Exception) {
            }
            return string.IsNullOrEmpty(pictures)
                ? Path.Combine(Application.persistentDataPath, "ComicPages")
                : Path.Combine(pictures, "VelraLia");
        }

        private void OpenComicFolder() {
            try {
                string dir = ComicFolder();
                Directory.CreateDirectory(dir);
                // Converting the absolute path to a file URI lets OpenURL open the folder; any
                // failure, including creating it, is kept in comicError.
                Application.OpenURL(new Uri(dir).AbsoluteUri);
            } catch (Exception e) {
                comicError = "Couldn't open the folder: " + e.Message;
            }
        }

        // renders each page settled, grabs it off the screen and writes it out as a PNG
        private IEnumerator SaveComicPage() {
            // A save already running makes this one end at once.
            if (comicSaving) {
                yield break;
            }
            comicSaving = true;
            comicError = null;
            // The shown page is remembered so the loop can put it back afterwards.
            int showing = comicPage;
            // A null or empty page list still saves one page, the one on screen.
            int pages = comicPages != null ? Mathf.Max(1, comicPages.Count) : 1;
            string dir = ComicFolder();
            string first = null;
            // One time stamp for the whole batch, so multi-page files share a name and differ only
            // by their page suffix.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string hero = ComicMoments.HeroName.Replace(' ', '-');
            // Spaces became hyphens above; this strips any character the file system rejects in a
            // file name.
            foreach (char bad in Path.GetInvalidFileNameChars()) {
                hero = hero.Replace(bad.ToString(), "");
            }
            // Stops at the first page that fails.
            for (int i = 0; i < pages && comicError == null; i++) {
                comicPage = i;
                comicTurn = 0;
                // Backdating comicAt by QuietGap makes the page draw in its finished state, and
                // comicLanded = -1 marks every effect as landed so no sound plays.
                comicAt = Time.unscaledTime - QuietGap;  // skip the page's ceremony
                comicLanded = -1;
                // One frame lets OnGUI draw the new page; the end-of-frame wait makes sure the
                // capture holds that finished frame.
                yield return null;
                yield return new WaitForEndOfFrame();
                Texture2D shot = null, page = null;
                try {
                    shot = ScreenCapture.CaptureScreenshotAsTexture();
                    float scale = UIKit.Scale;
                    // comicPageRect is in GUI units; multiplying by UIKit.Scale gives screen
                    // pixels, and each value is clamped to stay inside the capture.
                    int x = Mathf.Clamp(Mathf.RoundToInt(comicPageRect.x * scale), 0, shot.width - 1);
                    int width = Mathf.Clamp(Mathf.RoundToInt(comicPageRect.width * scale), 1, shot.width - x);
                    int height = Mathf.Clamp(Mathf.RoundToInt(comicPageRect.height * scale), 1, shot.height);
                    // GetPixels counts y from the bottom, so the top-down rect is flipped: on a
                    // 1080-high capture, a rect at y 100 and 800 tall reads from y 180.
                    int y = Mathf.Clamp(shot.height - Mathf.RoundToInt(comicPageRect.y * scale) - height, 0, shot.height - height);
                    // RGB24 leaves the alpha channel out of the PNG.
                    page = new Texture2D(width, height, TextureFormat.RGB24, false);
                    page.SetPixels(shot.GetPixels(x, y, width, height));
                    page.Apply(false);
                    Directory.CreateDirectory(dir);
                    // A single page has no suffix; otherwise pages are numbered from 1.
                    string path = Path.Combine(dir, "VelraLia-" + hero + "-" + stamp + (pages > 1 ? "-page" + (i + 1) : "") + ".png");
                    File.WriteAllBytes(path, page.EncodeToPNG());
                    if (first == null) {
                        first = path;
                    }
                } catch (Exception e) {
                    comicError = "Couldn't save the page: " + e.Message;
                    Debug.LogWarning("[ComicPage] " + e);
                } finally {
                    if (shot != null) {
                        Destroy(shot);
                    }
                    if (page != null) {
                        Destroy(page);
                    }
                }
            }
            // Puts the shown page back and backdates its clock again so it returns in its finished
            // state, silently.
            comicPage = showing;
            comicAt = Time.unscaledTime - QuietGap;
            comicLanded = -1;
            comicSaving = false;
            if (comicError != null) {
                yield break;
            }
            // A successful save reports the folder for several pages or the one file's path, and
            // plays the confirm sound; a failed one keeps only comicError.
            comicSaved = pages > 1 ? string.Format("{0} pages to {1}", pages, dir) : "to " + first;
            Sfx.Play(SfxId.Confirm, 0.7f, 1f);
        }

        private void DrawEnd(GameManager gm, Player player, float w, float h, bool died) {
            HUD.EndSheet s = Sheet(gm, player, died);
            // An open comic page is shown only for the sheet it was opened from; any other sheet
            // closes it.
            if (comicOpen && comicKey == s.Key) {
                DrawComicPage(gm, w, h, died, s);
                return;
            }
            comicOpen = false;  // a losing run's page does not outlast it
            float now = Time.unscaledTime - s.At;           // the reveal's own clock
            bool calm = GameSettings.ReducedMotion;
            bool repaint = Event.current.type == EventType.Repaint;
            Color accent = died ? new Color(1f, 0.3f, 0.28f) : HudKit.Gold;
            Matrix4x4 baseMatrix = GUI.matrix;
            Vector2 mouse = Event.current.mousePosition;
            // Cleared every pass, so only a tip set during this pass is drawn at the end.
            endTip = null;

            // The ledger sheet: a centred card, not a border drawn at the window's edge
            float sheetJar = EndIn(now, 0, 0.5f);
            Rect all = new Rect(0, 0, w, h);
            UIKit.Fill(all, new Color(0.02f, 0.015f, 0.03f, 0.8f * sheetJar));
            UIKit.Vignette(all, new Color(0, 0, 0, 0.85f * sheetJar));
            UIKit.Fade(new Rect(0, 0, w, h * 0.5f), UIKit.Side.Top, died
                ? new Color(0.45f, 0.02f, 0.03f, 0.35f * sheetJar) : new Color(0.5f, 0.32f, 0.05f, 0.35f * sheetJar));
            // The sheet is EndWidth wide but always leaves at least 48 px on each side of the
            // window.
            float contentW = Mathf.Min(EndWidth, w - 96);               // the sheet's content column
            float bandW = contentW - 6 - Edge * 2;                      // the trophy row's chip capacity
            // How many chips fit per row with 8 px between them: a 600 px band with 56 px cells
            // holds (608) / 64 = 9.
            int wide = Mathf.Max(1, Mathf.FloorToInt((bandW + 8) / (EndCell + 8)));
            // A rounded-up row count capped at two; with no items it is 0 and the band keeps only
            // its padding.
            int cellRows = Mathf.Min(2, (s.Items.Count + wide - 1) / wide);
            float bandH = 40 + (cellRows == 0 ? EndPad : cellRows * EndCell + (cellRows - 1) * 8);
            // the cards plane shows the run's pulls, at most five drawn
            int pullCount = Mathf.Min(s.Pulls.Count, 5);
            // Cards take 84 px each less the last 12 px gap, plus 60 when more than five pulls
            // exist, and never under 230: three pulls give 240, two give 230.
            float cardRowW = pullCount > 0 ? Mathf.Max(pullCount * 84 - 12 + (s.Pulls.Count > 5 ? 60 : 0), 230) : 0;     // sized to the drawn cards
            // The unlock chips take what the band has left after the card row and a 40 px gap.
            float unlockBandW = s.Unlocks.Count > 0 ? bandW - (pullCount > 0 ? cardRowW + 40 : 0) : 0;          // shares the row's width with the cards
            float chipHeight = s.Unlocks.Count > 0 ? LayoutChips(s, unlockBandW) : 0;                  // the deck's chips all on one plane
            bool cardPlane = s.Unlocks.Count > 0 || pullCount > 0;
            float cardH = cardPlane ? 40 + Mathf.Max(chipHeight, pullCount > 0 ? EndCardH : 0) : 0;            // the plane stands the chips' height, or the cards when nothing was unlocked
            // contentH, blockH and startY are all worked out before drawing so the whole block can
            // be centred vertically.
            float contentH = 254 + bandH + (cardPlane ? PageMargin + cardH : 0);
            const float actionsH = EndPad + 60;                                    // the action row's footprint: gap + button
            bool remoteWait = CoopSession.RunActive && !CoopSession.RunIsHost;
            float closeH = s.Close.Count > 0 ? s.Close.Count * 30 + 12 : 0;
            float blockH = 194 + closeH + contentH + actionsH + (remoteWait ? 40 : 0);
            // On a short window the block starts 16 px from the top instead of centring.
            float startY = Mathf.Max(16, Mathf.Round((h - blockH) * 0.5f));             // the one y the heading, bars and buttons all share

            string banner = died ? "YOU DIED" : StageDirector.Current == null ? "BOSS DEFEATED!" : "CAMPAIGN COMPLETE!";
            if (died) {
                // The horror heading style is built once and reused.
                endHorror = endHorror ?? new GUIStyle(UIKit.HugeHorror) { fontSize = 124, wordWrap = false };
            }
            GUIStyle head = died ? endHorror : HudKit.Display(104);
            Rect headRect = new Rect(0, startY, w, 130);
            float headIn = Mathf.Clamp01((now - 0.05f) / 0.4f);
            // The heading snaps in over 0.12 s; reduced motion uses the gentler EndIn ramp
            // instead.
            float headPulse = calm ? EndIn(now, 0.05f, 0.4f) : Mathf.Clamp01((now - 0.05f) / 0.12f);
            if (!died && headPulse > 0) { // VICTORY's spotlight pool washes the heading behind the pop-in
                PlaceCard(baseMatrix, headRect.center, 1, 1, now * 8, Vector2.zero);
                ComicTheme.Tex(new Rect(headRect.center.x - 520, headRect.center.y - 520, 1040, 1040), ComicTheme.Burst, HudKit.A(HudKit.Gold, 0.07f * headPulse));
                GUI.matrix = baseMatrix;
            }
            UIKit.Glow(new Rect(w * 0.5f - 540, startY - 60, RefHeight, 250), HudKit.A(accent, 0.26f * headPulse));
            if (!calm) {
                // The heading punches in from 1.7× to normal size around its own centre.
                ScaleAround(baseMatrix, headRect.center, Mathf.LerpUnclamped(1.7f, 1, EaseOutBack(headIn)), 0); // the punch's back-out carries the pop
            }
            HudKit.Letter(headRect, banner, head, HudKit.A(accent, headPulse), 4);
            GUI.matrix = baseMatrix;
            float headingBottom = startY + 130;
            float kickIn = EndIn(now, 0.3f, 0.4f);
            GUIStyle kicker = HudKit.Display(30);
            // kx is half the subtitle width; gap grows the flanking lines out to 170 px as the
            // subtitle fades in.
            float kx = HudKit.Width(s.Subtitle, kicker) * 0.5f, gap = 170 * kickIn, cx = w * 0.5f;
            HudKit.Letter(new Rect(0, headingBottom, w, EndChipH), s.Subtitle, kicker, HudKit.A(HudKit.Paper, 0.92f * kickIn), 2);
            UIKit.Fade(new Rect(cx - kx - 30 - gap, headingBottom + 18, gap, 2), UIKit.Side.Right, HudKit.A(accent, 0.8f * kickIn));  // diamond-tipped lines, each end faded out
            UIKit.Fade(new Rect(cx + kx + 30, headingBottom + 18, gap, 2), UIKit.Side.Left, HudKit.A(accent, 0.8f * kickIn));
            CollectorCards.Diamond(new Vector2(cx - kx - 18, headingBottom + 19), 11, HudKit.A(accent, kickIn));
            CollectorCards.Diamond(new Vector2(cx + kx + 18, headingBottom + 19), 11, HudKit.A(accent, kickIn));
            // The next block begins 64 px under the heading, leaving room for the subtitle.
            startY = headingBottom + 64;
            // the near-win lines, counted off after the heading
            if (s.Close.Count > 0) {
                float closeIn = EndIn(now, 1.9f, 0.4f);
                GUIStyle closeStyle = HudKit.Body(20, TextAnchor.MiddleCenter, false);
                for (int i = 0; i < s.Close.Count; i++) {
                    // Each line waits a further QuietIn after the one above it, all starting 1.9 s
                    // into the reveal.
                    float lineIn = closeIn * EndIn(now, 1.9f + i * QuietIn, 0.3f);
                    UIKit.Shadow(new Rect(0, startY - 12 + i * 30, w, EndPad),
                        "SO CLOSE  ·  " + s.Close[i], closeStyle, HudKit.A(HudKit.Gold, 0.95f * lineIn));
                }
                startY += closeH;                                            // the band the lines occupy
            }
            float planeRise = Mathf.Clamp01((now - 0.35f) / 0.35f);
            float planeIn = EndIn(now, 0.35f, 0.2f);
            if (planeIn > 0) {
                // The card rises 40 px into place over 0.35 s unless reduced motion is on.
                Rect content = new Rect(Mathf.Round((w - contentW) * 0.5f), startY + (calm ? 0 : 40 * (1 - EaseOutCubic(planeRise))), contentW, contentH);  // the card's content frame
                Rect paper = HudKit.Panel(content, HudKit.Slab, 3, planeIn);
                UIKit.Fill(new Rect(paper.x, paper.y, paper.width, 5), HudKit.A(accent, planeIn));
                ComicTheme.GrainIn(paper, new Color(1, 1, 1f, 0.035f * planeIn));
                float bandX = paper.x + EndPad;
                // the hero stack and the stats tiles hang off the SAME top line
                float bandY = paper.y + EndPad;
                // The stats tiles take their width from the band; the hero stack gets what
                // remains, less PageMargin.
                float statsW = EndStatsWidth(bandW);
                DrawEndHero(s, player, baseMatrix, new Rect(bandX, bandY, bandW - statsW - PageMargin, EndPortrait),
                    now, calm, mouse);
                DrawEndTiles(s, baseMatrix, new Rect(paper.xMax - EndPad - statsW, bandY, statsW, EndPortrait), now, calm, repaint);
                float itemsY = bandY + EndPortrait + 26;                   // the 26px plane gap
                UIKit.Fill(new Rect(bandX, itemsY - 14, bandW, 2), new Color(1, 1, 1f, 0.08f * planeIn));  // the trophy row's rule
                DrawEndItems(s, baseMatrix, new Rect(bandX, itemsY, bandW, bandH), wide, now, calm, mouse);
                // the cards' plane sits under the trophies' plane
                if (cardPlane) {
                    // The cards plane follows the trophies with the same 26 px gap and its own
                    // rule line.
                    float planeY = itemsY + bandH + 26;
                    UIKit.Fill(new Rect(bandX, planeY - 14, bandW, 2), new Color(1, 1, 1f, 0.08f * planeIn));
                    if (s.Unlocks.Count > 0) {
                        DrawEndUnlocks(s, baseMatrix, new Vector2(bandX, planeY), now, calm, mouse);
                    }
                    if (pullCount > 0) {                                                           // the run's pulls
                        // The card row is aligned to the sheet's right padding, with the unlocks
                        // on the left.
                        DrawEndCards(s, baseMatrix, new Rect(paper.xMax - EndPad - cardRowW, planeY, cardRowW, cardH),
                            pullCount, now, calm, mouse);
                    }
                }
            }
            // Taken from startY and contentH, not from the sliding card, so the buttons do not
            // move with it.
            float actionsY = startY + contentH + EndPad;                                      // the sheet's action row, with its proper gap
            float buttonIn = Mathf.Clamp01((now - 0.7f) / 0.3f);
            if (buttonIn > 0) {
                bool restartable = !died && StageDirector.Current != null;
                bool comicPage = ComicMoments.HasPage;                                        // the comic option gets its own button, next to the others
                // Two to four buttons; Continue into Endless only after a campaign stage has been
                // cleared.
                int buttons = (restartable ? 3 : 2) + (comicPage ? 1 : 0);                         // Restart/Main anchor the two edges
                float buttonW = buttons > 3 ? 280 : 300;
                // Centres the row with 20 px gaps: four 280 px buttons span 1180, so on a 1920
                // window left is 370.
                float left = Mathf.Round((w - (buttons * buttonW + (buttons - 1) * 20)) * 0.5f);
                float slide = calm ? 0 : 30 * (1 - EaseOutCubic(buttonIn));
                // Each button returns right after its action so nothing else is drawn on the
                // changed state.
                if (UIKit.Button(new Rect(left, actionsY + slide, buttonW, 60), "Restart", accent, true, "R")) {
                    gm.Restart();
                    return;
                }
                if (UIKit.Button(new Rect(left + buttonW + 20, actionsY + slide, buttonW, 60), "Main Menu", accent)) {
                    gm.QuitToMenu();
                    return;
                }
                if (restartable && UIKit.Button(new Rect(left + 2 * (buttonW + 20), actionsY + slide, buttonW, 60), "Continue into Endless", accent)) {
                    gm.ContinueEndless();
                    return;
                }
                if (comicPage) {                                                              // the comic pages of the run
                    // The comic button always takes the last slot, whichever buttons come before
                    // it.
                    if (UIKit.Button(new Rect(left + (buttons - 1) * (buttonW + 20), actionsY + slide, buttonW, 60), ComicMoments.PageCount > 1 ? "Comic Book" : "Comic Page", accent)) {
                        OpenComicPage(s.Key);
                        return;
                    }
                }
                if (buttonIn < 1) {                                // dims on the way in
                    // A black veil over the whole row fades as the buttons arrive, darker in calm
                    // mode since they do not slide.
                    UIKit.Fill(new Rect(left, actionsY + slide, buttons * buttonW + (buttons - 1) * 20, 60), calm ? new Color(0, 0, 0, 0.8f * (1 - buttonIn)) : new Color(0, 0, 0, 0.6f * (1 - buttonIn)));
                }
                if (remoteWait) {
                    UIKit.Shadow(new Rect(0, actionsY + 60 + 12, w, EndPad), "The host decides whether to go again.",
                        HudKit.Body(18, TextAnchor.MiddleCenter, false), new Color(1, 0.96f, 0.88f, 0.8f * buttonIn));
                }
            }
            // Drawn last so the tip sits above everything else on the sheet.
            if (repaint && endTip is not null) {
                DrawEndTip(w, h, mouse);     // topmost
            }
        }

        // The hero's stack: portrait, name, build and difficulty, then the full-size weapon ranks
        private void DrawEndHero(EndSheet s, Player player, Matrix4x4 baseMatrix, Rect r,
            float t, bool calm, Vector2 mouse) {
            CharacterDefinition a = s.Hero;
            // Without a hero the stack uses the paper colour as its accent.
            Color accent = a is null ? HudKit.Paper : a.Accent;
            Rect frame = new Rect(r.x, r.y, EndPortrait, EndPortrait);
            float a1 = Pop(baseMatrix, frame, t, 0.5f, 0.32f, calm);
            // Nothing in the stack draws until the portrait's pop has begun.
            if (a1 <= 0) {
                return;
            }
            ShowHero(a);
            DrawPortrait(frame, accent, null, 0f);
            Landed(frame, a1, calm);
            GUI.matrix = baseMatrix;
            float nameIn = EndIn(t, 0.55f, 0.3f);
            float tx = frame.xMax + 22;
            float tw = r.xMax - tx;
            float ty = r.y - 4;
            HudKit.Letter(new Rect(tx, ty, tw + 30, 50), s.HeroName, HudKit.Display(EndFit(s.HeroName, 44, 26, tw), TextAnchor.MiddleLeft), HudKit.A(accent, nameIn), 2.5f);
            // Each line advances ty, so a missing build line lifts the difficulty tag up.
            ty += 50;
            if (s.Build is not null) {
                HudKit.Letter(new Rect(tx, ty, tw + 30, 30), s.Build, HudKit.Display(EndFit(s.Build, 26, 16, tw), TextAnchor.MiddleLeft), HudKit.A(s.BuildColor, nameIn), 2);
                ty += 34;
            }
            GUIStyle tag = HudKit.Display(18);
            // The tag is the text width plus 26 px: 3 px for the colour stripe and padding.
            Rect diffTag = new Rect(tx, ty + 2, HudKit.Width(s.Difficulty, tag) + 26, 28);  // on a dark well so the text stays legible
            Rect diff = HudKit.Panel(diffTag, HudKit.Well, 2.5f, nameIn);
            UIKit.Fill(new Rect(diff.x, diff.y, 3, diff.height), HudKit.A(s.DifficultyColor, nameIn));
            ComicTheme.Label(new Rect(diff.x + 3, diff.y - 1, diff.width - 3, diff.height), s.Difficulty, tag, HudKit.A(s.DifficultyColor, nameIn));
            // the run's badges, abreast after the difficulty tag
            float runX = diffTag.xMax + 8;
            foreach (RunHooks.Badge runBadge in s.Badges) {
                var runTag = new Rect(runX, diffTag.y, HudKit.Width(runBadge.Text, tag) + 26, diffTag.height);
                if (runTag.xMax > r.xMax) {
                    break;                                     // no wrapping: badges that don't fit are left off
                }
                Rect runClip = HudKit.Panel(runTag, HudKit.Well, 2.5f, nameIn);
                UIKit.Fill(new Rect(runClip.x, runClip.y, 3, runClip.height), HudKit.A(runBadge.Color, nameIn));
                ComicTheme.Label(new Rect(runClip.x + 3, runClip.y - 1, runClip.width - 3, runClip.height), runBadge.Text, tag, HudKit.A(runBadge.Color, nameIn));
                // Tooltips wait until the name block has fully faded in.
                if (nameIn >= 1 && runTag.Contains(mouse)) {
                    Tip(runBadge.Text, runBadge.Tip, runBadge.Color);
                }
                runX = runTag.xMax + 8;
            }
            List<Weapon> ranks = player.Weapons.Weapons;                      // 36px boxes, the art at full size
            if (ranks.Count == 0) {
                return;
            }
            Vector2 at = new Vector2(tx, r.yMax - EndChipH);
            // Chips are 36 px with an 8 px gap, so the row is count·44 − 8 wide.
            Rect chips = new Rect(at.x, at.y, ranks.Count * 44 - 8, 36);
            a1 = Pop(baseMatrix, chips, t, 0.65f, 0.25f, calm);
            if (a1 <= 0) {
                return;
            }
            DrawWeaponChips(player, a, accent, at);
            Landed(chips, a1, calm);
            GUI.matrix = baseMatrix;
            if (a1 < 1) {                       // no tooltips until the chips have landed
                return;
            }
            for (int i = 0; i < ranks.Count; i++) {
                Weapon weapon = ranks[i];
                // Empty weapon slots are skipped but keep their position, so the chips stay
                // aligned with their index.
                if (weapon == null) {
                    continue;
                }
                Rect slot = new Rect(at.x + i * 44, at.y, 36, 36);
                if (slot.Contains(mouse)) {
                    // Signature weapons get the hero's accent in the tip, the others plain paper.
                    Tip(UpgradeCards.WeaponName(player, weapon), weapon.IsMaxLevel ? "Max level" : "Level " + weapon.Level,
                        weapon.Signature ? accent : HudKit.Paper);
                }
            }
        }
    }
}
