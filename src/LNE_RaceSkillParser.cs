/*
 * Turns a comma-separated "Skill:Value" text into per-skill bonus factors stored in a stats
 * object's extraSkills map. ApplySkills first empties that map and then splits the text into
 * entries. It splits each entry on a colon, normalizes the name with Normalize and looks it up in
 * the SkillAliases table of English and Spanish names. Values parse with the invariant culture and
 * near-zero values are dropped. Malformed or unknown entries are logged as warnings and skipped
 * without stopping the rest, and repeated skills add up, so the map holds one summed factor per
 * skill type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// Stateless helper whose only shared data is the read-only alias table, built once when the
    /// class is first used.
    /// </summary>
    internal static class LNE_RaceSkillParser
    {
        /// <summary>
        /// Sobrescribe completamente extraSkills con lo que diga lne_skills.
        /// Esto evita que un cambio de clase deje habilidades antiguas heredadas.
        /// </summary>
        public static void ApplySkills(ObleToSE_Stats se, string rawSkills)
        {
            // A null stats object leaves everything untouched, including any existing extraSkills.
            if (se == null) return;

            // IMPORTANTE: si la clase no tiene lne_skills, se borran las skills anteriores.
            se.extraSkills.Clear();

            // Empty or whitespace text ends here with the map already cleared, so the result is no
            // bonuses at all.
            if (string.IsNullOrWhiteSpace(rawSkills))
                return;

            // Example: "Axes:5, axes:2.5,Sigilo : 0" yields three entries; the first two both map
            // to Axes and sum to 7.5, and the third parses to 0 and is dropped.
            string[] entries = rawSkills.Split(',');

            foreach (string entryRaw in entries)
            {
                // Empty pieces, such as the one after a trailing comma, are skipped without a
                // warning.
                if (string.IsNullOrWhiteSpace(entryRaw))
                    continue;

                string[] parts = entryRaw.Split(':');

                // Exactly one colon is required, so "Axes" or "Axes:5:1" is rejected with a
                // warning.
                if (parts.Length != 2)
                {
                    Debug.LogWarning($"[LNE Race Skills] Formato inválido: {entryRaw}. Usa Skill:Valor, por ejemplo Axes:5");
                    continue;
                }

                string skillName = Normalize(parts[0]);

                float factor;

                // The invariant culture makes "2.5" parse the same under any system locale, and
                // NumberStyles.Float also accepts a sign and an exponent, so "-1" and "1e1" are
                // valid.
                if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out factor))
                {
                    // The second attempt swaps commas for dots before parsing again; if that also
                    // fails, the entry is logged and skipped.
                    string invariantText = parts[1].Trim().Replace(',', '.');

                    if (!float.TryParse(invariantText, NumberStyles.Float, CultureInfo.InvariantCulture, out factor))
                    {
                        Debug.LogWarning($"[LNE Race Skills] Valor inválido: {entryRaw}");
                        continue;
                    }
                }

                // Values within 0.001 of zero are dropped before the name lookup, so such an entry
                // never adds a key and never warns about an unknown name. Negative values pass,
                // since only the magnitude is tested.
                if (Mathf.Abs(factor) < 0.001f)
                    continue;

                Skills.SkillType skillType;

                // The lookup uses the normalized name, so "Elemental Magic", "elemental_magic" and
                // "ELEMENTAL-MAGIC" all reach ElementalMagic, while the warning shows the name as
                // written.
                if (!SkillAliases.TryGetValue(skillName, out skillType))
                {
                    Debug.LogWarning($"[LNE Race Skills] Skill desconocida: {parts[0]}");
                    continue;
                }

                // Adding to an existing key lets the same skill appear more than once, under any
                // alias, with the factors summed.
                if (se.extraSkills.ContainsKey(skillType))
                    se.extraSkills[skillType] += factor;
                else
                    se.extraSkills.Add(skillType, factor);
            }
        }

        /// <summary>
        /// Makes names comparable to the alias keys by trimming, removing spaces, underscores and
        /// hyphens, mapping the listed accented letters to plain ones and lowercasing. Example: "
        /// Magia de Sangre " becomes "magiadesangre". Blank input returns an empty string, which is
        /// not a key in the table.
        /// </summary>
        private static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            return text
                .Trim()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "")
                .Replace("á", "a")
                .Replace("é", "e")
                .Replace("í", "i")
                .Replace("ó", "o")
                .Replace("ú", "u")
                .Replace("ñ", "n")
                .ToLowerInvariant();
        }

        /// <summary>
        /// Maps normalized names to skill types, and several aliases may point to the same type.
        /// The dictionary uses the default case-sensitive string comparer, so a key is reachable
        /// only if it has the form Normalize produces: lowercase, with no spaces, underscores,
        /// hyphens or the accented letters Normalize replaces.
        /// </summary>
        private static readonly Dictionary<string, Skills.SkillType> SkillAliases =
            new Dictionary<string, Skills.SkillType>
            {
                // Combat
                { "swords", Skills.SkillType.Swords },
                { "sword", Skills.SkillType.Swords },
                { "espadas", Skills.SkillType.Swords },
                { "espada", Skills.SkillType.Swords },

                { "clubs", Skills.SkillType.Clubs },
                { "club", Skills.SkillType.Clubs },
                { "mazas", Skills.SkillType.Clubs },
                { "maza", Skills.SkillType.Clubs },

                { "axes", Skills.SkillType.Axes },
                { "axe", Skills.SkillType.Axes },
                { "hachas", Skills.SkillType.Axes },
                { "hacha", Skills.SkillType.Axes },

                { "spears", Skills.SkillType.Spears },
                { "spear", Skills.SkillType.Spears },
                { "lanzas", Skills.SkillType.Spears },
                { "lanza", Skills.SkillType.Spears },

                { "polearms", Skills.SkillType.Polearms },
                { "polearm", Skills.SkillType.Polearms },
                { "atgeirs", Skills.SkillType.Polearms },
                { "atgeir", Skills.SkillType.Polearms },
                { "armaslargas", Skills.SkillType.Polearms },

                { "fists", Skills.SkillType.Unarmed },
                { "fist", Skills.SkillType.Unarmed },
                { "puños", Skills.SkillType.Unarmed },
                { "punos", Skills.SkillType.Unarmed },

                { "knives", Skills.SkillType.Knives },
                { "knife", Skills.SkillType.Knives },
                { "cuchillos", Skills.SkillType.Knives },
                { "cuchillo", Skills.SkillType.Knives },

                { "blocking", Skills.SkillType.Blocking },
                { "block", Skills.SkillType.Blocking },
                { "bloqueo", Skills.SkillType.Blocking },
                { "escudo", Skills.SkillType.Blocking },

                { "bows", Skills.SkillType.Bows },
                { "bow", Skills.SkillType.Bows },
                { "arcos", Skills.SkillType.Bows },
                { "arco", Skills.SkillType.Bows },

                { "crossbows", Skills.SkillType.Crossbows },
                { "crossbow", Skills.SkillType.Crossbows },
                { "ballestas", Skills.SkillType.Crossbows },
                { "ballesta", Skills.SkillType.Crossbows },

                { "elementalmagic", Skills.SkillType.ElementalMagic },
                { "elemental", Skills.SkillType.ElementalMagic },
                { "magiaelemental", Skills.SkillType.ElementalMagic },

                { "bloodmagic", Skills.SkillType.BloodMagic },
                { "blood", Skills.SkillType.BloodMagic },
                { "magiadesangre", Skills.SkillType.BloodMagic },

                // Movement
                { "sneak", Skills.SkillType.Sneak },
                { "stealth", Skills.SkillType.Sneak },
                { "sigilo", Skills.SkillType.Sneak },

                { "jump", Skills.SkillType.Jump },
                { "salto", Skills.SkillType.Jump },
                { "saltar", Skills.SkillType.Jump },

                { "run", Skills.SkillType.Run },
                { "running", Skills.SkillType.Run },
                { "correr", Skills.SkillType.Run },
                { "carrera", Skills.SkillType.Run },

                { "swim", Skills.SkillType.Swim },
                { "swimming", Skills.SkillType.Swim },
                { "nado", Skills.SkillType.Swim },
                { "nadar", Skills.SkillType.Swim },

                // Gathering / utility
                { "fishing", Skills.SkillType.Fishing },
                { "pesca", Skills.SkillType.Fishing },
                { "pescar", Skills.SkillType.Fishing },

                { "pickaxes", Skills.SkillType.Pickaxes },
                { "pickaxe", Skills.SkillType.Pickaxes },
                { "picos", Skills.SkillType.Pickaxes },
                { "pico", Skills.SkillType.Pickaxes },
                { "mining", Skills.SkillType.Pickaxes },
                { "mineria", Skills.SkillType.Pickaxes },

                { "woodcutting", Skills.SkillType.WoodCutting },
                { "woodcut", Skills.SkillType.WoodCutting },
                { "tala", Skills.SkillType.WoodCutting },
                { "talado", Skills.SkillType.WoodCutting },

                { "cooking", Skills.SkillType.Cooking },
                { "cocina", Skills.SkillType.Cooking },
                { "cocinar", Skills.SkillType.Cooking },

                { "farming", Skills.SkillType.Farming },
                { "farm", Skills.SkillType.Farming },
                { "agricultura", Skills.SkillType.Farming },
                { "cultivo", Skills.SkillType.Farming },

                { "crafting", Skills.SkillType.Crafting },
                { "craft", Skills.SkillType.Crafting },
                { "artesania", Skills.SkillType.Crafting },
                { "crafteo", Skills.SkillType.Crafting },

                // Extra Valheim skills
                { "dodge", Skills.SkillType.Dodge },
                { "esquiva", Skills.SkillType.Dodge },
                { "esquivar", Skills.SkillType.Dodge },

                { "ride", Skills.SkillType.Ride },
                { "riding", Skills.SkillType.Ride },
                { "monta", Skills.SkillType.Ride },
                { "montar", Skills.SkillType.Ride }
            };
    }
}
