/*
 * Picks UI text for the game's selected language. Callers pass a Spanish and an English string:
 * Spanish is used directly, and English goes through French or German lookup tables. Those tables
 * are loaded lazily from embedded JSON resources on first use. Any text without an entry is
 * returned unchanged, in English.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System;
using System.Globalization;
using YamlDotNet.Serialization;

namespace ObleTo
{
    internal static class LNE_Localization
    {
        /// <summary>
        /// Falls back to "English" while the game's Localization instance does not exist yet.
        /// </summary>
        internal static string Language => Localization.instance?.GetSelectedLanguage() ?? "English";
        internal static bool IsSpanish => IsLanguage(Language, "Spanish", "es");
        internal static bool IsFrench => IsLanguage(Language, "French", "fr") || string.Equals(Language, "Français", StringComparison.OrdinalIgnoreCase);
        internal static bool IsGerman => IsLanguage(Language, "German", "de") || string.Equals(Language, "Deutsch", StringComparison.OrdinalIgnoreCase);

        internal static bool IsLanguage(string language, string name, string code)
        {
            // Matches only whole names or codes, or prefixed forms: for example "es-MX" and
            // "Spanish_Latam" both count as Spanish, but "Espanol" does not.
            return !string.IsNullOrWhiteSpace(language) && (language.Equals(name, StringComparison.OrdinalIgnoreCase) || language.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase) || language.Equals(code, StringComparison.OrdinalIgnoreCase) || language.StartsWith(code + "_", StringComparison.OrdinalIgnoreCase) || language.StartsWith(code + "-", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Spanish is chosen only when the Spanish text is non-blank. Otherwise the English text is
        /// used, or the Spanish text if English is blank, and it then passes through French or
        /// German translation.
        /// </summary>
        internal static string Select(string spanish, string english) => IsSpanish && !string.IsNullOrWhiteSpace(spanish) ? spanish : English(!string.IsNullOrWhiteSpace(english) ? english : spanish);
        internal static string English(string text) => IsFrench ? French(text) : IsGerman ? German(text) : text;
        /// <summary>
        /// The format string is translated before the arguments are inserted, so the dictionary
        /// keys must contain the placeholders, such as {0}, exactly as written.
        /// </summary>
        internal static string Format(System.FormattableString text) => string.Format(CultureInfo.CurrentCulture, English(text.Format), text.GetArguments());
        // Missing translations remain English.
        private static readonly System.Lazy<Dictionary<string, string>> GermanTexts = new System.Lazy<Dictionary<string, string>>(LoadGerman);
        private static readonly System.Lazy<Dictionary<string, string>> FrenchTexts = new System.Lazy<Dictionary<string, string>>(() => LoadTexts("French"));
        internal static string German(string text) => text == null ? "" : GermanTexts.Value.TryGetValue(text, out string translated) ? translated : text;
        internal static string French(string text) => text == null ? "" : FrenchTexts.Value.TryGetValue(text, out string translated) ? translated : text;
        private static Dictionary<string, string> LoadGerman() => LoadTexts("German");
        /// <summary>
        /// Throws when the resource is missing. Because it runs inside Lazy in its default mode,
        /// that exception is cached and rethrown on every later French or German lookup.
        /// </summary>
        private static Dictionary<string, string> LoadTexts(string language)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream("ObleTo.translations." + language + "Text.json"))
            {
                if (stream == null) throw new System.InvalidOperationException("Missing embedded " + language + " UI translations.");
                using (StreamReader reader = new StreamReader(stream))
                {
                    IDeserializer deserializer = new DeserializerBuilder().Build();
                    // The YAML deserializer reads the flat JSON object as a mapping from string
                    // keys to string values.
                    return deserializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                }
            }
        }
    }
}
