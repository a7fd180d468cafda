// Stands in for the engine's Material: a plain stand-in, not the real thing (keeps its properties, draws nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        // Values by property id: Color, float (SetInt stores a float, as the engine does) or Texture.
        private readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        // HasProperty answers whether this material holds the property, since the shader's own
        // property list is not knowable here. A material made from a shader starts with the common
        // properties _Color (white), _MainTex (none) and _EmissionColor (black), so callers that
        // test HasProperty before setting them keep working.
        public Material(Shader shader)
        {
            this.shader = shader;
            m_Properties[Shader.PropertyToID("_Color")] = new Color(1f, 1f, 1f, 1f);
            m_Properties[Shader.PropertyToID("_MainTex")] = null;
            m_Properties[Shader.PropertyToID("_EmissionColor")] = new Color(0f, 0f, 0f, 1f);
        }

        public Material(Material source)
        {
            if ((object)source == null)
            {
                throw new System.ArgumentNullException(nameof(source));
            }
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null || mat == this)
            {
                return;
            }
            m_Properties.Clear();
            foreach (KeyValuePair<int, object> pair in mat.m_Properties)
            {
                m_Properties[pair.Key] = pair.Value;
            }
            m_Keywords.Clear();
            m_Keywords.UnionWith(mat.m_Keywords);
        }

        public bool HasProperty(int nameID)
        {
            return m_Properties.ContainsKey(nameID);
        }

        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public void SetColor(string name, Color value)
        {
            m_Properties[Shader.PropertyToID(name)] = value;
        }

        public Color GetColor(string name)
        {
            return m_Properties.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color c ? c : default(Color);
        }

        public void SetTexture(int nameID, Texture value)
        {
            m_Properties[nameID] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public Texture GetTexture(int nameID)
        {
            return m_Properties.TryGetValue(nameID, out object value) ? value as Texture : null;
        }

        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }

        public void SetInt(string name, int value)
        {
            m_Properties[Shader.PropertyToID(name)] = (float)value;
        }

        public void EnableKeyword(string keyword)
        {
            m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            m_Keywords.Remove(keyword);
        }
    }
}
