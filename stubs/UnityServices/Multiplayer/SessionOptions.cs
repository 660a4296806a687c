// Stand-in for Unity's Unity.Services.Multiplayer.SessionOptions, written from 003's callers (UgsBackend.cs).
using System.Collections.Generic;

namespace Unity.Services.Multiplayer
{
    public class SessionOptions : BaseSessionOptions
    {
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsLocked { get; set; }
        public Dictionary<string, SessionProperty> SessionProperties { get; set; } = new Dictionary<string, SessionProperty>();

        /// <summary>Set by WithRelayNetwork: the session starts its network handler over the relay.</summary>
        internal bool Relay;
    }
}
