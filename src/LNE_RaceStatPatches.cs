/*
 * Harmony patches that apply ObleToSE_Stats status effects to a player's food totals, body armor,
 * outgoing damage and life steal, and add permanent undead bonuses to the food totals. Each patch
 * scans every active status effect of the player, so several such effects stack.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class PlayerGetTotalFoodValuePatch
    {
        /// <summary>
        /// Health and stamina extras count only above 0 and are offset by 25 and 50. Example:
        /// baseHealthExtra 40 adds 15, baseStaminaExtra 80 adds 30; the eitr extra is added whole.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance == null) return;
            foreach (StatusEffect effect in __instance.GetSEMan().GetStatusEffects())
            {
                if (effect is ObleToSE_Stats stats)
                {
                    if (stats.baseHealthExtra > 0f) hp += stats.baseHealthExtra - 25f;
                    if (stats.baseStaminaExtra > 0f) stamina += stats.baseStaminaExtra - 50f;
                    if (stats.baseEitrExtra > 0f) eitr += stats.baseEitrExtra;
                }
            }

            if (LNE_UndeadCorpseFeastSystem.IsUndead(__instance))
            {
                hp += LNE_UndeadCorpseFeastSystem.GetPermanentHealthBonus(__instance);
                stamina += LNE_UndeadCorpseFeastSystem.GetPermanentStaminaBonus(__instance);
                eitr += LNE_UndeadCorpseFeastSystem.GetPermanentEitrBonus(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    internal static class PlayerGetBodyArmorPatch
    {
        /// <summary>
        /// Adds each positive armor extra onto the computed body armor.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == null) return;
            foreach (StatusEffect effect in __instance.GetSEMan().GetStatusEffects())
            {
                if (effect is ObleToSE_Stats stats && stats.baseArmorExtra > 0f)
                    __result += stats.baseArmorExtra;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class CharacterDamagePatch
    {
        /// <summary>
        /// Runs before the damage is applied, so the target receives the scaled values. Each damage
        /// type is multiplied by 1 plus its modifier, then the whole hit by 1 plus
        /// allDamageModifier when positive. Example: fire 10 with a fire modifier of 0.2 and an all
        /// modifier of 0.1 becomes 10 * 1.2 * 1.1 = 13.2; several effects compound.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null || hit.GetTotalDamage() <= 0f) return;

            foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
            {
                if (!(effect is ObleToSE_Stats stats)) continue;

                hit.m_damage.m_fire *= 1f + stats.bonusDamageModifiers.m_fire;
                hit.m_damage.m_frost *= 1f + stats.bonusDamageModifiers.m_frost;
                hit.m_damage.m_lightning *= 1f + stats.bonusDamageModifiers.m_lightning;
                hit.m_damage.m_poison *= 1f + stats.bonusDamageModifiers.m_poison;
                hit.m_damage.m_spirit *= 1f + stats.bonusDamageModifiers.m_spirit;
                hit.m_damage.m_blunt *= 1f + stats.bonusDamageModifiers.m_blunt;
                hit.m_damage.m_slash *= 1f + stats.bonusDamageModifiers.m_slash;
                hit.m_damage.m_pierce *= 1f + stats.bonusDamageModifiers.m_pierce;
                if (stats.allDamageModifier > 0f) hit.ApplyModifier(1f + stats.allDamageModifier);
            }
        }

        /// <summary>
        /// Heals the attacker by a percent of the hit's total damage after Damage has run; hits on
        /// oneself are skipped.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null || __instance == attacker) return;

            float damage = hit.GetTotalDamage();
            if (damage <= 0f) return;

            foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
            {
                if (!(effect is ObleToSE_Stats stats) || stats.lifeStealPercentOfDamage <= 0f) continue;
                // A chance of 0 or less skips the roll, so the heal always applies.
                if (stats.lifeStealChancePercent > 0f && Random.value > stats.lifeStealChancePercent) continue;

                // Example: 50 damage at 10 percent heals 5.
                float heal = damage * (stats.lifeStealPercentOfDamage / 100f);
                if (heal <= 0f) continue;

                float before = attacker.GetHealth();
                attacker.Heal(heal, true);
                float after = attacker.GetHealth();
                // Floating text shows the health actually gained, measured before and after the
                // heal, so it can be less than the heal amount; it appears only for the local
                // player.
                float healed = Mathf.Max(0f, after - before);
                if (healed > 0f && attacker == Player.m_localPlayer)
                    LNE_LifeStealFloatingText.Show(attacker, healed);
            }
        }
    }
}
