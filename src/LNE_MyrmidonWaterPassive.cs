using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
	// The Myrmidon's water body hooks into the game's own swimming paths:
	// - Player.OnSwimming has its stamina checks replaced, so a Myrmidon does not
	//   spend swim stamina or take drowning damage (when the config allows it).
	// - Equipment updates ask a Myrmidon-aware swimming test, so held items and
	//   armor stay in place while swimming.
	// - The in-water animation flag stays on only while nothing is held and no
	//   attack or action is running, and is cleared when an attack starts.
	// - While wet or swimming the Myrmidon gets a wet buff, a damage bonus and a
	//   faster swim speed.
	[HarmonyPatch]
	internal static class LNE_MyrmidonWaterPassive
	{
		// Race effects are detected by reference and by name, so clones of the
		// effect are matched as well.
		private const string MyrmidonEffectName = "SE_RaceAbyssalMyrmidon";
		private const string NagaEffectName = "SE_RaceNaga";

		// SE_MyrmidonWetBuff is added while the Myrmidon is wet or swimming.
		private const string MyrmidonWetBuffName = "SE_MyrmidonWetBuff";
		/// <summary>
		/// Computed on first use and cached; the hash of a fixed name never changes.
		/// </summary>
		private static int _wetBuffHash;
		private static bool _hashReady;

		// m_swimSpeed is resolved on Character first, with Player as a fallback.
		private static FieldInfo _swimSpeedField;
		private static bool _swimSpeedFieldSearched;

		/// <summary>
		/// Keyed by runtime type full name plus method name, so each type is reflected over at most
		/// once per method.
		/// </summary>
		private static readonly Dictionary<string, MethodInfo> BoolMethodCache =
			new Dictionary<string, MethodInfo>();
		/// <summary>
		/// A method found missing once is never looked up again for that type.
		/// </summary>
		private static readonly HashSet<string> MissingBoolMethods = new HashSet<string>();
		/// <summary>
		/// Holds each player's swim speed before any multiplier. An entry is removed only by
		/// RestoreOriginalSwimSpeed.
		/// </summary>
		private static readonly Dictionary<Player, float> OriginalSwimSpeeds =
			new Dictionary<Player, float>();

		// The wet buff / swim-speed pass runs on a short interval instead of
		// every local-player Update frame.
		private const float PassiveUpdateInterval = 0.1f;
		/// <summary>
		/// Starts at zero, so the first local-player Update runs the pass at once.
		/// </summary>
		private static float _nextPassiveUpdateTime;

		private static int WetBuffHash
		{
			get
			{
				if (!_hashReady)
				{
					_wetBuffHash = StringExtensionMethods.GetStableHashCode(MyrmidonWetBuffName);
					_hashReady = true;
				}

				return _wetBuffHash;
			}
		}

		private static bool HasAbyssalMyrmidon(Player player)
		{
			if (player == null || player.GetSEMan() == null)
			{
				return false;
			}

			// Walk each StatusEffect once: the reference check covers the
			// registered race effects, the name check covers clones.
			foreach (StatusEffect status in player.GetSEMan().GetStatusEffects())
			{
				if (status == null)
				{
					continue;
				}

				if (status == EffectRegister.myrmidonRaceEffect ||
					status == EffectRegister.nagaRaceEffect)
				{
					return true;
				}

				if (string.Equals(status.name, MyrmidonEffectName, StringComparison.OrdinalIgnoreCase) ||
					string.Equals(status.name, NagaEffectName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		// Asks the game's IsSwimming first, then InWater as a fallback.
		private static bool IsSwimming(Player player)
		{
			if (player == null)
			{
				return false;
			}

			if (TryCallBool(player, "IsSwimming", out bool isSwimming))
			{
				return isSwimming;
			}

			if (TryCallBool(player, "InWater", out bool inWater))
			{
				return inWater;
			}

			return false;
		}

		private static bool IsWetOrSwimming(Player player)
		{
			if (player == null)
			{
				return false;
			}

			if (IsSwimming(player))
			{
				return true;
			}

			if (TryCallBool(player, "IsWet", out bool isWet))
			{
				return isWet;
			}

			// Used only when the player type has no bool IsWet method; either status hash counts
			// as wet.
			if (player.GetSEMan() != null &&
				(player.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Wet")) ||
				 player.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_Wet"))))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true only when the method exists and returns a bool. In every other case result
		/// stays false. Exceptions from lookup or invoke are swallowed, and a key that failed that
		/// way is not marked missing.
		/// </summary>
		private static bool TryCallBool(object instance, string methodName, out bool result)
		{
			result = false;

			if (instance == null || string.IsNullOrWhiteSpace(methodName))
			{
				return false;
			}

			try
			{
				Type type = instance.GetType();
				string key = type.FullName + ":" + methodName;

				if (MissingBoolMethods.Contains(key))
				{
					return false;
				}

				if (!BoolMethodCache.TryGetValue(key, out MethodInfo method))
				{
					method = type.GetMethod(
						methodName,
						BindingFlags.NonPublic |
						BindingFlags.Public |
						BindingFlags.Instance);

					if (method == null)
					{
						MissingBoolMethods.Add(key);
						return false;
					}

					BoolMethodCache[key] = method;
				}

				object value = method.Invoke(instance, null);

				// A void or non-bool return yields null or another type and counts as a failed
				// call.
				if (value is bool boolValue)
				{
					result = boolValue;
					return true;
				}
			}
			catch
			{
				// Intentionally silent. These are optional compatibility checks.
			}

			return false;
		}

		private static FieldInfo GetSwimSpeedField()
		{
			if (_swimSpeedFieldSearched)
			{
				return _swimSpeedField;
			}

			// Set before the lookup, so a field missing on both types is searched once and null is
			// returned from then on.
			_swimSpeedFieldSearched = true;

			_swimSpeedField = typeof(Character).GetField(
				"m_swimSpeed",
				BindingFlags.NonPublic |
				BindingFlags.Public |
				BindingFlags.Instance);

			if (_swimSpeedField != null)
			{
				return _swimSpeedField;
			}

			_swimSpeedField = typeof(Player).GetField(
				"m_swimSpeed",
				BindingFlags.NonPublic |
				BindingFlags.Public |
				BindingFlags.Instance);

			return _swimSpeedField;
		}

		// These read the shared server configuration, with defaults when a
		// config entry is absent.
		private static float GetWetDamageBonus()
		{
			return LNE_RaceServerConfig.MyrmidonWetDamageBonus != null
				? LNE_RaceServerConfig.MyrmidonWetDamageBonus.Value
				: 0.05f;
		}

		private static float GetSwimSpeedMultiplier()
		{
			return LNE_RaceServerConfig.MyrmidonSwimSpeedMultiplier != null
				? LNE_RaceServerConfig.MyrmidonSwimSpeedMultiplier.Value
				: 1.75f;
		}

		private static bool CanIgnoreSwimStamina()
		{
			return LNE_RaceServerConfig.MyrmidonNoSwimStamina != null
				? LNE_RaceServerConfig.MyrmidonNoSwimStamina.Value
				: true;
		}

		internal static bool HaveSwimmingStamina(Character character, float amount)
		{
			if (character is Player player &&
				CanIgnoreSwimStamina() &&
				HasAbyssalMyrmidon(player))
			{
				// Resetting the timer each check keeps drowning damage from building up while the
				// stamina test reports enough.
				player.m_drownDamageTimer = 0f;
				return true;
			}

			// A null character has no stamina.
			return character != null && character.HaveStamina(amount);
		}

		internal static void UseSwimmingStamina(Character character, float amount)
		{
			if (character is Player player &&
				CanIgnoreSwimStamina() &&
				HasAbyssalMyrmidon(player))
				return;

			if (character != null)
				character.UseStamina(amount);
		}

		internal static bool IsSwimmingForEquipment(Character character)
		{
			// Reporting "not swimming" for a Myrmidon keeps the equipment code from hiding or
			// unequipping gear in water.
			return character != null && character.IsSwimming() &&
				!(character is Player player && HasAbyssalMyrmidon(player));
		}

		internal static bool SwimmingAnimation(bool swimming, Character character)
		{
			if (!swimming || !(character is Player player) ||
				!HasAbyssalMyrmidon(player))
				return swimming;

			// Any held item, attack, minor action, queued action or unfinished attack turns the
			// in-water pose off.
			return player.GetRightItem() == null &&
				player.GetLeftItem() == null &&
				!player.InAttack() &&
				!player.InMinorAction() &&
				player.GetActionQueueCount() == 0 &&
				(player.m_currentAttack == null || player.m_currentAttack.IsDone());
		}

		internal static void PrepareWaterAttack(Humanoid character)
		{
			if (character is Player player && player.IsSwimming() &&
				HasAbyssalMyrmidon(player) && player.m_zanim != null)
				player.m_zanim.SetBool(Character.s_inWater, false);
		}

		[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
		private static class Humanoid_StartAttack_MyrmidonWaterPatch
		{
			private static void Prefix(Humanoid __instance) =>
				LNE_MyrmidonWaterPassive.PrepareWaterAttack(__instance);
		}

		[HarmonyPatch]
		private static class Myrmidon_WaterEquipmentPatch
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UpdateEquipment));
				yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem));
				yield return AccessTools.Method(typeof(Player), nameof(Player.Update));
			}

			// Runs last and after DiveIn, so this replacement sees the
			// instructions that the other patches left behind. The ordering is
			// declared by id and is inert when DiveIn is absent.
			[HarmonyPriority(Priority.Last)]
			[HarmonyAfter("sighsorry.DiveIn")]
			private static IEnumerable<CodeInstruction> Transpiler(
				IEnumerable<CodeInstruction> instructions)
			{
				MethodInfo swimming = AccessTools.Method(typeof(Character),
					nameof(Character.IsSwimming));
				MethodInfo replacement = AccessTools.Method(typeof(LNE_MyrmidonWaterPassive),
					nameof(LNE_MyrmidonWaterPassive.IsSwimmingForEquipment));

				foreach (CodeInstruction instruction in instructions)
				{
					// Calls matches call and callvirt. The static replacement takes the instance
					// as its first argument, so the stack is unchanged and the opcode must become
					// Call.
					if (instruction.Calls(swimming))
					{
						instruction.opcode = OpCodes.Call;
						instruction.operand = replacement;
					}

					yield return instruction;
				}
			}
		}

		[HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
		private static class Character_UpdateSwimming_MyrmidonAnimationPatch
		{
			private static IEnumerable<CodeInstruction> Transpiler(
				IEnumerable<CodeInstruction> instructions)
			{
				FieldInfo inWater = AccessTools.Field(typeof(Character), "s_inWater");
				MethodInfo setBool = AccessTools.Method(typeof(ZSyncAnimation),
					nameof(ZSyncAnimation.SetBool), new[] { typeof(int), typeof(bool) });
				MethodInfo replacement = AccessTools.Method(
					typeof(LNE_MyrmidonWaterPassive), nameof(SwimmingAnimation));
				// Set when s_inWater is loaded. Only the next SetBool(int,bool) after it is
				// wrapped, and the flag resets after every SetBool.
				bool waterParameter = false;

				foreach (CodeInstruction instruction in instructions)
				{
					if (instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, inWater))
						waterParameter = true;

					if (instruction.Calls(setBool))
					{
						if (waterParameter)
						{
							// The bool value is already on the stack. Adding the character and
							// calling SwimmingAnimation swaps that bool for the filtered one
							// before SetBool uses it.
							CodeInstruction loadCharacter =
								new CodeInstruction(OpCodes.Ldarg_0);
							// Labels and exception blocks move to the first inserted instruction,
							// so branches that targeted the SetBool call also run the filter.
							loadCharacter.labels.AddRange(instruction.labels);
							instruction.labels.Clear();
							loadCharacter.blocks.AddRange(instruction.blocks);
							instruction.blocks.Clear();
							yield return loadCharacter;
							yield return new CodeInstruction(OpCodes.Call, replacement);
						}

						waterParameter = false;
					}

					yield return instruction;
				}
			}
		}

		[HarmonyPatch(typeof(Player), "OnSwimming")]
		private static class Player_OnSwimming_MyrmidonDrowningPatch
		{
			private static IEnumerable<CodeInstruction> Transpiler(
				IEnumerable<CodeInstruction> instructions)
			{
				MethodInfo have = AccessTools.Method(typeof(Character),
					nameof(Character.HaveStamina), new[] { typeof(float) });
				MethodInfo replacement = AccessTools.Method(
					typeof(LNE_MyrmidonWaterPassive), nameof(HaveSwimmingStamina));
				MethodInfo use = AccessTools.Method(typeof(Character),
					nameof(Character.UseStamina), new[] { typeof(float) });
				MethodInfo replacementUse = AccessTools.Method(
					typeof(LNE_MyrmidonWaterPassive), nameof(UseSwimmingStamina));

				foreach (CodeInstruction instruction in instructions)
				{
					// Both replacements take (Character, float), matching the instance call's
					// stack layout. Non-Myrmidons still reach HaveStamina and UseStamina.
					if (instruction.Calls(have))
					{
						instruction.opcode = OpCodes.Call;
						instruction.operand = replacement;
					}
					else if (instruction.Calls(use))
					{
						instruction.opcode = OpCodes.Call;
						instruction.operand = replacementUse;
					}

					yield return instruction;
				}
			}
		}

		[HarmonyPatch(typeof(Player), nameof(Player.Update))]
		private static class Player_Update_MyrmidonPassivePatch
		{
			private static void Postfix(Player __instance)
			{
				// Only the local player's swim speed and buff are managed here.
				if (__instance == null || __instance != Player.m_localPlayer)
				{
					return;
				}

				float now = Time.time;
				// The 0.1 s interval limits the pass to about ten runs a second.
				if (now < LNE_MyrmidonWaterPassive._nextPassiveUpdateTime)
				{
					return;
				}

				LNE_MyrmidonWaterPassive._nextPassiveUpdateTime = now + PassiveUpdateInterval;
				LNE_MyrmidonWaterPassive.UpdateMyrmidonPassive(__instance);
			}
		}

		// A wet or swimming Myrmidon deals extra damage, scaled by the
		// configured wet damage bonus.
		[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
		private static class Character_Damage_MyrmidonWetDamagePatch
		{
			private static void Prefix(Character __instance, HitData hit)
			{
				if (__instance == null || hit == null)
				{
					return;
				}

				Player attacker = hit.GetAttacker() as Player;
				if (attacker == null)
				{
					return;
				}

				if (!LNE_MyrmidonWaterPassive.HasAbyssalMyrmidon(attacker))
				{
					return;
				}

				if (!LNE_MyrmidonWaterPassive.IsWetOrSwimming(attacker))
				{
					return;
				}

				// Hits with no damage are left untouched.
				if (hit.GetTotalDamage() <= 0f)
				{
					return;
				}

				float bonus = LNE_MyrmidonWaterPassive.GetWetDamageBonus();
				if (bonus <= 0f)
				{
					return;
				}

				// With the default 0.05, 40 damage becomes 40 × 1.05 = 42.
				hit.ApplyModifier(1f + bonus);
			}
		}

		// While wet or swimming the Myrmidon gets SE_MyrmidonWetBuff, and while
		// swimming its swim speed is the captured original times the configured
		// multiplier. Without the race effect, or on death, the original swim
		// speed is restored.
		private static void UpdateMyrmidonPassive(Player player)
		{
			FieldInfo swimSpeedField = GetSwimSpeedField();

			// A dead player gets the original speed back and its captured value is dropped.
			if (player.IsDead())
			{
				RestoreOriginalSwimSpeed(player, swimSpeedField);
				return;
			}

			bool hasMyrmidon = HasAbyssalMyrmidon(player);

			if (!hasMyrmidon)
			{
				// Without the effect, put the player back to the captured
				// speed before forgetting it.
				if (OriginalSwimSpeeds.ContainsKey(player))
				{
					RestoreOriginalSwimSpeed(player, swimSpeedField);
				}

				return;
			}

			bool isSwimming = IsSwimming(player);
			// Swimming already means wet, so IsWetOrSwimming is skipped in that case.
			bool isWet = isSwimming || IsWetOrSwimming(player);

			SEMan sem = player.GetSEMan();

			// The buff is only ever added here; this pass never removes it.
			if (isWet && sem != null && !sem.HaveStatusEffect(WetBuffHash))
			{
				sem.AddStatusEffect(WetBuffHash, false, 0, 0f, -1);
			}

			// Swim speed: the multiplied value while swimming, otherwise the
			// value captured on the first pass.
			if (swimSpeedField == null)
			{
				return;
			}

			// Captured once, while the field holds the unmodified value. With an original of 2 and
			// the default multiplier of 1.75, the speed is 3.5 while swimming.
			if (!OriginalSwimSpeeds.TryGetValue(player, out float original))
			{
				object baseValue = swimSpeedField.GetValue(player);

				if (!(baseValue is float fBase))
				{
					return;
				}

				original = fBase;
				OriginalSwimSpeeds[player] = original;
			}

			float desired = isSwimming ? original * GetSwimSpeedMultiplier() : original;

			object current = swimSpeedField.GetValue(player);

			// The field is written only when it differs from the desired value.
			if (!(current is float currentSpeed) ||
				!Mathf.Approximately(currentSpeed, desired))
			{
				swimSpeedField.SetValue(player, desired);
			}
		}

		// Puts the player back on the swim speed this pass captured.
		private static void RestoreOriginalSwimSpeed(Player player, FieldInfo swimSpeedField)
		{
			if (player == null || swimSpeedField == null)
			{
				return;
			}

			if (!OriginalSwimSpeeds.TryGetValue(player, out float original))
			{
				return;
			}

			try
			{
				swimSpeedField.SetValue(player, original);
			}
			catch
			{
				// Intentionally silent.
			}

			// The entry is dropped even if the write failed.
			OriginalSwimSpeeds.Remove(player);
		}

	}
}
