using UnityEngine;

namespace BrateNo;

// The faces the game ships with, loaded from Resources on first use. All are under
// the SIL Open Font License 1.1, whose text ships with the game as OFL.txt.
//
//   Display — Bangers: shouted display type, through Shout.
//   Body    — Rubik.
//   BodyBold — Rubik Bold.
//   Horror  — Rubik Wet Paint.
//   Map     — IM Fell English SC.
public static class GameFonts
{
    static Font display, body, bodyBold, horror, map;
    static bool loaded;

    // Reset on entering play mode, so the fonts are loaded again when domain reload is off.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => loaded = false;

    public static Font Display { get { Load(); return display; } }
    public static Font Body { get { Load(); return body; } }
    public static Font BodyBold { get { Load(); return bodyBold; } }
    public static Font Horror { get { Load(); return horror; } }
    public static Font Map { get { Load(); return map; } }

    // A missing font loads as null, which In treats as keeping the style's own font.
    static void Load()
    {
        if (loaded) return;
        // Set before loading, so a font that fails to load is not tried again until play mode is
        // entered anew.
        loaded = true;
        display = Resources.Load<Font>("Fonts/Bangers-Regular");
        body = Resources.Load<Font>("Fonts/Rubik-Regular");
        bodyBold = Resources.Load<Font>("Fonts/Rubik-Bold");
        horror = Resources.Load<Font>("Fonts/RubikWetPaint-Regular");
        map = Resources.Load<Font>("Fonts/IMFellEnglishSC-Regular");
    }

    /// <summary>
    /// Point <paramref name="style"/> at <paramref name="face"/>. When the face is
    /// missing the style is left exactly as it came, which is the run's own default.
    /// </summary>
    public static GUIStyle In(GUIStyle style, Font face)
    {
        // The face carries its own weight, so the style's bold or italic is reset; this is why
        // CreditsPage's Bold makes no difference on Shout styles.
        if (face != null) { style.font = face; style.fontStyle = FontStyle.Normal; }
        return style;
    }

    /// <summary>
    /// <paramref name="style"/> in Display, the game's shouted headline face.
    /// </summary>
    public static GUIStyle Shout(GUIStyle style) => In(style, Display);
}
