// Stand-in for Unity's Unity.Services.Multiplayer.FilterOperation, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public enum FilterOperation
    {
        Equal,
        Greater,
    }
}
