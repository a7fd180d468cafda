// Stand-in for UnityEngine.PlayerPrefs (plain stand-in, not the real engine): a key/value store kept in memory for the whole run.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        public static void SetFloat(string key, float value)
        {
            s_values[key] = value;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            s_values[key] = value;
        }

        public static int GetInt(string key, int defaultValue)
        {
            return s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static void DeleteKey(string key)
        {
            s_values.Remove(key);
        }

        // The store lives in memory for the process, so it is always saved.
        public static void Save()
        {
        }
    }
}
