/*
 * Declares a flat set of settings handles for the mod's features, and holds no methods or logic.
 * Most fields are BepInEx ConfigEntry objects: bool switches, float and int amounts,
 * KeyboardShortcut keys, free-text strings, and one enum entry. The rest are LNE_RaceBalanceConfig
 * values, one per named race or form. Every field is public, static and not readonly, so all code
 * in the process shares one entry per setting, and a change to an entry's Value is seen by every
 * later reader.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo
{
    internal static partial class LNE_RaceServerConfig
    {
        /// <summary>
        /// Static fields of a reference type such as ConfigEntry start as null, so reading Value
        /// here before an entry is assigned throws NullReferenceException. For an enum entry,
        /// BepInEx writes the member name as text in the config file and parses it back into
        /// LNE_BossProgressMode when the file loads.
        /// </summary>
        public static ConfigEntry<LNE_BossProgressMode> RaceBossProgressMode;
        /// <summary>
        /// A ConfigEntry&lt;string&gt; holds raw text exactly as it stands in the config file. Any
        /// structure inside it must be parsed by whoever reads Value. A hand-edited file can leave
        /// it empty or malformed, so that reader has to cope with both.
        /// </summary>
        public static ConfigEntry<string> RaceAbilityPowerByLevel;
        public static ConfigEntry<float> RaceAbilitySkillBonus;
        /// <summary>
        /// The bool entries in this class are plain on/off values. Each reader checks Value at the
        /// moment it runs, so a toggled entry takes effect on the next read rather than undoing
        /// work that was already done.
        /// </summary>
        public static ConfigEntry<bool> AdaptiveRaceCamera;
        public static ConfigEntry<bool> HideBodyNearCamera;
        public static ConfigEntry<bool> HideRacialStatusIcon;

        /// <summary>
        /// Floats here are read through Value like the rest. The ConfigEntry&lt;float&gt; type
        /// alone puts no bound on them, so zero, negative and very large numbers all fit the field
        /// type.
        /// </summary>
        public static ConfigEntry<float> WerewolfPrimaryClawExtraStaminaCost;
        public static ConfigEntry<float> WerewolfClawAnimationSpeed;
        public static ConfigEntry<float> WerewolfTransformRevealDelay;
        public static ConfigEntry<bool> WerewolfMoonCurseEnabled;
        /// <summary>
        /// An int entry's type admits zero and negative counts. Any code that divides by this cycle
        /// length or takes a remainder with it has to handle zero.
        /// </summary>
        public static ConfigEntry<int> WerewolfMoonCycleNights;
        public static ConfigEntry<bool> WerewolfFullMoonNoSleep;
        public static ConfigEntry<bool> WerewolfMoonRestrictEquipment;
        public static ConfigEntry<float> WerewolfMoonBeastVisualScale;
        public static ConfigEntry<float> WerewolfMoonMeleeDamageMultiplier;
        public static ConfigEntry<float> WerewolfMoonUnarmedDamageMultiplier;
        public static ConfigEntry<float> WerewolfMoonAttackStaminaMultiplier;
        public static ConfigEntry<bool> WerewolfRawMeatFeastEnabled;
        public static ConfigEntry<float> WerewolfRawMeatHeal;
        public static ConfigEntry<float> WerewolfRawMeatStamina;
        public static ConfigEntry<float> WerewolfRawMeatRegenMultiplier;
        public static ConfigEntry<float> WerewolfRawMeatFeastDuration;
        public static ConfigEntry<bool> WerewolfBloodScentEnabled;
        public static ConfigEntry<float> WerewolfBloodScentHealthThreshold;
        public static ConfigEntry<float> WerewolfBloodScentRadius;
        public static ConfigEntry<float> WerewolfBloodScentScanInterval;
        public static ConfigEntry<bool> WerewolfBloodScentMeatTargetsOnly;
        public static ConfigEntry<bool> WerewolfPredatorEnabled;
        /// <summary>
        /// The chance entry and the Min/Max int pair below it are three independent entries.
        /// Nothing in these declarations keeps Min at or below Max, so a reader drawing a random
        /// amount between them must allow for a reversed or equal pair.
        /// </summary>
        public static ConfigEntry<float> WerewolfPredatorExtraHideChance;
        public static ConfigEntry<int> WerewolfPredatorExtraHideMin;
        public static ConfigEntry<int> WerewolfPredatorExtraHideMax;
        /// <summary>
        /// The Moon bite and Moon leap groups each have the same four float entries. Both groups
        /// declare a damage multiplier, a damage-type share, a stamina cost and a cooldown.
        /// </summary>
        public static ConfigEntry<float> WerewolfMoonBiteDamageMultiplier;
        public static ConfigEntry<float> WerewolfMoonBitePierceShare;
        public static ConfigEntry<float> WerewolfMoonBiteStaminaCost;
        public static ConfigEntry<float> WerewolfMoonBiteCooldown;
        public static ConfigEntry<float> WerewolfMoonLeapDamageMultiplier;
        public static ConfigEntry<float> WerewolfMoonLeapBluntShare;
        public static ConfigEntry<float> WerewolfMoonLeapStaminaCost;
        public static ConfigEntry<float> WerewolfMoonLeapCooldown;

        public static ConfigEntry<bool> EternalImmortalityEnabled;
        /// <summary>
        /// A KeyboardShortcut entry holds one main key plus optional modifier keys, stored as text
        /// in the config file. Checking whether it is pressed goes through that struct, not through
        /// a raw KeyCode.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> EternalImmortalityKey;
        public static ConfigEntry<float> EternalImmortalityDuration;
        public static ConfigEntry<float> EternalImmortalityCooldown;
        /// <summary>
        /// The immortality cooldown has three entries: a base, a per-boss reduction and a floor.
        /// All three are separate floats with no link between them in their declarations.
        /// </summary>
        public static ConfigEntry<float> EternalImmortalityCooldownReductionPerBoss;
        public static ConfigEntry<float> EternalImmortalityMinimumCooldown;

        public static ConfigEntry<bool> EternalEtherealEnabled;
        public static ConfigEntry<KeyboardShortcut> EternalEtherealKey;
        public static ConfigEntry<float> EternalEtherealBaseDuration;
        public static ConfigEntry<float> EternalEtherealBaseCooldown;
        public static ConfigEntry<float> EternalEtherealDurationPerBoss;
        public static ConfigEntry<float> EternalEtherealCooldownReductionPerBoss;
        public static ConfigEntry<float> EternalEtherealMinimumCooldown;
        /// <summary>
        /// This is the only bool in the Ethereal group that is not an enable switch for the whole
        /// ability. It sits among the duration and cooldown floats it relates to by name.
        /// </summary>
        public static ConfigEntry<bool> EternalEtherealPermanentAfterAllBosses;
        public static ConfigEntry<float> EternalEtherealDeepNorthDuration;
        public static ConfigEntry<float> EternalEtherealDeepNorthCooldown;
        public static ConfigEntry<float> EternalEtherealBossCreditRange;
        public static ConfigEntry<bool> EternalEtherealPassThroughEnabled;
        /// <summary>
        /// The two Ethereal bools for pass-through and attacks are separate switches. Either can be
        /// set on or off independently of EternalEtherealEnabled.
        /// </summary>
        public static ConfigEntry<bool> EternalEtherealAllowAttacks;
        public static ConfigEntry<float> EternalEtherealVisualScale;
        public static ConfigEntry<float> EternalEtherealVisualYOffset;

        public static ConfigEntry<bool> UndeadCorpseFeastEnabled;
        public static ConfigEntry<float> UndeadCorpseAwarenessRange;
        public static ConfigEntry<float> UndeadCorpseInteractionRange;
        public static ConfigEntry<float> UndeadCorpseScanInterval;
        public static ConfigEntry<float> UndeadCorpseConsumeCooldown;
        /// <summary>
        /// Several groups declare their own BossCreditRange float: Ethereal, Undead corpse, Dvergr,
        /// Drow, Jotun boulder, Muspelheim and Orcovil Fel. Each group keeps its own value, so
        /// changing one leaves the others unchanged.
        /// </summary>
        public static ConfigEntry<float> UndeadCorpseBossCreditRange;
        public static ConfigEntry<float> UndeadCorpseHealingMultiplier;
        public static ConfigEntry<float> UndeadCorpseStaminaMultiplier;
        public static ConfigEntry<float> UndeadCorpsePermanentHealthMultiplier;
        public static ConfigEntry<float> UndeadCorpsePermanentStaminaMultiplier;
        public static ConfigEntry<float> UndeadCorpsePermanentEitrMultiplier;
        /// <summary>
        /// The HUD switches here and in other groups are ordinary bool entries. They are read the
        /// same way as gameplay switches.
        /// </summary>
        public static ConfigEntry<bool> UndeadCorpseProgressHudEnabled;

        /// <summary>
        /// The spirit-damage switch and its multiplier are separate entries. The multiplier keeps
        /// its stored value even while the switch is off.
        /// </summary>
        public static ConfigEntry<bool> EnableSpiritDamageToPlayers;
        public static ConfigEntry<float> SpiritDamageToPlayerMultiplier;
        public static ConfigEntry<bool> MyrmidonNoSwimStamina;
        public static ConfigEntry<float> MyrmidonWetBuffSpeed;
        public static ConfigEntry<float> MyrmidonWetDamageBonus;
        public static ConfigEntry<float> MyrmidonWetBuffDuration;
        public static ConfigEntry<float> MyrmidonSwimSpeedMultiplier;

        public static ConfigEntry<bool> DwarfRepairEnabled;
        public static ConfigEntry<float> DwarfRepairCooldown;
        /// <summary>
        /// Three string entries follow: material tiers, prefab names and the private key. Each
        /// holds free text that only its reader gives structure to, so an empty value is a possible
        /// case to handle.
        /// </summary>
        public static ConfigEntry<string> DwarfRepairMaterialTiers;
        public static ConfigEntry<string> DwarfRepairNorthBossPrefabs;
        public static ConfigEntry<string> DwarfRepairNorthPrivateKey;
        public static ConfigEntry<bool> DwarfMiningPassiveEnabled;
        public static ConfigEntry<float> DwarfMiningDamageMultiplier;
        public static ConfigEntry<float> DwarfExtraOreChance;
        public static ConfigEntry<int> DwarfExtraOreMin;
        public static ConfigEntry<int> DwarfExtraOreMax;
        public static ConfigEntry<float> DwarfMasterStrokeChance;
        public static ConfigEntry<bool> DwarfForgePassiveEnabled;
        /// <summary>
        /// The three tier chances are independent floats. Nothing here makes them sum to any total
        /// or orders them against each other.
        /// </summary>
        public static ConfigEntry<float> DwarfWellForgedChance;
        public static ConfigEntry<float> DwarfExceptionalChance;
        public static ConfigEntry<float> DwarfMasterworkChance;
        /// <summary>
        /// Each quality tier (well-forged, exceptional, masterwork) has two int Min/Max pairs, one
        /// for stat and one for durability, which makes twelve ints in all. None of the pairs is
        /// ordered by its declaration.
        /// </summary>
        public static ConfigEntry<int> DwarfWellForgedStatMin;
        public static ConfigEntry<int> DwarfWellForgedStatMax;
        public static ConfigEntry<int> DwarfWellForgedDurabilityMin;
        public static ConfigEntry<int> DwarfWellForgedDurabilityMax;
        public static ConfigEntry<int> DwarfExceptionalStatMin;
        public static ConfigEntry<int> DwarfExceptionalStatMax;
        public static ConfigEntry<int> DwarfExceptionalDurabilityMin;
        public static ConfigEntry<int> DwarfExceptionalDurabilityMax;
        public static ConfigEntry<int> DwarfMasterworkStatMin;
        public static ConfigEntry<int> DwarfMasterworkStatMax;
        public static ConfigEntry<int> DwarfMasterworkDurabilityMin;
        public static ConfigEntry<int> DwarfMasterworkDurabilityMax;

        public static ConfigEntry<bool> DvergrArcaneCraftingEnabled;
        public static ConfigEntry<float> DvergrMagicalMaterialDiscount;
        public static ConfigEntry<bool> DvergrRefinementEnabled;
        public static ConfigEntry<float> DvergrRefinedEitrBonusChance;
        public static ConfigEntry<int> DvergrRefinedEitrBonusAmount;
        public static ConfigEntry<bool> DvergrTradeNetworkEnabled;
        public static ConfigEntry<float> DvergrBossCreditRange;
        public static ConfigEntry<float> DvergrTradeBaseDiscount;
        public static ConfigEntry<float> DvergrTradeMaximumDiscount;

        public static ConfigEntry<bool> GoblinGoldInstinctEnabled;
        public static ConfigEntry<float> GoblinGoldScanRadius;
        public static ConfigEntry<float> GoblinGoldScanInterval;
        public static ConfigEntry<float> GoblinGoldMessageCooldown;
        /// <summary>
        /// Valuable prefabs and treasure container tokens are free-text string entries. Any list
        /// format inside them is set by their reader.
        /// </summary>
        public static ConfigEntry<string> GoblinValuablePrefabs;
        public static ConfigEntry<string> GoblinTreasureContainerTokens;
        public static ConfigEntry<bool> GoblinRaiderEnabled;
        public static ConfigEntry<float> GoblinRaiderCoinChance;
        public static ConfigEntry<float> GoblinRaiderKillCreditSeconds;
        /// <summary>
        /// The small-health ceiling and the elite-health floor are separate floats. Nothing here
        /// keeps the small limit below the elite one, so a health value can fall into both bands,
        /// into neither, or into the normal band between them.
        /// </summary>
        public static ConfigEntry<float> GoblinRaiderSmallMaxHealth;
        public static ConfigEntry<float> GoblinRaiderEliteMinHealth;
        /// <summary>
        /// Three Min/Max int pairs follow, for the small, normal and elite coin bands. Each pair is
        /// independent, and none is ordered by its declaration.
        /// </summary>
        public static ConfigEntry<int> GoblinRaiderSmallCoinMin;
        public static ConfigEntry<int> GoblinRaiderSmallCoinMax;
        public static ConfigEntry<int> GoblinRaiderNormalCoinMin;
        public static ConfigEntry<int> GoblinRaiderNormalCoinMax;
        public static ConfigEntry<int> GoblinRaiderEliteCoinMin;
        public static ConfigEntry<int> GoblinRaiderEliteCoinMax;
        /// <summary>
        /// Each of the chance, bonus and base-chance groups for Goblin raider, quick hands and
        /// pickpocket pairs a per-boss float with a maximum float. The two are declared separately,
        /// with no relation enforced between them.
        /// </summary>
        public static ConfigEntry<float> GoblinRaiderCoinChancePerBoss;
        public static ConfigEntry<float> GoblinRaiderMaximumCoinChance;
        public static ConfigEntry<bool> GoblinQuickHandsEnabled;
        public static ConfigEntry<float> GoblinQuickHandsCoinBonus;
        /// <summary>
        /// QuickHandsMaximumBonus is an int while QuickHandsMaximumCoinBonus is a float. They are
        /// distinct entries with distinct types.
        /// </summary>
        public static ConfigEntry<int> GoblinQuickHandsMaximumBonus;
        public static ConfigEntry<float> GoblinQuickHandsCoinBonusPerBoss;
        public static ConfigEntry<float> GoblinQuickHandsMaximumCoinBonus;
        public static ConfigEntry<bool> GoblinPickpocketEnabled;
        public static ConfigEntry<float> GoblinPickpocketRange;
        public static ConfigEntry<float> GoblinPickpocketCooldown;
        public static ConfigEntry<float> GoblinPickpocketBaseChance;
        public static ConfigEntry<float> GoblinPickpocketSneakBonus;
        public static ConfigEntry<float> GoblinPickpocketBaseChancePerBoss;
        public static ConfigEntry<float> GoblinPickpocketMaximumBaseChance;
        public static ConfigEntry<bool> GoblinPickpocketRequireUnalerted;
        /// <summary>
        /// The item-amount cap and the fallback coin Min/Max pair are all ints. The fallback pair
        /// has no ordering enforced, just like the other Min/Max pairs.
        /// </summary>
        public static ConfigEntry<int> GoblinPickpocketMaximumItemAmount;
        public static ConfigEntry<int> GoblinPickpocketFallbackCoinMin;
        public static ConfigEntry<int> GoblinPickpocketFallbackCoinMax;
        /// <summary>
        /// The excluded creature tokens entry is a free-text string. Its reader decides how the
        /// text is split and matched.
        /// </summary>
        public static ConfigEntry<string> GoblinPickpocketExcludedCreatureTokens;

        public static ConfigEntry<bool> DrowPoisonEnabled;
        public static ConfigEntry<KeyboardShortcut> DrowPoisonKey;
        public static ConfigEntry<float> DrowBossCreditRange;
        /// <summary>
        /// DrowUseWorldBossProgress and MuspelheimUseWorldBossProgress are separate bools. Each
        /// group switches on its own.
        /// </summary>
        public static ConfigEntry<bool> DrowUseWorldBossProgress;
        public static ConfigEntry<float> DrowCoatingLifetime;
        public static ConfigEntry<float> DrowBaseCooldown;
        public static ConfigEntry<float> DrowImprovedCooldown;
        public static ConfigEntry<float> DrowMasterCooldown;
        /// <summary>
        /// The four poison damage floats (weak, standard, concentrated, matriarch) are independent
        /// entries. Their order of declaration sets no ranking between their values.
        /// </summary>
        public static ConfigEntry<float> DrowWeakPoisonDamage;
        public static ConfigEntry<float> DrowStandardPoisonDamage;
        public static ConfigEntry<float> DrowConcentratedPoisonDamage;
        public static ConfigEntry<float> DrowMatriarchPoisonDamage;
        public static ConfigEntry<float> DrowVialPreservationChance;
        public static ConfigEntry<float> DrowKnifePoisonBonus;
        public static ConfigEntry<float> DrowFaderKnifePoisonBonus;
        public static ConfigEntry<float> DrowPrecisePoisonBonus;
        public static ConfigEntry<float> DrowPreciseArmorPenetration;
        public static ConfigEntry<float> DrowFaderArmorPenetration;
        public static ConfigEntry<float> DrowFaderKnifeArmorPenetration;

        /// <summary>
        /// The Werewolf transform key, duration and cooldown are declared here, apart from the
        /// Werewolf group above. Declaration order in a class has no effect on behaviour, so they
        /// work the same as if they sat with that group.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> WerewolfTransformKey;
        public static ConfigEntry<float> WerewolfTransformDuration;
        public static ConfigEntry<float> WerewolfTransformCooldown;

        public static ConfigEntry<bool> UlfbjornFormsEnabled;
        /// <summary>
        /// The Bear and Ulv forms have separate KeyboardShortcut entries. Nothing here stops both
        /// from being set to the same key combination.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> UlfbjornBearKey;
        public static ConfigEntry<KeyboardShortcut> UlfbjornUlvKey;
        public static ConfigEntry<float> UlfbjornFormDuration;
        public static ConfigEntry<float> UlfbjornFormCooldown;
        public static ConfigEntry<float> UlfbjornTransformRevealDelay;
        /// <summary>
        /// Each form has its own visual scale and Y-offset pair. The Bear values and the Ulv values
        /// never share an entry.
        /// </summary>
        public static ConfigEntry<float> UlfbjornBearVisualScale;
        public static ConfigEntry<float> UlfbjornBearVisualYOffset;
        public static ConfigEntry<float> UlfbjornUlvVisualScale;
        public static ConfigEntry<float> UlfbjornUlvVisualYOffset;
        /// <summary>
        /// The Bear attack entries and the Ulv attack entries below them list damage, radius, push
        /// force and stamina per attack kind. Only the Ulv set adds leap attack damage and leap
        /// stamina.
        /// </summary>
        public static ConfigEntry<float> UlfbjornBearAttackDamage;
        public static ConfigEntry<float> UlfbjornBearHeavyAttackDamage;
        public static ConfigEntry<float> UlfbjornBearAttackRadius;
        public static ConfigEntry<float> UlfbjornBearPushForce;
        public static ConfigEntry<float> UlfbjornBearAttackStamina;
        public static ConfigEntry<float> UlfbjornBearHeavyAttackStamina;
        public static ConfigEntry<float> UlfbjornUlvAttackDamage;
        public static ConfigEntry<float> UlfbjornUlvHeavyAttackDamage;
        public static ConfigEntry<float> UlfbjornUlvLeapAttackDamage;
        public static ConfigEntry<float> UlfbjornUlvAttackRadius;
        public static ConfigEntry<float> UlfbjornUlvPushForce;
        public static ConfigEntry<float> UlfbjornUlvAttackStamina;
        public static ConfigEntry<float> UlfbjornUlvHeavyAttackStamina;
        public static ConfigEntry<float> UlfbjornUlvLeapAttackStamina;

        /// <summary>
        /// The stomp player-damage multiplier comes before TaurenStompEnabled in declaration order.
        /// That order does not tie its effect to the enable switch.
        /// </summary>
        public static ConfigEntry<float> TaurenStompPlayerDamageMultiplier;
        public static ConfigEntry<bool> TaurenStompEnabled;
        public static ConfigEntry<KeyboardShortcut> TaurenStompKey;
        public static ConfigEntry<float> TaurenStompCooldown;
        public static ConfigEntry<float> TaurenStompHitDelay;
        public static ConfigEntry<float> TaurenStompRadius;
        public static ConfigEntry<float> TaurenStompKnockback;
        public static ConfigEntry<float> TaurenStompStaggerMultiplier;
        public static ConfigEntry<float> TaurenStompAnimationSpeed;
        public static ConfigEntry<bool> TaurenStunEnabled;
        /// <summary>
        /// The stun switches for players and bosses are separate bools. The two PvP caps below them
        /// are floats read independently.
        /// </summary>
        public static ConfigEntry<bool> TaurenStunAffectsPlayers;
        public static ConfigEntry<bool> TaurenStunAffectsBosses;
        public static ConfigEntry<float> TaurenPvpStunChanceCap;
        public static ConfigEntry<float> TaurenPvpStunDurationCap;

        public static ConfigEntry<bool> JotunBoulderEnabled;
        public static ConfigEntry<KeyboardShortcut> JotunBoulderKey;
        public static ConfigEntry<float> JotunBoulderBossCreditRange;
        /// <summary>
        /// The three stone costs (base, Fader, improved) are ints. As with the other ints, the
        /// field type allows zero or negative values.
        /// </summary>
        public static ConfigEntry<int> JotunBoulderBaseStoneCost;
        public static ConfigEntry<int> JotunBoulderFaderStoneCost;
        public static ConfigEntry<int> JotunBoulderImprovedStoneCost;
        public static ConfigEntry<float> JotunBoulderStaminaCost;
        public static ConfigEntry<float> JotunBoulderBaseCooldown;
        public static ConfigEntry<float> JotunBoulderFaderCooldown;
        public static ConfigEntry<float> JotunBoulderDirectDamage;
        public static ConfigEntry<float> JotunBoulderAreaDamageMultiplier;
        public static ConfigEntry<float> JotunBoulderBaseStructureDamage;
        /// <summary>
        /// The structure damage floats (base, Moder, Fader) are three independent entries.
        /// </summary>
        public static ConfigEntry<float> JotunBoulderModerStructureDamage;
        public static ConfigEntry<float> JotunBoulderFaderStructureDamage;
        public static ConfigEntry<float> JotunBoulderImpactRadius;
        public static ConfigEntry<float> JotunBoulderProjectileSpeed;
        public static ConfigEntry<float> JotunBoulderKnockback;
        public static ConfigEntry<float> JotunBoulderStagger;
        public static ConfigEntry<float> JotunBoulderFaderRadiusBonus;
        public static ConfigEntry<float> JotunBoulderFaderDamageMultiplier;
        public static ConfigEntry<float> JotunBoulderFaderKnockback;
        public static ConfigEntry<float> JotunBoulderFaderStagger;

        public static ConfigEntry<bool> MuspelheimLivingFireEnabled;
        /// <summary>
        /// Auto-immolation and coal consumption each have their own KeyboardShortcut entry.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> MuspelheimAutoImmolationKey;
        public static ConfigEntry<KeyboardShortcut> MuspelheimConsumeCoalKey;
        public static ConfigEntry<bool> MuspelheimUseWorldBossProgress;
        public static ConfigEntry<float> MuspelheimBossCreditRange;
        public static ConfigEntry<float> MuspelheimPostImmolationExhaustionDuration;
        public static ConfigEntry<float> MuspelheimAutoImmolationCooldownBase;
        public static ConfigEntry<float> MuspelheimAutoImmolationCooldownReductionPerBoss;
        public static ConfigEntry<float> MuspelheimAutoImmolationFireDamageBase;
        public static ConfigEntry<float> MuspelheimAutoImmolationBluntDamageBase;
        public static ConfigEntry<float> MuspelheimAutoImmolationRadiusBase;
        public static ConfigEntry<float> MuspelheimAutoImmolationRadiusPerBoss;
        public static ConfigEntry<float> MuspelheimAutoImmolationPushBase;
        public static ConfigEntry<float> MuspelheimAutoImmolationPushPerBoss;
        public static ConfigEntry<float> MuspelheimAutoImmolationStaggerBase;
        public static ConfigEntry<float> MuspelheimAutoImmolationStaggerPerBoss;
        /// <summary>
        /// The self health cost by boss tier is stored as one free-text string, not as separate
        /// numeric entries. Its reader must parse the text and handle entries that are missing or
        /// malformed.
        /// </summary>
        public static ConfigEntry<string> MuspelheimSelfHealthCostByBossTier;
        public static ConfigEntry<bool> MuspelheimLivingFurnaceEnabled;
        public static ConfigEntry<float> MuspelheimLivingFurnaceRadius;
        /// <summary>
        /// The Living Furnace bonus is split into four floats: a base bonus and three boss-named
        /// bonuses. Each can be set independently.
        /// </summary>
        public static ConfigEntry<float> MuspelheimLivingFurnaceBaseBonus;
        public static ConfigEntry<float> MuspelheimLivingFurnaceElderBonus;
        public static ConfigEntry<float> MuspelheimLivingFurnaceYagluthBonus;
        public static ConfigEntry<float> MuspelheimLivingFurnaceFaderBonus;
        public static ConfigEntry<float> MuspelheimLivingFurnaceScanInterval;
        public static ConfigEntry<bool> MuspelheimVitalSparkEnabled;
        public static ConfigEntry<float> MuspelheimVitalSparkHealthPercent;
        public static ConfigEntry<float> MuspelheimVitalSparkMinHealthCost;
        public static ConfigEntry<float> MuspelheimVitalSparkMaxHealthCost;
        public static ConfigEntry<bool> MuspelheimCoalBuffEnabled;
        /// <summary>
        /// Max stacks is an int. A value of zero or below is allowed by the type, so stack logic
        /// reading it must decide what such a value means.
        /// </summary>
        public static ConfigEntry<int> MuspelheimCoalMaxStacks;
        public static ConfigEntry<float> MuspelheimCoalBuffDuration;
        public static ConfigEntry<float> MuspelheimCoalFireBonusPerStack;
        public static ConfigEntry<float> MuspelheimCoalFaderFireBonusPerStack;
        public static ConfigEntry<bool> MuspelheimAbilityHudEnabled;

        public static ConfigEntry<bool> NiflbornPermafrostEnabled;
        /// <summary>
        /// The Heart and Breath abilities each get their own KeyboardShortcut entry.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> NiflbornHeartKey;
        public static ConfigEntry<KeyboardShortcut> NiflbornBreathKey;
        /// <summary>
        /// There are five separate frost-per-second floats, each named after a condition. Each is
        /// an independent value.
        /// </summary>
        public static ConfigEntry<float> NiflbornNightFrostPerSecond;
        public static ConfigEntry<float> NiflbornMountainFrostPerSecond;
        public static ConfigEntry<float> NiflbornWetFrostPerSecond;
        public static ConfigEntry<float> NiflbornColdFrostPerSecond;
        public static ConfigEntry<float> NiflbornFreezingFrostPerSecond;
        public static ConfigEntry<float> NiflbornHeartCost;
        public static ConfigEntry<float> NiflbornHeartCooldown;
        public static ConfigEntry<float> NiflbornHeartFrostDamage;
        public static ConfigEntry<float> NiflbornHeartRadius;
        public static ConfigEntry<float> NiflbornShieldDuration;
        /// <summary>
        /// The shield duration and shield health groups each pair a base float with a per-boss
        /// float. Neither pair has a cap declared in this group.
        /// </summary>
        public static ConfigEntry<float> NiflbornShieldDurationPerBoss;
        public static ConfigEntry<float> NiflbornShieldBaseHealth;
        public static ConfigEntry<float> NiflbornShieldHealthPerBoss;
        public static ConfigEntry<float> NiflbornShieldDamageReduction;
        public static ConfigEntry<float> NiflbornShieldMovementPenalty;
        public static ConfigEntry<float> NiflbornBreathCostPerSecond;
        public static ConfigEntry<float> NiflbornBreathDamagePerPulse;
        public static ConfigEntry<float> NiflbornBreathPulseInterval;
        public static ConfigEntry<float> NiflbornBreathRange;
        public static ConfigEntry<bool> NiflbornAbilityAnimationsEnabled;
        public static ConfigEntry<float> NiflbornShieldAnimationSpeed;
        public static ConfigEntry<float> NiflbornBreathAnimationSpeed;
        public static ConfigEntry<bool> NiflbornAbilityHudEnabled;

        public static ConfigEntry<bool> OrcovilFelEnabled;
        /// <summary>
        /// The Fel heal key and the Fel eruption key are separate KeyboardShortcut entries.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> OrcovilFelHealKey;
        public static ConfigEntry<KeyboardShortcut> OrcovilFelEruptionKey;
        public static ConfigEntry<float> OrcovilFelBossCreditRange;
        public static ConfigEntry<float> OrcovilFelMaximumEnergy;
        public static ConfigEntry<float> OrcovilFelMinimumVictimHealth;
        public static ConfigEntry<float> OrcovilFelKillEnergyBase;
        public static ConfigEntry<float> OrcovilFelNormalKillHealthPerPoint;
        public static ConfigEntry<float> OrcovilFelBossKillEnergy;
        public static ConfigEntry<float> OrcovilFelLifeStealEnergy;
        /// <summary>
        /// Two life-steal energy floats sit beside the throttle float: one plain and one after
        /// Bonemass. Choosing between them is left to the reader of these entries.
        /// </summary>
        public static ConfigEntry<float> OrcovilFelLifeStealEnergyAfterBonemass;
        public static ConfigEntry<float> OrcovilFelLifeStealThrottle;
        public static ConfigEntry<float> OrcovilFelHealCost;
        public static ConfigEntry<float> OrcovilFelHealMissingHealthBase;
        public static ConfigEntry<float> OrcovilFelHealMissingHealthPerBoss;
        public static ConfigEntry<float> OrcovilFelHealCapBase;
        public static ConfigEntry<float> OrcovilFelHealCapPerBoss;
        public static ConfigEntry<float> OrcovilFelHealCooldownBase;
        public static ConfigEntry<float> OrcovilFelHealCooldownReductionPerBoss;
        public static ConfigEntry<float> OrcovilFelEruptionCost;
        public static ConfigEntry<float> OrcovilFelEruptionCooldownBase;
        public static ConfigEntry<float> OrcovilFelEruptionCooldownReductionPerBoss;
        public static ConfigEntry<float> OrcovilFelEruptionFireDamageBase;
        public static ConfigEntry<float> OrcovilFelEruptionSpiritDamageBase;
        public static ConfigEntry<float> OrcovilFelEruptionBurnDamageBase;
        public static ConfigEntry<float> OrcovilFelEruptionRangeBase;
        public static ConfigEntry<float> OrcovilFelEruptionRangePerBoss;
        public static ConfigEntry<float> OrcovilFelEruptionPushBase;
        public static ConfigEntry<float> OrcovilFelEruptionPushPerBoss;
        /// <summary>
        /// The overload group declares a damage bonus, two grace periods, a life drain with its
        /// interval, and collapse energy. These six floats are read independently.
        /// </summary>
        public static ConfigEntry<float> OrcovilFelOverloadDamageBonus;
        public static ConfigEntry<float> OrcovilFelOverloadGrace;
        public static ConfigEntry<float> OrcovilFelOverloadQueenGrace;
        public static ConfigEntry<float> OrcovilFelOverloadLifeDrain;
        public static ConfigEntry<float> OrcovilFelOverloadLifeDrainInterval;
        public static ConfigEntry<float> OrcovilFelOverloadCollapseEnergy;
        public static ConfigEntry<bool> OrcovilFelHudEnabled;
        public static ConfigEntry<float> OrcovilFelHudScale;
        public static ConfigEntry<float> OrcovilFelVisualScale;
        public static ConfigEntry<float> OrcovilFelEruptionVisualDuration;

        // Orc Fury
        public static ConfigEntry<bool> OrcFuryEnabled;
        /// <summary>
        /// Orc Fury's War key and Demolisher key are separate KeyboardShortcut entries, with a HUD
        /// switch and scale next to them.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> OrcFuryWarKey;
        public static ConfigEntry<KeyboardShortcut> OrcFuryDemolisherKey;
        public static ConfigEntry<bool> OrcFuryHudEnabled;
        public static ConfigEntry<float> OrcFuryHudScale;

        public static ConfigEntry<float> OrcFuryMaximum;
        public static ConfigEntry<float> OrcFuryWarMinimumFury;
        public static ConfigEntry<float> OrcFuryPerMeleeHit;
        public static ConfigEntry<float> OrcFuryPerBlock;
        public static ConfigEntry<float> OrcFuryPerParry;
        public static ConfigEntry<float> OrcFuryPerKill;
        /// <summary>
        /// The incoming-fury group has a per-damage float plus its own minimum and maximum floats.
        /// The minimum and maximum are not ordered by their declarations.
        /// </summary>
        public static ConfigEntry<float> OrcFuryIncomingFuryPerDamage;
        public static ConfigEntry<float> OrcFuryIncomingFuryMinimum;
        public static ConfigEntry<float> OrcFuryIncomingFuryMaximum;
        public static ConfigEntry<float> OrcFuryGainThrottle;

        /// <summary>
        /// The health-band multipliers declare two thresholds and three multipliers: healthy, mid
        /// and low. The thresholds are separate floats, so nothing here keeps the low threshold
        /// below the mid one.
        /// </summary>
        public static ConfigEntry<float> OrcFuryHealthyMultiplier;
        public static ConfigEntry<float> OrcFuryMidHealthThreshold;
        public static ConfigEntry<float> OrcFuryMidHealthMultiplier;
        public static ConfigEntry<float> OrcFuryLowHealthThreshold;
        public static ConfigEntry<float> OrcFuryLowHealthMultiplier;
        public static ConfigEntry<float> OrcFuryEikthyrGenerationMultiplier;

        public static ConfigEntry<float> OrcFuryDecayDelay;
        public static ConfigEntry<float> OrcFuryDecayPerSecond;
        public static ConfigEntry<float> OrcFuryModerDecayGrace;

        // Ferocity
        public static ConfigEntry<bool> OrcFuryFerocityEnabled;

        // Orc Warcry Taunt
        public static ConfigEntry<bool> OrcWarcryTauntEnabled;
        public static ConfigEntry<float> OrcWarcryTauntRadius;
        public static ConfigEntry<float> OrcWarcryTauntSeconds;
        public static ConfigEntry<float> OrcWarcryTauntBossMultiplier;
        /// <summary>
        /// These four OrcFuryFerocity floats sit under the taunt heading, but by name they belong
        /// with OrcFuryFerocityEnabled above. Declaration order has no effect on behaviour.
        /// </summary>
        public static ConfigEntry<float> OrcFuryFerocityFury;
        public static ConfigEntry<float> OrcFuryFerocityCooldown;
        public static ConfigEntry<float> OrcFuryFerocityCooldownPerBoss;
        public static ConfigEntry<float> OrcFuryFerocityMinimumCooldown;

        // Orc War Use
        public static ConfigEntry<float> OrcFuryWarDurationBase;
        /// <summary>
        /// War duration, damage, stamina and speed each come in tiered floats named Frenzy, Major
        /// and Waaagh. Duration, damage and stamina also have a Base entry, and damage adds a Fader
        /// entry, while speed has no Base entry.
        /// </summary>
        public static ConfigEntry<float> OrcFuryWarDurationFrenzy;
        public static ConfigEntry<float> OrcFuryWarDurationMajor;
        public static ConfigEntry<float> OrcFuryWarDurationWaaagh;
        public static ConfigEntry<float> OrcFuryModerDurationBonus;

        public static ConfigEntry<float> OrcFuryWarDamageBase;
        public static ConfigEntry<float> OrcFuryWarDamageFrenzy;
        public static ConfigEntry<float> OrcFuryWarDamageMajor;
        public static ConfigEntry<float> OrcFuryWarDamageWaaagh;
        public static ConfigEntry<float> OrcFuryWarDamageFader;

        public static ConfigEntry<float> OrcFuryWarStaminaBase;
        public static ConfigEntry<float> OrcFuryWarStaminaFrenzy;
        public static ConfigEntry<float> OrcFuryWarStaminaMajor;
        public static ConfigEntry<float> OrcFuryWarStaminaWaaagh;

        public static ConfigEntry<float> OrcFuryWarSpeedFrenzy;
        public static ConfigEntry<float> OrcFuryWarSpeedMajor;
        public static ConfigEntry<float> OrcFuryWarSpeedWaaagh;

        // Post-war Fatigue
        public static ConfigEntry<float> OrcFuryFatigueDurationBase;
        /// <summary>
        /// The fatigue duration and fatigue speed floats mirror the War tiers by name. Each tier
        /// has its own entries.
        /// </summary>
        public static ConfigEntry<float> OrcFuryFatigueDurationFrenzy;
        public static ConfigEntry<float> OrcFuryFatigueDurationMajor;
        public static ConfigEntry<float> OrcFuryFatigueDurationWaaagh;
        public static ConfigEntry<float> OrcFuryYagluthFatigueReduction;

        public static ConfigEntry<float> OrcFuryFatigueSpeedBase;
        public static ConfigEntry<float> OrcFuryFatigueSpeedFrenzy;
        public static ConfigEntry<float> OrcFuryFatigueSpeedMajor;
        public static ConfigEntry<float> OrcFuryFatigueSpeedWaaagh;
        public static ConfigEntry<float> OrcFuryFatigueDamageTaken;
        public static ConfigEntry<float> OrcFuryFatigueStaminaRegenPenalty;

        // Orc Demolisher Use
        public static ConfigEntry<float> OrcFuryDemolisherCost;
        /// <summary>
        /// The Demolisher bonuses come as a general set and an Elder set for stagger and knockback.
        /// The general set also has damage, a timeout and a Queen cost reduction.
        /// </summary>
        public static ConfigEntry<float> OrcFuryDemolisherDamageBonus;
        public static ConfigEntry<float> OrcFuryDemolisherStaggerBonus;
        public static ConfigEntry<float> OrcFuryDemolisherKnockbackBonus;
        public static ConfigEntry<float> OrcFuryElderDemolisherStaggerBonus;
        public static ConfigEntry<float> OrcFuryElderDemolisherKnockbackBonus;
        public static ConfigEntry<float> OrcFuryDemolisherTimeout;
        public static ConfigEntry<float> OrcFuryQueenCostReduction;

        // Fury Waves
        public static ConfigEntry<float> OrcFuryBonemassWaveRadius;
        /// <summary>
        /// The Bonemass and Fader fury waves each have their own radius and bonus-ratio floats.
        /// </summary>
        public static ConfigEntry<float> OrcFuryBonemassWaveBonusRatio;
        public static ConfigEntry<float> OrcFuryFaderWaveRadius;
        public static ConfigEntry<float> OrcFuryFaderWaveBonusRatio;

        /// <summary>
        /// These fields are of type LNE_RaceBalanceConfig rather than ConfigEntry. There is one
        /// field per name listed.
        /// </summary>
        public static LNE_RaceBalanceConfig Human;
        public static LNE_RaceBalanceConfig Dwarf;
        public static LNE_RaceBalanceConfig Tauren;
        /// <summary>
        /// This is a single ConfigEntry&lt;float&gt; declared among the LNE_RaceBalanceConfig
        /// fields. It is read through Value like the other entries, not through
        /// LNE_RaceBalanceConfig.
        /// </summary>
        public static ConfigEntry<float> NaturalTrollMovementSpeedModifier;
        public static LNE_RaceBalanceConfig Tiefling;
        public static LNE_RaceBalanceConfig Draenei;
        public static LNE_RaceBalanceConfig Goblin;
        public static LNE_RaceBalanceConfig Orcovil;
        public static LNE_RaceBalanceConfig GreenOrc;
        public static LNE_RaceBalanceConfig BlackOrc;
        public static LNE_RaceBalanceConfig Troll;
        public static LNE_RaceBalanceConfig Undead;
        public static LNE_RaceBalanceConfig Draugr;
        public static LNE_RaceBalanceConfig Myrmidon;
        public static LNE_RaceBalanceConfig Muspelheim;
        public static LNE_RaceBalanceConfig Niflborn;
        public static LNE_RaceBalanceConfig Jotun;
        public static LNE_RaceBalanceConfig HighElf;
        public static LNE_RaceBalanceConfig DarkForestElf;
        public static LNE_RaceBalanceConfig Drow;
        public static LNE_RaceBalanceConfig Eternal;
        public static LNE_RaceBalanceConfig Werewolf;
        /// <summary>
        /// WerewolfForm, UlfbjornBearForm and UlfbjornUlvForm are separate LNE_RaceBalanceConfig
        /// fields from Werewolf and Ulfbjorn. Each form keeps its own value.
        /// </summary>
        public static LNE_RaceBalanceConfig WerewolfForm;
        public static LNE_RaceBalanceConfig Ulfbjorn;
        public static LNE_RaceBalanceConfig UlfbjornBearForm;
        public static LNE_RaceBalanceConfig UlfbjornUlvForm;
        public static LNE_RaceBalanceConfig Dvergr;

        /// <summary>
        /// The last two fields are bool switches outside any one feature group: the admin override
        /// for disabled races and the debug-log switch.
        /// </summary>
        public static ConfigEntry<bool> AdminCanForceDisabledRaces;
        public static ConfigEntry<bool> EnableDebugLogs;
    }
}
