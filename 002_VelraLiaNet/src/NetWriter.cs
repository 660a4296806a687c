/*
 * Encodes values little-endian into a growable byte array whose first Length bytes are valid;
 * NetReader reads them back in the same order. Each write calls Ensure for its worst-case size,
 * then stores at Length and advances it. Clear only resets Length, reusing the array.
 */
namespace VelraLia.Net {
  /// <summary>Little-endian binary writer for network messages.</summary>
  public sealed class NetWriter {
    byte[] buffer;

    public int Length { get; private set; }
    /// <summary>
    /// A resize replaces the array, so a reference taken here can go stale.
    /// </summary>
    public byte[] Buffer { get { return buffer; } }

    public NetWriter(int capacity = 256) {
      // A floor of 16 keeps the doubling in Ensure from starting at zero.
      buffer = new byte[System.Math.Max(16, capacity)];
    }

    public void Clear() { Length = 0; }

    void Ensure(int extra) {
      int needed = Length + extra;
      if (needed <= buffer.Length) return;
      int size = buffer.Length;
      while (size < needed) size *= 2;
      System.Array.Resize(ref buffer, size);
    }

    public byte[] ToArray() {
      var copy = new byte[Length];
      System.Buffer.BlockCopy(buffer, 0, copy, 0, Length);
      return copy;
    }

    public void U8(byte v) { Ensure(1); buffer[Length++] = v; }
    public void Bool(bool v) { U8((byte)(v ? 1 : 0)); }
    public void I8(sbyte v) { U8((byte)v); }

    public void U16(ushort v) {
      Ensure(2);
      buffer[Length++] = (byte)v;
      buffer[Length++] = (byte)(v >> 8);
    }
    public void I16(short v) { U16((ushort)v); }

    public void U24(uint v) {
      Ensure(3);
      buffer[Length++] = (byte)v;
      buffer[Length++] = (byte)(v >> 8);
      buffer[Length++] = (byte)(v >> 16);
    }

    public void U32(uint v) {
      Ensure(4);
      buffer[Length++] = (byte)v;
      buffer[Length++] = (byte)(v >> 8);
      buffer[Length++] = (byte)(v >> 16);
      buffer[Length++] = (byte)(v >> 24);
    }
    public void I32(int v) { U32((uint)v); }

    public void F32(float v) {
      var bits = new FloatBits { F = v };
      U32(bits.U);
    }

    /// <summary>7 bits per byte, high bit = more follows.</summary>
    public void VarU(uint v) {
      // Five 7-bit groups cover any uint; 300 is written as 0xAC, 0x02.
      Ensure(5);
      for (; v >= 128u; v >>= 7) buffer[Length++] = (byte)(v | 128u);
      buffer[Length++] = (byte)v;
    }
    /// <summary>Zigzag-encoded signed varint.</summary>
    public void VarI(int v) { VarU((uint)((v << 1) ^ (v >> 31))); }

    /// <summary>UTF-8 with a varint byte-count prefix; null and "" both write 0.</summary>
    public void Str(string s) {
      if (string.IsNullOrEmpty(s)) { VarU(0u); return; }
      int max = System.Text.Encoding.UTF8.GetMaxByteCount(s.Length);
      // Reserving the worst case up front lets GetBytes encode straight into buffer; count is the
      // actual UTF-8 size, which can exceed the character count.
      Ensure(max + 5);
      int count = System.Text.Encoding.UTF8.GetByteCount(s);
      VarU((uint)count);
      System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, buffer, Length);
      Length += count;
    }

    public void Bytes(byte[] data, int offset, int count) {
      Ensure(count);
      System.Buffer.BlockCopy(data, offset, buffer, Length, count);
      Length += count;
    }

    public void Blob(byte[] data, int offset, int count) {
      VarU((uint)count);
      Bytes(data, offset, count);
    }

    /// <summary>v * scale, clamped and rounded to a 16-bit integer.</summary>
    public void Quantize(float v, float scale) {
      float scaled = v * scale;
      // Clamping before the cast pins overflow at the 16-bit limits: 1.5 at scale 100 writes 150,
      // 400 writes 32767.
      if (scaled > 32767f) scaled = 32767f;
      if (scaled < -32768f) scaled = -32768f;
      I16((short)System.Math.Round(scaled));
    }

    /// <summary>0..1 as one byte.</summary>
    public void Unit(float v) {
      if (v < 0f) v = 0f;
      if (v > 1f) v = 1f;
      U8((byte)System.Math.Round(v * 255f));
    }

    /// <summary>Degrees as one byte (256 steps per turn).</summary>
    public void Angle(float degrees) {
      float a = degrees % 360f;
      if (a < 0f) a += 360f;
      // Example: -90 becomes 270 and then 192; 359.9 rounds to 256, which the mask wraps to 0.
      U8((byte)((int)System.Math.Round(a / 360f * 256f) & 255));
    }

    /// <summary>
    /// Patch methods rewrite bytes already written without moving Length.
    /// </summary>
    public void PatchU8(int at, byte v) { buffer[at] = v; }

    public void PatchU16(int at, ushort v) {
      buffer[at] = (byte)v;
      buffer[at + 1] = (byte)(v >> 8);
    }

    /// <summary>
    /// Overlaying float and uint at offset 0 exposes the float's raw 32 bits, which F32 writes and
    /// NetReader.F32 turns back.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct FloatBits {
      [System.Runtime.InteropServices.FieldOffset(0)] public float F;
      [System.Runtime.InteropServices.FieldOffset(0)] public uint U;
    }
  }
}
