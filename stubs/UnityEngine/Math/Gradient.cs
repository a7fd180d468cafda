// Stand-in for UnityEngine.Gradient, GradientColorKey and GradientAlphaKey: plain stand-ins (not the real
// engine types). The gradient keeps its keys and blends linearly between them.
using System;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys =
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f),
        };

        private GradientAlphaKey[] m_AlphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f),
        };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_ColorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(m_AlphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float time)
        {
            Color color = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                if (time <= m_ColorKeys[0].time)
                {
                    color = m_ColorKeys[0].color;
                }
                else if (time >= m_ColorKeys[n - 1].time)
                {
                    color = m_ColorKeys[n - 1].color;
                }
                else
                {
                    int i = 0;
                    while (time > m_ColorKeys[i + 1].time)
                    {
                        i++;
                    }
                    GradientColorKey a = m_ColorKeys[i];
                    GradientColorKey b = m_ColorKeys[i + 1];
                    float span = b.time - a.time;
                    color = Color.Lerp(a.color, b.color, span > 0f ? (time - a.time) / span : 0f);
                }
            }
            float alpha = 1f;
            int m = m_AlphaKeys.Length;
            if (m > 0)
            {
                if (time <= m_AlphaKeys[0].time)
                {
                    alpha = m_AlphaKeys[0].alpha;
                }
                else if (time >= m_AlphaKeys[m - 1].time)
                {
                    alpha = m_AlphaKeys[m - 1].alpha;
                }
                else
                {
                    int i = 0;
                    while (time > m_AlphaKeys[i + 1].time)
                    {
                        i++;
                    }
                    GradientAlphaKey a = m_AlphaKeys[i];
                    GradientAlphaKey b = m_AlphaKeys[i + 1];
                    float span = b.time - a.time;
                    alpha = Mathf.Lerp(a.alpha, b.alpha, span > 0f ? (time - a.time) / span : 0f);
                }
            }
            color.a = alpha;
            return color;
        }
    }
}
