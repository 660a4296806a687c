// Stand-in for Unity's Unity.Networking.Transport.Relay.RelayConnectionStatus, written from 003's callers
// (UtpTransport.cs).
namespace Unity.Networking.Transport.Relay
{
    public enum RelayConnectionStatus
    {
        NotEstablished = 0,
        Established,
        AllocationInvalid,
    }
}
