// Stand-in for Unity's Unity.Services.Multiplayer.QuerySessionsOptions, written from 003's callers (UgsBackend.cs).
using System.Collections.Generic;

namespace Unity.Services.Multiplayer
{
    public class QuerySessionsOptions
    {
        public int Count { get; set; } = 100;
        public List<FilterOption> FilterOptions { get; set; } = new List<FilterOption>();
        public List<SortOption> SortOptions { get; set; } = new List<SortOption>();
    }
}
