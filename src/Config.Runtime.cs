/*
 * Registers the race mod's server-synced settings through the plugin's SyncedConfig helper and
 * holds them in static fields. BindWerewolfMoonConfig fills the werewolf fields, which are
 * declared elsewhere in this partial class, across three sections: moon curse, hunt passives and
 * moon combat. BindRace builds one LNE_RaceBalanceConfig per race section, with the same keys and
 * range limits for every race and the defaults taken from its arguments. The tier arrays and the
 * remaining fields declared here start out null, so whatever fills them must run before any code
 * reads them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo
{
    internal static partial class LNE_RaceServerConfig
    {
        /// <summary>
        /// Nine slots, each null until it is bound. readonly fixes only the array reference, so the
        /// elements can still be assigned. Valid indexes are 0 to 8; any other index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static readonly ConfigEntry<float>[] DwarfRepairPercent = new ConfigEntry<float>[9];
        /// <summary>
        /// The four Tauren arrays below share the length 9, so a tier index that is valid for one
        /// is valid for all of them. Their elements are also null until bound.
        /// </summary>
        public static readonly ConfigEntry<float>[] TaurenStompDamageByTier = new ConfigEntry<float>[9];
        public static readonly ConfigEntry<float>[] TaurenStompStaminaCostByTier = new ConfigEntry<float>[9];
        public static readonly ConfigEntry<float>[] TaurenStunChanceByTier = new ConfigEntry<float>[9];
        public static readonly ConfigEntry<float>[] TaurenStunDurationByTier = new ConfigEntry<float>[9];
        /// <summary>
        /// Not readonly and not initialized here, so it stays null until something assigns it.
        /// </summary>
        public static ConfigEntry<float> OrcovilFelNormalKillEnergyMaximum;
        /// <summary>
        /// Keyed by prefab name with an ordinal, case-insensitive comparer, so lookups give the
        /// same result regardless of letter case or the current culture.
        /// </summary>
        private static readonly Dictionary<string,
        ConfigEntry<bool>> RaceEnabledByPrefab =
            new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fills the werewolf fields one after another. The section string passed first groups the
        /// entries: moon curse settings first, then hunt passives, then moon combat.
        /// </summary>
        private static void BindWerewolfMoonConfig(ObleToPlugin plugin)
        {
            WerewolfMoonCurseEnabled = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Enable Moon Curse", true, "Forces Werewolf players into beast form on the full moon (see Moon Cycle Nights).");
            // BepInEx clamps a stored value outside 1 to 30 to the nearest bound. Going by the
            // description, the default of 7 puts the forced full-moon change on every seventh
            // world night, and rain or snow does not stop it on that night.
            WerewolfMoonCycleNights = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Moon Cycle Nights", 7, new ConfigDescription("Lunar cycle: the forced transformation only happens on the full moon, every N nights (counted with the world day, the same night for everyone). On the full moon it happens even with rain or snow. 1 = every night without rain or snow, as before.", new AcceptableValueRange<int>(1, 30)));
            WerewolfFullMoonNoSleep = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Full Moon Prevents Sleep", true, "If true, Werewolf players cannot sleep in their bed on the full moon night, so the night cannot be skipped.");
            // Only a boolean is stored here; the unequipping it describes is done by whatever code
            // reads the flag.
            WerewolfMoonRestrictEquipment = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Restrict Equipment In Moon Beast Form", true, "If true, weapons and worn armor are unequipped and cannot be equipped while the lunar curse controls the beast.");
            // This scale multiplies the already transformed size. At the default of 1.10, a beast
            // that would be 2 units tall is shown at 2.2. The range is limited to 0.75 to 1.50.
            WerewolfMoonBeastVisualScale = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Moon Beast Visual Scale", 1.10f, new ConfigDescription("Additional visual size of the forced lunar beast. 1 = normal transformed size.", new AcceptableValueRange<float>(0.75f, 1.50f)));
            WerewolfMoonMeleeDamageMultiplier = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Moon Melee Damage Multiplier", 1.10f, new ConfigDescription("Physical melee damage multiplier during the forced lunar form.", new AcceptableValueRange<float>(0f, 5f)));
            // At the default of 1.75, a normal unarmed hit of 10 becomes 17.5, and per the
            // description that damage is dealt as Slash.
            WerewolfMoonUnarmedDamageMultiplier = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Moon Unarmed Claw Damage Multiplier", 1.75f, new ConfigDescription("Multiplier applied to normal Unarmed attacks while the lunar transformation is forced. Their physical damage is converted to Slash.", new AcceptableValueRange<float>(0f, 5f)));
            // A value below 1 makes attacks cheaper. At 0.85, an attack that costs 20 stamina
            // costs 17.
            WerewolfMoonAttackStaminaMultiplier = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Moon Attack Stamina Multiplier", 0.85f, new ConfigDescription("Attack stamina multiplier during the forced lunar form.", new AcceptableValueRange<float>(0f, 3f)));
            WerewolfRawMeatFeastEnabled = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Enable Raw Meat Feast", true, "Allows raw meat to be consumed directly during the forced lunar form and rejects normal food.");
            // The heal and stamina amounts are applied once per feast. The regen multiplier and
            // duration below describe the buff that lasts for the feast, 45 seconds by default.
            WerewolfRawMeatHeal = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Raw Meat Immediate Health", 10f, new ConfigDescription("Immediate health restored by a raw-meat feast.", new AcceptableValueRange<float>(0f, 200f)));
            WerewolfRawMeatStamina = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Raw Meat Immediate Stamina", 15f, new ConfigDescription("Immediate stamina restored by a raw-meat feast.", new AcceptableValueRange<float>(0f, 200f)));
            WerewolfRawMeatRegenMultiplier = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Raw Meat Health Regen Multiplier", 1.20f, new ConfigDescription("Health regeneration multiplier while Feral Feast is active.", new AcceptableValueRange<float>(0f, 5f)));
            WerewolfRawMeatFeastDuration = plugin.SyncedConfig("Race Special - Werewolf Moon Curse", "Raw Meat Feast Duration", 45f, new ConfigDescription("Feral Feast duration in seconds.", new AcceptableValueRange<float>(1f, 600f)));
            WerewolfBloodScentEnabled = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Enable Blood Scent", true, "Shows a local blood trail towards nearby wounded prey during the forced lunar form.");
            // A fraction of maximum health, not a percentage. At 0.30, prey with 100 max health
            // qualifies at 30 health or less.
            WerewolfBloodScentHealthThreshold = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Blood Scent Health Threshold", 0.30f, new ConfigDescription("Maximum remaining health fraction for prey detection. 0.30 = 30%.", new AcceptableValueRange<float>(0.01f, 1f)));
            WerewolfBloodScentRadius = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Blood Scent Radius", 100f, new ConfigDescription("Maximum detection radius in metres.", new AcceptableValueRange<float>(1f, 250f)));
            // Kept at 0.2 seconds or more so the scan cannot run every frame. At the default of
            // 0.75 it runs about 1.3 times per second.
            WerewolfBloodScentScanInterval = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Blood Scent Scan Interval", 0.75f, new ConfigDescription("Seconds between prey scans. Higher values use less CPU.", new AcceptableValueRange<float>(0.2f, 5f)));
            WerewolfBloodScentMeatTargetsOnly = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Blood Scent Meat Targets Only", true, "If true, Blood Scent only tracks creatures whose configured drops contain meat.");
            WerewolfPredatorEnabled = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Enable Predator", true, "Allows creatures killed by a Werewolf player to yield an additional hide drop.");
            // A fraction from 0 to 1. At 0.15, roughly one kill in seven yields the extra hide.
            WerewolfPredatorExtraHideChance = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Predator Extra Hide Chance", 0.15f, new ConfigDescription("Chance to create an additional hide drop. 0.15 = 15%.", new AcceptableValueRange<float>(0f, 1f)));
            // The minimum and maximum are each clamped to 1 to 20 on their own. With both at the
            // default of 1, the extra drop is always a stack of one.
            WerewolfPredatorExtraHideMin = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Predator Extra Hide Minimum", 1, new ConfigDescription("Minimum extra hide stack.", new AcceptableValueRange<int>(1, 20)));
            WerewolfPredatorExtraHideMax = plugin.SyncedConfig("Race Passive - Werewolf Hunt", "Predator Extra Hide Maximum", 1, new ConfigDescription("Maximum extra hide stack.", new AcceptableValueRange<int>(1, 20)));
            // Worked example from the descriptions: a 20 unarmed base becomes a 24 bite at 1.20.
            // The 0.45 Pierce share below makes that 10.8 Pierce and 13.2 Slash.
            WerewolfMoonBiteDamageMultiplier = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Bite Damage Multiplier", 1.20f, new ConfigDescription("Multiplier applied to the Unarmed-derived bite damage.", new AcceptableValueRange<float>(0f, 5f)));
            WerewolfMoonBitePierceShare = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Bite Pierce Share", 0.45f, new ConfigDescription("Fraction of bite damage converted to Pierce; the remainder is Slash.", new AcceptableValueRange<float>(0f, 1f)));
            // The bite's cost and cooldown are separate values from those of the leap bound below,
            // so the two attacks can be tuned independently.
            WerewolfMoonBiteStaminaCost = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Bite Stamina Cost", 16f, new ConfigDescription("Stamina cost of right-click Bite.", new AcceptableValueRange<float>(0f, 200f)));
            WerewolfMoonBiteCooldown = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Bite Cooldown", 0.8f, new ConfigDescription("Bite cooldown in seconds.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Worked example: a 20 unarmed base becomes a 29 leap at 1.45. The 0.35 Blunt share
            // below makes that 10.15 Blunt and 18.85 Slash.
            WerewolfMoonLeapDamageMultiplier = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Leap Damage Multiplier", 1.45f, new ConfigDescription("Multiplier applied to the Unarmed-derived leap damage.", new AcceptableValueRange<float>(0f, 5f)));
            WerewolfMoonLeapBluntShare = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Leap Blunt Share", 0.35f, new ConfigDescription("Fraction of leap damage converted to Blunt; the remainder is Slash.", new AcceptableValueRange<float>(0f, 1f)));
            WerewolfMoonLeapStaminaCost = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Leap Stamina Cost", 28f, new ConfigDescription("Stamina cost of middle-click Leap.", new AcceptableValueRange<float>(0f, 200f)));
            WerewolfMoonLeapCooldown = plugin.SyncedConfig("Race Special - Werewolf Moon Combat", "Leap Cooldown", 1.6f, new ConfigDescription("Leap cooldown in seconds.", new AcceptableValueRange<float>(0.1f, 15f)));
        }

        /// <summary>
        /// The parameters line up in order with the keys bound below, so a call site must pass the
        /// defaults in exactly that order. Because many of them are floats, a value swapped between
        /// two float parameters still compiles and silently lands on the wrong setting. Every key
        /// is bound under the given group, which lets different races reuse the same key names.
        /// Each call returns a new config object.
        /// </summary>
        private static LNE_RaceBalanceConfig BindRace(
        ObleToPlugin plugin,
        string group,
        float healthBonus, float staminaBonus, float eitrBonus, float armorBonus, float carryWeightBonus,
        float movementSpeedModifier, float noiseModifier, float healthRegenMultiplier, float staminaRegenMultiplier, float eitrRegenMultiplier,
        float runStaminaDrainModifier, float meleeStaminaCostModifier, float eitrCostModifier,
        float fireDamageModifier, float frostDamageModifier, float lightningDamageModifier, float poisonDamageModifier, float spiritDamageModifier,
        float bluntDamageModifier, float slashDamageModifier, float pierceDamageModifier,
        float allDamageModifier, float critChance, float critDamage, float attackSpeedModifier, float staggerDamageModifier,
        float lifeStealChance, float lifeStealPercent,
        float backstabBonusModifier, float armorPenetrationModifier, float damageVsUndeadModifier,
        string damageMods, string skills)
        {
            // This fresh object is filled one entry at a time and returned, so no state is shared
            // between races.
            LNE_RaceBalanceConfig cfg = new LNE_RaceBalanceConfig();
            // Per the description, base health is 25, so the lower bound of -25 can bring a race
            // down to zero health. The default example of 10 gives 35.
            cfg.HealthBonus = plugin.SyncedConfig(group, "Health Bonus", healthBonus, new ConfigDescription("Real health bonus. Vanilla base health is 25. Recommended range: -10 to 20.", new AcceptableValueRange<float>(-25f, 50f)));
            // With base stamina at 50, the allowed range of -50 to 50 spans from zero stamina up
            // to double.
            cfg.StaminaBonus = plugin.SyncedConfig(group, "Stamina Bonus", staminaBonus, new ConfigDescription("Real stamina bonus. Vanilla base stamina is 50. Recommended range: -10 to 20.", new AcceptableValueRange<float>(-50f, 50f)));
            cfg.EitrBonus = plugin.SyncedConfig(group, "Eitr Bonus", eitrBonus, new ConfigDescription("Eitr bonus.", new AcceptableValueRange<float>(0f, 100f)));
            cfg.ArmorBonus = plugin.SyncedConfig(group, "Armor Bonus", armorBonus, new ConfigDescription("Armor bonus. Recommended range: 0 to 3.", new AcceptableValueRange<float>(0f, 10f)));
            cfg.CarryWeightBonus = plugin.SyncedConfig(group, "Carry Weight Bonus", carryWeightBonus, new ConfigDescription("Carry weight bonus.", new AcceptableValueRange<float>(0f, 300f)));
            // A fraction of base speed limited to plus or minus 25%. At 0.05, a base speed of 4
            // becomes 4.2.
            cfg.MovementSpeedModifier = plugin.SyncedConfig(group, "Movement Speed Modifier", movementSpeedModifier, new ConfigDescription("Movement speed modifier. 0.05 = +5%, -0.05 = -5%.", new AcceptableValueRange<float>(-0.25f, 0.25f)));
            cfg.NoiseModifier = plugin.SyncedConfig(group, "Noise Modifier", noiseModifier, new ConfigDescription("Noise modifier. -0.20 = quieter, 0.20 = louder.", new AcceptableValueRange<float>(-1f, 2f)));
            // The three regen entries are multipliers rather than offsets: 1 is neutral, 0 stops
            // regeneration, and the cap is 3.
            cfg.HealthRegenMultiplier = plugin.SyncedConfig(group, "Health Regen Multiplier", healthRegenMultiplier, new ConfigDescription("Health regeneration multiplier. 1 = normal, 1.05 = +5%, 0.90 = -10%.", new AcceptableValueRange<float>(0f, 3f)));
            cfg.StaminaRegenMultiplier = plugin.SyncedConfig(group, "Stamina Regen Multiplier", staminaRegenMultiplier, new ConfigDescription("Stamina regeneration multiplier. 1 = normal.", new AcceptableValueRange<float>(0f, 3f)));
            cfg.EitrRegenMultiplier = plugin.SyncedConfig(group, "Eitr Regen Multiplier", eitrRegenMultiplier, new ConfigDescription("Eitr regeneration multiplier. 1 = normal.", new AcceptableValueRange<float>(0f, 3f)));
            // The three cost modifiers share the range -0.75 to 1. A cost can therefore be cut by
            // at most 75%, as when 40 drops to 10, or at most doubled.
            cfg.RunStaminaDrainModifier = plugin.SyncedConfig(group, "Run Stamina Drain Modifier", runStaminaDrainModifier, new ConfigDescription("Run stamina drain modifier. -0.05 = 5% less cost.", new AcceptableValueRange<float>(-0.75f, 1f)));
            cfg.MeleeStaminaCostModifier = plugin.SyncedConfig(group, "Melee Stamina Cost Modifier", meleeStaminaCostModifier, new ConfigDescription("Melee attack stamina cost modifier. -0.05 = 5% less cost.", new AcceptableValueRange<float>(-0.75f, 1f)));
            cfg.EitrCostModifier = plugin.SyncedConfig(group, "Eitr Cost Modifier", eitrCostModifier, new ConfigDescription("Eitr cost modifier. -0.10 = 10% less cost.", new AcceptableValueRange<float>(-0.75f, 1f)));
            // The eight elemental and physical damage modifiers bound from here down, along with
            // the all-damage one, are offsets limited to plus or minus 50%. At 0.05, 100 damage
            // becomes 105.
            cfg.FireDamageModifier = plugin.SyncedConfig(group, "Fire Damage Modifier", fireDamageModifier, new ConfigDescription("Fire damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.FrostDamageModifier = plugin.SyncedConfig(group, "Frost Damage Modifier", frostDamageModifier, new ConfigDescription("Frost damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.LightningDamageModifier = plugin.SyncedConfig(group, "Lightning Damage Modifier", lightningDamageModifier, new ConfigDescription("Lightning damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.PoisonDamageModifier = plugin.SyncedConfig(group, "Poison Damage Modifier", poisonDamageModifier, new ConfigDescription("Poison damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.SpiritDamageModifier = plugin.SyncedConfig(group, "Spirit Damage Modifier", spiritDamageModifier, new ConfigDescription("Spirit damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.BluntDamageModifier = plugin.SyncedConfig(group, "Blunt Damage Modifier", bluntDamageModifier, new ConfigDescription("Blunt damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.SlashDamageModifier = plugin.SyncedConfig(group, "Slash Damage Modifier", slashDamageModifier, new ConfigDescription("Slash damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.PierceDamageModifier = plugin.SyncedConfig(group, "Pierce Damage Modifier", pierceDamageModifier, new ConfigDescription("Pierce damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.AllDamageModifier = plugin.SyncedConfig(group, "All Damage Modifier", allDamageModifier, new ConfigDescription("All damage modifier. 0.03 = +3%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            // A probability from 0 to 1, whereas Critical Damage below is an extra fraction of up
            // to 3. At 0.20, a 50 hit lands as 60 on a crit.
            cfg.CritChance = plugin.SyncedConfig(group, "Critical Chance", critChance, new ConfigDescription("Critical chance. 0.04 = 4%.", new AcceptableValueRange<float>(0f, 1f)));
            cfg.CritDamage = plugin.SyncedConfig(group, "Critical Damage", critDamage, new ConfigDescription("Critical damage bonus. 0.20 = +20% damage on crit.", new AcceptableValueRange<float>(0f, 3f)));
            cfg.AttackSpeedModifier = plugin.SyncedConfig(group, "Attack Speed Modifier", attackSpeedModifier, new ConfigDescription("Attack speed modifier. 0.04 = +4%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.StaggerDamageModifier = plugin.SyncedConfig(group, "Stagger Damage Modifier", staggerDamageModifier, new ConfigDescription("Stagger damage modifier. 0.05 = +5%.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            cfg.LifeStealChance = plugin.SyncedConfig(group, "Life Steal Chance", lifeStealChance, new ConfigDescription("Lifesteal chance. 0.15 = 15%. 0 means always if Life Steal Percent is above 0.", new AcceptableValueRange<float>(0f, 1f)));
            // Unlike the fraction-based fields, this one uses whole percent, 0 to 25. At 4,
            // dealing 50 damage heals 2.
            cfg.LifeStealPercent = plugin.SyncedConfig(group, "Life Steal Percent Of Damage", lifeStealPercent, new ConfigDescription("Percent of dealt damage healed. 4 = 4%.", new AcceptableValueRange<float>(0f, 25f)));
            cfg.BackstabBonusModifier = plugin.SyncedConfig(group, "Backstab Bonus Modifier", backstabBonusModifier, new ConfigDescription("Backstab bonus modifier. 0.08 = +8%.", new AcceptableValueRange<float>(0f, 1f)));
            // A fraction of the target's armor that is ignored. At 0.04, a target with 100 armor
            // is calculated as having 96.
            cfg.ArmorPenetrationModifier = plugin.SyncedConfig(group, "Armor Penetration Modifier", armorPenetrationModifier, new ConfigDescription("Armor penetration modifier. 0.04 = 4% less armor on target while calculating damage.", new AcceptableValueRange<float>(0f, 1f)));
            cfg.DamageVsUndeadModifier = plugin.SyncedConfig(group, "Damage Vs Undead Modifier", damageVsUndeadModifier, new ConfigDescription("Damage modifier against undead. 0.05 = +5%.", new AcceptableValueRange<float>(0f, 1f)));
            // Stored as raw text. Nothing here checks its format; parsing the DamageType:Modifier
            // pairs happens wherever the value is read.
            cfg.DamageMods = plugin.SyncedConfig(group, "Damage Mods", damageMods, "Resistances and weaknesses. Format: DamageType:Modifier, DamageType:Modifier. Example: Fire:Weak, Poison:Resistant. Damage types: Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit. Modifiers: Normal, Resistant, VeryResistant, Weak, VeryWeak, Immune, Ignore.");
            // Also stored as text, in Skill:Value pairs. Passing an empty string as the default
            // leaves the race with no skill bonuses unless the entry is edited.
            cfg.Skills = plugin.SyncedConfig(group, "Skills", skills, "Skill bonuses. Format: Skill:Value, Skill:Value. Example: Axes:5, Blocking:3. Leave empty to disable skill bonuses for this race.");
            // The returned object holds references to the live config entries, so later changes to
            // the values are seen through it without binding again.
            return cfg;
        }
    }
}
