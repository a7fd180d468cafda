/*
 * Works out whether a player has the Ulfbjorn race and how many bosses that player has been
 * credited with, and hooks Player, Character and ZSyncAnimation through Harmony patches. The boss
 * tier comes from per-boss flags in m_customData or a comma-separated private key list, combined
 * into a bitmask that LNE_RaceProgression turns into a tier. A tier of 8 or more makes the forms
 * permanent. The patches attach a form controller when a player awakes or spawns, and block normal
 * attacks and attack-like animation triggers while a form is active. When any character dies, they
 * credit the local player if that player is close enough to the boss.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using ObleTo.Systems;
namespace ObleTo
{
	[HarmonyPatch]
	internal static class LNE_UlfbjornTransformSystem
	{
		internal enum Form
		{
			None = 0,
			Bjorn = 1,
			Ulv = 2
		}

		/// <summary>
		/// Seconds of form duration added per reward tier; it is also used as the divisor that
		/// turns total seconds into whole minutes for the message.
		/// </summary>
		internal const float FormDurationPerBoss = 60f;
		/// <summary>
		/// Maximum distance, in world units, between the local player and the dying boss for the
		/// kill to count.
		/// </summary>
		private const float BossCreditRange = 100f;

		/// <summary>
		/// Sets one mask bit per boss whose progress is found, in either store, then converts the
		/// mask to a tier. Players who are null or lack the race get 0.
		/// </summary>
		internal static int GetUlfbjornBossTier(Player player)
		{
			if (player == null || !HasUlfbjornRace(player))
				return 0;
			int mask = 0;
			foreach (BossProgressDef def in BossProgress)
				if (HasProgress(player, def))
					mask |= LNE_RaceProgression.MaskBit(def.Tier);
			return LNE_RaceProgression.TierFromMask(mask);
		}

		internal static bool HasPermanentForms(Player player) { return GetUlfbjornBossTier(player) >= 8; }

		/// <summary>
		/// Falls back to the gameObject name with "(Clone)" stripped if Utils.GetPrefabName throws.
		/// Matching ignores case and checks every alias, so "gd_king" and "TheElder" both resolve
		/// to the tier 2 entry.
		/// </summary>
		private static BossProgressDef FindBossProgress(Character character)
		{
			if (character == null)
				return null;
			string name;
			try { name = Utils.GetPrefabName(character.gameObject); }
			catch { name = CleanPrefabName(character.gameObject != null ? character.gameObject.name : ""); }
			foreach (BossProgressDef def in BossProgress)
				foreach (string prefab in def.BossPrefabs)
					if (string.Equals(prefab, name, StringComparison.OrdinalIgnoreCase))
						return def;
			return null;
		}

		private static bool HasProgress(Player player, BossProgressDef def)
		{
			return def != null && (HasLneProgress(player, def.LneKey) || HasVenturePrivateKey(player, def.VentureKey));
		}

		/// <summary>
		/// Empty or whitespace values, "0" and "false" in any case count as not earned; any other
		/// value, such as "1", counts.
		/// </summary>
		private static bool HasLneProgress(Player player, string key)
		{
			if (player?.m_customData == null || string.IsNullOrWhiteSpace(key))
				return false;
			string value;
			return player.m_customData.TryGetValue(key, out value)
				&& !string.IsNullOrWhiteSpace(value)
				&& value != "0"
				&& !value.Equals("false", StringComparison.OrdinalIgnoreCase);
		}

		private static bool HasVenturePrivateKey(Player player, string key)
		{
			// The Deep North key is answered by LNE_DeepNorthProgress instead of the private key
			// list.
			if (key == "defeated_frozenking_p3")
				return LNE_DeepNorthProgress.HasPrivateCredit(player);
			if (player?.m_customData == null || string.IsNullOrWhiteSpace(key))
				return false;
			try
			{
				// Each entry of the comma-separated list is trimmed and compared ignoring case, so
				// "defeated_eikthyr, defeated_gdking" matches "defeated_gdking". Any exception
				// yields false.
				if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string keys) || string.IsNullOrWhiteSpace(keys))
					return false;
				foreach (string part in keys.Split(','))
					if (string.Equals(part?.Trim(), key, StringComparison.OrdinalIgnoreCase))
						return true;
			}
			catch
			{
			}
			return false;
		}
		private static string CleanPrefabName(string value) { if (string.IsNullOrWhiteSpace(value)) return ""; string v = value.Trim(); if (v.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) v = v.Substring(0, v.Length - "(Clone)".Length).Trim(); return v; }
		/// <summary>
		/// Treats any selected language whose name contains "span" as Spanish; errors fall back to
		/// English.
		/// </summary>
		private static bool IsSpanish() { try { if (Localization.instance == null) return false; string language = Localization.instance.GetSelectedLanguage(); return !string.IsNullOrWhiteSpace(language) && language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0; } catch { return false; } }
		/// <summary>
		/// Both spawn patches call this, so the existence check keeps a second call from adding a
		/// duplicate controller.
		/// </summary>
		internal static void EnsureController(Player player) { if (player == null || player.GetComponent<LNE_UlfbjornFormController>() != null) return; player.gameObject.AddComponent<LNE_UlfbjornFormController>(); }
		internal static bool IsFormActive(Player player) { if (player == null) return false; var c = player.GetComponent<LNE_UlfbjornFormController>(); return c != null && c.ActiveForm != Form.None; }
		/// <summary>
		/// Tries four sources in order and returns on the first match: an active race status
		/// effect, the stored current race prefab, the racial equipment item, then the networked
		/// ZDO string. Each lookup is wrapped so that a failure falls through to the next one.
		/// </summary>
		internal static bool HasUlfbjornRace(Player player)
		{
			if (player == null)
				return false;
			string current;
			try
			{
				SEMan manager = player.GetSEMan();
				if (manager != null)
					foreach (StatusEffect effect in manager.GetStatusEffects())
					{
						// Null entries in the effect list are skipped rather than compared.
						if (effect == null)
						{
						}
						else if (effect == EffectRegister.ulfbjornRaceEffect || string.Equals(effect.name, RaceEffectName, StringComparison.OrdinalIgnoreCase))
							return true;
					}
			}
			catch
			{
			}
			if (player.m_customData != null && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out current) && IsSameUnityName(current, RacePrefabName))
				return true;
			try
			{
				LNE_RacialEquipment r = player.GetComponent<LNE_RacialEquipment>();
				ItemDrop.ItemData race = r != null ? r.CurrentRaceItem : null;
				if (race?.m_dropPrefab != null && IsSameUnityName(race.m_dropPrefab.name, RacePrefabName))
					return true;
			}
			catch
			{
			}
			try
			{
				// When the network view is valid, the ZDO comparison decides the result outright,
				// and an empty string gives false.
				if (player.m_nview != null && player.m_nview.IsValid())
				{
					ZDO z = player.m_nview.GetZDO();
					string prefab = z?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
					return IsSameUnityName(prefab, RacePrefabName);
				}
			}
			catch
			{
			}

			return false;
		}
		/// <summary>
		/// Strips one trailing "(Clone)" before a case-insensitive comparison, so "
		/// LNE_Ulfbjorn(Clone) " matches "LNE_Ulfbjorn". An empty value on either side gives false.
		/// </summary>
		internal static bool IsSameUnityName(string value, string expected)
		{
			if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected))
				return false;
			string v = value.Trim();
			if (v.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
				v = v.Substring(0, v.Length - "(Clone)".Length).Trim();
			return string.Equals(v, expected, StringComparison.OrdinalIgnoreCase);
		}

		internal const string RacePrefabName = "LNE_Ulfbjorn";
		internal const string RaceEffectName = "SE_RaceUlfbjorn";
		internal const string ZdoFormKey = "LNE_UlfbjornForm";
		internal const string ZdoFormEndKey = "LNE_UlfbjornFormEnd";
		internal const string ZdoAttackSeqKey = "LNE_UlfbjornAttackSeq";
		internal const string ZdoAttackKindKey = "LNE_UlfbjornAttackKind";

		/// <summary>
		/// One entry per boss, tiers 1 to 8. Each holds the customData flag written on a kill, the
		/// key looked for in the private key list, and the prefab aliases that identify the boss.
		/// </summary>
		private static readonly BossProgressDef[] BossProgress =
		{
			new BossProgressDef(1, "LNE_Ulfbjorn_Eikthyr", "defeated_eikthyr", "Eikthyr"),
			new BossProgressDef(2, "LNE_Ulfbjorn_Elder", "defeated_gdking", "gd_king", "TheElder"),
			new BossProgressDef(3, "LNE_Ulfbjorn_Bonemass", "defeated_bonemass", "Bonemass"),
			new BossProgressDef(4, "LNE_Ulfbjorn_Moder", "defeated_dragon", "Dragon", "Moder"),
			new BossProgressDef(5, "LNE_Ulfbjorn_Yagluth", "defeated_goblinking", "GoblinKing", "Yagluth"),
			new BossProgressDef(6, "LNE_Ulfbjorn_Queen", "defeated_queen", "SeekerQueen", "Queen"),
			new BossProgressDef(7, "LNE_Ulfbjorn_Fader", "defeated_fader", "Fader"),
			new BossProgressDef(8, "LNE_Ulfbjorn_DeepNorth", "defeated_frozenking_p3", "FrozenKing_p3")
		};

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
				// A null alias array becomes empty, so FindBossProgress can loop without a null
				// check.
				BossPrefabs = bossPrefabs ?? Array.Empty<string>();
			}
		}

		[HarmonyPatch(typeof(Player), "Awake")]
		private static class Player_Awake_UlfbjornFormsPatch
		{
			private static void Postfix(Player __instance)
			{
				EnsureController(__instance);
			}
		}

		[HarmonyPatch(typeof(Player), "OnSpawned")]
		private static class Player_OnSpawned_UlfbjornFormsPatch
		{
			private static void Postfix(Player __instance)
			{
				EnsureController(__instance);
			}
		}

		[HarmonyPatch(typeof(Character), "StartAttack")]
		private static class Character_StartAttack_UlfbjornFormsPatch
		{
			/// <summary>
			/// Returning false skips the original StartAttack, so a player in an active form cannot
			/// start a normal attack. Non-player characters are never blocked.
			/// </summary>
			private static bool Prefix(Character __instance)
			{
				return !(__instance is Player player) || !IsFormActive(player);
			}
		}

		[HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
		private static class ZSyncAnimation_SetTrigger_UlfbjornFormsPatch
		{
			/// <summary>
			/// Only triggers on the local player's own animator are filtered. Names containing
			/// "attack", "swing" or "punch" in any case are dropped, and all others pass through.
			/// </summary>
			private static bool Prefix(ZSyncAnimation __instance, string name)
			{
				if (__instance == null || string.IsNullOrWhiteSpace(name))
					return true;
				Player player = Player.m_localPlayer;
				if (player == null || !IsFormActive(player) || __instance.gameObject != player.gameObject)
					return true;
				string normalized = name.ToLowerInvariant();
				return !normalized.Contains("attack") && !normalized.Contains("swing") && !normalized.Contains("punch");
			}
		}

		[HarmonyPatch(typeof(Character), "OnDeath")]
		private static class UlfbjornBossProgressPatch
		{
			/// <summary>
			/// Runs after the other OnDeath postfixes.
			/// </summary>
			[HarmonyPriority(Priority.Last)]
			private static void Postfix(Character __instance)
			{
				if (__instance == null)
					return;
				Player player = Player.m_localPlayer;
				if (player == null || player.IsDead() || !HasUlfbjornRace(player))
					return;
				BossProgressDef def = FindBossProgress(__instance);
				if (def == null)
					return;
				if (Vector3.Distance(player.transform.position, __instance.transform.position) > BossCreditRange)
					return;
				// Already having the flag stops the flag from being rewritten and the message from
				// repeating on later kills of the same boss.
				if (HasLneProgress(player, def.LneKey))
					return;
				if (player.m_customData == null)
					player.m_customData = new Dictionary<string, string>();
				player.m_customData[def.LneKey] = "1";
				int newTier = GetUlfbjornBossTier(player);
				// Uses the same threshold of 8 as HasPermanentForms.
				bool permanent = newTier >= 8;
				if (permanent)
				{
					player.Message(MessageHud.MessageType.Center, IsSpanish()
						? "Dominio Ulfbjorn completo - Bjorn y Ulv ya no tienen límite de duración."
						: LNE_Localization.English("Ulfbjorn mastery complete - Bjorn and Ulv no longer have a duration limit."));
				}
				else
				{
					// The base duration comes from server config, or 120 if that entry is missing,
					// and is never below 5. For example, a base of 150 with RewardTier of 1 gives
					// 210 seconds, which is 3 minutes with remainder 30 and shows as "3m 30s".
					float baseSeconds = Mathf.Max(5f, LNE_RaceServerConfig.UlfbjornFormDuration != null ? LNE_RaceServerConfig.UlfbjornFormDuration.Value : 120f);
					int seconds = Mathf.RoundToInt(baseSeconds + LNE_DeepNorthProgress.RewardTier(newTier) * FormDurationPerBoss);
					int minutes = Mathf.FloorToInt(seconds / FormDurationPerBoss);
					int remainder = seconds % 60;
					string text = remainder == 0 ? minutes.ToString() + "m" : minutes.ToString() + "m " + remainder.ToString() + "s";
					player.Message(MessageHud.MessageType.Center, IsSpanish()
						? "Dominio Ulfbjorn mejorado - Duración de Bjorn/Ulv: " + text
						: LNE_Localization.English("Ulfbjorn mastery improved - Bjorn/Ulv duration: ") + text);
				}
			}
		}
	}
}
