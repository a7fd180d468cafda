// Stands in for the game's Localization (plain stand-in, not the real thing): replaces $tokens with the words of the selected language.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
            }
            return s_instance;
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    /// <summary>
    /// Switching language here only empties the word table, so words must be added again; the game
    /// loads the new language's words instead.
    /// </summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return s_token.Replace(text, match =>
        {
            string key = match.Value.Substring(1);
            return m_translations.TryGetValue(key, out string word) ? word : "[" + key + "]";
        });
    }
}
