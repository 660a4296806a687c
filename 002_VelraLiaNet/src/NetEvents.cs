namespace VelraLia.Net
{
    public struct NetEvent
    {
        public NetEventKind Kind;

        /// <summary>
        /// Client: always <see cref="NetPeers.Host"/> for Data, or for Connected/Disconnected when the
        /// connection concerns the host itself. Host: the peer's id.
        /// </summary>
        public int Peer;

        public byte[] Data;

        /// <summary>Disconnected only: why.</summary>
        public string Reason;
    }

    public enum NetEventKind : byte
    {
        Connected,
        Disconnected,
        Data
    }

    public static class NetPeers
    {
        /// <summary>
        /// Host-assigned peer ids in UdpTransport start at 1, so they never collide with this.
        /// </summary>
        public const int Host = 0;
    }
}
