// Stand-in for UnityEngine.Resources (plain stand-in, not the real engine): answers from the registry of live objects.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.LiveObjects<T>().ToArray();
        }

        // Built-in resources always exist in the engine: the first request creates an empty one under that name, later ones get the same object.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (s_builtin.TryGetValue(key, out Object existing) && existing is T found && found) return found;
            var created = (T)Activator.CreateInstance(typeof(T), true);
            created.name = Path.GetFileNameWithoutExtension(path);
            created.hideFlags = HideFlags.HideAndDontSave;
            s_builtin[key] = created;
            return created;
        }
    }
}
