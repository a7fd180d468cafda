/*
 * Supports an ethereal form for players of the Eternal race and scales it with personal boss
 * progression. Harmony patches attach a controller to each player on Awake and OnSpawned. While
 * the form is active, the patches cancel incoming damage, strip burning and poison effects, and
 * block attacks unless server config allows them. A death postfix records boss credit for the
 * local Eternal player within range, then reports the new ethereal and immortality timings.
 * Duration and cooldown come from server config entries with constant fallbacks and a special case
 * at tier 8.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;

namespace ObleTo
{
    /// <summary>Native Eternal mastery for Valheim: ethereal form and personal progression.</summary>
    [HarmonyPatch]
    internal static class LNE_EternalEtherealSystem
    {
        /// <summary>
        /// Eternal race is recognized by this status effect name (case-insensitive) or by this
        /// prefab name, after stripping a trailing "(Clone)".
        /// </summary>
        internal const string RaceEffectName = "SE_RaceEternal";
        internal const string RacePrefabName = "LNE_Eternal";
        /// <summary>
        /// IsFormActive falls back to this ZDO flag when the local controller is missing or
        /// inactive.
        /// </summary>
        internal const string ZdoActiveKey = "LNE_EternalEtherealActive";
        internal const string ZdoEndKey = "LNE_EternalEtherealEnd";

        /// <summary>
        /// Fallbacks used when config entries are null. As an illustration, if RewardTier returns
        /// 4, the duration is 5 + 4 × 1 = 9s and the cooldown is max(195, 300 − 4 × 15) = 240s. At
        /// a reward tier of 7, 300 − 105 reaches the 195s floor exactly.
        /// </summary>
        private const float EtherealBaseDuration = 5f;
        private const float EtherealDurationPerBoss = 1f;
        private const float EtherealBaseCooldown = 300f;
        private const float EtherealCooldownReductionPerBoss = 15f;
        private const float EtherealMinimumCooldown = 195f;
        /// <summary>
        /// Used instead of the per-boss formula once the boss tier reaches 8.
        /// </summary>
        private const float EtherealDeepNorthDuration = 30f;
        private const float EtherealDeepNorthCooldown = 150f;

        /// <summary>
        /// One milestone: its bit position, the player custom-data key this code writes, an
        /// external key also accepted as credit, and the prefab names whose death grants it.
        /// </summary>
        private sealed class BossProgressDef
        {
            internal readonly int Tier;
            internal readonly string LneKey;
            internal readonly string VentureKey;
            internal readonly string[] BossPrefabs;
            internal BossProgressDef(int tier, string lneKey, string ventureKey, params string[] bossPrefabs)
            {
                // A null prefab list becomes empty, so the lookup loops in FindBossProgress never
                // see null.
                Tier = tier; LneKey = lneKey; VentureKey = ventureKey; BossPrefabs = bossPrefabs ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// One entry per tier from 1 to 8. Entries listing two prefab names accept a kill of either
        /// prefab.
        /// </summary>
        private static readonly BossProgressDef[] BossProgress =
        {
            new BossProgressDef(1, "LNE_Eternal_Eikthyr", "defeated_eikthyr", "Eikthyr"),
            new BossProgressDef(2, "LNE_Eternal_Elder", "defeated_gdking", "gd_king", "TheElder"),
            new BossProgressDef(3, "LNE_Eternal_Bonemass", "defeated_bonemass", "Bonemass"),
            new BossProgressDef(4, "LNE_Eternal_Moder", "defeated_dragon", "Dragon", "Moder"),
            new BossProgressDef(5, "LNE_Eternal_Yagluth", "defeated_goblinking", "GoblinKing", "Yagluth"),
            new BossProgressDef(6, "LNE_Eternal_Queen", "defeated_queen", "SeekerQueen", "Queen"),
            new BossProgressDef(7, "LNE_Eternal_Fader", "defeated_fader", "Fader"),
            new BossProgressDef(8, "LNE_Eternal_DeepNorth", "defeated_frozenking_p3", "FrozenKing_p3")
        };

        /// <summary>
        /// Added on both Awake and OnSpawned; EnsureController checks for an existing component, so
        /// repeated calls add only one.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_EtherealPatch { private static void Postfix(Player __instance) => EnsureController(__instance); }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_EtherealPatch { private static void Postfix(Player __instance) => EnsureController(__instance); }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Character_Damage_EtherealPatch
        {
            /// <summary>
            /// Returning false skips the original Damage method completely for a player in ethereal
            /// form. Any burning or poison already present is stripped on every blocked hit. A null
            /// hit lets the original run.
            /// </summary>
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (!(__instance is Player player) || hit == null || !IsFormActive(player)) return true;
                CleanDamageOverTimeStatusEffects(player);
                return false; // Do not execute the original damage method while the form is active.
            }
        }

        [HarmonyPatch(typeof(Character), "StartAttack")]
        private static class Character_StartAttack_EtherealPatch
        {
            private static bool Prefix(Character __instance)
            {
                if (!(__instance is Player player) || !IsFormActive(player)) return true;
                // A missing config entry counts as false here, so attacks during the form are
                // blocked by default.
                return LNE_RaceServerConfig.EternalEtherealAllowAttacks != null && LNE_RaceServerConfig.EternalEtherealAllowAttacks.Value;
            }
        }

        [HarmonyPatch(typeof(SE_Burning), "UpdateStatusEffect")]
        private static class SE_Burning_EtherealPatch
        {
            /// <summary>
            /// Skips the burn or poison tick and removes the effect when its owner is a player in
            /// ethereal form.
            /// </summary>
            private static bool Prefix(SE_Burning __instance) => !ShouldBlockDamageOverTime(__instance);
        }

        [HarmonyPatch(typeof(SE_Poison), "UpdateStatusEffect")]
        private static class SE_Poison_EtherealPatch
        {
            private static bool Prefix(SE_Poison __instance) => !ShouldBlockDamageOverTime(__instance);
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class EternalBossProgressPatch
        {
            /// <summary>
            /// Runs after other OnDeath postfixes. It runs for any character death seen on this
            /// client, and credit goes to the local player based on distance, not on who landed the
            /// final hit.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (__instance == null) return;
                Player killer = Player.m_localPlayer;
                if (killer == null || killer.IsDead() || !HasEternalRace(killer)) return;
                BossProgressDef progress = FindBossProgress(__instance);
                if (progress == null) return;
                // The credit radius defaults to 100 units if the config entry is missing.
                float creditRange = Value(LNE_RaceServerConfig.EternalEtherealBossCreditRange, 100f);
                // A milestone already recorded under the own key returns early, so the message
                // appears once per milestone.
                if (Vector3.Distance(killer.transform.position, __instance.transform.position) > creditRange || HasLneProgress(killer, progress.LneKey)) return;
                if (killer.m_customData == null) killer.m_customData = new Dictionary<string, string>();
                // "1" is a value that HasLneProgress treats as earned.
                killer.m_customData[progress.LneKey] = "1";
                // The tier is recomputed after the new key is written and passed as cachedTier, so
                // both timing calls reuse one scan.
                int count = GetBossTier(killer);
                float duration = GetDuration(killer, count);
                float cooldown = GetCooldown(killer, count);
                float immortalityCooldown = LNE_EternalImmortalityPassive.GetCooldown(killer);
                killer.Message(MessageHud.MessageType.Center, IsSpanish()
                    ? $"Dominio del Eterno mejorado - Etérea: {duration:0}s / {cooldown:0}s | Inmortalidad: {LNE_EternalImmortalityPassive.GetDuration():0}s / {immortalityCooldown:0}s"
                    : LNE_Localization.Format($"Eternal mastery improved - Ethereal: {duration:0}s / {cooldown:0}s | Immortality: {LNE_EternalImmortalityPassive.GetDuration():0}s / {immortalityCooldown:0}s"));
            }
        }

        internal const float SoulExhaustionSeconds = 15f;

        /// <summary>
        /// Safe to call repeatedly; it adds the controller only when none is present.
        /// </summary>
        internal static void EnsureController(Player player)
        {
            if (player != null && player.GetComponent<LNE_EternalEtherealController>() == null) player.gameObject.AddComponent<LNE_EternalEtherealController>();
        }

        internal static bool IsFormActive(Player player)
        {
            // With the feature disabled in config, the form always reads as inactive, even if the
            // controller reports otherwise.
            if (player == null || !IsEnabled()) return false;
            LNE_EternalEtherealController controller = player.GetComponent<LNE_EternalEtherealController>();
            if (controller != null && controller.IsActive) return true;
            // Covers players whose state is known only through the network ZDO. An invalid view, a
            // missing ZDO or an exception all yield false.
            try { if (player.m_nview != null && player.m_nview.IsValid()) return player.m_nview.GetZDO()?.GetBool(ZdoActiveKey, false) == true; } catch { }
            return false;
        }

        /// <summary>
        /// Checks four sources in order: an active race status effect (by reference or name), the
        /// locked race, the stored "LNE_CurrentRacePrefab" custom data, and the equipped racial
        /// item's prefab. The first match returns true, and a failing source just falls through to
        /// the next.
        /// </summary>
        internal static bool HasEternalRace(Player player)
        {
            if (player == null) return false;
            try
            {
                SEMan sem = player.GetSEMan();
                if (sem != null)
                {
                    foreach (StatusEffect s in sem.GetStatusEffects())
                    {
                        if (s == EffectRegister.eternalRaceEffect || (s != null && string.Equals(s.name, RaceEffectName, StringComparison.OrdinalIgnoreCase))) { return true; }
                    }
                }
            }
            catch { }
            try { if (IsSameUnityName(LNE_RaceLockSystem.GetLockedRace(player), RacePrefabName)) return true; } catch { }
            if (player.m_customData != null && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string stored) && IsSameUnityName(stored, RacePrefabName)) { return true; }
            try
            {
                LNE_RacialEquipment eq = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData item = eq != null ? eq.CurrentRaceItem : null;
                if (item?.m_dropPrefab != null && IsSameUnityName(item.m_dropPrefab.name, RacePrefabName)) { return true; }
            }
            catch { }
            return false;
        }

        internal static bool IsEnabled()
        {
            // Treated as enabled when the config entry is null.
            return LNE_RaceServerConfig.EternalEtherealEnabled == null || LNE_RaceServerConfig.EternalEtherealEnabled.Value;
        }

        /// <summary>
        /// Sets one mask bit per earned milestone, from either key source, then converts the mask
        /// with TierFromMask. A null player yields 0.
        /// </summary>
        internal static int GetBossTier(Player player)
        {
            if (player == null) return 0;
            int mask = 0;
            foreach (BossProgressDef progress in BossProgress)
            {
                if (HasProgress(player, progress)) mask |= LNE_RaceProgression.MaskBit(progress.Tier);
            }
            return LNE_RaceProgression.TierFromMask(mask);
        }

        internal static float GetDuration(Player player, int cachedTier = -1)
        {
            // Any negative cachedTier triggers a fresh scan, while 0 is a valid cached value.
            int tier = cachedTier >= 0 ? cachedTier : GetBossTier(player);
            // From tier 8 on, the base and per-boss values are ignored, and the fixed duration is
            // floored at 1 second.
            if (tier >= 8) return Mathf.Max(1f, Value(LNE_RaceServerConfig.EternalEtherealDeepNorthDuration, EtherealDeepNorthDuration));
            return Value(LNE_RaceServerConfig.EternalEtherealBaseDuration, EtherealBaseDuration)
                + LNE_DeepNorthProgress.RewardTier(tier) * Value(LNE_RaceServerConfig.EternalEtherealDurationPerBoss, EtherealDurationPerBoss);
        }

        internal static float GetCooldown(Player player, int cachedTier = -1)
        {
            int tier = cachedTier >= 0 ? cachedTier : GetBossTier(player);
            // Floored at 0, so a negative config value cannot produce a negative cooldown.
            if (tier >= 8) return Mathf.Max(0f, Value(LNE_RaceServerConfig.EternalEtherealDeepNorthCooldown, EtherealDeepNorthCooldown));
            return Mathf.Max(Value(LNE_RaceServerConfig.EternalEtherealMinimumCooldown, EtherealMinimumCooldown),
                Value(LNE_RaceServerConfig.EternalEtherealBaseCooldown, EtherealBaseCooldown) - (LNE_DeepNorthProgress.RewardTier(tier) * Value(LNE_RaceServerConfig.EternalEtherealCooldownReductionPerBoss, EtherealCooldownReductionPerBoss)));
        }

        /// <summary>
        /// Requires the config entry to exist, be true, and the tier to be at least 8; a null entry
        /// means never permanent.
        /// </summary>
        internal static bool IsPermanentUnlocked(int bossTier)
        {
            return LNE_RaceServerConfig.EternalEtherealPermanentAfterAllBosses != null
                && LNE_RaceServerConfig.EternalEtherealPermanentAfterAllBosses.Value
                && bossTier >= 8;
        }

        internal static void CleanDamageOverTimeStatusEffects(Player player)
        {
            SEMan sem = player?.GetSEMan();
            if (sem == null) return;
            List<StatusEffect> effects = sem.GetStatusEffects();
            if (effects == null || effects.Count == 0) return;
            // Holds both burning and poison hashes. They are collected first and removed in a
            // second pass, so no removal happens while the effect list is being enumerated.
            List<int> burningHashes = new List<int>();
            foreach (StatusEffect status in effects)
            {
                if (status is SE_Burning || status is SE_Poison) burningHashes.Add(status.NameHash());
            }
            foreach (int hash in burningHashes) sem.RemoveStatusEffect(hash, true);
        }

        internal static bool IsSpanish()
        {
            try
            {
                // Any language name containing "span" in any case, such as "Spanish", counts. A
                // null or blank result or an exception means English.
                string language = Localization.instance?.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(language) && language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Called from the burning and poison update prefixes. It removes the ticking effect from
        /// an ethereal player and returns true so that tick is skipped; otherwise it returns false
        /// and the tick runs.
        /// </summary>
        private static bool ShouldBlockDamageOverTime(StatusEffect statusEffect)
        {
            Character character = statusEffect?.m_character;
            Player player = character as Player;
            if (player == null || !IsFormActive(player)) return false;
            try { character.GetSEMan()?.RemoveStatusEffect(statusEffect.NameHash(), true); } catch { }
            return true;
        }

        private static BossProgressDef FindBossProgress(Character character)
        {
            string prefab;
            // If GetPrefabName throws, the GameObject name with "(Clone)" stripped is used
            // instead, or an empty string when there is no GameObject.
            try { prefab = Utils.GetPrefabName(character.gameObject); }
            catch { prefab = CleanPrefabName(character.gameObject != null ? character.gameObject.name : ""); }
            foreach (BossProgressDef progress in BossProgress)
            {
                foreach (string bossPrefab in progress.BossPrefabs)
                {
                    // Matching is case-insensitive and returns the first entry in BossProgress
                    // order.
                    if (string.Equals(bossPrefab, prefab, StringComparison.OrdinalIgnoreCase)) return progress;
                }
            }
            return null;
        }

        private static bool HasProgress(Player player, BossProgressDef def)
        {
            return def != null && (HasLneProgress(player, def.LneKey) || HasVenturePrivateKey(player, def.VentureKey));
        }

        private static bool HasLneProgress(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            // A blank value, "0" or "false" in any case means not earned. Any other value, such as
            // "1", counts.
            return player.m_customData.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasVenturePrivateKey(Player player, string key)
        {
            // This key is resolved by LNE_DeepNorthProgress instead of the comma list.
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string raw) || string.IsNullOrWhiteSpace(raw)) return false;
                // The list is comma-separated and each entry is trimmed. For example,
                // "defeated_eikthyr, defeated_gdking" matches the key "defeated_gdking".
                foreach (string item in raw.Split(','))
                {
                    if (string.Equals(item?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        private static string CleanPrefabName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string text = value.Trim();
            // Only a trailing "(Clone)" is removed. For example, "LNE_Eternal (Clone)" becomes
            // "LNE_Eternal" after the second trim.
            if (text.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - "(Clone)".Length).Trim();
            return text;
        }

        private static bool IsSameUnityName(string value, string expected)
        {
            return string.Equals(CleanPrefabName(value), expected, StringComparison.OrdinalIgnoreCase);
        }

        private static float Value(ConfigEntry<float> entry, float fallback)
        {
            // A null entry means config was not bound, so the compiled fallback is used.
            return entry != null ? entry.Value : fallback;
        }

    }
}
