/*
 * Converts a player's defeated-boss bitmask into a progression tier under the configured counting
 * mode, and turns a tier into ability strength. Strength is taken from a config-driven curve of
 * nine multipliers, parsed once per distinct config string and cached, and AbilityDamage
 * multiplies it by a base damage and a skill-level bonus.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ObleTo;

// Shared progression and strength curve for all personal race abilities.
internal static class LNE_RaceProgression {
  internal const string DefaultAbilityPowerCurve =
    "1, 1.5, 2.1, 2.7, 3.4, 4.2, 5.1, 6.08, 6.5";
  private static readonly float[] DefaultAbilityPower = { 1f,
                                                          1.5f,
                                                          2.1f,
                                                          2.7f,
                                                          3.4f,
                                                          4.2f,
                                                          5.1f,
                                                          6.08f,
                                                          6.5f };
  private static string _cachedCurveText;
  private static float[] _cachedCurve = DefaultAbilityPower;

  /// <summary>
  /// Bits 1 to 8 stand for boss tiers; tier 0 and anything above MaxTier give 0, so they add
  /// nothing to a mask.
  /// </summary>
  internal static int MaskBit(int tier) => tier >= 1 && tier <= LNE_DeepNorthProgress.MaxTier ? 1 << tier : 0;
  internal static LNE_BossProgressMode Mode => (LNE_BossProgressMode)(LNE_RaceServerConfig.RaceBossProgressMode != null ? (int)LNE_RaceServerConfig.RaceBossProgressMode.Value : 0);

  /// <summary>
  /// Only bits 1..8 survive the mask. For a mask with tiers 1, 2 and 5 set (38), HighestBoss
  /// returns 5, InOrder returns 2 because tier 3 is missing, and the default case counts 3.
  /// </summary>
  internal static int TierFromMask(int mask) {
    mask &= (1 << 9) - 1 & ~1; // Base tier 0 is not a boss.
    if (mask == 0) return 0;
    switch (Mode) {
      case LNE_BossProgressMode.HighestBoss:
        for (int tier = LNE_DeepNorthProgress.MaxTier; tier >= 1; tier--)
          if ((mask & (1 << tier)) != 0) return tier;
        return 0;
      case LNE_BossProgressMode.InOrder:
        int ordered = 0;
        while (ordered < LNE_DeepNorthProgress.MaxTier && (mask & (1 << (ordered + 1))) != 0) ordered++;
        return ordered;
      default:
        int count = 0;
        for (int tier = 1; tier <= LNE_DeepNorthProgress.MaxTier; tier++)
          if ((mask & (1 << tier)) != 0) count++;
        return count;
    }
  }

  internal static float AbilityPower(int tier) {
    var raw = LNE_RaceServerConfig.RaceAbilityPowerByLevel != null
                ? LNE_RaceServerConfig.RaceAbilityPowerByLevel.Value
                : DefaultAbilityPowerCurve;
    // The parse reruns only when the config text changes; a null text matches the initial null
    // cache and keeps the default curve.
    if (!string.Equals(raw, _cachedCurveText, StringComparison.Ordinal)) {
      _cachedCurveText = raw;
      _cachedCurve = ParseCurve(raw);
    }
    int safe = Math.Max(0, Math.Min(LNE_DeepNorthProgress.MaxTier, tier));
    return _cachedCurve[safe];
  }

  internal static float SkillMultiplier(Player player, Skills.SkillType skill) {
    float bonus = LNE_RaceServerConfig.RaceAbilitySkillBonus != null
                    ? LNE_RaceServerConfig.RaceAbilitySkillBonus.Value
                    : 0.25f;
    bonus = Mathf.Clamp(bonus, 0f, 2f);
    if (player == null || bonus <= 0f) return 1f;
    float level = 0f;
    try { level = player.GetSkillLevel(skill); } catch { level = 0f; }
    // Skill level is capped at 100: with the default bonus of 0.25, level 40 gives 1.1 and level
    // 100 gives 1.25.
    return 1f + Mathf.Clamp01(level / 100f) * bonus;
  }

  /// <summary>
  /// Example: a base of 20 at tier 8 with the default curve and skill 100 gives 20 × 6.5 × 1.25 =
  /// 162.5; a negative base counts as 0.
  /// </summary>
  internal static float AbilityDamage(float levelZeroDamage, int tier, Player player, Skills.SkillType skill)
    => Mathf.Max(0f, levelZeroDamage) * AbilityPower(tier) *
       SkillMultiplier(player, skill);

  private static float[] ParseCurve(string raw) {
    var result = (float[])DefaultAbilityPower.Clone();
    if (string.IsNullOrWhiteSpace(raw)) return result;
    var parts = raw.Split(new[] { ',', ';', '|' },
                          StringSplitOptions.RemoveEmptyEntries);
    float previous = 0f;
    for (int i = 0; i < result.Length; i++) {
      // Entries past the ninth are ignored. "1, 2, 3" gives 1, 2, 3 and then 3 for the remaining
      // six tiers; an unparsable or negative entry keeps that tier's default, and values above 100
      // are capped.
      if (i < parts.Length &&
          float.TryParse(parts[i].Trim(), NumberStyles.Float,
                         CultureInfo.InvariantCulture, out float parsed) &&
          parsed >= 0f) {
        result[i] = Mathf.Min(parsed, 100f);
      } else if (i >= parts.Length && i > 0) {
        // Missing trailing entries inherit the previous value.
        result[i] = previous;
      }
      previous = result[i];
    }
    return result;
  }
}
