// Stand-in for Unity's Unity.Networking.Transport.Error.DisconnectReason, written from 003's callers
// (UtpTransport.cs): the first payload byte of a Disconnect event.
namespace Unity.Networking.Transport.Error
{
    public enum DisconnectReason : byte
    {
        Default = 0,
        Timeout,
        MaxConnectionAttempts,
        ClosedByRemote,
    }
}
