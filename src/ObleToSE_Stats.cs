/*
 * Defines a status effect that carries extra stat bonuses and a set of Harmony patches that apply
 * those bonuses to the game's own methods. Each patch reads the relevant player's active status
 * effects, picks out instances of ObleToSE_Stats and scales a value in place, such as stamina
 * cost, incoming damage, stagger, animator speed or armor. Most patches compound the modifiers of
 * every matching effect; the attack speed, armor penetration and backstab patches use only the
 * first nonzero one. Armor penetration is passed from a Character.Damage prefix to a GetBodyArmor
 * postfix through a shared static field that is cleared again in the Damage postfix.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    public class ObleToSE_Stats : SE_Stats
    {
        /// <summary>
        /// The health and stamina values are shown in the tooltip relative to a fixed base (25 and
        /// 50); eitr and armor are shown as they are.
        /// </summary>
        [Header("Stats Base (Inyectados como Comida / Set)")]
        public float baseHealthExtra = 0f;
        public float baseStaminaExtra = 0f;
        public float baseEitrExtra = 0f;
        public float baseArmorExtra = 0f;

        [Header("Stats de Combate")]
        public float lifeStealChancePercent = 0f;
        public float lifeStealPercentOfDamage = 0f;
        public HitData.DamageTypes bonusDamageModifiers = default;
        public float attackSpeedModifier = 0f;
        public float staggerDamageModifier = 0f;
        public float critChance = 0f;
        public float critDamage = 0f;
        public float armorPenetrationModifier = 0f;
        public float fireResistanceModifier = 0f;    
        public float backstabBonusModifier = 0f;
        public float frostResistanceModifier = 0f;    
        public float lightningResistanceModifier = 0f;

        public float allDamageModifier = 0f;

        [Header("Modificadores de Set")]
        public float meleeStaminaCostModifier = 0f;
        public float parryBonusModifier = 0f;
        public float physicalDamageTakenModifier = 0f;
        public float eitrCostModifier = 0f;          
        public float damageVsUndeadModifier = 0f;    
        public bool applyBlightDebuff = false;       
        public float summonHealthMultiplier = 0f;
        public float healingReceivedModifier = 0f;
        public bool grantsTeleportSpeedBoost = false;
        

        // --- DICCIONARIO PARA HABILIDADES DINÁMICAS ---
        [Header("Habilidades Infinitas")]
        public Dictionary<Skills.SkillType, float> extraSkills = new Dictionary<Skills.SkillType, float>();
        /// <summary>
        /// The keys of extraSkills are flat skill-level bonuses added in ModifySkillLevel, each one
        /// shown as its own tooltip line.
        /// </summary>
        public float staminaRestoreOnDamagePercent = 0f; 
        public float staminaRestoreOnParry = 0f;
        public float allSkillsModifier = 0f;

        /// <summary>
        /// Adds flat bonuses after the base class has adjusted the level. For example, a level of
        /// 20 with allSkillsModifier 5 and extraSkills[Swords] = 10 becomes 35 for Swords and 25
        /// for any other skill.
        /// </summary>
        public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
        {
            base.ModifySkillLevel(skill, ref level);
            if (allSkillsModifier != 0f) level += allSkillsModifier;
            if (extraSkills.TryGetValue(skill, out float extra))
            {
                level += extra; 
            }
        }

        public override string GetTooltipString()
        {
            // Starts from the base tooltip, or an empty builder when the base returns null.
            var sb = new System.Text.StringBuilder(base.GetTooltipString() ?? string.Empty);
            
            // Every entry below begins with its own newline, so this extra newline leaves a blank
            // line between the base text and the stat list.
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n');

            // --- BASE STATS IN/OF TOOLTIP ---
            if (baseHealthExtra > 0f) {
                // A stored 40 shows as +15 in red, 25 shows nothing, and 10 shows -15 in grey;
                // values of zero or below are skipped by the outer check.
                float hpShown = baseHealthExtra - 25f;
                if (Mathf.Abs(hpShown) > 0.001f)
                    sb.Append($"\n{Localization.instance.Localize("$se_health_extra")}: <color={(hpShown > 0 ? "red" : "#C0C0C0")}>{(hpShown > 0 ? "+" : "")}{hpShown:0.#}</color>");
            }
            if (baseStaminaExtra > 0f) {
                // Same offset idea with a base of 50: 70 shows +20 in orange, 30 shows -20 in
                // grey.
                float stShown = baseStaminaExtra - 50f;
                if (Mathf.Abs(stShown) > 0.001f)
                    sb.Append($"\n{Localization.instance.Localize("$se_stamina_extra")}: <color={(stShown > 0 ? "orange" : "#C0C0C0")}>{(stShown > 0 ? "+" : "")}{stShown:0.#}</color>");
            }
            if (baseEitrExtra > 0f)
                sb.Append($"\n{Localization.instance.Localize("$se_eitr_extra")}: <color=#8A8AFF>+{baseEitrExtra}</color>");
            if (baseArmorExtra > 0f)
                sb.Append($"\n{Localization.instance.Localize("$se_armor_extra")}: <color=orange>+{baseArmorExtra}</color>");
            if (m_addMaxCarryWeight > 0f) sb.Append($"\n{Localization.instance.Localize("$se_weight_extra")}: <color=orange>+{m_addMaxCarryWeight}</color>");

            // --- ELEMENTAL DAMAGE ---
            HitData.DamageTypes damageTypes = bonusDamageModifiers;
            // Each damage type is a fraction, so m_fire = 0.1 prints as +10%; zero or negative
            // types are left out.
            if (damageTypes.m_fire > 0f) sb.Append($"\n{Localization.instance.Localize("$se_fire_damage")}: <color=orange>+{damageTypes.m_fire * 100f:0}%</color>");
            if (damageTypes.m_frost > 0f) sb.Append($"\n{Localization.instance.Localize("$se_frost_damage")}: <color=orange>+{damageTypes.m_frost * 100f:0}%</color>");
            if (damageTypes.m_lightning > 0f) sb.Append($"\n{Localization.instance.Localize("$se_lightning_damage")}: <color=orange>+{damageTypes.m_lightning * 100f:0}%</color>");
            if (damageTypes.m_poison > 0f) sb.Append($"\n{Localization.instance.Localize("$se_poison_damage")}: <color=orange>+{damageTypes.m_poison * 100f:0}%</color>");
            if (damageTypes.m_spirit > 0f) sb.Append($"\n{Localization.instance.Localize("$se_spirit_damage")}: <color=orange>+{damageTypes.m_spirit * 100f:0}%</color>");
            if (damageTypes.m_blunt > 0f) sb.Append($"\n{Localization.instance.Localize("$se_blunt_damage")}: <color=orange>+{damageTypes.m_blunt * 100f:0}%</color>");
            if (damageTypes.m_slash > 0f) sb.Append($"\n{Localization.instance.Localize("$se_slash_damage")}: <color=orange>+{damageTypes.m_slash * 100f:0}%</color>");
            if (damageTypes.m_pierce > 0f) sb.Append($"\n{Localization.instance.Localize("$se_pierce_damage")}: <color=orange>+{damageTypes.m_pierce * 100f:0}%</color>");

            // --- COMBAT AND MECHANICS STATS ---
            if (critChance > 0f) sb.Append($"\n{Localization.instance.Localize("$se_crit_chance")}: <color=orange>+{critChance * 100f:0}%</color>");
            if (critDamage > 0f) sb.Append($"\n{Localization.instance.Localize("$se_crit_damage")}: <color=orange>+{critDamage * 100f:0}%</color>");
            if (attackSpeedModifier != 0f) sb.Append($"\n{Localization.instance.Localize("$se_attack_speed")}: <color=orange>+{attackSpeedModifier * 100:0}%</color>");
            if (lifeStealPercentOfDamage > 0f) {
                // The lifesteal amount is printed as stored, while the chance is a fraction scaled
                // by 100, so 5 and 0.3 print as 5% (30% prob).
                if (lifeStealChancePercent > 0f)
                    sb.Append($"\n{Localization.instance.Localize("$se_lifesteal")}: <color=orange>{lifeStealPercentOfDamage}% ({lifeStealChancePercent * 100f:0}% prob)</color>");
                else
                    sb.Append($"\n{Localization.instance.Localize("$se_lifesteal")}: <color=orange>{lifeStealPercentOfDamage}%</color>");
            }
            if (staggerDamageModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_stagger_damage")}: <color=orange>+{staggerDamageModifier * 100f:0}%</color>");
            if (parryBonusModifier != 0f) sb.Append($"\n{Localization.instance.Localize("$se_parry_bonus")}: <color=orange>+{parryBonusModifier * 100:0}%</color>");
            if (healingReceivedModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_healing_received")}: <color=orange>+{healingReceivedModifier * 100f:0}%</color>");
            if (armorPenetrationModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_armor_pen")}: <color=orange>{armorPenetrationModifier * 100f:0}%</color>");
            if (fireResistanceModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_fire_resist")}: <color=orange>+{fireResistanceModifier * 100f:0}%</color>");
            if (frostResistanceModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_frost_resist")}: <color=orange>+{frostResistanceModifier * 100f:0}%</color>");
            if (lightningResistanceModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_lightning_resist")}: <color=orange>+{lightningResistanceModifier * 100f:0}%</color>");
            if (backstabBonusModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_backstab_bonus")}: <color=orange>+{backstabBonusModifier * 100f:0}%</color>");
            if (allDamageModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_all_damage")}: <color=orange>+{allDamageModifier * 100f:0}%</color>");
            if (meleeStaminaCostModifier != 0f) sb.Append($"\n{Localization.instance.Localize("$se_melee_stamina")}: <color=orange>{meleeStaminaCostModifier * 100:0}%</color>");
            if (eitrCostModifier != 0f) sb.Append($"\n{Localization.instance.Localize("$se_eitr_cost")}: <color=orange>{eitrCostModifier * 100:0}%</color>");
            if (physicalDamageTakenModifier != 0f) sb.Append($"\n{Localization.instance.Localize("$se_physical_reduction")}: <color=orange>{physicalDamageTakenModifier * 100:0}%</color>");
            if (staminaRestoreOnDamagePercent > 0f) sb.Append($"\n{Localization.instance.Localize("$se_stamina_on_damage")}: <color=orange>+{staminaRestoreOnDamagePercent * 100:0}%</color>");
            if (staminaRestoreOnParry > 0f) sb.Append($"\n{Localization.instance.Localize("$se_parry_stamina")}: <color=orange>+{staminaRestoreOnParry}</color>");
            if (damageVsUndeadModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_damage_undead")}: <color=orange>+{damageVsUndeadModifier * 100:0}%</color>");
            if (summonHealthMultiplier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_summon_durability")}: <color=orange>+{summonHealthMultiplier * 100:0}%</color>");
            // These two lines print fixed text; the numbers in it do not come from any field.
            if (applyBlightDebuff) sb.Append($"\n{Localization.instance.Localize("$se_blight_effect")}: <color=orange>Enemies take +5% damage for 5s</color>");
            if (grantsTeleportSpeedBoost) sb.Append($"\n{Localization.instance.Localize("$se_teleport_speed")}: <color=orange>+8% Movement Speed (15s)</color>");
            if (allSkillsModifier > 0f) sb.Append($"\n{Localization.instance.Localize("$se_all_skills")}: <color=orange>+{allSkillsModifier}</color>");

            // --- DYNAMIC SKILLS ---
            foreach (var skill in extraSkills)
            {
                // The enum name is lowercased to build the localization token, so a Swords key
                // looks up $skill_swords.
                string skillName = Localization.instance.Localize($"$skill_{skill.Key.ToString().ToLower()}");
                sb.Append($"\n{skillName}: <color=orange>+{skill.Value}</color>");
            }

            // Drops the trailing newline that would otherwise end the last entry or the base text.
            return sb.ToString().TrimEnd('\n');
        }
    }

    // --- STAMINA REDUCTION ---
    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    static class PlayerUseStaminaPatch
    {
        /// <summary>
        /// Scales the stamina cost before Player.UseStamina spends it, but only during an attack
        /// with a weapon whose skill is not bows or crossbows. Each matching effect multiplies
        /// again, so two effects of -0.2 turn a cost of 10 into 10 × 0.8 × 0.8 = 6.4, and a
        /// modifier of -1 makes the cost zero. Zero or negative costs are left untouched.
        /// </summary>
        static void Prefix(Player __instance, ref float v)
        {
            if (__instance == null || v <= 0f) return;
            if (__instance.m_currentAttack != null && __instance.m_currentAttack.m_weapon != null)
            {
                Skills.SkillType weaponSkill = __instance.m_currentAttack.m_weapon.m_shared.m_skillType;
                if (weaponSkill != Skills.SkillType.Bows && weaponSkill != Skills.SkillType.Crossbows)
                {
                    foreach (StatusEffect effect in __instance.GetSEMan().GetStatusEffects())
                    {
                        ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                        if (setStats != null && setStats.meleeStaminaCostModifier != 0f) v *= (1f + setStats.meleeStaminaCostModifier);
                    }
                }
            }
        }
    }

    // --- PARRY BONUS ---
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDeflectionForce), new Type[] { typeof(int) })]
    static class ItemDataGetDeflectionForcePatch
    {
        // Runs after every GetDeflectionForce call and multiplies the result once per matching
        // effect, so 0.25 turns a force of 40 into 50. Only positive modifiers count here, unlike
        // the stamina and eitr patches.
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Player.m_localPlayer != null)
            {
                foreach (StatusEffect effect in Player.m_localPlayer.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    // Scales the deflection force by the fraction. It is taken from the local player's
                    // effects for every item this is called on.
                    if (setStats != null && setStats.parryBonusModifier > 0f) __result *= (1f + setStats.parryBonusModifier);
                }
            }
        }
    }

    // --- DAMAGE TAKEN REDUCTION ---
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CharacterDamageReductionPatch
    {
        /// <summary>
        /// Only hits on a player are changed. Physical damage is scaled by 1 + modifier, so -0.1
        /// leaves 90% of blunt, slash and pierce, while each resistance is subtracted, so 0.25 fire
        /// resistance leaves 75% of fire damage. Several effects compound.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            Player player = __instance as Player;
            if (player != null)
            {
                foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null)
                    {
                        if (setStats.physicalDamageTakenModifier != 0f)
                        {
                            float multiplier = 1f + setStats.physicalDamageTakenModifier;
                            hit.m_damage.m_blunt *= multiplier; hit.m_damage.m_slash *= multiplier; hit.m_damage.m_pierce *= multiplier;
                        }
                        if (setStats.fireResistanceModifier > 0f) hit.m_damage.m_fire *= (1f - setStats.fireResistanceModifier);
                        if (setStats.frostResistanceModifier > 0f) hit.m_damage.m_frost *= (1f - setStats.frostResistanceModifier);
                        if (setStats.lightningResistanceModifier > 0f) hit.m_damage.m_lightning *= (1f - setStats.lightningResistanceModifier);
                    }
                }
            }
        }
    }

    // --- ATTACK SPEED MODIFIER ---
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class PlayerAttackSpeedPatch
    {
        // Evita llamar GetInstanceID() múltiples veces y permite comparaciones rápidas por int
        private static readonly System.Collections.Generic.HashSet<int> ModifiedAnimators = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Runs after every Player.Update and sets the animator speed from the first effect with a
        /// nonzero attackSpeedModifier, but only while the player is alive and in an attack.
        /// </summary>
        static void Postfix(Player __instance)
        {
            // Instance IDs in ModifiedAnimators mark the animators this patch has changed, so only
            // those are reset to 1 and only once.
            if (__instance == null) return;
            
            Animator animator = __instance.m_zanim?.m_animator;
            if (animator == null) return;

            int id = animator.GetInstanceID();

            float attackSpeedMod = 0f;
            // Optimización: Verificar explícitamente si el player ejecuta un ataque
            if (!__instance.IsDead() && __instance.InAttack() && __instance.GetSEMan() != null)
            {
                foreach (StatusEffect effect in __instance.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && Mathf.Abs(setStats.attackSpeedModifier) > 0.0001f)
                    {
                        attackSpeedMod = setStats.attackSpeedModifier;
                        break; // Rompemos el foreach al encontrar lo que buscábamos
                    }
                }
            }

            // Evaluación del estado sin malgastar procesamiento
            if (Mathf.Abs(attackSpeedMod) > 0.0001f)
            {
                // The floor of 0.1 keeps the animator running: a modifier of -0.95 would give 0.05
                // and is raised to 0.1, while 0.2 gives 1.2.
                animator.speed = Mathf.Max(0.1f, 1f + attackSpeedMod);
                ModifiedAnimators.Add(id);
            }
            else if (ModifiedAnimators.Remove(id))
            {
                // Reached only for an animator whose ID was in the set, so animators this patch
                // never touched keep whatever speed other code gave them.
                animator.speed = 1f;
            }
        }
    }

    // --- STAGGER DAMAGE MODIFIER ---
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CharacterStaggerPatch
    {
        /// <summary>
        /// Raises the stagger multiplier of hits dealt by a player, compounding across effects, so
        /// 0.5 turns a multiplier of 1 into 1.5.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player; 
            if (attacker != null)
            {
                foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.staggerDamageModifier > 0f) hit.m_staggerMultiplier *= (1f + setStats.staggerDamageModifier);
                }
            }
        }
    }

    // --- EITR COST REDUCTION ---
    [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
    static class PlayerEitrCostPatch
    {
        /// <summary>
        /// Works like the stamina patch but on every eitr spend, with no weapon check: -0.3 turns a
        /// cost of 20 into 14.
        /// </summary>
        static void Prefix(Player __instance, ref float v)
        {
            if (__instance == null || v <= 0f) return;
            foreach (StatusEffect effect in __instance.GetSEMan().GetStatusEffects())
            {
                ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                if (setStats != null && setStats.eitrCostModifier != 0f) v *= (1f + setStats.eitrCostModifier);
            }
        }
    }

    // --- DAMAGE VS UNDEAD ---
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CharacterUndeadDamagePatch
    {
        /// <summary>
        /// Applies the bonus through hit.ApplyModifier only when the target's faction is Undead and
        /// the attacker is a player, once per matching effect.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null)
            {
                foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.damageVsUndeadModifier > 0f)
                    {
                        if (__instance.m_faction == Character.Faction.Undead) hit.ApplyModifier(1f + setStats.damageVsUndeadModifier);
                    }
                }
            }
        }
    }

    // --- DEBUFF CAUSED BY BLIGHTCALLER SET ---
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CharacterBlightcallerPatch
    {
        /// <summary>
        /// Order matters here: the target is checked for the blight effect before the attacker adds
        /// it, so the hit that first applies it gets no bonus and later hits while it is active get
        /// ×1.05.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            // The status effect is found by the stable hash of its name, computed on each call.
            int blightedHash = "SE_Blighted".GetStableHashCode();
            if (__instance.GetSEMan().HaveStatusEffect(blightedHash)) hit.ApplyModifier(1.05f);

            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null)
            {
                foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    // Every matching effect on the attacker calls AddStatusEffect on the target.
                    if (setStats != null && setStats.applyBlightDebuff) __instance.GetSEMan().AddStatusEffect(blightedHash, false, 0, 0f, -1);
                }
            }
        }
    }

    // --- SUMMONED CREATURES HEALTH ---
    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    static class CharacterSummonDurabilityPatch
    {
        /// <summary>
        /// Runs after each Character wakes and, if it is tamed, scales both current and maximum
        /// health by the local player's effects, not by those of whoever owns the creature. Several
        /// effects compound, so two of 0.5 give ×2.25; nothing happens when there is no local
        /// player.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (__instance.IsTamed())
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.summonHealthMultiplier > 0f)
                    {
                        float multiplier = 1f + setStats.summonHealthMultiplier;
                        __instance.m_health *= multiplier; __instance.SetMaxHealth(__instance.GetMaxHealth() * multiplier);
                    }
                }
            }
        }
    }

    // --- TELEPORT SPEED BOOST ---
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    static class PlayerTeleportSpeedPatch
    {
        /// <summary>
        /// Records whether the player was teleporting before UpdateTeleport runs, so the postfix
        /// can tell that a teleport ended during this call.
        /// </summary>
        static void Prefix(Player __instance, out bool __state) { __state = __instance != null && __instance.IsTeleporting(); }

        static void Postfix(Player __instance, bool __state)
        {
            if (__instance == null) return;
            // True only on the call where teleporting switches from on to off, so the speed effect
            // is added once per teleport, and only once even with several matching effects because
            // of the break.
            if (__state && !__instance.IsTeleporting())
            {
                foreach (StatusEffect effect in __instance.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.grantsTeleportSpeedBoost)
                    {
                        __instance.GetSEMan().AddStatusEffect("SE_PathfinderSpeed".GetStableHashCode(), false, 0, 0f, -1);
                        break;
                    }
                }
            }
        }
    }

    // --- CRITICAL DAMAGE MODIFIER ---
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CharacterCritPatch
    {
        /// <summary>
        /// Only hits from a player with positive total damage can crit. Each effect with a chance
        /// rolls on its own, so two effects may both multiply the same hit; Random.value never
        /// exceeds 1, so a chance of 1 always crits. critDamage 0.5 multiplies the hit by 1.5.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null && hit.GetTotalDamage() > 0f)
            {
                foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.critChance > 0f)
                    {
                        if (UnityEngine.Random.value <= setStats.critChance) hit.ApplyModifier(1f + setStats.critDamage);
                    }
                }
            }
        }
    }

    // --- SET ARMOR PENETRATION MODIFIER ---
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CharacterArmorPenSetupPatch
    {
        /// <summary>
        /// Shared with CharacterGetArmorPenPatch and nonzero only between this Damage prefix and
        /// its postfix; it is a single static value, not one per character.
        /// </summary>
        public static float globalArmorPenetration = 0f;

        static void Prefix(Character __instance, HitData hit)
        {
            // Cleared first so a hit from a non-player, or from a player without the bonus, never
            // keeps the value from an earlier hit.
            globalArmorPenetration = 0f;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null)
            {
                foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.armorPenetrationModifier > 0f)
                    {
                        // Only the first effect with a positive value counts.
                        globalArmorPenetration = setStats.armorPenetrationModifier;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clearing here stops the penetration from reducing armor read outside Damage.
        /// </summary>
        static void Postfix() { globalArmorPenetration = 0f; }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetBodyArmor))]
    static class CharacterGetArmorPenPatch
    {
        static void Postfix(ref float __result)
        {
            // A penetration of 0.3 turns body armor of 50 into 35 for any GetBodyArmor call made
            // while the value is set.
            if (CharacterArmorPenSetupPatch.globalArmorPenetration > 0f) __result *= (1f - CharacterArmorPenSetupPatch.globalArmorPenetration);
        }
    }

    // --- SET BACKSTAB BONUS MODIFIER ---
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CharacterBackstabPatch
    {
        /// <summary>
        /// Acts only on a hit from a player whose backstab bonus is already above 1, and uses just
        /// the first matching effect: a bonus of 3 with 0.2 becomes 3.6.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null && hit.m_backstabBonus > 1f)
            {
                foreach (StatusEffect effect in attacker.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.backstabBonusModifier > 0f)
                    {
                        hit.m_backstabBonus *= (1f + setStats.backstabBonusModifier);
                        break;
                    }
                }
            }
        }
    }

    // --- STAMINA ON SUCCESSFUL PARRY ---
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    static class HumanoidParryStaminaPatch
    {
        /// <summary>
        /// Reads the private block timer by reflection before BlockAttack runs and marks a parry
        /// when it is at most 0.25. If the field cannot be found, the state stays false and no
        /// stamina is ever granted.
        /// </summary>
        static void Prefix(Humanoid __instance, out bool __state)
        {
            __state = false;
            Player player = __instance as Player;
            if (player != null)
            {
                var blockTimerField = typeof(Humanoid).GetField("m_blockTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (blockTimerField != null)
                {
                    float blockTimer = (float)blockTimerField.GetValue(__instance);
                    if (blockTimer <= 0.25f) { __state = true; }
                }
            }
        }
        /// <summary>
        /// Stamina is granted only when BlockAttack returned true and the prefix saw the parry
        /// window; every matching effect adds its flat amount.
        /// </summary>
        static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            if (__result && __state && __instance is Player player)
            {
                foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats setStats = effect as ObleToSE_Stats;
                    if (setStats != null && setStats.staminaRestoreOnParry > 0f) player.AddStamina(setStats.staminaRestoreOnParry);
                }
            }
        }
    }
}
