// Stand-in for Unity's Unity.Services.Multiplayer.SortField, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public enum SortField
    {
        AvailableSlots,
    }
}
