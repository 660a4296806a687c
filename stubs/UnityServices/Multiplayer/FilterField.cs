// Stand-in for Unity's Unity.Services.Multiplayer.FilterField, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public enum FilterField
    {
        AvailableSlots,
        StringIndex1,
    }
}
