/*
 * Draws an animated credits screen with immediate-mode GUI: a title, then two side-by-side panels,
 * one listing the game's roles and one showing each bundled font in its own face, and finally a
 * BACK button. Draw is called every frame with the time spent on the page. Each element gets its
 * opacity and slide from Appear with its own delay, so the items cascade in. Styles are built on
 * the first Draw and cached in static fields.
 */
using UnityEngine;

namespace BrateNo;

/// <summary>
/// The credits page: who made the game, and the fonts it ships with.
/// </summary>
public static class CreditsPage
{
    private static readonly Color Gold = new(1f, 0.85f, 0.35f);
    private static readonly Color Muted = new(0.8f, 0.72f, 0.6f);

    private const string Developer = "Dana Whitlock";
    private const string Studio = "";
    /// <summary>
    /// FontNames, FontBy and the faces array built in EnsureStyles are parallel by index, and
    /// DrawFonts reads all three with the same i, so a font added here must be added to each in the
    /// same order.
    /// </summary>
    private static readonly string[] FontNames = { "Bangers", "Rubik", "Rubik Wet Paint", "IM Fell English SC" };
    private static readonly string[] FontBy = { "Designed by Vernon Adams", "By The Rubik Project Authors", "Designed by Hubert and Fischer, NaN", "Designed by Igino Marini" };
    private const string Licence = "SIL Open Font License 1.1";

    // Reset on entering play mode, so the styles are rebuilt when domain reload is off.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => header = null;

    /// <summary>
    /// Every style starts as a copy of UIKit.Label that is left-aligned, unwrapped and allowed to
    /// overflow its rect; callers then adjust the copy.
    /// </summary>
    private static GUIStyle Line(int size, FontStyle style = FontStyle.Normal) => new(UIKit.Label)
    {
        fontSize = size,
        fontStyle = style,
        alignment = TextAnchor.MiddleLeft,
        wordWrap = false,
        clipping = TextClipping.Overflow,
    };

    private static GUIStyle header, sectionHead, note, title, role, value, by, licence;
    private static GUIStyle[] faces;

    private static void EnsureStyles()
    {
        // header is assigned first, so a non-null header marks every style as built; ResetStatics
        // clears only header, which is enough to force a full rebuild.
        if (header != null) return;
        header = GameFonts.Shout(Line(44, FontStyle.Bold));
        sectionHead = HudKit.Display(26, TextAnchor.MiddleLeft);
        note = new GUIStyle(Line(14)) { clipping = TextClipping.Clip };
        title = GameFonts.Shout(Line(64, FontStyle.Bold));
        role = Line(15, FontStyle.Bold);
        value = GameFonts.Shout(Line(40, FontStyle.Bold));
        by = Line(20);
        licence = Line(16, FontStyle.Bold);

        // One specimen per font, drawn in its own face.
        var specimens = new[] { GameFonts.Display, GameFonts.Body, GameFonts.Horror, GameFonts.Map };
        faces = new GUIStyle[specimens.Length];
        // The specimens order must match FontNames, since DrawFonts draws FontNames[i] in
        // faces[i].
        for (var i = 0; i < specimens.Length; i++) faces[i] = GameFonts.In(Line(44), specimens[i]);
    }

    private static float Appear(float elapsed, float delay, float duration)
    {
        // Ease out: the credits arrive decisively rather than politely faded in.
        var p = Mathf.Clamp01((elapsed - delay) / duration);
        // p is 0 before the delay, rises over the duration, then holds at 1, and is eased as
        // 1-(1-p)²; for example, p = 0.5 gives 0.75.
        return 1f - (1f - p) * (1f - p);
    }

    /// <summary>
    /// Multiplies rather than replaces the existing alpha, so a colour at 0.8 faded by 0.5 ends at
    /// 0.4.
    /// </summary>
    private static Color Alpha(Color c, float a) => new(c.r, c.g, c.b, c.a * a);

    /// <summary>
    /// Draws the page. Returns true when BACK is pressed.
    /// </summary>
    public static bool Draw(float w, float h, float onPage)
    {
        EnsureStyles();
        var intro = Appear(onPage, .0f, .35f);
        // The title slides in from the left: x is 4 at intro 0 and 34 at intro 1.
        HudKit.Letter(new Rect(34f - (1f - intro) * 30f, 14f, 760f, 80f), "CREDITS", header, Alpha(Gold, intro), 3f);
        UIKit.Shadow(new Rect(36f, 84f, w - 72f, 30f), "Everyone to blame, in one place.", UIKit.Small,
            new Color(1, 1, 1, .75f * intro));

        const float top = 130f;
        var bottom = h - 124f;
        const float gap = 28f;
        var width = Mathf.Min(w - 80f, 1500f);
        var x0 = (w - width) / 2f;
        // With w = 1920, width = 1500 and x0 = 210, so gameW = round(1472 × 0.42) = 618 and fontW
        // = 1500 − 28 − 618 = 854.
        var gameW = Mathf.Round((width - gap) * .42f); // exact, so the two panels share one edge
        var fontW = width - gap - gameW;
        // Both panels appear together, sliding up as they do.
        var panelIn = Appear(onPage, .05f, .35f);
        var slide = (1f - panelIn) * 30;
        DrawGame(new Rect(x0, top + slide, gameW, bottom - top), onPage, panelIn);
        DrawFonts(new Rect(x0 + gameW + gap, top + slide, fontW, bottom - top), onPage, panelIn);
        return UIKit.Button(new Rect(x0, h - 94f, 340f, 64f), "BACK", Gold, false, "Esc");
    }

    /// <summary>A panel: a sheet, its heading, and the body below. Returns the body rect.</summary>
    private static Rect Panel(Rect r, string heading, string line, float a)
    {
        HudKit.Sheet(r, Gold, a);
        HudKit.Letter(new Rect(r.x + 22f, r.y + 13f, r.width - 44f, 32f), heading, sectionHead, Alpha(Gold, a), 2f);
        UIKit.Shadow(new Rect(r.x + 22f, r.y + 44f, r.width - 44f, 24f), line, note, Alpha(Muted, .9f * a));
        // The body is inset 18 px on each side and starts 72 px down, below the heading and note,
        // leaving a 16 px bottom margin.
        return new Rect(r.x + 18f, r.y + 72f, r.width - 36f, r.height - 88f);
    }

    private static void Tile(Rect r, float a)
    {
        var body = HudKit.Panel(r, HudKit.Slab, 2.5f, a);
        UIKit.Fade(body, UIKit.Side.Left, Alpha(Gold, .1f * a));
        UIKit.Fill(new Rect(body.x, body.y, 5f, body.height), Alpha(Gold, a));
        UIKit.Fill(new Rect(body.x + 5f, body.y, 2f, body.height), HudKit.A(HudKit.Ink, a));
    }

    private static void DrawGame(Rect r, float onPage, float pa)
    {
        var body = Panel(r, "THE GAME", "A roguelite of questionable decisions.", pa);
        var ba = Appear(onPage, .10f, .30f) * pa;
        HudKit.Letter(new Rect(body.x + 4f, body.y, body.width, 80f), "VELRALIA", title, Alpha(Gold, ba), 3f);

        var y = body.y + 110f;
        var step = 0;
        // step++ delays each role row 0.06 s after the last; when the studio row is skipped, step
        // does not advance, so the engine row takes its slot in the cascade.
        y = Role(body, y, "MADE BY", Developer, Appear(onPage, .16f + .06f * step++, .30f) * pa);
        if (Studio.Length > 0) y = Role(body, y, "STUDIO", Studio, Appear(onPage, .16f + .06f * step++, .30f) * pa);
        Role(body, y, "ENGINE", "Made with Unity", Appear(onPage, .16f + .06f * step, .30f) * pa);

        UIKit.Shadow(new Rect(body.x + 4f, body.yMax - 58f, body.width - 8f, 28f), "Thanks for playing.", by,
            Alpha(Muted, ba));
        UIKit.Shadow(new Rect(body.x + 4f, body.yMax - 28f, body.width - 8f, 24f), BuildInfo.Label, note,
            new Color(1, 1, 1, .42f * ba));
    }

    private static float Role(Rect body, float y, string label, string name, float a)
    {
        // A row that is not yet visible still advances y by its full 94 px, so later rows keep
        // their positions while earlier ones are still hidden.
        if (a <= 0f) return y + 94f;
        Tile(new Rect(body.x, y, body.width, 80f), a);
        UIKit.Shadow(new Rect(body.x + 22f, y + 6f, body.width - 36f, 22f), label, role, Alpha(Muted, a));
        HudKit.Letter(new Rect(body.x + 22f, y + 27f, body.width - 36f, 46f), name, value,
            new Color(1f, 1f, 1f, a), 2f);
        return y + 94f;
    }

    private static void DrawFonts(Rect r, float onPage, float pa)
    {
        var body = Panel(r, "FONTS",
            "All four are free under the SIL Open Font License 1.1. The full text is in OFL.txt, beside the game.", pa);
        // The body height minus the 10 px gaps is shared equally among the rows; a 600 px body
        // with four fonts gives (600 − 30) / 4 = 142.5 per row.
        var slot = (body.height - 10f * (FontNames.Length - 1)) / FontNames.Length;
        for (var i = 0; i < FontNames.Length; i++)
        {
            var a = Appear(onPage, .12f + i * .06f, .30f) * pa;
            // Skipping a hidden row is safe, because each row's y comes from i rather than from
            // the rows above it.
            if (a <= 0f) continue;
            var row = new Rect(body.x, body.y + i * (slot + 10f), body.width, slot);
            Tile(row, a);
            // The name, credit and licence lines span 118 px and are centred in the row; in a
            // shorter row, top stays at row.y and the text overflows below.
            var top = row.y + Mathf.Max(0f, (row.height - 118f) * .5f);
            // The name is set in its own face, which is the whole point of the panel.
            HudKit.Letter(new Rect(row.x + 20f, top, row.width - 40f, 56f), FontNames[i], faces[i],
                new Color(1f, 1f, 1f, a), 2f);
            UIKit.Shadow(new Rect(row.x + 22f, top + 62f, row.width - 44f, 28f), FontBy[i], by, new Color(1f, 1f, 1f, .8f * a));
            UIKit.Shadow(new Rect(row.x + 22f, top + 92f, row.width - 44f, 26f), Licence, licence,
                Alpha(Gold, .9f * a));
        }
    }
}
