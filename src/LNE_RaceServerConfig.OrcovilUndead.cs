/*
 * Registers the configuration entries for two racial features, the Vile Orc fel-energy resource
 * with its two abilities and the Undead corpse-feast passive with its permanent progression, and
 * stores each returned entry in a static member of this partial class. Each bind method makes a
 * run of plugin.SyncedConfig calls, one per setting. Most settings pass a BepInEx
 * ConfigDescription whose AcceptableValueRange bounds the value. The hotkeys, HUD and cosmetic
 * settings pass synced: false, matching descriptions that call them local. Six older eruption
 * damage keys are handed to RetireSyncedConfig and replaced by keys with new names.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo
{
    internal static partial class LNE_RaceServerConfig
    {
        /// <summary>
        /// Binds every Vile Orc fel setting in one pass, with all entries under a single section
        /// name. Abilities, energy gains, overload and cosmetics are interleaved, so a maintainer
        /// adding a setting should keep the section string identical or it will land in a separate
        /// group.
        /// </summary>
        private static void BindOrcovilFelConfig(ObleToPlugin plugin)
        {
            // Master switch for the resource, overload and both abilities; the entries below are
            // still bound whether it is true or false.
            OrcovilFelEnabled = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Enable Fel Corruption", true,
                "Enables the Vile Orc resource, overload, Corruption Absorption and Fel Eruption.");
            // Both ability keys default to single keys, V here and H below, and carry synced:
            // false, so each player chooses their own binding.
            OrcovilFelHealKey = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Corruption Absorption Key", new KeyboardShortcut(KeyCode.V),
                "Local key used to consume fel energy and recover health.", synced: false);
            OrcovilFelEruptionKey = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Key", new KeyboardShortcut(KeyCode.H),
                "Local key used to release a full fel-energy bar as a circular burning eruption around the player.", synced: false);
            // Range is 0 to 1000 metres here, wider than the Undead boss credit range further
            // down, which starts at 10 and stops at 300.
            OrcovilFelBossCreditRange = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Boss Credit Range", 100f,
                new ConfigDescription("Maximum distance in metres for personal boss progression credit.", new AcceptableValueRange<float>(0f, 1000f)));
            // Lower bound of 10 keeps the bar from being set to zero. The default of 100 equals
            // the default eruption cost, which is what lets a full bar pay for one eruption.
            OrcovilFelMaximumEnergy = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Maximum Fel Energy", 100f,
                new ConfigDescription("Maximum value of the Vile Orc corruption resource.", new AcceptableValueRange<float>(10f, 1000f)));
            // Default 5 with a floor of 0; per the description, a creature whose maximum health is
            // zero is not meant to give energy at the default.
            OrcovilFelMinimumVictimHealth = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Minimum Victim Health For Kill Energy", 5f,
                new ConfigDescription("Minimum maximum health required for a slain untamed creature to grant fel energy. The default includes boars while ignoring invalid zero-health entities.", new AcceptableValueRange<float>(0f, 1000f)));
            OrcovilFelKillEnergyBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Minimum Normal Kill Energy", 1f,
                new ConfigDescription("Minimum fel energy awarded by a normal creature kill.", new AcceptableValueRange<float>(0f, 100f)));
            // Worked example from the descriptions at the defaults: a 250-health creature falls in
            // the third 100-point band and gives 3 energy, while an 800-health creature would
            // reach 8 but is held to the normal-kill maximum of 7.
            OrcovilFelNormalKillHealthPerPoint = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Normal Kill Health Per Energy Point", 100f,
                new ConfigDescription("Maximum-health interval represented by each fel-energy point from a normal kill. At 100: 1-100 health grants 1 point, 101-200 grants 2, and so on.", new AcceptableValueRange<float>(1f, 10000f)));
            // Ceiling for the banded normal-kill award; bosses use their own flat value on the
            // next entry, 15 by default, instead of this cap.
            OrcovilFelNormalKillEnergyMaximum = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Maximum Normal Kill Energy", 7f,
                new ConfigDescription("Maximum fel energy awarded by a non-boss kill, including high-health Ashlands creatures.", new AcceptableValueRange<float>(1f, 100f)));
            OrcovilFelBossKillEnergy = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Boss Kill Energy", 15f,
                new ConfigDescription("Fel energy gained from a boss kill.", new AcceptableValueRange<float>(0f, 1000f)));
            // Two life-steal rates exist: this one, and a higher default of 3 on the next entry
            // for players who have defeated Bonemass.
            OrcovilFelLifeStealEnergy = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Life Steal Proc Energy", 2f,
                new ConfigDescription("Fel energy gained when the racial life steal actually procs.", new AcceptableValueRange<float>(0f, 1000f)));
            OrcovilFelLifeStealEnergyAfterBonemass = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Life Steal Energy After Bonemass", 3f,
                new ConfigDescription("Fel energy gained per life-steal proc after defeating Bonemass.", new AcceptableValueRange<float>(0f, 1000f)));
            // Seconds between energy gains, so several life-steal procs in a short burst yield at
            // most one gain per window; 0 sets no minimum gap.
            OrcovilFelLifeStealThrottle = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Life Steal Energy Throttle", 0.35f,
                new ConfigDescription("Minimum seconds between energy gains from multi-hit life steal.", new AcceptableValueRange<float>(0f, 10f)));
            // Default cost 50 is half of the default 100-point bar, so a full bar covers two
            // absorptions and no eruption.
            OrcovilFelHealCost = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Corruption Absorption Cost", 50f,
                new ConfigDescription("Fel energy consumed by Corruption Absorption.", new AcceptableValueRange<float>(0f, 1000f)));
            OrcovilFelHealMissingHealthBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Absorption Missing Health Base", 0.20f,
                new ConfigDescription("Fraction of missing health restored before boss progression. 0.20 = 20%.", new AcceptableValueRange<float>(0f, 1f)));
            // Worked example of the stated 7/8 rule: 0.02 x 7/8 = 0.0175 per milestone, and over
            // eight milestones that adds 0.14, raising the default 0.20 base to 0.34 of missing
            // health.
            OrcovilFelHealMissingHealthPerBoss = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Absorption Missing Health Per Boss", 0.02f,
                new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 1f)));
            OrcovilFelHealCapBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Absorption Heal Cap Base", 50f,
                new ConfigDescription("Maximum health restored before progression.", new AcceptableValueRange<float>(0f, 10000f)));
            // Same 7/8 rule: 8.5 x 7/8 = 7.4375 per milestone, 59.5 over eight milestones, so the
            // default cap grows from 50 to 109.5 health.
            OrcovilFelHealCapPerBoss = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Absorption Heal Cap Per Boss", 8.5f,
                new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 10000f)));
            OrcovilFelHealCooldownBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Absorption Cooldown Base", 35f,
                new ConfigDescription("Base cooldown in seconds.", new AcceptableValueRange<float>(0f, 600f)));
            // Same 7/8 rule: 1.4 x 7/8 = 1.225 seconds per milestone, 9.8 seconds over eight,
            // taking the default 35-second cooldown down to 25.2.
            OrcovilFelHealCooldownReductionPerBoss = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Absorption Cooldown Reduction Per Boss", 1.4f,
                new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 100f)));
            // Default cost 100 equals the default maximum energy of 100, so at those defaults the
            // eruption spends the whole bar.
            OrcovilFelEruptionCost = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Cost", 100f,
                new ConfigDescription("Fel energy consumed by Fel Eruption.", new AcceptableValueRange<float>(0f, 1000f)));
            // Per the description, this base cooldown applies from the Elder rank, where the
            // eruption starts, not from level 0.
            OrcovilFelEruptionCooldownBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Cooldown Base", 60f,
                new ConfigDescription("Cooldown at the Elder rank.", new AcceptableValueRange<float>(0f, 600f)));
            // Worked example of the 5/6 rule: 4 x 5/6 is about 3.33 seconds per milestone and 20
            // seconds over the six milestones after the Elder, taking the default 60-second
            // cooldown to 40.
            OrcovilFelEruptionCooldownReductionPerBoss = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Cooldown Reduction Per Boss", 4f,
                new ConfigDescription("Legacy increment: five increments are spread evenly over the six milestones after the Elder (5/6 of this value per milestone).", new AcceptableValueRange<float>(0f, 100f)));
            // Six older key names for the per-boss damage values, listed in base and per-boss
            // pairs for fire, spirit and burn.
            string[] legacyEruptionKeys =
            {
                "Fel Eruption Fire Damage Base", "Fel Eruption Fire Damage Per Boss",
                "Fel Eruption Spirit Damage Base", "Fel Eruption Spirit Damage Per Boss",
                "Fel Eruption Burn Damage Base", "Fel Eruption Burn Damage Per Boss"
            };
            // Each old name is retired before the replacement damage entries are bound. The
            // replacements end in "At Level 0" rather than reusing these names, so none of the six
            // is bound again here.
            foreach (string legacyEruptionKey in legacyEruptionKeys)
                plugin.RetireSyncedConfig("Race Special - Vile Orc Fel Corruption", legacyEruptionKey);
            // The three damage entries below store only a level-0 value with no per-boss increment
            // of their own. Their descriptions state that scaling comes from a shared progression
            // multiplier and the Blood Magic bonus.
            OrcovilFelEruptionFireDamageBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Fire Damage At Level 0", 28f,
                new ConfigDescription("Direct fire damage before any boss. Default: about 59 when it unlocks and 180 at Deep North. Final damage = this x the shared Ability Damage Scale of your progression level x the Blood Magic skill bonus. The eruption unlocks with El Anciano (level 2).", new AcceptableValueRange<float>(0f, 10000f)));
            OrcovilFelEruptionSpiritDamageBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Spirit Damage At Level 0", 5f,
                new ConfigDescription("Direct spirit damage before any boss. In PvP it is converted to fire. Final damage = this x the shared Ability Damage Scale of your progression level x the Blood Magic skill bonus. The eruption unlocks with El Anciano (level 2).", new AcceptableValueRange<float>(0f, 10000f)));
            OrcovilFelEruptionBurnDamageBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Burn Damage At Level 0", 6f,
                new ConfigDescription("Total fire damage added to Valheim's burning effect before any boss. Final damage = this x the shared Ability Damage Scale of your progression level x the Blood Magic skill bonus. The eruption unlocks with El Anciano (level 2).", new AcceptableValueRange<float>(0f, 10000f)));
            // Floor of 0.5 metres keeps the eruption radius above zero.
            OrcovilFelEruptionRangeBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Range Base", 6.5f,
                new ConfigDescription("Circular eruption radius at the Elder rank.", new AcceptableValueRange<float>(0.5f, 50f)));
            // Same 5/6 rule: 0.5 x 5/6 is about 0.42 metres per milestone, 2.5 metres over six
            // milestones, widening the default 6.5-metre radius to 9.
            OrcovilFelEruptionRangePerBoss = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Range Per Boss", 0.5f,
                new ConfigDescription("Legacy increment: five increments are spread evenly over the six milestones after the Elder (5/6 of this value per milestone).", new AcceptableValueRange<float>(0f, 20f)));
            OrcovilFelEruptionPushBase = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Push Base", 12f,
                new ConfigDescription("Knockback at the Elder rank.", new AcceptableValueRange<float>(0f, 1000f)));
            // Same 5/6 rule: 0.8 x 5/6 is about 0.67 per milestone, 4 over six milestones, so the
            // default push grows from 12 to 16.
            OrcovilFelEruptionPushPerBoss = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Push Per Boss", 0.8f,
                new ConfigDescription("Legacy increment: five increments are spread evenly over the six milestones after the Elder (5/6 of this value per milestone).", new AcceptableValueRange<float>(0f, 1000f)));
            // Bonus is a fraction, so the upper bound of 5 allows up to 500 percent.
            OrcovilFelOverloadDamageBonus = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Overload Damage Bonus", 0.05f,
                new ConfigDescription("Damage bonus while the resource is full. 0.05 = 5%.", new AcceptableValueRange<float>(0f, 5f)));
            OrcovilFelOverloadGrace = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Overload Grace", 15f,
                new ConfigDescription("Seconds before overload starts draining health.", new AcceptableValueRange<float>(0f, 600f)));
            OrcovilFelOverloadQueenGrace = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Overload Grace After Queen", 20f,
                new ConfigDescription("Overload grace after defeating the Queen.", new AcceptableValueRange<float>(0f, 600f)));
            // Per the description, draining alone is not meant to kill the player; the collapse
            // entry two settings below gives the energy left once health reaches one.
            OrcovilFelOverloadLifeDrain = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Overload Life Drain", 1f,
                new ConfigDescription("Health removed per overload tick. Overload never kills directly.", new AcceptableValueRange<float>(0f, 1000f)));
            // Floor of 0.1 seconds keeps the drain interval above zero. At the defaults, 1 health
            // every 2 seconds is 0.5 health per second once the grace period ends.
            OrcovilFelOverloadLifeDrainInterval = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Overload Life Drain Interval", 2f,
                new ConfigDescription("Seconds between overload health-drain ticks.", new AcceptableValueRange<float>(0.1f, 60f)));
            // Default 50 drops a full 100-point bar to half, which leaves the overload state
            // instead of sitting at full indefinitely.
            OrcovilFelOverloadCollapseEnergy = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Overload Collapse Energy", 50f,
                new ConfigDescription("Energy retained when overload reaches one health, preventing a permanent free damage bonus.", new AcceptableValueRange<float>(0f, 1000f)));
            // The HUD switch, HUD scale, particle size and eruption visual duration all pass
            // synced: false, and their descriptions state they affect only the local display, not
            // hits or damage.
            OrcovilFelHudEnabled = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Show Fel Corruption HUD", true,
                "Shows the compact local corruption and ability HUD.", synced: false);
            OrcovilFelHudScale = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Corruption HUD Scale", 1f,
                new ConfigDescription("Local HUD scale.", new AcceptableValueRange<float>(0.5f, 2f)), synced: false);
            // Scales cosmetic particles only, with a range of 0.1 to 2; the hit radius comes from
            // the range entries above.
            OrcovilFelVisualScale = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Effect Visual Scale", 0.65f,
                new ConfigDescription("Local size multiplier for cosmetic fel particles. It does not change hit range.", new AcceptableValueRange<float>(0.1f, 2f)), synced: false);
            OrcovilFelEruptionVisualDuration = plugin.SyncedConfig("Race Special - Vile Orc Fel Corruption", "Fel Eruption Visual Duration", 3.8f,
                new ConfigDescription("Local duration in seconds of the cosmetic flames and rune left by Fel Eruption. It does not change damage.", new AcceptableValueRange<float>(1f, 8f)), synced: false);
        }
        /// <summary>
        /// Shared helper for integer Coin amounts. The caller supplies the section and key, while
        /// every entry gets the same description and a range of 0 to 1000 coins.
        /// </summary>
        private static ConfigEntry<int> BindGoblinCoinAmount(ObleToPlugin plugin, string group, string name, int defaultValue)
        {
            // The default value passes through unchanged, so each creature tier can set its own
            // amount while keeping the same bounds.
            return plugin.SyncedConfig(group, name, defaultValue,
                new ConfigDescription("Number of Coins awarded for this creature tier.",
                    new AcceptableValueRange<int>(0, 1000)));
        }

        /// <summary>
        /// Binds the Undead settings under two sections: the corpse-feast passive first, then the
        /// permanent Corrupted Flesh progression multipliers.
        /// </summary>
        private static void BindUndeadCorpseFeastConfig(ObleToPlugin plugin)
        {
            UndeadCorpseFeastEnabled = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Enable Corpse Feast", true,
                "Allows Undead players to consume nearby organic corpses and advance Corrupted Flesh.");
            // Default awareness of 80 metres is much larger than the 2.6-metre interaction range,
            // so deaths are remembered well before the player is close enough to consume them.
            UndeadCorpseAwarenessRange = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Corpse Awareness Range", 80f,
                new ConfigDescription(
                    "Maximum distance in metres at which eligible deaths are remembered for the local Undead player.",
                    new AcceptableValueRange<float>(5f, 200f)));
            UndeadCorpseInteractionRange = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Corpse Interaction Range", 2.6f,
                new ConfigDescription(
                    "Maximum distance in metres from which a corpse can be consumed.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // Floor of 0.05 seconds limits checks to at most 20 per second; the default 0.15 gives
            // about 6.7 checks per second.
            UndeadCorpseScanInterval = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Corpse Scan Interval", 0.15f,
                new ConfigDescription(
                    "Seconds between nearby corpse checks. Higher values reduce CPU use.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            // A cooldown of 0 is within range and sets no wait between consumptions.
            UndeadCorpseConsumeCooldown = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Consume Cooldown", 10f,
                new ConfigDescription(
                    "Seconds before another corpse can be consumed.",
                    new AcceptableValueRange<float>(0f, 120f)));
            // Lower bound of 10 metres keeps some area around the boss for unlocking a tier,
            // unlike the Vile Orc credit range, which accepts 0.
            UndeadCorpseBossCreditRange = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Boss Credit Range", 100f,
                new ConfigDescription(
                    "Maximum distance in metres from a dying main boss to unlock its Corrupted Flesh tier.",
                    new AcceptableValueRange<float>(10f, 300f)));
            // The healing and stamina multipliers both default to 1, which leaves the restored
            // amount unchanged; 0 is allowed and gives zero.
            UndeadCorpseHealingMultiplier = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Corpse Healing Multiplier", 1f,
                new ConfigDescription(
                    "Multiplier applied to the health restored by consuming a corpse.",
                    new AcceptableValueRange<float>(0f, 5f)));
            UndeadCorpseStaminaMultiplier = plugin.SyncedConfig("Race Passive - Undead Corpse Feast", "Corpse Stamina Multiplier", 1f,
                new ConfigDescription(
                    "Multiplier applied to the stamina restored by consuming a corpse.",
                    new AcceptableValueRange<float>(0f, 5f)));
            // These multipliers belong to the progression section, apart from the feast section,
            // and per their descriptions apply to every permanent tier.
            UndeadCorpsePermanentHealthMultiplier = plugin.SyncedConfig("Race Progression - Undead Corrupted Flesh", "Permanent Health Multiplier", 1f,
                new ConfigDescription("Multiplier applied to every permanent Corrupted Flesh health tier.", new AcceptableValueRange<float>(0f, 5f)));
            UndeadCorpsePermanentStaminaMultiplier = plugin.SyncedConfig("Race Progression - Undead Corrupted Flesh", "Permanent Stamina Multiplier", 1f,
                new ConfigDescription("Multiplier applied to every permanent Corrupted Flesh stamina tier.", new AcceptableValueRange<float>(0f, 5f)));
            // Per the description, eitr totals 3 to 25 by completed stage, so at the upper bound
            // of 5 the final stage would reach 125.
            UndeadCorpsePermanentEitrMultiplier = plugin.SyncedConfig("Race Progression - Undead Corrupted Flesh", "Permanent Eitr Multiplier", 1f,
                new ConfigDescription("Multiplier applied to permanent Corrupted Flesh eitr (3 to 25 total by completed stage).", new AcceptableValueRange<float>(0f, 5f)));
            // Local-only display toggle, passed synced: false like the Vile Orc HUD switch.
            UndeadCorpseProgressHudEnabled = plugin.SyncedConfig("Race Progression - Undead Corrupted Flesh", "Show Progress HUD", true,
                "Shows the compact Corrupted Flesh progress panel while playing an Undead character.", synced: false);
        }
    }
}
