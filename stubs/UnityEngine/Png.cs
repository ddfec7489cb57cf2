// Stand-in for the Unity engine (UnityEngine): the PNG encoder/decoder behind Texture2D.EncodeToPNG and PNG resources
// (8-bit greyscale, RGB, RGBA and palette images, not interlaced).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Encode turns bottom-up texture rows into a top-down, 8-bit RGB or RGBA PNG with filter 0 on
    /// every row, a hand-built zlib wrapper (header, deflate data, Adler-32) and CRC-checked IHDR,
    /// IDAT and IEND chunks. TryDecode collects IHDR, PLTE, tRNS and IDAT data, inflates it after
    /// the 2-byte zlib header, undoes the row filters, expands each colour type to Color32 and
    /// flips rows back to bottom-up. It accepts only 8-bit, non-interlaced PNG, while Unity's
    /// LoadImage also reads JPG.
    /// </summary>
    internal static class Png
    {
        static readonly uint[] crcTable = MakeCrcTable();
        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in type) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (var b in data) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            BigEndian(s, (uint)data.Length); s.Write(t, 0, 4); s.Write(data, 0, data.Length); BigEndian(s, Crc(t, data));
        }

        /// <summary>Texture rows run bottom-up (Unity), PNG rows top-down.</summary>
        internal static byte[] Encode(int width, int height, Color32[] pixels, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            var raw = new byte[(width * channels + 1) * height];
            int o = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[y * width + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; if (alpha) raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0; foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            BigEndian(z, (b << 16) | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream(); BigEndian(header, (uint)width); BigEndian(header, (uint)height);
            header.WriteByte(8); header.WriteByte((byte)(alpha ? 6 : 2)); header.WriteByte(0); header.WriteByte(0); header.WriteByte(0);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static uint ReadBig(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);

        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data == null || data.Length < 33 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int depth = 0, colourType = 0, interlace = 0; byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            for (int i = 8; i + 8 <= data.Length;)
            {
                int length = (int)ReadBig(data, i); string type = System.Text.Encoding.ASCII.GetString(data, i + 4, 4); int start = i + 8;
                if (start + length > data.Length) return false;
                if (type == "IHDR") { width = (int)ReadBig(data, start); height = (int)ReadBig(data, start + 4); depth = data[start + 8]; colourType = data[start + 9]; interlace = data[start + 12]; }
                else if (type == "PLTE") { palette = new byte[length]; Array.Copy(data, start, palette, 0, length); }
                else if (type == "tRNS") { paletteAlpha = new byte[length]; Array.Copy(data, start, paletteAlpha, 0, length); }
                else if (type == "IDAT") idat.Write(data, start, length);
                else if (type == "IEND") break;
                i = start + length + 4;
            }
            if (depth != 8 || interlace != 0 || width <= 0 || height <= 0) return false;
            int channels = colourType == 0 ? 1 : colourType == 2 ? 3 : colourType == 3 ? 1 : colourType == 4 ? 2 : colourType == 6 ? 4 : 0;
            if (channels == 0) return false;
            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            var compressed = idat.ToArray();
            using (var inflate = new DeflateStream(new MemoryStream(compressed, 2, compressed.Length - 2), CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = inflate.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }
            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int v = raw[y * (stride + 1) + 1 + x];
                    int left = x >= channels ? rows[y * stride + x - channels] : 0;
                    int up = y > 0 ? rows[(y - 1) * stride + x] : 0;
                    int upLeft = x >= channels && y > 0 ? rows[(y - 1) * stride + x - channels] : 0;
                    switch (filter)
                    {
                        case 1: v += left; break;
                        case 2: v += up; break;
                        case 3: v += (left + up) / 2; break;
                        case 4: int p = left + up - upLeft, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft); v += pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft; break;
                    }
                    rows[y * stride + x] = (byte)v;
                }
            }
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = y * stride + x * channels; Color32 c;
                    switch (colourType)
                    {
                        case 0: c = new Color32(rows[s], rows[s], rows[s], 255); break;
                        case 2: c = new Color32(rows[s], rows[s + 1], rows[s + 2], 255); break;
                        case 3: int k = rows[s]; c = palette != null && k * 3 + 2 < palette.Length ? new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], paletteAlpha != null && k < paletteAlpha.Length ? paletteAlpha[k] : (byte)255) : new Color32(0, 0, 0, 255); break;
                        case 4: c = new Color32(rows[s], rows[s], rows[s], rows[s + 1]); break;
                        default: c = new Color32(rows[s], rows[s + 1], rows[s + 2], rows[s + 3]); break;
                    }
                    pixels[(height - 1 - y) * width + x] = c;
                }
            return true;
        }
    }
}
