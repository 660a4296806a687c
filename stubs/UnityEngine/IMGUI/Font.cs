// Stand-in for Unity's UnityEngine.Font, written from the game's callers. Nothing is rendered here: no operating
// system font is listed, and a font made from a name only carries that name.
namespace UnityEngine
{
    public class Font : Object
    {
        public static string[] GetOSInstalledFontNames() { return new string[0]; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font { name = fontname };
        }
    }
}
