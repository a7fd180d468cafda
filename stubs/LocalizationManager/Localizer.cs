// Stand-in for LocalizationManager's Localizer (loads a plug-in's embedded translations into the game's Localization); a small replacement written from the plug-in's callers, not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LocalizationManager
{
    public static class Localizer
    {
        private static readonly List<Assembly> Plugins = new List<Assembly>();

        // Reads the calling plug-in's resources "*.translations.<Language>.yml|json" (English first, then the
        // selected language over it) and adds each key to the game's Localization.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            if (!Plugins.Contains(plugin))
            {
                Plugins.Add(plugin);
            }
            if (Plugins.Count == 1)
            {
                // Re-applied when the game's language changes.
                MethodInfo setLanguage = typeof(Localization).GetMethod("SetLanguage");
                if (setLanguage != null)
                {
                    ItemManager.PrefabManager.PatchPostfix("LocalizationManager-standin", setLanguage, typeof(Localizer).GetMethod(nameof(Reload)), 400);
                }
            }
            LoadFrom(plugin);
        }

        public static void Reload()
        {
            foreach (Assembly plugin in Plugins)
            {
                LoadFrom(plugin);
            }
        }

        private static void LoadFrom(Assembly plugin)
        {
            Localization localization = Localization.instance;
            if (localization == null)
            {
                return;
            }
            // The stub reads only the plug-in's embedded resources, unlike LocalizationManager,
            // which also picks up translation files placed next to the plug-in on disk.
            string language = localization.GetSelectedLanguage() ?? "English";
            var words = new Dictionary<string, string>();
            foreach (string lang in language == "English" ? new[] { "English" } : new[] { "English", language })
            {
                foreach (string resource in plugin.GetManifestResourceNames())
                {
                    bool yaml = resource.EndsWith(".translations." + lang + ".yml", StringComparison.Ordinal);
                    bool json = resource.EndsWith(".translations." + lang + ".json", StringComparison.Ordinal);
                    if (!yaml && !json)
                    {
                        continue;
                    }
                    using (var reader = new StreamReader(plugin.GetManifestResourceStream(resource)))
                    {
                        Parse(reader.ReadToEnd(), json, words);
                    }
                }
            }
            foreach (KeyValuePair<string, string> word in words)
            {
                localization.AddWord(word.Key, word.Value);
            }
        }

        // A flat map: JSON "key": "value" pairs, or YAML key: value lines.
        private static void Parse(string text, bool json, Dictionary<string, string> words)
        {
            if (json)
            {
                foreach (Match match in Regex.Matches(text, "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                {
                    words[Regex.Unescape(match.Groups[1].Value)] = Regex.Unescape(match.Groups[2].Value);
                }
                return;
            }
            // Only flat key: value lines are read here, with quotes trimmed and no nesting or
            // multi-line values, unlike LocalizationManager, which reads these files with a YAML
            // parser.
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                int split = line.IndexOf(':');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || split <= 0)
                {
                    continue;
                }
                words[line.Substring(0, split).Trim().Trim('"', '\'')] = line.Substring(split + 1).Trim().Trim('"', '\'');
            }
        }
    }
}
