// Stand-in for Unity's ImageConversion, written from the game's callers: real PNG files (zlib from the framework)
// and real baseline JPEG files, from textures or raw 8-bit pixel arrays stored bottom row first, as Unity's are.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            var format = tex.graphicsFormat;
            return EncodeArrayToPNG(tex.RawBytes(), format, (uint)tex.width, (uint)tex.height, 0);
        }

        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            var rgba = ToRGBA(array, format, (int)width, (int)height, (int)rowBytes, out bool hasAlpha);
            return Png.Encode(rgba, (int)width, (int)height, hasAlpha);
        }

        public static byte[] EncodeArrayToJPG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            var rgba = ToRGBA(array, format, (int)width, (int)height, (int)rowBytes, out _);
            return Jpeg.Encode(rgba, (int)width, (int)height, quality);
        }

        // RGBA bytes, top row first, from raw data in the given format, bottom row first.
        private static byte[] ToRGBA(Array array, GraphicsFormat format, int width, int height, int rowBytes, out bool hasAlpha)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (width <= 0 || height <= 0) throw new ArgumentException("Width and height must be positive");
            byte[] src = array as byte[];
            if (src == null)
            {
                if (array is Color32[] px)
                {
                    src = new byte[px.Length * 4];
                    for (int i = 0; i < px.Length; i++) { src[4 * i] = px[i].r; src[4 * i + 1] = px[i].g; src[4 * i + 2] = px[i].b; src[4 * i + 3] = px[i].a; }
                }
                else
                {
                    src = new byte[Buffer.ByteLength(array)];
                    Buffer.BlockCopy(array, 0, src, 0, src.Length);
                }
            }
            int bpp = Texture.BytesPerPixel(format);
            bool bgra = Texture.IsBGRA(format);
            hasAlpha = bpp == 4;
            int stride = rowBytes > 0 ? rowBytes : width * bpp;
            if ((long)stride * (height - 1) + (long)width * bpp > src.Length) throw new ArgumentException("The array is too small for the image size and format");
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int row = (height - 1 - y) * stride;
                for (int x = 0; x < width; x++)
                {
                    int s = row + x * bpp, d = (y * width + x) * 4;
                    switch (bpp)
                    {
                        // Single-byte pixels become RGB with three equal channels, whereas Unity
                        // encodes single-channel red formats as a grayscale PNG.
                        case 1: rgba[d] = rgba[d + 1] = rgba[d + 2] = src[s]; rgba[d + 3] = 255; break;
                        case 2: rgba[d] = src[s]; rgba[d + 1] = src[s + 1]; rgba[d + 2] = 0; rgba[d + 3] = 255; break;
                        default:
                            rgba[d] = bgra ? src[s + 2] : src[s];
                            rgba[d + 1] = src[s + 1];
                            rgba[d + 2] = bgra ? src[s] : src[s + 2];
                            rgba[d + 3] = bpp == 4 ? src[s + 3] : (byte)255;
                            break;
                    }
                }
            }
            return rgba;
        }

        private static class Png
        {
            private static readonly uint[] s_Crc = MakeCrcTable();

            private static uint[] MakeCrcTable()
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                return t;
            }

            public static byte[] Encode(byte[] rgba, int width, int height, bool alpha)
            {
                int channels = alpha ? 4 : 3;
                var raw = new byte[(width * channels + 1) * height];
                for (int y = 0, o = 0; y < height; y++)
                {
                    raw[o++] = 0; // filter: none
                    for (int x = 0; x < width; x++)
                    {
                        int s = (y * width + x) * 4;
                        raw[o++] = rgba[s]; raw[o++] = rgba[s + 1]; raw[o++] = rgba[s + 2];
                        if (alpha) raw[o++] = rgba[s + 3];
                    }
                }
                byte[] compressed;
                using (var ms = new MemoryStream())
                {
                    using (var z = new ZLibStream(ms, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
                    compressed = ms.ToArray();
                }
                using var png = new MemoryStream();
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new byte[13];
                BigEndian(ihdr, 0, (uint)width);
                BigEndian(ihdr, 4, (uint)height);
                ihdr[8] = 8;
                ihdr[9] = (byte)(alpha ? 6 : 2);
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }

            private static void BigEndian(byte[] b, int at, uint v)
            {
                b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
            }

            private static void Chunk(Stream s, string type, byte[] data)
            {
                var head = new byte[8];
                BigEndian(head, 0, (uint)data.Length);
                for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
                s.Write(head, 0, 8);
                s.Write(data, 0, data.Length);
                uint c = 0xFFFFFFFFu;
                for (int i = 4; i < 8; i++) c = s_Crc[(c ^ head[i]) & 0xFF] ^ (c >> 8);
                foreach (byte b in data) c = s_Crc[(c ^ b) & 0xFF] ^ (c >> 8);
                var crc = new byte[4];
                BigEndian(crc, 0, c ^ 0xFFFFFFFFu);
                s.Write(crc, 0, 4);
            }
        }
    }
}
