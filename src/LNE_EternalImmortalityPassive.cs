using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    // Eternal Will: a short window of complete damage immunity on its key, with a cooldown that
    // personal boss progression shortens.
    [HarmonyPatch]
    internal static class LNE_EternalImmortalityPassive
    {
        private static readonly Dictionary<Player, float> ActiveUntil = new Dictionary<Player, float>();
        private static readonly Dictionary<Player, float> CooldownUntil = new Dictionary<Player, float>();

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_ImmortalityPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != null && __instance == Player.m_localPlayer) HandleInput(__instance);
            }
        }

        /// <summary>
        /// The owner's side of every hit: while the window is open the whole hit is dropped.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPCDamage_ImmortalityPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                return !(__instance is Player player) || hit == null || !IsActive(player);
            }
        }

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

        /// <summary>
        /// The Eternal's key opens the window once the cooldown has run out. A missing enable
        /// entry means enabled; the key is ignored while chat or the console has the keyboard.
        /// </summary>
        private static void HandleInput(Player player)
        {
            if (LNE_RaceServerConfig.EternalImmortalityEnabled != null && !LNE_RaceServerConfig.EternalImmortalityEnabled.Value) return;
            bool pressed = LNE_RaceServerConfig.EternalImmortalityKey != null ? LNE_RaceServerConfig.EternalImmortalityKey.Value.IsDown() : Input.GetKeyDown(KeyCode.V);
            if (!pressed || player.IsDead() || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible()) return;
            if (!LNE_EternalEtherealSystem.HasEternalRace(player)) return;
            bool spanish = LNE_EternalEtherealSystem.IsSpanish();
            float remaining = CooldownUntil.TryGetValue(player, out float ready) ? ready - Time.time : 0f;
            if (remaining > 0f)
            {
                player.Message(MessageHud.MessageType.Center, spanish
                    ? $"Voluntad Eterna en recarga: {Mathf.CeilToInt(remaining)}s"
                    : LNE_Localization.Format($"Eternal Will cooldown: {Mathf.CeilToInt(remaining)}s"));
                return;
            }

            float duration = GetDuration();
            ActiveUntil[player] = Time.time + duration;
            CooldownUntil[player] = Time.time + GetCooldown(player);
            player.Message(MessageHud.MessageType.Center, spanish
                ? $"Voluntad Eterna: inmortal durante {duration:0.#}s"
                : LNE_Localization.Format($"Eternal Will: immortal for {duration:0.#}s"));
        }
    }
}
