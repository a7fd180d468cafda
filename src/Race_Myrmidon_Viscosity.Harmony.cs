/*
 * Declares the Myrmidon Viscosity settings as configuration entries, all registered through the
 * plugin's SyncedConfig under one shared group name. Init creates every entry. Float and Int
 * attach a bounded range to a single default, and Curve expands an array of per-tier defaults into
 * one entry per tier, each named after its tier. Every static field stays null until Init has run,
 * so any code reading these entries has to run after it.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
	internal static class LNE_MyrmidonViscosityConfig
	{
		internal const string Group = "Race Special - Myrmidon Viscosity";
		internal static BepInEx.Configuration.ConfigEntry<KeyCode> PuddleKey, SlimeKey;
		internal static BepInEx.Configuration.ConfigEntry<bool> ShowHud, SwimFishing, RawFish;
		internal static BepInEx.Configuration.ConfigEntry<float> RegenDry, RegenWet, RegenSwamp, RegenWater, RegenInPuddle;
		internal static BepInEx.Configuration.ConfigEntry<float> RawFishViscosity, RawFishStats, FishRange;
		internal static BepInEx.Configuration.ConfigEntry<float> PuddleCost, PuddleCooldown, SpitCost, SpitCooldown, SkinCost, SkinCooldown, DeepNorthCost;
		internal static BepInEx.Configuration.ConfigEntry<float> SpitDamage, SpitSlow, SpitSeconds, SpitSplashRadius, SpitRange, EmbabadoAttackSlow, EmbabadoLinger;
		internal static BepInEx.Configuration.ConfigEntry<float> WarStaminaRegen, WarSpeed, SkinReduction;
		/// <summary>
		/// These tier settings are bounded 0 to 8, the same range TierName can label, so a tier
		/// value here corresponds to an index into the per-tier curve arrays.
		/// </summary>
		internal static BepInEx.Configuration.ConfigEntry<int> PuddleUnlockTier, SpitUnlockTier, SkinUnlockTier, SwampBoostTier, SplashTier, CostTier;
		/// <summary>
		/// Each array is filled by Curve from a matching default array; element i is the setting
		/// for tier i, and the array length follows the length of those defaults.
		/// </summary>
		internal static BepInEx.Configuration.ConfigEntry<float>[] PuddleRadius, PuddleDuration, PuddleSlow, WarDamage, SkinDuration;

		internal static void Init(ObleToPlugin plugin)
		{
			// The two keys and the HUD toggle pass false as SyncedConfig's last argument, while
			// every entry made through Float, Int or Curve passes true; their descriptions call
			// them local.
			PuddleKey = plugin.SyncedConfig(Group, "Slime Puddle Key", KeyCode.H, "Local key for the Slime Puddle.", false);
			SlimeKey = plugin.SyncedConfig(Group, "Slime Key", KeyCode.V, "Local key. Tap: Viscous Spit. Hold: Viscous Skin.", false);
			ShowHud = plugin.SyncedConfig(Group, "Show Viscosity HUD", true, "Show the Viscosity bar and the ability icons. Local setting.", false);
			SwimFishing = plugin.SyncedConfig(Group, "Swim Fishing", true, "While swimming, fish within reach go straight into the inventory if there is room.", true);
			RawFish = plugin.SyncedConfig(Group, "Eat Raw Fish", true, "The Myrmidon can eat raw fish; each fish feeds like its own food (health, stamina, regen, duration).", true);

			// The Viscosity rates are capped at 50 per second each, and zero is allowed, which
			// turns a source off.
			RegenDry = Float(plugin, "Viscosity Regen Dry", 0.3f, 0f, 50f, "Viscosity per second when dry (bar 0-100).");
			RegenWet = Float(plugin, "Viscosity Regen Wet", 1.2f, 0f, 50f, "Viscosity per second when wet or in the rain.");
			RegenSwamp = Float(plugin, "Viscosity Regen Swamp", 1.5f, 0f, 50f, "Viscosity per second in the Swamp (x2 after Bonemass).");
			RegenWater = Float(plugin, "Viscosity Regen In Water", 3f, 0f, 50f, "Viscosity per second swimming or standing in water.");
			RegenInPuddle = Float(plugin, "Viscosity Regen In Puddle", 2f, 0f, 50f, "Extra Viscosity per second standing in a Myrmidon slime puddle.");
			RawFishViscosity = Float(plugin, "Raw Fish Viscosity", 15f, 0f, 100f, "Viscosity gained eating a raw fish (better fish give a bit more).");
			RawFishStats = Float(plugin, "Raw Fish Food Multiplier", 1f, 0.1f, 5f, "Multiplier for the health and stamina of raw fish.");
			FishRange = Float(plugin, "Swim Fishing Range", 1.6f, 0.5f, 5f, "Metres from the Myrmidon to catch a fish while swimming.");

			PuddleCost = Float(plugin, "Slime Puddle Cost", 35f, 0f, 100f, "Viscosity cost.");
			PuddleCooldown = Float(plugin, "Slime Puddle Cooldown", 20f, 0.1f, 600f, "Seconds.");
			SpitCost = Float(plugin, "Viscous Spit Cost", 20f, 0f, 100f, "Viscosity cost.");
			SpitCooldown = Float(plugin, "Viscous Spit Cooldown", 8f, 0.1f, 600f, "Seconds.");
			SkinCost = Float(plugin, "Viscous Skin Cost", 30f, 0f, 100f, "Viscosity cost.");
			SkinCooldown = Float(plugin, "Viscous Skin Cooldown", 25f, 0.1f, 600f, "Seconds.");
			// The 0.1 to 1 range keeps this multiplier from ever raising a cost, and it cannot
			// drop a cost to zero.
			DeepNorthCost = Float(plugin, "Deep North Cost Multiplier", 0.8f, 0.1f, 1f, "Every Viscosity cost is multiplied by this once the cost tier is reached.");

			SpitDamage = Float(plugin, "Viscous Spit Damage At Level 0", 8f, 0f, 10000f, "Blunt damage of the spit before any boss. Scaled by the shared Ability Damage Scale and the Unarmed skill.");
			SpitSlow = Float(plugin, "Viscous Spit Slow", 0.4f, 0f, 0.9f, "Movement slow for monsters hit by the spit.");
			SpitSeconds = Float(plugin, "Viscous Spit Seconds", 4f, 0.1f, 30f, "Seconds a target hit by the spit stays slimed.");
			SpitSplashRadius = Float(plugin, "Viscous Spit Splash Radius", 2.5f, 0.5f, 10f, "Metres of the splash once unlocked (The Queen).");
			SpitRange = Float(plugin, "Viscous Spit Range", 30f, 5f, 80f, "Metres the spit flies.");
			EmbabadoAttackSlow = Float(plugin, "Slimed Attack Slow", 0.2f, 0f, 0.8f, "PvP: attack speed lost by a player slimed by a Myrmidon.");
			EmbabadoLinger = Float(plugin, "Slimed Linger Seconds", 3f, 0f, 30f, "PvP: seconds a player stays slimed after leaving the puddle.");

			WarStaminaRegen = Float(plugin, "War Slime Stamina Regen", 1.3f, 1f, 5f, "Stamina regeneration multiplier for a Myrmidon inside a slime puddle.");
			WarSpeed = Float(plugin, "War Slime Speed", 0.1f, 0f, 1f, "Extra movement speed for a Myrmidon inside a slime puddle.");
			SkinReduction = Float(plugin, "Viscous Skin Physical Reduction", 0.2f, 0f, 0.9f, "Physical damage taken is reduced by this fraction; you are not staggered.");

			PuddleUnlockTier = Int(plugin, "Slime Puddle Unlock Tier", 1, 0, 8, "Personal boss tier required; 1 = Eikthyr.");
			SpitUnlockTier = Int(plugin, "Viscous Spit Unlock Tier", 2, 0, 8, "2 = The Elder.");
			SkinUnlockTier = Int(plugin, "Viscous Skin Unlock Tier", 2, 0, 8, "2 = The Elder.");
			SwampBoostTier = Int(plugin, "Swamp Boost Tier", 3, 0, 8, "The Swamp gives double Viscosity; 3 = Bonemass.");
			SplashTier = Int(plugin, "Spit Splash Tier", 6, 0, 8, "The spit splashes in an area; 6 = The Queen.");
			CostTier = Int(plugin, "Cheaper Costs Tier", 8, 0, 8, "Costs are multiplied by the Deep North multiplier; 8 = Deep North.");

			// Defaults come from arrays on the viscosity system, so changing one of those arrays
			// changes both the default values and how many tier entries Curve registers for that
			// setting.
			PuddleRadius = Curve(plugin, "Slime Puddle Radius", LNE_MyrmidonViscositySystem.DefPuddleRadius, 1f, 20f, "Metres.");
			PuddleDuration = Curve(plugin, "Slime Puddle Duration", LNE_MyrmidonViscositySystem.DefPuddleDuration, 1f, 60f, "Seconds.");
			PuddleSlow = Curve(plugin, "Slime Puddle Slow", LNE_MyrmidonViscositySystem.DefPuddleSlow, 0f, 0.9f, "Movement slow for monsters inside.");
			WarDamage = Curve(plugin, "War Slime Damage", LNE_MyrmidonViscositySystem.DefWarDamage, 0f, 3f, "Extra damage for a Myrmidon inside a slime puddle.");
			SkinDuration = Curve(plugin, "Viscous Skin Duration", LNE_MyrmidonViscositySystem.DefSkinDuration, 1f, 60f, "Seconds.");
		}

		/// <summary>
		/// Labels a tier from a fixed nine-name table, so only 0 to 8 are valid; for example 3
		/// gives "Tier 3 Bonemass", and any other index throws IndexOutOfRangeException.
		/// </summary>
		private static string TierName(int tier) => "Tier " + tier + " " + new[] { "Base", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North" }[tier];

		/// <summary>
		/// Wraps the description in an AcceptableValueRange, which BepInEx uses to keep the stored
		/// value within min and max; the entry goes into the shared group with true as the last
		/// argument.
		/// </summary>
		private static BepInEx.Configuration.ConfigEntry<float> Float(ObleToPlugin plugin, string name, float value, float min, float max, string description)
		{
			return plugin.SyncedConfig(Group, name, value,
				new BepInEx.Configuration.ConfigDescription(description,
					new BepInEx.Configuration.AcceptableValueRange<float>(min, max)), true);
		}

		/// <summary>
		/// Integer counterpart of Float, with the same group, range handling and final true
		/// argument.
		/// </summary>
		private static BepInEx.Configuration.ConfigEntry<int> Int(ObleToPlugin plugin, string name, int value, int min, int max, string description)
		{
			return plugin.SyncedConfig(Group, name, value,
				new BepInEx.Configuration.ConfigDescription(description,
					new BepInEx.Configuration.AcceptableValueRange<int>(min, max)), true);
		}

		/// <summary>
		/// Creates one entry per default, so a defaults array with more than nine elements makes
		/// TierName throw part-way through registration. Index 2 of Slime Puddle Radius gets the
		/// key "Tier 2 Elder - Slime Puddle Radius", and min, max and description are shared across
		/// all tiers.
		/// </summary>
		private static BepInEx.Configuration.ConfigEntry<float>[] Curve(ObleToPlugin plugin, string name, float[] defaults, float min, float max, string description)
		{
			BepInEx.Configuration.ConfigEntry<float>[] result = new BepInEx.Configuration.ConfigEntry<float>[defaults.Length];
			for (int index = 0; index < defaults.Length; index++)
				result[index] = Float(plugin, TierName(index) + " - " + name, defaults[index], min, max, description);
			return result;
		}
	}
}
