// Stand-in for Unity's player loop: the entry that the player (stubs/UnityPlayer) hands the game assemblies and
// the command line to. Not Unity API; the stand-in's own start.
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoopHost
    {
        public static int Run(Assembly[] gameAssemblies, string[] args)
        {
            return 0;
        }
    }
}
