/*
 * These Harmony patches hook the stomp into the game's character lifecycle. After Player.Awake and
 * Player.OnSpawned they make sure a controller exists, and after Character.OnDeath they pass the
 * dead character on for boss-progress credit. Before Player.OnDestroy, Player.OnDeath and
 * Character.OnDeath they cancel any stomp still winding up, so a pending Impact cannot fire on a
 * dead or destroyed player. One death can reach the cleanup through more than one of these
 * prefixes, and repeated calls only reset the same field.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class LNE_TaurenStompBossProgressPatch
    {
        /// <summary>
        /// Priority.Last lets other postfixes on the death run before the boss credit is recorded.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character __instance)
        {
            LNE_TaurenStompAbilitySystem.TryRecordTaurenBossProgress(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class LNE_TaurenStompController_PlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            LNE_TaurenStompAbilitySystem.EnsureController(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class LNE_TaurenStompController_PlayerOnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            LNE_TaurenStompAbilitySystem.EnsureController(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class LNE_TaurenStompController_PlayerOnDestroyPatch
    {
        /// <summary>
        /// Priority.First cancels the pending hit before other prefixes run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance)
        {
            if (__instance == null) return;

            var controller = __instance.GetComponent<LNE_TaurenStompAbilitySystem.LNE_TaurenStompController>();
            if (controller != null) controller.CleanupFromExternalPatch("Player.OnDestroy");
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class LNE_TaurenStompController_PlayerOnDeathPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance)
        {
            if (__instance == null) return;

            var controller = __instance.GetComponent<LNE_TaurenStompAbilitySystem.LNE_TaurenStompController>();
            if (controller != null) controller.CleanupFromExternalPatch("Player.OnDeath");
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class LNE_TaurenStompController_CharacterOnDeathPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance)
        {
            // Character.OnDeath runs for every creature, so non-players are filtered out here.
            var player = __instance as Player;
            if (player == null) return;

            var controller = player.GetComponent<LNE_TaurenStompAbilitySystem.LNE_TaurenStompController>();
            if (controller != null) controller.CleanupFromExternalPatch("Character.OnDeath");
        }
    }
}
