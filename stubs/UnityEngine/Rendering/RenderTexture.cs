// Stands in for the engine's RenderTexture: a plain stand-in, not the real thing (a pixel buffer that blits fill).
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private bool m_Created;

        public static RenderTexture active { get; set; }

        private readonly int m_Depth;
        private readonly RenderTextureFormat m_Format;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            m_Depth = depth;
            m_Format = format;
        }

        // A released texture of the same size and format is handed out again, as the engine's pool does.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The readWrite argument is ignored here, while Unity's pool also matches on the sRGB
            // setting.
            for (int i = 0; i < s_Pool.Count; i++)
            {
                RenderTexture pooled = s_Pool[i];
                if (pooled.width == width && pooled.height == height && pooled.m_Depth == depthBuffer && pooled.m_Format == format)
                {
                    s_Pool.RemoveAt(i);
                    return pooled;
                }
            }
            RenderTexture created = new RenderTexture(width, height, depthBuffer, format);
            created.Create();
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_Pool.Contains(temp))
            {
                // The texture is kept until it is reused, while Unity frees temporaries left
                // unused for a few frames.
                s_Pool.Add(temp);
            }
        }

        public bool Create()
        {
            m_Created = true;
            return true;
        }

        public bool IsCreated()
        {
            return m_Created;
        }

        public void Release()
        {
            // Only the flag is cleared and the pixels stay, while Unity frees the texture's
            // memory.
            m_Created = false;
        }

        public Color PixelAt(int x, int y)
        {
            return m_Pixels[y * m_Width + x];
        }

        public void BlitFrom(Texture source)
        {
            m_Created = true;
            CopyScaledFrom(source);
        }

        public void Fill(Color color)
        {
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                m_Pixels[i] = color;
            }
        }
    }
}
