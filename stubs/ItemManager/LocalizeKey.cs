// Stand-in for ItemManager's LocalizeKey (a name or description token with its texts per language); a small replacement written from the plug-in's callers, not the real library.
using System;
using System.Collections.Generic;

namespace ItemManager
{
    public class LocalizeKey
    {
        // key (without '$') -> language -> text; re-applied to the game's Localization when the game wakes.
        private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();

        private readonly Func<string> _getToken;
        private readonly Action<string> _setToken;
        private readonly string _fallbackKey;

        // The token is read when a text is added, so a token the caller sets on the prefab first is the one used.
        public LocalizeKey(Func<string> getToken, Action<string> setToken, string fallbackKey)
        {
            _getToken = getToken;
            _setToken = setToken;
            _fallbackKey = fallbackKey;
        }

        public string Key
        {
            get
            {
                string token = _getToken();
                if (!string.IsNullOrEmpty(token) && token.StartsWith("$", StringComparison.Ordinal))
                {
                    return token.Substring(1);
                }
                _setToken("$" + _fallbackKey);
                return _fallbackKey;
            }
        }

        public LocalizeKey English(string text) => Add("English", text);

        public LocalizeKey Spanish(string text) => Add("Spanish", text);

        public LocalizeKey German(string text) => Add("German", text);

        public LocalizeKey French(string text) => Add("French", text);

        private LocalizeKey Add(string language, string text)
        {
            string key = Key;
            if (!Texts.TryGetValue(key, out Dictionary<string, string> byLanguage))
            {
                byLanguage = new Dictionary<string, string>();
                Texts[key] = byLanguage;
            }
            byLanguage[language] = text;
            Apply(key, byLanguage);
            return this;
        }

        // Puts every known text into the game's Localization for its selected language (English when missing).
        public static void ApplyAll()
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> entry in Texts)
            {
                Apply(entry.Key, entry.Value);
            }
        }

        private static void Apply(string key, Dictionary<string, string> byLanguage)
        {
            Localization localization = Localization.instance;
            if (localization == null)
            {
                return;
            }
            string language = localization.GetSelectedLanguage() ?? "English";
            if (byLanguage.TryGetValue(language, out string text) || byLanguage.TryGetValue("English", out text))
            {
                localization.AddWord(key, text);
            }
        }
    }
}
