// Stand-in for Unity's Unity.Services.Multiplayer.NetworkConfiguration, written from 003's callers (UgsBackend.cs):
// what a session hands its network handler when it starts.
using Unity.Networking.Transport.Relay;

namespace Unity.Services.Multiplayer
{
    public class NetworkConfiguration
    {
        internal NetworkConfiguration(NetworkType type, SessionRole role, RelayServerData relayServerData, RelayServerData relayClientData)
        {
            Type = type; Role = role; RelayServerData = relayServerData; RelayClientData = relayClientData;
        }

        public NetworkType Type { get; }
        public SessionRole Role { get; }
        public RelayServerData RelayServerData { get; }
        public RelayServerData RelayClientData { get; }
    }
}
