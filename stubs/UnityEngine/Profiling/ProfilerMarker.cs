// Stand-in for Unity's Unity.Profiling.ProfilerMarker, written from the game's callers: does nothing.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        readonly string name;

        public ProfilerMarker(string name) { this.name = name; }


        public AutoScope Auto() { return default; }

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
