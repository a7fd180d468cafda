/*
 * Registers the server-synced configuration for racial progression and for the Dwarf, Dvergr and
 * Goblin passives, storing each returned entry in a static member of LNE_RaceServerConfig. Every
 * entry goes through plugin.SyncedConfig with a section name, a key, a default, a description and
 * a trailing true argument, and numeric entries mostly carry an AcceptableValueRange that BepInEx
 * uses to clamp loaded values. The four binders are independent of one another except that each
 * member is assigned only once its binder runs. The Goblin binder also rewrites four pickpocket
 * values after binding them, so that check has to stay below those four bindings.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo
{
    internal static partial class LNE_RaceServerConfig
    {
        /// <summary>
        /// Binds the three shared progression settings that racial abilities read. The damage scale
        /// is stored as one raw string, and nothing here parses it or checks that it holds nine
        /// numbers.
        /// </summary>
        private static void BindRaceProgressionConfig(ObleToPlugin plugin)
        {
            // Defaults to BossCount. The remaining modes and the level-8 rule are described only
            // in the text, not enforced here.
            RaceBossProgressMode = plugin.SyncedConfig(
                "Race Progression - Shared",
                "Boss Progress Rule",
                LNE_BossProgressMode.BossCount,
                "How personal boss victories become the racial progression level (0-8) used by every lineage ability. BossCount: each different boss counts once (helping against Fader with a new character gives one level, not seven). InOrder: only bosses defeated in order from Eikthyr count. HighestBoss: legacy rule, the strongest boss sets the level. Level 8 always needs Deep North. The Goblin keeps its own rule.",
                true);
            // The default holds nine values, one for each level 0 to 8. For example, level 3 picks
            // the fourth value, 2.7, so per the description an ability dealing 10 damage at level
            // 0 would deal 27.
            RaceAbilityPowerByLevel = plugin.SyncedConfig(
                "Race Progression - Shared",
                "Ability Damage Scale By Level",
                "1, 1.5, 2.1, 2.7, 3.4, 4.2, 5.1, 6.08, 6.5",
                "Nine comma-separated multipliers for progression levels 0-8 (0 = no boss, 8 = Deep North). Every damaging racial ability multiplies its level-0 damage by this value, so abilities keep pace with each biome. Default follows vanilla weapon growth from the Meadows to Deep North.",
                true);
            // The 0 to 2 range caps the bonus at +200% at skill 100. With the default 0.25, the
            // description's linear rule gives +12.5% at skill 50.
            RaceAbilitySkillBonus = plugin.SyncedConfig(
                "Race Progression - Shared",
                "Ability Skill Bonus At Skill 100",
                0.25f,
                new ConfigDescription(
                    "Extra damage of racial abilities at skill level 100, linear from level 0. Each ability uses its own skill (stomp and boulder: Clubs; arcane, fire and frost: Elemental Magic; fel: Blood Magic; poison: the coated weapon). 0.25 = +25%.",
                    new AcceptableValueRange<float>(0f, 2f)),
                true);
        }

        /// <summary>
        /// Binds the Dwarf forge and mining entries, including one repair percentage per boss stage
        /// and twelve forge-quality bounds.
        /// </summary>
        private static void BindDwarfPassiveConfig(ObleToPlugin plugin)
        {
            DwarfRepairEnabled = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Inventory Repair Enabled", true, "Alt + right click repairs one item in your own inventory. Requires personal boss progress and at least one recorded craft of that item type on this character.", true);
            // The range keeps the cooldown between 1 second and 1 hour.
            DwarfRepairCooldown = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Inventory Repair Cooldown", 60f, new ConfigDescription("Shared cooldown in seconds, saved on the character across logout and race changes.", new AcceptableValueRange<float>(1f, 3600f)), true);
            DwarfRepairMaterialTiers = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Inventory Repair Material Tiers", "", "Legacy setting, no longer used. Inventory repair now requires this character to have crafted the item type at least once; materials do not restrict repair.", true);
            DwarfRepairNorthBossPrefabs = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Deep North Boss Prefabs", "", "Legacy setting, no longer used. Progress requires the exact final phase FrozenKing_p3.", true);
            DwarfRepairNorthPrivateKey = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Deep North Personal Key", "", "Legacy setting, no longer used. The verified personal key is defeated_frozenking_p3.", true);
            // Position is the boss stage from 0 to 8. The stage-0 name "None" never becomes a key
            // because the loop below starts at 1.
            string[] names = { "None", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North" };
            // Parallel to names and of the same length, so defaults[i] is the percentage for stage
            // i.
            float[] defaults = { 0f, 15f, 27f, 39f, 51f, 63f, 75f, 87f, 100f };
            // Binds eight entries with keys such as "Inventory Repair 1 Eikthyr Percent" through
            // "Inventory Repair 8 Deep North Percent". Index 8 is written, so DwarfRepairPercent
            // must have at least nine slots, and slot 0 is never assigned here.
            for (int i = 1; i < names.Length; i++) DwarfRepairPercent[i] = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Inventory Repair " + i + " " + names[i] + " Percent", defaults[i], new ConfigDescription("Percent of maximum durability restored per use; never exceeds maximum durability. Highest personal boss stage applies.", new AcceptableValueRange<float>(0f, 100f)), true);
            // A single switch covers all three mining passives bound below.
            DwarfMiningPassiveEnabled = plugin.SyncedConfig("Race Passive - Dwarf Mining", "Enable Mining Passives", true, "Enables Dwarven mining damage, Dwarven Find and Master Stroke.", true);
            // The multiplier ranges from 0 to 5. A value of 1 leaves pickaxe damage unchanged, and
            // a value below 1 reduces it.
            DwarfMiningDamageMultiplier = plugin.SyncedConfig("Race Passive - Dwarf Mining", "Pickaxe Damage Multiplier", 1.15f, new ConfigDescription("Pickaxe damage multiplier. 1.15 = +15%.", new AcceptableValueRange<float>(0f, 5f)), true);
            DwarfExtraOreChance = plugin.SyncedConfig("Race Passive - Dwarf Mining", "Dwarven Find Chance", 0.05f, new ConfigDescription("Chance to obtain extra ore from a valid mining hit. 0.05 = 5%.", new AcceptableValueRange<float>(0f, 1f)), true);
            // Minimum and maximum are clamped separately to 0 to 100, and nothing here requires
            // the minimum to be at or below the maximum.
            DwarfExtraOreMin = plugin.SyncedConfig("Race Passive - Dwarf Mining", "Dwarven Find Minimum Ore", 1, new ConfigDescription("Minimum extra ore granted by Dwarven Find.", new AcceptableValueRange<int>(0, 100)), true);
            DwarfExtraOreMax = plugin.SyncedConfig("Race Passive - Dwarf Mining", "Dwarven Find Maximum Ore", 3, new ConfigDescription("Maximum extra ore granted by Dwarven Find.", new AcceptableValueRange<int>(0, 100)), true);
            // Defaults to 0.5%, far rarer than the 5% extra-ore chance above.
            DwarfMasterStrokeChance = plugin.SyncedConfig("Race Passive - Dwarf Mining", "Master Stroke Chance", 0.005f, new ConfigDescription("Chance for a valid pickaxe hit to break the complete deposit. 0.005 = 0.5%.", new AcceptableValueRange<float>(0f, 1f)), true);
            // Per its description, this toggle affects only new crafts, and items already marked
            // keep their stored bonuses.
            DwarfForgePassiveEnabled = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Enable Forge Passive", true, "Allows newly crafted Dwarf equipment to roll a forge quality. Existing marked items keep their stored bonuses.", true);
            // The three chances are separate values. Per the descriptions, Masterwork is tried
            // first, then Exceptional, then Well Forged. With the defaults that cascade gives 1%
            // Masterwork, 0.99 × 5% = 4.95% Exceptional and 0.99 × 0.95 × 10% ≈ 9.41% Well Forged.
            DwarfWellForgedChance = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Well Forged Chance", 0.10f, new ConfigDescription("Chance to roll Well Forged after higher qualities fail. 0.10 = 10%.", new AcceptableValueRange<float>(0f, 1f)), true);
            DwarfExceptionalChance = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Exceptional Chance", 0.05f, new ConfigDescription("Chance to roll Exceptional after Masterwork fails. 0.05 = 5%.", new AcceptableValueRange<float>(0f, 1f)), true);
            DwarfMasterworkChance = plugin.SyncedConfig("Race Passive - Dwarf Forge", "Masterwork Chance", 0.01f, new ConfigDescription("Chance to roll Masterwork. 0.01 = 1%.", new AcceptableValueRange<float>(0f, 1f)), true);
            // Twelve min/max pairs follow, covering stat and durability for each of the three
            // qualities. The default ranges widen and rise by tier, for example stat 2–4, then
            // 4–8, then 8–12. Nothing here ensures a minimum does not exceed its maximum.
            DwarfWellForgedStatMin = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Well Forged Stat Minimum", 2);
            DwarfWellForgedStatMax = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Well Forged Stat Maximum", 4);
            DwarfWellForgedDurabilityMin = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Well Forged Durability Minimum", 3);
            DwarfWellForgedDurabilityMax = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Well Forged Durability Maximum", 7);
            DwarfExceptionalStatMin = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Exceptional Stat Minimum", 4);
            DwarfExceptionalStatMax = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Exceptional Stat Maximum", 8);
            DwarfExceptionalDurabilityMin = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Exceptional Durability Minimum", 7);
            DwarfExceptionalDurabilityMax = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Exceptional Durability Maximum", 13);
            DwarfMasterworkStatMin = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Masterwork Stat Minimum", 8);
            DwarfMasterworkStatMax = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Masterwork Stat Maximum", 12);
            DwarfMasterworkDurabilityMin = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Masterwork Durability Minimum", 12);
            DwarfMasterworkDurabilityMax = BindForgePercent(plugin, "Race Passive - Dwarf Forge", "Masterwork Durability Maximum", 18);
        }

        /// <summary>
        /// Shared helper for the forge-quality bounds. Each entry gets the same description and an
        /// integer range of 0 to 500, so a percentage may be set above 100.
        /// </summary>
        private static ConfigEntry<int> BindForgePercent(ObleToPlugin plugin, string group, string name, int value)
        {
            return plugin.SyncedConfig<int>(group, name, value, new ConfigDescription("Percentage range used by this Dwarven forge quality.", new AcceptableValueRange<int>(0, 500)), true);
        }

        /// <summary>
        /// Binds the Dvergr crafting, refinery and trade settings.
        /// </summary>
        private static void BindDvergrPassiveConfig(ObleToPlugin plugin)
        {
            DvergrArcaneCraftingEnabled = plugin.SyncedConfig("Race Passive - Dvergr", "Enable Arcane Crafting", true, "Enables the Dvergr material discount for recipes containing magical ingredients.", true);
            // The range tops out at 0.95, so this setting alone cannot make magical ingredients
            // free.
            DvergrMagicalMaterialDiscount = plugin.SyncedConfig("Race Passive - Dvergr", "Magical Material Discount", 0.20f, new ConfigDescription("Material discount for magical recipe ingredients. 0.20 = 20%.", new AcceptableValueRange<float>(0f, 0.95f)), true);
            DvergrRefinementEnabled = plugin.SyncedConfig("Race Passive - Dvergr", "Enable Refined Eitr Bonus", true, "Allows a Dvergr who feeds a refinery to produce bonus Refined Eitr.", true);
            // The chance and the bonus amount are separate entries. An amount of 0 lets the bonus
            // trigger while adding nothing.
            DvergrRefinedEitrBonusChance = plugin.SyncedConfig("Race Passive - Dvergr", "Refined Eitr Bonus Chance", 0.10f, new ConfigDescription("Chance for a refinery output to gain bonus Refined Eitr. 0.10 = 10%.", new AcceptableValueRange<float>(0f, 1f)), true);
            DvergrRefinedEitrBonusAmount = plugin.SyncedConfig("Race Passive - Dvergr", "Refined Eitr Bonus Amount", 1, new ConfigDescription("Extra Refined Eitr added when the bonus triggers.", new AcceptableValueRange<int>(0, 100)), true);
            DvergrTradeNetworkEnabled = plugin.SyncedConfig("Race Passive - Dvergr", "Enable Trade Network", true, "Enables personal boss-credit progression, expanded Haldor stock and Dvergr trade discounts.", true);
            // Distance in metres, from 0 to 1000. At 0, a Dvergr would have to be at the kill
            // position to qualify.
            DvergrBossCreditRange = plugin.SyncedConfig("Race Passive - Dvergr", "Boss Credit Range", 100f, new ConfigDescription("Maximum distance in metres at which a Dvergr receives personal boss credit.", new AcceptableValueRange<float>(0f, 1000f)), true);
            // The base and maximum discounts are both capped at 0.95. Nothing here requires the
            // base to stay at or below the maximum.
            DvergrTradeBaseDiscount = plugin.SyncedConfig("Race Passive - Dvergr", "Base Trade Discount", 0.10f, new ConfigDescription("Trade discount before any personal boss credit. 0.10 = 10%.", new AcceptableValueRange<float>(0f, 0.95f)), true);
            DvergrTradeMaximumDiscount = plugin.SyncedConfig("Race Passive - Dvergr", "Maximum Trade Discount", 0.40f, new ConfigDescription("Trade discount after reaching the highest personal trade rank. 0.40 = 40%.", new AcceptableValueRange<float>(0f, 0.95f)), true);
        }

        /// <summary>
        /// Binds all Goblin passives. After binding the four pickpocket chance entries, it replaces
        /// them with the current defaults when all four still hold one specific earlier
        /// combination.
        /// </summary>
        private static void BindGoblinFortuneConfig(ObleToPlugin plugin)
        {
            GoblinGoldInstinctEnabled = plugin.SyncedConfig("Race Passive - Goblin Gold Instinct", "Enable Gold Instinct", true, "Allows Goblins to sense nearby treasure chests and configured valuable world items.", true);
            GoblinGoldScanRadius = plugin.SyncedConfig("Race Passive - Goblin Gold Instinct", "Detection Radius", 25f, new ConfigDescription("Gold Instinct detection radius in metres.", new AcceptableValueRange<float>(1f, 100f)), true);
            // The range of 0.5 to 10 seconds bounds how often a scan can run. Raising the value
            // trades responsiveness for lower CPU use.
            GoblinGoldScanInterval = plugin.SyncedConfig("Race Passive - Goblin Gold Instinct", "Scan Interval", 2f, new ConfigDescription("Seconds between non-allocating treasure scans. Higher values use less CPU.", new AcceptableValueRange<float>(0.5f, 10f)), true);
            GoblinGoldMessageCooldown = plugin.SyncedConfig("Race Passive - Goblin Gold Instinct", "Indicator Cooldown", 8f, new ConfigDescription("Minimum seconds between Gold Instinct messages for the same nearby treasure.", new AcceptableValueRange<float>(1f, 60f)), true);
            // A plain string list. Splitting on commas and semicolons is described here but not
            // done in this method.
            GoblinValuablePrefabs = plugin.SyncedConfig("Race Passive - Goblin Gold Instinct", "Valuable Item Prefabs", "Coins, Ruby, Amber, AmberPearl, SilverNecklace", "Comma/semicolon-separated world-item prefab names detected by Gold Instinct. Custom mod prefabs are supported.", true);
            GoblinTreasureContainerTokens = plugin.SyncedConfig("Race Passive - Goblin Gold Instinct", "Treasure Container Name Tokens", "TreasureChest", "Comma/semicolon-separated name fragments used to identify treasure containers. Player-built chests are not included by default.", true);
            GoblinRaiderEnabled = plugin.SyncedConfig("Race Passive - Goblin Raider", "Enable Goblin Raider", true, "Allows non-boss creatures killed by a Goblin to yield bonus Coins.", true);
            GoblinRaiderCoinChance = plugin.SyncedConfig("Race Passive - Goblin Raider", "Coin Drop Chance", 0.12f, new ConfigDescription("Chance for an eligible kill to yield Coins. 0.12 = 12%.", new AcceptableValueRange<float>(0f, 1f)), true);
            GoblinRaiderKillCreditSeconds = plugin.SyncedConfig("Race Passive - Goblin Raider", "Kill Credit Window", 15f, new ConfigDescription("Maximum seconds between the Goblin's last hit and the creature's death.", new AcceptableValueRange<float>(1f, 120f)), true);
            // Together with the elite threshold below, this sorts creatures into three reward
            // tiers. With the defaults, 40 maximum health is small, 41 to 499 is normal, and 500
            // or more is elite. Per the description, a starred creature counts as elite at any
            // health.
            GoblinRaiderSmallMaxHealth = plugin.SyncedConfig("Race Passive - Goblin Raider", "Small Creature Maximum Health", 40f, new ConfigDescription("Creatures at or below this maximum health use the small reward range.", new AcceptableValueRange<float>(1f, 1000f)), true);
            GoblinRaiderEliteMinHealth = plugin.SyncedConfig("Race Passive - Goblin Raider", "Elite Creature Minimum Health", 500f, new ConfigDescription("Unstarred creatures at or above this health use the elite reward range. Starred creatures are always elite.", new AcceptableValueRange<float>(1f, 10000f)), true);
            // Each creature tier gets its own coin minimum and maximum. The defaults rise from 1–3
            // through 2–6 to 5–12.
            GoblinRaiderSmallCoinMin = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Raider", "Small Creature Coin Minimum", 1);
            GoblinRaiderSmallCoinMax = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Raider", "Small Creature Coin Maximum", 3);
            GoblinRaiderNormalCoinMin = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Raider", "Normal Creature Coin Minimum", 2);
            GoblinRaiderNormalCoinMax = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Raider", "Normal Creature Coin Maximum", 6);
            GoblinRaiderEliteCoinMin = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Raider", "Elite Creature Coin Minimum", 5);
            GoblinRaiderEliteCoinMax = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Raider", "Elite Creature Coin Maximum", 12);
            // Per its description, each milestone adds 7/8 of this value. The default gives
            // 0.004375 per milestone and 0.035 over eight milestones, so 0.12 + 0.035 = 0.155,
            // which matches the default maximum below.
            GoblinRaiderCoinChancePerBoss = plugin.SyncedConfig("Race Passive - Goblin Raider", "Coin Chance Per Boss", 0.005f, new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 0.05f)), true);
            // Caps the progressed chance. If the per-boss value is raised, this cap, not the
            // milestone sum, sets the final chance.
            GoblinRaiderMaximumCoinChance = plugin.SyncedConfig("Race Passive - Goblin Raider", "Maximum Coin Chance", 0.155f, new ConfigDescription("Maximum Raider coin chance after progression. 0.155 = 15.5 percentage points.", new AcceptableValueRange<float>(0f, 1f)), true);
            GoblinQuickHandsEnabled = plugin.SyncedConfig("Race Passive - Goblin Nimble Fingers", "Enable Nimble Fingers", true, "Grants a personal one-time Coin bonus when a Goblin opens a treasure container containing Coins.", true);
            // Fractional bonuses use a proportional roll. For example, 12% of a 25-coin stack is 3
            // coins, and 12% of a 10-coin stack is 1.2, which per the description gives 1 coin
            // plus a 20% chance of one more.
            GoblinQuickHandsCoinBonus = plugin.SyncedConfig("Race Passive - Goblin Nimble Fingers", "Treasure Coin Bonus", 0.12f, new ConfigDescription("Extra Coins awarded from treasure stacks. Fractional bonuses use a proportional roll. 0.12 = 12%.", new AcceptableValueRange<float>(0f, 2f)), true);
            // The range allows 0, and the description says 0 removes the per-container cap instead
            // of blocking the bonus.
            GoblinQuickHandsMaximumBonus = plugin.SyncedConfig("Race Passive - Goblin Nimble Fingers", "Maximum Coins Per Treasure", 20, new ConfigDescription("Maximum one-time Nimble Fingers bonus from a single treasure container. Zero disables the cap.", new AcceptableValueRange<int>(0, 10000)), true);
            // The same 7/8 rule applies: 0.01 × 7/8 = 0.00875 per milestone, 0.07 over eight
            // milestones, so 0.12 + 0.07 = 0.19, the default maximum.
            GoblinQuickHandsCoinBonusPerBoss = plugin.SyncedConfig("Race Passive - Goblin Nimble Fingers", "Treasure Bonus Per Boss", 0.01f, new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 0.1f)), true);
            GoblinQuickHandsMaximumCoinBonus = plugin.SyncedConfig("Race Passive - Goblin Nimble Fingers", "Maximum Treasure Bonus", 0.19f, new ConfigDescription("Maximum Nimble Fingers bonus multiplier after progression. 0.19 = 19%.", new AcceptableValueRange<float>(0f, 2f)), true);
            GoblinPickpocketEnabled = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Enable Pickpocket", true, "Allows a crouching Goblin to press the Use key while aiming at an unaware creature and attempt to steal loot.", true);
            GoblinPickpocketRange = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Pickpocket Range", 2.5f, new ConfigDescription("Maximum distance in metres for a pickpocket attempt.", new AcceptableValueRange<float>(1f, 6f)), true);
            GoblinPickpocketCooldown = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Attempt Cooldown", 2f, new ConfigDescription("Minimum seconds between attempts against different creatures.", new AcceptableValueRange<float>(0f, 30f)), true);
            GoblinPickpocketBaseChance = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Base Success Chance", 0.35f, new ConfigDescription("Base chance to steal loot. 0.35 = 35%.", new AcceptableValueRange<float>(0f, 1f)), true);
            // Per the description, this value is added on top of the base chance at maximum Sneak
            // skill.
            GoblinPickpocketSneakBonus = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Maximum Sneak Chance Bonus", 0.25f, new ConfigDescription("Additional success chance at maximum Sneak skill. 0.25 adds up to 25 percentage points.", new AcceptableValueRange<float>(0f, 1f)), true);
            // 0.04 × 7/8 = 0.035 per milestone and 0.28 over eight milestones, so 0.35 + 0.28 =
            // 0.63, the default maximum.
            GoblinPickpocketBaseChancePerBoss = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Success Chance Per Boss", 0.04f, new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 0.05f)), true);
            GoblinPickpocketMaximumBaseChance = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Maximum Base Success Chance", 0.63f, new ConfigDescription("Maximum Quick Hands base success chance after progression. 0.63 = 63 percentage points.", new AcceptableValueRange<float>(0f, 1f)), true);
            // Mathf.Approximately avoids exact float comparison on values read from the config
            // file. All four values must match the set 0.25, 0.15, 0.005 and 0.285, so customising
            // any one of them leaves every value as the user set it. This check must come after
            // all four bindings, because only then do the entries hold the loaded values.
            if (Mathf.Approximately(GoblinPickpocketBaseChance.Value, 0.25f) && Mathf.Approximately(GoblinPickpocketSneakBonus.Value, 0.15f) && Mathf.Approximately(GoblinPickpocketBaseChancePerBoss.Value, 0.005f) && Mathf.Approximately(GoblinPickpocketMaximumBaseChance.Value, 0.285f))
            {
                // Writes the current defaults through .Value, so the four entries change together.
                GoblinPickpocketBaseChance.Value = 0.35f;
                GoblinPickpocketSneakBonus.Value = 0.25f;
                GoblinPickpocketBaseChancePerBoss.Value = 0.04f;
                GoblinPickpocketMaximumBaseChance.Value = 0.63f;
            }
            // Per the description, a failed attempt alerts the creature whatever this setting is.
            // The setting only decides whether an already alerted creature can be targeted.
            GoblinPickpocketRequireUnalerted = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Require Unalerted Creature", true, "If enabled, an alerted creature cannot be pickpocketed. A failed attempt always alerts it.", true);
            // The minimum of 1 means a successful theft always moves at least one item.
            GoblinPickpocketMaximumItemAmount = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Maximum Stolen Item Amount", 1, new ConfigDescription("Maximum stack amount stolen from one creature. Weapons, armor, trophies and quest items are always excluded.", new AcceptableValueRange<int>(1, 100)), true);
            // The fallback coin range is bound through the same helper as the Raider coin amounts.
            GoblinPickpocketFallbackCoinMin = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Quick Hands", "Fallback Coin Minimum", 1);
            GoblinPickpocketFallbackCoinMax = BindGoblinCoinAmount(plugin, "Race Passive - Goblin Quick Hands", "Fallback Coin Maximum", 3);
            // Matching is by name fragment. Per the description, bosses, players, tamed creatures
            // and player-faction summons are excluded without appearing in this list.
            GoblinPickpocketExcludedCreatureTokens = plugin.SyncedConfig("Race Passive - Goblin Quick Hands", "Excluded Creature Name Tokens", "TrainingDummy, TestDummy, TargetDummy, Haldor, Hildir, BogWitch", "Comma/semicolon-separated creature name fragments that can never be pickpocketed. Bosses, players, tamed creatures and player-faction summons are excluded automatically.", true);
        }
    }
}
