// Stand-in for UnityEngine.Rect: a plain stand-in (not the real engine type) that computes for real.
namespace UnityEngine
{
    /// <summary>
    /// Stores the minimum corner plus width and height, with xMax and yMax derived as sums; unlike
    /// Unity, xMin and yMin are read-only here.
    /// </summary>
    public struct Rect
    {
        private float m_XMin;
        private float m_YMin;
        private float m_Width;
        private float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        public float x
        {
            get { return m_XMin; }
            set { m_XMin = value; }
        }

        public float y
        {
            get { return m_YMin; }
            set { m_YMin = value; }
        }

        public float width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        public Vector2 size => new Vector2(m_Width, m_Height);

        public float xMin => m_XMin;

        public float yMin => m_YMin;

        public float xMax => m_XMin + m_Width;

        public float yMax => m_YMin + m_Height;
    }
}
