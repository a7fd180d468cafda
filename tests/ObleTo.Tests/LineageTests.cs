/*
 * Drives the started plug-in through its lineage potions, cosmetic items, recipes, mirror build
 * piece, race choice, locking, reset and chat codes, then checks the game objects, custom data and
 * ZDO values it leaves behind. Every test acts on the one shared local player through small
 * helpers: Give adds a prefab, Use and the input helpers act as the player and then advance
 * EngineLoop frames so the plug-in's per-frame code runs, and MessagesSince reads only the
 * messages shown after a remembered count. The player, its inventory and the static race panels
 * are shared across the plugin collection, so tests that pick, lock or use race items restore that
 * state in a finally block, mostly through Clear. Private static fields of the plug-in's UI types
 * are read through Harmony's AccessTools to inspect panel roots, preview models and pending
 * creator choices.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using ObleTo;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ObleTo.Tests
{
    // Items, lineage choice, lock and reset (J13–J28) as the started plug-in runs them.
    [Collection("plugin")]
    public sealed class LineageTests
    {
        private readonly PluginFixture _fixture;

        /// <summary>
        /// Receives the plugin collection fixture, so these tests run in the same started world as
        /// the other tests in that collection, one at a time.
        /// </summary>
        public LineageTests(PluginFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Read again on every access instead of cached, because J26 spawns another local player;
        /// after its cleanup it checks that this again names the original player.
        /// </summary>
        private static Player Local => Player.m_localPlayer;
        private static Inventory Inv => Local.GetInventory();

        /// <summary>
        /// The thirty lineage potion prefabs that J13 checks one by one. LNE_nightfeeder is the
        /// only one expected to have its recipe off and no equip effect.
        /// </summary>
        private static readonly string[] Potions =
        {
            "LNE_MIDGAR", "LNE_HUMAN", "LNE_Werewolf", "LNE_Eternal", "LNE_Dvergr", "LNE_Orcovil", "LNE_potionelf", "LNE_Orcoverde",
            "LNE_Orctraditional", "LNE_OrcoUrukai", "LNE_Troll", "LNE_Enano", "LNE_Nomuerto", "LNE_Draugr", "LNE_Ulfbjorn",
            "LNE_potionelfodelbosqueoscuro", "LNE_potionelfdark", "LNE_Tiefling", "LNE_Mirmidon", "LNE_Muspelheim", "LNE_Niflborn",
            "LNE_Jotun", "LNE_Draenei", "LNE_FulingRace", "LNE_Goblin", "LNE_Tauren", "LNE_nightfeeder", "LNE_Naga",
            "LNE_GoblinHumanoid", "LNE_Minotaur"
        };

        /// <summary>
        /// Adds the prefab to the inventory and returns the last entry of that prefab in inventory
        /// order, which the tests treat as the item just given.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab, int amount = 1)
        {
            Inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
            // Entries without a drop prefab are skipped, so the name comparison cannot throw on
            // them.
            return Inv.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>Uses an item from the inventory (as a click or hotbar key does) and lets the next frames run.</summary>
        private static void Use(ItemDrop.ItemData item)
        {
            Local.UseItem(Inv, item, true);
            // Two frames give the plug-in's per-frame code a chance to react to the use before the
            // caller checks anything.
            EngineLoop.Run(2);
        }

        /// <summary>
        /// Callers store GameStandIn.Messages.Count before an action and pass it in. Skipping that
        /// many entries leaves only what the action showed: with 12 stored and 2 shown afterwards,
        /// the list holds those 2.
        /// </summary>
        private static List<string> MessagesSince(int count) => GameStandIn.Messages.Skip(count).ToList();

        /// <summary>
        /// Matches effects by asset name and skips null entries, so any instance with the
        /// registered name counts as present.
        /// </summary>
        private static bool HasEffect(string name) => Local.GetSEMan().GetStatusEffects().Any(se => se != null && se.name == name);

        /// <summary>Leaves the player without lineage, race items or open race panels.</summary>
        private static void Clear()
        {
            // The panels are hidden first because, as J27 shows, an open race panel swallows
            // gameplay input, which would carry over into the next test.
            if (LNE_RaceDetailPanelUI.IsOpen) LNE_RaceDetailPanelUI.Hide();
            if (LNE_RaceSelectionUI.IsOpen) LNE_RaceSelectionUI.Hide();
            // Unlocks before touching items: J22 shows that a locked lineage refuses to be
            // unequipped.
            LNE_RaceLockSystem.AdminUnlockLocalRace(Local, true, false);
            // ToList copies the list so items can be removed while looping. Reset bottles are
            // removed by name, because J23 leaves a bottle in the inventory after IsRaceItem
            // already matches nothing.
            foreach (ItemDrop.ItemData item in Inv.GetAllItems().ToList())
                if (LNE_RaceLockSystem.IsRaceItem(item) || item.m_dropPrefab?.name == "LNE_Botlereset") Inv.RemoveItem(item);
            // Releases every key the tests hold, in case an assertion failed between a press and
            // its release.
            foreach (KeyCode key in new[] { KeyCode.E, KeyCode.Escape, KeyCode.UpArrow }) Input.SetKey(key, false);
            // Escape on a race panel also reaches the game's menu, which the tests leave closed.
            if (Menu.instance != null) Menu.instance.m_visible = false;
            // Three frames let the unequips, effect removal and panel closing finish before the
            // next test starts.
            EngineLoop.Run(3);
        }

        /// <summary>
        /// Searches the whole hierarchy, inactive objects included, and returns the first object
        /// with exactly this name, or null when there is none.
        /// </summary>
        private static GameObject Child(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(go => go.name == name);

        /// <summary>
        /// Reads a private static GameObject field by reflection. A misspelled field name ends in
        /// an exception instead of a null result.
        /// </summary>
        private static GameObject Static(System.Type type, string field) => (GameObject)AccessTools.Field(type, field).GetValue(null);

        /// <summary>
        /// The server config's per-prefab enable switch. The index throws for a prefab that has no
        /// switch. The dictionary is shared by all tests, so a caller that changes a value must set
        /// it back, as J24 does in a finally block.
        /// </summary>
        private static ConfigEntry<bool> RaceSwitch(string prefab) =>
            ((Dictionary<string, ConfigEntry<bool>>)AccessTools.Field(typeof(LNE_RaceServerConfig), "RaceEnabledByPrefab").GetValue(null))[prefab];

        private static GameObject PlaceMirror()
        {
            // One unit in front of the player. One frame lets the new object's components start
            // before it is used, and callers destroy it in their finally blocks.
            GameObject mirror = Object.Instantiate(ZNetScene.instance.GetPrefab("LNE_MIRRORRACE"), Local.transform.position + Vector3.forward, Quaternion.identity);
            EngineLoop.Frame();
            return mirror;
        }

        /// <summary>Looks at the mirror and presses E (Use).</summary>
        private static void UseMirror(GameObject mirror)
        {
            // The hover is set directly instead of aiming the camera. E is held for one frame and
            // released for the next so the game sees a single press, and the hover is cleared
            // afterwards so later input does not reach the mirror.
            Local.m_hovering = mirror;
            Input.SetKey(KeyCode.E, true);
            EngineLoop.Frame();
            Input.SetKey(KeyCode.E, false);
            EngineLoop.Frame();
            Local.m_hovering = null;
        }

        /// <summary>The detail panel's picker row with this title.</summary>
        private static GameObject PickerRow(string title) =>
            Static(typeof(LNE_RaceDetailPanelUI), "_root").GetComponentsInChildren<Text>(true).First(t => t.name == "Title" && t.text == title).transform.parent.gameObject;

        /// <summary>Presses a picker row's right arrow and lets the panel rebuild.</summary>
        private static void ChooseNext(GameObject row)
        {
            // Index 1 is taken as the right arrow, which assumes the buttons come in
            // left-then-right order. Only active buttons are counted, because no true is passed.
            row.GetComponentsInChildren<Button>()[1].onClick.Invoke();
            EngineLoop.Frame();
        }

        /// <summary>
        /// Looks inside the panel preview's current model, so the result follows whichever race the
        /// detail panel is showing.
        /// </summary>
        private static GameObject PreviewPiece(string name) => Child(Static(typeof(LNE_RacePanelPreview), "_model"), name);

        private static void PressEscape()
        {
            // Same press-then-release pattern as UseMirror, one frame each, so the panels see a
            // single Escape.
            Input.SetKey(KeyCode.Escape, true);
            EngineLoop.Frame();
            Input.SetKey(KeyCode.Escape, false);
            EngineLoop.Frame();
        }

        // ---- C. Items, recipes and the build piece ----

        [Fact]
        public void J13_ThirtyLineagePotionsWithRecipeTogglesEffectsAndEmbeddedIcons()
        {
            // For each potion, reads its shared item data from the object database and its
            // ItemManager registration, which must be exactly one.
            foreach (string prefab in Potions)
            {
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
                Item item = Item.RegisteredItems.Single(i => i.Prefab != null && i.Prefab.name == prefab);
                var toggle = (ConfigEntry<ObleToPlugin.Toggle>)item.RecipeIsActive;
                // The config key must end with IsRecipeEnabled after its last " - " separator.
                Assert.Equal("IsRecipeEnabled", toggle.Definition.Key.Split(" - ").Last());
                // Nightfeeder is expected to start with its recipe off and to have no equip
                // effect. Every other potion is on and has one.
                Assert.Equal(prefab == "LNE_nightfeeder" ? ObleToPlugin.Toggle.Off : ObleToPlugin.Toggle.On, toggle.Value);
                if (prefab == "LNE_nightfeeder") Assert.Null(shared.m_equipStatusEffect);
                else Assert.NotNull(shared.m_equipStatusEffect);
            }
            // Two potions are sampled to show that the embedded icon sprites reached the item data
            // under these names.
            Assert.Equal("HumanIcon", ObjectDB.instance.GetItemPrefab("LNE_MIDGAR").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name);
            Assert.Equal("FulingIcon", ObjectDB.instance.GetItemPrefab("LNE_FulingRace").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name);
        }

        [Fact]
        public void J14_MirrorCreatorAndAdminLineagesAreCosmeticItems()
        {
            // Each of these eleven prefabs must exist in the database and be available to the
            // character creator.
            foreach (string prefab in new[] { "LNE_TrollRace", "LNE_ELvenrace", "LNE_Krigen", "LNE_Draconian", "LNE_DvergrEspecial", "LNE_Fuling", "LNE_Elves", "LNE_Humans", "LNE_Naturaltroll", "LNE_Krigenrace", "LNE_EternalAdmin" })
            {
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(prefab));
                Assert.True(LNE_CreatorLineages.IsAvailable(prefab));
            }
            // Assert.Same compares references, so both troll variants must point at the one
            // registered speed effect object. The elven and human looks carry no effect at all.
            StatusEffect speed = EffectRegister.naturalTrollRaceEffect;
            Assert.Same(speed, ObjectDB.instance.GetItemPrefab("LNE_Naturaltroll").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect);
            Assert.Same(speed, ObjectDB.instance.GetItemPrefab("LNE_TrollRace").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect);
            Assert.Null(ObjectDB.instance.GetItemPrefab("LNE_ELvenrace").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect);
            Assert.Null(ObjectDB.instance.GetItemPrefab("LNE_Humans").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect);
        }

        [Fact]
        public void J15_CosmeticHairBeardsBrowsAndEarsAreItemsWithoutConfig()
        {
            // Cosmetic items are found by name prefix. At least 70 are expected, and the count is
            // passed as the failure message so a shortfall shows the real number.
            Item[] looks = Item.RegisteredItems.Where(i => i.Prefab != null && new[] { "Hair", "Beard", "Cejas", "Oreja" }.Any(i.Prefab.name.StartsWith)).ToArray();
            Assert.True(looks.Length >= 70, looks.Length.ToString());
            // Each one must be registered with configuration disabled and also be present in the
            // object database.
            Assert.All(looks, i => Assert.Equal(Configurability.Disabled, i.Configurable));
            Assert.All(looks, i => Assert.NotNull(ObjectDB.instance.GetItemPrefab(i.Prefab.name)));
        }

        [Fact]
        public void J16_TheResetBottleIsAPlainConsumableStackingToTen()
        {
            // Expected to be a plain consumable: stacks of ten, no food value, no consume effect
            // and no recipe toggle. What it does comes only from the plug-in's use handling, which
            // J23 checks.
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab("LNE_Botlereset").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, shared.m_itemType);
            Assert.Equal(10, shared.m_maxStackSize);
            Assert.Equal(0f, shared.m_food);
            Assert.Null(shared.m_consumeStatusEffect);
            Assert.Null(Item.RegisteredItems.Single(i => i.Prefab?.name == "LNE_Botlereset").RecipeIsActive);
        }

        [Fact]
        public void J17_DrowPoisonVialsHaveTheirStationRecipes()
        {
            // Recipe throws unless exactly one recipe makes the prefab. Cost lists the
            // requirements in stored order as name x amount, so two NeckTail then one Dandelion
            // gives NeckTailx2,Dandelionx1 and the check also fixes the order.
            Recipe Recipe(string prefab) => ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == prefab);
            string Cost(Recipe r) => string.Join(",", r.m_resources.Select(q => q.m_resItem.name + "x" + q.m_amount));

            Recipe weak = Recipe("LNE_DrowPoisonWeak");
            Assert.Equal("piece_workbench", weak.m_craftingStation.name);
            Assert.Equal(1, weak.m_minStationLevel);
            Assert.Equal("NeckTailx2,Dandelionx1", Cost(weak));
            Recipe matriarch = Recipe("LNE_DrowPoisonMatriarch");
            Assert.Equal("piece_cauldron", matriarch.m_craftingStation.name);
            Assert.Equal(5, matriarch.m_minStationLevel);
            Assert.Equal("Bilebagx1,Guckx2,Oozex2", Cost(matriarch));
            // The four vials go up in station level: weak 1, plain 2, concentrated 3, matriarch 5
            // at the cauldron.
            Assert.Equal(2, Recipe("LNE_DrowPoison").m_minStationLevel);
            Assert.Equal(3, Recipe("LNE_DrowPoisonConcentrated").m_minStationLevel);
            // The vials are crafting materials, not consumables.
            Assert.Equal(ItemDrop.ItemData.ItemType.Material, weak.m_item.m_itemData.m_shared.m_itemType);
        }

        [Fact]
        public void J18_TheMirrorIsAHammerFurniturePieceCostingTenWood()
        {
            // Checks the mirror from the build side: furniture category, workbench required, a
            // single requirement of ten wood given back on removal, listed among the hammer's
            // pieces, and carrying the interact component that J24 uses.
            GameObject mirror = ZNetScene.instance.GetPrefab("LNE_MIRRORRACE");
            Piece piece = mirror.GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
            Piece.Requirement wood = Assert.Single(piece.m_resources);
            Assert.Equal("Wood", wood.m_resItem.name);
            Assert.Equal(10, wood.m_amount);
            Assert.True(wood.m_recover);
            Assert.Contains(mirror, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.NotNull(mirror.GetComponent<LNE_RaceMirrorInteract>());
        }

        [Fact]
        public void J19_RacialEffectsAreReplacedByNameWhenAnotherDatabaseIsCopied()
        {
            string[] names = { "SE_RaceHuman", "SE_RaceDwarf", "SE_PathfinderSpeed", "SE_Blighted", "SE_MyrmidonWetBuff" };
            // Before the merge, each racial effect must appear exactly once by name.
            Assert.All(names, n => Assert.Single(ObjectDB.instance.m_StatusEffects, se => se != null && se.name == n));

            var holder = new GameObject("_OtherDB");
            // The holder is inactive, so the ObjectDB added to it does not run Awake; it serves
            // only as the source of the copy.
            holder.SetActive(false);
            ObjectDB other = holder.AddComponent<ObjectDB>();
            SE_Stats stale = ScriptableObject.CreateInstance<SE_Stats>();
            stale.name = "SE_RaceHuman";
            other.m_StatusEffects.Add(stale);
            // The other database holds a stale SE_RaceHuman. After the copy the name must still
            // appear once, and it must be the plug-in's own registered instance.
            ObjectDB.instance.CopyOtherDB(other);
            // Removes the copy source so the stale effect does not stay in the scene.
            Object.Destroy(holder);

            StatusEffect human = Assert.Single(ObjectDB.instance.m_StatusEffects, se => se != null && se.name == "SE_RaceHuman");
            Assert.Same(EffectRegister.humanRaceEffect, human);
        }

        [Fact]
        public void J20_RacePrefabsAreRegisteredAsVisualEquipment()
        {
            string[] races = { "LNE_Orcovil", "LNE_Troll", "LNE_Tauren", "LNE_Naga", "LNE_EternalAdmin", "LNE_Naturaltroll", "LNE_Werewolf", "LNE_Ulfbjorn" };
            // customArmors holds stable name hashes. The eight sampled races must be in it, and it
            // must hold at least 39 distinct hashes, duplicates not counted.
            Assert.All(races, r => Assert.Contains(r.GetStableHashCode(), VisEquipmentPatches.customArmors));
            Assert.True(VisEquipmentPatches.customArmors.Distinct().Count() >= 39);
        }

        // ---- D. Lineage choice, change and reset ----

        [Fact]
        public void J21_DrinkingALineageFillsTheRacialSlotEffectAndZdo()
        {
            try
            {
                // Drinking equips the lineage into the racial slot instead of the utility slot and
                // changes its item type to the racial type. It also adds the dwarf effect and
                // writes the prefab name and its stable hash both to custom data and to the ZDO.
                ItemDrop.ItemData dwarf = Give("LNE_Enano");
                Use(dwarf);

                Assert.True(dwarf.m_equipped);
                Assert.Equal(LNE_RacialItems.RacialItemType, dwarf.m_shared.m_itemType);
                Assert.Same(dwarf, Local.GetComponent<LNE_RacialEquipment>().CurrentRaceItem);
                Assert.Null(Local.m_utilityItem);
                Assert.True(HasEffect("SE_RaceDwarf"));
                Assert.Equal("LNE_Enano", Local.m_customData["LNE_CurrentRacePrefab"]);
                Assert.Equal("LNE_Enano".GetStableHashCode().ToString(), Local.m_customData["LNE_CurrentRaceHash"]);
                ZDO zdo = Local.m_nview.GetZDO();
                // ZDO keys are the stable hashes of the key names. A result equal to the default
                // "" or 0 would mean the value was never written.
                Assert.Equal("LNE_Enano", zdo.GetString("LNE_CurrentRacePrefab".GetStableHashCode(), ""));
                Assert.Equal("LNE_Enano".GetStableHashCode(), zdo.GetInt("LNE_CurrentRaceHash".GetStableHashCode(), 0));
            }
            finally { Clear(); }
        }

        [Fact]
        public void J21_OnlyOneRaceItemAtATimeAndTheRaceIsRestoredOnSpawn()
        {
            try
            {
                // With the dwarf worn, drinking the troll potion is refused with a message and the
                // troll item stays unequipped.
                ItemDrop.ItemData dwarf = Give("LNE_Enano");
                Use(dwarf);
                ItemDrop.ItemData troll = Give("LNE_Troll");
                int seen = GameStandIn.Messages.Count;
                Use(troll);
                Assert.Contains(MessagesSince(seen), m => m.Contains("You can only equip one racial item at a time."));
                Assert.False(troll.m_equipped);

                // The slot is emptied (as after loading a character); spawning takes the race back from the lock and ZDO.
                Local.GetComponent<LNE_RacialEquipment>().ClearRace(false);
                // ClearRace also removes the effect, so the effect seen after OnSpawned comes from
                // the restore and is not left over.
                Assert.False(HasEffect("SE_RaceDwarf"));
                Local.OnSpawned(false);
                Assert.True(dwarf.m_equipped);
                Assert.True(HasEffect("SE_RaceDwarf"));
                Assert.Equal("LNE_Enano", Local.m_nview.GetZDO().GetString("LNE_CurrentRacePrefab".GetStableHashCode(), ""));
            }
            finally { Clear(); }
        }

        [Fact]
        public void J22_TheFirstLineageIsLockedAndASecondOneIsRefused()
        {
            try
            {
                // Locking stores the prefab under LNE_LOCKED_RACE_PREFAB and turns the item into a
                // weightless quest item.
                ItemDrop.ItemData dwarf = Give("LNE_Enano");
                Use(dwarf);
                Assert.Equal("LNE_Enano", Local.m_customData["LNE_LOCKED_RACE_PREFAB"]);
                Assert.True(dwarf.m_shared.m_questItem);
                Assert.Equal(0f, dwarf.m_shared.m_weight);

                ItemDrop.ItemData troll = Give("LNE_Troll");
                int seen = GameStandIn.Messages.Count;
                // Both refusals are checked in one message window. Equipping another lineage
                // returns false and asks for a reset bottle, and unequipping the locked one leaves
                // it worn.
                Assert.False(Local.EquipItem(troll));
                Local.UnequipItem(dwarf);
                Assert.Contains(MessagesSince(seen), m => m.Contains("First drink a Lineage Reset Bottle"));
                Assert.Contains(MessagesSince(seen), m => m.Contains("You cannot remove your lineage"));
                Assert.True(dwarf.m_equipped);
                Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Local));
            }
            finally { Clear(); }
        }

        [Fact]
        public void J22_ALostLineageIsReequippedAndAnEmptySaveIsRestoredFromTheZdo()
        {
            try
            {
                Use(Give("LNE_Enano"));
                // The lineage item is lost: the periodic check (every 1.5 s) gives it back and equips it.
                ItemDrop.ItemData lost = Inv.GetAllItems().Single(i => i.m_dropPrefab.name == "LNE_Enano");
                Inv.RemoveItem(lost);
                // The test relies on 120 frames covering more than the 1.5 s check interval, so
                // the check fires at least once and the item comes back equipped.
                EngineLoop.Run(120);
                ItemDrop.ItemData back = Inv.GetAllItems().Single(i => i.m_dropPrefab.name == "LNE_Enano");
                Assert.True(back.m_equipped);

                // The character's own data is lost while the ZDO still names the race: it is locked and worn again.
                Inv.RemoveItem(back);
                // Clearing all custom data drops the lock key. Only the ZDO still names the race,
                // so the next check must rebuild the lock from it.
                Local.m_customData.Clear();
                EngineLoop.Run(120);
                Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Local));
                Assert.True(Inv.GetAllItems().Single(i => i.m_dropPrefab.name == "LNE_Enano").m_equipped);
                Assert.True(HasEffect("SE_RaceDwarf"));
            }
            finally { Clear(); }
        }

        [Fact]
        public void J23_DrinkingTheResetBottleUnlocksAndRemovesTheRaceItems()
        {
            try
            {
                Use(Give("LNE_Enano"));
                Give("LNE_Troll");
                // A stack of two shows the use as exactly one bottle consumed: 2 becomes 1.
                ItemDrop.ItemData bottle = Give("LNE_Botlereset", 2);
                int seen = GameStandIn.Messages.Count;
                Use(bottle);

                Assert.Equal(1, bottle.m_stack);
                Assert.Equal("", LNE_RaceLockSystem.GetLockedRace(Local));
                // Every race item is removed, the troll potion that was never worn as well as the
                // worn dwarf.
                Assert.DoesNotContain(Inv.GetAllItems(), LNE_RaceLockSystem.IsRaceItem);
                Assert.False(HasEffect("SE_RaceDwarf"));
                // The player must be back at unit scale after the reset.
                Assert.Equal(Vector3.one, Local.transform.localScale);
                // The default "x" differs from the expected "", so passing means the ZDO value was
                // written as empty and not simply missing.
                Assert.Equal("", Local.m_nview.GetZDO().GetString("LNE_CurrentRacePrefab".GetStableHashCode(), "x"));
                Assert.Contains(MessagesSince(seen), m => m.Contains("Your previous race was removed"));
            }
            finally { Clear(); }
        }

        [Fact]
        public void J23_WithoutALockedLineageTheBottleIsRefusedAndKept()
        {
            try
            {
                // With no lock the bottle is refused with a message and the stack stays at 2.
                ItemDrop.ItemData bottle = Give("LNE_Botlereset", 2);
                int seen = GameStandIn.Messages.Count;
                Use(bottle);
                Assert.Equal(2, bottle.m_stack);
                Assert.Contains(MessagesSince(seen), m => m.Contains("You had no locked lineage."));
            }
            finally { Clear(); }
        }

        [Fact]
        public void J24_UsingTheMirrorOpensTheListOfEnabledLineages()
        {
            GameObject mirror = PlaceMirror();
            try
            {
                // Using the mirror opens the selection list. Its button names are lineage prefab
                // names and are gathered including inactive buttons.
                UseMirror(mirror);
                Assert.True(LNE_RaceSelectionUI.IsOpen);
                GameObject root = Static(typeof(LNE_RaceSelectionUI), "_root");
                Assert.True(root.activeSelf);
                string[] listed = Child(root, "Lineages").GetComponentsInChildren<Button>(true).Select(b => b.name).ToArray();
                Assert.Contains("LNE_Enano", listed);
                Assert.Contains("LNE_Troll", listed);
                Assert.Contains("LNE_TrollRace", listed);
                // Disabled by default (Nightfeeder) and creation-only lineages are not offered.
                Assert.DoesNotContain("LNE_nightfeeder", listed);
                Assert.DoesNotContain("LNE_Humans", listed);
                // Each entry shows the race effect's icon, and its label starts with the race's
                // display name.
                Assert.Equal(EffectRegister.dwarfRaceEffect.m_icon, Child(Child(root, "LNE_Enano"), "Icon").GetComponent<Image>().sprite);
                Assert.Equal("Dwarf", Child(Child(root, "LNE_Enano"), "Label").GetComponent<Text>().text.Split(' ')[0]);
            }
            finally { Clear(); Object.Destroy(mirror); }
        }

        [Fact]
        public void J24_AnotherPlayerUsingTheMirrorOpensNothingAndADisabledRaceLeavesTheList()
        {
            GameObject mirror = PlaceMirror();
            Player other = GameStandIn.AddRemotePlayer("Other", 4242L);
            try
            {
                // The mirror used by another player returns false and opens no list for the local
                // player.
                Assert.False(mirror.GetComponent<LNE_RaceMirrorInteract>().Interact(other, false, false));
                Assert.False(LNE_RaceSelectionUI.IsOpen);

                ConfigEntry<bool> dwarf = RaceSwitch("LNE_Enano");
                // Turning the dwarf switch off removes it from MirrorLineages at once. The inner
                // finally turns it back on even if the assertion fails, because later tests share
                // the switch.
                dwarf.Value = false;
                try
                {
                    Assert.DoesNotContain("LNE_Enano", LNE_RaceSelectionUI.MirrorLineages(Local));
                }
                finally { dwarf.Value = true; }
                Assert.Contains("LNE_Enano", LNE_RaceSelectionUI.MirrorLineages(Local));
            }
            finally
            {
                // No race is locked here, so Clear is not needed; only the remote player and the
                // mirror are removed, and one frame lets the destruction happen.
                GameStandIn.RemoveRemotePlayer(other);
                Object.Destroy(mirror);
                EngineLoop.Frame();
            }
        }

        [Fact]
        public void J25_PickingALineageOpensItsDetailPanelAndSelectingItLocksIt()
        {
            GameObject mirror = PlaceMirror();
            try
            {
                UseMirror(mirror);
                GameObject list = Static(typeof(LNE_RaceSelectionUI), "_root");
                // The tauren's pickers offer its model's horns and nose rings; the next of each shows on the preview.
                Child(list, "LNE_Tauren").GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();
                // One step on each picker: Horns then reads 02 and shows horn 02 instead of 01,
                // while the nose ring picker shows ring 001 and not 002.
                ChooseNext(PickerRow("Horns"));
                ChooseNext(PickerRow("Nose ring"));
                Assert.Equal("02", Child(PickerRow("Horns"), "Value").GetComponent<Text>().text);
                Assert.True(PreviewPiece("tauren_horn_02").activeSelf);
                Assert.False(PreviewPiece("tauren_horn_01").activeSelf);
                Assert.True(PreviewPiece("nosering_001").activeSelf);
                Assert.False(PreviewPiece("nosering_002").activeSelf);
                // A Krigen's preview is its own model, with the chosen horn.
                Child(Static(typeof(LNE_RaceDetailPanelUI), "_root"), "BackHitbox").GetComponent<Button>().onClick.Invoke();
                Child(list, "LNE_Krigen").GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();
                Assert.NotNull(Child(Static(typeof(LNE_RaceDetailPanelUI), "_root"), "RacePreview").GetComponent<RawImage>().texture);
                // The preview model is named after the race prefab, so its name shows which race
                // the panel built.
                Assert.Equal("LNE_RacePreviewModel_LNE_Krigen", Static(typeof(LNE_RacePanelPreview), "_model").name);
                Assert.NotNull(PreviewPiece("body").GetComponent<SkinnedMeshRenderer>());
                ChooseNext(PickerRow("Horns"));
                // One step on the Krigen horn picker shows only Horn2 of the three horns.
                Assert.Equal(new[] { false, true, false }, new[] { "Horn1", "Horn2", "Horn3" }.Select(h => PreviewPiece(h).activeSelf));
                Child(Static(typeof(LNE_RaceDetailPanelUI), "_root"), "BackHitbox").GetComponent<Button>().onClick.Invoke();
                Child(list, "LNE_Troll").GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();

                // Opening a detail panel hides the list. IsAnyRacePanelOpen is true while either
                // panel is showing.
                Assert.False(LNE_RaceSelectionUI.IsOpen);
                Assert.True(LNE_RaceDetailPanelUI.IsOpen);
                Assert.True(LNE_RaceSelectionUI.IsAnyRacePanelOpen);
                GameObject panel = Static(typeof(LNE_RaceDetailPanelUI), "_root");
                Assert.Contains("LNE_Troll", Child(panel, "RacePrefab").GetComponent<Text>().text);
                // The title is the item's localized name in upper case, and the effects text
                // includes the localized name of the troll race effect.
                Assert.Equal(Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("LNE_Troll").GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToUpperInvariant(),
                    Child(panel, "RaceTitle").GetComponent<Text>().text);
                Assert.Contains(Localization.instance.Localize(EffectRegister.trollRaceEffect.m_name), Child(panel, "EffectsText").GetComponent<Text>().text);
                Assert.NotNull(Child(panel, "RacePreview").GetComponent<RawImage>());
                // A bone piercing, shown on the preview and then worn.
                ChooseNext(Child(panel, "TrollAccessory_1"));
                Assert.True(PreviewPiece("Bonering").activeSelf);
                Assert.False(PreviewPiece("Ring").activeSelf);

                // Select locks the race and closes both panels. Two more frames are needed before
                // the chosen Bonering is active on the player's own model and the cursor is locked
                // again for play.
                Child(Static(typeof(LNE_RaceDetailPanelUI), "_root"), "SelectHitbox").GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();
                Assert.False(LNE_RaceDetailPanelUI.IsOpen);
                Assert.False(LNE_RaceSelectionUI.IsAnyRacePanelOpen);
                Assert.Equal("LNE_Troll", LNE_RaceLockSystem.GetLockedRace(Local));
                EngineLoop.Run(2);
                Assert.True(Local.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Bonering").gameObject.activeSelf);
                Assert.True(HasEffect("SE_RaceTroll"));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            finally { Clear(); Object.Destroy(mirror); }
        }

        [Fact]
        public void J25_EscapeGoesBackThenClosesAndASecondLineageIsRefusedInThePanel()
        {
            GameObject mirror = PlaceMirror();
            try
            {
                // The dwarf is locked first, so selecting troll in the panel is refused with the
                // reset message, the panel stays open and the lock is unchanged.
                Use(Give("LNE_Enano"));
                UseMirror(mirror);
                Child(Static(typeof(LNE_RaceSelectionUI), "_root"), "LNE_Troll").GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();

                int seen = GameStandIn.Messages.Count;
                Child(Static(typeof(LNE_RaceDetailPanelUI), "_root"), "SelectHitbox").GetComponent<Button>().onClick.Invoke();
                Assert.Contains(MessagesSince(seen), m => m.Contains("First drink a Lineage Reset Bottle"));
                Assert.True(LNE_RaceDetailPanelUI.IsOpen);
                Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Local));

                // The first Escape closes only the detail panel and returns to the list; the
                // second closes the list too.
                PressEscape();
                Assert.False(LNE_RaceDetailPanelUI.IsOpen);
                Assert.True(LNE_RaceSelectionUI.IsOpen);
                PressEscape();
                Assert.False(LNE_RaceSelectionUI.IsAnyRacePanelOpen);
            }
            finally { Clear(); Object.Destroy(mirror); }
        }

        /// <summary>The game's start screen with its new-character panel, menu camera and camera marker.</summary>
        private static FejdStartup OpenStartScreen()
        {
            // Built inactive and activated only after every field is set, so FejdStartup's
            // start-up code finds the new-character panel, menu camera and marker already in
            // place.
            var screen = new GameObject("_StartScreen");
            screen.SetActive(false);
            FejdStartup startup = screen.AddComponent<FejdStartup>();
            startup.m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
            startup.m_newCharacterPanel = new GameObject("NewCharacterPanel");
            startup.m_newCharacterPanel.AddComponent<RectTransform>();
            startup.m_newCharacterPanel.transform.SetParent(screen.transform, false);
            startup.m_newCharacterPanel.SetActive(false);
            startup.m_mainCamera = new GameObject("MenuCamera");
            startup.m_mainCamera.transform.SetParent(screen.transform, false);
            var marker = new GameObject("CameraMarker");
            marker.transform.SetParent(screen.transform, false);
            // The marker sits 1.5 up and 4 forward, facing back toward the origin along negative
            // Z.
            marker.transform.position = new Vector3(0f, 1.5f, 4f);
            marker.transform.rotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            startup.m_cameraMarkerMain = marker.transform;
            screen.SetActive(true);
            return startup;
        }

        [Fact]
        public void J26_TheCreatorPreviewsALineageAndTheNewCharacterEntersTheWorldWithIt()
        {
            // The original local player is kept so the finally block can make it the character
            // again; the test then checks that Local is that player.
            Player original = Local;
            FejdStartup startup = OpenStartScreen();
            Player newcomer = null;
            try
            {
                // Opening the creator adds the plug-in's LNE_CreatorLineages picker to the
                // new-character panel. It offers None and troll but not the admin lineage.
                startup.OnNewCharacter();
                EngineLoop.Frame();
                GameObject picker = Child(startup.m_newCharacterPanel, "LNE_CreatorLineages");
                string[] offered = Child(picker, "Lineages").GetComponentsInChildren<Button>(true).Select(b => b.name).ToArray();
                Assert.Contains("None", offered);
                Assert.Contains("LNE_Troll", offered);
                Assert.DoesNotContain("LNE_EternalAdmin", offered);

                // Picking troll sets the creator's preview race and sets the visual controller on
                // the creator's player instance to troll's stable hash.
                Child(picker, "LNE_Troll").GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();
                Assert.Equal("LNE_Troll", AccessTools.Field(typeof(LNE_CharacterCreatorRaceUI), "_previewRace").GetValue(null));
                Assert.Equal("LNE_Troll".GetStableHashCode(), AccessTools.Field(typeof(LNE_RaceVisualController), "_currentRaceHash").GetValue(startup.m_playerInstance.GetComponent<LNE_RaceVisualController>()));
                // After the TrollVariant_3 button, the newcomer is expected to store "4" under
                // LNE_TrollAppearance_v1.
                Child(picker, "TrollVariant_3").GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();

                // Finishing creation only records the race as pending and removes the preview
                // player instance; nothing is locked yet.
                startup.OnNewCharacterDone();
                Assert.Equal("LNE_Troll", AccessTools.Field(typeof(LNE_CharacterCreatorRaceUI), "_pendingRace").GetValue(null));
                Assert.Null(startup.m_playerInstance);

                // Spawning a local player uses up the pending race: it is cleared, locked on the
                // newcomer and equipped.
                newcomer = GameStandIn.SpawnLocalPlayer("Newcomer");
                Assert.Null(AccessTools.Field(typeof(LNE_CharacterCreatorRaceUI), "_pendingRace").GetValue(null));
                Assert.Equal("LNE_Troll", LNE_RaceLockSystem.GetLockedRace(newcomer));
                Assert.Equal("4", newcomer.m_customData["LNE_TrollAppearance_v1"]);
                Assert.True(newcomer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "LNE_Troll").m_equipped);
            }
            finally
            {
                if (newcomer != null)
                {
                    // The newcomer is unlocked and destroyed. The character id then points back at
                    // the original, and OnSpawned runs again so the original becomes the local
                    // player once more.
                    LNE_RaceLockSystem.AdminUnlockLocalRace(newcomer, true, false);
                    Object.Destroy(newcomer.gameObject);
                }
                ZNet.instance.SetCharacterID(original.GetZDOID());
                original.OnSpawned(false);
                Object.Destroy(startup.gameObject);
                EngineLoop.Run(2);
            }
            Assert.Same(original, Local);
        }

        [Fact]
        public void J26_AnAdminUnlockDropsThePendingCreatorLineageAndTheWheelZoomsTheCreatorCamera()
        {
            FejdStartup startup = OpenStartScreen();
            try
            {
                startup.OnNewCharacter();
                EngineLoop.Frame();
                // Select sets the creator race without the picker buttons. An admin unlock of the
                // local player must then drop the pending value.
                LNE_CharacterCreatorRaceUI.Select("LNE_Tauren");
                startup.OnNewCharacterDone();
                Assert.Equal("LNE_Tauren", AccessTools.Field(typeof(LNE_CharacterCreatorRaceUI), "_pendingRace").GetValue(null));
                LNE_RaceLockSystem.AdminUnlockLocalRace(Local, true, false);
                Assert.Null(AccessTools.Field(typeof(LNE_CharacterCreatorRaceUI), "_pendingRace").GetValue(null));

                startup.OnNewCharacter();
                // Reopening the creator and running 30 frames lets the camera settle before its
                // distance to the Head bone is measured.
                EngineLoop.Run(30);
                Vector3 head = startup.m_playerInstance.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head").position;
                float before = Vector3.Distance(startup.m_mainCamera.transform.position, head);
                // One scroll step held for 30 frames must bring the camera at least 0.1 units
                // closer to the head.
                Input.SetMouseScrollDelta(new Vector2(0f, 1f));
                EngineLoop.Run(30);
                Input.SetMouseScrollDelta(Vector2.zero);
                Assert.True(Vector3.Distance(startup.m_mainCamera.transform.position, head) < before - 0.1f);
            }
            finally
            {
                // Resets the scroll, finishes creation and cancels any pending race, so no creator
                // choice carries over into later spawns.
                Input.SetMouseScrollDelta(Vector2.zero);
                startup.OnNewCharacterDone();
                LNE_CharacterCreatorRaceUI.CancelPendingCreatorRace();
                Object.Destroy(startup.gameObject);
                EngineLoop.Run(2);
            }
        }

        [Fact]
        public void J27_GameplayInputIsSwallowedWhileARacePanelIsOpen()
        {
            GameObject mirror = PlaceMirror();
            try
            {
                // With the list open, held Up and E reach neither movement nor the Use button, and
                // TakeInput reports false.
                UseMirror(mirror);
                Input.SetKey(KeyCode.UpArrow, true);
                Input.SetKey(KeyCode.E, true);
                EngineLoop.Run(3);
                Assert.False(Local.TakeInput());
                Assert.Equal(Vector3.zero, Local.m_moveDir);
                Assert.False(ZInput.GetButtonDown("Use"));
                Input.SetKey(KeyCode.E, false);

                // After Escape closes the list, the still-held Up arrow moves the player again, so
                // input was held back only while a panel was open. Clear releases the key
                // afterwards.
                PressEscape();
                EngineLoop.Run(3);
                Assert.True(Local.TakeInput());
                Assert.NotEqual(Vector3.zero, Local.m_moveDir);
            }
            finally { Clear(); Object.Destroy(mirror); EngineLoop.Run(2); }
        }

        [Fact]
        public void J28_ARaceCodeInChatPicksTheLineageAndTheResetCodeRemovesIt()
        {
            try
            {
                // Chat lines are read as codes: lne_enano_01 picks the dwarf and locks it, and the
                // reset code unlocks it and removes the race items.
                int seen = GameStandIn.Messages.Count;
                GameStandIn.SendChat("lne_enano_01");
                Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Local));
                Assert.True(HasEffect("SE_RaceDwarf"));

                GameStandIn.SendChat("LNE_RESET_RACE_777");
                Assert.Equal("", LNE_RaceLockSystem.GetLockedRace(Local));
                Assert.DoesNotContain(Inv.GetAllItems(), LNE_RaceLockSystem.IsRaceItem);
                // The codes never reach the chat.
                Assert.DoesNotContain(MessagesSince(seen), m => m.Contains("lne_enano_01") || m.Contains("RESET_RACE"));
            }
            finally { Clear(); }
        }

        [Fact]
        public void J28_ARaceCodeIsRefusedWhenLockedOrDisabledAndOtherLinesStayChat()
        {
            try
            {
                // A line that is no code is plain chat.
                int seen = GameStandIn.Messages.Count;
                // A line shaped like a code but naming no lineage is passed through to chat
                // unchanged.
                GameStandIn.SendChat("lne_nothing_01");
                Assert.Contains(MessagesSince(seen), m => m.Contains("lne_nothing_01"));

                seen = GameStandIn.Messages.Count;
                // The Nightfeeder code is refused because that lineage is disabled by default. A
                // message names it and no race is locked.
                GameStandIn.SendChat("lne_nightfeeder_01");
                Assert.Equal("", LNE_RaceLockSystem.GetLockedRace(Local));
                Assert.Contains(MessagesSince(seen), m => m.Contains("Nightfeeder"));

                // With the dwarf locked, a troll code leaves the lock unchanged and shows at least
                // one message.
                GameStandIn.SendChat("lne_enano_01");
                seen = GameStandIn.Messages.Count;
                GameStandIn.SendChat("lne_troll_01");
                Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Local));
                Assert.NotEmpty(MessagesSince(seen));
            }
            finally { Clear(); }
        }
    }
}
