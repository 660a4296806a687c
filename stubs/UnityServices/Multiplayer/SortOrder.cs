// Stand-in for Unity's Unity.Services.Multiplayer.SortOrder, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public enum SortOrder
    {
        Ascending,
        Descending,
    }
}
