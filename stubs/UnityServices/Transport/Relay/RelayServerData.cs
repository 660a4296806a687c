// Stand-in for Unity's Unity.Networking.Transport.Relay.RelayServerData, written from 003's callers
// (UtpTransport.cs, UgsBackend.cs). The stand-in's "relay" is the host's own UDP socket on 127.0.0.1: a guest's
// Endpoint is that socket's address, and a host's data carries the allocation its driver reports its port to.
namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        public NetworkEndpoint Endpoint { get; internal set; }

        /// <summary>Host only: where the host's driver puts the port it listens on.</summary>
        internal RelayAllocation Allocation;
    }

    /// <summary>The stand-in's record of a host's relay allocation (not a Unity type).</summary>
    internal sealed class RelayAllocation
    {
        public int Port;
    }
}
