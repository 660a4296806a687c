// Stand-in for Unity's Unity.Networking.Transport.NetworkSettings, written from 003's callers (UtpTransport.cs):
// keeps the relay data; the stage parameters are accepted and not needed.
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    public struct NetworkSettings
    {
        internal RelayServerData Relay;
        internal bool HasRelay;
    }
}
