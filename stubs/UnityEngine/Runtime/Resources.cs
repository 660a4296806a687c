// Stand-in for Unity's Resources, written from the game's callers: no assets ship, so nothing is found and the
// game takes its fallbacks.
namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object { return null; }

        public static T[] LoadAll<T>(string path) where T : Object { return new T[0]; }
    }
}
