// Stands in for the engine's Shader: a plain stand-in, not the real thing (a named handle plus global values).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, Color> s_GlobalColors = new Dictionary<int, Color>();
        private static readonly Dictionary<int, Vector4> s_GlobalVectors = new Dictionary<int, Vector4>();

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Any non-null name gives a Shader here, cached per name, while Unity's Shader.Find
            // returns null when no such shader exists.
            if (!s_Found.TryGetValue(name, out Shader shader))
            {
                shader = new Shader();
                shader.name = name;
                s_Found[name] = shader;
            }
            return shader;
        }

        // FNV-1a hash of the name: the same name always gives the same id.
        public static int PropertyToID(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return (int)hash;
            }
        }

        public static void SetGlobalColor(int nameID, Color value)
        {
            s_GlobalColors[nameID] = value;
        }

        public static Color GetGlobalColor(int nameID)
        {
            return s_GlobalColors.TryGetValue(nameID, out Color value) ? value : default(Color);
        }

        public static void SetGlobalVector(int nameID, Vector4 value)
        {
            s_GlobalVectors[nameID] = value;
        }

        public static Vector4 GetGlobalVector(int nameID)
        {
            return s_GlobalVectors.TryGetValue(nameID, out Vector4 value) ? value : default(Vector4);
        }
    }
}
