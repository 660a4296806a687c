// Stand-in for Unity's Unity.Networking.Transport.DataStreamWriter, written from 003's callers (UtpTransport.cs):
// the buffer of one message between NetworkDriver.BeginSend and EndSend.
using System;

namespace Unity.Networking.Transport
{
    public struct DataStreamWriter
    {
        internal byte[] Buffer;
        internal int Length;
        internal NetworkConnection Connection;
        internal NetworkPipeline Pipeline;
        bool failed;

        public bool HasFailedWrites => failed;

        public bool WriteBytes(Span<byte> value)
        {
            if (Buffer == null || Length + value.Length > Buffer.Length) { failed = true; return false; }
            value.CopyTo(new Span<byte>(Buffer, Length, value.Length));
            Length += value.Length;
            return true;
        }
    }
}
