using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    // Eternal Will: a short window of complete damage immunity on its key, with a cooldown that
    // personal boss progression shortens.
    internal static class LNE_EternalImmortalityPassive
    {
        private static readonly Dictionary<Player, float> ActiveUntil = new Dictionary<Player, float>();

        internal static bool IsActive(Player player)
        {
            return player != null && ActiveUntil.TryGetValue(player, out float until) && Time.time < until;
        }

        internal static float GetDuration()
        {
            return Mathf.Max(0.25f, LNE_RaceServerConfig.EternalImmortalityDuration != null ? LNE_RaceServerConfig.EternalImmortalityDuration.Value : 3f);
        }

        /// <summary>
        /// Base cooldown less the reward tier times the reduction, never below the minimum (the
        /// rule the lineage guide shows).
        /// </summary>
        internal static float GetCooldown(Player player)
        {
            float baseCooldown = LNE_RaceServerConfig.EternalImmortalityCooldown != null ? LNE_RaceServerConfig.EternalImmortalityCooldown.Value : 240f;
            float reduction = LNE_RaceServerConfig.EternalImmortalityCooldownReductionPerBoss != null ? LNE_RaceServerConfig.EternalImmortalityCooldownReductionPerBoss.Value : 5f;
            float minimum = LNE_RaceServerConfig.EternalImmortalityMinimumCooldown != null ? LNE_RaceServerConfig.EternalImmortalityMinimumCooldown.Value : 205f;
            int tier = player != null ? LNE_EternalEtherealSystem.GetBossTier(player) : 0;
            return Mathf.Max(minimum, baseCooldown - LNE_DeepNorthProgress.RewardTier(tier) * reduction);
        }
    }
}
