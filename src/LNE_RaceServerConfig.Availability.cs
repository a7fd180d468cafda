/*
 * Maps normalized prefab names to server-synced on/off settings so a race can be checked by the
 * name of its prefab or a spawned clone. BindRaceEnabled registers one setting shared by several
 * prefab names, and IsRaceEnabled reads it later, treating names that were never bound as enabled.
 */
using System;
using BepInEx.Configuration;
using ObleTo.Systems;

namespace ObleTo {
    internal static partial class LNE_RaceServerConfig {
        /// <summary>True unless the race's availability option has been switched off on the server.</summary>
        public static bool IsRaceEnabled(string prefabName) {
            string key = NormalizePrefabName(prefabName);
            // Null or blank names normalize to "" and are reported as disabled.
            if (string.IsNullOrWhiteSpace(key)) return false;
            ConfigEntry<bool> entry;
            // A stored null entry falls through to the enabled default, the same as an unknown
            // name.
            if (RaceEnabledByPrefab.TryGetValue(key, out entry) && entry != null) return entry.Value;
            return true;
        }

        private static void BindRaceEnabled(ObleToPlugin plugin, string configName, bool defaultValue, params string[] prefabNames) {
            if (plugin == null || prefabNames == null || prefabNames.Length == 0) return;
            string raceDescription = "If false, this race is disabled on the server. Disabled races will not appear in the mirror and cannot be chosen by players.";
            // Only the first prefab name decides which description the shared entry gets.
            if (Systems.LNE_CreatorLineages.IsCosmetic(prefabNames[0]))
                raceDescription = "Enable this cosmetic lineage. Creator lineages appear only at character creation; Eternal Admin is available through the eternaladmin command to world admins/hosts only. False hides the creation option and suspends use by existing characters without deleting their saved lineage. The prefab must be present in the asset bundle. / Activa este linaje cosmético. Los linajes iniciales solo aparecen al crear personaje; Eternal Admin requiere el comando eternaladmin y ser administrador/anfitrión. False oculta la opción y suspende su uso sin borrar el linaje guardado. Requiere el prefab en el paquete de assets.";
            ConfigEntry<bool> entry = plugin.SyncedConfig(
                "0 - Server Race Availability",
                configName,
                defaultValue,
                raceDescription,
                true);
            foreach (string prefabName in prefabNames) {
                string key = NormalizePrefabName(prefabName);
                // Every alias maps to the same entry object, so one toggle switches them all;
                // binding a name again replaces its earlier mapping.
                if (!string.IsNullOrWhiteSpace(key)) RaceEnabledByPrefab[key] = entry;
            }
        }

        private static string NormalizePrefabName(string prefabName) {
            if (string.IsNullOrWhiteSpace(prefabName)) return "";
            string value = prefabName.Trim();
            // Example: " Elf(Clone) " trims to "Elf(Clone)", then loses the suffix,
            // case-insensitively, to give "Elf"; only one trailing "(Clone)" is stripped.
            if (value.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) value = value.Substring(0, value.Length - "(Clone)".Length).Trim();
            return value;
        }
    }
}
