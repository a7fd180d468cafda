// Stands in for the engine's ImageConversion: a plain stand-in, not the real thing (decodes 8-bit non-interlaced PNG only).
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // Decodes a PNG into tex, resizing it to the image; false (tex untouched) for bytes that aren't a PNG it can read.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null)
            {
                return false;
            }
            Color32[] pixels;
            int w;
            int h;
            try
            {
                // Only PNG reaches a texture here, and JPG data returns false, while Unity's
                // LoadImage decodes JPG as well.
                if (!DecodePng(data, out w, out h, out pixels))
                {
                    return false;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
            // markNonReadable is ignored here; in Unity, true frees the texture's pixel copy in
            // memory after upload, so scripts can no longer read it.
            tex.LoadDecoded(w, h, pixels);
            return true;
        }

        private static readonly byte[] s_Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        private static int ReadInt(byte[] d, int at)
        {
            return (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
        }

        private static bool DecodePng(byte[] d, out int width, out int height, out Color32[] pixels)
        {
            width = 0;
            height = 0;
            pixels = null;
            if (d.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (d[i] != s_Signature[i])
                {
                    return false;
                }
            }
            int bitDepth = 0, colorType = -1, interlace = 0;
            byte[] palette = null;
            byte[] paletteAlpha = null;
            MemoryStream idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= d.Length)
            {
                int length = ReadInt(d, pos);
                string type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length > d.Length)
                {
                    return false;
                }
                if (type == "IHDR")
                {
                    width = ReadInt(d, body);
                    height = ReadInt(d, body + 4);
                    bitDepth = d[body + 8];
                    colorType = d[body + 9];
                    interlace = d[body + 12];
                }
                else if (type == "PLTE")
                {
                    palette = new byte[length];
                    System.Array.Copy(d, body, palette, 0, length);
                }
                else if (type == "tRNS")
                {
                    paletteAlpha = new byte[length];
                    System.Array.Copy(d, body, paletteAlpha, 0, length);
                }
                else if (type == "IDAT")
                {
                    idat.Write(d, body, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = body + length + 4;
            }
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            if (bitDepth != 8 || interlace != 0 || width <= 0 || height <= 0 || idat.Length < 2 || (colorType == 3 && palette == null))
            {
                return false;
            }
            int stride = width * channels;
            byte[] raw = new byte[(stride + 1) * height];
            // Skip the 2-byte zlib header; the rest is a raw deflate stream.
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = inflate.Read(raw, read, raw.Length - read);
                    if (n <= 0)
                    {
                        return false;
                    }
                    read += n;
                }
            }
            byte[] prev = new byte[stride];
            byte[] line = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                System.Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                Unfilter(filter, line, prev, channels);
                // PNG rows run top to bottom; the texture's rows run bottom to top.
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int i = x * channels;
                    Color32 c;
                    switch (colorType)
                    {
                        case 0: c = new Color32(line[i], line[i], line[i], 255); break;
                        case 2: c = new Color32(line[i], line[i + 1], line[i + 2], 255); break;
                        case 3:
                            int p = line[i] * 3;
                            if (p + 2 >= palette.Length)
                            {
                                return false;
                            }
                            byte a = paletteAlpha != null && line[i] < paletteAlpha.Length ? paletteAlpha[line[i]] : (byte)255;
                            c = new Color32(palette[p], palette[p + 1], palette[p + 2], a);
                            break;
                        case 4: c = new Color32(line[i], line[i], line[i], line[i + 1]); break;
                        default: c = new Color32(line[i], line[i + 1], line[i + 2], line[i + 3]); break;
                    }
                    pixels[row + x] = c;
                }
                byte[] swap = prev;
                prev = line;
                line = swap;
            }
            return true;
        }

        private static void Unfilter(int filter, byte[] line, byte[] prev, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0;
                int up = prev[i];
                int upLeft = i >= bpp ? prev[i - bpp] : 0;
                int add;
                switch (filter)
                {
                    case 1: add = left; break;
                    case 2: add = up; break;
                    case 3: add = (left + up) / 2; break;
                    case 4: add = Paeth(left, up, upLeft); break;
                    default: add = 0; break;
                }
                line[i] = (byte)(line[i] + add);
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = System.Math.Abs(p - a);
            int pb = System.Math.Abs(p - b);
            int pc = System.Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }
    }
}
