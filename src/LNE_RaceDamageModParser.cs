/*
 * Turns a comma-separated list of Type:Modifier pairs into the damage modifiers of a racial stats
 * effect. Each side of a pair is normalised and then looked up in an alias table holding English
 * and Spanish words. Malformed or unknown entries are logged as warnings and skipped, and the
 * remaining entries are still applied.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo;

internal static class LNE_RaceDamageModParser
{
    /// <summary>
    /// Keys must already be in Normalize's output form; the accented keys are reached only by
    /// uppercase accented input, because Normalize folds lowercase á, é, í, ó, ú and ñ before
    /// lowercasing, so "ESPÍRITU" arrives as "espíritu".
    /// </summary>
    private static readonly Dictionary<string, HitData.DamageType> DamageTypeAliases =
        new Dictionary<string, HitData.DamageType>
        {
            { "blunt", HitData.DamageType.Blunt },
            { "contundente", HitData.DamageType.Blunt },

            { "slash", HitData.DamageType.Slash },
            { "cortante", HitData.DamageType.Slash },

            { "pierce", HitData.DamageType.Pierce },
            { "perforante", HitData.DamageType.Pierce },

            { "fire", HitData.DamageType.Fire },
            { "fuego", HitData.DamageType.Fire },

            { "frost", HitData.DamageType.Frost },
            { "ice", HitData.DamageType.Frost },
            { "escarcha", HitData.DamageType.Frost },
            { "hielo", HitData.DamageType.Frost },

            { "lightning", HitData.DamageType.Lightning },
            { "rayo", HitData.DamageType.Lightning },

            { "poison", HitData.DamageType.Poison },
            { "veneno", HitData.DamageType.Poison },

            { "spirit", HitData.DamageType.Spirit },
            { "espiritu", HitData.DamageType.Spirit },
            { "espíritu", HitData.DamageType.Spirit }
        };

    /// <summary>
    /// Multi-word modifiers are stored joined, so "Very Resistant", "very_resistant" and
    /// "very-resistant" all normalise to "veryresistant".
    /// </summary>
    private static readonly Dictionary<string, HitData.DamageModifier> ModifierAliases =
        new Dictionary<string, HitData.DamageModifier>
        {
            // Resistencias normales.
            { "normal", HitData.DamageModifier.Normal },

            { "resistant", HitData.DamageModifier.Resistant },
            { "resistente", HitData.DamageModifier.Resistant },

            { "veryresistant", HitData.DamageModifier.VeryResistant },
            { "muyresistente", HitData.DamageModifier.VeryResistant },

            // Debilidades.
            { "weak", HitData.DamageModifier.Weak },
            { "debil", HitData.DamageModifier.Weak },
            { "débil", HitData.DamageModifier.Weak },

            { "veryweak", HitData.DamageModifier.VeryWeak },
            { "muydebil", HitData.DamageModifier.VeryWeak },
            { "muydébil", HitData.DamageModifier.VeryWeak },
    
            // Inmunidad e ignorar.
            { "immune", HitData.DamageModifier.Immune },
            { "inmune", HitData.DamageModifier.Immune },

            { "ignore", HitData.DamageModifier.Ignore },
            { "ignora", HitData.DamageModifier.Ignore }
        };

    public static void ApplyDamageMods(
        ObleToSE_Stats se,
        string rawMods)
    {
        if (se == null)
        {
            return;
        }

        // The list is replaced before the input is checked, so a blank rawMods clears any
        // modifiers set earlier, while a null se leaves everything untouched.
        se.m_mods = new List<HitData.DamageModPair>();

        if (string.IsNullOrWhiteSpace(rawMods))
        {
            return;
        }

        // Example: "Fuego : Débil, Ice:Very_Resistant" yields Fire/Weak and Frost/VeryResistant.
        // Duplicate types are not merged; each valid entry adds its own pair.
        string[] entries = rawMods.Split(',');

        foreach (string rawEntry in entries)
        {
            if (string.IsNullOrWhiteSpace(rawEntry))
            {
                continue;
            }

            string[] pair = rawEntry.Split(':');

            // Exactly one colon is required, so "Fire" and "Fire:Weak:x" are both rejected.
            if (pair.Length != 2)
            {
                UnityEngine.Debug.LogWarning(
                    "[LNE Race DamageMods] Formato inválido: "
                    + rawEntry
                    + ". Usa Tipo:Modificador, por ejemplo Fire:Weak");

                continue;
            }

            string rawDamageType = Normalize(pair[0]);
            string rawModifier = Normalize(pair[1]);

            if (!DamageTypeAliases.TryGetValue(
                rawDamageType,
                out HitData.DamageType damageType))
            {
                UnityEngine.Debug.LogWarning(
                    "[LNE Race DamageMods] Tipo de daño desconocido: "
                    + pair[0]);

                continue;
            }

            if (!ModifierAliases.TryGetValue(
                rawModifier,
                out HitData.DamageModifier modifier))
            {
                UnityEngine.Debug.LogWarning(
                    "[LNE Race DamageMods] Modificador desconocido: "
                    + pair[1]);

                continue;
            }

            // A pair is added only after both lookups succeed, so one bad half never leaves a
            // partial modifier.
            se.m_mods.Add(
                new HitData.DamageModPair
                {
                    m_type = damageType,
                    m_modifier = modifier
                });
        }
    }

    /// <summary>
    /// Blank input maps to "", which matches no alias, so an entry like " :Weak" is logged as an
    /// unknown damage type.
    /// </summary>
    private static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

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
}
