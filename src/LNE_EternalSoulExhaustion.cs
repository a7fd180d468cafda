using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    // Per-player timer that keeps the soul from leaving the body again right after Ethereal Form.
    internal static class LNE_EternalSoulExhaustion
    {
        private static readonly Dictionary<Player, float> Until = new Dictionary<Player, float>();

        internal static void Apply(Player player, float seconds)
        {
            if (player != null) Until[player] = Time.time + Mathf.Max(0f, seconds);
        }

        internal static float GetRemaining(Player player)
        {
            return player != null && Until.TryGetValue(player, out float until) ? Mathf.Max(0f, until - Time.time) : 0f;
        }
    }
}
