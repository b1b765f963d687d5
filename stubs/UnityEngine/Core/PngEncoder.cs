// Stand-in for the PNG writer behind Unity's Texture2D.EncodeToPNG (part of the UnityEngine stand-in, see README).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>Writes 8-bit RGB or RGBA PNG files (no filtering, zlib-compressed IDAT).</summary>
    internal static class PngEncoder
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>
        /// Encodes width x height pixels given bottom row first (Unity's order); the PNG stores the
        /// top row first. withAlpha picks RGBA (colour type 6) over RGB (colour type 2).
        /// </summary>
        public static byte[] Encode(Color32[] pixels, int width, int height, bool withAlpha)
        {
            if (pixels == null) throw new ArgumentNullException(nameof(pixels));
            if (width <= 0 || height <= 0) throw new ArgumentException("PNG size must be positive.");
            if (pixels.Length < width * height) throw new ArgumentException("Not enough pixels for the PNG size.");

            int channels = withAlpha ? 4 : 3;
            int stride = width * channels + 1;
            byte[] raw = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                int src = (height - 1 - row) * width;
                int dst = row * stride;
                raw[dst++] = 0; // filter type: None
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[src + x];
                    raw[dst++] = c.r; raw[dst++] = c.g; raw[dst++] = c.b;
                    if (withAlpha) raw[dst++] = c.a;
                }
            }

            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                    z.Write(raw, 0, raw.Length);
                idat = ms.ToArray();
            }

            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)width);
            WriteBE(ihdr, 4, (uint)height);
            ihdr[8] = 8;                              // bit depth
            ihdr[9] = (byte)(withAlpha ? 6 : 2);      // colour type
            ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0; // compression, filter, interlace

            using var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", idat);
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var header = new byte[8];
            WriteBE(header, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) header[4 + i] = (byte)type[i];
            s.Write(header, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = UpdateCrc(0xFFFFFFFFu, header, 4, 4);
            crc = UpdateCrc(crc, data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        static uint UpdateCrc(uint crc, byte[] buf, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++) crc = CrcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
