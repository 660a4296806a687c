/*
 * Decodes the little-endian layout NetWriter produces from a window of a byte array, advancing
 * Position with each read. A short read returns 0, "" or an empty array, sets Failed and moves
 * Position to the end, so a caller can read a whole message and check Failed once.
 */
namespace VelraLia.Net {
  /// <summary>Reads what <see cref="NetWriter"/> writes. Never throws on short
  /// input: a read past the end returns 0/"" and sets <see cref="Failed"/>.</summary>
  public sealed class NetReader {
    byte[] data;
    int end;

    public int Position { get; private set; }
    public bool Failed { get; private set; }
    public int Remaining { get { return end - Position; } }
    public bool AtEnd { get { return Position >= end; } }
    public byte[] Source { get { return data; } }

    public NetReader() { }
    public NetReader(byte[] data) { Reset(data, 0, data.Length); }
    public NetReader(byte[] data, int offset, int count) { Reset(data, offset, count); }

    public void Reset(byte[] source, int offset, int count) {
      data = source;
      Position = offset;
      // The window is clamped to the array, so a count running past its end shrinks rather than
      // throws.
      end = System.Math.Min(source.Length, offset + count);
      Failed = false;
    }

    bool Has(int n) {
      if (Position + n <= end) return true;
      Failed = true;
      // Jumping to the end makes every following read fail too, instead of reading a later field
      // out of place.
      Position = end;
      return false;
    }

    public byte U8() {
      if (!Has(1)) return 0;
      return data[Position++];
    }
    public bool Bool() { return U8() != 0; }
    public sbyte I8() { return (sbyte)U8(); }

    public ushort U16() {
      if (!Has(2)) return 0;
      // Low byte first: bytes 0x34, 0x12 give 0x1234.
      var v = (ushort)(data[Position] | data[Position + 1] << 8);
      Position += 2;
      return v;
    }
    public short I16() { return (short)U16(); }

    public uint U24() {
      if (!Has(3)) return 0u;
      int v = data[Position] | data[Position + 1] << 8 | data[Position + 2] << 16;
      Position += 3;
      return (uint)v;
    }

    public uint U32() {
      if (!Has(4)) return 0u;
      int v = data[Position] | data[Position + 1] << 8 | data[Position + 2] << 16 | data[Position + 3] << 24;
      Position += 4;
      return (uint)v;
    }
    public int I32() { return (int)U32(); }

    public float F32() {
      var bits = new NetWriter.FloatBits { U = U32() };
      return bits.F;
    }

    public uint VarU() {
      uint v = 0u;
      // A uint fits in five bytes; a fifth byte with its high bit still set fails. Example: 0xAC
      // then 0x02 give 44 + (2 << 7) = 300.
      for (int shift = 0; shift < 35; shift += 7) {
        if (!Has(1)) return 0u;
        byte b = data[Position++];
        v |= (b & 127u) << shift;
        if ((b & 128) == 0) return v;
      }
      Failed = true;
      return 0u;
    }

    public int VarI() {
      uint v = VarU();
      // Undoes zigzag: 3 gives (3 >> 1) ^ -1 = -2, and 4 gives 2.
      return (int)(v >> 1) ^ -(int)(v & 1u);
    }

    public string Str(int maxBytes = 4096) {
      int count = (int)VarU();
      if (count == 0) return "";
      // A length above int.MaxValue casts to a negative count, which is rejected along with
      // lengths over maxBytes.
      if (count < 0 || count > maxBytes || !Has(count)) { Failed = true; return ""; }
      var s = System.Text.Encoding.UTF8.GetString(data, Position, count);
      Position += count;
      return s;
    }

    public byte[] Blob(int maxBytes = 1048576) {
      int count = (int)VarU();
      if (count < 0 || count > maxBytes || !Has(count)) { Failed = true; return System.Array.Empty<byte>(); }
      var copy = new byte[count];
      System.Buffer.BlockCopy(data, Position, copy, 0, count);
      Position += count;
      return copy;
    }

    public void Skip(int count) {
      if (Has(count)) Position += count;
    }

    public float Dequantize(float scale) { return I16() / scale; }
    public float Unit() { return U8() / 255f; }
    /// <summary>
    /// 1.40625 is 360/256, the step the writer's Angle uses.
    /// </summary>
    public float Angle() { return U8() * 1.40625f; }
  }
}
