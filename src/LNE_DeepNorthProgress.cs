/*
 * Decides whether a player has reached the optional final tier, and maps tier numbers to the
 * fractional values used for scaling. Credit is read from the player's custom data: either a
 * per-race flag or a shared comma-separated key list.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObleTo;

// Optional deep-northern endpoint.
internal static class LNE_DeepNorthProgress {
  internal const int MaxTier = 8;
  internal const string FinalBossPrefab = "FrozenKing_p3";
  internal const string PrivateKeyToken = "defeated_frozenking_p3";
  /// <summary>
  /// Clamps the tier to 0..8 but lifts tier 7 to 7.4, so RewardTier(7) is 7.4 × 0.875 = 6.475 and
  /// RewardTier(8) is 7.
  /// </summary>
  internal static float NumericalTier(int tier) => tier == 7 ? 7.4f : Math.Max(0, Math.Min(8, tier));
  internal static float RewardTier(int tier) => NumericalTier(tier) * 0.875f;
  /// <summary>
  /// When last is MaxTier, the tier first passes through NumericalTier, e.g. Between(7, 5, 8) =
  /// (7.4 − 5) / 3 = 0.8, and the result is then clamped to 0..1.
  /// </summary>
  internal static float Between(int tier, int first, int last) => Math.Max(0, Math.Min(1, ((last == MaxTier ? NumericalTier(tier) : tier) - first) / Math.Max(1, last - first)));
  internal static bool IsFinalBoss(Character character, string prefab) {
    if (character == null || !character.IsBoss()) return false;
    return string.Equals(prefab, FinalBossPrefab, StringComparison.OrdinalIgnoreCase);
  }
  internal static bool HasPrivateCredit(Player player) {
    if (player?.m_customData is null || !player.m_customData.TryGetValue("VV_PrivateKeys", out var raw) || string.IsNullOrWhiteSpace(raw)) return false;
    return raw.Split(',').Any(key => key.Trim().Equals(PrivateKeyToken, StringComparison.OrdinalIgnoreCase));
  }
  internal static bool HasCredit(Player player, string racePrefix) {
    if (player?.m_customData is null) return false;
    // Any non-blank value except "0" or a case-insensitive "false" counts as credit; otherwise the
    // shared key list decides.
    if (player.m_customData.TryGetValue("LNE_" + racePrefix + "_DeepNorth", out var value) && !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase)) return true;
    return HasPrivateCredit(player);
  }
}
