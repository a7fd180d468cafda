/*
 * Registers lineage potion items from the "obleto" asset bundle and answers which lineage prefabs
 * may be equipped, picked at the mirror, or shown with another prefab's size, model, icon or look.
 * Each successful Register or RegisterMirrorLineage call adds the prefab to RegisteredPrefabs. A
 * mirror prefab that fails to load goes into MissingMirrorPrefabs. IsAvailable and CanEquip read
 * both sets, so their answers depend on RegisterItems having run first. The file also adds an
 * "eternaladmin" console command for admins or hosts, and stores the chosen creation lineage in
 * the player's custom data.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using ItemManager;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;

namespace ObleTo.Systems
{
    internal static class LNE_CreatorLineages
    {
        /// <summary>
        /// CanEquip grants this prefab only to the local player while that player is admin or host;
        /// every other cosmetic lineage needs only a non-null player.
        /// </summary>
        internal const string EternalAdmin = "LNE_EternalAdmin";
        internal const string NaturalTroll = "LNE_Naturaltroll";
        /// <summary>
        /// Key in Player.m_customData under which RememberCreation stores the creator-only lineage;
        /// each new creation overwrites the previous value.
        /// </summary>
        private const string CreationKey = "LNE_CreatedWithLineage";
        /// <summary>
        /// Filled only when a registration finishes, so a cosmetic prefab whose bundle asset failed
        /// to load never passes IsAvailable.
        /// </summary>
        private static readonly HashSet<string> RegisteredPrefabs = new(StringComparer.Ordinal);
        /// <summary>
        /// Filled by failed mirror registrations and by MarkMissing; any name in here fails
        /// IsAvailable, cosmetic or not.
        /// </summary>
        private static readonly HashSet<string> MissingMirrorPrefabs = new(StringComparer.Ordinal);
        /// <summary>
        /// Creation lineages, which CanSelectAtMirror always refuses; EternalAdmin is not listed,
        /// so it is not treated as one.
        /// </summary>
        private static readonly HashSet<string> CreatorOnlyPrefabs = new(StringComparer.Ordinal) { "LNE_Fuling", "LNE_Naturaltroll", "LNE_DvergrEspecial", "LNE_Elves", "LNE_Krigenrace", "LNE_Humans" };
        /// <summary>
        /// Being a key here is what makes a prefab "cosmetic" for IsCosmetic, CanEquip and
        /// IsAvailable. Register also uses the value as the icon source when IconSources has no
        /// entry. Any prefab given to Register with a non-empty icon must therefore be a key here
        /// or in IconSources, or the indexer throws.
        /// </summary>
        internal static readonly Dictionary<string, string> SizeSources = new(StringComparer.Ordinal) { { "LNE_DvergrEspecial", "LNE_Dvergr" }, { "LNE_Humans", "LNE_MIDGAR" }, { "LNE_Fuling", "LNE_FulingRace" }, { "LNE_Naturaltroll", "LNE_Jotun" }, { "LNE_Elves", "LNE_potionelf" }, { "LNE_Krigenrace", "LNE_Krigen" }, { "LNE_EternalAdmin", "LNE_Eternal" } };
        /// <summary>
        /// Only "LNE_Fuling" is remapped, to "LNE_FulingRace"; ModelSource returns any other name
        /// unchanged and returns null for null.
        /// </summary>
        internal static readonly Dictionary<string, string> ModelSources = new(StringComparer.Ordinal) { { "LNE_Fuling", "LNE_FulingRace" } };
        private static readonly Dictionary<string, string> IconSources = new(StringComparer.Ordinal) { { "LNE_Naturaltroll", "LNE_Troll" } };
        /// <summary>
        /// Maps a mirror potion to the creator lineage whose look it borrows, e.g. "LNE_TrollRace"
        /// gives "LNE_Naturaltroll"; unmapped names come back unchanged.
        /// </summary>
        internal static readonly Dictionary<string, string> AppearanceSources = new(StringComparer.Ordinal) { { "LNE_TrollRace", "LNE_Naturaltroll" }, { "LNE_ELvenrace", "LNE_Elves" } };
        internal static string ModelSource(string prefab) => prefab != null && ModelSources.TryGetValue(prefab, out var s) ? s : prefab;
        internal static string AppearanceSource(string prefab) => prefab != null && AppearanceSources.TryGetValue(prefab, out var s) ? s : prefab;
        internal static bool IsCosmetic(string prefab) => prefab != null && SizeSources.ContainsKey(prefab);
        internal static bool IsCreationLineage(string prefab) => prefab != null && CreatorOnlyPrefabs.Contains(prefab);
        internal static bool CanSelectAtMirror(Player player, string prefab) => !IsCreationLineage(prefab) && CanEquip(player, prefab);
        internal static void MarkMissing(string prefab) { if (!string.IsNullOrEmpty(prefab)) MissingMirrorPrefabs.Add(prefab); }
        /// <summary>
        /// A null name passes both clauses and yields true. A non-cosmetic name is true unless
        /// marked missing. A cosmetic name such as "LNE_Humans" is true only after Register
        /// succeeded for it.
        /// </summary>
        internal static bool IsAvailable(string prefab) => (prefab is null || !MissingMirrorPrefabs.Contains(prefab)) && (!IsCosmetic(prefab) || RegisteredPrefabs.Contains(prefab));
        /// <summary>
        /// False when there is no local player or no network instance, e.g. in the main menu.
        /// </summary>
        internal static bool IsLocalAdmin => Player.m_localPlayer != null && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        /// <summary>
        /// Records nothing for null players or non-creation prefabs, and creates the custom data
        /// dictionary on first use.
        /// </summary>
        internal static void RememberCreation(Player player, string prefab)
        {
            if (player == null || !IsCreationLineage(prefab)) return;
            player.m_customData ??= new Dictionary<string, string>();
            player.m_customData[CreationKey] = prefab;
        }

        /// <summary>
        /// Non-cosmetic prefabs, including null, always pass. Cosmetic ones must be available and
        /// enabled in the server race config. "LNE_Humans" with a non-null player passes, while
        /// EternalAdmin also requires the local player to be admin.
        /// </summary>
        internal static bool CanEquip(Player player, string prefab)
        {
            if (!IsCosmetic(prefab)) return true;
            if (!IsAvailable(prefab) || !LNE_RaceServerConfig.IsRaceEnabled(prefab)) return false;
            return prefab == EternalAdmin ? (player == Player.m_localPlayer && IsLocalAdmin) : player != null;
        }

        /// <summary>
        /// Chosen by language on every read, so a language switch takes effect without
        /// re-registering.
        /// </summary>
        internal static string UnavailableMessage => LNE_Localization.IsSpanish
            ? "Este linaje no está disponible o está deshabilitado; EternalAdmin requiere ser administrador del mundo." : "This lineage is unavailable or disabled; EternalAdmin requires world administrator access.";
        internal static string MirrorUnavailableMessage => LNE_Localization.IsSpanish
            ? "Este linaje no se elige desde el espejo. Puedes equipar su objeto dentro del mundo." : "This lineage cannot be selected at the mirror. You can equip its item in the world.";

        /// <summary>
        /// Args[0] is the command word itself, so only "eternaladmin" or "eternaladmin me" (any
        /// case) reach the race change. Longer or different argument lists print the usage line.
        /// </summary>
        internal static void RegisterAdminCommand()
        {
            new Terminal.ConsoleCommand("eternaladmin", "eternaladmin me: administrator-only cosmetic Eternal.", args =>
            {
                // Permission, availability and config are checked before the arguments, so a
                // non-admin gets the requirement message whatever they typed.
                if (!IsLocalAdmin || !IsAvailable(EternalAdmin) || !LNE_RaceServerConfig.IsRaceEnabled(EternalAdmin)) { args.Context.AddString(LNE_Localization.IsSpanish ? "EternalAdmin requiere ser administrador o anfitrión, estar habilitado en el cfg y tener su prefab instalado." : "EternalAdmin requires administrator or host access, an enabled cfg entry and its installed prefab."); return; }
                if (args.Args.Length > 2 || (args.Args.Length == 2 && !string.Equals(args.Args[1], "me", StringComparison.OrdinalIgnoreCase))) { args.Context.AddString("eternaladmin me"); return; }
                // A false result means the race lock system refused or could not apply the change,
                // and the generic unavailable text is shown.
                bool changed = LNE_RaceLockSystem.AdminForceSetLocalRace(Player.m_localPlayer, EternalAdmin, showMessage: true);
                if (!changed) args.Context.AddString(UnavailableMessage);
            });
        }

        /// <summary>
        /// Mirror lineages are registered with "$item_" name tokens and their given equip effect.
        /// Creator lineages go through Register, which resolves icons from SizeSources or
        /// IconSources.
        /// </summary>
        internal static void RegisterItems()
        {
            RegisterMirrorLineage("LNE_TrollRace", "Natural Troll Potion", "Poción de Troll Natural", "Natural Troll lineage. Only its movement-speed penalty is active for now.", "Linaje de Troll Natural. Por ahora solo tiene su penalización de velocidad.", EffectRegister.naturalTrollRaceEffect);
            RegisterMirrorLineage("LNE_ELvenrace", "Elven Potion", "Poción de Elven", "Elven lineage. No racial bonuses for now.", "Linaje Elven. Por ahora no tiene bonificaciones raciales.", null);
            RegisterMirrorLineage("LNE_Krigen", "Krigen Potion", "Poción de Krigen", "Forged in battle and hardened by the harsh lands of Valheim, the Krigen are a race of fierce warriors, known for their unmatched strength, relentless courage, and thirst for glory. They live for honor, conquest, and the thrill of combat. For a Krigen, dying in battle is not a defeat; it is the ultimate path to Valhalla.",
                                  "Forjados en la batalla y templados por las duras tierras de Valheim, los Krigen son una raza de fieros guerreros, conocidos por su fuerza incomparable, su valor inquebrantable y su sed de gloria. Viven por el honor, la conquista y la emoción del combate. Para un Krigen, morir en batalla no es una derrota; es el camino supremo hacia el Valhalla.", EffectRegister.krigenRaceEffect);
            RegisterMirrorLineage("LNE_Draconian", "Draconian Potion", "Poción de Draconiano", "Draconian lineage. No racial bonuses for now.", "Linaje Draconiano. Por ahora no tiene bonificaciones raciales.", null);
            Register("LNE_DvergrEspecial", "Dverger Potion", "Poción de Dverger", "DvergrIcon.png",
                    "The Dvergers, who settled deep within the Black Forest, became masters of crafting, mining, and construction. Their underground halls stood as symbols of strength, knowledge, and creation.",
                    "Los Dvergers, que se asentaron en las profundidades del Bosque Negro, se convirtieron en maestros de la artesanía, la minería y la construcción. Sus salones subterráneos se alzaban como símbolos de fuerza, conocimiento y creación.");
            Register("LNE_Fuling", "Fuling Potion", "Poción de Fuling", "GoblinIcon.png",
                    "The Fullings, shaped by the harsh swamps, became an advanced lineage known for survival, engineering, and warfare. Hidden beneath the mist, their ancient cities rose from forgotten ruins.",
                    "Los Fullings, forjados por los duros pantanos, se convirtieron en un linaje avanzado conocido por su supervivencia, ingeniería y arte de la guerra. Ocultas bajo la niebla, sus antiguas ciudades se alzaron sobre ruinas olvidadas.");
            Register("LNE_Elves", "Elf Potion", "Poción de Elfo", "ElfIcon.png",
                    "The Elves, who made their home among the frozen northern mountains, became wise warriors and guardians of ancient knowledge. They believed the mountains carried the voices of the old gods.",
                    "Los Elfos, que establecieron su hogar entre las heladas montañas del norte, se convirtieron en sabios guerreros y guardianes del conocimiento ancestral. Creían que las montañas transmitían las voces de los antiguos dioses.");
            Register("LNE_Humans", "Human Potion", "Poción de Humano", "HumanIcon.png",
                    "The Humans, who remained in the fertile meadows, preserved the oldest Viking traditions — farming, sailing, exploration, and honor. They became the keepers of the ancient ways.",
                    "Los Humanos, que permanecieron en las fértiles praderas, conservaron las tradiciones vikingas más antiguas: la agricultura, la navegación, la exploración y el honor. Se convirtieron en los guardianes de las costumbres ancestrales.");
            Register(NaturalTroll, "Natural Troll Potion", "Poción de Troll Natural", "TrollIcon.png",
                    "The Natural Trolls are the old giants of the deep forests: huge, heavy and slow, they carry the strength of the land itself.",
                    "Los Trolls Naturales son los viejos gigantes de los bosques profundos: enormes, pesados y lentos, llevan en el cuerpo la fuerza de la tierra.");
            Register("LNE_Krigenrace", "Krigen", "Krigen", null,
                "Forged in battle and hardened by the harsh lands of Valheim, the Krigen are a race of fierce warriors, known for their unmatched strength, relentless courage, and thirst for glory. They live for honor, conquest, and the thrill of combat. For a Krigen, dying in battle is not a defeat; it is the ultimate path to Valhalla.",
                "Forjados en la batalla y templados por las duras tierras de Valheim, los Krigen son una raza de fieros guerreros, conocidos por su fuerza incomparable, su valor inquebrantable y su sed de gloria. Viven por el honor, la conquista y la emoción del combate. Para un Krigen, morir en batalla no es una derrota; es el camino supremo hacia el Valhalla.");
            Register(EternalAdmin, "Eternal Admin Potion", "Poción de Eterno Admin", "EternalIcon.png",
                     "An Eternal lineage reserved for administrators. No racial abilities or bonuses.",
                     "Un linaje Eterno reservado para administradores. Sin habilidades ni bonificaciones raciales.");
        }

        /// <summary>
        /// Unlike RegisterMirrorLineage, a load failure here only logs. The prefab is not added to
        /// MissingMirrorPrefabs, and it stays unavailable only because it never enters
        /// RegisteredPrefabs.
        /// </summary>
        private static void Register(string prefab, string englishName, string spanishName, string icon,
                              string englishDescription, string spanishDescription)
        {
            var assetBundle = PrefabManager.RegisterAssetBundle("obleto", "assets");
            var original = assetBundle != null ? assetBundle.LoadAsset<GameObject>(prefab) : null;
            // An asset without an ItemDrop is treated the same as a missing asset, because every
            // later step reads ItemDrop data.
            if (original == null || original.GetComponent<ItemDrop>() == null) { Debug.LogWarning("[LNE CreatorLineages] Missing bundled prefab: " + prefab); return; }

            // Configurable is disabled, so ItemManager exposes no config for these items.
            var item = new Item(assetBundle, prefab) { Configurable = Configurability.Disabled };
            // Only this prefab gets "$item_" tokens here, the same scheme RegisterMirrorLineage
            // applies, before the localized name and description are attached.
            if (prefab == "LNE_Krigenrace")
            {
                var cosmeticShared = item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                cosmeticShared.m_name = "$item_" + prefab;
                cosmeticShared.m_description = "$item_" + prefab + "_description";
            }
            item.Name.English(englishName).Spanish(spanishName);
            item.Description.English(englishDescription).Spanish(spanishDescription);
            var prefabItem = item.Prefab.GetComponent<ItemDrop>().m_itemData;
            var shared = prefabItem.m_shared;
            // All stats are stripped first. The Natural Troll's equip effect is set afterwards
            // because ResetItemStats nulls m_equipStatusEffect.
            ResetItemStats(shared);
            if (prefab == NaturalTroll) shared.m_equipStatusEffect = EffectRegister.naturalTrollRaceEffect;
            if (!string.IsNullOrEmpty(icon))
            {
                // "LNE_Naturaltroll" takes its icons from "LNE_Troll" through IconSources;
                // "LNE_Elves" falls back to SizeSources and uses "LNE_potionelf".
                string iconSourcePrefab = IconSources.TryGetValue(prefab, out var iconSource) ? iconSource : SizeSources[prefab];
                var sourceItem = assetBundle.LoadAsset<GameObject>(iconSourcePrefab)?.GetComponent<ItemDrop>()?.m_itemData;
                var sourceIcons = sourceItem?.m_shared?.m_icons;
                // The source array is cloned so that later changes to this item's icon array do
                // not touch the source item's array; the sprites themselves stay shared.
                if (sourceIcons != null && sourceIcons.Length > 0) prefabItem.m_shared.m_icons = (Sprite[])sourceIcons.Clone();
                else { var sprite = LNE_EmbeddedIconLoader.LoadSprite(icon); if (sprite != null) prefabItem.m_shared.m_icons = new[] { sprite }; }
            }
            // Added last, so a prefab counts as registered only after its name, stats and icons
            // were set.
            RegisteredPrefabs.Add(prefab);
        }

        /// <summary>
        /// A load failure is recorded in MissingMirrorPrefabs, which makes IsAvailable reject the
        /// name even though mirror lineages are not cosmetic.
        /// </summary>
        private static void RegisterMirrorLineage(string prefab, string englishName, string spanishName,
            string englishDescription, string spanishDescription, StatusEffect effect)
        {
            var assetBundle = PrefabManager.RegisterAssetBundle("obleto", "assets");
            var original = assetBundle != null ? assetBundle.LoadAsset<GameObject>(prefab) : null;
            if (original == null || original.GetComponent<ItemDrop>() == null)
            {
                Debug.LogWarning("[LNE Lineages] Missing bundled prefab: " + prefab);
                MissingMirrorPrefabs.Add(prefab);
                return;
            }

            var item = new Item(assetBundle, prefab) { Configurable = Configurability.Disabled };
            var shared = item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + prefab;
            shared.m_description = "$item_" + prefab + "_description";
            item.Name.English(englishName).Spanish(spanishName);
            item.Description.English(englishDescription).Spanish(spanishDescription);
            ResetItemStats(shared);
            // Set after ResetItemStats, which clears it; a null effect leaves the lineage without
            // an equip effect.
            shared.m_equipStatusEffect = effect;
            RegisteredPrefabs.Add(prefab);
        }

        /// <summary>
        /// Zeroes armor, movement, stamina, eitr, heat, food and weight values. Clears set bonus
        /// and all three status effect slots, and replaces the damage modifiers with an empty list.
        /// The potion item itself therefore grants nothing, and any effect must be assigned after
        /// this call.
        /// </summary>
        private static void ResetItemStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_consumeStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_armor = 0f;
            shared.m_armorPerLevel = 0f;
            shared.m_movementModifier = 0f;
            shared.m_eitrRegenModifier = 0f;
            shared.m_homeItemsStaminaModifier = 0f;
            shared.m_heatResistanceModifier = 0f;
            shared.m_jumpStaminaModifier = 0f;
            shared.m_attackStaminaModifier = 0f;
            shared.m_blockStaminaModifier = 0f;
            shared.m_dodgeStaminaModifier = 0f;
            shared.m_swimStaminaModifier = 0f;
            shared.m_sneakStaminaModifier = 0f;
            shared.m_runStaminaModifier = 0f;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodRegen = 0f;
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            shared.m_weight = 0f;
        }
    }
}
