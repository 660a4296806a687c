namespace VelraLia.Net
{
    /// <summary>
    /// Reliable payloads have no size cap; Unreliable ones are capped by
    /// INetTransport.MaxUnreliable.
    /// </summary>
    public enum Delivery : byte
    {
        /// <summary>Fire and forget: may be dropped or arrive out of order.</summary>
        Unreliable,

        /// <summary>Arrives once, in order, per peer. Large payloads are fragmented invisibly.</summary>
        Reliable
    }
}
