// Stand-in for Unity's Unity.Services.Multiplayer.SortOption, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public class SortOption
    {
        public SortOption(SortOrder order, SortField field)
        {
            Order = order; Field = field;
        }

        public SortOrder Order { get; }
        public SortField Field { get; }
    }
}
