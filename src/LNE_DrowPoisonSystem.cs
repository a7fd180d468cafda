/*
 * Adds a Drow-only weapon poison ability in three parts: craftable poison vials registered from an
 * asset bundle, a shortcut that coats the held weapon, and a follow-up poison hit dealt when that
 * weapon next lands a valid strike. Harmony patches on Player.Update do the per-frame work: the
 * HUD, throttled recipe gating, the expiry sweep and the shortcut. A prefix/postfix pair on
 * Character.Damage consumes the coating and delivers the stored dose as a second hit. Coating
 * state is stored as strings in the weapon's m_customData with a wall-clock expiry. The cooldown
 * lives in static Time.time fields that are reset on spawn and death. Boss credit, read from
 * personal keys, a private key list or world keys, sets a tier that unlocks recipes, bows, vial
 * preservation, precise strikes and shorter cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using UnityEngine;
using UnityEngine.UI;
namespace ObleTo
{
    internal static class LNE_DrowPoisonSystem
    {
        internal const string Version = "1.1-DROW-ASSETBUNDLE-POISON-ITEMS";

        /// <summary>
        /// One boss step of the progression. Tier is the bit passed to LNE_RaceProgression.MaskBit.
        /// LneKey is the personal key written to the player's m_customData on credit. VentureKey is
        /// looked up in the VV_PrivateKeys list and as a world global key. PrefabAliases are the
        /// cleaned object names that FindBoss matches.
        /// </summary>
        private sealed class BossProgressDef
        {
            internal readonly int Tier;
            internal readonly string DisplayName;
            internal readonly string LneKey;
            internal readonly string VentureKey;
            internal readonly string[] PrefabAliases;

            internal BossProgressDef(int tier, string displayName, string lneKey, string ventureKey, string[] prefabAliases)
            {
                Tier = tier;
                DisplayName = displayName;
                LneKey = lneKey;
                VentureKey = ventureKey;
                // A null alias list becomes an empty array, so FindBoss can loop over it without a
                // null check.
                PrefabAliases = prefabAliases ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Static data for one poison grade. Tier identifies it in saved coating data and config
        /// lookups, and Damage is the fallback base dose. RequiredBossTier is the boss tier a
        /// player needs before the recipe is enabled or the poison can be picked for coating.
        /// </summary>
        private sealed class PoisonDefinition
        {
            internal readonly int Tier;
            internal readonly string Prefab;
            internal readonly float Damage;
            internal readonly int RequiredBossTier;

            internal PoisonDefinition(int tier, string prefab, float damage, int requiredBossTier)
            {
                Tier = tier;
                Prefab = prefab;
                Damage = damage;
                RequiredBossTier = requiredBossTier;
            }
        }

        /// <summary>
        /// Pairs a Recipe found in ObjectDB with its poison, so availability can be toggled without
        /// searching the whole recipe list on every refresh.
        /// </summary>
        private sealed class PoisonRecipeBinding
        {
            internal Recipe Recipe;
            internal PoisonDefinition Poison;
        }

        /// <summary>
        /// Asset bundle name and folder passed to ItemManager.Item when the poison prefabs are
        /// loaded.
        /// </summary>
        private const string DrowAssetBundleName = "obleto";
        private const string DrowAssetFolder = "assets";
        /// <summary>
        /// Names accepted by IsDrowAlias; the status effect name is also hashed with
        /// GetStableHashCode for the first check in IsDrow.
        /// </summary>
        private const string RaceStatusEffect = "SE_RaceDrow";
        private const string DrowPotionAlias = "LNE_potionelfdark";
        private const string DrowRaceAlias = "LNE_Drow";
        private const string WeakPoisonPrefab = "LNE_DrowPoisonWeak";
        private const string StandardPoisonPrefab = "LNE_DrowPoison";
        private const string ConcentratedPoisonPrefab = "LNE_DrowPoisonConcentrated";
        private const string MatriarchPoisonPrefab = "LNE_DrowPoisonMatriarch";
        private const string WeakPoisonIcon = "LNE_DrowPoisonWeakIcon.png";
        private const string StandardPoisonIcon = "LNE_DrowPoisonIcon.png";
        private const string ConcentratedPoisonIcon = "LNE_DrowPoisonConcentratedIcon.png";
        private const string MatriarchPoisonIcon = "LNE_DrowPoisonMatriarchIcon.png";
        /// <summary>
        /// Keys written into a weapon's m_customData by ApplyCoating and removed together by
        /// ClearCoating. All values are strings, and damage and expiry use invariant-culture
        /// formatting so they parse back identically under any locale.
        /// </summary>
        private const string CoatedKey = "LNE_DrowPoisonReady";
        private const string CoatingTierKey = "LNE_DrowPoisonTier";
        private const string CoatingPrefabKey = "LNE_DrowPoisonPrefab";
        private const string CoatingDamageKey = "LNE_DrowPoisonDamage";
        private const string CoatingExpiresKey = "LNE_DrowPoisonExpires";
        /// <summary>
        /// Expiry values below this count as no coating, which covers the 0.0 left behind by a
        /// missing or unparseable expiry string.
        /// </summary>
        private const double MinimumUnixTimestamp = 1000000000.0;
        /// <summary>
        /// Seconds between throttled recipe refreshes and between expired-coating sweeps in the
        /// Update patch.
        /// </summary>
        private const float RecipeRefreshInterval = 1f;
        private const float CoatingCleanupInterval = 1f;

        /// <summary>
        /// Snapshot built in the Damage prefix and handed to the postfix through Harmony's __state.
        /// The secondary hit therefore uses the point, direction, skill and dose computed before
        /// the original damage ran.
        /// </summary>
        private sealed class PendingPoisonHit
        {
            internal Player Attacker;
            internal ItemDrop.ItemData Weapon;
            internal Character Target;
            internal Skills.SkillType Skill;
            internal Vector3 Point;
            internal Vector3 Direction;
            internal float DesiredPoison;
            internal bool Precise;
            internal float PreciseArmorPenetration;
        }

        /// <summary>
        /// Set only while ApplySecondaryPoisonHit calls Character.Damage, so the Damage prefix
        /// recognises its own poison hit and returns early instead of treating it as a new strike.
        /// ThreadStatic keeps the flag separate per thread.
        /// </summary>
        [ThreadStatic] private static bool _applyingPoisonSecondaryHit;

        /// <summary>
        /// Guards RegisterPoisonItems against running twice; it is reset to false when registration
        /// throws, so a later call can retry.
        /// </summary>
        private static bool _poisonItemsRegistered;
        /// <summary>
        /// _cooldownUntil is the Time.time at which coating becomes usable again.
        /// _activeCooldownDuration is the full length of the running cooldown, which the HUD needs
        /// to compute the radial fill. Both live only in this process and are zeroed on spawn and
        /// on the local player's death.
        /// </summary>
        private static float _cooldownUntil;
        private static float _activeCooldownDuration;
        /// <summary>
        /// Next Time.time at which the Update patch may refresh recipes or sweep expired coatings.
        /// </summary>
        private static float _nextRecipeRefresh;
        private static float _nextCleanup;
        /// <summary>
        /// Inputs of the last recipe toggle. RefreshPoisonRecipeAvailability skips rewriting
        /// m_enabled when these match and nothing forced a refresh. The tier starts at -1 so the
        /// first comparison never matches.
        /// </summary>
        private static bool _lastRecipesEnabled;
        private static bool _lastRecipesDrow;
        private static int _lastRecipesTier = -1;
        /// <summary>
        /// Identity and recipe count of the ObjectDB that CachedPoisonRecipes was built from; the
        /// initial count of -1 forces the first rebuild.
        /// </summary>
        private static ObjectDB _cachedRecipeDb;
        private static int _cachedRecipeCount = -1;
        /// <summary>
        /// HUD widgets created once by EnsureAbilityHud under Hud.instance and updated every frame
        /// by UpdateAbilityHud.
        /// </summary>
        private static GameObject _abilityHudRoot;
        private static Image _abilityHudIcon;
        private static Image _abilityHudCooldownOverlay;
        private static Text _abilityHudCooldownText;
        private static Text _abilityHudKeyText;
        /// <summary>
        /// Prefab names that RegisterPoisonItem finished registering, compared without regard to
        /// case.
        /// </summary>
        private static readonly HashSet<string> RegisteredPoisonPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reflected parameterless GetCurrentWeapon, looked up on Humanoid first and on Player
        /// otherwise. If neither lookup finds it, the field stays null and GetCurrentWeapon returns
        /// null for every player.
        /// </summary>
        private static readonly MethodInfo GetCurrentWeaponMethod =
            AccessTools.Method(typeof(Humanoid), "GetCurrentWeapon", Type.EmptyTypes) ??
            AccessTools.Method(typeof(Player), "GetCurrentWeapon", Type.EmptyTypes);

        /// <summary>
        /// Ordered from tier 1 to 8. GetBossTier sets one mask bit per boss the player has credit
        /// for and lets LNE_RaceProgression.TierFromMask turn the mask into a tier. Example: a
        /// corpse named gd_king(Clone) matches the tier-2 entry through the alias gd_king.
        /// </summary>
        private static readonly BossProgressDef[] Bosses = new BossProgressDef[]
        {
            new BossProgressDef(1, "Eikthyr", "LNE_Drow_Eikthyr", "defeated_eikthyr", new[] { "Eikthyr" }),
            new BossProgressDef(2, "Elder", "LNE_Drow_Elder", "defeated_gdking", new[] { "gd_king", "TheElder", "Elder" }),
            new BossProgressDef(3, "Bonemass", "LNE_Drow_Bonemass", "defeated_bonemass", new[] { "Bonemass" }),
            new BossProgressDef(4, "Moder", "LNE_Drow_Moder", "defeated_dragon", new[] { "Dragon", "Moder" }),
            new BossProgressDef(5, "Yagluth", "LNE_Drow_Yagluth", "defeated_goblinking", new[] { "GoblinKing", "Yagluth" }),
            new BossProgressDef(6, "Queen", "LNE_Drow_Queen", "defeated_queen", new[] { "SeekerQueen", "Queen" }),
            new BossProgressDef(7, "Fader", "LNE_Drow_Fader", "defeated_fader", new[] { "Fader" }),
            new BossProgressDef(8, "Deep North", "LNE_Drow_DeepNorth", "defeated_frozenking_p3", new[] { "FrozenKing_p3" })
        };

        /// <summary>
        /// Must stay ordered from weakest to strongest, because FindStrongestAvailablePoison walks
        /// it backwards and takes the first one carried. Example: at boss tier 3, carrying both
        /// weak and concentrated vials, the concentrated one (needs 3) is picked; matriarch needs
        /// tier 8.
        /// </summary>
        private static readonly PoisonDefinition[] Poisons = new PoisonDefinition[]
        {
            new PoisonDefinition(1, "LNE_DrowPoisonWeak", 12f, 0),
            new PoisonDefinition(2, "LNE_DrowPoison", 17f, 2),
            new PoisonDefinition(3, "LNE_DrowPoisonConcentrated", 23f, 3),
            new PoisonDefinition(4, "LNE_DrowPoisonMatriarch", 30f, 8)
        };

        /// <summary>
        /// Recipes in the current ObjectDB matched to poisons; RefreshPoisonRecipeAvailability
        /// rebuilds this list when the database changes.
        /// </summary>
        private static readonly List<PoisonRecipeBinding> CachedPoisonRecipes = new List<PoisonRecipeBinding>();

        private static bool IsSystemEnabled()
        {
            // A missing config entry counts as enabled, so the system stays on until the server
            // config explicitly sets it to false.
            return LNE_RaceServerConfig.DrowPoisonEnabled == null || LNE_RaceServerConfig.DrowPoisonEnabled.Value;
        }

        private static bool CoatingShortcutPressed()
        {
            ConfigEntry<KeyboardShortcut> shortcut = LNE_RaceServerConfig.DrowPoisonKey;
            // Without a configured shortcut the V key is used, which matches the fallback label in
            // GetCoatingShortcutLabel.
            return shortcut != null ? shortcut.Value.IsDown() : Input.GetKeyDown(KeyCode.V);
        }

        private static float ConfigValue(ConfigEntry<float> entry, float fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        /// <summary>
        /// Base dose for a poison before scaling. Each of the four tiers reads its own server
        /// config entry and falls back to the definition's Damage when that entry is null. Unknown
        /// tiers use Damage directly. Example: with no config, the standard poison gives 17.
        /// </summary>
        private static float GetPoisonDamage(PoisonDefinition poison)
        {
            if (poison == null) return 0f;

            switch (poison.Tier)
            {
                case 1: return ConfigValue(LNE_RaceServerConfig.DrowWeakPoisonDamage, poison.Damage);
                case 2: return ConfigValue(LNE_RaceServerConfig.DrowStandardPoisonDamage, poison.Damage);
                case 3: return ConfigValue(LNE_RaceServerConfig.DrowConcentratedPoisonDamage, poison.Damage);
                case 4: return ConfigValue(LNE_RaceServerConfig.DrowMatriarchPoisonDamage, poison.Damage);
                default: return poison.Damage;
            }
        }

        /// <summary>
        /// Scales the base dose through LNE_RaceProgression.AbilityDamage using the player's boss
        /// tier and the weapon's skill. With no weapon or no shared data, the skill defaults to
        /// Knives.
        /// </summary>
        private static float GetScaledPoisonDamage(PoisonDefinition poison, Player player, ItemDrop.ItemData weapon)
        {
            Skills.SkillType skill = weapon?.m_shared != null ? weapon.m_shared.m_skillType : Skills.SkillType.Knives;
            return LNE_RaceProgression.AbilityDamage(
                GetPoisonDamage(poison),
                GetBossTier(player),
                player,
                skill);
        }
        /// <summary>
        /// For display. The index is a position in Poisons (0 for weak to 3 for matriarch), not a
        /// poison tier, and out-of-range indices return 0. A failed weapon lookup falls back to a
        /// null weapon, which scales as Knives.
        /// </summary>
        internal static float GetScaledPoisonDamageForDisplay(Player player, int index)
        {
            if (index < 0 || index >= Poisons.Length)
                return 0f;

            ItemDrop.ItemData weapon = null;

            try
            {
                weapon = player != null
                    ? GetCurrentWeapon(player)
                    : null;
            }
            catch
            {
                weapon = null;
            }

            return GetScaledPoisonDamage(
                Poisons[index],
                player,
                weapon);
        }


        /// <summary>
        /// Linear search by poison tier; returns null for any tier not in Poisons, for example an
        /// unexpected value read from saved data.
        /// </summary>
        private static PoisonDefinition FindPoisonByTier(int tier)
        {
            for (int i = 0; i < Poisons.Length; i++)
            {
                if (Poisons[i].Tier == tier)
                    return Poisons[i];
            }
            return null;
        }

        private static double CurrentUnixTimeSeconds()
        {
            // Wall-clock seconds with millisecond precision. Coating expiry uses this instead of
            // Time.time, so a stored timestamp keeps its meaning after the game restarts.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        }

        private static bool IsCoatingActive(double expiresAt)
        {
            // Active means a plausible timestamp that has not yet passed; the exact expiry moment
            // still counts as active.
            return expiresAt >= MinimumUnixTimestamp && CurrentUnixTimeSeconds() <= expiresAt;
        }

        private static float GetCoatingRemaining(double expiresAt)
        {
            if (expiresAt < MinimumUnixTimestamp)
                return 0f;

            // Remaining seconds, clamped to zero once expired; the tooltip hides its line when
            // this reaches zero.
            return Mathf.Max(0f, (float)(expiresAt - CurrentUnixTimeSeconds()));
        }

        /// <summary>
        /// Registers the four poison materials from the asset bundle with names, descriptions,
        /// crafting station and ingredients. The flag is set before any work and cleared in the
        /// catch. A single failing prefab therefore aborts the remaining ones and leaves the whole
        /// call retryable.
        /// </summary>
        internal static void RegisterPoisonItems()
        {
            if (_poisonItemsRegistered)
                return;

            _poisonItemsRegistered = true;

            try
            {
                // Weak poison uses the workbench at level 1; the other three require the cauldron
                // at levels 2, 3 and 5.
                RegisterPoisonItem(
                    WeakPoisonPrefab,
                    WeakPoisonIcon,
                    "Weak Drow Poison",
                    "Veneno Drow Débil",
                    "A crude Drow toxin prepared from common ingredients. Coat a weapon and the next valid strike delivers poison.",
                    "Una toxina Drow rudimentaria preparada con ingredientes comunes. Impregna un arma y el siguiente golpe válido aplica veneno.",
                    CraftingTable.Workbench,
                    1,
                    new RequiredIngredient("NeckTail", 2),
                    new RequiredIngredient("Dandelion", 1));

                RegisterPoisonItem(
                    StandardPoisonPrefab,
                    StandardPoisonIcon,
                    "Drow Poison",
                    "Veneno Drow",
                    "A refined Drow toxin designed to enter through the smallest opening in an enemy's defense.",
                    "Una toxina Drow refinada, diseñada para entrar por la abertura más pequeña en la defensa del enemigo.",
                    CraftingTable.Cauldron,
                    2,
                    new RequiredIngredient("NeckTail", 1),
                    new RequiredIngredient("Ooze", 1));

                RegisterPoisonItem(
                    ConcentratedPoisonPrefab,
                    ConcentratedPoisonIcon,
                    "Concentrated Drow Poison",
                    "Veneno Drow Concentrado",
                    "A dense poison prepared by experienced Drow alchemists. A single clean strike is enough.",
                    "Un veneno denso preparado por alquimistas Drow experimentados. Un solo golpe limpio es suficiente.",
                    CraftingTable.Cauldron,
                    3,
                    new RequiredIngredient("Ooze", 2),
                    new RequiredIngredient("Guck", 1));

                RegisterPoisonItem(
                    MatriarchPoisonPrefab,
                    MatriarchPoisonIcon,
                    "Matriarch's Poison",
                    "Veneno de la Matriarca",
                    "The perfected toxin of a Drow poison master. Reserved for those who have completed their bloody apprenticeship.",
                    "La toxina perfeccionada de un maestro Drow del veneno. Reservada para quienes han completado su sangriento aprendizaje.",
                    CraftingTable.Cauldron,
                    5,
                    new RequiredIngredient("Bilebag", 1),
                    new RequiredIngredient("Guck", 2),
                    new RequiredIngredient("Ooze", 2));
            }
            catch (Exception ex)
            {
                _poisonItemsRegistered = false;
                Debug.LogError("[LNE Drow Poison] Error registrando los prefabs de veneno desde AssetBundle: " + ex);
            }
        }

        /// <summary>
        /// Loads one prefab and sets its localized names and descriptions: German and French come
        /// from LNE_Localization applied to the English text, Spanish is given directly. It then
        /// forces the shared data into a stackable, non-food material and adds the crafting data.
        /// It throws when the prefab has no ItemDrop with shared data, and RegisterPoisonItems
        /// catches that.
        /// </summary>
        private static void RegisterPoisonItem(
            string prefabName,
            string iconFileName,
            string englishName,
            string spanishName,
            string englishDescription,
            string spanishDescription,
            ItemManager.CraftingTable craftingTable,
            int craftingStationLevel,
            params RequiredIngredient[] ingredients)
        {
            // A blank prefab name is skipped silently rather than throwing.
            if (string.IsNullOrWhiteSpace(prefabName))
                return;

            ItemManager.Item item = new ItemManager.Item(DrowAssetBundleName, prefabName, DrowAssetFolder);
            item.Name
                .English(englishName)
                .German(LNE_Localization.German(englishName))
                .French(LNE_Localization.French(englishName));
            item.Name.Spanish(spanishName);
            item.Description
                .English(englishDescription)
                .German(LNE_Localization.German(englishDescription))
                .French(LNE_Localization.French(englishDescription));
            item.Description.Spanish(spanishDescription);

            ItemDrop itemDrop = item.Prefab != null ? item.Prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = itemDrop?.m_itemData?.m_shared;
            if (shared == null)
            {
                throw new InvalidOperationException(
                    "El prefab '" + prefabName + "' no tiene un ItemDrop válido con m_itemData.m_shared.");
            }

            // The icon comes from embedded resources, not from the bundle. If it is missing, the
            // prefab keeps its own icons and only a warning is logged.
            Sprite icon = LNE_EmbeddedIconLoader.LoadSprite(iconFileName);
            if (icon != null)
            {
                shared.m_icons = new Sprite[] { icon };
            }
            else
            {
                Debug.LogWarning("[LNE Drow Poison] No se encontró el icono embebido '" +
                    iconFileName + "' para " + prefabName + ".");
            }

            // Food values and the consume effect are zeroed so the vial grants nothing when used;
            // it is only spent through coating.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 0.3f;
            shared.m_maxStackSize = 20;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodRegen = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_consumeStatusEffect = null;
            // The station level is clamped to at least 1, so a level of 0 or below still produces
            // a level-1 requirement.
            item.Crafting.Add(craftingTable, Mathf.Max(1, craftingStationLevel));

            if (ingredients != null)
            {
                for (int i = 0; i < ingredients.Length; i++)
                {
                    RequiredIngredient ingredient = ingredients[i];
                    // Blank prefabs and non-positive amounts are skipped instead of producing an
                    // empty ingredient entry.
                    if (string.IsNullOrWhiteSpace(ingredient.Prefab) || ingredient.Amount <= 0)
                        continue;

                    item.RequiredItems.Add(ingredient.Prefab, ingredient.Amount, 0);
                }
            }

            item.CraftAmount = 1;
            RegisteredPoisonPrefabs.Add(prefabName);

            LNE_Logger.Debug("[LNE Drow Poison] AssetBundle item registrado: " + prefabName);
        }

        /// <summary>
        /// Works in two phases. First it rebuilds the poison recipe cache if the ObjectDB object or
        /// its recipe count changed. Then, unless nothing relevant changed and force is false, it
        /// sets each poison recipe's m_enabled from the player's drow status and boss tier. Update
        /// calls it once per second; spawn and boss credit force it.
        /// </summary>
        private static void RefreshPoisonRecipeAvailability(Player player, bool force = false)
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb?.m_recipes == null)
                return;

            // The tier is 0 for non-drow players. Disabling the system also makes drow false,
            // which disables every poison recipe.
            bool enabled = IsSystemEnabled();
            bool drow = enabled && IsDrow(player);
            int tier = drow ? GetBossTier(player) : 0;

            // The recipe cache is rebuilt whenever the ObjectDB instance or its
            // recipe count changes.
            bool cacheChanged = !ReferenceEquals(_cachedRecipeDb, odb) ||
                _cachedRecipeCount != odb.m_recipes.Count;

            if (cacheChanged)
            {
                _cachedRecipeDb = odb;
                _cachedRecipeCount = odb.m_recipes.Count;
                CachedPoisonRecipes.Clear();

                foreach (Recipe recipe in odb.m_recipes)
                {
                    if (recipe?.m_item == null) continue;

                    // Recipe items without a game object fall back to an empty name, which matches
                    // no poison.
                    string recipePrefab = recipe.m_item.gameObject != null
                        ? recipe.m_item.gameObject.name : "";

                    for (int j = 0; j < Poisons.Length; j++)
                    {
                        PoisonDefinition poison = Poisons[j];
                        if (!SamePrefabName(poison.Prefab, recipePrefab)) continue;

                        CachedPoisonRecipes.Add(new PoisonRecipeBinding
                        {
                            Recipe = recipe,
                            Poison = poison
                        });
                        // Each recipe binds to at most one poison; several recipes for the same
                        // poison each get their own binding.
                        break;
                    }
                }
            }

            // Skips when the cache is unchanged and enabled, drow and tier equal the last applied
            // values. A rebuilt cache always reapplies, because its fresh bindings have not been
            // set yet.
            if (!force && !cacheChanged &&
                enabled == _lastRecipesEnabled &&
                drow == _lastRecipesDrow &&
                tier == _lastRecipesTier)
            {
                return;
            }

            _lastRecipesEnabled = enabled;
            _lastRecipesDrow = drow;
            _lastRecipesTier = tier;

            for (int i = 0; i < CachedPoisonRecipes.Count; i++)
            {
                PoisonRecipeBinding binding = CachedPoisonRecipes[i];
                if (binding?.Recipe == null || binding.Poison == null) continue;
                // Example: a drow at tier 3 gets weak (needs 0), standard (2) and concentrated (3)
                // enabled and matriarch (8) disabled; a non-drow gets all four disabled.
                binding.Recipe.m_enabled = drow && tier >= binding.Poison.RequiredBossTier;
            }
        }

        /// <summary>
        /// Returns 0 for null or non-drow players. Otherwise each boss the player has progress for
        /// contributes its MaskBit, and the tier comes from LNE_RaceProgression.TierFromMask over
        /// that mask.
        /// </summary>
        internal static int GetBossTier(Player player)
        {
            if (player == null || !IsDrow(player))
                return 0;

            int mask = 0;
            for (int i = 0; i < Bosses.Length; i++)
            {
                BossProgressDef def = Bosses[i];
                if (HasProgress(player, def))
                    mask |= LNE_RaceProgression.MaskBit(def.Tier);
            }
            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>
        /// Credit comes from any of three sources: the personal LNE key set by AwardBossProgress,
        /// the private key list, or the world's global key of the same name. The world key is used
        /// only when DrowUseWorldBossProgress is configured true.
        /// </summary>
        private static bool HasProgress(Player player, BossProgressDef def)
        {
            if (player == null || def == null) return false;

            bool allowWorld = LNE_RaceServerConfig.DrowUseWorldBossProgress != null &&
                LNE_RaceServerConfig.DrowUseWorldBossProgress.Value;

            return HasPersonalKey(player, def.LneKey) ||
                HasVenturePrivateKey(player, def.VentureKey) ||
                (allowWorld && HasWorldGlobalKey(def.VentureKey));
        }

        /// <summary>
        /// A key counts as set only if its value is non-blank and is neither "0" nor "false" in any
        /// case; AwardBossProgress writes "1".
        /// </summary>
        private static bool HasPersonalKey(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key))
                return false;

            string value;
            return player.m_customData.TryGetValue(key, out value) &&
                !string.IsNullOrWhiteSpace(value) &&
                value != "0" &&
                !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Deep North key is answered by LNE_DeepNorthProgress.HasPrivateCredit instead of the
        /// list. Otherwise VV_PrivateKeys is read as a comma-separated list, with entries trimmed
        /// and compared ignoring case. Example: "defeated_eikthyr, defeated_gdking" matches
        /// defeated_gdking. Any exception yields false.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3")
                return LNE_DeepNorthProgress.HasPrivateCredit(player);

            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key))
                return false;

            try
            {
                string raw;
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out raw) ||
                    string.IsNullOrWhiteSpace(raw))
                {
                    return false;
                }

                string[] values = raw.Split(',');
                for (int i = 0; i < values.Length; i++)
                {
                    if (string.Equals(values[i]?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks up ZoneSystem.GetGlobalKey(string) through reflection on every call. A missing
        /// method, a thrown exception or a non-bool result all count as no key.
        /// </summary>
        private static bool HasWorldGlobalKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || ZoneSystem.instance == null)
                return false;

            try
            {
                MethodInfo method = AccessTools.Method(
                    typeof(ZoneSystem),
                    "GetGlobalKey",
                    new[] { typeof(string) });
                if (method == null) return false;

                object raw = method.Invoke(ZoneSystem.instance, new object[] { key });
                bool value = raw is bool && (bool)raw;
                return value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs after every character death. Credit goes only to the local, living drow player,
        /// only for a boss recognised by FindBoss, only once per boss, and only within
        /// DrowBossCreditRange of the corpse (100 units when unset). On credit it writes the
        /// personal key, announces the unlock and forces a recipe refresh, so newly allowed recipes
        /// appear at once.
        /// </summary>
        private static void AwardBossProgress(Character dead)
        {
            Player player = Player.m_localPlayer;
            if (dead == null || player == null || player.IsDead() || !IsDrow(player))
                return;

            BossProgressDef boss = FindBoss(dead.gameObject);
            if (boss == null || HasPersonalKey(player, boss.LneKey))
                return;

            float distance = Vector3.Distance(player.transform.position, dead.transform.position);
            if (distance > ConfigValue(LNE_RaceServerConfig.DrowBossCreditRange, 100f))
                return;

            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();

            player.m_customData[boss.LneKey] = "1";
            ShowProgressMessage(player, boss.Tier);
            RefreshPoisonRecipeAvailability(player, true);
        }

        /// <summary>
        /// Strips Clone suffixes from the object name and returns the first boss with a matching
        /// alias, ignoring case. Example: "Dragon(Clone)" resolves to the tier-4 entry.
        /// </summary>
        private static BossProgressDef FindBoss(GameObject gameObject)
        {
            if (gameObject == null) return null;
            string cleanName = CleanUnityName(gameObject.name);

            for (int i = 0; i < Bosses.Length; i++)
            {
                BossProgressDef def = Bosses[i];
                for (int alias = 0; alias < def.PrefabAliases.Length; alias++)
                {
                    if (SamePrefabName(cleanName, def.PrefabAliases[alias]))
                        return def;
                }
            }

            return null;
        }

        /// <summary>
        /// Announces what the newly credited boss tier unlocks, with numbers read from the same
        /// config entries that drive the mechanics. Tier 7 and any other tier without a case show
        /// no message.
        /// </summary>
        private static void ShowProgressMessage(Player player, int tier)
        {
            if (player == null) return;

            string spanish;
            string english;
            switch (tier)
            {
                case 1:
                    // CeilToInt rounds fractional seconds up, so a configured 12.5 is shown as 13.
                    int improvedSeconds = Mathf.CeilToInt(ConfigValue(LNE_RaceServerConfig.DrowImprovedCooldown, 13f));
                    spanish = "Alquimia Drow mejorada: impregnar armas ahora tiene " +
                        improvedSeconds + " s de reutilización.";
                    english = LNE_Localization.English("Drow Alchemy improved: weapon coating now has a ") +
                        improvedSeconds + LNE_Localization.English(" s cooldown.");
                    break;
                case 2:
                    spanish = "Alquimia Drow mejorada: has desbloqueado el Veneno Drow.";
                    english = LNE_Localization.English("Drow Alchemy improved: Drow Poison has been unlocked.");
                    break;
                case 3:
                    spanish = "Alquimia Drow mejorada: has desbloqueado el Veneno Drow Concentrado.";
                    english = LNE_Localization.English("Drow Alchemy improved: Concentrated Drow Poison has been unlocked.");
                    break;
                case 4:
                    spanish = "Alquimia Drow mejorada: ahora puedes impregnar arcos.";
                    english = LNE_Localization.English("Drow Alchemy improved: bows can now be coated.");
                    break;
                case 5:
                    // The chance is a 0-to-1 fraction shown as a percent; the default 0.20
                    // displays as 20.
                    int preservedPercent = Mathf.RoundToInt(
                        ConfigValue(LNE_RaceServerConfig.DrowVialPreservationChance, 0.20f) * 100f);
                    spanish = "Maestría tóxica: tienes " + preservedPercent +
                        "% de probabilidad de conservar una dosis al impregnar.";
                    english = LNE_Localization.English("Toxic mastery: you now have a ") + preservedPercent +
                        LNE_Localization.English("% chance to preserve a poison dose while coating.");
                    break;
                case 6:
                    int preciseBonus = Mathf.RoundToInt(ConfigValue(LNE_RaceServerConfig.DrowPrecisePoisonBonus, 0.20f) * 100f);
                    int preciseArmor = Mathf.RoundToInt(ConfigValue(LNE_RaceServerConfig.DrowPreciseArmorPenetration, 0.20f) * 100f);
                    spanish = "Golpe Preciso desbloqueado: desde sigilo, el veneno gana +" +
                        preciseBonus + "% y tu golpe atraviesa " + preciseArmor + "% de armadura.";
                    english = LNE_Localization.English("Precise Strike unlocked: from stealth, poison gains +") +
                        preciseBonus + LNE_Localization.English("% and your strike penetrates ") + preciseArmor +
                        LNE_Localization.English("% armor.");
                    break;
                case 8:
                    int masteryCooldown = Mathf.CeilToInt(ConfigValue(LNE_RaceServerConfig.DrowMasterCooldown, 10f));
                    spanish = "Maestría Drow completa: Veneno de la Matriarca, " +
                        masteryCooldown + " s de reutilización y Golpe Preciso perfeccionado.";
                    english = LNE_Localization.English("Drow mastery complete: Matriarch's Poison, ") +
                        masteryCooldown + LNE_Localization.English(" s cooldown, and perfected Precise Strike.");
                    break;
                default:
                    return;
            }

            ShowCenter(player, T(spanish, english));
        }

        /// <summary>
        /// Per-frame HUD refresh. It hides the HUD unless the player is the living local drow with
        /// the system enabled. Otherwise it builds the widgets if needed and shows the cooldown as
        /// a radial overlay, a rounded-up seconds label and a dimmed icon. Example: 6.5 s left of a
        /// 13 s cooldown gives a fill of 0.5 and the text "7".
        /// </summary>
        private static void UpdateAbilityHud(Player player)
        {
            bool visible = player != null &&
                player == Player.m_localPlayer &&
                !player.IsDead() &&
                IsSystemEnabled() &&
                IsDrow(player);

            if (!visible)
            {
                HideAbilityHud();
                return;
            }

            EnsureAbilityHud();
            if (_abilityHudRoot == null) return;
            if (!_abilityHudRoot.activeSelf) _abilityHudRoot.SetActive(true);

            float remaining = Mathf.Max(0f, _cooldownUntil - Time.time);
            // The divisor is floored at 0.1 so a zero duration cannot divide by zero; once the
            // cooldown has run out, the stored duration is cleared.
            float total = Mathf.Max(0.1f, _activeCooldownDuration);
            if (remaining <= 0f) _activeCooldownDuration = 0f;

            if (_abilityHudCooldownOverlay != null)
            {
                _abilityHudCooldownOverlay.fillAmount = remaining > 0f
                    ? Mathf.Clamp01(remaining / total)
                    : 0f;
            }

            if (_abilityHudCooldownText != null)
            {
                int seconds = remaining > 0.01f ? Mathf.CeilToInt(remaining) : 0;
                _abilityHudCooldownText.text = seconds > 0 ? seconds.ToString() : string.Empty;
            }
            if (_abilityHudIcon != null)
            {
                _abilityHudIcon.color = remaining > 0.01f
                    ? new Color(0.62f, 0.62f, 0.62f, 0.84f)
                    : Color.white;
            }

            if (_abilityHudKeyText != null)
            {
                string key = GetCoatingShortcutLabel();
                // The label is reassigned only when the shortcut text differs, so a rebinding
                // shows up without rewriting the text every frame.
                if (_abilityHudKeyText.text != key) _abilityHudKeyText.text = key;
            }
        }

        /// <summary>
        /// Builds the widget tree once, parented to Hud.instance. The root is a 52 by 52 square
        /// anchored to the bottom-left corner at offset 135, 88. It holds the icon, a radial
        /// overlay filling from the top, the centred cooldown text and a key badge in the lower
        /// right. Nothing happens while Hud.instance is null, so later frames retry. The root
        /// starts inactive; UpdateAbilityHud activates it.
        /// </summary>
        private static void EnsureAbilityHud()
        {
            if (_abilityHudRoot != null || Hud.instance == null) return;

            _abilityHudRoot = new GameObject("LNE_DrowPoisonHUD");
            _abilityHudRoot.transform.SetParent(Hud.instance.transform, false);

            RectTransform rootRect = _abilityHudRoot.AddComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.zero;
            rootRect.pivot = Vector2.zero;
            rootRect.sizeDelta = new Vector2(52f, 52f);
            rootRect.anchoredPosition = new Vector2(135f, 88f);

            GameObject iconObj = CreateStretchedHudObject(_abilityHudRoot.transform, "Icon");
            _abilityHudIcon = iconObj.AddComponent<Image>();
            _abilityHudIcon.raycastTarget = false;
            _abilityHudIcon.preserveAspect = true;
            _abilityHudIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(StandardPoisonIcon);
            // Without the embedded icon, the plain image is tinted green so the slot remains
            // visible.
            _abilityHudIcon.color = _abilityHudIcon.sprite != null
                ? Color.white
                : new Color(0.38f, 0.68f, 0.32f, 0.76f);

            GameObject overlayObj = CreateStretchedHudObject(_abilityHudRoot.transform, "CooldownOverlay");
            _abilityHudCooldownOverlay = overlayObj.AddComponent<Image>();
            _abilityHudCooldownOverlay.raycastTarget = false;
            _abilityHudCooldownOverlay.color = new Color(0f, 0f, 0f, 0.70f);
            _abilityHudCooldownOverlay.type = Image.Type.Filled;
            _abilityHudCooldownOverlay.fillMethod = Image.FillMethod.Radial360;
            _abilityHudCooldownOverlay.fillOrigin = (int)Image.Origin360.Top;
            _abilityHudCooldownOverlay.fillClockwise = false;
            _abilityHudCooldownOverlay.fillAmount = 0f;

            GameObject textObj = CreateStretchedHudObject(_abilityHudRoot.transform, "CooldownText");
            _abilityHudCooldownText = textObj.AddComponent<Text>();
            _abilityHudCooldownText.raycastTarget = false;
            _abilityHudCooldownText.alignment = TextAnchor.MiddleCenter;
            _abilityHudCooldownText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _abilityHudCooldownText.fontSize = 20;
            _abilityHudCooldownText.fontStyle = FontStyle.Bold;
            _abilityHudCooldownText.color = Color.white;
            _abilityHudCooldownText.text = string.Empty;
            Outline textOutline = textObj.AddComponent<Outline>();
            textOutline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            textOutline.effectDistance = new Vector2(1f, -1f);

            GameObject badgeObj = new GameObject("KeyBadge");
            badgeObj.transform.SetParent(_abilityHudRoot.transform, false);
            RectTransform badgeRect = badgeObj.AddComponent<RectTransform>();
            // The badge covers the right 43 percent and the bottom 38 percent of the square.
            badgeRect.anchorMin = new Vector2(0.57f, 0f);
            badgeRect.anchorMax = new Vector2(1f, 0.38f);
            badgeRect.offsetMin = Vector2.zero;
            badgeRect.offsetMax = Vector2.zero;
            Image badge = badgeObj.AddComponent<Image>();
            badge.raycastTarget = false;
            badge.color = new Color(0f, 0f, 0f, 0.76f);

            GameObject keyObj = CreateStretchedHudObject(badgeObj.transform, "Key");
            _abilityHudKeyText = keyObj.AddComponent<Text>();
            _abilityHudKeyText.raycastTarget = false;
            _abilityHudKeyText.alignment = TextAnchor.MiddleCenter;
            _abilityHudKeyText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _abilityHudKeyText.fontSize = 13;
            _abilityHudKeyText.fontStyle = FontStyle.Bold;
            _abilityHudKeyText.color = Color.white;
            _abilityHudKeyText.text = GetCoatingShortcutLabel();
            Outline keyOutline = keyObj.AddComponent<Outline>();
            keyOutline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            keyOutline.effectDistance = new Vector2(1f, -1f);

            _abilityHudRoot.SetActive(false);
        }

        /// <summary>
        /// Creates a child whose RectTransform exactly fills its parent; each layer of the HUD
        /// square is built this way.
        /// </summary>
        private static GameObject CreateStretchedHudObject(Transform parent, string name)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return obj;
        }

        private static void HideAbilityHud()
        {
            if (_abilityHudRoot != null && _abilityHudRoot.activeSelf)
                _abilityHudRoot.SetActive(false);
        }

        /// <summary>
        /// Shows only the main key of the shortcut. Digit keys drop their Alpha prefix, so Alpha3
        /// shows as 3, and KeyCode.None shows as a dash.
        /// </summary>
        private static string GetCoatingShortcutLabel()
        {
            ConfigEntry<KeyboardShortcut> shortcut = LNE_RaceServerConfig.DrowPoisonKey;
            KeyCode key = shortcut != null ? shortcut.Value.MainKey : KeyCode.V;
            if (key == KeyCode.None) return "-";

            string raw = key.ToString();
            return raw.StartsWith("Alpha", StringComparison.Ordinal) ? raw.Substring(5) : raw;
        }

        /// <summary>
        /// Handles a shortcut press. Checks run in order: cooldown, expired-coating sweep, one
        /// active coating per inventory, a weapon valid for the current tier, and an unlocked
        /// poison in the inventory. Each failure shows a centred message and leaves the cooldown
        /// untouched. On success it spends a vial unless preserved, writes the coating, starts the
        /// cooldown and reports the result.
        /// </summary>
        private static void TryCoatCurrentWeapon(Player player)
        {
            if (player == null || !IsSystemEnabled() || !IsDrow(player)) return;

            if (Time.time < _cooldownUntil)
            {
                float remaining = Mathf.Max(0f, _cooldownUntil - Time.time);
                ShowCenter(player, T(
                    "Veneno Drow en reutilización: " + Mathf.CeilToInt(remaining) + " s.",
                    LNE_Localization.English("Drow Poison cooldown: ") + Mathf.CeilToInt(remaining) + " s."));
                return;
            }

            // Expired coatings are swept first, so a stale marker cannot block the active-coating
            // check that follows.
            CleanupExpiredCoatings(player);
            ItemDrop.ItemData alreadyCoated = FindAnyActiveCoatedWeapon(player);
            if (alreadyCoated != null)
            {
                ShowCenter(player, T(
                    "Ya tienes un arma impregnada. Usa ese veneno antes de preparar otra.",
                    LNE_Localization.English("You already have a poisoned weapon. Use that poison before preparing another.")));
                return;
            }

            ItemDrop.ItemData weapon = GetCurrentWeapon(player);
            int bossTier = GetBossTier(player);
            if (!IsValidCoatingWeapon(weapon, bossTier))
            {
                // The hint mentions bows only once the tier allows coating them.
                ShowCenter(player, bossTier >= 4
                    ? T("Equipa un arma cuerpo a cuerpo válida o un arco para impregnarla.",
                        LNE_Localization.English("Equip a valid melee weapon or bow to coat it."))
                    : T("Equipa un arma cuerpo a cuerpo válida para impregnarla.",
                        LNE_Localization.English("Equip a valid melee weapon to coat it.")));
                return;
            }

            PoisonDefinition poison = FindStrongestAvailablePoison(player, bossTier);
            if (poison == null)
            {
                ShowCenter(player, T(
                    "No llevas ningún veneno Drow desbloqueado.",
                    LNE_Localization.English("You are not carrying any unlocked Drow poison.")));
                return;
            }

            // From tier 5, a roll below DrowVialPreservationChance (0.20 when unset) keeps the
            // vial; with the default, roughly one coating in five costs nothing.
            bool preserved = bossTier >= 5 &&
                UnityEngine.Random.value < ConfigValue(LNE_RaceServerConfig.DrowVialPreservationChance, 0.20f);

            // If no vial can be removed, nothing is coated and no cooldown starts, and no message
            // is shown.
            if (!preserved && !RemoveOneItemByPrefab(player, poison.Prefab))
            {
                return;
            }

            ApplyCoating(weapon, poison, player);
            // The duration is stored alongside the end time so the HUD can show the fraction
            // remaining.
            _activeCooldownDuration = GetCoatingCooldown(bossTier);
            _cooldownUntil = Time.time + _activeCooldownDuration;
            // The Changed call is wrapped so that a failure there cannot undo the coating and
            // cooldown already set.
            try { player.GetInventory()?.Changed(); } catch { }

            string weaponName = LocalizeSafe(weapon.m_shared?.m_name ?? "");
            string poisonName = GetPoisonDisplayName(poison.Tier);
            string note = preserved
                ? T(" La técnica de Yagluth conservó la dosis.", LNE_Localization.English(" Yagluth's technique preserved the vial."))
                : "";

            ShowCenter(player, T(
                "☠ " + weaponName + " impregnada con " + poisonName + "." + note,
                "☠ " + weaponName + LNE_Localization.English(" coated with ") + poisonName + "." + note));
        }

        /// <summary>
        /// Cooldown in seconds from three config values (15, 13 and 10 when unset). Up to tier 1 it
        /// interpolates from base toward improved; above that, from improved toward master. The
        /// weights come from LNE_DeepNorthProgress.Between over the ranges 0 to 1 and 1 to 8.
        /// </summary>
        internal static float GetCoatingCooldown(int bossTier)
        {
            float baseCooldown = ConfigValue(LNE_RaceServerConfig.DrowBaseCooldown, 15f);
            float improvedCooldown = ConfigValue(LNE_RaceServerConfig.DrowImprovedCooldown, 13f);
            float masterCooldown = ConfigValue(LNE_RaceServerConfig.DrowMasterCooldown, 10f);

            if (bossTier <= 1)
                return Mathf.Lerp(baseCooldown, improvedCooldown, LNE_DeepNorthProgress.Between(bossTier, 0, 1));

            return Mathf.Lerp(improvedCooldown, masterCooldown, LNE_DeepNorthProgress.Between(bossTier, 1, 8));
        }

        /// <summary>
        /// Skips poisons whose RequiredBossTier is above bossTier and returns the strongest one
        /// with at least one item carried, or null if none.
        /// </summary>
        private static PoisonDefinition FindStrongestAvailablePoison(Player player, int bossTier)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null) return null;

            for (int i = Poisons.Length - 1; i >= 0; i--)
            {
                PoisonDefinition poison = Poisons[i];
                if (bossTier < poison.RequiredBossTier)
                    continue;

                if (CountPrefab(inventory, poison.Prefab) > 0)
                    return poison;
            }

            return null;
        }

        /// <summary>
        /// Stores the coating on the weapon: tier, prefab, the dose already scaled for the current
        /// boss tier and weapon skill, and an expiry of now plus DrowCoatingLifetime (45 s when
        /// unset). The dose is fixed at coating time, so later progress does not change an existing
        /// coating.
        /// </summary>
        private static void ApplyCoating(ItemDrop.ItemData weapon, PoisonDefinition poison, Player player)
        {
            if (weapon == null || poison == null) return;

            if (weapon.m_customData == null)
                weapon.m_customData = new Dictionary<string, string>();

            weapon.m_customData[CoatedKey] = "1";
            weapon.m_customData[CoatingTierKey] = poison.Tier.ToString();
            weapon.m_customData[CoatingPrefabKey] = poison.Prefab;
            weapon.m_customData[CoatingDamageKey] =
                GetScaledPoisonDamage(poison, player, weapon).ToString(CultureInfo.InvariantCulture);
            weapon.m_customData[CoatingExpiresKey] =
                (CurrentUnixTimeSeconds() + ConfigValue(LNE_RaceServerConfig.DrowCoatingLifetime, 45f))
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes all five coating keys; any other custom data on the item is left alone.
        /// </summary>
        private static void ClearCoating(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return;

            item.m_customData.Remove(CoatedKey);
            item.m_customData.Remove(CoatingTierKey);
            item.m_customData.Remove(CoatingPrefabKey);
            item.m_customData.Remove(CoatingDamageKey);
            item.m_customData.Remove(CoatingExpiresKey);
        }

        /// <summary>
        /// Strips the coating marker from every inventory item and calls Changed only if at least
        /// one item had one.
        /// </summary>
        private static void ClearAllCoatings(Player player)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null) return;

            bool changed = false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!HasCoatingMarker(item)) continue;
                ClearCoating(item);
                changed = true;
            }

            if (changed)
            {
                try { inventory.Changed(); } catch { }
            }
        }

        /// <summary>
        /// Removes the coating from every marked item that is no longer a valid active coating.
        /// This includes items whose stored tier, damage or expiry cannot be parsed. Active
        /// coatings are kept.
        /// </summary>
        private static void CleanupExpiredCoatings(Player player)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null) return;

            bool changed = false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!HasCoatingMarker(item)) continue;

                double expiresAt;
                int tier;
                float damage;
                if (TryGetCoating(item, out tier, out damage, out expiresAt) && IsCoatingActive(expiresAt))
                    continue;

                ClearCoating(item);
                changed = true;
            }

            if (changed)
            {
                try { inventory.Changed(); } catch { }
            }
        }

        /// <summary>
        /// Returns the first item anywhere in the inventory with an active coating, equipped or
        /// not. TryCoatCurrentWeapon uses it to allow only one coated item at a time.
        /// </summary>
        private static ItemDrop.ItemData FindAnyActiveCoatedWeapon(Player player)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null) return null;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                double expiresAt;
                int tier;
                float damage;
                if (TryGetCoating(item, out tier, out damage, out expiresAt) && IsCoatingActive(expiresAt))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Deals the stored dose as a separate poison-only hit from the attacker, after the
        /// original damage has been handled. The hit has no push force, neutral backstab and
        /// stagger multipliers, and the original skill. The floating text shows the full desired
        /// dose, not the divided value that is sent.
        /// </summary>
        private static void ApplySecondaryPoisonHit(PendingPoisonHit state)
        {
            if (state == null || state.Attacker == null || state.Target == null || state.DesiredPoison <= 0f)
                return;

            // The racial poison multiplier is divided out beforehand so that it is
            // not applied to the stored dose a second time.
            float existingPoisonMultiplier = GetExistingRacialOutgoingPoisonMultiplier(state.Attacker);
            // Example: a desired dose of 24.48 with a racial multiplier of 1.1 sends 22.25 as
            // poison damage. Multipliers at or below 0.0001 are ignored and the dose is sent as
            // is.
            float secondaryPoison = existingPoisonMultiplier > 0.0001f
                ? state.DesiredPoison / existingPoisonMultiplier
                : state.DesiredPoison;

            HitData secondary = new HitData
            {
                m_point = state.Point,
                m_dir = state.Direction,
                m_pushForce = 0f,
                m_backstabBonus = 1f,
                m_staggerMultiplier = 1f,
                m_skill = state.Skill,
                // The primary hit already went through dodge and block handling.
                m_dodgeable = false,
                m_blockable = false
            };
            secondary.m_damage.m_poison = Mathf.Max(0f, secondaryPoison);
            secondary.SetAttacker(state.Attacker);

            try
            {
                // The flag is cleared in finally, so an exception inside Damage cannot leave the
                // prefix ignoring later hits.
                _applyingPoisonSecondaryHit = true;
                state.Target.Damage(secondary);
            }
            finally
            {
                _applyingPoisonSecondaryHit = false;
            }

            LNE_DrowPoisonFloatingText.Show(state.Target, state.DesiredPoison, state.Precise);
        }

        /// <summary>
        /// Product of (1 + poison bonus) and, when positive, (1 + all-damage bonus) over every
        /// ObleToSE_Stats status on the player. Example: a poison bonus of 0.1 and an all-damage
        /// bonus of 0.05 give 1.1 × 1.05 = 1.155. The result is floored at 0.01, and is 1 if
        /// reading the effects throws.
        /// </summary>
        private static float GetExistingRacialOutgoingPoisonMultiplier(Player player)
        {
            if (player?.GetSEMan() == null) return 1f;

            float multiplier = 1f;
            try
            {
                foreach (StatusEffect status in player.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats raceStatus = status as ObleToSE_Stats;
                    if (raceStatus == null) continue;

                    multiplier *= 1f + raceStatus.bonusDamageModifiers.m_poison;
                    if (raceStatus.allDamageModifier > 0f)
                        multiplier *= 1f + raceStatus.allDamageModifier;
                }
            }
            catch
            {
                return 1f;
            }

            return Mathf.Max(0.01f, multiplier);
        }

        /// <summary>
        /// Finds which coated item a hit came from. The equipped weapon qualifies when its coating
        /// is active, it is valid for the tier and its skill matches the hit. Otherwise, from tier
        /// 4, a Bows-skill hit may use the first actively coated bow anywhere in the inventory.
        /// Returns null when neither applies.
        /// </summary>
        private static ItemDrop.ItemData ResolveCoatedWeaponForHit(Player attacker, HitData hit, int bossTier)
        {
            if (attacker == null || hit == null) return null;

            Skills.SkillType skill = hit.m_skill;

            ItemDrop.ItemData current = GetCurrentWeapon(attacker);
            double expiresAt;
            int tier;
            float damage;

            // The hit skill must belong to the weapon that is currently equipped.
            if (current != null &&
                TryGetCoating(current, out tier, out damage, out expiresAt) &&
                IsCoatingActive(expiresAt) &&
                IsValidCoatingWeapon(current, bossTier) &&
                IsHitFromPreparedWeapon(current, skill))
            {
                return current;
            }

            // Bow hits may come from any coated bow in the inventory.
            if (bossTier >= 4 && skill == Skills.SkillType.Bows)
            {
                Inventory inventory = attacker.GetInventory();
                if (inventory == null) return null;

                foreach (ItemDrop.ItemData candidate in inventory.GetAllItems())
                {
                    if (candidate?.m_shared == null || candidate.m_shared.m_skillType != Skills.SkillType.Bows)
                        continue;

                    if (!TryGetCoating(candidate, out tier, out damage, out expiresAt) || !IsCoatingActive(expiresAt))
                        continue;

                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// True only when the hit's skill equals the weapon's skill type. For example, a hit
        /// counted as Unarmed while holding a coated sword returns false, and the coating stays.
        /// </summary>
        private static bool IsHitFromPreparedWeapon(ItemDrop.ItemData weapon, Skills.SkillType hitSkill)
        {
            if (weapon?.m_shared == null) return false;

            Skills.SkillType weaponSkill = weapon.m_shared.m_skillType;
            if (weaponSkill != hitSkill) return false;

            // Unarmed, pickaxe and crossbow hits never consume a coating.
            if (weaponSkill == Skills.SkillType.Unarmed ||
                weaponSkill == Skills.SkillType.Pickaxes ||
                weaponSkill == Skills.SkillType.Crossbows)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A precise strike needs a non-player target, a crouching attacker and a target whose
        /// BaseAI is not alerted. A missing AI or any exception counts as not precise.
        /// </summary>
        private static bool IsPreciseStrike(Player attacker, Character target)
        {
            if (attacker == null || target == null || target is Player)
                return false;

            try
            {
                if (!attacker.IsCrouching()) return false;
            }
            catch
            {
                return false;
            }

            try
            {
                BaseAI ai = target.GetBaseAI();
                if (ai == null) return false;
                return !ai.IsAlerted();
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Non-player targets can always be damaged. A player target needs PvP enabled on both
        /// sides, and hitting oneself is excluded.
        /// </summary>
        private static bool CanDamage(Player attacker, Character target)
        {
            if (attacker == null || target == null || attacker == target) return false;

            Player playerTarget = target as Player;
            if (playerTarget == null) return true;

            try
            {
                return attacker.IsPVPEnabled() && playerTarget.IsPVPEnabled();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Invokes the reflected method; any exception from the call yields null.
        /// </summary>
        private static ItemDrop.ItemData GetCurrentWeapon(Player player)
        {
            if (player == null || GetCurrentWeaponMethod == null) return null;

            try
            {
                return GetCurrentWeaponMethod.Invoke(player, null) as ItemDrop.ItemData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Crossbows, pickaxes and unarmed are never valid, and bows only from tier 4. Anything
        /// else must be a one-handed, two-handed or left two-handed weapon, with the item type
        /// compared by enum name ignoring case.
        /// </summary>
        private static bool IsValidCoatingWeapon(ItemDrop.ItemData item, int bossTier)
        {
            if (item?.m_shared == null) return false;

            Skills.SkillType skill = item.m_shared.m_skillType;
            if (skill == Skills.SkillType.Crossbows ||
                skill == Skills.SkillType.Pickaxes ||
                skill == Skills.SkillType.Unarmed)
            {
                return false;
            }

            // Bows become valid from Moder on.
            if (skill == Skills.SkillType.Bows) return bossTier >= 4;

            string itemType = item.m_shared.m_itemType.ToString();
            return string.Equals(itemType, "OneHandedWeapon", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(itemType, "TwoHandedWeapon", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(itemType, "TwoHandedWeaponLeft", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Knives get the extra poison multiplier and the knife armor-penetration value in the
        /// Damage prefix.
        /// </summary>
        private static bool IsKnife(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Knives;
        }

        /// <summary>
        /// Same truthiness rule as HasPersonalKey: the value must be present, non-blank, and
        /// neither "0" nor "false".
        /// </summary>
        private static bool HasCoatingMarker(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return false;

            string value;
            return item.m_customData.TryGetValue(CoatedKey, out value) &&
                   !string.IsNullOrWhiteSpace(value) &&
                   value != "0" &&
                   !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses the stored coating. The outputs start at zero, and each failed parse leaves its
        /// value at zero. A missing or non-positive damage falls back to the configured base damage
        /// of the stored tier. Returns true only with a positive tier, a positive damage and an
        /// expiry at or above MinimumUnixTimestamp; whether it has expired is left to
        /// IsCoatingActive.
        /// </summary>
        private static bool TryGetCoating(ItemDrop.ItemData item, out int poisonTier, out float poisonDamage, out double expiresAt)
        {
            poisonTier = 0;
            poisonDamage = 0f;
            expiresAt = 0.0;
            if (!HasCoatingMarker(item) || item.m_customData == null)
                return false;

            string tierRaw;
            if (item.m_customData.TryGetValue(CoatingTierKey, out tierRaw)) int.TryParse(tierRaw, out poisonTier);

            string damageRaw;
            if (item.m_customData.TryGetValue(CoatingDamageKey, out damageRaw))
                float.TryParse(damageRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out poisonDamage);

            string expiryRaw;
            if (item.m_customData.TryGetValue(CoatingExpiresKey, out expiryRaw))
                double.TryParse(expiryRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out expiresAt);

            // Example: tier "2" with a damage string that fails to parse gives the standard base
            // dose (17 when unconfigured), without the scaling that ApplyCoating normally stores.
            if (poisonDamage <= 0f && poisonTier > 0)
            {
                PoisonDefinition poison = FindPoisonByTier(poisonTier);
                if (poison != null) poisonDamage = GetPoisonDamage(poison);
            }

            return poisonTier > 0 && poisonDamage > 0f && expiresAt >= MinimumUnixTimestamp;
        }

        /// <summary>
        /// Sums the stack sizes of all matching items, treating negative stacks as zero.
        /// </summary>
        private static int CountPrefab(Inventory inventory, string prefabName)
        {
            if (inventory == null || string.IsNullOrWhiteSpace(prefabName))
                return 0;

            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!ItemMatchesPrefab(item, prefabName)) continue;
                total += Mathf.Max(0, item.m_stack);
            }
            return total;
        }

        /// <summary>
        /// Removes one unit from the first matching stack with a positive count. The item list is
        /// copied first because RemoveItem may change the inventory's list during the loop. Returns
        /// false when no vial is found.
        /// </summary>
        private static bool RemoveOneItemByPrefab(Player player, string prefabName)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null || string.IsNullOrWhiteSpace(prefabName)) return false;

            List<ItemDrop.ItemData> items = inventory.GetAllItems().ToList();
            foreach (ItemDrop.ItemData item in items)
            {
                if (!ItemMatchesPrefab(item, prefabName) || item.m_stack <= 0)
                    continue;

                if (item.m_stack > 1)
                {
                    item.m_stack--;
                }
                else
                {
                    inventory.RemoveItem(item);
                }

                inventory.Changed();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matching uses only the item's drop prefab name, with Clone suffixes stripped and case
        /// ignored; items without a drop prefab never match.
        /// </summary>
        private static bool ItemMatchesPrefab(ItemDrop.ItemData item, string prefabName)
        {
            if (item == null || string.IsNullOrWhiteSpace(prefabName))
                return false;

            try
            {
                if (item.m_dropPrefab != null && SamePrefabName(item.m_dropPrefab.name, prefabName))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Unknown tiers fall back to the standard poison name.
        /// </summary>
        private static string GetPoisonDisplayName(int tier)
        {
            switch (tier)
            {
                case 1: return T("Veneno Drow Débil", LNE_Localization.English("Weak Drow Poison"));
                case 2: return T("Veneno Drow", LNE_Localization.English("Drow Poison"));
                case 3: return T("Veneno Drow Concentrado", LNE_Localization.English("Concentrated Drow Poison"));
                case 4: return T("Veneno de la Matriarca", LNE_Localization.English("Matriarch's Poison"));
                default: return T("Veneno Drow", LNE_Localization.English("Drow Poison"));
            }
        }

        /// <summary>
        /// Blank messages are dropped, and any failure of the message call is swallowed.
        /// </summary>
        private static void ShowCenter(Player player, string message)
        {
            if (player == null || string.IsNullOrWhiteSpace(message)) return;
            try { player.Message(MessageHud.MessageType.Center, message); } catch { }
        }

        /// <summary>
        /// Picks the Spanish or English string according to the selected language; every
        /// player-facing text in this class passes through here.
        /// </summary>
        internal static string T(string spanish, string english)
        {
            return IsSpanish() ? spanish : english;
        }

        /// <summary>
        /// Reads the selected game language, trimmed and lowercased, and treats names starting with
        /// spanish or es as Spanish. No localization instance, or an exception, means English.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                if (Localization.instance == null) return false;
                string lang = Localization.instance.GetSelectedLanguage();
                if (string.IsNullOrWhiteSpace(lang)) return false;
                lang = lang.Trim().ToLowerInvariant();
                return lang.StartsWith("spanish") || lang.StartsWith("es");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns "" for null and the input itself for other blank values. Otherwise it runs the
        /// game localizer, falling back to the raw token if the localizer is unavailable or throws.
        /// </summary>
        private static string LocalizeSafe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value ?? "";
            try { return Localization.instance != null ? Localization.instance.Localize(value) : value; }
            catch { return value; }
        }

        /// <summary>
        /// Each source is checked in its own try block, so an exception in one falls through to the
        /// next. The method returns true as soon as any source names a drow alias.
        /// </summary>
        internal static bool IsDrow(Player player)
        {
            if (player == null) return false;

            // The race status effect is checked first, then the stored race data,
            // the racial equipment item and finally the ZDO race value.
            try
            {
                if (player.GetSEMan() != null &&
                    player.GetSEMan().HaveStatusEffect(RaceStatusEffect.GetStableHashCode()))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (player.m_customData != null)
                {
                    string raceData;
                    if (player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out raceData) &&
                        IsDrowAlias(raceData))
                        return true;

                    string lockedRace;
                    if (player.m_customData.TryGetValue("LNE_LOCKED_RACE_PREFAB", out lockedRace) &&
                        IsDrowAlias(lockedRace))
                        return true;
                }
            }
            catch
            {
            }

            try
            {
                ObleTo.Systems.LNE_RacialEquipment core =
                    player.GetComponent<ObleTo.Systems.LNE_RacialEquipment>();
                ItemDrop.ItemData realItem = core != null ? core.CurrentRaceItem : null;
                if (realItem != null)
                {
                    if (IsDrowAlias(realItem.m_dropPrefab?.name) ||
                        IsDrowAlias(realItem.m_shared?.m_name))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                ZNetView view = player.GetComponent<ZNetView>();
                ZDO zdo = view?.GetZDO();
                if (zdo != null)
                {
                    string raceHash = zdo.GetString(
                        ObleTo.Systems.LNE_RacialEquipment.ZdoRacePrefabHash, "");
                    if (IsDrowAlias(raceHash))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Accepts the potion prefab, the race prefab, the plain word drow and the status effect
        /// name, after stripping Clone suffixes and ignoring case.
        /// </summary>
        private static bool IsDrowAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string clean = CleanUnityName(value);
            return string.Equals(clean, DrowPotionAlias, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(clean, DrowRaceAlias, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(clean, "drow", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(clean, RaceStatusEffect, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SamePrefabName(string a, string b)
        {
            return string.Equals(CleanUnityName(a), CleanUnityName(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the value and strips any number of trailing (Clone) suffixes. Example: "
        /// Eikthyr(Clone)(Clone) " becomes "Eikthyr". Blank input returns "".
        /// </summary>
        private static string CleanUnityName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string clean = value.Trim();
            while (clean.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                clean = clean.Substring(0, clean.Length - "(Clone)".Length).Trim();
            return clean;
        }

        /// <summary>
        /// One crafting ingredient, a prefab name and an amount; RegisterPoisonItem skips entries
        /// with a blank name or non-positive amount.
        /// </summary>
        private readonly struct RequiredIngredient
        {
            internal readonly string Prefab;
            internal readonly int Amount;

            internal RequiredIngredient(string prefab, int amount)
            {
                Prefab = prefab;
                Amount = amount;
            }
        }

        /// <summary>
        /// Per-frame driver, run for the local player only. The HUD is updated before the death
        /// check so it can hide while dead. Recipe refresh and the expiry sweep are throttled to
        /// once per interval. The shortcut triggers coating only when the system is enabled and no
        /// chat, console, menu or inventory screen has input.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdateDrowPoisonPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;

                UpdateAbilityHud(__instance);
                if (__instance.IsDead()) return;

                if (Time.time >= _nextRecipeRefresh)
                {
                    _nextRecipeRefresh = Time.time + RecipeRefreshInterval;
                    RefreshPoisonRecipeAvailability(__instance, false);
                }

                if (Time.time >= _nextCleanup)
                {
                    _nextCleanup = Time.time + CoatingCleanupInterval;
                    CleanupExpiredCoatings(__instance);
                }

                if (!IsSystemEnabled() || !CoatingShortcutPressed()) return;
                if (GameplayInputBlocked()) return;

                TryCoatCurrentWeapon(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerSpawnedDrowPoisonPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // Keep the unlockable coating derived from persistent boss credits, but
                // do not resurrect a temporary HUD/status timer from an older session.
                _cooldownUntil = 0f;
                _activeCooldownDuration = 0f;
                CleanupExpiredCoatings(__instance);
                RefreshPoisonRecipeAvailability(__instance, true);
                UpdateAbilityHud(__instance);
            }
        }

        /// <summary>
        /// Each check has its own try block, so one failing UI query does not skip the others; any
        /// true check blocks the shortcut.
        /// </summary>
        private static bool GameplayInputBlocked()
        {
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; } catch { }
            try { if (Console.IsVisible()) return true; } catch { }
            try { if (Menu.IsVisible()) return true; } catch { }
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true; } catch { }
            return false;
        }

        /// <summary>
        /// The prefix runs before the death is processed, and only for the local player: it resets
        /// the cooldown, removes coatings and hides the HUD. The postfix runs for every dying
        /// character and passes it to AwardBossProgress.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CharacterDeathDrowPoisonPatch
        {
            private static void Prefix(Character __instance)
            {
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer)
                {
                    _cooldownUntil = 0f;
                    _activeCooldownDuration = 0f;
                    // A prepared coating does not survive death.
                    ClearAllCoatings(player);
                    HideAbilityHud();
                }
            }

            private static void Postfix(Character __instance)
            {
                AwardBossProgress(__instance);
            }
        }

        /// <summary>
        /// Prefix and postfix use the lowest Harmony priority on Character.Damage. The prefix
        /// decides whether this hit consumes a coating and computes the dose; the postfix delivers
        /// that dose once the original damage has run.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CharacterDamageDrowPoisonPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit, out PendingPoisonHit __state)
            {
                __state = null;
                // Returns early for the secondary poison hit itself, for non-player or non-drow
                // attackers, and for hits with no total damage, so zero-damage hits never consume
                // a coating.
                if (_applyingPoisonSecondaryHit || !IsSystemEnabled() || __instance == null || hit == null)
                    return;

                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || !IsDrow(attacker) || hit.GetTotalDamage() <= 0f)
                    return;

                // Protected players, dead targets and tamed targets are skipped before any coating
                // is read.
                if (!CanDamage(attacker, __instance)) return;
                if (__instance.IsDead()) return;
                try { if (__instance.IsTamed()) return; } catch { }

                int bossTier = GetBossTier(attacker);
                ItemDrop.ItemData weapon = ResolveCoatedWeaponForHit(attacker, hit, bossTier);
                if (weapon == null) return;

                int tier;
                float desiredPoison;
                double expiresAt;
                if (!TryGetCoating(weapon, out tier, out desiredPoison, out expiresAt))
                    return;

                // A coating found expired at hit time is cleared here without dealing any poison.
                if (!IsCoatingActive(expiresAt))
                {
                    ClearCoating(weapon);
                    return;
                }

                bool knife = IsKnife(weapon);
                // integration is the Between weight over tiers 6 to 8. It moves the knife bonus
                // and the armor penetration from their base config values toward the Fader values.
                float integration = LNE_DeepNorthProgress.Between(bossTier, 6, 8);

                // Example with defaults and integration 0: a knife gets 1 + 0.20 = 1.2. A precise
                // knife strike then gets 1.2 × 1.2 = 1.44, so a stored dose of 17 becomes 24.48.
                // Non-knife weapons start at 1.
                float multiplier = knife
                    ? 1f + Mathf.Lerp(
                        ConfigValue(LNE_RaceServerConfig.DrowKnifePoisonBonus, 0.20f),
                        ConfigValue(LNE_RaceServerConfig.DrowFaderKnifePoisonBonus, 0.25f),
                        integration)
                    : 1f;

                // Precise strikes require tier 6 as well as the stealth conditions in
                // IsPreciseStrike.
                bool precise = bossTier >= 6 && IsPreciseStrike(attacker, __instance);
                if (precise)
                {
                    multiplier *= 1f + ConfigValue(
                        LNE_RaceServerConfig.DrowPrecisePoisonBonus,
                        0.20f);
                }

                // A negative product is clamped to 0, and the postfix then drops the hit.
                float effectivePoison = Mathf.Max(0f, desiredPoison * multiplier);

                float armorPenetration = 0f;
                if (precise)
                {
                    // Penetration blends from DrowPreciseArmorPenetration (0.20) toward 0.30 for
                    // knives or 0.25 for other weapons. It is applied with Max to the shared
                    // CharacterArmorPenSetupPatch value, so this code only raises it, and it is
                    // also kept in the state.
                    armorPenetration = Mathf.Lerp(
                        ConfigValue(LNE_RaceServerConfig.DrowPreciseArmorPenetration, 0.20f),
                        ConfigValue(
                            knife ? LNE_RaceServerConfig.DrowFaderKnifeArmorPenetration : LNE_RaceServerConfig.DrowFaderArmorPenetration,
                            knife ? 0.30f : 0.25f),
                        integration);
                    CharacterArmorPenSetupPatch.globalArmorPenetration =
                        Mathf.Max(CharacterArmorPenSetupPatch.globalArmorPenetration, armorPenetration);
                }

                // A hit without a point uses the target's centre. A near-zero direction falls back
                // to the attacker's facing before normalizing.
                Vector3 point = hit.m_point != Vector3.zero
                    ? hit.m_point
                    : __instance.GetCenterPoint();
                Vector3 direction = point - attacker.GetCenterPoint();
                if (direction.sqrMagnitude < 0.001f) direction = attacker.transform.forward;
                direction.Normalize();

                // The coating is consumed here; the stored dose is applied as a
                // separate poison hit after the original damage.
                ClearCoating(weapon);
                try
                {
                    // The inventory is notified that the weapon's data changed; a failure here is
                    // ignored so the pending hit is still built.
                    attacker.GetInventory()?.Changed();
                }
                catch
                {
                }

                __state = new PendingPoisonHit
                {
                    Attacker = attacker,
                    Weapon = weapon,
                    Target = __instance,
                    Skill = hit.m_skill,
                    Point = point,
                    Direction = direction,
                    DesiredPoison = effectivePoison,
                    Precise = precise,
                    PreciseArmorPenetration = armorPenetration
                };
            }

            /// <summary>
            /// Runs after the original damage. __state is null whenever the prefix skipped, so only
            /// hits that consumed a coating reach ApplySecondaryPoisonHit.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance, HitData hit, PendingPoisonHit __state)
            {
                if (__state == null || __state.Attacker == null || __state.Target == null ||
                    __state.DesiredPoison <= 0f)
                {
                    return;
                }

                ApplySecondaryPoisonHit(__state);
            }
        }

        /// <summary>
        /// Targets every declared GetTooltip overload on ItemData that returns a string, and
        /// appends coating lines for items with an active coating.
        /// </summary>
        [HarmonyPatch]
        private static class DrowCoatingTooltipPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                    .Where(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string));
            }

            /// <summary>
            /// Only items with a parsed coating and time left get the extra lines: the poison name
            /// with remaining seconds rounded up, and the stored dose with at most one decimal.
            /// Example: 24.48 prints as 24.5.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                if (__instance == null || string.IsNullOrEmpty(__result)) return;

                int tier;
                float damage;
                double expiresAt;
                if (!TryGetCoating(__instance, out tier, out damage, out expiresAt))
                    return;

                float remaining = GetCoatingRemaining(expiresAt);
                if (remaining <= 0f) return;

                string name = GetPoisonDisplayName(tier);
                __result += "\n<color=#68A85B>☠ " +
                    T("Arma impregnada", LNE_Localization.English("Poisoned weapon")) + ": " + name +
                    " — " + Mathf.CeilToInt(remaining) + "s</color>\n" +
                    "<color=#8DBA7D>" +
                    T("Siguiente golpe válido: " + damage.ToString("0.#") + " de veneno base.",
                      LNE_Localization.English("Next valid hit: ") + damage.ToString("0.#") +
                      LNE_Localization.English(" base poison.")) +
                    "</color>";
            }
        }
    }
}
