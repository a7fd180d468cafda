// Stands in for the engine's MaterialPropertyBlock: a plain stand-in, not the real thing (a dictionary of overrides).
using System.Collections.Generic;

namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty
        {
            get { return m_Values.Count == 0; }
        }

        public void Clear()
        {
            m_Values.Clear();
        }

        public void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            if (other == null)
            {
                return;
            }
            foreach (KeyValuePair<int, object> pair in other.m_Values)
            {
                m_Values[pair.Key] = pair.Value;
            }
        }

        public bool HasColor(string name)
        {
            return m_Values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color;
        }

        public void SetColor(int nameID, Color value)
        {
            m_Values[nameID] = value;
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public Color GetColor(string name)
        {
            return m_Values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color c ? c : default(Color);
        }

        public void SetTexture(int nameID, Texture value)
        {
            m_Values[nameID] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public Texture GetTexture(int nameID)
        {
            return m_Values.TryGetValue(nameID, out object value) ? value as Texture : null;
        }

        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }
    }
}
