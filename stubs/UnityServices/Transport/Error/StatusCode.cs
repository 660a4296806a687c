// Stand-in for Unity's Unity.Networking.Transport.Error.StatusCode, written from 003's callers (UtpTransport.cs):
// the results NetworkDriver's send calls return.
namespace Unity.Networking.Transport.Error
{
    public enum StatusCode
    {
        Success = 0,
        NetworkIdMismatch = -1,
        NetworkSendQueueFull = -5,
    }
}
