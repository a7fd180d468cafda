/*
 * Harmony patches that make sure player objects carry an LNE_RaceVisualController and tell it to
 * Refresh. A FejdStartup.Awake prefix adds the controller to the player prefab. A Player.OnSpawned
 * postfix adds it when missing and refreshes, unless the player is dead or being destroyed.
 * VisEquipment UpdateVisuals and UpdateEquipmentVisuals postfixes do the same for objects with a
 * body model, after the controller's own skip check.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class LNE_RaceVisualController_AddToPlayerPrefab
    {
        private static void Prefix(FejdStartup __instance)
        {
            if (__instance == null || __instance.m_playerPrefab == null)
                return;

            // The presence check keeps repeated Awake calls from stacking a second controller on
            // the prefab.
            if (__instance.m_playerPrefab.GetComponent<LNE_RaceVisualController>() == null)
                __instance.m_playerPrefab.AddComponent<LNE_RaceVisualController>();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class LNE_RaceVisualController_OnSpawned
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null) return;
            if (LNE_RaceVisualController.IsPlayerDeadOrDestroying(__instance))
                return;
            // Added here too when missing, so spawned players still get a controller if the prefab
            // lacked one.
            if (!__instance.TryGetComponent<LNE_RaceVisualController>(out var controller))
                controller = __instance.gameObject.AddComponent<LNE_RaceVisualController>();

            controller.Refresh();
        }
    }

    /// <summary>
    /// Captura equipamiento vanilla que no pasa por MergeCapeTail ni UpdateEquipmentVisuals.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    internal static class LNE_RaceVisualController_UpdateVisuals
    {
        private static void Postfix(VisEquipment __instance)
        {
            if (__instance == null)
                return;

            if (__instance.m_bodyModel == null)
                return;

            // CLAVE: ignorar EquipmentModelViewer / AdventureInfoManager
            if (!__instance.m_isPlayer &&
                __instance.TryGetComponent<Character>(out _))
                return;

            // The controller gets a final say on skipping before any component is added.
            if (LNE_RaceVisualController.ShouldSkipVisualRefresh(__instance))
                return;

            if (!__instance.TryGetComponent<LNE_RaceVisualController>(out var controller))
                controller = __instance.gameObject.AddComponent<LNE_RaceVisualController>();

            controller.Refresh();
        }
    }

    /// <summary>
    /// Same guards and behaviour as the UpdateVisuals postfix, applied after
    /// UpdateEquipmentVisuals.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class LNE_RaceVisualController_UpdateEquipmentVisuals
    {
        private static void Postfix(VisEquipment __instance)
        {
            if (__instance == null)
                return;

            if (__instance.m_bodyModel == null)
                return;

            // CLAVE: ignorar EquipmentModelViewer / AdventureInfoManager
            if (!__instance.m_isPlayer &&
                __instance.TryGetComponent<Character>(out _))
                return;

            if (LNE_RaceVisualController.ShouldSkipVisualRefresh(__instance))
                return;

            if (!__instance.TryGetComponent<LNE_RaceVisualController>(out var controller))
                controller = __instance.gameObject.AddComponent<LNE_RaceVisualController>();

            controller.Refresh();
        }
    }
}
