/*
 * Three Harmony prefixes pause game behaviour while the equipment-fit editor is in use. A prefix
 * returning false skips the original method, so camera mouse capture and camera updates stop while
 * IsOpen is true, and Menu.Update stops while BlocksMenu is true.
 */
using System.Runtime.Serialization.Json;
using BepInEx;
using HarmonyLib;
using ObleTo.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ObleTo.UI
{
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class LNE_EquipmentFitMouseCapturePatch
    {
        private static bool Prefix() => !LNE_EquipmentFitEditor.IsOpen;
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class LNE_EquipmentFitCameraPatch
    {
        private static bool Prefix() => !LNE_EquipmentFitEditor.IsOpen;
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class LNE_EquipmentFitMenuPatch
    {
        private static bool Prefix() => !LNE_EquipmentFitEditor.BlocksMenu;
    }
}
