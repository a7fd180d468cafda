// Stands in for the engine's Texture base class: a plain stand-in, not the real thing (keeps real pixels in memory).
namespace UnityEngine
{
    public class Texture : Object
    {
        // Pixels row by row from the bottom row up, as the engine orders them.
        protected Color[] m_Pixels = new Color[0];
        protected int m_Width;
        protected int m_Height;

        public int width
        {
            get { return m_Width; }
        }

        public int height
        {
            get { return m_Height; }
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        protected void Allocate(int w, int h)
        {
            m_Width = Mathf.Max(0, w);
            m_Height = Mathf.Max(0, h);
            m_Pixels = new Color[m_Width * m_Height];
        }

        // Nearest pixel at normalised coordinates (u, v), clamped to the edges.
        protected Color SampleNearest(float u, float v)
        {
            if (m_Width == 0 || m_Height == 0)
            {
                return default(Color);
            }
            int x = Mathf.Clamp((int)(u * m_Width), 0, m_Width - 1);
            int y = Mathf.Clamp((int)(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        // Copies source into this texture, scaled to this texture's size (what a blit does).
        protected void CopyScaledFrom(Texture source)
        {
            for (int y = 0; y < m_Height; y++)
            {
                for (int x = 0; x < m_Width; x++)
                {
                    m_Pixels[y * m_Width + x] = source.SampleNearest((x + 0.5f) / m_Width, (y + 0.5f) / m_Height);
                }
            }
        }

        protected static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        protected static Color ToColor(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        private static byte ToByte(float f)
        {
            return (byte)Mathf.Round(Mathf.Clamp01(f) * 255f);
        }
    }
}
