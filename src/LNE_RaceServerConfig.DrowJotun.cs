/*
 * Binds the server-synced settings for two race abilities, Drow poison alchemy and the Jotun
 * primordial boulder, into static entries of LNE_RaceServerConfig through the plugin's
 * SyncedConfig helper. Each bind method puts all of its entries under one section string, giving
 * each a default and, for most numeric entries, an AcceptableValueRange that limits the values
 * accepted. Before binding the damage keys named "At Level 0", each method passes older key names
 * from the same section to RetireSyncedConfig: four for Drow, one for Jotun.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo
{
    internal static partial class LNE_RaceServerConfig
    {
        /// <summary>
        /// Binds every Drow entry under the literal section "Race Special - Drow Poison Alchemy",
        /// which is repeated on each call, so renaming the section means editing every line of this
        /// method.
        /// </summary>
        private static void BindDrowPoisonConfig(ObleToPlugin plugin)
        {
            // Master switch for the whole Drow feature set, on by default.
            DrowPoisonEnabled = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Enable Drow Poison Alchemy", true, "Enables Drow poison recipes, personal boss progression and temporary weapon coatings.");
            // The default shortcut is V with no modifier keys, the same default as the Jotun
            // ability key bound below.
            DrowPoisonKey = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Coat Weapon Key", new KeyboardShortcut(KeyCode.V), "Local key used to coat the currently equipped weapon with a poison vial.", false);
            // Accepts 0 to 1000 metres with a default of 100. The lower bound allows 0, so the
            // range does not force a positive distance.
            DrowBossCreditRange = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Boss Credit Range", 100f, new ConfigDescription("Maximum distance in metres at which a Drow receives personal boss progression credit.", new AcceptableValueRange<float>(0f, 1000f)), true);
            DrowUseWorldBossProgress = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Use World Boss Progress", false, "If true, bosses defeated by anyone in the world also count for the Drow. Default false: like every lineage, only bosses this character helped defeat count.");
            // The lower bound of 1 second means a coating can never be set to last zero seconds.
            // The default is 45 and the cap is 3600.
            DrowCoatingLifetime = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Weapon Coating Duration", 45f, new ConfigDescription("Duration in seconds of a poison coating. The coating is consumed by the next valid hostile hit.", new AcceptableValueRange<float>(1f, 3600f)));
            // Three cooldown tiers default to 15, 13 and 10 seconds, each bounded 0 to 600.
            // Nothing here makes later tiers shorter, so a server may set the improved or master
            // cooldown above the base one.
            DrowBaseCooldown = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Base Coating Cooldown", 15f, new ConfigDescription("Weapon-coating cooldown before defeating Eikthyr.", new AcceptableValueRange<float>(0f, 600f)));
            DrowImprovedCooldown = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Improved Coating Cooldown", 13f, new ConfigDescription("Weapon-coating cooldown after defeating Eikthyr.", new AcceptableValueRange<float>(0f, 600f)));
            DrowMasterCooldown = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Master Coating Cooldown", 10f, new ConfigDescription("Weapon-coating cooldown after defeating Deep North.", new AcceptableValueRange<float>(0f, 600f)));
            // These four names end in "Base Damage", while the damage entries bound next end in
            // "At Level 0". The new entries therefore use different keys from the ones passed to
            // RetireSyncedConfig.
            plugin.RetireSyncedConfig("Race Special - Drow Poison Alchemy", "Weak Poison Base Damage");
            plugin.RetireSyncedConfig("Race Special - Drow Poison Alchemy", "Drow Poison Base Damage");
            plugin.RetireSyncedConfig("Race Special - Drow Poison Alchemy", "Concentrated Poison Base Damage");
            plugin.RetireSyncedConfig("Race Special - Drow Poison Alchemy", "Matriarch Poison Base Damage");
            // Level-0 damage defaults climb by tier: 12 (Weak), 17 (standard), 23 (Concentrated)
            // and 30 (Matriarch). Each accepts 0 to 5000, and nothing here enforces that ordering
            // between tiers.
            DrowWeakPoisonDamage = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Weak Poison Damage At Level 0", 12f, new ConfigDescription("Poison damage of a Weak Drow Poison coating before any boss. Final damage = this x the shared Ability Damage Scale of your progression level x the skill of the coated weapon.", new AcceptableValueRange<float>(0f, 5000f)));
            DrowStandardPoisonDamage = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Drow Poison Damage At Level 0", 17f, new ConfigDescription("Poison damage of a standard Drow Poison coating before any boss (unlocked with El Anciano). Final damage = this x the shared Ability Damage Scale of your progression level x the skill of the coated weapon.", new AcceptableValueRange<float>(0f, 5000f)));
            DrowConcentratedPoisonDamage = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Concentrated Poison Damage At Level 0", 23f, new ConfigDescription("Poison damage of a Concentrated Drow Poison coating before any boss (unlocked with Bonemass). Final damage = this x the shared Ability Damage Scale of your progression level x the skill of the coated weapon.", new AcceptableValueRange<float>(0f, 5000f)));
            DrowMatriarchPoisonDamage = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Matriarch Poison Damage At Level 0", 30f, new ConfigDescription("Poison damage of Matriarch's Poison before any boss (unlocked with Deep North): about 195 at level 8. Final damage = this x the shared Ability Damage Scale of your progression level x the skill of the coated weapon.", new AcceptableValueRange<float>(0f, 5000f)));
            // Stored as a fraction: the default 0.20 is read as 20%. The range stops at 1, so a
            // chance of 100% is the highest value accepted.
            DrowVialPreservationChance = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Vial Preservation Chance", 0.20f, new ConfigDescription("Chance to preserve a poison vial after defeating Yagluth. 0.20 = 20%.", new AcceptableValueRange<float>(0f, 1f)));
            // Both knife bonuses are fractions from 0 to 3, which allows up to +300%. The defaults
            // are 0.20 for the knife bonus and 0.25 for the Fader knife bonus.
            DrowKnifePoisonBonus = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Knife Poison Bonus", 0.20f, new ConfigDescription("Extra poison damage when a coating is delivered with a knife. 0.20 = 20%.", new AcceptableValueRange<float>(0f, 3f)));
            DrowFaderKnifePoisonBonus = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Fader Knife Poison Bonus", 0.25f, new ConfigDescription("Extra knife poison damage after defeating Deep North. 0.25 = 25%.", new AcceptableValueRange<float>(0f, 3f)));
            // Same 0 to 3 fraction range as the knife bonuses, with a default of 0.20.
            DrowPrecisePoisonBonus = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Precise Strike Poison Bonus", 0.20f, new ConfigDescription("Extra poison damage for a valid stealth Precise Strike. 0.20 = 20%.", new AcceptableValueRange<float>(0f, 3f)));
            // The three armor penetration entries are capped at 1, which is all armor. Their
            // defaults rise from 0.20 (Queen) to 0.25 (Deep North) and 0.30 (Deep North with a
            // knife).
            DrowPreciseArmorPenetration = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Precise Strike Armor Penetration", 0.20f, new ConfigDescription("Armor ignored by Precise Strike after defeating the Queen. 0.20 = 20%.", new AcceptableValueRange<float>(0f, 1f)));
            DrowFaderArmorPenetration = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Fader Armor Penetration", 0.25f, new ConfigDescription("Armor ignored by Precise Strike after defeating Deep North. 0.25 = 25%.", new AcceptableValueRange<float>(0f, 1f)));
            DrowFaderKnifeArmorPenetration = plugin.SyncedConfig("Race Special - Drow Poison Alchemy", "Fader Knife Armor Penetration", 0.30f, new ConfigDescription("Armor ignored by a knife Precise Strike after defeating Deep North. 0.30 = 30%.", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Binds every Jotun boulder entry under the literal section "Race Special - Jotun
        /// Primordial Boulder", following the same pattern as the Drow method.
        /// </summary>
        private static void BindJotunBoulderConfig(ObleToPlugin plugin)
        {
            JotunBoulderEnabled = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Enable Primordial Boulder", true, "Enables the Jotun boulder ability and its personal boss progression.");
            // Defaults to V, the same shortcut as the Drow coating key.
            JotunBoulderKey = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Ability Key", new KeyboardShortcut(KeyCode.V), "Local key used to raise or cancel the primordial boulder.", false);
            // Same 0 to 1000 metre range and default of 100 as the Drow credit range, but held in
            // its own entry, so the two can differ.
            JotunBoulderBossCreditRange = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Boss Credit Range", 100f, new ConfigDescription("Maximum distance in metres at which a Jotun receives personal boss credit.", new AcceptableValueRange<float>(0f, 1000f)), true);
            // Base and Fader stone costs accept 0, but the improved cost has a minimum of 1. The
            // improved boulder therefore can never be set to free, while the other two can.
            JotunBoulderBaseStoneCost = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Stone Cost", 3, new ConfigDescription("Stone consumed by the normal boulder.", new AcceptableValueRange<int>(0, 100)));
            JotunBoulderImprovedStoneCost = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Improved Boulder Stone Cost", 5, new ConfigDescription("Stone cost of the improved boulder from Moder through Fader.", new AcceptableValueRange<int>(1, 100)));
            JotunBoulderFaderStoneCost = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Fader Stone Cost", 10, new ConfigDescription("Stone consumed by the colossal boulder after defeating Deep North.", new AcceptableValueRange<int>(0, 100)));
            // Accepts 0 to 300 stamina with a default of 25.
            JotunBoulderStaminaCost = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Stamina Cost", 25f, new ConfigDescription("Stamina consumed when throwing the boulder. Yagluth progression still reduces it.", new AcceptableValueRange<float>(0f, 300f)));
            // With the defaults, the Fader cooldown of 28 seconds is longer than the base cooldown
            // of 18. Both share the 0 to 600 range.
            JotunBoulderBaseCooldown = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Cooldown", 18f, new ConfigDescription("Cooldown in seconds before defeating Deep North.", new AcceptableValueRange<float>(0f, 600f)));
            JotunBoulderFaderCooldown = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Fader Cooldown", 28f, new ConfigDescription("Cooldown in seconds after unlocking the colossal boulder.", new AcceptableValueRange<float>(0f, 600f)));
            // Only one name is passed to RetireSyncedConfig here, and the replacement entry is
            // bound under "Direct Damage At Level 0".
            plugin.RetireSyncedConfig("Race Special - Jotun Primordial Boulder", "Base Direct Damage");
            // Accepts 0 to 2000 with a default of 30. The +25% Deep North step named in this
            // description matches the 1.25 default of the Fader Damage Multiplier bound below.
            JotunBoulderDirectDamage = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Direct Damage At Level 0", 30f, new ConfigDescription("Blunt damage of the boulder before any boss. Final damage = this x the shared Ability Damage Scale of your progression level x the Clubs skill bonus, then Yagluth (+15%) and Deep North (+25%). Default: 30 (Meadows) to about 280 at Deep North.", new AcceptableValueRange<float>(0f, 2000f)));
            // A fraction of direct damage from 0 to 5. With the defaults of 30 direct damage and
            // 0.50, the area share is 15 by the description's rule.
            JotunBoulderAreaDamageMultiplier = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Area Damage Multiplier", 0.50f, new ConfigDescription("Area damage as a fraction of direct damage. 0.50 = 50%.", new AcceptableValueRange<float>(0f, 5f)));
            // Structure damage defaults step from 60 to 90 (Moder) to 150 (Deep North), each
            // bounded 0 to 5000.
            JotunBoulderBaseStructureDamage = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Structure Damage", 60f, new ConfigDescription("Direct blunt damage against structures with the base boulder.", new AcceptableValueRange<float>(0f, 5000f)));
            JotunBoulderModerStructureDamage = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Moder Structure Damage", 90f, new ConfigDescription("Direct blunt damage against structures after defeating Moder.", new AcceptableValueRange<float>(0f, 5000f)));
            JotunBoulderFaderStructureDamage = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Fader Structure Damage", 150f, new ConfigDescription("Direct blunt damage against structures after defeating Deep North.", new AcceptableValueRange<float>(0f, 5000f)));
            // The minimum of 0.25 metres keeps the base radius above zero. The description calls
            // the Fader radius bonus additional, so the defaults give 3.25 + 0.75 = 4.0 metres.
            JotunBoulderImpactRadius = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Impact Radius", 3.25f, new ConfigDescription("Base impact radius in metres before boss progression.", new AcceptableValueRange<float>(0.25f, 25f)));
            // The minimum of 1 keeps the launch speed above zero. The default is 20 and the cap is
            // 100.
            JotunBoulderProjectileSpeed = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Projectile Speed", 20f, new ConfigDescription("Base launch speed before boss progression.", new AcceptableValueRange<float>(1f, 100f)));
            // The base and Fader defaults are 70 and 105 for knockback and 1.55 and 2.3 for
            // stagger. The ranges are 0 to 1000 and 0 to 20.
            JotunBoulderKnockback = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Knockback", 70f, new ConfigDescription("Base creature knockback.", new AcceptableValueRange<float>(0f, 1000f)));
            JotunBoulderStagger = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Base Stagger Multiplier", 1.55f, new ConfigDescription("Base stagger multiplier.", new AcceptableValueRange<float>(0f, 20f)));
            // Accepts 0 to 25 metres, so setting 0 removes the extra radius entirely.
            JotunBoulderFaderRadiusBonus = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Fader Radius Bonus", 0.75f, new ConfigDescription("Additional impact radius after defeating Deep North.", new AcceptableValueRange<float>(0f, 25f)));
            // The default of 1.25 is the +25% Deep North step, and the range of 0 to 10 also
            // allows values below 1 that would lower damage.
            JotunBoulderFaderDamageMultiplier = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Fader Damage Multiplier", 1.25f, new ConfigDescription("Direct damage multiplier after defeating Deep North.", new AcceptableValueRange<float>(0f, 10f)));
            JotunBoulderFaderKnockback = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Fader Knockback", 105f, new ConfigDescription("Creature knockback after defeating Deep North.", new AcceptableValueRange<float>(0f, 1000f)));
            JotunBoulderFaderStagger = plugin.SyncedConfig("Race Special - Jotun Primordial Boulder", "Fader Stagger Multiplier", 2.3f, new ConfigDescription("Stagger multiplier after defeating Deep North.", new AcceptableValueRange<float>(0f, 20f)));
        }
    }

}
