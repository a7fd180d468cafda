/*
 * Groups one set of BepInEx configuration entries, mostly floats plus two strings, into an object
 * with no behaviour of its own. Every field starts as null and must be assigned a bound
 * ConfigEntry before its Value is read, or that read throws a NullReferenceException.
 */
using BepInEx.Configuration;

namespace ObleTo;

/// <summary>
/// Sealed and internal with public mutable fields, so the code that builds an instance fills each
/// entry directly instead of through a constructor.
/// </summary>
internal sealed class LNE_RaceBalanceConfig
{
	/// <summary>
	/// The null-forgiving initializer only silences nullable warnings and creates no entry.
	/// </summary>
	public ConfigEntry<float> HealthBonus = null!;

	public ConfigEntry<float> StaminaBonus = null!;

	public ConfigEntry<float> EitrBonus = null!;

	public ConfigEntry<float> ArmorBonus = null!;

	public ConfigEntry<float> CarryWeightBonus = null!;

	public ConfigEntry<float> MovementSpeedModifier = null!;

	public ConfigEntry<float> NoiseModifier = null!;

	public ConfigEntry<float> HealthRegenMultiplier = null!;

	public ConfigEntry<float> StaminaRegenMultiplier = null!;

	public ConfigEntry<float> EitrRegenMultiplier = null!;

	public ConfigEntry<float> RunStaminaDrainModifier = null!;

	public ConfigEntry<float> MeleeStaminaCostModifier = null!;

	public ConfigEntry<float> EitrCostModifier = null!;

	public ConfigEntry<float> FireDamageModifier = null!;

	public ConfigEntry<float> FrostDamageModifier = null!;

	public ConfigEntry<float> LightningDamageModifier = null!;

	public ConfigEntry<float> PoisonDamageModifier = null!;

	public ConfigEntry<float> SpiritDamageModifier = null!;

	public ConfigEntry<float> BluntDamageModifier = null!;

	public ConfigEntry<float> SlashDamageModifier = null!;

	public ConfigEntry<float> PierceDamageModifier = null!;

	public ConfigEntry<float> AllDamageModifier = null!;

	public ConfigEntry<float> CritChance = null!;

	public ConfigEntry<float> CritDamage = null!;

	public ConfigEntry<float> AttackSpeedModifier = null!;

	public ConfigEntry<float> StaggerDamageModifier = null!;

	public ConfigEntry<float> LifeStealChance = null!;

	public ConfigEntry<float> LifeStealPercent = null!;

	public ConfigEntry<float> BackstabBonusModifier = null!;

	public ConfigEntry<float> ArmorPenetrationModifier = null!;

	public ConfigEntry<float> DamageVsUndeadModifier = null!;

	/// <summary>
	/// Held as raw text, and nothing here checks its contents.
	/// </summary>
	public ConfigEntry<string> DamageMods = null!;

	public ConfigEntry<string> Skills = null!;
}
