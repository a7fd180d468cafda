/*
 * Gives human-race players a skill XP multiplier that grows with the bosses they personally
 * defeated. IsHuman identifies the race from custom data, the racial equipment item or the network
 * ZDO. A death postfix records a per-player custom-data flag when a listed boss dies within range
 * of an alive local human; GetHumanBossTier combines these flags with keys from a second source
 * into a bit mask, and the RaiseSkill prefix scales the XP factor by the resulting bonus. Every
 * hook acts only for the local player.
 */
using HarmonyLib;
using ObleTo.Systems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_HumanRacialPassive
    {
        internal const string Version = "1-HUMAN-ADAPTABILITY";

        private const string HumanRacePrefab = "LNE_HUMAN";
        private const string MidgarRacePrefab = "LNE_MIDGAR";
        /// <summary>
        /// Bonus is 5% plus 5% per reward tier, capped at 40%, which is reached from reward tier 7
        /// upward.
        /// </summary>
        private const float BaseSkillXpBonus = 0.05f;
        private const float SkillXpPerBoss = 0.05f;
        private const float MaxSkillXpBonus = 0.40f;
        /// <summary>
        /// Maximum distance between the local player and the dying boss for the kill to be
        /// credited.
        /// </summary>
        private const float BossCreditRange = 100f;

        /// <summary>
        /// One boss step: Tier picks the mask bit, LneKey is the custom-data flag written here,
        /// VentureKey is an external key also accepted, and BossPrefabs lists the prefab names that
        /// count as this boss, matched ignoring case.
        /// </summary>
        private sealed class BossProgressDef
        {
            internal readonly int Tier;
            internal readonly string LneKey;
            internal readonly string VentureKey;
            internal readonly string[] BossPrefabs;

            internal BossProgressDef(int tier, string lneKey, string ventureKey, params string[] bossPrefabs)
            {
                Tier = tier;
                LneKey = lneKey;
                VentureKey = ventureKey;
                // A null list becomes empty so FindBossProgress never enumerates null.
                BossPrefabs = bossPrefabs ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Resolved once when the type initializes; if null, IsLocalPlayersSkills uses its
        /// fallback.
        /// </summary>
        private static readonly FieldInfo PlayerSkillsField = ResolvePlayerSkillsField();

        /// <summary>
        /// Tiers 1..8; some bosses list two prefab names, either of which credits the tier.
        /// </summary>
        private static readonly BossProgressDef[] BossProgress =
        {
            new BossProgressDef(1, "LNE_Human_Eikthyr", "defeated_eikthyr", "Eikthyr"),
            new BossProgressDef(2, "LNE_Human_Elder", "defeated_gdking", "gd_king", "TheElder"),
            new BossProgressDef(3, "LNE_Human_Bonemass", "defeated_bonemass", "Bonemass"),
            new BossProgressDef(4, "LNE_Human_Moder", "defeated_dragon", "Dragon", "Moder"),
            new BossProgressDef(5, "LNE_Human_Yagluth", "defeated_goblinking", "GoblinKing", "Yagluth"),
            new BossProgressDef(6, "LNE_Human_Queen", "defeated_queen", "SeekerQueen", "Queen"),
            new BossProgressDef(7, "LNE_Human_Fader", "defeated_fader", "Fader"),
            new BossProgressDef(8, "LNE_Human_DeepNorth", "defeated_frozenking_p3", "FrozenKing_p3")
        };

        /// <summary>
        /// Three sources are tried in order and the first match wins; each is wrapped so a failure
        /// in one moves on to the next. Null or no match gives false.
        /// </summary>
        internal static bool IsHuman(Player player)
        {
            if (player == null) return false;

            try
            {
                if (player.m_customData != null &&
                    player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string racePrefab) &&
                    IsHumanRaceName(racePrefab))
                {
                    return true;
                }
            }
            catch { }

            try
            {
                var equipped = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData racialItem = equipped != null ? equipped.CurrentRaceItem : null;
                if (racialItem?.m_dropPrefab != null && IsHumanRaceName(racialItem.m_dropPrefab.name)) return true;
            }
            catch { }

            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    // Missing ZDO or value yields an empty name, which never matches.
                    string prefab = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (IsHumanRaceName(prefab)) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Trims and drops a trailing "(Clone)" before comparing, so an instance name like
        /// "LNE_HUMAN(Clone)" still matches; human and Midgar names both count, ignoring case.
        /// </summary>
        private static bool IsHumanRaceName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string normalized = value.Trim();
            if (normalized.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(0, normalized.Length - "(Clone)".Length).Trim();

            return string.Equals(normalized, HumanRacePrefab, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "LNE_Human", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, MidgarRacePrefab, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "LNE_Midgar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets MaskBit(Tier) for each boss with progress and leaves it to TierFromMask to turn the
        /// mask into a tier; non-humans get 0.
        /// </summary>
        internal static int GetHumanBossTier(Player player)
        {
            if (player == null || !IsHuman(player)) return 0;

            int mask = 0;
            foreach (var def in BossProgress)
            {
                if (HasProgress(player, def)) mask |= LNE_RaceProgression.MaskBit(def.Tier);
            }

            return LNE_RaceProgression.TierFromMask(mask);
        }

        internal static float GetHumanSkillXpBonus(Player player)
        {
            if (player == null || !IsHuman(player)) return 0f;
            int bosses = GetHumanBossTier(player);
            // Example: if RewardTier returns 3 the bonus is 0.05 + 3 * 0.05 = 0.20; a result of 0
            // still gives the base 0.05, and 7 or more hits the 0.40 cap.
            return Mathf.Min(MaxSkillXpBonus, BaseSkillXpBonus + (LNE_DeepNorthProgress.RewardTier(bosses) * SkillXpPerBoss));
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill), typeof(Skills.SkillType), typeof(float))]
        private static class HumanSkillXpPatch
        {
            /// <summary>
            /// Priority.Last runs this prefix after the other RaiseSkill prefixes, so it scales the
            /// factor they leave behind.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
            {
                // Zero or negative factors are left untouched.
                if (__instance == null || factor <= 0f) return;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !IsHuman(player)) return;
                // Skills instances of other characters may also reach RaiseSkill; only the local
                // player's own Skills object is boosted.
                if (!IsLocalPlayersSkills(player, __instance)) return;

                float bonus = GetHumanSkillXpBonus(player);
                if (bonus <= 0f) return;

                // Example: a factor of 1 with bonus 0.20 becomes 1.2.
                factor *= 1f + bonus;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class HumanBossProgressPatch
        {
            /// <summary>
            /// Runs for every character death; the checks below narrow it to a listed boss dying
            /// near an alive local human.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (__instance == null) return;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !IsHuman(player)) return;

                BossProgressDef def = FindBossProgress(__instance);
                if (def == null) return;
                if (Vector3.Distance(player.transform.position, __instance.transform.position) > BossCreditRange) return;
                // A boss already flagged gives no second flag or message.
                if (HasLneProgress(player, def.LneKey)) return;

                if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
                // Written before the bonus is recomputed, so the message already includes this
                // boss.
                player.m_customData[def.LneKey] = "1";

                // Bonus as a whole percent, e.g. 0.20 shows 20.
                int shown = Mathf.RoundToInt(GetHumanSkillXpBonus(player) * 100f);
                player.Message(MessageHud.MessageType.Center, IsSpanish()
                    ? string.Format("Adaptabilidad Humana mejorada - Experiencia de habilidades: +{0}%", shown)
                    : LNE_Localization.Format($"Human Adaptability improved - Skill XP: +{shown}%"));
            }
        }

        /// <summary>
        /// Uses the game's prefab-name helper, falling back to the object name without "(Clone)" if
        /// it throws; the first entry with a matching prefab wins.
        /// </summary>
        private static BossProgressDef FindBossProgress(Character character)
        {
            if (character == null) return null;
            string prefab;
            try { prefab = global::Utils.GetPrefabName(character.gameObject); }
            catch { prefab = PrefabName(character.gameObject); }

            foreach (var def in BossProgress)
            {
                if (def.BossPrefabs.Any(x => string.Equals(x, prefab, StringComparison.OrdinalIgnoreCase))) return def;
            }
            return null;
        }
        private static bool HasProgress(Player player, BossProgressDef def)
        {
            return HasLneProgress(player, def.LneKey) || HasVenturePrivateKey(player, def.VentureKey);
        }

        /// <summary>
        /// Any non-blank value except "0" or "false" (ignoring case) counts as credit.
        /// </summary>
        private static bool HasLneProgress(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            return player.m_customData.TryGetValue(key, out string value) &&
                   !string.IsNullOrWhiteSpace(value) &&
                   value != "0" &&
                   !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The deep-north key defers to LNE_DeepNorthProgress; other keys are looked up in the
        /// comma-separated list under "VV_PrivateKeys", each entry trimmed and compared ignoring
        /// case. Errors give false.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string raw) || string.IsNullOrWhiteSpace(raw)) return false;
                foreach (string part in raw.Split(','))
                {
                    if (string.Equals(part?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prefers a field named m_skills of Skills type, otherwise the first instance field of any
        /// visibility whose type is Skills or derived from it; reflection errors give null.
        /// </summary>
        private static FieldInfo ResolvePlayerSkillsField()
        {
            try
            {
                FieldInfo exact = typeof(Player).GetField("m_skills", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (exact != null && typeof(Skills).IsAssignableFrom(exact.FieldType)) return exact;
                return typeof(Player).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(f => typeof(Skills).IsAssignableFrom(f.FieldType));
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares the Skills object stored on the player against the one being raised; without a
        /// resolved field it falls back to whether the player is the local player.
        /// </summary>
        private static bool IsLocalPlayersSkills(Player player, Skills skills)
        {
            if (player == null || skills == null) return false;
            try
            {
                if (PlayerSkillsField != null) return ReferenceEquals(PlayerSkillsField.GetValue(player), skills);
            }
            catch { }
            return ReferenceEquals(player, Player.m_localPlayer);
        }

        private static string PrefabName(GameObject go)
        {
            if (go == null) return "";
            string name = go.name ?? "";
            if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - "(Clone)".Length).Trim();
            return name;
        }

        /// <summary>
        /// Any selected language whose name contains "span", ignoring case, counts; errors give
        /// false.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                if (Localization.instance == null) return false;
                string language = Localization.instance.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(language) && language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
    }
}
