/*
 * Registers the tunable settings of the orc Fury mechanic through the plugin's SyncedConfig helper
 * and stores each returned entry in a static field of the partial LNE_RaceServerConfig class. All
 * entries share the "Race Special - Orc Fury" section. The settings follow the mechanic's flow:
 * on/off and input keys, the HUD, and what earns Fury, scaled by health and progression. After
 * that come decay, the Green Orc war cry taunt, and Ferocity. Last are the four War Fury tiers
 * with the fatigue that follows each, and Golpe Demoledor with its progression-unlocked secondary
 * wave. Numeric entries carry an AcceptableValueRange, which bounds the values players can set.
 */
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace ObleTo
{
    internal static partial class LNE_RaceServerConfig
    {
        /// <summary>
        /// Makes one SyncedConfig call per setting and assigns the result to a field; it returns
        /// nothing. The key strings, not the field names, are what appear in the config file, so a
        /// field and its key can read differently, as with the Fader keys that now describe Deep
        /// North.
        /// </summary>
        private static void BindOrcFuryConfig(ObleToPlugin plugin)
        {
            // Boolean entries pass the description as a plain string, while numeric entries wrap
            // it in a ConfigDescription so a value range can be attached. This one switch covers
            // all three orc races named in the text.
            OrcFuryEnabled = plugin.SyncedConfig("Race Special - Orc Fury", "Enable Orc Fury", true,
                "Enables the shared Furia de Guerra system for Green Orc, Traditional Orc and Uruk-hai.");
            // The two key entries are the only ones here that pass a trailing false argument, and
            // their descriptions call them client-side settings. This one defaults to V.
            OrcFuryWarKey = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Key", new KeyboardShortcut(KeyCode.V),
                "Consumes Furia and activates the appropriate War Fury tier. Client-side setting.", false);
            // Defaults to H; it primes the next melee hit instead of striking at once, and the
            // preparation timeout further down limits how long that priming waits.
            OrcFuryDemolisherKey = plugin.SyncedConfig("Race Special - Orc Fury", "Demolisher Strike Key", new KeyboardShortcut(KeyCode.H),
                "Primes the next physical melee hit as Golpe Demoledor. Client-side setting.", false);
            OrcFuryHudEnabled = plugin.SyncedConfig("Race Special - Orc Fury", "Show Orc Fury HUD", true,
                "Shows the compact Valheim-style Furia de Guerra panel.");
            // Clamped to 0.5–2, so the panel can be halved or doubled at most; 1 keeps its default
            // size.
            OrcFuryHudScale = plugin.SyncedConfig("Race Special - Orc Fury", "Orc Fury HUD Scale", 1f,
                new ConfigDescription("Scale of the orc fury HUD.", new AcceptableValueRange<float>(0.5f, 2f)));
            // The tier key names (25-49, 50-74, 75-99, 100) and the Queen note that WAAAGH still
            // requires 100 Fury read as absolute Fury amounts, not as fractions of this maximum.
            OrcFuryMaximum = plugin.SyncedConfig("Race Special - Orc Fury", "Maximum Fury", 100f,
                new ConfigDescription("Maximum racial Fury.", new AcceptableValueRange<float>(10f, 1000f)));
            // The default of 25 equals the lower edge of the base tier, so activating at the bare
            // minimum lands in the 25-49 tier.
            OrcFuryWarMinimumFury = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Minimum", 25f,
                new ConfigDescription("Minimum Fury required to activate V.", new AcceptableValueRange<float>(0f, 1000f)));
            // Flat per-event rewards at defaults: melee hit 4, block 3, parry 7, kill 8. The
            // health multipliers below scale Fury generation.
            OrcFuryPerMeleeHit = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Per Melee Hit", 4f,
                new ConfigDescription("Fury gained from a valid physical melee hit.", new AcceptableValueRange<float>(0f, 100f)));
            OrcFuryPerBlock = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Per Block", 3f,
                new ConfigDescription("Fury gained from a successful block.", new AcceptableValueRange<float>(0f, 100f)));
            OrcFuryPerParry = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Per Parry", 7f,
                new ConfigDescription("Fury gained from a successful parry.", new AcceptableValueRange<float>(0f, 100f)));
            OrcFuryPerKill = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Per Kill", 8f,
                new ConfigDescription("Fury gained when the orc personally kills an enemy.", new AcceptableValueRange<float>(0f, 100f)));
            // By the three descriptions, received physical damage times this fraction is clamped
            // between the minimum and maximum below. With defaults, 50 damage gives 4 Fury, 10
            // damage gives 0.8 raised to 2, and 100 damage gives 8 cut to 6.
            OrcFuryIncomingFuryPerDamage = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Per Damage Fraction", 0.08f,
                new ConfigDescription("Fraction of physical damage converted to Fury before min/max clamps.", new AcceptableValueRange<float>(0f, 10f)));
            OrcFuryIncomingFuryMinimum = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Damage Minimum", 2f,
                new ConfigDescription("Minimum Fury from a qualifying physical hit received.", new AcceptableValueRange<float>(0f, 100f)));
            OrcFuryIncomingFuryMaximum = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Damage Maximum", 6f,
                new ConfigDescription("Maximum Fury from one qualifying physical hit received.", new AcceptableValueRange<float>(0f, 100f)));
            // At 0.3 s, ordinary gains can land at most about three times per second; kill and
            // Ferocity rewards are exempt, so a kill right after a hit still pays out.
            OrcFuryGainThrottle = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Gain Throttle", 0.3f,
                new ConfigDescription("Minimum seconds between ordinary Fury gains. Kill and Ferocity rewards bypass it.", new AcceptableValueRange<float>(0f, 10f)));
            // Three health bands at defaults: above 60% health ×1.0, below 60% ×1.2, below 30%
            // ×1.4. A parry (7) at 25% health yields 7 × 1.4 = 9.8 before any progression
            // multiplier.
            OrcFuryHealthyMultiplier = plugin.SyncedConfig("Race Special - Orc Fury", "Healthy Fury Multiplier", 1f,
                new ConfigDescription("Fury generation multiplier above the mid-health threshold.", new AcceptableValueRange<float>(0f, 10f)));
            OrcFuryMidHealthThreshold = plugin.SyncedConfig("Race Special - Orc Fury", "Mid Health Threshold", 0.6f,
                new ConfigDescription("Health fraction at which the mid Fury multiplier begins.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryMidHealthMultiplier = plugin.SyncedConfig("Race Special - Orc Fury", "Mid Health Fury Multiplier", 1.2f,
                new ConfigDescription("Fury generation multiplier below the mid-health threshold.", new AcceptableValueRange<float>(0f, 10f)));
            // The two thresholds are independent entries, each in 0–1; no code here keeps the low
            // threshold below the mid one.
            OrcFuryLowHealthThreshold = plugin.SyncedConfig("Race Special - Orc Fury", "Low Health Threshold", 0.3f,
                new ConfigDescription("Health fraction at which the low Fury multiplier begins.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryLowHealthMultiplier = plugin.SyncedConfig("Race Special - Orc Fury", "Low Health Fury Multiplier", 1.4f,
                new ConfigDescription("Fury generation multiplier below the low-health threshold.", new AcceptableValueRange<float>(0f, 10f)));
            // Described as a total generation multiplier that applies once Eikthyr progression is
            // reached; 1.2 means 20% more Fury from every source it covers.
            OrcFuryEikthyrGenerationMultiplier = plugin.SyncedConfig("Race Special - Orc Fury", "Eikthyr Fury Generation Multiplier", 1.2f,
                new ConfigDescription("Total Fury generation multiplier after Eikthyr progression.", new AcceptableValueRange<float>(0f, 10f)));
            // Decay starts after 8 s out of combat at defaults and removes 5 Fury per second, so a
            // full 100 drains in 20 s.
            OrcFuryDecayDelay = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Decay Delay", 8f,
                new ConfigDescription("Seconds without combat before Fury begins to decay.", new AcceptableValueRange<float>(0f, 120f)));
            OrcFuryDecayPerSecond = plugin.SyncedConfig("Race Special - Orc Fury", "Fury Decay Per Second", 5f,
                new ConfigDescription("Fury lost per second after the decay delay.", new AcceptableValueRange<float>(0f, 100f)));
            // Moder adds its grace to the decay delay, pushing the default start from 8 s to 12 s.
            OrcFuryModerDecayGrace = plugin.SyncedConfig("Race Special - Orc Fury", "Moder Decay Grace", 4f,
                new ConfigDescription("Extra out-of-combat grace after Moder progression.", new AcceptableValueRange<float>(0f, 120f)));
            // Limited to the Green Orc by its description, unlike the shared switch above.
            OrcWarcryTauntEnabled = plugin.SyncedConfig("Race Special - Orc Fury", "Green Orc War Cry Taunt", true,
                "Green Orc only: the war cry challenges nearby enemies, which switch their target to the orc for a few seconds.");
            // Radius grows by 2 m per War Fury level from this base: 10, 12, 14, 16 m at defaults.
            // The 40 m cap bounds only the base value.
            OrcWarcryTauntRadius = plugin.SyncedConfig("Race Special - Orc Fury", "War Cry Taunt Radius", 10f,
                new ConfigDescription("Taunt radius at War Fury level 1 (+2 m per level: 10/12/14/16).", new AcceptableValueRange<float>(1f, 40f)));
            // The level scaling in the description turns the default 4 s into 5, 6 and 8 s for
            // levels 2, 3 and 4.
            OrcWarcryTauntSeconds = plugin.SyncedConfig("Race Special - Orc Fury", "War Cry Taunt Seconds", 4f,
                new ConfigDescription("Taunt duration at War Fury level 1; levels 2/3/4 scale it to 5/6/8 s.", new AcceptableValueRange<float>(0f, 30f)));
            // Multiplies the taunt time on bosses: a level 1 taunt of 4 s lasts 2 s on a boss at
            // 0.5, and 0 removes boss taunting entirely.
            OrcWarcryTauntBossMultiplier = plugin.SyncedConfig("Race Special - Orc Fury", "War Cry Taunt Boss Multiplier", 0.5f,
                new ConfigDescription("Multiplier for the taunt duration on bosses (0 = bosses are not taunted).", new AcceptableValueRange<float>(0f, 1f)));
            // Ferocity leaves the orc at 1 HP instead of dying, once per cooldown.
            OrcFuryFerocityEnabled = plugin.SyncedConfig("Race Special - Orc Fury", "Enable Orc Ferocity", true,
                "Allows the orc to survive one qualifying lethal hit at 1 HP.");
            // Paid on a Ferocity save and exempt from the gain throttle, so 30 Fury lands in one
            // step and brings an empty bar past the 25 War Fury minimum.
            OrcFuryFerocityFury = plugin.SyncedConfig("Race Special - Orc Fury", "Ferocity Fury Reward", 30f,
                new ConfigDescription("Fury granted when Orc Ferocity saves the player.", new AcceptableValueRange<float>(0f, 1000f)));
            // The cooldown is the base minus the per-boss reduction, floored at the minimum: 600 −
            // 30 × tiers, which reaches the 420 s floor at six boss tiers and stays there.
            OrcFuryFerocityCooldown = plugin.SyncedConfig("Race Special - Orc Fury", "Ferocity Base Cooldown", 600f,
                new ConfigDescription("Base Ferocity cooldown in seconds.", new AcceptableValueRange<float>(1f, 3600f)));
            OrcFuryFerocityCooldownPerBoss = plugin.SyncedConfig("Race Special - Orc Fury", "Ferocity Cooldown Reduction Per Boss", 30f,
                new ConfigDescription("Seconds removed from Ferocity cooldown per personal boss tier.", new AcceptableValueRange<float>(0f, 600f)));
            OrcFuryFerocityMinimumCooldown = plugin.SyncedConfig("Race Special - Orc Fury", "Ferocity Minimum Cooldown", 420f,
                new ConfigDescription("Ferocity cooldown never goes below this value.", new AcceptableValueRange<float>(1f, 3600f)));
            // Tier durations at defaults: 6, 7, 8 and 10 s. The 0.1 s lower bound keeps every tier
            // from being set to zero length.
            OrcFuryWarDurationBase = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Duration 25-49", 6f,
                new ConfigDescription("Duration of the base War Fury tier.", new AcceptableValueRange<float>(0.1f, 120f)));
            OrcFuryWarDurationFrenzy = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Duration 50-74", 7f,
                new ConfigDescription("Duration of the Frenzy tier.", new AcceptableValueRange<float>(0.1f, 120f)));
            OrcFuryWarDurationMajor = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Duration 75-99", 8f,
                new ConfigDescription("Duration of the Major Frenzy tier.", new AcceptableValueRange<float>(0.1f, 120f)));
            OrcFuryWarDurationWaaagh = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Duration 100", 10f,
                new ConfigDescription("Duration of WAAAGH.", new AcceptableValueRange<float>(0.1f, 120f)));
            // Applies to WAAAGH only per its description, raising the default 10 s to 11 s after
            // Moder.
            OrcFuryModerDurationBonus = plugin.SyncedConfig("Race Special - Orc Fury", "Moder WAAAGH Duration Bonus", 1f,
                new ConfigDescription("Extra WAAAGH seconds after Moder progression.", new AcceptableValueRange<float>(0f, 60f)));
            // Damage bonuses are fractions: 0.08 is +8% physical damage, rising to 12%, 17% and
            // 20% through the tiers.
            OrcFuryWarDamageBase = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Damage 25-49", 0.08f,
                new ConfigDescription("Physical damage bonus in the base tier.", new AcceptableValueRange<float>(0f, 5f)));
            OrcFuryWarDamageFrenzy = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Damage 50-74", 0.12f,
                new ConfigDescription("Physical damage bonus in the Frenzy tier.", new AcceptableValueRange<float>(0f, 5f)));
            OrcFuryWarDamageMajor = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Damage 75-99", 0.17f,
                new ConfigDescription("Physical damage bonus in the Major Frenzy tier.", new AcceptableValueRange<float>(0f, 5f)));
            OrcFuryWarDamageWaaagh = plugin.SyncedConfig("Race Special - Orc Fury", "WAAAGH Damage", 0.2f,
                new ConfigDescription("Physical damage bonus during WAAAGH before Deep North.", new AcceptableValueRange<float>(0f, 5f)));
            // By the two descriptions this 22% replaces the 20% WAAAGH bonus once Deep North is
            // reached; the key keeps its older Fader name.
            OrcFuryWarDamageFader = plugin.SyncedConfig("Race Special - Orc Fury", "Fader WAAAGH Damage", 0.22f,
                new ConfigDescription("Physical damage bonus during WAAAGH after Deep North (legacy Fader setting name).", new AcceptableValueRange<float>(0f, 5f)));
            // Stamina reductions are fractions of melee stamina cost, capped at 1: 0.1 makes a 20
            // stamina swing cost 18.
            OrcFuryWarStaminaBase = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Stamina 25-49", 0.1f,
                new ConfigDescription("Melee stamina cost reduction in the base tier.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryWarStaminaFrenzy = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Stamina 50-74", 0.15f,
                new ConfigDescription("Melee stamina cost reduction in the Frenzy tier.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryWarStaminaMajor = plugin.SyncedConfig("Race Special - Orc Fury", "War Fury Stamina 75-99", 0.2f,
                new ConfigDescription("Melee stamina cost reduction in the Major Frenzy tier.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryWarStaminaWaaagh = plugin.SyncedConfig("Race Special - Orc Fury", "WAAAGH Stamina Reduction", 0.25f,
                new ConfigDescription("Melee stamina cost reduction during WAAAGH.", new AcceptableValueRange<float>(0f, 1f)));
            // Speed bonuses exist only from Frenzy up; the base tier has none. The range reaches
            // down to −0.95, so a negative value turns a bonus into a slowdown.
            OrcFuryWarSpeedFrenzy = plugin.SyncedConfig("Race Special - Orc Fury", "Frenzy Speed Bonus", 0.05f,
                new ConfigDescription("Movement speed bonus during Frenzy.", new AcceptableValueRange<float>(-0.95f, 5f)));
            OrcFuryWarSpeedMajor = plugin.SyncedConfig("Race Special - Orc Fury", "Major Frenzy Speed Bonus", 0.08f,
                new ConfigDescription("Movement speed bonus during Major Frenzy.", new AcceptableValueRange<float>(-0.95f, 5f)));
            OrcFuryWarSpeedWaaagh = plugin.SyncedConfig("Race Special - Orc Fury", "WAAAGH Speed Bonus", 0.1f,
                new ConfigDescription("Movement speed bonus during WAAAGH.", new AcceptableValueRange<float>(-0.95f, 5f)));
            // Fatigue follows each War Fury tier, lasting 2, 3, 4 and 5 s at defaults; 0 is
            // allowed and gives no fatigue for that tier.
            OrcFuryFatigueDurationBase = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Duration Base", 2f,
                new ConfigDescription("Fatigue duration after base War Fury.", new AcceptableValueRange<float>(0f, 120f)));
            OrcFuryFatigueDurationFrenzy = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Duration Frenzy", 3f,
                new ConfigDescription("Fatigue duration after Frenzy.", new AcceptableValueRange<float>(0f, 120f)));
            OrcFuryFatigueDurationMajor = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Duration Major", 4f,
                new ConfigDescription("Fatigue duration after Major Frenzy.", new AcceptableValueRange<float>(0f, 120f)));
            OrcFuryFatigueDurationWaaagh = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Duration WAAAGH", 5f,
                new ConfigDescription("Fatigue duration after WAAAGH.", new AcceptableValueRange<float>(0f, 120f)));
            // Shortens every fatigue by this fraction after Yagluth: a 5 s WAAAGH fatigue becomes
            // 5 × (1 − 0.35) = 3.25 s. The 0.95 cap keeps some fatigue whenever the tier duration
            // is above zero.
            OrcFuryYagluthFatigueReduction = plugin.SyncedConfig("Race Special - Orc Fury", "Yagluth Fatigue Reduction", 0.35f,
                new ConfigDescription("Yagluth milestone (progression level 5): every War Fury fatigue lasts this much less. 0.35 = 35% shorter.",
                    new AcceptableValueRange<float>(0f, 0.95f)));
            // Movement penalties as fractions of speed, from 5% after the base tier to 15% after
            // WAAAGH.
            OrcFuryFatigueSpeedBase = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Speed Base", 0.05f,
                new ConfigDescription("Movement penalty after base War Fury.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryFatigueSpeedFrenzy = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Speed Frenzy", 0.1f,
                new ConfigDescription("Movement penalty after Frenzy.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryFatigueSpeedMajor = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Speed Major", 0.12f,
                new ConfigDescription("Movement penalty after Major Frenzy.", new AcceptableValueRange<float>(0f, 1f)));
            OrcFuryFatigueSpeedWaaagh = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Speed WAAAGH", 0.15f,
                new ConfigDescription("Movement penalty after WAAAGH.", new AcceptableValueRange<float>(0f, 1f)));
            // While fatigued, incoming damage rises by this fraction: 0.1 turns a 40 damage hit
            // into 44.
            OrcFuryFatigueDamageTaken = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Damage Taken", 0.1f,
                new ConfigDescription("Additional damage received while Fatigue is active.", new AcceptableValueRange<float>(0f, 5f)));
            // Suppresses this fraction of stamina regeneration, so at 0.2 stamina refills at 80%
            // of its usual rate during fatigue.
            OrcFuryFatigueStaminaRegenPenalty = plugin.SyncedConfig("Race Special - Orc Fury", "Fatigue Stamina Regen Penalty", 0.2f,
                new ConfigDescription("Fraction of stamina regeneration suppressed while Fatigue is active.", new AcceptableValueRange<float>(0f, 1f)));
            // Paid when priming, before the primed hit lands; the Queen reduction below lowers it.
            OrcFuryDemolisherCost = plugin.SyncedConfig("Race Special - Orc Fury", "Demolisher Fury Cost", 30f,
                new ConfigDescription("Fury cost to prime Golpe Demoledor.", new AcceptableValueRange<float>(0f, 1000f)));
            // A primed hit gets +30% physical damage, +50% stagger and +35% knockback at defaults.
            OrcFuryDemolisherDamageBonus = plugin.SyncedConfig("Race Special - Orc Fury", "Demolisher Damage Bonus", 0.3f,
                new ConfigDescription("Physical damage bonus of the next primed melee hit.", new AcceptableValueRange<float>(0f, 5f)));
            OrcFuryDemolisherStaggerBonus = plugin.SyncedConfig("Race Special - Orc Fury", "Demolisher Stagger Bonus", 0.5f,
                new ConfigDescription("Stagger multiplier bonus on the primed hit.", new AcceptableValueRange<float>(0f, 5f)));
            OrcFuryDemolisherKnockbackBonus = plugin.SyncedConfig("Race Special - Orc Fury", "Demolisher Knockback Bonus", 0.35f,
                new ConfigDescription("Knockback multiplier bonus on the primed hit.", new AcceptableValueRange<float>(0f, 5f)));
            // The Elder values are the stagger and knockback bonuses for Golpe Demoledor after
            // Elder progression, 0.7 and 0.45 at defaults.
            OrcFuryElderDemolisherStaggerBonus = plugin.SyncedConfig("Race Special - Orc Fury", "Elder Demolisher Stagger Bonus", 0.7f,
                new ConfigDescription("Stagger multiplier bonus on Golpe Demoledor after Elder progression.", new AcceptableValueRange<float>(0f, 5f)));
            OrcFuryElderDemolisherKnockbackBonus = plugin.SyncedConfig("Race Special - Orc Fury", "Elder Demolisher Knockback Bonus", 0.45f,
                new ConfigDescription("Knockback multiplier bonus on Golpe Demoledor after Elder progression.", new AcceptableValueRange<float>(0f, 5f)));
            // A primed strike left unused for this many seconds expires; at least 0.1 s.
            OrcFuryDemolisherTimeout = plugin.SyncedConfig("Race Special - Orc Fury", "Demolisher Preparation Timeout", 8f,
                new ConfigDescription("Seconds before an unused Golpe Demoledor expires.", new AcceptableValueRange<float>(0.1f, 120f)));
            // After Queen the default 30 cost drops to 30 × (1 − 0.2) = 24. The 0.95 cap keeps
            // some cost above zero whenever the base cost is above zero.
            OrcFuryQueenCostReduction = plugin.SyncedConfig("Race Special - Orc Fury", "Queen Minor Fury Cost Reduction", 0.2f,
                new ConfigDescription("Reduction to Golpe Demoledor cost after Queen. WAAAGH still requires 100 Fury.", new AcceptableValueRange<float>(0f, 0.95f)));
            // Unlocked at Bonemass: targets within 2 m of the primed hit get 40% of its bonus
            // damage, so a 30-point bonus gives them 12.
            OrcFuryBonemassWaveRadius = plugin.SyncedConfig("Race Special - Orc Fury", "Bonemass Wave Radius", 2f,
                new ConfigDescription("Secondary radius unlocked at Bonemass.", new AcceptableValueRange<float>(0.5f, 20f)));
            OrcFuryBonemassWaveBonusRatio = plugin.SyncedConfig("Race Special - Orc Fury", "Bonemass Wave Bonus Ratio", 0.4f,
                new ConfigDescription("Fraction of the primed bonus damage applied to secondary targets.", new AcceptableValueRange<float>(0f, 5f)));
            // After Deep North these values describe a 3.5 m radius at 50%, so the same 30-point
            // bonus gives secondary targets 15.
            OrcFuryFaderWaveRadius = plugin.SyncedConfig("Race Special - Orc Fury", "Fader Wave Radius", 3.5f,
                new ConfigDescription("Secondary radius after Deep North (legacy Fader setting name).", new AcceptableValueRange<float>(0.5f, 30f)));
            OrcFuryFaderWaveBonusRatio = plugin.SyncedConfig("Race Special - Orc Fury", "Fader Wave Bonus Ratio", 0.5f,
                new ConfigDescription("Fraction of the primed bonus damage applied to secondary targets after Deep North (legacy Fader setting name).", new AcceptableValueRange<float>(0f, 5f)));
        }
    }
}
