// Stand-in for Unity's Unity.Services.Multiplayer.ISessionInfo, written from 003's callers (UgsBackend.cs): one
// session in query results.
using System.Collections.Generic;

namespace Unity.Services.Multiplayer
{
    public interface ISessionInfo
    {
        string Id { get; }
        string Name { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        bool HasPassword { get; }
        bool IsLocked { get; }
    }
}
