// Stand-in for Unity's UnityEngine.Profiling.Profiler, written from the game's callers. There is no profiler here.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Unity's native heap is absent here (callers add the managed heap themselves).
        public static long GetTotalAllocatedMemoryLong() { return 0; }
    }
}
