/*
 * Registers every setting of the Draenei Naaru ability set in one config section through the
 * plugin's SyncedConfig and keeps the resulting entries in static fields for other code to read.
 * Init must run before any of these fields is read, since each one stays null until then. Float
 * and Int attach an allowed range to each value. Curve turns one setting into a run of per-tier
 * entries, with keys built by TierName and defaults taken from arrays on LNE_DraeneiNaaruSystem.
 * The three keys and the HUD toggle pass false as the last SyncedConfig argument, and every ranged
 * value passes true.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo {
/// <summary>
/// Status effect type with no members of its own besides the icon text override, so it otherwise
/// keeps SE_Stats behaviour.
/// </summary>
internal sealed class LNE_DraeneiPresenceStatus : SE_Stats {
/// <summary>
/// Replaces whatever icon text the base class would produce with an empty string, so no text is
/// drawn beside this status icon.
/// </summary>
public override string GetIconText() { return string.Empty; }
}

/// <summary>
/// Holds the entries as static fields that any code can read once Init has filled them.
/// </summary>
internal static class LNE_DraeneiNaaruConfig {
/// <summary>
/// Section name shared by every entry below. Renaming it moves all keys to a new section, and
/// values saved under the old name would no longer be matched.
/// </summary>
internal const string Group = "Race Special - Draenei Naaru Blessing";
internal static ConfigEntry<KeyCode> NaaruKey, ConsecrationKey, ReviveKey;
internal static ConfigEntry<bool> ShowHud;
internal static ConfigEntry<float> LightRegen, LightPerAlly, LightPerUndeadHit, GiftCost, PrayerCost, ConsecrationCost, JudgmentCost;
internal static ConfigEntry<float> HealSkillBonus, UndeadBonus, UndeadBonusDeepNorth;
internal static ConfigEntry<float> GiftDuration, PrayerChannel, MassChannel, ConsecrationDamage, ConsecrationHeal, ConsecrationSlow;
internal static ConfigEntry<float> JudgmentDamage, JudgmentRadius, JudgmentCooldown, JudgmentDelay;
internal static ConfigEntry<float> GuardRange, TouchRange, TouchHold, RemoteRange, RemoteHold, MassRange, FragileMinutes, ReviveInvulnerable;
internal static ConfigEntry<float> MartyrHeal, MartyrDamage, MartyrRadius, PresenceRadius, PresenceStamina, PresenceHealth;
/// <summary>
/// Tier thresholds are limited to 0 through 8, the same span as the nine names in TierName. The
/// descriptions map 1 to Eikthyr up to 7 to Fader.
/// </summary>
internal static ConfigEntry<int> ConsecrationUnlockTier, PrayerUnlockTier, PurifyUnlockTier, JudgmentUnlockTier, ReviveUnlockTier, RemoteReviveTier, PresenceUnlockTier, MassUnlockTier, MartyrUnlockTier;
/// <summary>
/// Each array holds one entry per tier and has the same length as the default array it was built
/// from. Element i is the value for boss tier i.
/// </summary>
internal static ConfigEntry<float>[] GiftHeal, GiftCooldown, PrayerHeal, PrayerRadius, PrayerCooldown, ConsecrationRadius, ConsecrationDuration, ConsecrationCooldown;
internal static ConfigEntry<float>[] ReviveAllies, ReviveCooldown, ReviveLockout, ReviveHealth, SuspendTime;
/// <summary>
/// The Curve calls read the default arrays on LNE_DraeneiNaaruSystem, so those arrays must have as
/// many elements as the tiers the rest of the code indexes.
/// </summary>
internal static void Init(ObleToPlugin plugin) {
// Keys and the HUD flag are created without a range and with false as the final flag. Their
// descriptions call them local settings.
NaaruKey = plugin.SyncedConfig(Group, "Naaru Key", KeyCode.V, "Local key. Tap: Gift of the Light (self heal). Hold: Healing Prayer (group heal) or, with fallen allies nearby after Fader, Mass Resurrection.", false);
ConsecrationKey = plugin.SyncedConfig(Group, "Consecration Key", KeyCode.H, "Local key. Tap: Consecration. Hold (after Moder): Judgment of the Light where you look.", false);
ReviveKey = plugin.SyncedConfig(Group, "Revive Key", KeyCode.E, "Local key held next to an ally suspended in Light to revive them.", false);
ShowHud = plugin.SyncedConfig(Group, "Show Naaru HUD", true, "Show the Light bar and the ability icons. Local setting.", false);
// From here on every float goes through Float, so each value carries an AcceptableValueRange and
// is held between the listed minimum and maximum.
LightRegen = Float(plugin, "Light Regen", 1f, 0f, 50f, "Light gained per second (bar 0-100).");
LightPerAlly = Float(plugin, "Light Per Nearby Ally", 0.35f, 0f, 20f, "Extra Light per second for each other player within 15 m (up to 3).");
LightPerUndeadHit = Float(plugin, "Light Per Undead Hit", 3f, 0f, 100f, "Light gained when you hit an undead (at most 4 times per second).");
GiftCost = Float(plugin, "Gift Of The Naaru Light Cost", 35f, 0f, 100f, "Light cost of the self heal.");
PrayerCost = Float(plugin, "Healing Prayer Light Cost", 55f, 0f, 100f, "Light cost of the group heal.");
ConsecrationCost = Float(plugin, "Consecration Light Cost", 40f, 0f, 100f, "Light cost of Consecration.");
JudgmentCost = Float(plugin, "Judgment Light Cost", 50f, 0f, 100f, "Light cost of Judgment of the Light.");
// Only the maximum bonus is stored here. The description says it grows linearly with skill, but
// that scaling is applied wherever the value is read.
HealSkillBonus = Float(plugin, "Blood Magic Healing Bonus", 0.4f, 0f, 3f, "Extra healing at Blood Magic skill 100 (0.4 = +40%), linear from skill 0.");
UndeadBonus = Float(plugin, "Undead Damage Bonus", 0.15f, 0f, 5f, "Extra damage of every Draenei attack against undead before any boss.");
UndeadBonusDeepNorth = Float(plugin, "Undead Damage Bonus At Deep North", 0.3f, 0f, 5f, "Extra damage against undead once every boss is defeated (grows linearly in between).");
GiftDuration = Float(plugin, "Gift Of The Naaru Duration", 6f, 1f, 60f, "Seconds the self heal takes to complete.");
// The lower bound of 0.1 keeps the channel time above zero.
PrayerChannel = Float(plugin, "Healing Prayer Channel", 1.2f, 0.1f, 10f, "Seconds holding the key (after the 0.3 s tap window) to complete the prayer.");
MassChannel = Float(plugin, "Mass Resurrection Channel", 1.5f, 0.1f, 10f, "Seconds holding the key to raise every fallen ally nearby.");
ConsecrationDamage = Float(plugin, "Consecration Damage At Level 0", 4f, 0f, 10000f, "Damage per second to enemies inside before any boss (x2 as spirit against undead). Scaled by the shared Ability Damage Scale and the Elemental Magic skill.");
ConsecrationHeal = Float(plugin, "Consecration Heal Per Second", 0.015f, 0f, 1f, "Fraction of maximum health healed per second to allies standing inside.");
ConsecrationSlow = Float(plugin, "Consecration Undead Slow", 0.35f, 0f, 0.9f, "Movement slow for undead inside.");
JudgmentDamage = Float(plugin, "Judgment Damage At Level 0", 25f, 0f, 10000f, "Damage of Judgment of the Light before any boss (x2 as spirit against undead), scaled like Consecration.");
JudgmentRadius = Float(plugin, "Judgment Radius", 3.5f, 0.5f, 20f, "Metres.");
JudgmentCooldown = Float(plugin, "Judgment Cooldown", 20f, 0.1f, 600f, "Seconds.");
JudgmentDelay = Float(plugin, "Judgment Delay", 1f, 0f, 5f, "Seconds between the mark on the ground and the strike.");
// Ranges are in metres, and the touch, remote and mass revives each have their own range entry.
GuardRange = Float(plugin, "Intervention Range", 30f, 1f, 200f, "Metres from the Draenei where a lethal hit on an ally becomes a suspension in Light.");
TouchRange = Float(plugin, "Revive Touch Range", 2.5f, 0.5f, 20f, "Metres to revive by touch (Moder).");
TouchHold = Float(plugin, "Revive Touch Hold", 3f, 0.1f, 20f, "Seconds holding the revive key by touch.");
RemoteRange = Float(plugin, "Revive Remote Range", 8f, 0.5f, 50f, "Metres to revive from a distance (Yagluth and later).");
RemoteHold = Float(plugin, "Revive Remote Hold", 2f, 0.1f, 20f, "Seconds holding the revive key from a distance.");
MassRange = Float(plugin, "Mass Resurrection Range", 25f, 1f, 100f, "Metres around the Draenei for Mass Resurrection (Fader).");
// Of the durations, this one is in minutes and the others nearby are in seconds, so readers must
// convert to the right unit.
FragileMinutes = Float(plugin, "Fragile Soul Minutes", 10f, 0f, 120f, "Minutes after being revived during which an ally cannot be suspended again.");
ReviveInvulnerable = Float(plugin, "Revive Invulnerability", 3f, 0f, 30f, "Seconds of invulnerability after being revived.");
MartyrHeal = Float(plugin, "Martyr Heal", 0.3f, 0f, 1f, "Fraction of maximum health healed to allies when the Draenei dies (Fader).");
MartyrDamage = Float(plugin, "Martyr Damage At Level 0", 30f, 0f, 10000f, "Damage to nearby enemies when the Draenei dies, scaled like Consecration.");
MartyrRadius = Float(plugin, "Martyr Radius", 10f, 1f, 50f, "Metres.");
PresenceRadius = Float(plugin, "Heroic Presence Radius", 10f, 1f, 50f, "Metres (The Queen).");
PresenceStamina = Float(plugin, "Heroic Presence Stamina Regen", 1.15f, 1f, 5f, "Stamina regeneration multiplier for allies near the Draenei.");
PresenceHealth = Float(plugin, "Heroic Presence Health Regen", 1.1f, 1f, 5f, "Health regeneration multiplier for allies near the Draenei.");
// Unlock tiers go through Int with the 0 to 8 bound. A value of 0 means the ability is open from
// the start.
ConsecrationUnlockTier = Int(plugin, "Consecration Unlock Tier", 1, 0, 8, "Personal boss tier required; 1 = Eikthyr.");
PrayerUnlockTier = Int(plugin, "Healing Prayer Unlock Tier", 3, 0, 8, "Personal boss tier required; 3 = Bonemass.");
PurifyUnlockTier = Int(plugin, "Purify Unlock Tier", 3, 0, 8, "Prayer and Consecration remove poison, burning, frost, tar and similar; 3 = Bonemass.");
JudgmentUnlockTier = Int(plugin, "Judgment Unlock Tier", 4, 0, 8, "4 = Moder.");
ReviveUnlockTier = Int(plugin, "Intervention Unlock Tier", 4, 0, 8, "Allies are suspended in Light instead of dying; 4 = Moder.");
RemoteReviveTier = Int(plugin, "Remote Revive Tier", 5, 0, 8, "Revive from a distance; 5 = Yagluth.");
PresenceUnlockTier = Int(plugin, "Heroic Presence Unlock Tier", 6, 0, 8, "6 = The Queen.");
MassUnlockTier = Int(plugin, "Mass Resurrection Unlock Tier", 7, 0, 8, "7 = Fader.");
MartyrUnlockTier = Int(plugin, "Martyr Unlock Tier", 7, 0, 8, "7 = Fader.");
// Each Curve call expands into one entry per default, with keys such as Tier 0 Base - Gift Of The
// Naaru Heal.
GiftHeal = Curve(plugin, "Gift Of The Naaru Heal", LNE_DraeneiNaaruSystem.DefGiftHeal, 0f, 1f, "Fraction of maximum health healed by the self heal over its duration.");
GiftCooldown = Curve(plugin, "Gift Of The Naaru Cooldown", LNE_DraeneiNaaruSystem.DefGiftCooldown, 0.1f, 600f, "Seconds.");
PrayerHeal = Curve(plugin, "Healing Prayer Heal", LNE_DraeneiNaaruSystem.DefPrayerHeal, 0f, 1f, "Fraction of each ally's maximum health.");
PrayerRadius = Curve(plugin, "Healing Prayer Radius", LNE_DraeneiNaaruSystem.DefPrayerRadius, 1f, 50f, "Metres.");
PrayerCooldown = Curve(plugin, "Healing Prayer Cooldown", LNE_DraeneiNaaruSystem.DefPrayerCooldown, 0.1f, 600f, "Seconds.");
ConsecrationRadius = Curve(plugin, "Consecration Radius", LNE_DraeneiNaaruSystem.DefConsRadius, 1f, 20f, "Metres.");
ConsecrationDuration = Curve(plugin, "Consecration Duration", LNE_DraeneiNaaruSystem.DefConsDuration, 1f, 60f, "Seconds.");
ConsecrationCooldown = Curve(plugin, "Consecration Cooldown", LNE_DraeneiNaaruSystem.DefConsCooldown, 0.1f, 600f, "Seconds.");
ReviveAllies = Curve(plugin, "Intervention Allies", LNE_DraeneiNaaruSystem.DefReviveAllies, 0f, 20f, "How many allies can be suspended in Light per intervention.");
// Cooldown and lockout curves are in minutes, unlike the second-based cooldowns of Gift, Prayer
// and Consecration.
ReviveCooldown = Curve(plugin, "Intervention Cooldown Minutes", LNE_DraeneiNaaruSystem.DefReviveCooldown, 0.5f, 600f, "Minutes; starts when the intervention ends after reviving someone.");
ReviveLockout = Curve(plugin, "Exhausted Light Minutes", LNE_DraeneiNaaruSystem.DefReviveLockout, 0f, 600f, "Minutes every other Draenei ability stays blocked after reviving.");
ReviveHealth = Curve(plugin, "Revive Health", LNE_DraeneiNaaruSystem.DefReviveHealth, 0.01f, 1f, "Fraction of maximum health a revived ally comes back with.");
// Suspension time has a lower bound of 3 seconds at every tier.
SuspendTime = Curve(plugin, "Suspension Time", LNE_DraeneiNaaruSystem.DefSuspendTime, 3f, 60f, "Seconds an ally stays suspended in Light waiting to be revived.");
}
/// <summary>
/// Wraps the description in a ConfigDescription with a float range and passes true as the final
/// SyncedConfig flag.
/// </summary>
static ConfigEntry<float> Float(ObleToPlugin plugin, string name, float value, float min, float max, string description) { return plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)), true); }
/// <summary>
/// Integer counterpart of Float, with the same section and the same final flag.
/// </summary>
static ConfigEntry<int> Int(ObleToPlugin plugin, string name, int value, int min, int max, string description) { return plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)), true); }
/// <summary>
/// The minimum and maximum are shared by every tier of one curve. Only the default value differs
/// between tiers.
/// </summary>
static ConfigEntry<float>[] Curve(ObleToPlugin plugin, string name, float[] defaults, float min, float max, string description) {
// The array is sized from the defaults, so adding a default value adds a config entry with no
// other change here.
ConfigEntry<float>[] entries = new ConfigEntry<float>[defaults.Length];
// The key puts the tier label first, so a curve with five defaults yields the keys Tier 0 Base
// through Tier 4 Moder, each followed by the setting name.
for (int i = 0; i < defaults.Length; i++) entries[i] = Float(plugin, TierName(i) + " - " + name, defaults[i], min, max, description);
return entries;
}
/// <summary>
/// Builds the tier label from a fixed table of nine names, so tier 4 gives Tier 4 Moder. A tier
/// above 8 or below 0 throws IndexOutOfRangeException, which limits every default array to at most
/// nine elements.
/// </summary>
static string TierName(int tier) { string[] names = new string[] { "Base", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North" }; return "Tier " + tier + " " + names[tier]; }
}
}
