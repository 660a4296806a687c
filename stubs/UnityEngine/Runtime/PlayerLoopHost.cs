// Stand-in for Unity's player loop: the entry that the player (stubs/UnityPlayer) hands the game assemblies and
// the command line to. Not Unity API; the stand-in's own start.
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoopHost
    {
        // Runs the game's start hooks, then frames until Application.Quit; returns the exit code.
        public static int Run(Assembly[] gameAssemblies, string[] args)
        {
            return PlayerLoop.Run(gameAssemblies, args);
        }
    }
}
