// Stand-in for Unity's QualitySettings, written from the game's callers: stores what is set. The levels are a new
// Unity project's defaults.
namespace UnityEngine
{
    public static class QualitySettings
    {
        static int level = 5;

        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static int GetQualityLevel() { return level; }

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index >= 0 && index < names.Length) level = index;
        }
    }
}
