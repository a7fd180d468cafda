/*
 * Registers the High Elf arcane settings as synchronised configuration entries, including per-tier
 * curves with one entry for each boss tier from 0 to 8, and exposes TierValue for reading a curve
 * at a clamped tier. Scalar settings go through Float or Int, which attach an
 * AcceptableValueRange, and curves go through Curve, which names each entry after its tier. The
 * second class filters the list the HUD receives, so racial identity effects are hidden when the
 * server option is on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObleTo;

// Server-synchronised configuration; the keys and the HUD toggle are local
// settings.
internal static class LNE_HighElfArcaneConfig {
  internal const string Group = "Race Special - High Elf Arcane Mastery";
  internal static ConfigEntry<KeyCode> ProjectileKey;
  internal static ConfigEntry<KeyCode> BarrierKey;
  internal static ConfigEntry<bool> ShowHud;
  internal static ConfigEntry<float> BossCreditRange;
  internal static ConfigEntry<float> ProjectileCost;
  internal static ConfigEntry<float> ProjectileCooldown;
  internal static ConfigEntry<float> ProjectileLifetime;
  internal static ConfigEntry<float> ProjectileLevelZeroDamage; // the Tier 0 (pre-boss) baseline; real damage scales with boss progression
  internal static ConfigEntry<float> BarrierCost;
  internal static ConfigEntry<float> BarrierCooldown;
  internal static ConfigEntry<float> BarrierDurationBase;
  internal static ConfigEntry<float> BarrierDurationPerBoss;
  internal static ConfigEntry<float> BarrierDurationMaximum;
  internal static ConfigEntry<float> BarrierShareRadius;
  internal static ConfigEntry<float> AllyDurabilityMultiplier;
  internal static ConfigEntry<float> AllyDamageReduction;
  internal static ConfigEntry<float> BreakdownDuration;
  internal static ConfigEntry<float> BreakdownDamageMultiplier;
  internal static ConfigEntry<int> BarrierUnlockTier;
  internal static ConfigEntry<int> SharedBarrierUnlockTier;
  /// <summary>
  /// Each per-tier array holds nine entries, index 0 (no boss) to 8, because Curve builds one entry
  /// per default value and every default list here has nine values.
  /// </summary>
  internal static ConfigEntry<float>[] Reserve;
  internal static ConfigEntry<float>[] EitrCostModifier;
  internal static ConfigEntry<float>[] BarrierDurability;
  internal static ConfigEntry<float>[] ProjectileSpeed;
  internal static ConfigEntry<float>[] ProjectileRadius;
  internal static ConfigEntry<int>[] ProjectilePierce;

  /// <summary>
  /// Until this runs every field is null: TierValue then returns its fallback, while reading a
  /// scalar entry's Value would throw a NullReferenceException.
  /// </summary>
  internal static void Init(ObleToPlugin plugin) {
    ProjectileKey = plugin.SyncedConfig(Group, "Projectile Key", KeyCode.V, "Local key for Arcane Projectile.", false);
    BarrierKey = plugin.SyncedConfig(Group, "Barrier Key", KeyCode.H, "Local key for Arcane Barrier.", false);
    ShowHud = plugin.SyncedConfig(Group, "Show Arcane HUD", true, "Show the arcane reserve and ability icons. Local setting.", false);
    BossCreditRange = Float(plugin, "Boss Credit Range", 100f, 1f, 1000f, "Distance in metres for personal boss progression credit.");
    ProjectileCost = Float(plugin, "Projectile Eitr Cost", 12f, 0f, 1000f, "Raw Eitr cost before racial efficiency.");
    ProjectileCooldown = Float(plugin, "Projectile Cooldown", 3f, 0.1f, 600f, "Projectile cooldown in seconds.");
    ProjectileLifetime = Float(plugin, "Projectile Lifetime", 4.25f, 0.5f, 8f, "Projectile lifetime in seconds; range also depends on speed.");
    BarrierCost = Float(plugin, "Barrier Eitr Cost", 24f, 0f, 1000f, "Raw Eitr cost before racial efficiency.");
    BarrierCooldown = Float(plugin, "Barrier Cooldown", 24f, 0.1f, 600f, "Barrier cooldown in seconds.");
 BarrierDurationBase = Float(plugin, "Barrier Base Duration", 60f, 0.1f, 600f, "Base duration in seconds.");
    BarrierDurationPerBoss = Float(plugin, "Barrier Duration Per Boss", 20f, 0f, 120f, "Extra seconds per personal boss tier after the barrier unlock tier.");
    BarrierDurationMaximum = Float(plugin, "Barrier Maximum Duration", 180f, 0.1f, 1800f, "Maximum duration; cannot reduce the effective duration below Base Duration.");
    BarrierShareRadius = Float(plugin, "Barrier Share Radius", 8f, 0f, 50f, "Metres around the caster for confirmed Groups/Guilds allies.");
    // The upper bound is MaxTier (8), so either unlock tier can point at any boss tier, including
    // the Deep North one.
    BarrierUnlockTier = Int(plugin, "Barrier Unlock Tier", 2, 0, LNE_DeepNorthProgress.MaxTier, "Personal boss tier required for the barrier; 2 = Elder.");
    SharedBarrierUnlockTier = Int(plugin, "Shared Barrier Unlock Tier", 5, 0, LNE_DeepNorthProgress.MaxTier, "Personal boss tier required to share the barrier; 5 = Yagluth.");
    AllyDurabilityMultiplier = Float(plugin, "Ally Barrier Durability Multiplier", 0.65f, 0.01f, 1f, "Shared barrier durability relative to the recipient's personal tier.");
    AllyDamageReduction = Float(plugin, "Ally Barrier Damage Reduction", 0.2f, 0f, 0.95f, "Damage reduction used by the legacy fallback if native shield absorption is unavailable.");
    BreakdownDuration = Float(plugin, "Arcane Breakdown Duration", 4f, 0f, 60f, "Seconds without Eitr regeneration after the reserve is exhausted.");
    BreakdownDamageMultiplier = Float(plugin, "Arcane Breakdown Damage Multiplier", 1.1f, 1f, 5f, "Incoming damage multiplier during Arcane Breakdown.");
    Reserve = Curve(plugin, "Arcane Reserve", new[] { 25f, 28f, 31f, 34f, 37f, 40f, 43f, 47.9f, 50f }, 0f, 1000f, "Total innate Eitr target; the existing racial Eitr stat is subtracted to avoid double counting.");
    EitrCostModifier = Curve(plugin, "Eitr Cost Modifier", new[] { -0.10f, -0.1125f, -0.125f, -0.1375f, -0.15f, -0.1625f, -0.175f, -0.1925f, -0.20f }, -0.95f, 1f, "Total racial Eitr cost modifier; -0.10 means 10 percent cheaper.");
    BarrierDurability = Curve(plugin, "Barrier Durability", new[] { 60f, 80f, 110f, 145f, 180f, 215f, 250f, 306f, 330f }, 1f, 10000f, "Damage absorbed before the barrier breaks.");
    // Retired per-tier damage keys are removed from the synchronised
    // configuration.
    for (int retiredTier = 0; retiredTier < 9; retiredTier++) {
      // The names are built with TierName in the same pattern Curve uses, e.g. "Tier 3 Bonemass -
      // Projectile Damage".
      plugin.RetireSyncedConfig(Group, TierName(retiredTier) + " - Projectile Damage");
    }
    // One shared damage profile for all races. See
    // LNE_RaceProgression.AbilityPower.
    ProjectileLevelZeroDamage = Float(plugin, "Projectile Damage At Level 0", 20f, 0f, 10000f, "Lightning damage of the Arcane Projectile before any boss. Final damage = this x the shared Ability Damage Scale of your progression level x the Elemental Magic skill bonus. Default: 20 (Meadows) to about 130 at Deep North; a full charge multiplies it again.");
    ProjectileSpeed = Curve(plugin, "Projectile Speed", new[] { 23f, 25f, 26f, 27f, 28f, 29f, 30f, 31.4f, 32f }, 1f, 100f, "Projectile speed in metres per second.");
    ProjectileRadius = Curve(plugin, "Projectile Explosion Radius", new[] { 0f, 0f, 0f, 1.5f, 1.8f, 2.1f, 2.4f, 2.82f, 3f }, 0f, 20f, "Explosion radius in metres; 0 disables splash damage.");
    // Built by hand because Curve only makes float entries; the names still follow the "Tier N
    // Name - ..." pattern, e.g. "Tier 8 Deep North - Projectile Targets" with a default of 3.
    ProjectilePierce = new ConfigEntry<int>[9];
    var pierce = new[] { 1, 1, 1, 1, 1, 2, 2, 2, 3 };
    for (int tier = 0; tier < 9; tier++) ProjectilePierce[tier] = Int(plugin, TierName(tier) + " - Projectile Targets", pierce[tier], 1, 20, "Maximum targets pierced by one projectile.");
  }

  /// <summary>
  /// Allocates the nine-name array on every call, and a tier outside 0..8 throws
  /// IndexOutOfRangeException; in this file it is only called with loop indices below nine.
  /// </summary>
  private static string TierName(int tier) => "Tier " + tier + " " + new[] { "Base", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader Intermediate", "Deep North" }[tier];
  /// <summary>
  /// Every scalar float setting passes true as the last argument, unlike the three local settings
  /// registered directly at the top of Init, which pass false.
  /// </summary>
  private static ConfigEntry<float> Float(ObleToPlugin plugin, string name, float value, float min, float max, string description)
    => plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)), true);
  private static ConfigEntry<int> Int(ObleToPlugin plugin, string name, int value, int min, int max, string description)
    => plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)), true);
  /// <summary>
  /// Entry i gets defaults[i] and the name "Tier i &lt;boss&gt; - &lt;name&gt;", e.g. Reserve[2] is
  /// "Tier 2 Elder - Arcane Reserve" with a default of 31; all entries share one range and one
  /// description.
  /// </summary>
  private static ConfigEntry<float>[] Curve(ObleToPlugin plugin, string name, float[] defaults, float min, float max, string description) {
    var result = new ConfigEntry<float>[defaults.Length];
    for (int i = 0; i < defaults.Length; i++) result[i] = Float(plugin, TierName(i) + " - " + name, defaults[i], min, max, description);
    return result;
  }
  /// <summary>
  /// Out-of-range tiers clamp to the ends instead of failing: TierValue(Reserve, 12, 0f) reads
  /// Reserve[8] (default 50) and tier -1 reads Reserve[0]; a null or empty array yields the
  /// fallback.
  /// </summary>
  internal static T TierValue<T>(ConfigEntry<T>[] entries, int tier, T fallback) => entries == null || entries.Length == 0 ? fallback : entries[Mathf.Clamp(tier, 0, entries.Length - 1)].Value;
}

// Hides the permanent racial status effect from the HUD's status list when the
// server option is enabled. The list handed to the HUD is copied before it is
// filtered, so the caller's own list keeps the racial effect.
[HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
static class LNE_RacialStatusIconVisibility {
  /// <summary>
  /// Matches only ObleToSE_Stats effects whose name starts with "SE_Race", compared
  /// case-sensitively, so other effects of that type stay visible.
  /// </summary>
  internal static bool IsRaceIdentity(StatusEffect effect)
    => effect is ObleToSE_Stats &&
       effect.name != null &&
       effect.name.StartsWith("SE_Race", StringComparison.Ordinal);

  /// <summary>
  /// Harmony passes the HUD's list by reference as __0, so assigning a new list here makes the
  /// original method work on the filtered copy.
  /// </summary>
  static void Prefix(ref List<StatusEffect> __0) {
    // A missing config entry counts as disabled.
    if (!(LNE_RaceServerConfig.HideRacialStatusIcon?.Value ?? false)) return;
    // Returning early when no racial effect is present avoids allocating a copy on every HUD
    // update.
    if (__0 is null || !__0.Exists(IsRaceIdentity)) return;

    // Copy-then-filter: the original list object is never modified.
    __0 = new List<StatusEffect>(__0);
    // Removes every matching effect, not only the first one.
    __0.RemoveAll(IsRaceIdentity);
  }
}
