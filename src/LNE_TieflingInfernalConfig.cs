/*
 * Registers every tunable of the Tiefling infernal kit through the plugin's SyncedConfig wrapper
 * and keeps the resulting entries in static fields that other code reads. Init must run before any
 * of those fields is read, because until then they are null. The two keys and the HUD toggle are
 * registered as local settings. Every value passing through Float, Int or Curve is registered as
 * synced, with a clamped range attached. Curve expands one default array into one entry per boss
 * tier, so those settings are read back as arrays indexed by tier.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObleTo;

// Legado infernal del Tiefling: la bola viva, la huella ardiente, el humo abisal y la conflagración.
// Carga con control, sobrecarga en la mano y aura de miedo mayor tras Yagluth.
internal static class LNE_TieflingInfernalConfig
{
    /// <summary>
    /// Section shared by every entry below, so renaming it changes the key under which each setting
    /// is stored.
    /// </summary>
    internal const string Group = "Race Special - Tiefling Infernal Legacy";

    /// <summary>
    /// Filled by Init with synced: false, so each client keeps its own binding for the two keys and
    /// the HUD toggle.
    /// </summary>
    internal static ConfigEntry<KeyCode> FireballKey;
    internal static ConfigEntry<KeyCode> SmokeKey;
    internal static ConfigEntry<bool> ShowHud;
    /// <summary>
    /// The "At Level 0" values are stored exactly as entered; no scaling by progression or skill
    /// happens anywhere in this class.
    /// </summary>
    internal static ConfigEntry<float> FireballDamage;
    internal static ConfigEntry<float> FireballBurnShare;
    internal static ConfigEntry<float> FireballCost;
    internal static ConfigEntry<float> FireballChargeCost;
    internal static ConfigEntry<float> FireballCooldown;
    internal static ConfigEntry<float> FireballSpeed;
    internal static ConfigEntry<float> FireballChargeTime;
    internal static ConfigEntry<float> OverloadSelfDamage;
    internal static ConfigEntry<float> FearRadius;
    internal static ConfigEntry<float> FearRadiusYagluth;
    internal static ConfigEntry<float> StrikeDamage;
    internal static ConfigEntry<float> StrikeWindow;
    internal static ConfigEntry<float> SmokeCost;
    internal static ConfigEntry<float> SmokeCooldown;
    internal static ConfigEntry<float> SmokeSlow;
    internal static ConfigEntry<float> SmokeBurnDamage;
    internal static ConfigEntry<float> SmokeBlindSeconds;
    internal static ConfigEntry<float> ConflagrationDamage;
    internal static ConfigEntry<float> ConflagrationRadius;
    internal static ConfigEntry<float> AshDamage;
    internal static ConfigEntry<float> AshDuration;
    internal static ConfigEntry<float> EmbersPerHit;
    internal static ConfigEntry<float> EmbersPerKill;
    internal static ConfigEntry<float> EmbersDecay;
    internal static ConfigEntry<float> EmbersPerEitr;
    internal static ConfigEntry<float> EmbersSunRegen;
    internal static ConfigEntry<float> EmbersAshlandsRegen;
    /// <summary>
    /// Boss tier thresholds, each clamped by Int to the range 0 to 8, the same span of indices that
    /// TierName can label.
    /// </summary>
    internal static ConfigEntry<int> StrikeUnlockTier;
    internal static ConfigEntry<int> SmokeUnlockTier;
    internal static ConfigEntry<int> SmokeSlowTier;
    internal static ConfigEntry<int> SmokeBurnTier;
    internal static ConfigEntry<int> ConflagrationUnlockTier;
    internal static ConfigEntry<int> AshUnlockTier;

    /// <summary>
    /// Per-tier curves built by Curve: element i holds the setting for tier i, and the array length
    /// equals that of the matching default array in LNE_TieflingInfernalSystem.
    /// </summary>
    internal static ConfigEntry<float>[] ChargeMaxMultiplier;
    internal static ConfigEntry<float>[] OverloadTime;
    internal static ConfigEntry<float>[] ExplosionRadius;
    internal static ConfigEntry<float>[] SmokeRadius;
    internal static ConfigEntry<float>[] SmokeDuration;
    internal static ConfigEntry<float>[] Reserve;

    internal static void Init(ObleToPlugin plugin)
    {
        // The local settings call SyncedConfig directly with synced: false instead of going
        // through Float, so they carry no AcceptableValueRange and are not marked as synced.
        FireballKey = plugin.SyncedConfig(Group, "Fireball Key", KeyCode.V, "Local key for the Living Fireball: tap to throw, hold to charge.", synced: false);
        SmokeKey = plugin.SyncedConfig(Group, "Smoke Key", KeyCode.H, "Local key for Abyssal Smoke.", synced: false);
        ShowHud = plugin.SyncedConfig(Group, "Show Infernal HUD", true, "Show the Embers bar and the ability icons. Local setting.", synced: false);
        // Float registers each value as synced with an AcceptableValueRange, so it is kept between
        // its min and max; for example, Fireball Burn Share stays between 0 and 1.
        FireballDamage = Float(plugin, "Fireball Damage At Level 0", 18f, 0f, 10000f, "Explosion damage of the Living Fireball before any boss. Final damage = this x the shared Ability Damage Scale of your progression level x the Elemental Magic skill bonus. A full charge multiplies it again.");
        FireballBurnShare = Float(plugin, "Fireball Burn Share", 0.55f, 0f, 1f, "Part of the damage dealt as fire (burning over time); the rest is instant blunt damage.");
        FireballCost = Float(plugin, "Fireball Eitr Cost", 10f, 0f, 1000f, "Raw Eitr cost of the fireball. Missing Eitr can be paid with Embers.");
        FireballChargeCost = Float(plugin, "Fireball Extra Cost At Full Charge", 8f, 0f, 1000f, "Extra Eitr paid on release at full charge (linear with the charge).");
        FireballCooldown = Float(plugin, "Fireball Cooldown", 4f, 0.1f, 600f, "Seconds. Doubled after an overload.");
        FireballSpeed = Float(plugin, "Fireball Speed", 20f, 1f, 100f, "Metres per second; +15% at full charge.");
        FireballChargeTime = Float(plugin, "Fireball Charge Time", 2.4f, 0.3f, 20f, "Seconds holding the key until full power (25% faster after Yagluth).");
        OverloadSelfDamage = Float(plugin, "Overload Self Damage", 0.15f, 0f, 1f, "Fraction of your maximum health lost when the fireball bursts in your hand.");
        FearRadius = Float(plugin, "Fear Aura Radius", 5f, 3f, 30f, "Metres around the fireball in your hand where monsters flee at full charge.");
        FearRadiusYagluth = Float(plugin, "Fear Aura Radius After Yagluth", 7f, 3f, 30f, "Fear aura radius once Yagluth is defeated.");
        StrikeDamage = Float(plugin, "Infernal Strike Damage At Level 0", 12f, 0f, 10000f, "Extra fire damage of the next melee hit after throwing a fireball (scaled like the fireball).");
        StrikeWindow = Float(plugin, "Infernal Strike Window", 10f, 1f, 120f, "Seconds the weapon stays wreathed in fire after a throw.");
        SmokeCost = Float(plugin, "Smoke Eitr Cost", 14f, 0f, 1000f, "Raw Eitr cost of Abyssal Smoke. Missing Eitr can be paid with Embers.");
        SmokeCooldown = Float(plugin, "Smoke Cooldown", 22f, 0.1f, 600f, "Seconds.");
        SmokeSlow = Float(plugin, "Smoke Slow", 0.3f, 0f, 0.9f, "Movement slow for monsters inside the smoke once unlocked.");
        SmokeBurnDamage = Float(plugin, "Smoke Burn Damage At Level 0", 3f, 0f, 10000f, "Fire damage per second inside the smoke once unlocked (scaled like the fireball).");
        SmokeBlindSeconds = Float(plugin, "Smoke PvP Blind Seconds", 3f, 0f, 15f, "PvP: seconds a player caught in another tiefling's smoke stays blinded (the screen goes dark), once per cloud. Both players need PvP on. 0 = off.");
        ConflagrationDamage = Float(plugin, "Conflagration Damage At Level 0", 10f, 0f, 10000f, "Damage dealt by each explosion to every target already burning nearby (scaled like the fireball).");
        ConflagrationRadius = Float(plugin, "Conflagration Radius", 12f, 1f, 50f, "Metres around the explosion.");
        AshDamage = Float(plugin, "Ash Ground Damage At Level 0", 4f, 0f, 10000f, "Fire damage per second of the burning ground left by explosions (scaled like the fireball).");
        AshDuration = Float(plugin, "Ash Ground Duration", 3f, 0.5f, 30f, "Seconds the ground keeps burning.");
        EmbersPerHit = Float(plugin, "Embers Per Fire Hit", 4f, 0f, 100f, "Embers gained per enemy hit by your fire (up to 4 enemies per explosion).");
        EmbersPerKill = Float(plugin, "Embers Per Kill", 8f, 0f, 100f, "Embers gained when an enemy you set on fire dies.");
        EmbersDecay = Float(plugin, "Embers Decay", 4f, 0f, 100f, "Embers lost per second after 10 s without gaining any.");
        EmbersPerEitr = Float(plugin, "Embers Per Missing Eitr", 2f, 0.1f, 100f, "Embers spent for each point of Eitr you are missing when casting.");
        EmbersSunRegen = Float(plugin, "Embers Clear Day Regen", 0.75f, 0f, 50f, "Embers gained per second outdoors on a clear day (not under a roof).");
        EmbersAshlandsRegen = Float(plugin, "Embers Ashlands Regen", 2f, 0f, 50f, "Embers gained per second anywhere in the Ashlands, day or night.");
        // Int clamps each threshold to 0 to 8; a threshold of 0 corresponds to the "Base" label in
        // TierName, so the feature needs no boss at all.
        StrikeUnlockTier = Int(plugin, "Infernal Strike Unlock Tier", 1, 0, 8, "Personal boss tier required; 1 = Eikthyr.");
        SmokeUnlockTier = Int(plugin, "Smoke Unlock Tier", 2, 0, 8, "Personal boss tier required; 2 = Elder.");
        SmokeSlowTier = Int(plugin, "Smoke Slow Tier", 3, 0, 8, "Personal boss tier required for the slow; 3 = Bonemass.");
        ConflagrationUnlockTier = Int(plugin, "Conflagration Unlock Tier", 4, 0, 8, "Personal boss tier required; 4 = Moder.");
        SmokeBurnTier = Int(plugin, "Smoke Burn Tier", 5, 0, 8, "Personal boss tier required for burning smoke; 5 = Yagluth.");
        AshUnlockTier = Int(plugin, "Ash Ground Unlock Tier", 7, 0, 8, "Personal boss tier required; 7 = Fader.");
        // Each Curve call creates defaults.Length entries that share the same range and
        // description and differ only in their tier-prefixed key and default.
        ChargeMaxMultiplier = Curve(plugin, "Fireball Full Charge Multiplier", LNE_TieflingInfernalSystem.DefChargeMax, 1f, 10f, "Damage multiplier at full charge.");
        OverloadTime = Curve(plugin, "Fireball Overload Time", LNE_TieflingInfernalSystem.DefOverload, 1f, 60f, "Seconds the fireball can be held before it bursts in your hand.");
        ExplosionRadius = Curve(plugin, "Fireball Explosion Radius", LNE_TieflingInfernalSystem.DefExplosion, 0.5f, 15f, "Explosion radius in metres (+60% at full charge).");
        SmokeRadius = Curve(plugin, "Smoke Radius", LNE_TieflingInfernalSystem.DefSmokeRadius, 1f, 20f, "Smoke cloud radius in metres.");
        SmokeDuration = Curve(plugin, "Smoke Duration", LNE_TieflingInfernalSystem.DefSmokeDuration, 1f, 60f, "Smoke cloud duration in seconds.");
        // Reserve allows a minimum of 0, where the other curves start at 1 or 0.5, so any tier's
        // reserve can be set to nothing.
        Reserve = Curve(plugin, "Infernal Reserve", LNE_TieflingInfernalSystem.DefReserve, 0f, 1000f, "Total innate Eitr of the Tiefling, on top of food Eitr. The Eitr already given by the race stats is subtracted so it is not counted twice.");
    }

    /// <summary>
    /// Builds the key prefix for a tier; for example, tier 3 yields "Tier 3 Bonemass". The table
    /// holds nine labels, one for each tier from 0 to 8.
    /// </summary>
    private static string TierName(int tier)
    {
        return "Tier " + tier + " " + new[] { "Base", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North" }[tier];
    }

    /// <summary>
    /// Wraps SyncedConfig for float settings: the value is registered as synced, and the range
    /// travels in the ConfigDescription so BepInEx clamps entered values.
    /// </summary>
    private static ConfigEntry<float> Float(ObleToPlugin plugin, string name, float value, float min, float max, string description)
    {
        return plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)), synced: true);
    }

    /// <summary>
    /// Integer counterpart of Float, used only for the unlock tiers.
    /// </summary>
    private static ConfigEntry<int> Int(ObleToPlugin plugin, string name, int value, int min, int max, string description)
    {
        return plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)), synced: true);
    }

    /// <summary>
    /// Expands a per-tier default array into separate entries, one per index, each named with
    /// TierName so that every tier appears as its own line in the config file.
    /// </summary>
    private static ConfigEntry<float>[] Curve(ObleToPlugin plugin, string name, float[] defaults, float min, float max, string description)
    {
        ConfigEntry<float>[] entries = new ConfigEntry<float>[defaults.Length];
        // The result has the same length as defaults and the same tier indexing; for example,
        // "Smoke Radius" at tier 2 becomes the key "Tier 2 Elder - Smoke Radius" with defaults[2]
        // as its default.
        for (int tier = 0; tier < defaults.Length; tier++)
            entries[tier] = Float(plugin, TierName(tier) + " - " + name, defaults[tier], min, max, description);
        return entries;
    }
}
