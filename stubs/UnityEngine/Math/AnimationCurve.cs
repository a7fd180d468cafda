// Stand-in for UnityEngine.Keyframe and UnityEngine.AnimationCurve: plain stand-ins (not the real engine
// types). The curve keeps its keys and evaluates Hermite segments between them, clamped at both ends.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();
        private readonly List<bool> m_Auto = new List<bool>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys == null)
            {
                return;
            }
            foreach (Keyframe key in keys)
            {
                Insert(key, false);
            }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tangent = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, tangent),
                new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public int AddKey(float time, float value)
        {
            int index = Insert(new Keyframe(time, value), true);
            if (index < 0)
            {
                return -1;
            }
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (m_Auto[i])
                {
                    SmoothTangents(i);
                }
            }
            return index;
        }

        private int Insert(Keyframe key, bool auto)
        {
            int index = 0;
            while (index < m_Keys.Count && m_Keys[index].time < key.time)
            {
                index++;
            }
            if (index < m_Keys.Count && m_Keys[index].time == key.time)
            {
                return -1;
            }
            m_Keys.Insert(index, key);
            m_Auto.Insert(index, auto);
            return index;
        }

        // Auto tangents: flat at the ends and at local extremes, else the slope between the neighbours.
        private void SmoothTangents(int i)
        {
            Keyframe key = m_Keys[i];
            float tangent = 0f;
            if (i > 0 && i < m_Keys.Count - 1)
            {
                Keyframe prev = m_Keys[i - 1];
                Keyframe next = m_Keys[i + 1];
                bool extreme = (key.value >= prev.value && key.value >= next.value)
                    || (key.value <= prev.value && key.value <= next.value);
                if (!extreme)
                {
                    tangent = (next.value - prev.value) / (next.time - prev.time);
                }
            }
            key.inTangent = tangent;
            key.outTangent = tangent;
            m_Keys[i] = key;
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0f;
            }
            // Outside the key range the curve always holds its end values, since this stub has no
            // pre- or post-wrap modes, while Unity's curve can also be set to loop or ping-pong
            // there.
            if (count == 1 || time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            if (time >= m_Keys[count - 1].time)
            {
                return m_Keys[count - 1].value;
            }
            int i = 0;
            while (i < count - 2 && time >= m_Keys[i + 1].time)
            {
                i++;
            }
            Keyframe a = m_Keys[i];
            Keyframe b = m_Keys[i + 1];
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float dt = b.time - a.time;
            float s = (time - a.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }
}
