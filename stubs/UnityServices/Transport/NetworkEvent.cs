// Stand-in for Unity's Unity.Networking.Transport.NetworkEvent, written from 003's callers (UtpTransport.cs): only
// its Type enum is used.
namespace Unity.Networking.Transport
{
    public struct NetworkEvent
    {
        public enum Type : short
        {
            Empty = 0,
            Data,
            Connect,
            Disconnect,
        }
    }
}
