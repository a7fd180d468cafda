// Stands in for the engine's Texture2D: a plain stand-in, not the real thing (real pixel storage, nothing uploaded).
namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private static Texture2D s_White;

        public Texture2D(int width, int height)
        {
            Allocate(width, height);
        }

        /// <summary>
        /// The format and mipChain arguments are ignored and no mip levels are made, unlike Unity's
        /// Texture2D, which uses this format and builds a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    s_White.name = "UnityWhite";
                    for (int i = 0; i < s_White.m_Pixels.Length; i++)
                    {
                        s_White.m_Pixels[i] = new Color(1f, 1f, 1f, 1f);
                    }
                }
                return s_White;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
            {
                m_Pixels[y * m_Width + x] = color;
            }
        }

        public void SetPixels(Color[] colors)
        {
            int n = Mathf.Min(colors.Length, m_Pixels.Length);
            System.Array.Copy(colors, m_Pixels, n);
        }

        public Color32[] GetPixels32()
        {
            Color32[] result = new Color32[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = ToColor32(m_Pixels[i]);
            }
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            int n = Mathf.Min(colors.Length, m_Pixels.Length);
            for (int i = 0; i < n; i++)
            {
                m_Pixels[i] = ToColor(colors[i]);
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        // Pixels already live in memory, so there is nothing to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        // Copies the source rectangle of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture this copies nothing, unlike Unity, which then reads
            // from the screen; the recalculateMipMaps flag is also ignored.
            if (from == null)
            {
                return;
            }
            int sx = (int)source.x;
            int sy = (int)source.y;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x;
                    int fy = sy + y;
                    int tx = destX + x;
                    int ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height)
                    {
                        continue;
                    }
                    m_Pixels[ty * m_Width + tx] = from.PixelAt(fx, fy);
                }
            }
        }

        // Used by ImageConversion.LoadImage: takes the decoded image, bottom row first.
        public void LoadDecoded(int w, int h, Color32[] pixels)
        {
            Allocate(w, h);
            SetPixels32(pixels);
        }
    }
}
