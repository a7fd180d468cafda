/*
 * Sets up the plugin's single configuration file, registers the lineage potions and the cosmetic
 * hair, beard, eyebrow and ear items from the obleto asset bundle, attaches a race status effect
 * to each potion, and starts the helper systems before Harmony patches are applied. Awake runs in
 * a fixed order. First it resets the file if another version wrote it and turns off saving on
 * every bind. Then it binds entries through config, which renames groups with
 * ResolveConfigIdentity and registers them with ServerSync. Last, it saves once and starts a file
 * watcher that reloads the file after outside edits. The Unity update callbacks pass each frame on
 * to the mount system.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;
using ServerSync;
using LocalizationManager;
using ItemManager;
using JetBrains.Annotations;
using ObleTo.Systems;


namespace ObleTo
{
    /// <summary>
    /// These literals equal ModGUID and ModVersion. Keep them the same, because ResetOutdatedConfig
    /// and the ServerSync version handshake read ModVersion, not this attribute.
    /// </summary>
    [BepInPlugin("Norvalio.ObleTo", "ObleTo", "1.0.8")]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    public class ObleToPlugin : BaseUnityPlugin
    {

        internal const string ModName = "ObleTo";
        internal const string ModVersion = "1.0.8";
        internal const string Author = "Norvalio";
        /// <summary>
        /// Built as Author.ModName. It names both the Harmony instance and the ServerSync channel,
        /// so the patches and the synced entries share one identifier.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// ReadConfigVersion searches the raw file for this section name and the key below with an
        /// ordinal, case-sensitive match. If either string is renamed, every saved file looks
        /// outdated and is emptied on the next start.
        /// </summary>
        private const string ConfigVersionSection = "01 - General";
        private const string ConfigVersionKey = "Configuration Version";
        /// <summary>
        /// Bound in InitializeUnifiedConfig. It stays null until Awake reaches that step, so
        /// nothing should read it earlier.
        /// </summary>
        private ConfigEntry<string> _configVersionEntry = null;
        /// <summary>
        /// Filled by SetupWatcher and emptied by OnDestroy, which disposes each watcher so no
        /// reload event fires after the plugin is gone.
        /// </summary>
        private readonly List<FileSystemWatcher> _configWatchers = new List<FileSystemWatcher>();
        private readonly Harmony _harmony = new(ModGUID);

        internal static string ConnectionError = "";
        /// <summary>
        /// Public and static so other systems can write under the same "ObleTo" source as this
        /// class.
        /// </summary>
        public static readonly ManualLogSource ObleToLogger =
            BepInEx.Logging.Logger.CreateLogSource("ObleTo");

        /// <summary>
        /// Shared ServerSync hub for this mod. Every entry created through config is added to it,
        /// and ServerSync uses the current and minimum version values, both ModVersion here, in its
        /// client and server version handshake.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };
        /// <summary>
        /// Created in Awake and handed to AddLockingConfigEntry. The null-forgiving initializer
        /// only silences the compiler until then.
        /// </summary>
        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        private static ConfigEntry<Toggle> _recipeIsActiveConfig = null!;
        /// <summary>
        /// Maps legacy group names and item prefab names to numbered sections. The numbers make
        /// sections sort by topic, and each race's stats, abilities and recipe toggle land in one
        /// section. Lookups ignore case. For example, "race - tauren" and "LNE_Tauren" both resolve
        /// to "14 - Tauren". Because the initializer uses indexer assignment, a repeated key would
        /// silently overwrite the earlier value instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, string> ConfigCategoryAliases =
            new(StringComparer.OrdinalIgnoreCase)
        {
            ["1 - General"] = "01 - General",
            ["0 - Server Race Availability"] = "02 - Race Availability",
            ["2 - Combat"] = "03 - Combat Balance",
            ["2 - Combat Balance"] = "03 - Combat Balance",
            ["Racial Commands"] = "04 - Racial Commands",
            ["Race Progression - Shared"] = "05 - Race Progression",

            ["Race - Human"] = "10 - Human",
            ["LNE_Human"] = "10 - Human",
            ["LNE_MIDGAR"] = "10 - Human",
            ["Race - Dwarf"] = "11 - Dwarf",
            ["Race Passive - Dwarf Mining"] = "11 - Dwarf",
            ["Race Passive - Dwarf Forge"] = "11 - Dwarf",
            ["LNE_Enano"] = "11 - Dwarf",
            ["Race - Dvergr"] = "12 - Dvergr",
            ["Race Passive - Dvergr"] = "12 - Dvergr",
            ["LNE_Dvergr"] = "12 - Dvergr",
            ["Race - Undead"] = "13 - Undead",
            ["Race - Draugr"] = "13 - Undead",
            ["Race Passive - Undead Corpse Feast"] = "13 - Undead",
            ["Race Progression - Undead Corrupted Flesh"] = "13 - Undead",
            ["LNE_Nomuerto"] = "13 - Undead",
            ["LNE_Draugr"] = "13 - Undead",
            ["Race - Tauren"] = "14 - Tauren",
            ["Race Special - Tauren Stomp"] = "14 - Tauren",
            ["Race Special - Tauren Stun"] = "14 - Tauren",
            ["LNE_Tauren"] = "14 - Tauren",
            ["LNE_Minotaur"] = "14 - Tauren",
            ["Race - Werewolf"] = "15 - Werewolf",
            ["Race Form - Werewolf"] = "15 - Werewolf",
            ["Race Special - Werewolf"] = "15 - Werewolf",
            ["Race Special - Werewolf Claw"] = "15 - Werewolf",
            ["Race Special - Werewolf Transform"] = "15 - Werewolf",
            ["Race Special - Werewolf Moon Curse"] = "15 - Werewolf",
            ["Race Passive - Werewolf Hunt"] = "15 - Werewolf",
            ["Race Special - Werewolf Moon Combat"] = "15 - Werewolf",
            ["LNE_Werewolf"] = "15 - Werewolf",
            ["Race - Ulfbjorn"] = "16 - Ulfbjorn",
            ["Race Form - Ulfbjorn Bear"] = "16 - Ulfbjorn",
            ["Race Form - Ulfbjorn Ulv"] = "16 - Ulfbjorn",
            ["Race Special - Ulfbjorn Forms"] = "16 - Ulfbjorn",
            ["Race Special - Ulfbjorn Combat"] = "16 - Ulfbjorn",
            ["LNE_Ulfbjorn"] = "16 - Ulfbjorn",
            ["Race - Eternal"] = "17 - Eternal",
            ["Race Passive - Eternal Immortality"] = "17 - Eternal",
            ["Race Special - Eternal Ethereal Form"] = "17 - Eternal",
            ["LNE_Eternal"] = "17 - Eternal",
            ["Race - Jotun"] = "18 - Jotun",
            ["Race Special - Jotun Primordial Boulder"] = "18 - Jotun",
            ["LNE_Jotun"] = "18 - Jotun",
            ["Race - Goblin"] = "19 - Goblin",
            ["Race Passive - Goblin Gold Instinct"] = "19 - Goblin",
            ["Race Passive - Goblin Nimble Fingers"] = "19 - Goblin",
            ["Race Passive - Goblin Quick Hands"] = "19 - Goblin",
            ["Race Passive - Goblin Raider"] = "19 - Goblin",
            ["LNE_Goblin"] = "19 - Goblin",
            ["LNE_FulingRace"] = "19 - Goblin",
            ["LNE_GoblinHumanoid"] = "19 - Goblin",
            ["Race - Vile Orc"] = "20 - Vile Orc",
            ["Race Special - Vile Orc Fel Corruption"] = "20 - Vile Orc",
            ["LNE_Orcovil"] = "20 - Vile Orc",
            ["Race - Green Orc"] = "21 - Green Orc",
            ["LNE_Orcoverde"] = "21 - Green Orc",
            ["LNE_Orctraditional"] = "21 - Green Orc",
            ["Race - Black Orc"] = "22 - Urukai",
            ["LNE_OrcoUrukai"] = "22 - Urukai",
            ["Race - Troll"] = "23 - Troll",
            ["Abilities - Troll Tribal"] = "23 - Troll",
            ["LNE_Troll"] = "23 - Troll",
            ["Race - High Elf"] = "30 - High Elf",
            ["Race Special - High Elf Arcane Mastery"] = "30 - High Elf",
            ["LNE_potionelf"] = "30 - High Elf",
            ["Race - Dark Forest Elf"] = "31 - Dark Forest Elf",
            ["Race Special - Dark Forest Elf Moon Grace"] = "31 - Dark Forest Elf",
            ["LNE_potionelfodelbosqueoscuro"] = "31 - Dark Forest Elf",
            ["Race - Drow"] = "33 - Drow",
            ["Race Special - Drow Poison Alchemy"] = "33 - Drow",
            ["LNE_potionelfdark"] = "33 - Drow",
            ["Race - Tiefling"] = "40 - Tiefling",
            ["Race Special - Tiefling Infernal Legacy"] = "40 - Tiefling",
            ["LNE_Tiefling"] = "40 - Tiefling",
            ["Race - Abyssal Myrmidon"] = "41 - Abyssal Myrmidon",
            ["Race Special - Myrmidon Viscosity"] = "41 - Abyssal Myrmidon",
            ["LNE_Mirmidon"] = "41 - Abyssal Myrmidon",
            ["LNE_Naga"] = "41 - Abyssal Myrmidon",
            ["Race - Draenei"] = "42 - Draenei",
            ["Race Special - Draenei Naaru Blessing"] = "42 - Draenei",
            ["LNE_Draenei"] = "42 - Draenei",
            ["Race - Muspelheim"] = "43 - Muspelheim",
            ["Race Special - Muspelheim Living Fire"] = "43 - Muspelheim",
            ["LNE_Muspelheim_Config"] = "43 - Muspelheim",
            ["Race - Niflborn"] = "44 - Niflborn",
            ["Race Special - Niflborn Frost"] = "44 - Niflborn",
            ["Race Special - Orc Fury"] = "24 - Orcs - Shared Fury",
            ["Race Special - Niflborn Permafrost"] = "44 - Niflborn",
            ["LNE_Niflborn"] = "44 - Niflborn",
            ["LNE_nightfeeder"] = "90 - Hidden - Nightfeeder"
        };

        /// <summary>
        /// Used alongside ConfigCategoryAliases. When a group is found there, this table supplies a
        /// prefix that keeps entries from different source groups distinct inside the shared
        /// section. For example, group "Race Passive - Goblin Raider" with name "Chance" becomes
        /// section "19 - Goblin" and entry "Raider - Chance". Groups without a row here, such as "1
        /// - General", "Racial Commands" or "LNE_nightfeeder", keep their bare entry name.
        /// </summary>
        private static readonly Dictionary<string, string> ConfigNamePrefixAliases =
            new(StringComparer.OrdinalIgnoreCase)
        {
            ["Race - Human"] = "Stats",
            ["LNE_Human"] = "Racial Item",
            ["LNE_MIDGAR"] = "Midgar Item",
            ["Race - Dwarf"] = "Stats",
            ["Race Passive - Dwarf Mining"] = "Mining",
            ["Race Passive - Dwarf Forge"] = "Forge",
            ["LNE_Enano"] = "Racial Item",
            ["Race - Dvergr"] = "Stats",
            ["Race Passive - Dvergr"] = "Passive",
            ["LNE_Dvergr"] = "Racial Item",
            ["Race - Undead"] = "Stats",
            ["Race - Draugr"] = "Draugr Stats",
            ["Race Passive - Undead Corpse Feast"] = "Corpse Feast",
            ["Race Progression - Undead Corrupted Flesh"] = "Corrupted Flesh",
            ["LNE_Nomuerto"] = "Racial Item",
            ["LNE_Draugr"] = "Draugr Item",
            ["Race - Tauren"] = "Stats",
            ["Race Special - Tauren Stomp"] = "Stomp",
            ["Race Special - Tauren Stun"] = "Stun",
            ["LNE_Tauren"] = "Racial Item",
            ["LNE_Minotaur"] = "Minotaur Item",
            ["Race - Werewolf"] = "Stats",
            ["Race Form - Werewolf"] = "Moon Form",
            ["Race Special - Werewolf"] = "Special",
            ["Race Special - Werewolf Claw"] = "Claw",
            ["Race Special - Werewolf Transform"] = "Transform",
            ["Race Special - Werewolf Moon Curse"] = "Moon Curse",
            ["Race Passive - Werewolf Hunt"] = "Hunt",
            ["Race Special - Werewolf Moon Combat"] = "Moon Combat",
            ["LNE_Werewolf"] = "Racial Item",
            ["Race - Ulfbjorn"] = "Stats",
            ["Race Form - Ulfbjorn Bear"] = "Bjorn Form",
            ["Race Form - Ulfbjorn Ulv"] = "Ulv Form",
            ["Race Special - Ulfbjorn Forms"] = "Forms",
            ["Race Special - Ulfbjorn Combat"] = "Combat",
            ["LNE_Ulfbjorn"] = "Racial Item",
            ["Race - Eternal"] = "Stats",
            ["Race Passive - Eternal Immortality"] = "Immortality",
            ["Race Special - Eternal Ethereal Form"] = "Ethereal Form",
            ["LNE_Eternal"] = "Racial Item",
            ["Race - Jotun"] = "Stats",
            ["Race Special - Jotun Primordial Boulder"] = "Boulder",
            ["LNE_Jotun"] = "Racial Item",
            ["Race - Goblin"] = "Stats",
            ["Race Passive - Goblin Gold Instinct"] = "Gold Instinct",
            ["Race Passive - Goblin Nimble Fingers"] = "Nimble Fingers",
            ["Race Passive - Goblin Quick Hands"] = "Quick Hands",
            ["Race Passive - Goblin Raider"] = "Raider",
            ["LNE_Goblin"] = "Racial Item",
            ["LNE_FulingRace"] = "Fuling Racial Item",
            ["LNE_GoblinHumanoid"] = "Humanoid Goblin Item",
            ["Race - Vile Orc"] = "Stats",
            ["Race Special - Vile Orc Fel Corruption"] = "Fel Corruption",
            ["LNE_Orcovil"] = "Racial Item",
            ["Race - Green Orc"] = "Stats",
            ["LNE_Orcoverde"] = "Racial Item",
            ["LNE_Orctraditional"] = "Traditional Variant",
            ["Race - Black Orc"] = "Stats",
            ["LNE_OrcoUrukai"] = "Racial Item",
            ["Race - Troll"] = "Stats",
            ["Abilities - Troll Tribal"] = "Tribal Abilities",
            ["LNE_Troll"] = "Racial Item",
            ["Race - High Elf"] = "Stats",
            ["Race Special - High Elf Arcane Mastery"] = "Arcane Mastery",
            ["LNE_potionelf"] = "Racial Item",
            ["Race - Dark Forest Elf"] = "Stats",
            ["Race Special - Dark Forest Elf Moon Grace"] = "Moon Grace",
            ["LNE_potionelfodelbosqueoscuro"] = "Racial Item",
            ["Race - Drow"] = "Stats",
            ["Race Special - Drow Poison Alchemy"] = "Poison",
            ["LNE_potionelfdark"] = "Racial Item",
            ["Race - Tiefling"] = "Stats",
            ["Race Special - Tiefling Infernal Legacy"] = "Infernal Legacy",
            ["LNE_Tiefling"] = "Racial Item",
            ["Race - Abyssal Myrmidon"] = "Stats",
            ["Race Special - Myrmidon Viscosity"] = "Viscosity",
            ["LNE_Mirmidon"] = "Racial Item",
            ["LNE_Naga"] = "Naga Item",
            ["Race - Draenei"] = "Stats",
            ["Race Special - Draenei Naaru Blessing"] = "Naaru Blessing",
            ["LNE_Draenei"] = "Racial Item",
            ["Race - Muspelheim"] = "Stats",
            ["Race Special - Muspelheim Living Fire"] = "Living Fire",
            ["LNE_Muspelheim_Config"] = "Racial Item",
            ["Race - Niflborn"] = "Stats",
            ["Race Special - Niflborn Frost"] = "Permafrost Abilities",
            ["Race Special - Orc Fury"] = "Fury",
            ["Race Special - Niflborn Permafrost"] = "Permafrost Abilities",
            ["LNE_Niflborn"] = "Racial Item"
        };
        
        

        /// <summary>
        /// Has the field shape that BepInEx configuration-manager UIs read by name from an entry's
        /// tags. A field left null means that property keeps its default.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public int? Order = null;
            [UsedImplicitly] public bool? Browsable = null;
            [UsedImplicitly] public string? Category = null;
            [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer = null;
        }

        /// <summary>
        /// Unity calls this once per rendered frame, so EnsureRegistered and the mount Tick run
        /// every frame for the plugin's lifetime.
        /// </summary>
        private void Update()
        {
            LNE_DwarfMasterworkAnnouncements.EnsureRegistered();
            LNE_RaceMountSystem.Tick();


        }
        /// <summary>
        /// Runs on Unity's fixed physics step, which can run zero or several times per rendered
        /// frame. The mount system gets a separate FixedTick for work tied to that step.
        /// </summary>
        private void FixedUpdate()
        {
            LNE_RaceMountSystem.FixedTick();
        }

        /// <summary>
        /// Runs after every Update of the frame, so LateTick sees state that the frame's Update
        /// calls have already changed.
        /// </summary>
        private void LateUpdate()
        {
            LNE_RaceMountSystem.LateTick();
        }
        public void Awake()
        {
            // Must come first. It may empty and reload the file, and it has to read the version
            // stamp as the previous run saved it, before any Bind below adds or changes values.
            ResetOutdatedConfig();
            // The lambda is read each time it is called, so admin status is checked when an edit
            // happens rather than captured once at startup, before any server connection exists.
            LNE_ConfigAdminEdits.Initialize(Config, () => ConfigSync.IsAdmin);
            // Turns off saving on every set and stamps the current version, so the many binds in
            // the rest of Awake do not each rewrite the file. SaveUnifiedConfig at the end writes
            // it once.
            InitializeUnifiedConfig();
            Localizer.Load();
            // The group "1 - General" resolves to section "01 - General" with no prefix. The
            // description gains " [Synced with Server]" because config's synchronizedSetting
            // defaults to true.
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On,
                "If on, the configuration is locked and can be changed by server admins only.");
            // Makes this entry the ServerSync lock, so its value decides whether ServerSync lets
            // non-admin clients change synced entries.
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
            LNE_RaceServerConfig.Init(this);
            LNE_RaceMountSystem.Init(this);

            string dllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Gets the plugin's own logger rather than ObleToLogger. It runs before any item is
            // registered.
            LNE_RacialSlot_AzuEPI.TryRegisterRacialSlot(Logger);

            // Each Item names the bundle "obleto" in folder "assets". The second
            // argument must be a prefab name present in that bundle.
            Item potion_nightfeeder = new Item("obleto", "LNE_nightfeeder", "assets");
            // Each display string is set for English from the literal. German and French come from
            // LNE_Localization lookups keyed by that same English text, and Spanish is given
            // directly on the next line.
            potion_nightfeeder.Name.English("Nightfeeder Potion").German(LNE_Localization.German("Nightfeeder Potion")).French(LNE_Localization.French("Nightfeeder Potion"));
            potion_nightfeeder.Name.Spanish("Poción Nightfeeder");
            potion_nightfeeder.Description.English("Transform into a hidden blood-hunting lineage of the night.").German(LNE_Localization.German("Transform into a hidden blood-hunting lineage of the night.")).French(LNE_Localization.French("Transform into a hidden blood-hunting lineage of the night."));
            potion_nightfeeder.Description.Spanish("Transfórmate en un linaje oculto de la noche, cazador de sangre.");

            // This entry is created under group "LNE_nightfeeder". That resolves to section "90 -
            // Hidden - Nightfeeder", and since no prefix alias exists, the key stays
            // "IsRecipeEnabled". Its default is Off, unlike the other lineage potions.
            ConfigEntry<ObleToPlugin.Toggle> recipeNightfeeder =
                config("LNE_nightfeeder",
                       "IsRecipeEnabled",
                       Toggle.Off,
                       "Enable recipe for Nightfeeder potion. Hidden race, recommended OFF.",
                       true);
            // Ties the potion's recipe to the entry, so toggling the entry, locally or through
            // server sync, switches the recipe.
            potion_nightfeeder.RecipeIsActive = recipeNightfeeder;

            // -----------------------------
            // HUMAN RACE ITEM
            // -----------------------------
            Item RaceHuman_Item = new Item("obleto", "LNE_MIDGAR", "assets");
            RaceHuman_Item.Name.English("Midgar Lineage").German(LNE_Localization.German("Midgar Lineage")).French(LNE_Localization.French("Midgar Lineage"));
            RaceHuman_Item.Name.Spanish("Linaje de Midgar");
            RaceHuman_Item.Description.English("Embrace the legacy of Midgar: mortal blood, an adaptable spirit, and the will to earn a place in Valhalla.").German(LNE_Localization.German("Embrace the legacy of Midgar: mortal blood, an adaptable spirit, and the will to earn a place in Valhalla.")).French(LNE_Localization.French("Embrace the legacy of Midgar: mortal blood, an adaptable spirit, and the will to earn a place in Valhalla."));
            RaceHuman_Item.Description.Spanish("Abraza el legado de Midgar: sangre mortal, espíritu adaptable y la voluntad de ganarte un lugar en el Valhalla.");
            // Group "LNE_MIDGAR" resolves to section "10 - Human" with the key "Midgar Item -
            // IsRecipeEnabled". This keeps it apart from the "LNE_Human" recipe toggle that also
            // lives in section 10.
            ConfigEntry<ObleToPlugin.Toggle> RaceHuman_recipe = config("LNE_MIDGAR", "IsRecipeEnabled", Toggle.On, "Enable recipe for the Midgar lineage item");
            RaceHuman_Item.RecipeIsActive = RaceHuman_recipe;
            // Gets the shared item data from the prefab's ItemDrop. It is kept so the icon can be
            // replaced here and the human status effect attached after CreateAllEffects.
            var RaceHuman_SharedData = RaceHuman_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Loads from an embedded resource rather than the bundle. If loading yields null, the
            // check below leaves the bundle's own icon in place.
            Sprite RaceHuman_icon = LNE_EmbeddedIconLoader.LoadSprite("HumanIcon.png");
            // Replaces the whole icon array with one sprite, so any extra variant icons from the
            // prefab are dropped.
            if (RaceHuman_icon != null)
                RaceHuman_SharedData.m_icons = new Sprite[] { RaceHuman_icon };


            // -----------------------------
            // LNE_Botlereset - Lineage Reset Bottle
            // -----------------------------
            Item botlereset_Item = new Item("obleto", "LNE_Botlereset", "assets");
            botlereset_Item.Name.English("Lineage Reset Bottle").German(LNE_Localization.German("Lineage Reset Bottle")).French(LNE_Localization.French("Lineage Reset Bottle"));
            botlereset_Item.Name.Spanish("Botella de Reinicio de Linaje");
            // Unlike the other items, the German and French descriptions here are literal strings
            // rather than LNE_Localization lookups.
            botlereset_Item.Description.English("Drink this potion from your inventory or hotbar to remove your current lineage. Then choose a new one at the Lineage Mirror.").German("Trinke diesen Trank aus deinem Inventar oder der Schnellleiste, um deine Abstammung zu entfernen. Wähle danach am Abstammungsspiegel eine neue.").French("Buvez cette potion depuis votre inventaire ou votre barre rapide pour retirer votre lignée. Choisissez ensuite une nouvelle lignée au Miroir des lignées.");
            botlereset_Item.Description.Spanish("Bebe esta poción desde tu inventario o barra rápida para quitar tu linaje actual. Después puedes elegir otro en el Espejo de Linaje.");
            // The bottle gets no recipe entry in this method. Its shared data is changed directly
            // so it behaves as a plain stackable drinkable.
            var botlereset_SharedData = botlereset_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Up to 10 bottles share one inventory slot.
            botlereset_SharedData.m_maxStackSize = 10;
            // The Consumable item type is what lets the game treat it as a drinkable from the
            // inventory or hotbar, as the description text says.
            botlereset_SharedData.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // The food, stamina and eitr values are zeroed so drinking it adds nothing to the
            // player's food stats.
            botlereset_SharedData.m_food = 0f;
            botlereset_SharedData.m_foodStamina = 0f;
            botlereset_SharedData.m_foodEitr = 0f;
            // With no consume effect, the game's consumable handling applies no status effect when
            // the bottle is drunk.
            botlereset_SharedData.m_consumeStatusEffect = null;

            // -----------------------------
            // WEREWOLF RACE ITEM
            // -----------------------------
            Item RaceWerewolf_Item = new Item("obleto", "LNE_Werewolf", "assets");
            RaceWerewolf_Item.Name.English("Werewolf Blood").German(LNE_Localization.German("Werewolf Blood")).French(LNE_Localization.French("Werewolf Blood"));
            RaceWerewolf_Item.Name.Spanish("Sangre de Licántropo");
            RaceWerewolf_Item.Description.English("Choose the cursed blood of the werewolf.").German(LNE_Localization.German("Choose the cursed blood of the werewolf.")).French(LNE_Localization.French("Choose the cursed blood of the werewolf."));
            RaceWerewolf_Item.Description.Spanish("Elige la sangre maldita del licántropo.");
            ConfigEntry<Toggle> RaceWerewolf_recipe =
                config("LNE_Werewolf", "IsRecipeEnabled", Toggle.On, "Enable recipe for Werewolf race item");
            RaceWerewolf_Item.RecipeIsActive = RaceWerewolf_recipe;
            // Kept for the later assignment of werewolfRaceEffect. It cannot be done here because
            // that runs only after CreateAllEffects.
            var RaceWerewolf_Data = RaceWerewolf_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // ETERNAL RACE ITEM
            // -----------------------------
            Item RaceEternal_Item = new Item("obleto", "LNE_Eternal", "assets");
            RaceEternal_Item.Name.English("Eternal Potion").German(LNE_Localization.German("Eternal Potion")).French(LNE_Localization.French("Eternal Potion"));
            RaceEternal_Item.Name.Spanish("Poción de Eterno");
            RaceEternal_Item.Description.English("Transform into an Eternal, a soul condemned to endure within bone.").German(LNE_Localization.German("Transform into an Eternal, a soul condemned to endure within bone.")).French(LNE_Localization.French("Transform into an Eternal, a soul condemned to endure within bone."));
            RaceEternal_Item.Description.Spanish("Transfórmate en un Eterno, un alma condenada a permanecer atada a sus huesos.");
            ConfigEntry<Toggle> RaceEternal_recipe =
                config("LNE_Eternal", "IsRecipeEnabled", Toggle.On, "Enable recipe for Eternal potion");
            RaceEternal_Item.RecipeIsActive = RaceEternal_recipe;
            var RaceEternal_SharedData = RaceEternal_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // DVERGR RACE ITEM
            // -----------------------------
            Item RaceDvergr_Item = new Item("obleto", "LNE_Dvergr", "assets");
            RaceDvergr_Item.Name.English("Dvergr Potion").German(LNE_Localization.German("Dvergr Potion")).French(LNE_Localization.French("Dvergr Potion"));
            RaceDvergr_Item.Name.Spanish("Poción de Dvergr");
            RaceDvergr_Item.Description.English("Transform into a Dvergr, a resilient being shaped by ancient magic and craftsmanship.").German(LNE_Localization.German("Transform into a Dvergr, a resilient being shaped by ancient magic and craftsmanship.")).French(LNE_Localization.French("Transform into a Dvergr, a resilient being shaped by ancient magic and craftsmanship."));
            RaceDvergr_Item.Description.Spanish("Transfórmate en un Dvergr, un ser resistente moldeado por la magia antigua y la artesanía.");
            ConfigEntry<Toggle> RaceDvergr_recipe =
                config("LNE_Dvergr", "IsRecipeEnabled", Toggle.On, "Enable recipe for Dvergr potion");
            RaceDvergr_Item.RecipeIsActive = RaceDvergr_recipe;
            var RaceDvergr_Data = RaceDvergr_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // ORCOVIL RACE ITEM
            // -----------------------------
            Item RaceOrcovil_Item = new Item("obleto", "LNE_Orcovil", "assets");
            RaceOrcovil_Item.Name.English("Orcovil Potion").German(LNE_Localization.German("Orcovil Potion")).French(LNE_Localization.French("Orcovil Potion"));
            RaceOrcovil_Item.Name.Spanish("Poción Orcovil");
            RaceOrcovil_Item.Description.English("Transform into an Orcovil, a master of blood magic and fire, though physically slower.").German(LNE_Localization.German("Transform into an Orcovil, a master of blood magic and fire, though physically slower.")).French(LNE_Localization.French("Transform into an Orcovil, a master of blood magic and fire, though physically slower."));
            RaceOrcovil_Item.Description.Spanish("Transfórmate en un Orcovil, un maestro de la magia de sangre y fuego, aunque físicamente más lento.");
            ConfigEntry<Toggle> RaceOrcovil_recipe =
                config("LNE_Orcovil", "IsRecipeEnabled", Toggle.On, "Enable recipe for Orcovil potion");
            RaceOrcovil_Item.RecipeIsActive = RaceOrcovil_recipe;
            var RaceOrcovil_Data = RaceOrcovil_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // HIGH ELF RACE ITEM
            // -----------------------------
            Item RaceElf_Item = new Item("obleto", "LNE_potionelf", "assets");
            RaceElf_Item.Name.English("High Elf Potion").German(LNE_Localization.German("High Elf Potion")).French(LNE_Localization.French("High Elf Potion"));
            RaceElf_Item.Name.Spanish("Poción de Alto Elfo");
            RaceElf_Item.Description.English("Transform into a High Elf, swift and magically gifted, but physically fragile.").German(LNE_Localization.German("Transform into a High Elf, swift and magically gifted, but physically fragile.")).French(LNE_Localization.French("Transform into a High Elf, swift and magically gifted, but physically fragile."));
            RaceElf_Item.Description.Spanish("Transfórmate en un Alto Elfo, ágil y dotado mágicamente, pero frágil físicamente.");
            ConfigEntry<Toggle> RaceElf_recipe =
                config("LNE_potionelf", "IsRecipeEnabled", Toggle.On, "Enable recipe for Elf potion");
            RaceElf_Item.RecipeIsActive = RaceElf_recipe;
            var RaceElf_Data = RaceElf_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;


            // -----------------------------
            // ORCOVERDE RACE ITEM
            // -----------------------------
            Item RaceOrcoVerde_Item = new Item("obleto", "LNE_Orcoverde", "assets");
            RaceOrcoVerde_Item.Name.English("Green Orc Potion").German(LNE_Localization.German("Green Orc Potion")).French(LNE_Localization.French("Green Orc Potion"));
            RaceOrcoVerde_Item.Description.English("Transform into a green orc.").German(LNE_Localization.German("Transform into a green orc.")).French(LNE_Localization.French("Transform into a green orc."));
            ConfigEntry<Toggle> RaceOrcoVerde_recipe =
                config("LNE_Orcoverde", "IsRecipeEnabled", Toggle.On, "Enable recipe for Green Orc potion");
            RaceOrcoVerde_Item.RecipeIsActive = RaceOrcoVerde_recipe;
            var RaceOrcoVerde_Data = RaceOrcoVerde_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // GREEN ORC VARIANT RACE ITEM
            // -----------------------------
            Item RaceOrcoTradicional_Item = new Item("obleto", "LNE_Orctraditional", "assets");
            RaceOrcoTradicional_Item.Name.English("Green Orc").German(LNE_Localization.German("Green Orc")).French(LNE_Localization.French("Green Orc"));
            RaceOrcoTradicional_Item.Description.English("Transform into a stronger orc.").German(LNE_Localization.German("Transform into a stronger orc.")).French(LNE_Localization.French("Transform into a stronger orc."));
            ConfigEntry<Toggle> RaceOrcoTradicional_recipe =
                config("LNE_Orctraditional", "IsRecipeEnabled", Toggle.On, "Enable recipe for Green Orc potion variant");
            RaceOrcoTradicional_Item.RecipeIsActive = RaceOrcoTradicional_recipe;
            var RaceOrcoTradicional_Data = RaceOrcoTradicional_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // BLACK ORC RACE ITEM
            // -----------------------------
            Item RaceOrcoUrukai = new Item("obleto", "LNE_OrcoUrukai", "assets");
            RaceOrcoUrukai.Name.English("Black Orc Potion").German(LNE_Localization.German("Black Orc Potion")).French(LNE_Localization.French("Black Orc Potion"));
            RaceOrcoUrukai.Description.English("Transform into a Orc Black warrior.").German(LNE_Localization.German("Transform into a Orc Black warrior.")).French(LNE_Localization.French("Transform into a Orc Black warrior."));
            ConfigEntry<Toggle> RaceOrcoUrukai_recipe =
                config("LNE_OrcoUrukai", "IsRecipeEnabled", Toggle.On, "Enable recipe for Orc Black potion");
            RaceOrcoUrukai.RecipeIsActive = RaceOrcoUrukai_recipe;
            var RaceOrcoUrukai_Data = RaceOrcoUrukai.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // TROLL RACE ITEM
            // -----------------------------
            Item RaceTroll = new Item("obleto", "LNE_Troll", "assets");
            RaceTroll.Name.English("Troll Potion").German(LNE_Localization.German("Troll Potion")).French(LNE_Localization.French("Troll Potion"));
            RaceTroll.Description.English("Transform into a troll.").German(LNE_Localization.German("Transform into a troll.")).French(LNE_Localization.French("Transform into a troll."));
            ConfigEntry<Toggle> RaceTroll_recipe =
                config("LNE_Troll", "IsRecipeEnabled", Toggle.On, "Enable recipe for Troll potion");
            RaceTroll.RecipeIsActive = RaceTroll_recipe;
            var RaceTroll_Data = RaceTroll.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // DWARF RACE ITEM
            // -----------------------------
            Item RaceDwarf = new Item("obleto", "LNE_Enano", "assets");
            RaceDwarf.Name.English("Dwarf Potion").German(LNE_Localization.German("Dwarf Potion")).French(LNE_Localization.French("Dwarf Potion"));
            RaceDwarf.Description.English("Transform into a mighty dwarf.").German(LNE_Localization.German("Transform into a mighty dwarf.")).French(LNE_Localization.French("Transform into a mighty dwarf."));
            ConfigEntry<Toggle> RaceDwarf_recipe =
                config("LNE_Enano", "IsRecipeEnabled", Toggle.On, "Enable recipe for Dwarf potion");
            RaceDwarf.RecipeIsActive = RaceDwarf_recipe;
            var RaceDwarf_Data = RaceDwarf.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // Undead RACE ITEM
            // -----------------------------
            Item RaceUndeath = new Item("obleto", "LNE_Nomuerto", "assets");
            RaceUndeath.Name.English("Undead Potion").German(LNE_Localization.German("Undead Potion")).French(LNE_Localization.French("Undead Potion"));
            RaceUndeath.Description.English("Transform into an undead creature.").German(LNE_Localization.German("Transform into an undead creature.")).French(LNE_Localization.French("Transform into an undead creature."));
            ConfigEntry<Toggle> RaceUndeath_recipe =
                config("LNE_Nomuerto", "IsRecipeEnabled", Toggle.On, "Enable recipe for Undead potion");
            RaceUndeath.RecipeIsActive = RaceUndeath_recipe;
            var RaceUndeath_Data = RaceUndeath.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // Draugr RACE ITEM
            // -----------------------------
            Item RaceDraugr = new Item("obleto", "LNE_Draugr", "assets");
            RaceDraugr.Name.English("Draugr Potion").German(LNE_Localization.German("Draugr Potion")).French(LNE_Localization.French("Draugr Potion"));
            RaceDraugr.Name.Spanish("Poción de Draugr");
            RaceDraugr.Description.English("Transform into a Draugr, an undead warrior risen from the depths.").German(LNE_Localization.German("Transform into a Draugr, an undead warrior risen from the depths.")).French(LNE_Localization.French("Transform into a Draugr, an undead warrior risen from the depths."));
            RaceDraugr.Description.Spanish("Transfórmate en un Draugr, un guerrero no muerto surgido de las profundidades.");
            ConfigEntry<Toggle> RaceDraugr_recipe =
                config("LNE_Draugr", "IsRecipeEnabled", Toggle.On, "Enable recipe for Draugr potion");
            RaceDraugr.RecipeIsActive = RaceDraugr_recipe;
            var RaceDraugr_Data = RaceDraugr.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;


            // -----------------------------
            // ULFBJORN RACE ITEM
            // -----------------------------
            Item RaceUlfbjorn_Item = new Item("obleto", "LNE_Ulfbjorn", "assets");
            RaceUlfbjorn_Item.Name.English("Ulfbjorn Potion").German(LNE_Localization.German("Ulfbjorn Potion")).French(LNE_Localization.French("Ulfbjorn Potion"));
            RaceUlfbjorn_Item.Name.Spanish("Poción de Ulfbjörn");
            RaceUlfbjorn_Item.Description.English("Transform into an Ulfbjorn, a wild shapeshifter bound to bear and wolf spirits.").German(LNE_Localization.German("Transform into an Ulfbjorn, a wild shapeshifter bound to bear and wolf spirits.")).French(LNE_Localization.French("Transform into an Ulfbjorn, a wild shapeshifter bound to bear and wolf spirits."));
            RaceUlfbjorn_Item.Description.Spanish("Transfórmate en un Ulfbjörn, un cambiaformas salvaje ligado a los espíritus del oso y del lobo.");
            ConfigEntry<Toggle> RaceUlfbjorn_recipe =
                config("LNE_Ulfbjorn", "IsRecipeEnabled", Toggle.On, "Enable recipe for Ulfbjorn potion");
            RaceUlfbjorn_Item.RecipeIsActive = RaceUlfbjorn_recipe;
            var RaceUlfbjorn_Data = RaceUlfbjorn_Item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // NIGHT ELF RACE ITEM
            // -----------------------------
            Item RaceElfDark = new Item("obleto", "LNE_potionelfodelbosqueoscuro", "assets");
            RaceElfDark.Name.English("Nigth Elf Potion").German(LNE_Localization.German("Nigth Elf Potion")).French(LNE_Localization.French("Nigth Elf Potion"));
            RaceElfDark.Description.English("Transform into a night elf.").German(LNE_Localization.German("Transform into a night elf.")).French(LNE_Localization.French("Transform into a night elf."));
            ConfigEntry<Toggle> RaceElfDark_recipe =
                config("LNE_potionelfodelbosqueoscuro", "IsRecipeEnabled", Toggle.On, "Enable recipe for night Elf potion");
            RaceElfDark.RecipeIsActive = RaceElfDark_recipe;
            var RaceElfDark_Data = RaceElfDark.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;


            // -----------------------------
            // DROW RACE ITEM
            // -----------------------------

            Item RaceDrowElf = new Item("obleto", "LNE_potionelfdark", "assets");
            RaceDrowElf.Name.English("Drow Elf Potion").German(LNE_Localization.German("Drow Elf Potion")).French(LNE_Localization.French("Drow Elf Potion"));
            RaceDrowElf.Description.English("Transform into a Drow elf.").German(LNE_Localization.German("Transform into a Drow elf.")).French(LNE_Localization.French("Transform into a Drow elf."));
            ConfigEntry<Toggle> RaceDrowElf_recipe =
                config("LNE_potionelfdark", "IsRecipeEnabled", Toggle.On, "Enable recipe for Drow Elf potion");
            RaceDrowElf.RecipeIsActive = RaceDrowElf_recipe;
            var RaceDrowElf_Data = RaceDrowElf.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // Runs between the Drow and Tiefling registrations. Nothing in this method depends on
            // its position beyond coming after the obleto items above.
            LNE_DrowPoisonSystem.RegisterPoisonItems();
            // -----------------------------
            // TIEFLING RACE ITEM
            // -----------------------------
            Item RaceTiefling = new Item("obleto", "LNE_Tiefling", "assets");
            RaceTiefling.Name.English("Tiefling Potion").German(LNE_Localization.German("Tiefling Potion")).French(LNE_Localization.French("Tiefling Potion"));
            RaceTiefling.Description.English("Transform into a Tiefling, a being touched by infernal blood.").German(LNE_Localization.German("Transform into a Tiefling, a being touched by infernal blood.")).French(LNE_Localization.French("Transform into a Tiefling, a being touched by infernal blood."));
            ConfigEntry<Toggle> RaceTiefling_recipe =
                config("LNE_Tiefling", "IsRecipeEnabled", Toggle.On, "Enable recipe for Tiefling transformation potion");
            RaceTiefling.RecipeIsActive = RaceTiefling_recipe;
            var RaceTiefling_Data = RaceTiefling.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            var RaceMirmidon = new Item("obleto", "LNE_Mirmidon", "assets");
            RaceMirmidon.Name.English("Myrmidon Potion").German(LNE_Localization.German("Myrmidon Potion")).French(LNE_Localization.French("Myrmidon Potion"));
            RaceMirmidon.Description.English("Transform into a Myrmidon warrior of ancient power.").German(LNE_Localization.German("Transform into a Myrmidon warrior of ancient power.")).French(LNE_Localization.French("Transform into a Myrmidon warrior of ancient power."));
            ConfigEntry<Toggle> RaceMirmidon_recipe =
                config("LNE_Mirmidon", "IsRecipeEnabled", Toggle.On, "Enable recipe for Myrmidon transformation potion");
            RaceMirmidon.RecipeIsActive = RaceMirmidon_recipe;
            var RaceMirmidon_Data = RaceMirmidon.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // MUSPELHEIM RACE ITEM
            // -----------------------------
            Item RaceMuspelheim = new Item("obleto", "LNE_Muspelheim", "assets");
            RaceMuspelheim.Name.English("Muspelheim Potion").German(LNE_Localization.German("Muspelheim Potion")).French(LNE_Localization.French("Muspelheim Potion"));
            RaceMuspelheim.Description.English("Transform into a blazing warrior of Muspelheim.").German(LNE_Localization.German("Transform into a blazing warrior of Muspelheim.")).French(LNE_Localization.French("Transform into a blazing warrior of Muspelheim."));
            ConfigEntry<Toggle> RaceMuspelheim_recipe =
                config("LNE_Muspelheim_Config", "IsRecipeEnabled", Toggle.On, "Enable recipe for Muspelheim transformation potion");
            RaceMuspelheim.RecipeIsActive = RaceMuspelheim_recipe;
            var RaceMuspelheim_Data = RaceMuspelheim.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // NIFLBORN RACE ITEM
            // -----------------------------
            Item RaceNiflborn = new Item("obleto", "LNE_Niflborn", "assets");
            RaceNiflborn.Name.English("Niflborn Potion").German(LNE_Localization.German("Niflborn Potion")).French(LNE_Localization.French("Niflborn Potion"));
            RaceNiflborn.Description.English("Transform into a Niflborn, a being shaped by the frozen essence of Niflheim.").German(LNE_Localization.German("Transform into a Niflborn, a being shaped by the frozen essence of Niflheim.")).French(LNE_Localization.French("Transform into a Niflborn, a being shaped by the frozen essence of Niflheim."));
            ConfigEntry<Toggle> RaceNiflborn_recipe =
                config("LNE_Niflborn", "IsRecipeEnabled", Toggle.On, "Enable recipe for Niflborn transformation potion");
            RaceNiflborn.RecipeIsActive = RaceNiflborn_recipe;
            var RaceNiflborn_Data = RaceNiflborn.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // JOTUN TRANSFORM POTION
            // -----------------------------
            Item RaceJotun = new Item("obleto", "LNE_Jotun", "assets");
            RaceJotun.Name.English("Jotun Potion").German(LNE_Localization.German("Jotun Potion")).French(LNE_Localization.French("Jotun Potion"));
            RaceJotun.Description.English("Transform into a mighty Jotun of ancient frost and stone.").German(LNE_Localization.German("Transform into a mighty Jotun of ancient frost and stone.")).French(LNE_Localization.French("Transform into a mighty Jotun of ancient frost and stone."));
            ConfigEntry<Toggle> RaceJotun_recipe =
                config("LNE_Jotun", "IsRecipeEnabled", Toggle.On, "Enable recipe for Jotun transformation potion");
            RaceJotun.RecipeIsActive = RaceJotun_recipe;
            var RaceJotun_Data = RaceJotun.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // DRAENEI transformation POTION
            // -----------------------------
            Item RaceDraenei = new Item("obleto", "LNE_Draenei", "assets");
            RaceDraenei.Name.English("Draenei Potion").German(LNE_Localization.German("Draenei Potion")).French(LNE_Localization.French("Draenei Potion"));
            RaceDraenei.Description.English("Transform into a Draenei, infused with ancient arcane power.").German(LNE_Localization.German("Transform into a Draenei, infused with ancient arcane power.")).French(LNE_Localization.French("Transform into a Draenei, infused with ancient arcane power."));
            ConfigEntry<Toggle> RaceDraenei_recipe =
                config("LNE_Draenei", "IsRecipeEnabled", Toggle.On, "Enable recipe for Draenei transformation potion");
            RaceDraenei.RecipeIsActive = RaceDraenei_recipe;
            var RaceDraenei_Data = RaceDraenei.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // FULING RACE ITEM
            // -----------------------------
            Item RaceFuling = new Item("obleto", "LNE_FulingRace", "assets");
            // Fuling and Goblin set the shared name and description to "$item_" tokens before
            // adding translations, the same form RegisterLineagePotion uses.
            var fuling_sd = RaceFuling.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            fuling_sd.m_name = "$item_LNE_FulingRace";
            fuling_sd.m_description = "$item_LNE_FulingRace_description";
            RaceFuling.Name.English("Fuling Potion")
                .Spanish("Poción de Fuling")
                .German(LNE_Localization.German("Fuling Potion"))
                .French(LNE_Localization.French("Fuling Potion"));
            RaceFuling.Description.English("Transform into a Fuling, fueled by cunning and feral speed.")
                .Spanish("Transfórmate en un Fuling, un linaje astuto y veloz.");
            // The entry is assigned inline without a local. Group "LNE_FulingRace" resolves to "19
            // - Goblin" with the key "Fuling Racial Item - IsRecipeEnabled".
            RaceFuling.RecipeIsActive = config("LNE_FulingRace", "IsRecipeEnabled", Toggle.On, "Enable recipe for Fuling transformation potion");
            // If no sprite is found, the Fuling item keeps its bundle icon. The Goblin item below
            // gets no icon override.
            Sprite fuling_icon = LNE_EmbeddedIconLoader.LoadSprite("FulingIcon.png");
            if (fuling_icon != null) fuling_sd.m_icons = new[] { fuling_icon };

            // -----------------------------
            // GOBLIN RACE ITEM
            // -----------------------------
            Item RaceGoblin = new Item("obleto", "LNE_Goblin", "assets");
            var goblin_sd = RaceGoblin.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            goblin_sd.m_name = "$item_LNE_Goblin";
            goblin_sd.m_description = "$item_LNE_Goblin_description";
            RaceGoblin.Name.English("Goblin Potion")
                .Spanish("Poción de Goblin")
                .German(LNE_Localization.German("Goblin Potion"))
                .French(LNE_Localization.French("Goblin Potion"));
            // No Spanish description is set for the Goblin item, while its name does have one.
            RaceGoblin.Description.English("Transform into a Goblin, fueled by cunning and feral speed.")
                .German(LNE_Localization.German("Transform into a Goblin, fueled by cunning and feral speed."))
                .French(LNE_Localization.French("Transform into a Goblin, fueled by cunning and feral speed."));
            ConfigEntry<Toggle> RaceGoblin_recipe =
                config("LNE_Goblin", "IsRecipeEnabled", Toggle.On, "Enable recipe for Goblin transformation potion");
            RaceGoblin.RecipeIsActive = RaceGoblin_recipe;

            // -----------------------------
            // HUMAN TRANSFORM POTION
            // -----------------------------
            Item RaceHuman = new Item("obleto", "LNE_HUMAN", "assets");
            RaceHuman.Name.English("Human Potion").German(LNE_Localization.German("Human Potion")).French(LNE_Localization.French("Human Potion"));
            RaceHuman.Name.Spanish("Poción Humana");
            RaceHuman.Description.English("Transform into a Human, balanced in strength, discipline, and adaptability.").German(LNE_Localization.German("Transform into a Human, balanced in strength, discipline, and adaptability.")).French(LNE_Localization.French("Transform into a Human, balanced in strength, discipline, and adaptability."));
            RaceHuman.Description.Spanish("Transfórmate en Humano, equilibrado en fuerza, disciplina y adaptabilidad.");
            // Group "LNE_Human" belongs to the prefab "LNE_HUMAN". It resolves to "10 - Human"
            // with the key "Racial Item - IsRecipeEnabled", and the lookup ignores case.
            ConfigEntry<Toggle> RaceHuman_transform_recipe =
                config("LNE_Human", "IsRecipeEnabled", Toggle.On, "Enable recipe for Human transformation potion");
            RaceHuman.RecipeIsActive = RaceHuman_transform_recipe;
            var RaceHuman_transform_Data = RaceHuman.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // -----------------------------
            // TAUREN RACE ITEM
            // -----------------------------
            Item RaceTauren = new Item("obleto", "LNE_Tauren", "assets");
            RaceTauren.Name.English("Tauren Potion").German(LNE_Localization.German("Tauren Potion")).French(LNE_Localization.French("Tauren Potion"));
            RaceTauren.Name.Spanish("Poción Tauren");
            RaceTauren.Description.English("Transform into a Tauren, a mighty being of great strength, endurance, and spiritual connection to nature.").German(LNE_Localization.German("Transform into a Tauren, a mighty being of great strength, endurance, and spiritual connection to nature.")).French(LNE_Localization.French("Transform into a Tauren, a mighty being of great strength, endurance, and spiritual connection to nature."));
            RaceTauren.Description.Spanish("Transfórmate en Tauren, un ser poderoso de gran fuerza, resistencia y conexión espiritual con la naturaleza.");
            ConfigEntry<Toggle> RaceTauren_recipe =
                config("LNE_Tauren", "IsRecipeEnabled", Toggle.On, "Enable recipe for Tauren transformation potion");
            RaceTauren.RecipeIsActive = RaceTauren_recipe;
            var RaceTauren_Data = RaceTauren.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;



            // From here on, each cosmetic item is registered with a display name only, and
            // Configurable set to Disabled. No recipe, icon or status effect is attached to them
            // in this method.
            Item HairTaurenMasculino = new Item("obleto", "BeardTauren", "assets");
            HairTaurenMasculino.Name.English("Tauren Beard").German(LNE_Localization.German("Tauren Beard")).French(LNE_Localization.French("Tauren Beard")).Spanish("Barba de Tauren");
            // Disabled tells ItemManager to create no configuration entries for this item, so none
            // of the cosmetic items adds keys to the config file.
            HairTaurenMasculino.Configurable = Configurability.Disabled;

            Item HairTaurenGuerrero = new Item("obleto", "BeardTaurenTribal", "assets");
            HairTaurenGuerrero.Name.English("Tribal Tauren Beard").German(LNE_Localization.German("Tribal Tauren Beard")).French(LNE_Localization.French("Tribal Tauren Beard")).Spanish("Barba Tribal de Tauren");
            HairTaurenGuerrero.Configurable = Configurability.Disabled;

            Item HairTaurenVaronilTuf = new Item("obleto", "BeardTaurenTuf", "assets");
            HairTaurenVaronilTuf.Name.English("Tauren Beard Tuft").German(LNE_Localization.German("Tauren Beard Tuft")).French(LNE_Localization.French("Tauren Beard Tuft")).Spanish("Mechón de Barba de Tauren");
            HairTaurenVaronilTuf.Configurable = Configurability.Disabled;

            Item HairTaurenCeremonial = new Item("obleto", "HairTaurenCeremonial", "assets");
            HairTaurenCeremonial.Name.English("Ceremonial Tauren Hair").German(LNE_Localization.German("Ceremonial Tauren Hair")).French(LNE_Localization.French("Ceremonial Tauren Hair")).Spanish("Pelo Ceremonial de Tauren");
            HairTaurenCeremonial.Configurable = Configurability.Disabled;

            Item HairTaurenVaronilChops = new Item("obleto", "HairTaurenChops", "assets");
            HairTaurenVaronilChops.Name.English("Tauren Chops").German(LNE_Localization.German("Tauren Chops")).French(LNE_Localization.French("Tauren Chops")).Spanish("Patillas de Tauren");
            HairTaurenVaronilChops.Configurable = Configurability.Disabled;

            Item HairORCO = new Item("obleto", "HairORCO", "assets");
            HairORCO.Name.English("Orc Tri-Tail Ponytails").German(LNE_Localization.German("Orc Tri-Tail Ponytails")).French(LNE_Localization.French("Orc Tri-Tail Ponytails")).Spanish("Pelo de Orco de Tres Coletas Atadas");
            HairORCO.Configurable = Configurability.Disabled;

            Item BeardORCOMaleBraid = new Item("obleto", "BeardORCOBraid", "assets");
            BeardORCOMaleBraid.Name.English("Braided Orc Beard").German(LNE_Localization.German("Braided Orc Beard")).French(LNE_Localization.French("Braided Orc Beard")).Spanish("Barba Trenzada de Orco");
            BeardORCOMaleBraid.Configurable = Configurability.Disabled;

            Item BeardORCOMaleLong = new Item("obleto", "BeardORCOLong", "assets");
            BeardORCOMaleLong.Name.English("Long Orc Beard").German(LNE_Localization.German("Long Orc Beard")).French(LNE_Localization.French("Long Orc Beard")).Spanish("Barba Larga de Orco");
            BeardORCOMaleLong.Configurable = Configurability.Disabled;

            Item BeardORCOMaleThick = new Item("obleto", "BeardORCOThick", "assets");
            BeardORCOMaleThick.Name.English("Thick Orc Beard").German(LNE_Localization.German("Thick Orc Beard")).French(LNE_Localization.French("Thick Orc Beard")).Spanish("Barba Gruesa de Orco");
            BeardORCOMaleThick.Configurable = Configurability.Disabled;

            Item HairORCOFemaleBraid = new Item("obleto", "HairORCOBraided", "assets");
            HairORCOFemaleBraid.Name.English("Braided Orc Hair").German(LNE_Localization.German("Braided Orc Hair")).French(LNE_Localization.French("Braided Orc Hair")).Spanish("Pelo Trenzado de Orco");
            HairORCOFemaleBraid.Configurable = Configurability.Disabled;

            Item HairORCOFemaleTopknot = new Item("obleto", "HairORCOTopkPelo", "assets");
            HairORCOFemaleTopknot.Name.English("Orc Topknot").German(LNE_Localization.German("Orc Topknot")).French(LNE_Localization.French("Orc Topknot")).Spanish("Pelo con Moño de Orco");
            HairORCOFemaleTopknot.Configurable = Configurability.Disabled;

            Item HairORCOFemaleNightMane = new Item("obleto", "HairORCOFEMALEMANE", "assets");
            HairORCOFemaleNightMane.Name.English("Orc Mane").German(LNE_Localization.German("Orc Mane")).French(LNE_Localization.French("Orc Mane")).Spanish("Melena de Orca");
            HairORCOFemaleNightMane.Configurable = Configurability.Disabled;

            Item HairORCOFemaleTail = new Item("obleto", "HairORCOFEMALETail", "assets");
            HairORCOFemaleTail.Name.English("Orc Ponytail").German(LNE_Localization.German("Orc Ponytail")).French(LNE_Localization.French("Orc Ponytail")).Spanish("Coleta de Orca");
            HairORCOFemaleTail.Configurable = Configurability.Disabled;


            Item HairORCOFemaleThick = new Item("obleto", "HairORCOFEMALETick", "assets");
            HairORCOFemaleThick.Name.English("Thick Orc Hair").German(LNE_Localization.German("Thick Orc Hair")).French(LNE_Localization.French("Thick Orc Hair")).Spanish("Pelo Grueso de Orca");
            HairORCOFemaleThick.Configurable = Configurability.Disabled;


            Item HairORCOFemaleTopknot1 = new Item("obleto", "HairORCOFEMALETopknot", "assets");
            HairORCOFemaleTopknot1.Name.English("Female Orc Topknot").German(LNE_Localization.German("Female Orc Topknot")).French(LNE_Localization.French("Female Orc Topknot")).Spanish("Moño Superior de Orca");
            HairORCOFemaleTopknot1.Configurable = Configurability.Disabled;

            Item HairORCO1 = new Item("obleto", "HairORCO1", "assets");
            HairORCO1.Name.English("Rugged Bound Twin Tails").German(LNE_Localization.German("Rugged Bound Twin Tails")).French(LNE_Localization.French("Rugged Bound Twin Tails")).Spanish("Dos Coletas Largas Atadas de Orco");
            HairORCO1.Configurable = Configurability.Disabled;



            Item HairELFAALTAFULL = new Item("obleto", "HairELFAALTAFULL", "assets");
            HairELFAALTAFULL.Name.English("Full High Elf Hair").German(LNE_Localization.German("Full High Elf Hair")).French(LNE_Localization.French("Full High Elf Hair")).Spanish("Pelo Completo de Elfa Alta");
            HairELFAALTAFULL.Configurable = Configurability.Disabled;

            Item HairELFAALTAPARTLONG = new Item("obleto", "HairELFAALTAPARTLONG", "assets");
            HairELFAALTAPARTLONG.Name.English("Parted Long High Elf Hair").German(LNE_Localization.German("Parted Long High Elf Hair")).French(LNE_Localization.French("Parted Long High Elf Hair")).Spanish("Pelo Largo Dividido de Elfa Alta");
            HairELFAALTAPARTLONG.Configurable = Configurability.Disabled;

            Item HairELFAALTAPARTPONYTAIL = new Item("obleto", "HairELFAALTAPARTPONYTAIL", "assets");
            HairELFAALTAPARTPONYTAIL.Name.English("High Elf Ponytail").German(LNE_Localization.German("High Elf Ponytail")).French(LNE_Localization.French("High Elf Ponytail")).Spanish("Coleta de Elfa Alta");
            HairELFAALTAPARTPONYTAIL.Configurable = Configurability.Disabled;

            Item HairEnanoShorTail = new Item("obleto", "HairEnanoShorTail", "assets");
            HairEnanoShorTail.Name.English("Short Ponytail Dwarf Hair").German(LNE_Localization.German("Short Ponytail Dwarf Hair")).French(LNE_Localization.French("Short Ponytail Dwarf Hair")).Spanish("Coleta Corta de Enano");
            HairEnanoShorTail.Configurable = Configurability.Disabled;

            Item HairELFOALTOFALKON = new Item("obleto", "HairELFOALTOFALKON", "assets");
            HairELFOALTOFALKON.Name.English("High Elf Falcon Crest").German(LNE_Localization.German("High Elf Falcon Crest")).French(LNE_Localization.French("High Elf Falcon Crest")).Spanish("Cresta Halcón de Elfo Alto");
            HairELFOALTOFALKON.Configurable = Configurability.Disabled;


            Item HairELFOALTOPELO = new Item("obleto", "HairELFOALTOPELO", "assets");
            HairELFOALTOPELO.Name.English("High Elf Hair").German(LNE_Localization.German("High Elf Hair")).French(LNE_Localization.French("High Elf Hair")).Spanish("Pelo de Elfo Alto");
            HairELFOALTOPELO.Configurable = Configurability.Disabled;

            Item HairELFOALTOPELOLARGO = new Item("obleto", "HairELFOALTOPELOLARGO", "assets");
            HairELFOALTOPELOLARGO.Name.English("Long High Elf Hair").German(LNE_Localization.German("Long High Elf Hair")).French(LNE_Localization.French("Long High Elf Hair")).Spanish("Pelo Largo de Elfo Alto");
            HairELFOALTOPELOLARGO.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMale = new Item("obleto", "Beardnigthelflong", "assets");
            BeardnigthelfLongMale.Name.English("Night Elf Long Beard (Male)").German(LNE_Localization.German("Night Elf Long Beard (Male)")).French(LNE_Localization.French("Night Elf Long Beard (Male)")).Spanish("Barba Larga Elfo de la Noche (Hombre)");
            BeardnigthelfLongMale.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleMostach = new Item("obleto", "Beardnigthelflongmostach", "assets");
            BeardnigthelfLongMaleMostach.Name.English("Night Elf Long Beard and Mustache (Male)").German(LNE_Localization.German("Night Elf Long Beard and Mustache (Male)")).French(LNE_Localization.French("Night Elf Long Beard and Mustache (Male)")).Spanish("Barba Larga y Bigote Elfo de la Noche (Hombre)");
            BeardnigthelfLongMaleMostach.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleMostach1 = new Item("obleto", "Beardnigthelflongmostach1", "assets");
            BeardnigthelfLongMaleMostach1.Name.English("Night Elf Long Beard and Mustache 1 (Male)").German(LNE_Localization.German("Night Elf Long Beard and Mustache 1 (Male)")).French(LNE_Localization.French("Night Elf Long Beard and Mustache 1 (Male)")).Spanish("Barba Larga y Bigote Elfo de la Noche 1 (Hombre)");
            BeardnigthelfLongMaleMostach1.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleMostach2 = new Item("obleto", "Beardnigthelflongmostach2", "assets");
            BeardnigthelfLongMaleMostach2.Name.English("Night Elf Long Beard and Mustache 2 (Male)").German(LNE_Localization.German("Night Elf Long Beard and Mustache 2 (Male)")).French(LNE_Localization.French("Night Elf Long Beard and Mustache 2 (Male)")).Spanish("Barba Larga y Bigote Elfo de la Noche 2 (Hombre)");
            BeardnigthelfLongMaleMostach2.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleTie = new Item("obleto", "Beardnigthelftied", "assets");
            BeardnigthelfLongMaleTie.Name.English("Night Elf Tied Beard (Male)").German(LNE_Localization.German("Night Elf Tied Beard (Male)")).French(LNE_Localization.French("Night Elf Tied Beard (Male)")).Spanish("Barba Atada Elfo de la Noche (Hombre)");
            BeardnigthelfLongMaleTie.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleTieMostach = new Item("obleto", "Beardnigthelftiedmostach", "assets");
            BeardnigthelfLongMaleTieMostach.Name.English("Night Elf Tied Beard and Mustache (Male)").German(LNE_Localization.German("Night Elf Tied Beard and Mustache (Male)")).French(LNE_Localization.French("Night Elf Tied Beard and Mustache (Male)")).Spanish("Barba Atada y Bigote Elfo de la Noche (Hombre)");
            BeardnigthelfLongMaleTieMostach.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleTieMostach1 = new Item("obleto", "Beardnigthelftiedmostach1", "assets");
            BeardnigthelfLongMaleTieMostach1.Name.English("Night Elf Tied Beard and Mustache 1 (Male)").German(LNE_Localization.German("Night Elf Tied Beard and Mustache 1 (Male)")).French(LNE_Localization.French("Night Elf Tied Beard and Mustache 1 (Male)")).Spanish("Barba Atada y Bigote Elfo de la Noche 1 (Hombre)");
            BeardnigthelfLongMaleTieMostach1.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleTieMostach2 = new Item("obleto", "Beardnigthelftiedmostach2", "assets");
            BeardnigthelfLongMaleTieMostach2.Name.English("Night Elf Tied Beard and Mustache 2 (Male)").German(LNE_Localization.German("Night Elf Tied Beard and Mustache 2 (Male)")).French(LNE_Localization.French("Night Elf Tied Beard and Mustache 2 (Male)")).Spanish("Barba Atada y Bigote Elfo de la Noche 2 (Hombre)");
            BeardnigthelfLongMaleTieMostach2.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleFull = new Item("obleto", "Beardnigthelfull", "assets");
            BeardnigthelfLongMaleFull.Name.English("Night Elf Full Beard (Male)").German(LNE_Localization.German("Night Elf Full Beard (Male)")).French(LNE_Localization.French("Night Elf Full Beard (Male)")).Spanish("Barba Completa Elfo de la Noche (Hombre)");
            BeardnigthelfLongMaleFull.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleFullMostach = new Item("obleto", "Beardnigthelfullmostach", "assets");
            BeardnigthelfLongMaleFullMostach.Name.English("Night Elf Full Beard and Mustache (Male)").German(LNE_Localization.German("Night Elf Full Beard and Mustache (Male)")).French(LNE_Localization.French("Night Elf Full Beard and Mustache (Male)")).Spanish("Barba Completa y Bigote Elfo de la Noche (Hombre)");
            BeardnigthelfLongMaleFullMostach.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleFullMostach1 = new Item("obleto", "Beardnigthelfullmostach1", "assets");
            BeardnigthelfLongMaleFullMostach1.Name.English("Night Elf Full Beard and Mustache 1 (Male)").German(LNE_Localization.German("Night Elf Full Beard and Mustache 1 (Male)")).French(LNE_Localization.French("Night Elf Full Beard and Mustache 1 (Male)")).Spanish("Barba Completa y Bigote Elfo de la Noche 1 (Hombre)");
            BeardnigthelfLongMaleFullMostach1.Configurable = Configurability.Disabled;

            Item BeardnigthelfLongMaleFullMostach2 = new Item("obleto", "Beardnigthelfullmostach2", "assets");
            BeardnigthelfLongMaleFullMostach2.Name.English("Night Elf Full Beard and Mustache 2 (Male)").German(LNE_Localization.German("Night Elf Full Beard and Mustache 2 (Male)")).French(LNE_Localization.French("Night Elf Full Beard and Mustache 2 (Male)")).Spanish("Barba Completa y Bigote Elfo de la Noche 2 (Hombre)");
            BeardnigthelfLongMaleFullMostach2.Configurable = Configurability.Disabled;

            Item MostachLNE_Mostach0 = new Item("obleto", "Beardnigthelmostach", "assets");
            MostachLNE_Mostach0.Name.English("Night Elf Mustache (Male)").German(LNE_Localization.German("Night Elf Mustache (Male)")).French(LNE_Localization.French("Night Elf Mustache (Male)")).Spanish("Bigote Elfo de la Noche (Hombre)");
            MostachLNE_Mostach0.Configurable = Configurability.Disabled;

            Item MostachLNE_Mostach1 = new Item("obleto", "Beardnigthelmostach1", "assets");
            MostachLNE_Mostach1.Name.English("Night Elf Mustache 1 (Male)").German(LNE_Localization.German("Night Elf Mustache 1 (Male)")).French(LNE_Localization.French("Night Elf Mustache 1 (Male)")).Spanish("Bigote Elfo de la Noche 1 (Hombre)");
            MostachLNE_Mostach1.Configurable = Configurability.Disabled;

            Item MostachLNE_Mostach2 = new Item("obleto", "Beardnigthelmostach2", "assets");
            MostachLNE_Mostach2.Name.English("Night Elf Mustache 2 (Male)").German(LNE_Localization.German("Night Elf Mustache 2 (Male)")).French(LNE_Localization.French("Night Elf Mustache 2 (Male)")).Spanish("Bigote Elfo de la Noche 2 (Hombre)");
            MostachLNE_Mostach2.Configurable = Configurability.Disabled;

            Item HairEnanoOneHairOneSide = new Item("obleto", "HairEnanoBraid", "assets");
            HairEnanoOneHairOneSide.Name.English("Braided Dwarf Hair").German(LNE_Localization.German("Braided Dwarf Hair")).French(LNE_Localization.French("Braided Dwarf Hair")).Spanish("Pelo Trenzado de Enano");
            HairEnanoOneHairOneSide.Configurable = Configurability.Disabled;

            Item HairEnanoOneHairOneSideTinJacket = new Item("obleto", "HairEnanoBraidSlide", "assets");
            HairEnanoOneHairOneSideTinJacket.Name.English("Side Braided Dwarf Hair").German(LNE_Localization.German("Side Braided Dwarf Hair")).French(LNE_Localization.French("Side Braided Dwarf Hair")).Spanish("Pelo Trenzado de Lado de Enano");
            HairEnanoOneHairOneSideTinJacket.Configurable = Configurability.Disabled;

            Item BeardEnanoPerilla = new Item("obleto", "Beardenano5", "assets");
            BeardEnanoPerilla.Name.English("Center-Tied Dwarf Beard").German(LNE_Localization.German("Center-Tied Dwarf Beard")).French(LNE_Localization.French("Center-Tied Dwarf Beard")).Spanish("Barba de Enano con Amarre Central");
            BeardEnanoPerilla.Configurable = Configurability.Disabled;

            Item BeardEnanoStandartBeardShortVisor = new Item("obleto", "Beardenano4", "assets");
            BeardEnanoStandartBeardShortVisor.Name.English("Forgemaster Dwarf Beard").German(LNE_Localization.German("Forgemaster Dwarf Beard")).French(LNE_Localization.French("Forgemaster Dwarf Beard")).Spanish("Barba de Maestro Forjador");
            BeardEnanoStandartBeardShortVisor.Configurable = Configurability.Disabled;

            Item BeardEnanoWise = new Item("obleto", "Beardenano3", "assets");
            BeardEnanoWise.Name.English("Venerable Dwarf Beard").German(LNE_Localization.German("Venerable Dwarf Beard")).French(LNE_Localization.French("Venerable Dwarf Beard")).Spanish("Barba de Enano Venerable");
            BeardEnanoWise.Configurable = Configurability.Disabled;

            Item BeardEnanoThickBraids = new Item("obleto", "Beardenano2", "assets");
            BeardEnanoThickBraids.Name.English("Thick Braided Dwarf Beard").German(LNE_Localization.German("Thick Braided Dwarf Beard")).French(LNE_Localization.French("Thick Braided Dwarf Beard")).Spanish("Barba de Enano de Trenza Gruesa");
            BeardEnanoThickBraids.Configurable = Configurability.Disabled;

            Item BeardEnanoSteells = new Item("obleto", "Beardenano", "assets");
            BeardEnanoSteells.Name.English("Braided Dwarf Beard").German(LNE_Localization.German("Braided Dwarf Beard")).French(LNE_Localization.French("Braided Dwarf Beard")).Spanish("Barba de Enano Trenzada");
            BeardEnanoSteells.Configurable = Configurability.Disabled;

            Item BeardEnanoLongBeard = new Item("obleto", "Beardenano1", "assets");
            BeardEnanoLongBeard.Name.English("Long Braided Dwarf Beard").German(LNE_Localization.German("Long Braided Dwarf Beard")).French(LNE_Localization.French("Long Braided Dwarf Beard")).Spanish("Barba Larga de Enano");
            BeardEnanoLongBeard.Configurable = Configurability.Disabled;

            Item HairEnanoMonk = new Item("obleto", "HairEnanoMonk", "assets");
            HairEnanoMonk.Name.English("Dwarf Monk Hair").German(LNE_Localization.German("Dwarf Monk Hair")).French(LNE_Localization.French("Dwarf Monk Hair")).Spanish("Pelo de Monje Enano");
            HairEnanoMonk.Configurable = Configurability.Disabled;

            Item HairEnanoCut = new Item("obleto", "HairEnanoLargo", "assets");
            HairEnanoCut.Name.English("Long Dwarf Hair").German(LNE_Localization.German("Long Dwarf Hair")).French(LNE_Localization.French("Long Dwarf Hair")).Spanish("Pelo Largo de Enano");
            HairEnanoCut.Configurable = Configurability.Disabled;

            Item HairTrollCrespunkHair = new Item("obleto", "HairTrollCrespunkHair", "assets");
            HairTrollCrespunkHair.Name.English("Troll Crespunk Hair").German(LNE_Localization.German("Troll Crespunk Hair")).French(LNE_Localization.French("Troll Crespunk Hair")).Spanish("Pelo Crespunk Troll");
            HairTrollCrespunkHair.Configurable = Configurability.Disabled;

            Item BeardTrollPatillasMale = new Item("obleto", "BeardTrollPatillas", "assets");
            BeardTrollPatillasMale.Name.English("Troll Sideburns Beard").German(LNE_Localization.German("Troll Sideburns Beard")).French(LNE_Localization.French("Troll Sideburns Beard")).Spanish("Barba Patillas Troll");
            BeardTrollPatillasMale.Configurable = Configurability.Disabled;

            Item HairTrollSalvajeHair = new Item("obleto", "HairTrollSalvajeHair", "assets");
            HairTrollSalvajeHair.Name.English("Wild Troll Hair").German(LNE_Localization.German("Wild Troll Hair")).French(LNE_Localization.French("Wild Troll Hair")).Spanish("Pelo Salvaje Troll");
            HairTrollSalvajeHair.Configurable = Configurability.Disabled;

            Item HairTrollSkruffy = new Item("obleto", "HairTrollSkruffy", "assets");
            HairTrollSkruffy.Name.English("Scruffy Troll Hair").German(LNE_Localization.German("Scruffy Troll Hair")).French(LNE_Localization.French("Scruffy Troll Hair")).Spanish("Pelo Desaliñado Troll");
            HairTrollSkruffy.Configurable = Configurability.Disabled;

            Item HairnightelfFliped = new Item("obleto", "HairnightelfFliped", "assets");
            HairnightelfFliped.Name.English("Night Elf Flipped Hair (Male)").German(LNE_Localization.German("Night Elf Flipped Hair (Male)")).French(LNE_Localization.French("Night Elf Flipped Hair (Male)")).Spanish("Cabello Volteado Elfo de la Noche (Hombre)");
            HairnightelfFliped.Configurable = Configurability.Disabled;

            Item Hairnightelflong = new Item("obleto", "Hairnightelflong", "assets");
            Hairnightelflong.Name.English("Night Elf Long Hair (Male)").German(LNE_Localization.German("Night Elf Long Hair (Male)")).French(LNE_Localization.French("Night Elf Long Hair (Male)")).Spanish("Cabello Largo Elfo de la Noche (Hombre)");
            Hairnightelflong.Configurable = Configurability.Disabled;

            Item HairnightelfTopknot = new Item("obleto", "HairnightelfTopknot", "assets");
            HairnightelfTopknot.Name.English("Night Elf Topknot Hair (Male)").German(LNE_Localization.German("Night Elf Topknot Hair (Male)")).French(LNE_Localization.French("Night Elf Topknot Hair (Male)")).Spanish("Cabello con Moño Alto Elfo de la Noche (Hombre)");
            HairnightelfTopknot.Configurable = Configurability.Disabled;

            // The eyebrow items "Cejasdvergermen", "Cejasdvergerwoman" and "Cejaskrigen" are
            // registered without any Name translation, so they show whatever name the prefab
            // carries.
            Item HairDwarfMaleCejassPelosBlancos = new Item("obleto", "Cejasdvergermen", "assets");
            HairDwarfMaleCejassPelosBlancos.Configurable = Configurability.Disabled;

            Item HairDwarfFemaleCejassPelosBlancos = new Item("obleto", "Cejasdvergerwoman", "assets");
            HairDwarfFemaleCejassPelosBlancos.Configurable = Configurability.Disabled;


            Item Beardkrigen = new Item("obleto", "BeardPatillaskrigen", "assets");
            Beardkrigen.Name.English("Krigen Sideburns").German(LNE_Localization.German("Krigen Sideburns")).French(LNE_Localization.French("Krigen Sideburns")).Spanish("Patillas Krigen");
            Beardkrigen.Configurable = Configurability.Disabled;

            Item Hairkrigencalvo = new Item("obleto", "Hairkrigencalvo", "assets");
            Hairkrigencalvo.Name.English("Krigen Bald Hair").German(LNE_Localization.German("Krigen Bald Hair")).French(LNE_Localization.French("Krigen Bald Hair")).Spanish("Krigen Calvo");
            Hairkrigencalvo.Configurable = Configurability.Disabled;

            Item Hairkrigendreads = new Item("obleto", "Hairkrigendreads", "assets");
            Hairkrigendreads.Name.English("Krigen Dreadlocks").German(LNE_Localization.German("Krigen Dreadlocks")).French(LNE_Localization.French("Krigen Dreadlocks")).Spanish("Rastas Krigen");
            Hairkrigendreads.Configurable = Configurability.Disabled;

            Item Hairkrigendreads1 = new Item("obleto", "Hairkrigendreads1", "assets");
            Hairkrigendreads1.Name.English("Krigen Dreadlocks Variant").German(LNE_Localization.German("Krigen Dreadlocks Variant")).French(LNE_Localization.French("Krigen Dreadlocks Variant")).Spanish("Rastas Krigen Variante");
            Hairkrigendreads1.Configurable = Configurability.Disabled;

            Item Cejaskrigen = new Item("obleto", "Cejaskrigen", "assets");
            Cejaskrigen.Configurable = Configurability.Disabled;


            Item CejasDwarfMale = new Item("obleto", "CejasEnano", "assets");
            CejasDwarfMale.Name.English("Dwarf Eyebrows").German(LNE_Localization.German("Dwarf Eyebrows")).French(LNE_Localization.French("Dwarf Eyebrows")).Spanish("Cejas de Enano");
            CejasDwarfMale.Configurable = Configurability.Disabled;

            Item CejasElfMale = new Item("obleto", "CejasElfo", "assets");
            CejasElfMale.Name.English("Elf Eyebrows (Male)").German(LNE_Localization.German("Elf Eyebrows (Male)")).French(LNE_Localization.French("Elf Eyebrows (Male)")).Spanish("Cejas de Elfo (Hombre)");
            CejasElfMale.Configurable = Configurability.Disabled;

            Item CejasElfFemale = new Item("obleto", "CejasElfa", "assets");
            CejasElfFemale.Name.English("Elf Eyebrows (Female)").German(LNE_Localization.German("Elf Eyebrows (Female)")).French(LNE_Localization.French("Elf Eyebrows (Female)")).Spanish("Cejas de Elfa (Mujer)");
            CejasElfFemale.Configurable = Configurability.Disabled;

            Item CejasNightElfMale = new Item("obleto", "CejasElfodelanoche", "assets");
            CejasNightElfMale.Name.English("Night Elf Eyebrows (Male)").German(LNE_Localization.German("Night Elf Eyebrows (Male)")).French(LNE_Localization.French("Night Elf Eyebrows (Male)")).Spanish("Cejas Elfo de la Noche (Hombre)");
            CejasNightElfMale.Configurable = Configurability.Disabled;

            Item CejasNightElfFemale = new Item("obleto", "CejasElfadelanoche", "assets");
            CejasNightElfFemale.Name.English("Night Elf Eyebrows (Female)").German(LNE_Localization.German("Night Elf Eyebrows (Female)")).French(LNE_Localization.French("Night Elf Eyebrows (Female)")).Spanish("Cejas Elfa de la Noche (Mujer)");
            CejasNightElfFemale.Configurable = Configurability.Disabled;

            Item CejasFemale = new Item("obleto", "CejasFemale", "assets");
            CejasFemale.Name.English("Female Eyebrows").German(LNE_Localization.German("Female Eyebrows")).French(LNE_Localization.French("Female Eyebrows")).Spanish("Cejas Femeninas");
            CejasFemale.Configurable = Configurability.Disabled;

            Item CejasElfFemale1 = new Item("obleto", "CejasElfa1", "assets");
            CejasElfFemale1.Name.English("Elf Eyebrows (Female)1").German(LNE_Localization.German("Elf Eyebrows (Female)1")).French(LNE_Localization.French("Elf Eyebrows (Female)1")).Spanish("Cejas de Elfa (Mujer)1");
            CejasElfFemale1.Configurable = Configurability.Disabled;

            Item CejasElfFemale2 = new Item("obleto", "CejasElfa2", "assets");
            CejasElfFemale2.Name.English("Elf Eyebrows (Female)2").German(LNE_Localization.German("Elf Eyebrows (Female)2")).French(LNE_Localization.French("Elf Eyebrows (Female)2")).Spanish("Cejas de Elfa (Mujer)2");
            CejasElfFemale2.Configurable = Configurability.Disabled;

            Item CejasHomHa = new Item("obleto", "cejatuaremasculino", "assets");
            CejasHomHa.Name.English("Tauren Eyebrows").German(LNE_Localization.German("Tauren Eyebrows")).French(LNE_Localization.French("Tauren Eyebrows")).Spanish("Tauren Humanas");
            CejasHomHa.Configurable = Configurability.Disabled;

            Item CejasHomHa1 = new Item("obleto", "CejasHumano", "assets");
            CejasHomHa1.Name.English("Human Eyebrows").German(LNE_Localization.German("Human Eyebrows")).French(LNE_Localization.French("Human Eyebrows")).Spanish("Cejas Humanas");
            CejasHomHa1.Configurable = Configurability.Disabled;



            Item OrejaElfoSangre = new Item("obleto", "OrejaElfoSangre", "assets");
            OrejaElfoSangre.Name.English("Blood Elf Ears").German(LNE_Localization.German("Blood Elf Ears")).French(LNE_Localization.French("Blood Elf Ears")).Spanish("Orejas de Elfo de Sangre");
            OrejaElfoSangre.Configurable = Configurability.Disabled;

            // Runs before the assignments below, which read EffectRegister fields and store
            // whatever each field holds at that moment. If these lines moved above this call, the
            // items would keep the field values from before the effects were created.
            LNE_RaceBalancePresets.CreateAllEffects();

            // Setting m_equipStatusEffect means the game applies the race effect while the item is
            // equipped and removes it when the item is unequipped.
            RaceWerewolf_Data.m_equipStatusEffect = EffectRegister.werewolfRaceEffect;
            RaceEternal_SharedData.m_equipStatusEffect = EffectRegister.eternalRaceEffect;
            RaceOrcovil_Data.m_equipStatusEffect = EffectRegister.orcovilRaceEffect;
            RaceElf_Data.m_equipStatusEffect = EffectRegister.highElfRaceEffect;
            RaceOrcoVerde_Data.m_equipStatusEffect = EffectRegister.greenOrcRaceEffect;
            RaceOrcoTradicional_Data.m_equipStatusEffect = EffectRegister.greenOrcVariantRaceEffect;
            RaceOrcoUrukai_Data.m_equipStatusEffect = EffectRegister.blackOrcRaceEffect;
            RaceTroll_Data.m_equipStatusEffect = EffectRegister.trollRaceEffect;
            RaceDwarf_Data.m_equipStatusEffect = EffectRegister.dwarfRaceEffect;
            RaceUndeath_Data.m_equipStatusEffect = EffectRegister.undeadRaceEffect;
            RaceDraugr_Data.m_equipStatusEffect = EffectRegister.draugrRaceEffect;
            RaceUlfbjorn_Data.m_equipStatusEffect = EffectRegister.ulfbjornRaceEffect;
            RaceDvergr_Data.m_equipStatusEffect = EffectRegister.dvergrRaceEffect;
            RaceElfDark_Data.m_equipStatusEffect = EffectRegister.darkForestElfRaceEffect;
            RaceDrowElf_Data.m_equipStatusEffect = EffectRegister.drowRaceEffect;
            RaceTiefling_Data.m_equipStatusEffect = EffectRegister.tieflingRaceEffect;
            RaceMirmidon_Data.m_equipStatusEffect = EffectRegister.myrmidonRaceEffect;
            RaceMuspelheim_Data.m_equipStatusEffect = EffectRegister.muspelheimRaceEffect;
            RaceNiflborn_Data.m_equipStatusEffect = EffectRegister.niflbornRaceEffect;
            RaceJotun_Data.m_equipStatusEffect = EffectRegister.jotunRaceEffect;
            RaceDraenei_Data.m_equipStatusEffect = EffectRegister.draeneiRaceEffect;
            RaceTauren_Data.m_equipStatusEffect = EffectRegister.taurenRaceEffect;
            // Both human items, the Midgar lineage and the Human potion, get the same
            // humanRaceEffect.
            RaceHuman_transform_Data.m_equipStatusEffect = EffectRegister.humanRaceEffect;
            RaceHuman_SharedData.m_equipStatusEffect = EffectRegister.humanRaceEffect;

            // Fuling and Goblin shared data are read again from their prefabs so the effect can be
            // attached after CreateAllEffects.
            ItemDrop.ItemData.SharedData RaceFuling_Data = RaceFuling.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            RaceFuling_Data.m_equipStatusEffect = EffectRegister.fulingRaceEffect;
            var RaceGoblin_Data = RaceGoblin.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            RaceGoblin_Data.m_equipStatusEffect = EffectRegister.goblinRaceEffect;

            // -----------------------------
            // NAGA / HUMANOID GOBLIN / MINOTAUR RACE ITEMS
            // -----------------------------
            ItemDrop.ItemData.SharedData naga_Data = RegisterLineagePotion("LNE_Naga", "Naga Potion", "Poción de Naga", "Transform into a Naga, a serpentine lineage of the deep seas.", "Transfórmate en Naga, un linaje serpentino de los mares profundos.");
            if (naga_Data != null) naga_Data.m_equipStatusEffect = EffectRegister.nagaRaceEffect;

            ItemDrop.ItemData.SharedData goblinHumanoid_Data = RegisterLineagePotion("LNE_GoblinHumanoid", "Humanoid Goblin Potion", "Poción de Goblin Humanoide", "Transform into a Humanoid Goblin, a cunning half-goblin lineage.", "Transfórmate en Goblin Humanoide, un astuto linaje semigoblin.");
            if (goblinHumanoid_Data != null) goblinHumanoid_Data.m_equipStatusEffect = EffectRegister.goblinHumanoidRaceEffect;

            ItemDrop.ItemData.SharedData minotaur_Data = RegisterLineagePotion("LNE_Minotaur", "Minotaur Potion", "Poción de Minotauro", "Transform into a Minotaur, the most human of the horned peoples.", "Transfórmate en Minotauro, el más humano de los pueblos de cuernos.");
            if (minotaur_Data != null) minotaur_Data.m_equipStatusEffect = EffectRegister.minotaurRaceEffect;

            // Runs after the built-in potions are registered and after RegisterLineagePotion has
            // had the chance to call MarkMissing for absent prefabs.
            LNE_CreatorLineages.RegisterItems();

            // The plugin's own assembly is what PatchAll scans below for patch classes.
            Assembly assembly = Assembly.GetExecutingAssembly();
            LNE_RaceCommandSystem.Init(this);
            ObleTo.UI.LNE_EquipmentFitEditor.Init(this);
            LNE_RaceBodyHiding.Init(ObleToLogger);
            // Receives the same Harmony instance so its patches are grouped under ModGUID with the
            // rest.
            LNE_AzuEPIPreviewBridge.Init(_harmony, ObleToLogger);
            Piecelinajes.Register();
            // Patches are applied after all items and systems above are set up, so a patch cannot
            // run against state that Awake has not created yet.
            _harmony.PatchAll(assembly);
            // Writes every entry bound during Awake in one save and turns saving on every set back
            // on.
            SaveUnifiedConfig();
            // Created after the startup save, so that write is not reported to the new watcher and
            // does not trigger a reload.
            SetupWatcher();
        }

        /// <summary>
        /// Saves once more on teardown, so values set since the last save are written before the
        /// watchers are disposed.
        /// </summary>
        private void OnDestroy()
        {
            SaveUnifiedConfig();
            foreach (FileSystemWatcher watcher in _configWatchers)
                watcher.Dispose();
            _configWatchers.Clear();
        }

        /// <summary>
        /// Turns off automatic saving for the rest of Awake and binds the version stamp directly on
        /// Config. This bypasses config, so the stamp is not renamed, not given a sync suffix and
        /// not registered with ServerSync.
        /// </summary>
        private void InitializeUnifiedConfig()
        {
            Config.SaveOnConfigSet = false;
            // The cast selects the Bind overload that takes a ConfigDescription, since a bare null
            // would match more than one overload.
            _configVersionEntry = Config.Bind(
                ConfigVersionSection,
                ConfigVersionKey,
                ModVersion,
                (ConfigDescription?)null);
            // Overwrites any value loaded from the file, so the next save records ModVersion. The
            // next start compares against that.
            _configVersionEntry.Value = ModVersion;
        }

        /// <summary>
        /// Deletes the pre-1.0.5 split config files (left-over) and resets this plugin's
        /// configuration file to the 1.0.8 defaults when it was saved by another version.
        /// </summary>
        private void ResetOutdatedConfig()
        {
            // Leftover cleanup runs even when the main file is missing or already current.
            DeleteOldConfigLeftovers();

            string configPath = Config.ConfigFilePath;
            // If no file exists yet, as on a first run, there is nothing to reset, and the binds
            // create it with defaults.
            if (!File.Exists(configPath))
                return;

            string configuredVersion = ReadConfigVersion(configPath);
            // Uses an exact ordinal match. A missing stamp reads as "" and so also counts as
            // outdated. For example, a file stamped "1.0.7" is reset when ModVersion is "1.0.8".
            if (string.Equals(configuredVersion, ModVersion, StringComparison.Ordinal))
                return;

            try
            {
                // Empties the file rather than deleting it, so the path stays valid for the
                // ConfigFile that already points at it.
                File.WriteAllText(configPath, "");
                // Reload re-reads the now empty file. The ConfigFile then keeps no values from the
                // old file, and the binds later in Awake fall back to their defaults.
                Config.Reload();
                ObleToLogger.LogInfo(
                    $"{Path.GetFileName(configPath)} was created by another version ({(string.IsNullOrWhiteSpace(configuredVersion) ? "unknown" : configuredVersion)}); it was reset to the {ModVersion} defaults.");
            }
            catch (Exception ex)
            {
                // On failure the old file is left as it was, and Awake continues with its values.
                ObleToLogger.LogWarning(
                    $"Could not reset {Path.GetFileName(configPath)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the configured version from a saved config file's [Section] / Key blocks.
        /// Returns an empty string when it is not present or cannot be read.
        /// </summary>
        private static string ReadConfigVersion(string path)
        {
            try
            {
                // The empty string stands for no section yet, so key lines before the first header
                // never match ConfigVersionSection.
                string currentSection = "";
                foreach (string rawLine in File.ReadLines(path))
                {
                    string trimmed = rawLine.Trim();
                    // Skips blank lines and "#" comment lines, which is how BepInEx writes
                    // descriptions and default-value notes.
                    if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                        trimmed.EndsWith("]", StringComparison.Ordinal))
                    {
                        // Strips the brackets and trims. For example, "[01 - General]" gives "01 -
                        // General".
                        currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        continue;
                    }

                    int equalsIndex = trimmed.IndexOf('=');
                    // equalsIndex is -1 when the line has no "=" and 0 when the key is empty. Both
                    // are skipped, as are keys outside the version section.
                    if (equalsIndex <= 0 ||
                        !string.Equals(currentSection, ConfigVersionSection, StringComparison.Ordinal))
                        continue;

                    // Splits at the first "=". For example, "Configuration Version = 1.0.8" gives
                    // key "Configuration Version" and returns "1.0.8". The first match wins.
                    string key = trimmed.Substring(0, equalsIndex).Trim();
                    if (key == ConfigVersionKey)
                        return trimmed.Substring(equalsIndex + 1).Trim();
                }
            }
            catch
            {
            }

            // Also reached when an exception was swallowed above. The caller then treats the file
            // as outdated.
            return "";
        }

        /// <summary>
        /// Deletes the pre-1.0.5 split config files (ObleTo.General/.Stats/.Abilities
        /// .cfg) and any .bak backups of this plugin's files.
        /// </summary>
        private static void DeleteOldConfigLeftovers()
        {
            try
            {
                // Returns quietly when the BepInEx config folder is not set or does not exist, so
                // startup never fails here.
                string configDir = BepInEx.Paths.ConfigPath;
                if (string.IsNullOrWhiteSpace(configDir) || !Directory.Exists(configDir))
                    return;

                List<string> candidates = new List<string>
                {
                    Path.Combine(configDir, "ObleTo.General.cfg"),
                    Path.Combine(configDir, "ObleTo.Stats.cfg"),
                    Path.Combine(configDir, "ObleTo.Abilities.cfg"),
                };
                // The wildcard catches any .bak file with ObleTo in its name, such as
                // "ObleTo.Stats.cfg.bak", whatever plugin file it came from.
                candidates.AddRange(Directory.GetFiles(configDir, "*ObleTo*.bak"));

                // Each file is checked and deleted on its own, so one locked file does not stop
                // the others from being removed.
                foreach (string candidate in candidates)
                {
                    if (!File.Exists(candidate))
                        continue;
                    try
                    {
                        File.Delete(candidate);
                        ObleToLogger.LogInfo(
                            $"Deleted old config file {Path.GetFileName(candidate)}.");
                    }
                    catch (Exception ex)
                    {
                        ObleToLogger.LogWarning(
                            $"Could not delete old config file {Path.GetFileName(candidate)}: {ex.Message}");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called at the end of Awake and in OnDestroy. After the first successful call, each value
        /// set writes the file at once.
        /// </summary>
        private void SaveUnifiedConfig()
        {
            try
            {
                Config.Save();
                // Only reached if Save did not throw. If it failed, automatic saving stays off
                // until a later call succeeds.
                Config.SaveOnConfigSet = true;
            }
            catch (Exception ex)
            {
                ObleToLogger.LogError(
                    $"There was an issue saving {Path.GetFileName(Config.ConfigFilePath)}: {ex.Message}");
            }
        }

        private void SetupWatcher()
        {
            string configFilePath = Config.ConfigFilePath;
            string configDirectory = Path.GetDirectoryName(configFilePath);
            string configFileName = Path.GetFileName(configFilePath);
            // Without a directory and a file name there is nothing to watch, so no watcher is
            // created and outside edits are never reloaded.
            if (string.IsNullOrWhiteSpace(configDirectory) || string.IsNullOrWhiteSpace(configFileName))
                return;

            // The filter is the exact file name, so only this config file raises events. The
            // synchronizing object makes the handler run on the main thread, not on the watcher's
            // background thread.
            FileSystemWatcher watcher = new FileSystemWatcher(configDirectory, configFileName)
            {
                IncludeSubdirectories = false,
                SynchronizingObject = ThreadingHelper.SynchronizingObject
            };

            // Shared by Changed, Created and Renamed. While saving on set is on, the plugin's own
            // saves also change the file, so a save is followed by a reload.
            void OnConfigChanged(object sender, FileSystemEventArgs args)
            {
                // Checks the path again because a delete or rename can leave the file missing when
                // the event arrives.
                if (!File.Exists(Config.ConfigFilePath))
                    return;

                try
                {
                    // Reload re-reads every entry from disk. A malformed file is caught here and
                    // logged instead of crashing the handler.
                    Config.Reload();
                    DebugLog($"Reloaded {configFileName}");
                }
                catch (Exception ex)
                {
                    ObleToLogger.LogError($"There was an issue loading {configFileName}: {ex.Message}");
                    ObleToLogger.LogError("Please check the config entries for spelling and format.");
                }
            }

            watcher.Changed += OnConfigChanged;
            watcher.Created += OnConfigChanged;
            watcher.Renamed += OnConfigChanged;
            // Events only start after every handler is attached.
            watcher.EnableRaisingEvents = true;
            _configWatchers.Add(watcher);
        }

        /// <summary>
        /// Forwarding overloads for other systems. They go through config, so those entries get the
        /// same renaming, sync suffix and ServerSync registration as the ones in Awake.
        /// </summary>
        internal ConfigEntry<T> SyncedConfig<T>(string group, string name, T defaultValue, string description, bool synced = true) =>
            config(group, name, defaultValue, description, synced);

        internal ConfigEntry<T> SyncedConfig<T>(string group, string name, T defaultValue, ConfigDescription description, bool synced = true) =>
            config(group, name, defaultValue, description, synced);

        internal ConfigFile GeneralConfigFile => Config;
        internal void RetireSyncedConfig(string group, string name)
        {
        }
        /// <summary>
        /// Resolves the name like config does, but binds on Config only. The entry gets no sync
        /// suffix and is not added to ServerSync, so it stays a local value.
        /// </summary>
        internal ConfigEntry<T> BindGeneralConfig<T>(string group, string name, T value, ConfigDescription description)
        {
            ResolveConfigIdentity(group, name, out string category, out string entryName);
            return Config.Bind(category, entryName, value, description);
        }
        /// <summary>
        /// Writes the file at once, whatever SaveOnConfigSet is set to.
        /// </summary>
        internal void SaveGeneralConfig() => Config.Save();

        /// <summary>
        /// Every entry bound in Awake apart from the version stamp goes through here. It builds the
        /// final description, resolves the section and key, binds the entry, then registers it with
        /// ServerSync. The returned entry is the bound ConfigEntry, not the sync wrapper.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // The suffix records whether the entry syncs. For example, "Enable recipe for Troll
            // potion" becomes "Enable recipe for Troll potion [Synced with Server]". Acceptable
            // values and tags carry over unchanged.
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);

            // The saved key uses the resolved section and name, not the raw group passed in. Two
            // callers whose groups resolve to the same pair will bind the same entry.
            ResolveConfigIdentity(group, name, out string category, out string entryName);
            ConfigEntry<T> configEntry = Config.Bind(category, entryName, value, extendedDescription);

            // Each entry is added even when not synced. The flag below then decides whether the
            // server's value overrides the local one.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// String overload: wraps the text in a ConfigDescription with no acceptable-value range
        /// before taking the path above.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description, null), synchronizedSetting);
        }

        /// <summary>
        /// Turns a caller's group and name into the section and key actually saved. The checks run
        /// in a fixed order and the first match returns.
        /// </summary>
        internal static void ResolveConfigIdentity(string group, string name, out string category, out string entryName)
        {
            // A null or blank group becomes "". That later falls through to "99 - Other" unless an
            // alias for "" exists.
            string groupName = string.IsNullOrWhiteSpace(group) ? "" : group.Trim();
            // A null or blank name becomes "Setting", so every entry has a non-empty key.
            string sourceName = string.IsNullOrWhiteSpace(name) ? "Setting" : name.Trim();

            // Must be checked before the alias lookup, because "2 - Combat Balance" is also an
            // alias for "03 - Combat Balance". This match is ordinal and case-sensitive. For
            // example, name "Abyssal Myrmidon Swim Speed" becomes section "41 - Abyssal Myrmidon"
            // with key "Aquatic - Swim Speed".
            if (groupName == "2 - Combat Balance" &&
                sourceName.StartsWith("Abyssal Myrmidon ", StringComparison.Ordinal))
            {
                category = "41 - Abyssal Myrmidon";
                entryName = "Aquatic - " + sourceName.Substring("Abyssal Myrmidon ".Length);
                return;
            }

            // The alias lookup ignores case. For example, group "Race Special - Tauren Stomp" with
            // name "Cooldown" gives section "14 - Tauren" and key "Stomp - Cooldown".
            if (ConfigCategoryAliases.TryGetValue(groupName, out string directCategory))
            {
                category = directCategory;
                // A missing prefix leaves the variable null, which the blank check below treats
                // like an empty prefix, so the bare name is used.
                ConfigNamePrefixAliases.TryGetValue(groupName, out string prefix);
                entryName = string.IsNullOrWhiteSpace(prefix) ? sourceName : prefix + " - " + sourceName;
                return;
            }

            // Fallback for race groups with no alias. For example, "Race - Gnome" with name
            // "Speed" gives section "70 - Gnome" and key "Stats - Speed".
            if (groupName.StartsWith("Race - ", StringComparison.OrdinalIgnoreCase))
            {
                string lineage = groupName.Substring("Race - ".Length).Trim();
                category = "70 - " + lineage;
                entryName = "Stats - " + sourceName;
                return;
            }

            // Form groups share the same "70 - " section as their race. They are kept apart only
            // by the "Form - " key prefix.
            if (groupName.StartsWith("Race Form - ", StringComparison.OrdinalIgnoreCase))
            {
                string lineage = groupName.Substring("Race Form - ".Length).Trim();
                category = "70 - " + lineage;
                entryName = "Form - " + sourceName;
                return;
            }

            // Passives with no alias are collected into one section. The source group's suffix
            // becomes the key prefix, keeping them apart.
            if (groupName.StartsWith("Race Passive - ", StringComparison.OrdinalIgnoreCase))
            {
                category = "71 - Other Race Passives";
                entryName = groupName.Substring("Race Passive - ".Length).Trim() + " - " + sourceName;
                return;
            }

            // Works the same way for abilities. For example, "Race Special - Foo" with name
            // "Cooldown" gives "72 - Other Race Abilities" with key "Foo - Cooldown".
            if (groupName.StartsWith("Race Special - ", StringComparison.OrdinalIgnoreCase))
            {
                category = "72 - Other Race Abilities";
                entryName = groupName.Substring("Race Special - ".Length).Trim() + " - " + sourceName;
                return;
            }

            if (groupName.StartsWith("Race Progression - ", StringComparison.OrdinalIgnoreCase))
            {
                category = "73 - Other Race Progression";
                entryName = groupName.Substring("Race Progression - ".Length).Trim() + " - " + sourceName;
                return;
            }

            // Item groups with no alias keep the full group in the key. For example, "LNE_Foo"
            // with "IsRecipeEnabled" gives "74 - Other Racial Items" with key "LNE_Foo -
            // IsRecipeEnabled".
            if (groupName.StartsWith("LNE_", StringComparison.OrdinalIgnoreCase))
            {
                category = "74 - Other Racial Items";
                entryName = groupName + " - " + sourceName;
                return;
            }

            // Any other group is used as given, and only a blank group is sent to "99 - Other".
            category = string.IsNullOrWhiteSpace(groupName) ? "99 - Other" : groupName;
            entryName = sourceName;
        }
        // -----------------------------
        // Registra un item "Lineage Potion" desde un prefab del assetbundle (Naga/GoblinHumanoid/Minotaur).
        // Si el prefab no existe en el assetbundle, no registra nada y devuelve null. El efecto de estado se
        // asigna despues del retorno.
        // -----------------------------
        private ItemDrop.ItemData.SharedData RegisterLineagePotion(string prefab, string englishName, string spanishName, string englishDescription, string spanishDescription)
        {
            // Asks ItemManager's PrefabManager for the same bundle the Item constructor uses, so
            // the prefab can be checked before an Item is created.
            AssetBundle bundle = PrefabManager.RegisterAssetBundle("obleto", "assets");
            GameObject prefabGo = bundle != null ? bundle.LoadAsset<GameObject>(prefab) : null;
            // Only a prefab that exists and carries an ItemDrop passes. The ItemDrop is needed
            // because its shared data is read right after the Item is created.
            if (prefabGo == null || prefabGo.GetComponent<ItemDrop>() == null)
            {
                ObleToLogger.LogWarning($"[LNE] Falta el prefab {prefab} en el assetbundle; no se registra.");
                LNE_CreatorLineages.MarkMissing(prefab);
                return null;
            }
            // Created only after the check, so a missing prefab leaves no half-registered item
            // behind.
            Item item = new Item("obleto", prefab, "assets");
            ItemDrop.ItemData.SharedData shared = item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Builds token names from the prefab name. For example, "LNE_Naga" gives
            // "$item_LNE_Naga" and "$item_LNE_Naga_description", matching the form used for the
            // Fuling and Goblin items.
            shared.m_name = "$item_" + prefab;
            shared.m_description = "$item_" + prefab + "_description";
            // German and French reuse the LNE_Localization lookups keyed by the English text, as
            // the other items do.
            item.Name.English(englishName).Spanish(spanishName)
                .German(LNE_Localization.German(englishName)).French(LNE_Localization.French(englishName));
            item.Description.English(englishDescription).Spanish(spanishDescription)
                .German(LNE_Localization.German(englishDescription)).French(LNE_Localization.French(englishDescription));
            // The prefab name doubles as the config group. For example, "LNE_Naga" resolves to
            // section "41 - Abyssal Myrmidon" with key "Naga Item - IsRecipeEnabled", and
            // "LNE_Minotaur" resolves to "14 - Tauren" with key "Minotaur Item - IsRecipeEnabled".
            item.RecipeIsActive = config(prefab, "IsRecipeEnabled", Toggle.On, "Enable recipe for " + englishName);
            // The shared data is returned so the caller can attach the race effect after
            // CreateAllEffects.
            return shared;
        }

        // -----------------------------
        // Logger de config condicionado a EnableDebugLogs: solo escribe si el jugador activo el debug.
        // -----------------------------
        private static void DebugLog(string message)
        {
            // A null entry, meaning LNE_RaceServerConfig has not bound it yet, makes the
            // comparison false, the same as a disabled setting. So nothing is logged before Init
            // has run.
            if (LNE_RaceServerConfig.EnableDebugLogs?.Value != true) return;
            ObleToLogger.LogInfo("[LNE Config] " + message);
        }
        /// <summary>
        /// Stored as the entry type for the lock and recipe toggles. The explicit values fix Off at
        /// 0 and On at 1 no matter what order the members are declared in.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0
        }
    }
}
