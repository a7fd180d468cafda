/*
 * Adds this interaction component to the object named LNE_MIRRORRACE so that using it opens the
 * race selection panel. Harmony postfixes on ZNetScene.Awake and Player.OnSpawned run the attach
 * step. That step looks the prefab up in ZNetScene first and then scans every loaded GameObject by
 * name. Hover name and text come from localization keys, with Spanish fallbacks.
 */
using HarmonyLib;
using ObleTo.UI;
using UnityEngine;

namespace ObleTo.UI
{
    /// <summary>
    /// Componente para el prefab LNE_MIRRORRACE.
    /// Implementa Hoverable + Interactable.
    /// Al presionar E, abre el panel de selección de raza.
    /// </summary>
    [HarmonyPatch]
    public class LNE_RaceMirrorInteract : MonoBehaviour, Hoverable, Interactable
    {
        public const string MirrorPrefabName = "LNE_MIRRORRACE";

        private const string LocMirrorName = "$lne_race_mirror_name";
        private const string LocMirrorHover = "$lne_race_mirror_hover";

        public string GetHoverName()
        {
            return L(LocMirrorName, "Espejo de Linaje");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return L(LocMirrorHover, "<color=yellow><b>Espejo de Linaje</b></color>\n[<color=yellow><b>$KEY_Use</b></color>]");
        }

        /// <summary>
        /// Returns the fallback when the key is blank, when Localize returns an empty value or the
        /// key itself (compared case-insensitively), or when localization throws. For example, an
        /// untranslated "$lne_race_mirror_name" comes back unchanged, so "Espejo de Linaje" is
        /// shown.
        /// </summary>
        private static string L(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key))
                return fallback ?? "";

            try
            {
                if (Localization.instance != null)
                {
                    string value = Localization.instance.Localize(key);
                    if (!string.IsNullOrWhiteSpace(value) &&
                        !string.Equals(value, key, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }

            // If the fallback is null, the raw key is returned; a blank key with a null fallback
            // returned an empty string above.
            return fallback ?? key;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions are rejected, so only a single press opens the panel.
            if (hold)
                return false;

            Player player = user as Player;
            // Users that are not the local player are ignored.
            if (player == null || player != Player.m_localPlayer)
                return false;

            LNE_Logger.Debug("[LNE RaceMirror] Interacción detectada. Abriendo panel de razas.");

            // The detail panel is closed before the selection panel is shown.
            if (LNE_RaceDetailPanelUI.IsOpen)
                LNE_RaceDetailPanelUI.Hide();

            LNE_RaceSelectionUI.Show();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public static void AddToPrefab(GameObject prefab)
        {
            if (prefab == null)
                return;

            // Both hooks call this, so the check keeps a second component from being added.
            if (prefab.GetComponent<LNE_RaceMirrorInteract>() == null)
            {
                prefab.AddComponent<LNE_RaceMirrorInteract>();
                LNE_Logger.Debug("[LNE RaceMirror] Componente agregado al prefab: " + prefab.name);
            }
        }

        public static void TryAttachToMirrorPrefab()
        {
            GameObject prefab = null;

            // ZNetScene may not exist yet, for example before its Awake has run.
            if (ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(MirrorPrefabName);

            if (prefab != null)
            {
                AddToPrefab(prefab);
                return;
            }

            // Fallback: busca entre objetos cargados en memoria.
            foreach (GameObject obj in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects; the first exact
                // name match is used.
                if (obj != null && obj.name == MirrorPrefabName)
                {
                    AddToPrefab(obj);
                    return;
                }
            }

            // When nothing is found, only a warning is logged; the next hook tries again.
            Debug.LogWarning("[LNE RaceMirror] No se encontró el prefab: " + MirrorPrefabName);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            private static void Postfix()
            {
                TryAttachToMirrorPrefab();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_Patch
        {
            private static void Postfix()
            {
                TryAttachToMirrorPrefab();
            }
        }
    }
}
