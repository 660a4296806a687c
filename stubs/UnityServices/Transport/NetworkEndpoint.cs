// Stand-in for Unity's Unity.Networking.Transport.NetworkEndpoint, written from 003's callers (UtpTransport.cs,
// UgsBackend.cs): an IPv4 address and port.
using System.Net;

namespace Unity.Networking.Transport
{
    public struct NetworkEndpoint
    {
        internal IPEndPoint Address;

        internal NetworkEndpoint(IPEndPoint address) { Address = address; }

        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint(new IPEndPoint(IPAddress.Any, 0));

        public bool IsValid => Address != null;

        public override string ToString() => Address?.ToString() ?? "invalid";
    }
}
