/*
 * Gives players of the undead race immunity to drowning and smoke. Hits of those two types are
 * dropped before Character.Damage runs. The smoke status effect is refused when it targets such a
 * player, and removed on update if it got through anyway. The local undead player also stops
 * moving horizontally while swimming without stamina. Every patch relies on HasUndeadRace, which
 * checks active status effects first and then the locked race.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_UndeadEnvironmentalPassive
    {
        private const string UndeadRaceEffectName = "SE_RaceUndead";
        /// <summary>
        /// A locked race with this value also counts as undead when no matching status effect is
        /// active.
        /// </summary>
        private const string UndeadRacePrefabName = "LNE_Nomuerto";

        private static bool IsUndeadSmokeTarget(SE_Smoke smoke)
        {
            Player player = GetSmokeTarget(smoke);
            return player != null && HasUndeadRace(player);
        }

        private static Player GetSmokeTarget(SE_Smoke smoke)
        {
            try
            {
                return smoke?.m_character as Player;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true on the first active effect that is the registered undead effect itself, or
        /// whose name matches case-insensitively, so a separate copy named SE_RaceUndead counts
        /// too.
        /// </summary>
        private static bool HasUndeadRace(Player player)
        {
            if (player == null) return false;

            if (player.GetSEMan() != null)
            {
                foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
                {
                    if (effect == null)
                        continue;

                    if (effect == EffectRegister.undeadRaceEffect)
                        return true;

                    if (string.Equals(effect.name, UndeadRaceEffectName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            // Refuerzo: si la raza bloqueada es la prefab de Nomuerto, también se aplica el pasivo.
            try
            {
                // Any exception from the lock lookup is swallowed and the method falls through to
                // false.
                string lockedRace = UI.LNE_RaceLockSystem.GetLockedRace(player);
                if (string.Equals(lockedRace, UndeadRacePrefabName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
                // No bloqueamos Update si LNE_RaceLockSystem todavía no está listo.
            }

            return false;
        }

        /// <summary>
        /// Uses InWater only when IsSwimming cannot be called or does not return a bool. If neither
        /// works, the player is treated as not swimming.
        /// </summary>
        private static bool IsSwimming(Player player)
        {
            if (player == null) return false;

            if (TryCallBool(player, "IsSwimming", out bool swimming))
                return swimming;

            if (TryCallBool(player, "InWater", out bool inWater))
                return inWater;

            return false;
        }

        /// <summary>
        /// Looks up a parameterless instance method, public or not, by name. Returns true only when
        /// the method exists, runs without throwing and yields a bool, which is copied into result.
        /// Every other outcome, including an ambiguous match, gives false with result false.
        /// </summary>
        private static bool TryCallBool(object instance, string methodName, out bool result)
        {
            result = false;

            if (instance == null || string.IsNullOrWhiteSpace(methodName))
                return false;

            try
            {
                var method = instance.GetType().GetMethod(
                    methodName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);

                if (method == null)
                    return false;

                object value = method.Invoke(instance, null);
                if (value is bool b)
                {
                    result = b;
                    return true;
                }
            }
            catch
            {
                // Ignorar compatibilidad de distintas versiones.
            }

            return false;
        }

        private static void StopHorizontalSwimMotion(Player player)
        {
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb == null)
                rb = player.GetComponentInChildren<Rigidbody>();

            if (rb == null)
                return;

            // Only x and z are cleared. The vertical component is kept, so floating and sinking go
            // on.
            Vector3 vel = rb.velocity;
            vel.x = 0f;
            vel.z = 0f;
            rb.velocity = vel;
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Character_Damage_UndeadEnvironmentalPatch
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                Player player = __instance as Player;
                if (player == null || hit == null)
                    return true;

                if (!HasUndeadRace(player))
                    return true;

                // Los no muertos ignoran el daño por ahogamiento y por humo.
                if (hit.m_hitType != HitData.HitType.Drowning && hit.m_hitType != HitData.HitType.Smoke)
                    return true;

                // Returning false makes Harmony skip Character.Damage, so the drowning or smoke
                // hit has no effect at all on this player.
                return false;
            }
        }

        [HarmonyPatch(typeof(SE_Smoke), "CanAdd")]
        private static class SE_Smoke_CanAdd_UndeadPatch
        {
            private static bool Prefix(SE_Smoke __instance, ref bool __result)
            {
                if (!IsUndeadSmokeTarget(__instance))
                    return true;

                // Setting the result to false and skipping the original tells the caller the smoke
                // effect cannot be added.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(SE_Smoke), "UpdateStatusEffect")]
        private static class SE_Smoke_UpdateStatusEffect_UndeadPatch
        {
            private static bool Prefix(SE_Smoke __instance)
            {
                Player player = GetSmokeTarget(__instance);
                if (player == null || !HasUndeadRace(player))
                    return true;

                // Si por timing ya se aplicó, lo limpiamos en caliente.
                try
                {
                    // Any error during removal is ignored. The original update is skipped either
                    // way, so the smoke does not tick on this player.
                    player.GetSEMan()?.RemoveStatusEffect(__instance.NameHash(), true);
                }
                catch
                {
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_UndeadSwimLimitPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player is handled, because the change is made directly to that
                // player's Rigidbody velocity.
                if (__instance == null || __instance != Player.m_localPlayer)
                    return;

                if (__instance.IsDead() || !HasUndeadRace(__instance))
                    return;

                if (!IsSwimming(__instance))
                    return;

                // Sin stamina suficiente, pierde la capacidad de avanzar al nadar.
                if (__instance.HaveStamina(0.1f))
                    return;

                // Reached only for a living, swimming, undead local player who fails
                // HaveStamina(0.1f). Running after every Update, it cancels forward motion each
                // frame until stamina recovers.
                StopHorizontalSwimMotion(__instance);
            }
        }

    }
}
