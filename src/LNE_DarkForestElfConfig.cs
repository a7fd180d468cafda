/*
 * Declares the Dark Forest Elf race settings and binds them into one BepInEx config section
 * through the plugin's SyncedConfig. Init must run before any field is read, because every entry
 * stays null until then. The key bindings and the HUD toggle are registered with synced: false.
 * Every other entry is registered with synced: true, through the Float and Int helpers or
 * directly. Settings that vary by boss tier are built by Curve as arrays with one entry per tier,
 * named through TierName.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo;

/// <summary>
/// Static holder, so there is one shared set of entries for the whole plugin; other code reads them
/// through the static fields after Init has bound them.
/// </summary>
internal static class LNE_DarkForestElfConfig
{
	/// <summary>
	/// Section name used by every entry below; BepInEx identifies an entry by section plus key, so
	/// renaming this moves all of these settings to a new section.
	/// </summary>
	internal const string Group = "Race Special - Dark Forest Elf Moon Grace";

	/// <summary>
	/// The three ability keys are each bound with synced: false, and their descriptions show tap
	/// and hold selecting different abilities on the same key.
	/// </summary>
	internal static ConfigEntry<KeyCode> NatureKey;

	internal static ConfigEntry<KeyCode> MoonKey;

	internal static ConfigEntry<KeyCode> StarKey;

	/// <summary>
	/// Bound with synced: false, like the keys, so it is not part of the synced group.
	/// </summary>
	internal static ConfigEntry<bool> ShowHud;

	/// <summary>
	/// Per-second Grace amounts with range 0..50, on a bar whose descriptions put it at 0..100.
	/// </summary>
	internal static ConfigEntry<float> RegenBase;

	internal static ConfigEntry<float> RegenNight;

	internal static ConfigEntry<float> RegenForest;

	internal static ConfigEntry<float> RegenShadow;

	/// <summary>
	/// Grace costs range 0..100, so a single cost can never exceed the full bar.
	/// </summary>
	internal static ConfigEntry<float> CalmCost;

	internal static ConfigEntry<float> RootsCost;

	internal static ConfigEntry<float> LunarCost;

	internal static ConfigEntry<float> EluneCost;

	internal static ConfigEntry<float> OwlCost;

	internal static ConfigEntry<float> StarfallCost;

	/// <summary>
	/// Range 0.1..1, so this multiplier can only lower costs, never raise them or bring them to
	/// zero.
	/// </summary>
	internal static ConfigEntry<float> DeepNorthCost;

	/// <summary>
	/// Cooldowns have a minimum of 0.1 seconds, so none of them can be set to zero.
	/// </summary>
	internal static ConfigEntry<float> CalmCooldown;

	internal static ConfigEntry<float> RootsCooldown;

	internal static ConfigEntry<float> LunarCooldown;

	internal static ConfigEntry<float> EluneCooldown;

	internal static ConfigEntry<float> OwlCooldown;

	internal static ConfigEntry<float> StarfallCooldown;

	internal static ConfigEntry<float> CalmSeconds;

	internal static ConfigEntry<float> TameFedBonus;

	internal static ConfigEntry<float> TameSpeed;

	internal static ConfigEntry<float> ProvokeSeconds;

	internal static ConfigEntry<float> ShadowStill;

	internal static ConfigEntry<float> ShadowBonus;

	internal static ConfigEntry<float> ShadowWindow;

	internal static ConfigEntry<float> NightStamina;

	internal static ConfigEntry<float> NightBowDamage;

	internal static ConfigEntry<float> ShadowFireRadius;

	internal static ConfigEntry<float> ShadowNoticeRadius;

	internal static ConfigEntry<bool> ShadowHidePlayers;

	internal static ConfigEntry<float> RootsDamage;

	internal static ConfigEntry<float> LunarArrows;

	internal static ConfigEntry<float> LunarDamage;

	internal static ConfigEntry<float> LunarSlow;

	internal static ConfigEntry<float> EluneDamage;

	internal static ConfigEntry<float> EluneMaxStun;

	internal static ConfigEntry<float> OwlRadius;

	internal static ConfigEntry<float> OwlRange;

	internal static ConfigEntry<float> StarfallRadius;

	internal static ConfigEntry<float> StarfallSeconds;

	internal static ConfigEntry<float> StarDamage;

	internal static ConfigEntry<float> AuraRadius;

	internal static ConfigEntry<float> AuraBowDamage;

	/// <summary>
	/// Tier thresholds are ints in 0..8, the same span as the nine names in TierName, so each
	/// accepted value maps to a name there.
	/// </summary>
	internal static ConfigEntry<int> CalmTier;

	internal static ConfigEntry<int> RootsTier;

	internal static ConfigEntry<int> LunarTier;

	internal static ConfigEntry<int> TameTier;

	internal static ConfigEntry<int> OwlTier;

	internal static ConfigEntry<int> EluneTier;

	internal static ConfigEntry<int> AuraTier;

	internal static ConfigEntry<int> StarfallTier;

	internal static ConfigEntry<int> CostTier;

	/// <summary>
	/// Per-tier curves, indexed by tier; their length comes from the matching default array, not
	/// from a fixed count.
	/// </summary>
	internal static ConfigEntry<float>[] TameChance;

	internal static ConfigEntry<float>[] ArrowRecovery;

	internal static ConfigEntry<float>[] RootsSeconds;

	internal static ConfigEntry<float>[] OwlSeconds;

	/// <summary>
	/// Binds all entries in one pass. Calling it again rebinds and overwrites every field.
	/// </summary>
	internal static void Init(ObleToPlugin plugin)
	{
		// Keys go straight to SyncedConfig with synced: false instead of using Float, since they
		// are KeyCodes and take no numeric range.
		NatureKey = plugin.SyncedConfig(Group, "Nature Key", KeyCode.V, "Local key. Tap: Calm the Beast. Hold: Entangling Roots.", synced: false);
		MoonKey = plugin.SyncedConfig(Group, "Moon Key", KeyCode.H, "Local key. Tap: Lunar Arrows. Hold: Lunar Arrow.", synced: false);
		StarKey = plugin.SyncedConfig(Group, "Star Key", KeyCode.B, "Local key. Tap: Sentinel Owl. Hold: Starfall.", synced: false);
		ShowHud = plugin.SyncedConfig(Group, "Show Moon Grace HUD", defaultValue: true, "Show the Lunar Grace bar and the ability icons. Local setting.", synced: false);
		RegenBase = Float(plugin, "Grace Regen", 0.4f, 0f, 50f, "Lunar Grace gained per second (bar 0-100).");
		RegenNight = Float(plugin, "Grace Regen At Night", 1f, 0f, 50f, "Extra Grace per second at night.");
		RegenForest = Float(plugin, "Grace Regen In Forests", 0.4f, 0f, 50f, "Extra Grace per second in the Meadows, Black Forest and Mistlands.");
		RegenShadow = Float(plugin, "Grace Regen In Shadow", 0.5f, 0f, 50f, "Extra Grace per second while melded with the shadows.");
		CalmCost = Float(plugin, "Calm The Beast Cost", 20f, 0f, 100f, "Grace cost.");
		RootsCost = Float(plugin, "Entangling Roots Cost", 30f, 0f, 100f, "Grace cost.");
		LunarCost = Float(plugin, "Lunar Arrows Cost", 25f, 0f, 100f, "Grace cost.");
		EluneCost = Float(plugin, "Elune Arrow Cost", 35f, 0f, 100f, "Grace cost.");
		OwlCost = Float(plugin, "Sentinel Owl Cost", 25f, 0f, 100f, "Grace cost.");
		StarfallCost = Float(plugin, "Starfall Cost", 60f, 0f, 100f, "Grace cost.");
		DeepNorthCost = Float(plugin, "Deep North Cost Multiplier", 0.8f, 0.1f, 1f, "Every Grace cost is multiplied by this once the cost tier is reached.");
		CalmCooldown = Float(plugin, "Calm The Beast Cooldown", 10f, 0.1f, 600f, "Seconds.");
		RootsCooldown = Float(plugin, "Entangling Roots Cooldown", 18f, 0.1f, 600f, "Seconds.");
		LunarCooldown = Float(plugin, "Lunar Arrows Cooldown", 20f, 0.1f, 600f, "Seconds.");
		EluneCooldown = Float(plugin, "Elune Arrow Cooldown", 25f, 0.1f, 600f, "Seconds.");
		OwlCooldown = Float(plugin, "Sentinel Owl Cooldown", 40f, 0.1f, 600f, "Seconds.");
		StarfallCooldown = Float(plugin, "Starfall Cooldown", 90f, 0.1f, 900f, "Seconds.");
		CalmSeconds = Float(plugin, "Calm Seconds", 20f, 1f, 120f, "Seconds a calmed animal stops fighting (until something hurts it).");
		TameFedBonus = Float(plugin, "Tame Chance Fed Bonus", 0.2f, 0f, 1f, "Extra tame chance at full taming progress (animals you have been feeding).");
		TameSpeed = Float(plugin, "Taming Speed", 2f, 1f, 10f, "Taming progresses this many times faster with a Dark Forest Elf within 15 m.");
		ProvokeSeconds = Float(plugin, "Friend Of Animals Provoke Seconds", 30f, 1f, 600f, "Seconds a tameable animal you hurt keeps fighting you.");
		ShadowStill = Float(plugin, "Shadowmeld Still Seconds", 1f, 0.1f, 10f, "Seconds standing still (at night anywhere, by day in the shade) to meld with the shadow.");
		ShadowBonus = Float(plugin, "Shadowmeld First Hit Bonus", 0.3f, 0f, 5f, "Extra damage of the first hit after leaving the shadows.");
		ShadowWindow = Float(plugin, "Shadowmeld Bonus Window", 3f, 0.1f, 30f, "Seconds after leaving the shadows during which the first hit gets the bonus.");
		ShadowFireRadius = Float(plugin, "Shadowmeld Fire Radius", 7f, 0f, 40f, "Metres. A burning campfire, hearth, brazier or torch this close keeps the elf from melding with the shadow and reveals it. Holding a torch too.");
		ShadowNoticeRadius = Float(plugin, "Shadowmeld Notice Radius", 1.5f, 0f, 10f, "Metres. Monsters this close still notice a melded elf.");
		// Bound directly rather than through Float or Int, since a bool has no range, but it is
		// still registered with synced: true.
		ShadowHidePlayers = plugin.SyncedConfig(Group, "Shadowmeld Hides From Players", defaultValue: true, "While melded with the shadow, other players do not see the elf, its name or its health bar.", synced: true);
		NightStamina = Float(plugin, "Daughter Of Night Stamina Regen", 1.15f, 1f, 5f, "Stamina regeneration multiplier at night.");
		NightBowDamage = Float(plugin, "Daughter Of Night Bow Damage", 0.1f, 0f, 3f, "Extra bow damage at night.");
		RootsDamage = Float(plugin, "Entangling Roots Damage At Level 0", 4f, 0f, 10000f, "Pierce damage per second while rooted, before any boss. Scaled by the shared Ability Damage Scale and the Bows skill.");
		// Stored as a float entry even though it counts arrows; its minimum is 1.
		LunarArrows = Float(plugin, "Lunar Arrows Count", 5f, 1f, 50f, "Arrows empowered by Lunar Arrows (they last 30 s).");
		LunarDamage = Float(plugin, "Lunar Arrows Damage At Level 0", 8f, 0f, 10000f, "Extra spirit damage of each lunar arrow, scaled like the roots.");
		LunarSlow = Float(plugin, "Lunar Arrows Slow", 0.2f, 0f, 0.9f, "Movement slow for 2 s on targets hit by a lunar arrow.");
		EluneDamage = Float(plugin, "Elune Arrow Damage At Level 0", 20f, 0f, 10000f, "Extra spirit damage of Lunar Arrow, scaled like the roots.");
		// Only the upper limit of the stun is configurable here; the description gives the growth
		// rule of 1 s plus 1 s for every 10 m the arrow flew.
		EluneMaxStun = Float(plugin, "Elune Arrow Max Stun", 4f, 0.5f, 15f, "Maximum stun: 1 s plus 1 s every 10 m the arrow flew.");
		OwlRadius = Float(plugin, "Sentinel Owl Radius", 35f, 5f, 100f, "Metres around the owl where enemies are revealed.");
		OwlRange = Float(plugin, "Sentinel Owl Range", 60f, 5f, 200f, "Metres the owl can be sent.");
		StarfallRadius = Float(plugin, "Starfall Radius", 10f, 2f, 40f, "Metres.");
		StarfallSeconds = Float(plugin, "Starfall Seconds", 4f, 1f, 30f, "Seconds stars keep falling.");
		StarDamage = Float(plugin, "Starfall Star Damage At Level 0", 10f, 0f, 10000f, "Spirit damage of each star, scaled like the roots.");
		AuraRadius = Float(plugin, "Trueshot Aura Radius", 15f, 1f, 60f, "Metres (The Queen).");
		AuraBowDamage = Float(plugin, "Trueshot Aura Bow Damage", 0.1f, 0f, 3f, "Extra bow damage for you and your allies nearby.");
		// Each unlock tier is a separate int entry, so two abilities may share a tier. The
		// defaults give Tame Chance and Sentinel Owl both 4.
		CalmTier = Int(plugin, "Calm The Beast Unlock Tier", 1, 0, 8, "Personal boss tier required; 1 = Eikthyr.");
		RootsTier = Int(plugin, "Entangling Roots Unlock Tier", 2, 0, 8, "2 = The Elder.");
		LunarTier = Int(plugin, "Lunar Arrows Unlock Tier", 3, 0, 8, "3 = Bonemass.");
		TameTier = Int(plugin, "Tame Chance Unlock Tier", 4, 0, 8, "Calm the Beast can tame the animal; 4 = Moder.");
		OwlTier = Int(plugin, "Sentinel Owl Unlock Tier", 4, 0, 8, "4 = Moder.");
		EluneTier = Int(plugin, "Elune Arrow Unlock Tier", 5, 0, 8, "5 = Yagluth.");
		AuraTier = Int(plugin, "Trueshot Aura Unlock Tier", 6, 0, 8, "6 = The Queen.");
		StarfallTier = Int(plugin, "Starfall Unlock Tier", 7, 0, 8, "7 = Fader.");
		CostTier = Int(plugin, "Cheaper Costs Tier", 8, 0, 8, "8 = Deep North.");
		// Each Curve call reads a default array from LNE_DarkForestElfSystem, so that array's
		// length decides how many per-tier entries are created. Its min and max bound every entry
		// in the array alike.
		TameChance = Curve(plugin, "Tame Chance", LNE_DarkForestElfSystem.DefTameChance, 0f, 1f, "Chance that Calm the Beast tames a tameable animal.");
		ArrowRecovery = Curve(plugin, "Arrow Recovery Chance", LNE_DarkForestElfSystem.DefArrowRecovery, 0f, 1f, "Chance that an arrow that hits comes back to your quiver.");
		RootsSeconds = Curve(plugin, "Entangling Roots Seconds", LNE_DarkForestElfSystem.DefRootsSeconds, 0.5f, 30f, "Seconds a target stays rooted (half on bosses and players).");
		OwlSeconds = Curve(plugin, "Sentinel Owl Seconds", LNE_DarkForestElfSystem.DefOwlSeconds, 1f, 120f, "Seconds the owl keeps watch.");
	}

	/// <summary>
	/// Builds the per-tier key prefix, for example tier 4 gives "Tier 4 Moder". Any tier outside
	/// 0..8 indexes past the nine-name array and throws IndexOutOfRangeException.
	/// </summary>
	private static string TierName(int tier)
	{
		return "Tier " + tier + " " + new string[9] { "Base", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North" }[tier];
	}

	/// <summary>
	/// All float settings pass through here, so each one lands in Group, is synced, and carries an
	/// AcceptableValueRange that BepInEx uses to keep the value within min..max.
	/// </summary>
	private static ConfigEntry<float> Float(ObleToPlugin plugin, string name, float value, float min, float max, string description)
	{
		return plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)), synced: true);
	}

	/// <summary>
	/// Int counterpart of Float, with the same section, sync flag and range handling.
	/// </summary>
	private static ConfigEntry<int> Int(ObleToPlugin plugin, string name, int value, int min, int max, string description)
	{
		return plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)), synced: true);
	}

	/// <summary>
	/// Turns one default array into one config entry per tier, and the array index is the tier. A
	/// three-element default array for "Tame Chance" yields "Tier 0 Base - Tame Chance", "Tier 1
	/// Eikthyr - Tame Chance" and "Tier 2 Elder - Tame Chance". A default array longer than nine
	/// fails in TierName, and an empty one yields an empty array.
	/// </summary>
	private static ConfigEntry<float>[] Curve(ObleToPlugin plugin, string name, float[] defaults, float min, float max, string description)
	{
		ConfigEntry<float>[] array = new ConfigEntry<float>[defaults.Length];
		for (int i = 0; i < defaults.Length; i++)
		{
			// Every tier entry shares the same min, max and description text; only the key name
			// and the default differ.
			array[i] = Float(plugin, TierName(i) + " - " + name, defaults[i], min, max, description);
		}
		return array;
	}
}
