// Stand-in for BepInEx's TomlTypeConverter (turns setting values to and from their .cfg text); a plain stand-in, not the real loader.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This accepts fewer types than BepInEx's converter, which also handles types such as
        /// long, Color and vectors and lets plug-ins add their own converters.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(double)
            || type.IsEnum || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(bool))
            {
                return ((bool)value).ToString().ToLowerInvariant();
            }
            if (valueType == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(double))
            {
                return ((double)value).ToString(CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (valueType.IsEnum || valueType == typeof(KeyboardShortcut))
            {
                return value.ToString();
            }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value.Trim());
            }
            if (valueType == typeof(float))
            {
                return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(double))
            {
                return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(int))
            {
                return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value.Trim(), true);
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string text)
        {
            var result = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}
