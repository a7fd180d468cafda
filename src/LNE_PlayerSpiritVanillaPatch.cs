/*
 * Keeps vanilla Spirit damage working for players. After the game's object database loads or is
 * copied, the Spirit status effect is found by name and given an embedded icon. The Player prefab
 * and every Player that wakes get a Normal Spirit damage modifier. A prefix on Character.Damage
 * then scales or removes Spirit damage on players according to two server settings.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_PlayerSpiritVanillaPatch
    {
        private const string SpiritIconFileName = "LNE_SpiritIcon.png";

        /// <summary>
        /// Each failure point ends with at most a warning and leaves the effect's current icon
        /// untouched, so loading carries on: no database yet, no Spirit effect, an icon that will
        /// not load, or any exception.
        /// </summary>
        internal static void TrySetSpiritIcon()
        {
            try
            {
                if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null)
                    return;

                StatusEffect spirit = ObjectDB.instance.m_StatusEffects.Find(IsSpiritStatusEffect);
                if (spirit == null)
                {
                    Debug.LogWarning("[LNE Spirit] No se encontró el StatusEffect vanilla Spirit.");
                    return;
                }

                Sprite icon = LNE_EmbeddedIconLoader.LoadSprite(SpiritIconFileName);
                if (icon == null)
                {
                    Debug.LogWarning("[LNE Spirit] No se pudo cargar el icono embebido: LNE_SpiritIcon.png");
                    return;
                }

                // Writes onto the entry held in ObjectDB's list itself, so the second call (Awake,
                // then CopyOtherDB) just assigns the same field again.
                spirit.m_icon = icon;

                LNE_Logger.Debug($"[LNE Spirit] Icono asignado al StatusEffect Spirit: {icon.name}");
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[LNE Spirit] Error asignando icono Spirit: " + e);
            }
        }

        /// <summary>
        /// Overwrites only the Spirit entry of the Humanoid's damage modifiers. Returns silently
        /// for a null object or one without a Humanoid.
        /// </summary>
        internal static void SetPlayerSpiritResistance(GameObject player)
        {
            if (player == null) return;

            Humanoid humanoid = player.GetComponent<Humanoid>();
            if (humanoid == null) return;

            humanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
            LNE_Logger.Debug($"[LNE Spirit] Player Spirit resistance = Normal aplicado a {player.name}");
        }

        /// <summary>
        /// A match is any of these, compared case-insensitively: the asset name "Spirit", the
        /// display name "Spirit", or the token "$se_spirit_name".
        /// </summary>
        private static bool IsSpiritStatusEffect(StatusEffect se)
        {
            if (se == null) return false;

            if (string.Equals(se.name, "Spirit", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(se.m_name, "Spirit", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(se.m_name, "$se_spirit_name", System.StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_SpiritPatch
        {
            private static void Postfix()
            {
                TrySetSpiritIcon();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB_SpiritPatch
        {
            private static void Postfix()
            {
                TrySetSpiritIcon();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_PlayerSpiritPatch
        {
            private static void Postfix(ZNetScene __instance)
            {
                if (__instance == null || __instance.m_prefabs == null)
                    return;

                // Exact, case-sensitive prefab name. When nothing matches, null is passed on and
                // ignored.
                GameObject player = __instance.m_prefabs.Find(x => x != null && x.name == "Player");
                SetPlayerSpiritResistance(player);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Character_Damage_PlayerSpiritPatch
        {
            /// <summary>
            /// Spirit damage that reaches a player follows the two combat settings: switched off it
            /// deals nothing, switched on it is scaled by the multiplier. The hit itself, and so its
            /// effects, stays as it was.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                // Hits on non-players, and hits carrying no positive Spirit amount, pass through
                // unchanged.
                if (!(__instance is Player) || hit == null || hit.m_damage.m_spirit <= 0f) return;
                // Unbound settings fall back to enabled with a multiplier of 1, which leaves the
                // damage as it was.
                bool enabled = LNE_RaceServerConfig.EnableSpiritDamageToPlayers?.Value ?? true;
                float multiplier = LNE_RaceServerConfig.SpiritDamageToPlayerMultiplier?.Value ?? 1f;
                // Example: 12 Spirit with multiplier 0.5 becomes 6. With the setting off it
                // becomes 0, whatever the multiplier.
                hit.m_damage.m_spirit = enabled ? hit.m_damage.m_spirit * multiplier : 0f;
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_SpiritPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                SetPlayerSpiritResistance(__instance.gameObject);
            }
        }
    }
}
