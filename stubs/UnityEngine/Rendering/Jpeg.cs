// Stand-in helper for Unity's ImageConversion JPEG output: a baseline JPEG encoder (4:4:4, the standard's example
// quantisation and Huffman tables scaled by quality). Not Unity API.
using System;
using System.IO;

namespace UnityEngine
{
    internal static class Jpeg
    {
        private static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
        };

        private static readonly int[] LumQ =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99,
        };

        private static readonly int[] ChromQ =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
        };

        private static readonly byte[] DcLumBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcChromBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        private static readonly byte[] AcLumBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        private static readonly byte[] AcLumVals =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
            0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
            0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
            0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
            0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
            0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa,
        };
        private static readonly byte[] AcChromBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        private static readonly byte[] AcChromVals =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
            0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
            0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
            0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
            0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
            0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa,
        };

        private static readonly float[,] Cos = MakeCos();

        private static float[,] MakeCos()
        {
            var c = new float[8, 8];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++)
                    c[u, x] = (u == 0 ? MathF.Sqrt(0.125f) : 0.5f) * MathF.Cos((2 * x + 1) * u * MathF.PI / 16f);
            return c;
        }

        private sealed class Huffman
        {
            public readonly int[] Code = new int[256];
            public readonly int[] Length = new int[256];

            public Huffman(byte[] bits, byte[] vals)
            {
                int code = 0, k = 0;
                for (int len = 1; len <= 16; len++)
                {
                    for (int i = 0; i < bits[len - 1]; i++)
                    {
                        Code[vals[k]] = code++;
                        Length[vals[k]] = len;
                        k++;
                    }
                    code <<= 1;
                }
            }
        }

        private sealed class BitWriter
        {
            private readonly Stream m_Out;
            private int m_Buffer, m_Count;
            public BitWriter(Stream s) { m_Out = s; }

            public void Write(int bits, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    m_Buffer = (m_Buffer << 1) | ((bits >> i) & 1);
                    if (++m_Count == 8)
                    {
                        m_Out.WriteByte((byte)m_Buffer);
                        if (m_Buffer == 0xFF) m_Out.WriteByte(0);
                        m_Buffer = 0;
                        m_Count = 0;
                    }
                }
            }

            public void Flush()
            {
                while (m_Count != 0) Write(1, 1);
            }
        }

        // rgba: top row first, four bytes a pixel.
        public static byte[] Encode(byte[] rgba, int width, int height, int quality)
        {
            quality = quality < 1 ? 1 : quality > 100 ? 100 : quality;
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var qLum = new int[64];
            var qChrom = new int[64];
            for (int i = 0; i < 64; i++)
            {
                qLum[i] = Math.Clamp((LumQ[i] * scale + 50) / 100, 1, 255);
                qChrom[i] = Math.Clamp((ChromQ[i] * scale + 50) / 100, 1, 255);
            }
            var dcLum = new Huffman(DcLumBits, DcVals);
            var dcChrom = new Huffman(DcChromBits, DcVals);
            var acLum = new Huffman(AcLumBits, AcLumVals);
            var acChrom = new Huffman(AcChromBits, AcChromVals);

            using var ms = new MemoryStream();
            ms.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            // Quantisation tables, in zig-zag order.
            ms.Write(new byte[] { 0xFF, 0xDB, 0, 132 });
            ms.WriteByte(0);
            for (int i = 0; i < 64; i++) ms.WriteByte((byte)qLum[ZigZag[i]]);
            ms.WriteByte(1);
            for (int i = 0; i < 64; i++) ms.WriteByte((byte)qChrom[ZigZag[i]]);
            // Frame: 8-bit, three components, no subsampling.
            ms.Write(new byte[] { 0xFF, 0xC0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            WriteHuffman(ms, 0x00, DcLumBits, DcVals);
            WriteHuffman(ms, 0x10, AcLumBits, AcLumVals);
            WriteHuffman(ms, 0x01, DcChromBits, DcVals);
            WriteHuffman(ms, 0x11, AcChromBits, AcChromVals);
            ms.Write(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });

            var bw = new BitWriter(ms);
            var y = new float[64];
            var cb = new float[64];
            var cr = new float[64];
            int dcY = 0, dcCb = 0, dcCr = 0;
            for (int by = 0; by < height; by += 8)
                for (int bx = 0; bx < width; bx += 8)
                {
                    for (int j = 0; j < 8; j++)
                        for (int i = 0; i < 8; i++)
                        {
                            int px = Math.Min(bx + i, width - 1), py = Math.Min(by + j, height - 1);
                            int s = (py * width + px) * 4;
                            float r = rgba[s], g = rgba[s + 1], b = rgba[s + 2];
                            y[j * 8 + i] = 0.299f * r + 0.587f * g + 0.114f * b - 128f;
                            cb[j * 8 + i] = -0.168736f * r - 0.331264f * g + 0.5f * b;
                            cr[j * 8 + i] = 0.5f * r - 0.418688f * g - 0.081312f * b;
                        }
                    dcY = Block(bw, y, qLum, dcY, dcLum, acLum);
                    dcCb = Block(bw, cb, qChrom, dcCb, dcChrom, acChrom);
                    dcCr = Block(bw, cr, qChrom, dcCr, dcChrom, acChrom);
                }
            bw.Flush();
            ms.WriteByte(0xFF);
            ms.WriteByte(0xD9);
            return ms.ToArray();
        }

        private static void WriteHuffman(Stream s, byte classAndId, byte[] bits, byte[] vals)
        {
            int len = 2 + 1 + 16 + vals.Length;
            s.WriteByte(0xFF); s.WriteByte(0xC4); s.WriteByte((byte)(len >> 8)); s.WriteByte((byte)len);
            s.WriteByte(classAndId);
            s.Write(bits, 0, 16);
            s.Write(vals, 0, vals.Length);
        }

        private static int Block(BitWriter bw, float[] data, int[] q, int prevDc, Huffman dc, Huffman ac)
        {
            var tmp = new float[64];
            var coef = new int[64];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++)
                {
                    float sum = 0f;
                    for (int yy = 0; yy < 8; yy++) sum += Cos[u, yy] * data[yy * 8 + x];
                    tmp[u * 8 + x] = sum;
                }
            for (int u = 0; u < 8; u++)
                for (int v = 0; v < 8; v++)
                {
                    float sum = 0f;
                    for (int x = 0; x < 8; x++) sum += Cos[v, x] * tmp[u * 8 + x];
                    int n = u * 8 + v;
                    coef[n] = (int)MathF.Round(sum / q[n]);
                }

            int diff = coef[0] - prevDc;
            int cat = Category(diff);
            bw.Write(dc.Code[cat], dc.Length[cat]);
            if (cat > 0) bw.Write(diff < 0 ? diff - 1 : diff, cat);

            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int c = coef[ZigZag[k]];
                if (c == 0) { run++; continue; }
                while (run > 15) { bw.Write(ac.Code[0xF0], ac.Length[0xF0]); run -= 16; }
                int size = Category(c);
                int sym = (run << 4) | size;
                bw.Write(ac.Code[sym], ac.Length[sym]);
                bw.Write(c < 0 ? c - 1 : c, size);
                run = 0;
            }
            if (run > 0) bw.Write(ac.Code[0x00], ac.Length[0x00]);
            return coef[0];
        }

        private static int Category(int v)
        {
            v = Math.Abs(v);
            int n = 0;
            while (v > 0) { n++; v >>= 1; }
            return n;
        }
    }
}
