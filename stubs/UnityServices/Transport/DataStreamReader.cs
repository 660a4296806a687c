// Stand-in for Unity's Unity.Networking.Transport.DataStreamReader, written from 003's callers (UtpTransport.cs):
// reads one received message from the front.
using System;

namespace Unity.Networking.Transport
{
    public struct DataStreamReader
    {
        readonly byte[] data;
        int read;

        internal DataStreamReader(byte[] data) { this.data = data ?? Array.Empty<byte>(); read = 0; }

        public int Length => data?.Length ?? 0;

        public void ReadBytes(Span<byte> array)
        {
            int n = Math.Min(array.Length, Length - read);
            new ReadOnlySpan<byte>(data, read, n).CopyTo(array);
            read += n;
        }

        public byte ReadByte()
        {
            if (read >= Length) return 0;
            return data[read++];
        }
    }
}
