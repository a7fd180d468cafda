/*
 * Binds the server-synced settings for two race specials, Muspelheim Living Fire and Niflborn
 * Frost, through the plugin's SyncedConfig helper, and stores each returned entry in a static
 * member of LNE_RaceServerConfig. Each method keeps all of its entries under one section string.
 * Each one also retires some damage key names with RetireSyncedConfig before binding the level-0
 * damage entries under new names. The Niflborn method rewrites the shield duration pair when it
 * reads exactly 30 and 5, so that check has to come after both of those entries are bound.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo
{
	internal static partial class LNE_RaceServerConfig
	{
		/// <summary>
		/// Binds every Living Fire entry under the "Race Special - Muspelheim Living Fire" section;
		/// each call must repeat that string exactly, or the entry lands in a different section.
		/// </summary>
		private static void BindMuspelheimLivingFireConfig(ObleToPlugin plugin)
		{
			MuspelheimLivingFireEnabled = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Enable Living Fire", true,
				"Enables Muspelheim's Auto-Immolation, Internal Combustion, Vital Spark and Living Furnace abilities.");
			// V and H are also the default Niflborn Heart and Breath keys further down. Only the
			// key entries in both methods pass the trailing false argument.
			MuspelheimAutoImmolationKey = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Key", new KeyboardShortcut(KeyCode.V),
				"Local key used for Auto-Immolation.", false);
			MuspelheimConsumeCoalKey = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Internal Combustion Key", new KeyboardShortcut(KeyCode.H),
				"Local key used to consume Coal and gain Internal Combustion.", false);
			// Per its description, false limits rank unlocks to personal boss participation, which
			// the Boss Credit Range entry below bounds by distance.
			MuspelheimUseWorldBossProgress = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Use World Boss Progress", false,
				"If true, world global boss keys also unlock Muspelheim ranks. If false, only this character's personal boss participation counts.");
			// BepInEx keeps values of entries that have an AcceptableValueRange inside that range;
			// here that is 0 to 1000 metres.
			MuspelheimBossCreditRange = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Boss Credit Range", 100f,
				new ConfigDescription("Maximum distance in metres for personal Muspelheim boss credit.", new AcceptableValueRange<float>(0f, 1000f)));
			MuspelheimPostImmolationExhaustionDuration = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Post-Immolation Exhaustion", 2f,
				new ConfigDescription("Seconds spent kneeling after the blast.", new AcceptableValueRange<float>(0f, 30f)));
			MuspelheimAutoImmolationCooldownBase = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Base Cooldown", 60f,
				new ConfigDescription("Base cooldown in seconds.", new AcceptableValueRange<float>(0f, 600f)));
			// By the description's rule, the default 2.15 gives 2.15 x 7/8 = 1.88125 per
			// milestone, and eight milestones total 15.05, which is seven full increments. That
			// would take the 60 second base down to about 44.95.
			MuspelheimAutoImmolationCooldownReductionPerBoss = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Cooldown Reduction Per Boss", 2.15f,
				new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 100f)));
			// These four key names are retired before the damage entries are bound. Those entries
			// use the "At Level 0" names, so no new entry reuses a retired name.
			plugin.RetireSyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Fire Damage Base");
			plugin.RetireSyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Fire Damage Per Boss");
			plugin.RetireSyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Blunt Damage Base");
			plugin.RetireSyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Blunt Damage Per Boss");

			// Per the description, this base is multiplied by the shared Ability Damage Scale and
			// the Elemental Magic skill bonus, so no per-boss damage entry is bound here.
			MuspelheimAutoImmolationFireDamageBase = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Fire Damage At Level 0", 50f,
				new ConfigDescription(
					"Fire damage before any boss. Final damage = this x the shared Ability Damage Scale of your progression level x the Elemental Magic skill bonus. Default: 50 (Meadows) to about 325 at Deep North.",
					new AcceptableValueRange<float>(0f, 10000f)));
			MuspelheimAutoImmolationBluntDamageBase = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Blunt Damage At Level 0", 15f,
				new ConfigDescription("Blunt damage before any boss, scaled like the fire damage.", new AcceptableValueRange<float>(0f, 10000f)));
			MuspelheimAutoImmolationRadiusBase = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Radius Base", 4f,
				new ConfigDescription("Base explosion radius in metres.", new AcceptableValueRange<float>(0.5f, 50f)));
			// Under the 7/8 rule, 0.2857 x 7 is about 2.0 metres over eight milestones, taking the
			// default 4 metre radius to about 6.
			MuspelheimAutoImmolationRadiusPerBoss = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Radius Per Boss", 0.2857f,
				new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 10f)));
			MuspelheimAutoImmolationPushBase = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Push Base", 60f,
				new ConfigDescription("Base knockback.", new AcceptableValueRange<float>(0f, 1000f)));
			// The same rule adds 5 x 7 = 35 knockback over eight milestones, taking the default
			// from 60 to 95.
			MuspelheimAutoImmolationPushPerBoss = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Push Per Boss", 5f,
				new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 200f)));
			MuspelheimAutoImmolationStaggerBase = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Stagger Base", 1.25f,
				new ConfigDescription("Base stagger multiplier.", new AcceptableValueRange<float>(0f, 20f)));
			// Over eight milestones this adds 0.05 x 7 = 0.35, taking the default stagger
			// multiplier from 1.25 to 1.6.
			MuspelheimAutoImmolationStaggerPerBoss = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Auto-Immolation Stagger Per Boss", 0.05f,
				new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 5f)));
			// This is a plain string with no range check. The default lists 80 for Start and 6 for
			// Fader, so Deep North costs 0. Per the description, an eight-value list has its last
			// value moved to Deep North.
			MuspelheimSelfHealthCostByBossTier = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Self Health Cost By Boss Tier",
				"80,70,60,50,40,30,20,6,0",
				"Nine comma-separated percentages for Start, Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen, Fader and Deep North. Legacy eight-value lists move their final value to Deep North. Example: 80 means 80% of maximum health.");

			// Per the description, several Muspelheim players near the same station do not stack
			// this bonus.
			MuspelheimLivingFurnaceEnabled = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Enable Living Furnace", true,
				"Speeds up nearby Smelters, Charcoal Kilns and Blast Furnaces without stacking multiple Muspelheim players.");
			MuspelheimLivingFurnaceRadius = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Living Furnace Radius", 12f,
				new ConfigDescription("Passive radius in metres.", new AcceptableValueRange<float>(1f, 100f)));
			MuspelheimLivingFurnaceBaseBonus = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Living Furnace Base Bonus", 0.10f,
				new ConfigDescription("Base production speed bonus. 0.10 = 10%.", new AcceptableValueRange<float>(0f, 5f)));
			MuspelheimLivingFurnaceElderBonus = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Living Furnace Elder Bonus", 0.15f,
				new ConfigDescription("Production speed bonus after The Elder.", new AcceptableValueRange<float>(0f, 5f)));
			MuspelheimLivingFurnaceYagluthBonus = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Living Furnace Yagluth Bonus", 0.20f,
				new ConfigDescription("Production speed bonus after Yagluth.", new AcceptableValueRange<float>(0f, 5f)));
			// The member is named with Fader, but its key and description refer to Deep North.
			// With the defaults, Fader gets the midpoint (0.20 + 0.25) / 2 = 0.225.
			MuspelheimLivingFurnaceFaderBonus = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Living Furnace Deep North Bonus", 0.25f,
				new ConfigDescription("Production speed bonus at progression level 8 (Deep North). Fader (level 7) gives the midpoint between the Yagluth and Deep North bonuses.", new AcceptableValueRange<float>(0f, 5f)));
			// The minimum of 0.25 seconds limits how often the nearby-player scan can be
			// configured to run.
			MuspelheimLivingFurnaceScanInterval = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Living Furnace Scan Interval", 2f,
				new ConfigDescription("Seconds between cheap nearby-player scans.", new AcceptableValueRange<float>(0.25f, 30f)));

			MuspelheimVitalSparkEnabled = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Enable Vital Spark", true,
				"Allows Shift/Alt + E to fuel compatible fires and furnaces with health.");
			// Per the three Vital Spark descriptions, 150 maximum health pays 3. With 400 it would
			// be 8, which the 5 maximum caps. With 30 it would be 0.6, which the 1 minimum raises.
			MuspelheimVitalSparkHealthPercent = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Vital Spark Health Percent", 0.02f,
				new ConfigDescription("Maximum-health fraction paid per use. 0.02 = 2%.", new AcceptableValueRange<float>(0f, 1f)));
			MuspelheimVitalSparkMinHealthCost = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Vital Spark Minimum Health Cost", 1f,
				new ConfigDescription("Minimum health paid per use.", new AcceptableValueRange<float>(0f, 1000f)));
			MuspelheimVitalSparkMaxHealthCost = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Vital Spark Maximum Health Cost", 5f,
				new ConfigDescription("Maximum health paid per use.", new AcceptableValueRange<float>(0f, 1000f)));

			MuspelheimCoalBuffEnabled = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Enable Internal Combustion", true,
				"Allows the Muspelheim to consume Coal for temporary fire damage stacks.");
			// The minimum of 1 means at least one stack is always allowed. At the default 5 stacks
			// and 0.03 per stack, the bonus reaches 15%, and 20% with the Deep North rate of 0.04.
			MuspelheimCoalMaxStacks = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Internal Combustion Maximum Stacks", 5,
				new ConfigDescription("Maximum Coal stacks.", new AcceptableValueRange<int>(1, 100)));
			MuspelheimCoalBuffDuration = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Internal Combustion Duration", 90f,
				new ConfigDescription("Duration in seconds; consuming another Coal refreshes it.", new AcceptableValueRange<float>(1f, 3600f)));
			MuspelheimCoalFireBonusPerStack = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Internal Combustion Fire Bonus Per Stack", 0.03f,
				new ConfigDescription("Fire-damage bonus per stack. 0.03 = 3%.", new AcceptableValueRange<float>(0f, 5f)));
			// With the defaults, Fader's per-stack bonus is the midpoint (0.03 + 0.04) / 2 =
			// 0.035, or 17.5% at five stacks.
			MuspelheimCoalFaderFireBonusPerStack = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Internal Combustion Deep North Bonus Per Stack", 0.04f,
				new ConfigDescription("Fire-damage bonus per stack at progression level 8 (Deep North). Fader (level 7) gives the midpoint with the normal bonus.", new AcceptableValueRange<float>(0f, 5f)));
			MuspelheimAbilityHudEnabled = plugin.SyncedConfig("Race Special - Muspelheim Living Fire", "Show Ability HUD", true,
				"Shows the movable Muspelheim ability icons while this race is active.");
		}

		/// <summary>
		/// Binds every Niflborn entry under the "Race Special - Niflborn Frost" section, and
		/// corrects one specific pair of shield duration values once both are bound.
		/// </summary>
		private static void BindNiflbornPermafrostConfig(ObleToPlugin plugin)
		{
			NiflbornPermafrostEnabled = plugin.SyncedConfig("Race Special - Niflborn Frost", "Enable Niflborn Frost Abilities", true,
				"Enables the Niflborn frost resource, Ice Armor and Breath of Winter abilities.");
			NiflbornHeartKey = plugin.SyncedConfig("Race Special - Niflborn Frost", "Heart of Niflheim Key", new KeyboardShortcut(KeyCode.V),
				"Local key used to form the orbiting Ice Armor shield.", false);
			NiflbornBreathKey = plugin.SyncedConfig("Race Special - Niflborn Frost", "Breath of Winter Key", new KeyboardShortcut(KeyCode.H),
				"Local key held to channel Breath of Winter after defeating The Elder.", false);
			// The five per-second frost rates share a range of 0 to 100.
			NiflbornNightFrostPerSecond = plugin.SyncedConfig("Race Special - Niflborn Frost", "Night Frost Per Second", 0.6f,
				new ConfigDescription("Frost generated each second during the night.", new AcceptableValueRange<float>(0f, 100f)));
			NiflbornMountainFrostPerSecond = plugin.SyncedConfig("Race Special - Niflborn Frost", "Mountain Frost Per Second", 1.8f,
				new ConfigDescription("Frost generated each second while the Niflborn is in the Mountains biome.", new AcceptableValueRange<float>(0f, 100f)));
			// Per this description, only the strongest environmental source is added at night. At
			// night while both Wet and Cold, the defaults give 0.6 + 1.2 = 1.8 frost per second,
			// not 0.6 + 0.9 + 1.2.
			NiflbornWetFrostPerSecond = plugin.SyncedConfig("Race Special - Niflborn Frost", "Wet Frost Per Second", 0.9f,
				new ConfigDescription("Frost generated each second while Wet. Only the strongest environmental source is added to nighttime generation.", new AcceptableValueRange<float>(0f, 100f)));
			NiflbornColdFrostPerSecond = plugin.SyncedConfig("Race Special - Niflborn Frost", "Cold Frost Per Second", 1.2f,
				new ConfigDescription("Frost generated each second while Cold.", new AcceptableValueRange<float>(0f, 100f)));
			NiflbornFreezingFrostPerSecond = plugin.SyncedConfig("Race Special - Niflborn Frost", "Freezing Frost Per Second", 1.8f,
				new ConfigDescription("Frost generated each second while Freezing.", new AcceptableValueRange<float>(0f, 100f)));
			// The cost range stops at 100, while the per-second rates above can each be set up to
			// 100.
			NiflbornHeartCost = plugin.SyncedConfig("Race Special - Niflborn Frost", "Heart Frost Cost", 50f,
				new ConfigDescription("Frost consumed by Heart of Niflheim.", new AcceptableValueRange<float>(0f, 100f)));
			NiflbornHeartCooldown = plugin.SyncedConfig("Race Special - Niflborn Frost", "Heart Cooldown", 16f,
				new ConfigDescription("Heart of Niflheim cooldown in seconds.", new AcceptableValueRange<float>(0f, 600f)));
			// These two names are retired before their "At Level 0" counterparts are bound.
			plugin.RetireSyncedConfig("Race Special - Niflborn Frost", "Heart Frost Damage");
			plugin.RetireSyncedConfig("Race Special - Niflborn Frost", "Breath Frost Damage Per Pulse");
			// Per the description, this base gets the same shared scale and skill bonus as
			// Auto-Immolation, plus 25% once Moder is defeated.
			NiflbornHeartFrostDamage = plugin.SyncedConfig("Race Special - Niflborn Frost", "Heart Frost Damage At Level 0", 25f,
				new ConfigDescription(
					"Frost damage around the Niflborn before any boss. Final damage = this x the shared Ability Damage Scale of your progression level x the Elemental Magic skill bonus, +25% after Moder. Default: 25 (Meadows) to about 200 at Deep North.",
					new AcceptableValueRange<float>(0f, 10000f)));
			NiflbornHeartRadius = plugin.SyncedConfig("Race Special - Niflborn Frost", "Heart Radius", 4f,
				new ConfigDescription("Heart of Niflheim damage radius in metres.", new AcceptableValueRange<float>(0.5f, 50f)));
			NiflbornShieldDuration = plugin.SyncedConfig("Race Special - Niflborn Frost", "Crystal Shield Base Duration", 60f,
				new ConfigDescription("Base duration of the orbiting Ice Armor shield in seconds. Default: 60 (1 minute).", new AcceptableValueRange<float>(0.1f, 600f)));
			// Duration is the base plus this amount per personal boss tier. With the defaults,
			// seven tiers give 60 + 7 x 15 = 165 seconds, the 2:45 that the description gives for
			// Fader.
			NiflbornShieldDurationPerBoss = plugin.SyncedConfig("Race Special - Niflborn Frost", "Ice Armor Duration Per Boss", 15f,
				new ConfigDescription("Extra shield duration in seconds for each personal boss tier. Default: 15; Fader reaches about 2:45.", new AcceptableValueRange<float>(0f, 120f)));
			// Mathf.Approximately is used because the values are floats. Both values must match:
			// 30 and 5 become 60 and 15, while 30 and 6, or 45 and 5, are left as they are. After
			// the rewrite the pair no longer matches, so the check changes nothing on later runs.
			if (Mathf.Approximately(NiflbornShieldDuration.Value, 30f) && Mathf.Approximately(NiflbornShieldDurationPerBoss.Value, 5f))
			{
				NiflbornShieldDuration.Value = 60f;
				NiflbornShieldDurationPerBoss.Value = 15f;
			}
			// Reserve grows per personal boss tier. With the defaults, seven tiers give 120 + 7 x
			// 40 = 400.
			NiflbornShieldBaseHealth = plugin.SyncedConfig("Race Special - Niflborn Frost", "Ice Armor Base Health", 120f,
				new ConfigDescription("Base damage reserve absorbed completely by Ice Armor before it shatters.", new AcceptableValueRange<float>(1f, 100000f)));
			NiflbornShieldHealthPerBoss = plugin.SyncedConfig("Race Special - Niflborn Frost", "Ice Armor Health Per Boss", 40f,
				new ConfigDescription("Extra Ice Armor damage reserve for each personal boss tier.", new AcceptableValueRange<float>(0f, 10000f)));
			// Per the description, a 100 damage hit with the default 0.12 drains 88 from the
			// reserve while the player takes none. The 0.95 cap keeps every absorbed hit draining
			// at least 5% of its damage.
			NiflbornShieldDamageReduction = plugin.SyncedConfig("Race Special - Niflborn Frost", "Ice Armor Damage Reduction", 0.12f,
				new ConfigDescription("Reduces how much of each absorbed hit drains the shield reserve. The player still takes no damage while reserve remains. 0.12 = 12% less reserve drain.", new AcceptableValueRange<float>(0f, 0.95f)));
			// The range also allows positive values, which would speed the player up instead.
			NiflbornShieldMovementPenalty = plugin.SyncedConfig("Race Special - Niflborn Frost", "Ice Armor Movement Penalty", -0.12f,
				new ConfigDescription("Movement modifier while Ice Armor is active. -0.12 = 12% slower.", new AcceptableValueRange<float>(-0.95f, 5f)));
			// With the default 0.35 second pulse interval, each pulse costs about 12 x 0.35 = 4.2
			// frost.
			NiflbornBreathCostPerSecond = plugin.SyncedConfig("Race Special - Niflborn Frost", "Breath Frost Cost Per Second", 12f,
				new ConfigDescription("Frost consumed per second while channeling Breath of Winter.", new AcceptableValueRange<float>(0f, 1000f)));
			// At level 0 the defaults give 3 damage every 0.35 seconds, about 8.6 damage per
			// second. Per the description, this reaches about 24 per pulse at Deep North.
			NiflbornBreathDamagePerPulse = plugin.SyncedConfig("Race Special - Niflborn Frost", "Breath Frost Damage Per Pulse At Level 0", 3f,
				new ConfigDescription("Frost damage of each Breath pulse before any boss, scaled like the Heart damage. Default: 3 per pulse (Meadows) to about 24 at Deep North.", new AcceptableValueRange<float>(0f, 10000f)));
			NiflbornBreathPulseInterval = plugin.SyncedConfig("Race Special - Niflborn Frost", "Breath Pulse Interval", 0.35f,
				new ConfigDescription("Seconds between Breath damage pulses.", new AcceptableValueRange<float>(0.05f, 10f)));
			NiflbornBreathRange = plugin.SyncedConfig("Race Special - Niflborn Frost", "Breath Range", 8f,
				new ConfigDescription("Breath of Winter range in metres.", new AcceptableValueRange<float>(1f, 100f)));
			// Per its description, this toggles the shield and breath gestures that play when V or
			// H is used. The two speed entries below set their playback rates within 0.1 to 5.
			NiflbornAbilityAnimationsEnabled = plugin.SyncedConfig("Race Special - Niflborn Frost", "Enable Ability Animations", true,
				"Plays the event-free shield and frost-breath gestures when V or H is used.");
			NiflbornShieldAnimationSpeed = plugin.SyncedConfig("Race Special - Niflborn Frost", "Shield Animation Speed", 1f,
				new ConfigDescription("Playback speed for HumanM@MagicAttackCall1H01_L.", new AcceptableValueRange<float>(0.1f, 5f)));
			NiflbornBreathAnimationSpeed = plugin.SyncedConfig("Race Special - Niflborn Frost", "Breath Animation Speed", 1f,
				new ConfigDescription("Playback speed for the Fenring Cultist Flame Spell Attack clip.", new AcceptableValueRange<float>(0.1f, 5f)));
			NiflbornAbilityHudEnabled = plugin.SyncedConfig("Race Special - Niflborn Frost", "Show Ability HUD", true,
				"Shows the movable Niflborn frost core, ability icons, keys and cooldowns.");
		}
	}
}
