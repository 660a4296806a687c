// Stand-in for Unity's Unity.Networking.Transport.NetworkConnection, written from 003's callers (UtpTransport.cs):
// an opaque handle, compared with == and != (default is no connection).
namespace Unity.Networking.Transport
{
    public struct NetworkConnection : System.IEquatable<NetworkConnection>
    {
        internal int Id;

        internal NetworkConnection(int id) { Id = id; }

        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.Id == b.Id;
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => a.Id != b.Id;
        public bool Equals(NetworkConnection other) => Id == other.Id;
        public override bool Equals(object obj) => obj is NetworkConnection c && c.Id == Id;
        public override int GetHashCode() => Id;
    }
}
