using System.Collections.Generic;
using ObleTo.Systems;
using UnityEngine;

namespace ObleTo
{
    // Niflborn frost core: a 0-100 frost reserve per player that feeds Heart of Niflheim (frost
    // burst and Ice Armor) and Breath of Winter. Values grow with the Niflborn's boss progression.
    internal static partial class LNE_NiflbornPermafrostSystem
    {
        private const string VisualRpcName = "LNE_Niflborn_Fx_V1";
        private const float MaxFrost = 100f;
        private static readonly int RaceEffectHash = "SE_RaceNiflborn".GetStableHashCode();
        private static readonly Dictionary<Player, float> Frost = new Dictionary<Player, float>();
        private static readonly Dictionary<Player, string> ScheduledBreath = new Dictionary<Player, string>();

        internal static string GetVisualRpcName() => VisualRpcName;

        internal static bool IsNiflborn(Player player)
        {
            SEMan seman = player != null ? player.GetSEMan() : null;
            return seman != null && seman.HaveStatusEffect(RaceEffectHash);
        }

        internal static int GetBossTierForCompendium(Player player) => player != null ? LNE_BossProgressionCreditSystem.RaceBossTier(player, "Niflborn") : 0;

        internal static float GetFrostForCompendium(Player player) => player != null && Frost.TryGetValue(player, out float frost) ? frost : 0f;

        /// <summary>Fills the frost reserve of a Niflborn; false for any other lineage.</summary>
        internal static bool TryFillFrostForAdmin(Player player, out float frost)
        {
            frost = 0f;
            if (!IsNiflborn(player)) return false;
            Frost[player] = frost = MaxFrost;
            return true;
        }

        /// <summary>Level-0 damage × the shared ability scale × the Elemental Magic bonus, +25% from Moder.</summary>
        internal static float GetHeartDamage(Player player, int tier) => Scaled(Value(LNE_RaceServerConfig.NiflbornHeartFrostDamage, 25f), player, tier);

        internal static float GetBreathDamagePerPulse(Player player, int tier) => Scaled(Value(LNE_RaceServerConfig.NiflbornBreathDamagePerPulse, 3f), player, tier);

        internal static float GetShieldDamageReduction(Player player) => Mathf.Clamp(Value(LNE_RaceServerConfig.NiflbornShieldDamageReduction, 0.12f), 0f, 0.95f);

        internal static float GetBreathCostPerSecond(Player player) => Mathf.Max(0f, Value(LNE_RaceServerConfig.NiflbornBreathCostPerSecond, 12f));

        internal static float GetBreathRange() => Mathf.Max(1f, Value(LNE_RaceServerConfig.NiflbornBreathRange, 8f));

        /// <summary>Thaw lasts 10 s; Fader shortens it to 7.5 s and Deep North to 5 s.</summary>
        internal static float GetThawDuration(int tier) => tier >= 8 ? 5f : tier >= 7 ? 7.5f : 10f;

        /// <summary>A visual a remote Niflborn sent: its breath starts once its wind-up ends.</summary>
        internal static void HandleRemoteVisual(Player player, string payload)
        {
            if (player == null || string.IsNullOrWhiteSpace(payload)) return;
            // "H|seconds": the Heart's Ice Armor shows at once for its duration.
            if (payload.StartsWith("H|", System.StringComparison.Ordinal))
            {
                SpawnShieldVisual(player, float.TryParse(payload.Substring(2), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds) ? seconds : 0f);
                return;
            }
            ScheduledBreath[player] = payload;
            player.gameObject.AddComponent<LNE_NiflbornDelayedBreathVisual>().Initialize(player, 0.25f);
        }

        internal static void ReleaseScheduledBreathVisual(Player player)
        {
            if (player == null || !ScheduledBreath.Remove(player)) return;
            GameObject trail = LNE_RaceVfxKit.Transient("LNE_NiflbornBreath", player.transform.position + Vector3.up * 1.5f, 1.5f);
            trail.transform.rotation = player.transform.rotation;
            trail.AddComponent<LNE_VfxFrostTrail>().Reach = GetBreathRange();
        }

        private static float Scaled(float levelZero, Player player, int tier) =>
            LNE_RaceProgression.AbilityDamage(levelZero, tier, player, Skills.SkillType.ElementalMagic) * (tier >= 4 ? 1.25f : 1f);

        private static float Value(BepInEx.Configuration.ConfigEntry<float> entry, float fallback) => entry != null ? entry.Value : fallback;
    }
}
