/*
 * Exercises the racial passives of the started plug-in in built scenes. Creatures, mining
 * deposits, forge recipes, smelters, traders and chests are assembled from components, and input
 * is simulated by setting keys and pumping EngineLoop frames. Each test runs its body inside
 * AsRace, which grants the race, runs the body, then removes the race and puts back the
 * character's custom data and skills. Config entries changed through Set are put back by Restore
 * in the test's finally. Results are read from inventory counts, custom data, ZDO values and the
 * lines captured in GameStandIn.Messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObleTo;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // Human, Dwarf, Dvergr, Goblin and Undead jobs (J51–J61) as the started plug-in runs them.
    [Collection("plugin")]
    public sealed class HumanDwarfGoblinUndeadTests
    {
        private readonly PluginFixture _fixture;
        public HumanDwarfGoblinUndeadTests(PluginFixture fixture) => _fixture = fixture;

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Undo actions for Set, in the order the sets happened. xUnit builds a new instance per
        /// test, so the list never carries over from one test to the next.
        /// </summary>
        private readonly List<Action> _restore = new List<Action>();

        /// <summary>Sets a config entry for this test; <see cref="Restore"/> puts the old value back.</summary>
        private void Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            // The old value is caught before the write. Setting one entry from 0 to 1 and then to
            // 2 stores undos for 0 and 1; Restore runs them backwards and ends on 0.
            T old = entry.Value;
            _restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        private void Restore()
        {
            // Runs backwards so that the first value recorded for an entry is the last one
            // written, then empties the list for any later call.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
            _restore.Clear();
        }

        /// <summary>An item prefab as the game's ObjectDB holds it (under an inactive holder, so it never wakes; copies do). Destroy its root when done.</summary>
        private static GameObject ItemPrefab(string prefab, string sharedName, ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> setup = null)
        {
            // The holder is inactive, so the ItemDrop added below never wakes; only instances made
            // from this prefab do.
            var holder = new GameObject("_TestPrefabs");
            holder.SetActive(false);
            var go = new GameObject(prefab);
            go.transform.SetParent(holder.transform, false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = sharedName;
            drop.m_itemData.m_shared.m_itemType = type;
            // The item names its own object as its drop prefab, so copies and inventory entries
            // can be traced back to it by reference.
            drop.m_itemData.m_dropPrefab = go;
            // setup runs after the name and type are set, so it can change either of them.
            setup?.Invoke(drop.m_itemData.m_shared);
            // The returned object is the child; destroying its root removes the holder as well.
            return go;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so only clones active in the
        /// hierarchy are counted. The inactive prefab itself is never named "(Clone)".
        /// </summary>
        private static int LiveCopies(string prefab) =>
            Resources.FindObjectsOfTypeAll<ItemDrop>().Count(d => d != null && d.gameObject.activeInHierarchy && d.gameObject.name.StartsWith(prefab + "(Clone)"));

        private static void DestroyCopies(string prefab)
        {
            // Unlike LiveCopies, this also destroys inactive clones. The matches are listed before
            // any of them is destroyed.
            foreach (ItemDrop d in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d != null && d.gameObject.name.StartsWith(prefab + "(Clone)")).ToList())
                UnityEngine.Object.DestroyImmediate(d.gameObject);
        }

        /// <summary>Gives the local player a lineage with the admin race command (or its potion, for a prefab name), runs <paramref name="body"/>,
        /// then removes it again and puts back the character's custom data and skills.</summary>
        private static void AsRace(string command, Action<Player> body, params string[] progressKeys)
        {
            // Cheat mode lets the admin race command run on the local player.
            Terminal.m_cheat = true;
            // Clearing the messages first means a body's assertions see only what this run
            // printed, including the lines from granting the race.
            GameStandIn.Messages.Clear();
            // Copies of the custom data and of each skill's level and accumulator, taken before
            // the race is granted, to be put back at the end.
            var customData = new Dictionary<string, string>(Local.m_customData);
            var skills = Local.GetSkills().m_skillData.ToDictionary(kv => kv.Key, kv => (kv.Value.m_level, kv.Value.m_accumulator));
            // An argument starting with "LNE_" is taken as a potion prefab name rather than as a
            // command.
            if (command.StartsWith("LNE_"))
            {
                // A lineage without a command is drunk from its potion, as a player does.
                Local.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(command), 1);
                // Last picks the potion just added when the inventory already held an item from
                // the same prefab.
                Local.UseItem(Local.GetInventory(), Local.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == command), true);
            }
            else
            {
                GameStandIn.RunConsole(command + " me");
            }
            // Two frames let the new race take effect before the body runs.
            EngineLoop.Run(2);
            try
            {
                body(Local);
            }
            finally
            {
                // The listed progress keys and VV_PrivateKeys are removed before the race is taken
                // away.
                foreach (string key in progressKeys.Concat(new[] { "VV_PrivateKeys" }))
                    Local.m_customData.Remove(key);
                // The race is removed, then every item that IsRaceItem accepts is taken out of the
                // inventory. The item list is copied first because removing items changes the
                // inventory.
                GameStandIn.RunConsole("quitarraza me");
                foreach (ItemDrop.ItemData item in Local.GetInventory().GetAllItems().Where(LNE_RaceLockSystem.IsRaceItem).ToList())
                    Local.GetInventory().RemoveItem(item);
                EngineLoop.Run(2);
                // Progress the test's kills and feasts wrote (for any lineage) goes with it.
                Local.m_customData.Clear();
                foreach (var kv in customData) Local.m_customData[kv.Key] = kv.Value;
                // Every skill the player has now is reset: to its saved level and accumulator if
                // it existed before, otherwise to 0 and 0. Skills raised only in the body
                // therefore don't carry over.
                foreach (var kv in Local.GetSkills().m_skillData)
                {
                    (float level, float accumulator) = skills.TryGetValue(kv.Key, out var was) ? was : (0f, 0f);
                    kv.Value.m_level = level;
                    kv.Value.m_accumulator = accumulator;
                }
                Terminal.m_cheat = false;
            }
        }

        /// <summary>A creature as the world spawns it: a ZNetView, a collider on the character layer, the character, its AI; named as its prefab.</summary>
        internal static Character SpawnCreature(string prefab, Vector3 position, float health = 50f, bool boss = false, GameObject drop = null)
        {
            // Built inactive, so Humanoid and MonsterAI wake only after health, boss flag, faction
            // and drops are set.
            var go = new GameObject(prefab);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>();
            Character character = go.AddComponent<Humanoid>();
            character.m_name = prefab;
            character.m_maxHealth = health;
            character.m_boss = boss;
            character.m_faction = Character.Faction.ForestMonsters;
            go.AddComponent<MonsterAI>();
            // The optional drop is listed in the creature's CharacterDrop table; the pickpocket
            // tests take their loot from that list.
            if (drop != null) go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = drop, m_chance = 0f });
            go.SetActive(true);
            return character;
        }

        /// <summary>
        /// 1e6 blunt damage is far above any health given here (50 by default), so one hit kills.
        /// </summary>
        private static void Kill(Character character)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = 1e6f;
            character.Damage(hit);
        }

        // ---------------------------------------------------------------- J51 Human Adaptability

        private static float RaiseOnce(Player player, Skills.SkillType skill)
        {
            // Measures one raise: it records accumulator and level, raises by 0.1, reads how much
            // the accumulator grew, then writes both values back so each call starts from the same
            // state. With a 5% bonus the result is 0.1 × 1.05 = 0.105.
            Skills.Skill s = player.GetSkills().GetSkill(skill);
            float before = s.m_accumulator;
            float beforeLevel = s.m_level;
            player.RaiseSkill(skill, 0.1f);
            float gained = s.m_accumulator - before;
            s.m_accumulator = before;
            s.m_level = beforeLevel;
            return gained;
        }

        [Fact]
        public void J51_ABossKilledNearAHumanRaisesTheSkillXpBonus()
        {
            // The boss dies 10 m away, and the player gets credit without landing the blow.
            AsRace("humano", player =>
            {
                // first is taken before the kill: 0.1 × 1.05.
                float first = RaiseOnce(player, Skills.SkillType.Swords);
                Kill(SpawnCreature("Eikthyr", player.transform.position + new Vector3(10f, 0f, 0f), boss: true));
                float second = RaiseOnce(player, Skills.SkillType.Swords);

                // Credit is stored as custom data LNE_Human_Eikthyr = "1". The notice rounds 5% +
                // 0.875 × 5% = 9.375% down to +9%.
                Assert.Equal("1", player.m_customData["LNE_Human_Eikthyr"]);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Human Adaptability improved - Skill XP: +9%"));
                Assert.Equal(0.1f * 1.05f, first, 4);
                // second = 0.1 × (1 + 0.05 + 0.04375) = 0.109375, compared to four decimal places.
                Assert.Equal(0.1f * (1f + 0.05f + 0.875f * 0.05f), second, 4);
            }, "LNE_Human_Eikthyr");
        }

        /// <summary>
        /// Bosses listed in VV_PrivateKeys count too. No keys gives the base 0.05, and all eight
        /// give 0.05 + 8 × 0.04375 = 0.40. "midgar" with one key gets the human rate of 0.09375,
        /// and "enano" gets nothing.
        /// </summary>
        [Theory]
        [InlineData("humano", "", 0.05f)]
        [InlineData("humano", "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking_p3", 0.40f)]
        [InlineData("midgar", "defeated_eikthyr", 0.05f + 0.875f * 0.05f)]
        [InlineData("enano", "defeated_eikthyr", 0f)]
        public void J51_TheBonusCountsPrivateBossKeysIsCappedAndIsOnlyForHumans(string race, string privateKeys, float bonus)
        {
            AsRace(race, player =>
            {
                // Written after the race is granted; AsRace always removes VV_PrivateKeys
                // afterwards.
                player.m_customData["VV_PrivateKeys"] = privateKeys;
                Assert.Equal(0.1f * (1f + bonus), RaiseOnce(player, Skills.SkillType.Run), 4);
            });
        }

        [Fact]
        public void J51_ABossFarAwayOrOtherSkillsGiveNoCredit()
        {
            AsRace("humano", player =>
            {
                // A boss 150 m away gives no credit, and the custom data stays free of the credit
                // key.
                Kill(SpawnCreature("gd_king", player.transform.position + new Vector3(150f, 0f, 0f), boss: true));
                Assert.False(player.m_customData.ContainsKey("LNE_Human_Elder"));

                // Another character's skills rise without the bonus.
                Character other = SpawnCreature("Skeleton", player.transform.position);
                // A Skills component on a non-player character raises by exactly 0.1, without any
                // human bonus.
                Skills skills = other.gameObject.AddComponent<Skills>();
                skills.RaiseSkill(Skills.SkillType.Swords, 0.1f);
                Assert.Equal(0.1f, skills.GetSkill(Skills.SkillType.Swords).m_accumulator, 4);
                UnityEngine.Object.Destroy(other.gameObject);
            }, "LNE_Human_Elder");
        }

        // ---------------------------------------------------------------- J52 Dwarf mining

        /// <summary>A copper deposit: a MineRock5 with <paramref name="areas"/> hit areas of <paramref name="areaHealth"/> each, dropping one ore per area.</summary>
        private static MineRock5 SpawnDeposit(Vector3 position, int areas, float areaHealth, GameObject ore)
        {
            // Areas sit 1 m apart along X, each a sphere of radius 0.4 m, so the spheres never
            // overlap and a hit point picks a single area. The object stays inactive until
            // MineRock5 has its per-area health and its drop table.
            var go = new GameObject("rock4_copper");
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            for (int i = 0; i < areas; i++)
            {
                var area = new GameObject("area" + i);
                area.transform.SetParent(go.transform, false);
                area.transform.localPosition = new Vector3(i, 0.5f, 0f);
                area.AddComponent<SphereCollider>().radius = 0.4f;
            }
            MineRock5 rock = go.AddComponent<MineRock5>();
            rock.m_health = areaHealth;
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore });
            go.SetActive(true);
            return rock;
        }

        private static HitData PickaxeHit(Player attacker, Collider area, float damage)
        {
            // The hit names its collider and lands on that collider's centre, so MineRock5 damages
            // that area. The Pickaxes skill is what J52's theory changes to show that only pickaxe
            // hits get the bonus.
            var hit = new HitData { m_skill = Skills.SkillType.Pickaxes, m_hitCollider = area, m_point = area.bounds.center, m_toolTier = 2 };
            hit.m_damage.m_pickaxe = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void J52_ADwarfPickaxeHitsHarderFindsExtraOreAndAMasterStrokeBreaksTheWholeDeposit()
        {
            GameObject ore = ObjectDB.instance.GetItemPrefab("CopperOre");
            try
            {
                AsRace("enano", player =>
                {
                    // Master stroke is off and extra ore is certain, so the first hit shows only
                    // the 15% damage bonus and Dwarven Find.
                    Set(LNE_RaceServerConfig.DwarfMasterStrokeChance, 0f);
                    Set(LNE_RaceServerConfig.DwarfExtraOreChance, 1f);
                    // 10 damage breaks an 11-health area only with the +15% of the dwarf.
                    MineRock5 rock = SpawnDeposit(player.transform.position + Vector3.forward * 2f, 3, 11f, ore);
                    Collider[] areas = rock.GetComponentsInChildren<Collider>();
                    // 10 × 1.15 = 11.5 reaches the 11 health of area 0, so the area breaks and its
                    // object is deactivated.
                    rock.Damage(PickaxeHit(player, areas[0], 10f));
                    Assert.False(areas[0].gameObject.activeSelf);
                    // More than one ore copy means Dwarven Find added ore to the single ore the
                    // area drops.
                    Assert.True(LiveCopies("CopperOre") > 1);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Dwarven Find: +"));

                    // Ore from the first hit is destroyed, so the count below sees only what the
                    // master stroke drops.
                    DestroyCopies("CopperOre");
                    Set(LNE_RaceServerConfig.DwarfMasterStrokeChance, 1f);
                    // With the stroke certain, even 1 damage on area 1 breaks the whole deposit.
                    rock.Damage(PickaxeHit(player, areas[1], 1f));
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("MASTER STROKE"));
                    // Four frames let the deposit object be destroyed; rock == null then holds
                    // through Unity's equality for destroyed objects.
                    EngineLoop.Run(4);
                    Assert.True(rock == null);
                    // The stroke's own hits never roll Dwarven Find: one ore per broken area.
                    Assert.Equal(2, LiveCopies("CopperOre"));
                });
            }
            finally
            {
                Restore();
                DestroyCopies("CopperOre");
            }
        }

        /// <summary>
        /// Cases: a dwarf with a Pickaxes hit breaks the 11-health area with 10 damage. A human
        /// gets no +15% and falls short at 10. A dwarf whose hit names Swords also falls short.
        /// </summary>
        [Theory]
        [InlineData("enano", Skills.SkillType.Pickaxes, true)]
        [InlineData("humano", Skills.SkillType.Pickaxes, false)]
        [InlineData("enano", Skills.SkillType.Swords, false)]
        public void J52_OnlyADwarfsPickaxeHitGetsTheMiningBonus(string race, Skills.SkillType skill, bool broken)
        {
            GameObject ore = ObjectDB.instance.GetItemPrefab("TinOre");
            try
            {
                AsRace(race, player =>
                {
                    Set(LNE_RaceServerConfig.DwarfMasterStrokeChance, 0f);
                    MineRock5 rock = SpawnDeposit(player.transform.position + Vector3.forward * 2f, 2, 11f, ore);
                    Collider area = rock.GetComponentsInChildren<Collider>()[0];
                    HitData hit = PickaxeHit(player, area, 10f);
                    // The skill is changed after PickaxeHit builds the hit, so the skill is the
                    // only difference between the dwarf cases.
                    hit.m_skill = skill;
                    rock.Damage(hit);
                    Assert.Equal(broken, !area.gameObject.activeSelf);
                    UnityEngine.Object.Destroy(rock.gameObject);
                });
            }
            finally
            {
                Restore();
                DestroyCopies("TinOre");
            }
        }

        // ---------------------------------------------------------------- J53–J55 Dwarf forge

        private sealed class Forge : IDisposable
        {
            /// <summary>
            /// Prefab and Recipe are registered in ObjectDB by the constructor and taken out again
            /// by Dispose, so each Forge lives for one test through its using declaration.
            /// </summary>
            internal readonly GameObject Prefab;
            internal readonly Recipe Recipe;

            internal Forge(string prefab = "SwordIron", string sharedName = "Iron Sword")
            {
                // These weapon stats are the baseline the forge and repair checks compute from: 40
                // slash, 200 durability, quality up to 4 and the Swords skill.
                Prefab = ItemPrefab(prefab, sharedName, ItemDrop.ItemData.ItemType.OneHandedWeapon, shared =>
                {
                    shared.m_damages.m_slash = 40f;
                    shared.m_maxDurability = 200f;
                    shared.m_useDurability = true;
                    shared.m_maxQuality = 4;
                    shared.m_skillType = Skills.SkillType.Swords;
                });
                Recipe = ScriptableObject.CreateInstance<Recipe>();
                Recipe.name = "Recipe_" + prefab;
                Recipe.m_item = Prefab.GetComponent<ItemDrop>();
                ObjectDB.instance.m_items.Add(Prefab);
                ObjectDB.instance.m_recipes.Add(Recipe);
                // UpdateRegisters runs after both adds, so name lookups and the crafting list
                // include them.
                ObjectDB.instance.UpdateRegisters();
            }

            /// <summary>Opens the crafting screen, picks the recipe and presses Craft, as the player does.</summary>
            internal ItemDrop.ItemData Craft(Player player)
            {
                // A list of the items held before crafting. The new item is whatever is missing
                // from it, and Single throws unless exactly one appears.
                var before = player.GetInventory().GetAllItems().ToList();
                InventoryGui.instance.Show(null);
                // The recipe is chosen by its index in the available list; FindIndex gives -1 if
                // the crafting screen doesn't offer it.
                InventoryGui.instance.SetRecipe(InventoryGui.instance.m_availableRecipes.FindIndex(r => r.Recipe == Recipe));
                InventoryGui.instance.DoCrafting(player);
                InventoryGui.instance.Hide();
                return player.GetInventory().GetAllItems().Except(before).Single();
            }

            public void Dispose()
            {
                Player player = Player.m_localPlayer;
                // Removes every held copy, matched by shared data or by drop prefab, then
                // unregisters the recipe and the prefab.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => i.m_shared == Prefab.GetComponent<ItemDrop>().m_itemData.m_shared || i.m_dropPrefab == Prefab).ToList())
                    player.GetInventory().RemoveItem(item);
                ObjectDB.instance.m_recipes.Remove(Recipe);
                ObjectDB.instance.m_items.Remove(Prefab);
                ObjectDB.instance.UpdateRegisters();
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                // Dropping the craft count for the shared name keeps the "crafted this type
                // before" state from carrying into the next test.
                if (profile.m_playerStats.Length > 0) profile.m_playerStats[0].m_itemCraftStats.Remove(Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                // The root is the inactive holder from ItemPrefab, so destroying it also destroys
                // the prefab.
                UnityEngine.Object.DestroyImmediate(Prefab.transform.root.gameObject);
            }
        }

        [Fact]
        public void J53_ADwarfCraftsAMasterworkWithItsRollsStoredAndItsStatsNameAndTooltipRaised()
        {
            // The using declaration disposes the forge after the finally has run Restore.
            using var forge = new Forge();
            try
            {
                AsRace("enano", player =>
                {
                    // A masterwork chance of 1 makes the grade certain; the rolled percents are
                    // then checked against their bands.
                    Set(LNE_RaceServerConfig.DwarfMasterworkChance, 1f);
                    ItemDrop.ItemData sword = forge.Craft(player);

                    // Grade "3" marks the masterwork. Stat rolls fall within 8–12%, and durability
                    // rolls within 12–18%.
                    Assert.Equal("3", sword.m_customData["LNE_DwarfForgeQuality"]);
                    int stat = int.Parse(sword.m_customData["LNE_DwarfForgeStatPercent"]);
                    int durability = int.Parse(sword.m_customData["LNE_DwarfForgeDurabilityPercent"]);
                    Assert.InRange(stat, 8, 12);
                    Assert.InRange(durability, 12, 18);
                    // A stat roll of 10 gives 40 × 1.10 = 44 slash. A durability roll of 15 gives
                    // a maximum of 200 × 1.15 = 230, and the new item starts full.
                    Assert.Equal(40f * (1f + stat / 100f), sword.GetDamage().m_slash, 3);
                    Assert.Equal(200f * (1f + durability / 100f), sword.GetMaxDurability(), 3);
                    Assert.Equal(sword.GetMaxDurability(), sword.m_durability, 3);

                    var tooltip = new GameObject("tooltip").AddComponent<UITooltip>();
                    // The player grid builds the tooltip the way the game does: the topic is the
                    // item name in colour, and the text mentions Masterwork.
                    InventoryGui.instance.m_playerGrid.CreateItemTooltip(sword, tooltip);
                    Assert.Equal("<color=#FFB84A>Iron Sword</color>", tooltip.m_topic);
                    Assert.Contains("Masterwork", tooltip.m_text);
                    UnityEngine.Object.Destroy(tooltip.gameObject);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("has forged a Masterwork: Iron Sword"));
                });
            }
            finally { Restore(); }
        }

        /// <summary>
        /// Cases: a dwarf with only well-forged certain gets grade "1". A dwarf with every chance
        /// at 0 still has grade "0" stored. A human with chances at 1 gets no grade key at all, so
        /// TryGetValue leaves stored null.
        /// </summary>
        [Theory]
        [InlineData("enano", 0f, 1f, "1")]
        [InlineData("enano", 0f, 0f, "0")]
        [InlineData("humano", 1f, 1f, null)]
        public void J53_TheRollBandsGiveEachGradeAndOnlyDwarvesRoll(string race, float masterwork, float wellForged, string grade)
        {
            using var forge = new Forge();
            try
            {
                AsRace(race, player =>
                {
                    Set(LNE_RaceServerConfig.DwarfMasterworkChance, masterwork);
                    Set(LNE_RaceServerConfig.DwarfExceptionalChance, 0f);
                    Set(LNE_RaceServerConfig.DwarfWellForgedChance, wellForged);
                    ItemDrop.ItemData sword = forge.Craft(player);
                    sword.m_customData.TryGetValue("LNE_DwarfForgeQuality", out string stored);
                    Assert.Equal(grade, stored);
                });
            }
            finally { Restore(); }
        }

        [Fact]
        public void J53_AnUpgradeKeepsTheForgeRolls()
        {
            using var forge = new Forge();
            try
            {
                AsRace("enano", player =>
                {
                    Set(LNE_RaceServerConfig.DwarfMasterworkChance, 0f);
                    // Exceptional is certain for the craft and set to 0 before the upgrade. A
                    // reroll on upgrade could not produce the exceptional grade again, so the
                    // equality check below would catch it.
                    Set(LNE_RaceServerConfig.DwarfExceptionalChance, 1f);
                    ItemDrop.ItemData sword = forge.Craft(player);
                    // Copies every LNE_Dwarf key and its value before the upgrade.
                    var rolls = sword.m_customData.Where(kv => kv.Key.StartsWith("LNE_Dwarf")).ToDictionary(kv => kv.Key, kv => kv.Value);

                    Set(LNE_RaceServerConfig.DwarfExceptionalChance, 0f);
                    InventoryGui.instance.Show(null);
                    // The upgrade tab lists held items. The sword is selected by reference and
                    // upgraded in place to quality 2.
                    InventoryGui.instance.OnTabUpgradePressed();
                    InventoryGui.instance.SetRecipe(InventoryGui.instance.m_availableRecipes.FindIndex(r => r.ItemData == sword));
                    InventoryGui.instance.DoCrafting(player);
                    // Switching back to the craft tab leaves the screen as Forge.Craft expects it.
                    InventoryGui.instance.OnTabCraftPressed();
                    InventoryGui.instance.Hide();

                    Assert.Equal(2, sword.m_quality);
                    foreach (var kv in rolls) Assert.Equal(kv.Value, sword.m_customData[kv.Key]);
                });
            }
            finally { Restore(); }
        }

        [Fact]
        public void J54_TOnAHoveredMasterworkAsksNameAndDescriptionAndAnnouncesTheName()
        {
            using var forge = new Forge();
            try
            {
                AsRace("enano", player =>
                {
                    Set(LNE_RaceServerConfig.DwarfMasterworkChance, 1f);
                    ItemDrop.ItemData sword = forge.Craft(player);
                    // The inventory is opened and a tooltip is built for the sword, which makes it
                    // the hovered masterwork.
                    InventoryGui.instance.Show(null);
                    InventoryGui.instance.m_playerGrid.CreateItemTooltip(sword, new GameObject("tooltip").AddComponent<UITooltip>());
                    // T is held for one frame only, which is enough for the press to be seen.
                    Input.SetKey(KeyCode.T, true);
                    EngineLoop.Frame();
                    Input.SetKey(KeyCode.T, false);
                    Assert.Equal("Masterwork Name", TextInput.m_instance.m_topic);
                    TextInput.m_instance.OnEnter("Grudgebearer");
                    // Two frames pass after the name is entered before the second prompt opens.
                    EngineLoop.Run(2);
                    Assert.Equal("Masterwork Description", TextInput.m_instance.m_topic);
                    TextInput.m_instance.OnEnter("Forged under the mountain");
                    InventoryGui.instance.Hide();

                    Assert.Equal("Grudgebearer", sword.m_customData["LNE_DwarfCustomName"]);
                    Assert.Equal("Forged under the mountain", sword.m_customData["LNE_DwarfCustomDescription"]);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("has named Iron Sword \"Grudgebearer\""));
                    // Once named, the same masterwork can't be named again by this player.
                    Assert.False(LNE_DwarfRacialPassive.CanNameMasterwork(sword, player));
                });
            }
            finally
            {
                Restore();
                // Removes every tooltip object the test made, including the one created only to
                // hover the sword.
                foreach (UITooltip t in Resources.FindObjectsOfTypeAll<UITooltip>().Where(t => t.name == "tooltip").ToList()) UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        private static ZPackage AnnouncementRequest(params string[] fields)
        {
            // Writes each field as a string, in the order given.
            var package = new ZPackage();
            foreach (string field in fields) package.Write(field);
            return package;
        }

        [Fact]
        public void J54_TheServerAnnouncesAClientRequestOnceUnderThePeersNameAndDropsIncompleteOnes()
        {
            Player remote = GameStandIn.AddRemotePlayer("Thorin", 9054L);
            try
            {
                GameStandIn.Messages.Clear();
                // Both forged requests carry the same second field, "j54-forge", yet only one
                // announcement appears, under the remote peer's player name Thorin.
                GameStandIn.InvokeRoutedRPCFrom(9054L, "LNE_RPC_DwarfMasterworkRequest", AnnouncementRequest("forged", "j54-forge", "Axe", ""));
                GameStandIn.InvokeRoutedRPCFrom(9054L, "LNE_RPC_DwarfMasterworkRequest", AnnouncementRequest("forged", "j54-forge", "Axe", ""));
                // Neither the named request with an empty last field nor the "bragged" request
                // produces a "has named" line.
                GameStandIn.InvokeRoutedRPCFrom(9054L, "LNE_RPC_DwarfMasterworkRequest", AnnouncementRequest("named", "j54-forge", "Axe", ""));
                GameStandIn.InvokeRoutedRPCFrom(9054L, "LNE_RPC_DwarfMasterworkRequest", AnnouncementRequest("bragged", "j54-other", "Axe", "Axe"));
                Assert.Single(GameStandIn.Messages, m => m.Contains("The dwarf Thorin has forged a Masterwork: Axe"));
                Assert.DoesNotContain(GameStandIn.Messages, m => m.Contains("has named"));
            }
            finally { GameStandIn.RemoveRemotePlayer(remote); }
        }

        /// <summary>
        /// LeftAlt is held only during the right-click call, so the click counts as
        /// Alt+right-click, and the key is released before the screen is hidden.
        /// </summary>
        private static void AltRightClick(ItemDrop.ItemData item)
        {
            InventoryGui.instance.Show(null);
            Input.SetKey(KeyCode.LeftAlt, true);
            InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, item);
            Input.SetKey(KeyCode.LeftAlt, false);
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void J55_AltRightClickRepairsCraftedGearByTheBossTierThenWaitsForTheCooldown()
        {
            using var forge = new Forge();
            try
            {
                AsRace("enano", player =>
                {
                    // With the forge passive off, the repair check below can compute from the
                    // sword's plain maximum of 200.
                    Set(LNE_RaceServerConfig.DwarfForgePassiveEnabled, false);
                    // The Eikthyr key gives the boss progress that DwarfRepairPercent[1] pays for;
                    // the "+30" message means that percent is 15% of 200.
                    player.m_customData["LNE_Dwarf_Eikthyr"] = "1";
                    ItemDrop.ItemData sword = forge.Craft(player);
                    sword.m_durability = 20f;
                    AltRightClick(sword);
                    // From 20 durability, the repair adds that percent of 200: 20 + 30 = 50.
                    Assert.Equal(20f + 200f * LNE_RaceServerConfig.DwarfRepairPercent[1].Value / 100f, sword.m_durability, 3);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Repaired: +30 durability."));
                    // The Alt right-click repairs the sword without equipping it.
                    Assert.False(player.IsItemEquiped(sword));

                    // A second try within the cooldown changes nothing and reports 60 s left.
                    AltRightClick(sword);
                    Assert.Equal(50f, sword.m_durability, 3);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Repair ready in 60 s."));
                }, "LNE_Dwarf_Eikthyr", "LNE_Dwarf_RepairUntilUtc");
            }
            finally { Restore(); }
        }

        /// <summary>
        /// Each case removes one requirement: no Eikthyr key, no craft count, or durability already
        /// full. Durability then stays where it was, and the matching refusal appears.
        /// </summary>
        [Theory]
        [InlineData(false, true, true, "You need personal boss progress to unlock repair.")]
        [InlineData(true, false, true, "You must have crafted this type of item at least once.")]
        [InlineData(true, true, false, "No durability can be restored.")]
        public void J55_RepairNeedsBossProgressACraftedTypeAndMissingDurability(bool boss, bool crafted, bool worn, string refusal)
        {
            using var forge = new Forge();
            try
            {
                AsRace("enano", player =>
                {
                    Set(LNE_RaceServerConfig.DwarfForgePassiveEnabled, false);
                    if (boss) player.m_customData["LNE_Dwarf_Eikthyr"] = "1";
                    ItemDrop.ItemData sword = forge.Craft(player);
                    if (!crafted) Game.instance.GetPlayerProfile().m_playerStats[0].m_itemCraftStats.Remove("Iron Sword");
                    sword.m_durability = worn ? 20f : sword.GetMaxDurability();
                    float before = sword.m_durability;
                    AltRightClick(sword);
                    Assert.Equal(before, sword.m_durability);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains(refusal));
                }, "LNE_Dwarf_Eikthyr", "LNE_Dwarf_RepairUntilUtc");
            }
            finally { Restore(); }
        }

        // ---------------------------------------------------------------- J56 Ore radar

        private static GameObject Deposit(string prefab, Vector3 position)
        {
            // A plain MineRock deposit named after its prefab, with a 1 m collider and no network
            // view. Unlike SpawnDeposit, it is active from the start.
            var go = new GameObject(prefab);
            go.transform.position = position;
            go.AddComponent<SphereCollider>().radius = 1f;
            go.AddComponent<MineRock>();
            return go;
        }

        [Fact]
        public void J56_AfterEikthyrADwarfSensesTheNearestCopperDepositOnTheRadar()
        {
            GameObject copper = null, silver = null;
            AsRace("enano", player =>
            {
                // Copper sits 20 m away and silver 10 m away. 150 frames of 1/30 s (5 s) then pass
                // with no sense line, because no boss has been killed yet.
                copper = Deposit("rock4_copper", player.transform.position + new Vector3(20f, 0f, 0f));
                silver = Deposit("silvervein", player.transform.position + new Vector3(10f, 0f, 0f));
                EngineLoop.Run(150, 1f / 30f);
                Assert.DoesNotContain(GameStandIn.Messages, m => m.Contains("You sense"));

                Kill(SpawnCreature("Eikthyr", player.transform.position + new Vector3(5f, 0f, 0f), boss: true));
                // Killing Eikthyr nearby unlocks copper sensing at once, and three more seconds
                // (90 frames) bring the copper line.
                Assert.Contains(GameStandIn.Messages, m => m.Contains("STONE SENSE: you can now sense copper deposits."));
                EngineLoop.Run(90, 1f / 30f);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("You sense a copper deposit..."));
                // Silver stays hidden until Bonemass, though it is nearer.
                Assert.DoesNotContain(GameStandIn.Messages, m => m.Contains("You sense a silver vein..."));
                // The radar's HUD is a child of the Hud named LNE_DwarfOreRadarHUD, and it must be
                // active at this point.
                Transform hud = Hud.instance.transform.Find("LNE_DwarfOreRadarHUD");
                Assert.True(hud != null && hud.gameObject.activeSelf);

                // Bonemass adds silver within another three seconds.
                Kill(SpawnCreature("Bonemass", player.transform.position + new Vector3(5f, 0f, 0f), boss: true));
                EngineLoop.Run(90, 1f / 30f);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("You sense a silver vein..."));
            }, "LNE_Dwarf_Eikthyr", "LNE_Dwarf_Bonemass");
            // The deposits are destroyed after AsRace has removed the race; two frames later the
            // HUD is gone or hidden.
            UnityEngine.Object.Destroy(copper);
            UnityEngine.Object.Destroy(silver);
            EngineLoop.Run(2);
            Transform left = Hud.instance.transform.Find("LNE_DwarfOreRadarHUD");
            Assert.True(left == null || !left.gameObject.activeSelf);
        }

        // ---------------------------------------------------------------- J57 Dvergr passives

        [Fact]
        public void J57_ADvergrPaysLessEitrRefinesBonusEitrAndGetsTheTradeNetworkAtHaldor()
        {
            GameObject eitr = ObjectDB.instance.GetItemPrefab("Eitr");
            GameObject sap = ObjectDB.instance.GetItemPrefab("Sap");
            GameObject soft = ObjectDB.instance.GetItemPrefab("Softtissue");
            GameObject copper = ObjectDB.instance.GetItemPrefab("CopperOre");
            using var forge = new Forge("StaffOfTest", "Test staff");
            // The staff recipe is replaced with a single requirement of 10 Eitr. The body then
            // holds only 8, so the craft can succeed only with the Dvergr cut, and it leaves none.
            forge.Recipe.m_resources = new[] { new Piece.Requirement { m_resItem = eitr.GetComponent<ItemDrop>(), m_amount = 10 } };
            var refinery = new GameObject("eitrrefinery");
            var haldor = new GameObject("Haldor");
            try
            {
                AsRace("LNE_Dvergr", player =>
                {
                    Assert.True(LNE_DvergrRacialPassive.IsDvergr(player));
                    Inventory inventory = player.GetInventory();

                    // Arcane crafting: 10 Eitr cost 8.
                    inventory.AddItem(eitr, 8);
                    forge.Craft(player);
                    Assert.Equal(0, inventory.CountItems("$item_eitr"));

                    // Refinement: the Dvergr who feeds the refinery is kept in its ZDO and its eitr output gets the bonus.
                    Set(LNE_RaceServerConfig.DvergrRefinedEitrBonusChance, 1f);
                    // A bonus chance of 1 makes the extra eitr certain. The refinery is configured
                    // while inactive: Softtissue as fuel, 2 s per product, Sap into Eitr, placed 2
                    // m in front of the player.
                    refinery.SetActive(false);
                    refinery.transform.position = player.transform.position + Vector3.forward * 2f;
                    refinery.AddComponent<ZNetView>();
                    Smelter smelter = refinery.AddComponent<Smelter>();
                    smelter.m_fuelItem = soft.GetComponent<ItemDrop>();
                    smelter.m_secPerProduct = 2f;
                    smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = sap.GetComponent<ItemDrop>(), m_to = eitr.GetComponent<ItemDrop>() });
                    refinery.SetActive(true);
                    inventory.AddItem(sap, 1);
                    inventory.AddItem(soft, 1);
                    // The player feeds its one Sap and one Softtissue, and the feeder's player ID
                    // is then stored in the smelter's ZDO.
                    Assert.True(smelter.OnAddOre(player, null));
                    Assert.True(smelter.OnAddFuel(player, null));
                    Assert.Equal(player.GetPlayerID().ToString(), smelter.m_nview.GetZDO().GetString("LNE_DvergrRefinerPlayerId"));
                    // Four one-second frames let a product finish at 2 s. The single Eitr drop
                    // then holds a stack of 2: the normal one plus the bonus.
                    EngineLoop.Run(4, 1f);
                    ItemDrop refined = Resources.FindObjectsOfTypeAll<ItemDrop>().Single(d => d.gameObject.name.StartsWith("Eitr(Clone)"));
                    Assert.Equal(2, refined.m_itemData.m_stack);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Dvergr Refinement: +1 Refined Eitr"));

                    // Trade network: Haldor's own stock is discounted; a boss kill opens the first rank of Dvergr stock.
                    haldor.AddComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = copper.GetComponent<ItemDrop>(), m_price = 100 });
                    Trader trader = haldor.GetComponent<Trader>();
                    // Before any boss, Haldor's own copper priced at 100 is offered to the Dvergr
                    // for 90.
                    Assert.Equal(new[] { "CopperOre:90" }, trader.GetAvailableItems().Select(i => i.m_prefab.name + ":" + i.m_price));
                    // After Eikthyr, rank 1 opens: copper drops to 87, Wood appears at 26, and the
                    // list holds copper followed by six stock items in a set order.
                    Kill(SpawnCreature("Eikthyr", player.transform.position + Vector3.right * 5f, boss: true));
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Dvergr Trade Rank 1 unlocked - Haldor discount: 14%"));
                    var offers = trader.GetAvailableItems().Select(i => i.m_prefab.name + ":" + i.m_price).ToList();
                    Assert.Equal("CopperOre:87", offers[0]);
                    Assert.Contains("Wood:26", offers);
                    // Rank 1 opens the first rank of the stock and nothing of the next.
                    Assert.Equal(new[] { "CopperOre", "Wood", "Stone", "Flint", "Resin", "DeerHide", "LeatherScraps" }, offers.Select(o => o.Split(':')[0]));
                }, "LNE_Dvergr_Eikthyr");
            }
            finally
            {
                Restore();
                UnityEngine.Object.Destroy(refinery);
                UnityEngine.Object.Destroy(haldor);
                DestroyCopies("Eitr");
            }
        }

        /// <summary>
        /// A Dvergr pays 8 of the 10 Eitr, and a human pays all 10. Grausten is paid in full either
        /// way, so only the magical resource is cut.
        /// </summary>
        [Theory]
        [InlineData("LNE_Dvergr", 8, true)]
        [InlineData("humano", 10, false)]
        public void J57_OnlyADvergrsMagicalCostsAreCutAndOnlyADvergrFeederIsCredited(string race, int eitrPaid, bool credited)
        {
            GameObject eitr = ObjectDB.instance.GetItemPrefab("Eitr");
            GameObject stone = ObjectDB.instance.GetItemPrefab("Grausten");
            GameObject sap = ObjectDB.instance.GetItemPrefab("Sap");
            GameObject[] prefabs = { eitr, stone, sap };
            using var forge = new Forge("StaffOfTest", "Test staff");
            forge.Recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = eitr.GetComponent<ItemDrop>(), m_amount = 10 },
                new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 10 }
            };
            var refinery = new GameObject("eitrrefinery");
            try
            {
                AsRace(race, player =>
                {
                    Inventory inventory = player.GetInventory();
                    inventory.AddItem(eitr, 10);
                    inventory.AddItem(stone, 10);
                    forge.Craft(player);
                    Assert.Equal(10 - eitrPaid, inventory.CountItems("$item_eitr"));
                    Assert.Equal(0, inventory.CountItems("$item_grausten"));
                    // Outside crafting the amount is the recipe's own.
                    Assert.Equal(10, forge.Recipe.m_resources[0].GetAmount(1));

                    refinery.SetActive(false);
                    refinery.AddComponent<ZNetView>();
                    Smelter smelter = refinery.AddComponent<Smelter>();
                    smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = sap.GetComponent<ItemDrop>(), m_to = eitr.GetComponent<ItemDrop>() });
                    refinery.SetActive(true);
                    // The ZDO is preset to another ID so the check shows that feeding overwrote
                    // it: with the player's ID for a Dvergr, and with "0" for anyone else.
                    smelter.m_nview.GetZDO().Set("LNE_DvergrRefinerPlayerId", "12345");
                    inventory.AddItem(sap, 1);
                    smelter.OnAddOre(player, null);
                    Assert.Equal(credited ? player.GetPlayerID().ToString() : "0", smelter.m_nview.GetZDO().GetString("LNE_DvergrRefinerPlayerId"));
                    // Removes leftover Eitr, Grausten and Sap so the next case starts with none.
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => prefabs.Contains(i.m_dropPrefab)).ToList()) inventory.RemoveItem(item);
                });
            }
            finally
            {
                UnityEngine.Object.Destroy(refinery);
            }
        }

        // ---------------------------------------------------------------- J58–J59 Goblin

        private sealed class Loot : IDisposable
        {
            /// <summary>
            /// The game's Coins and LeatherScraps prefabs. Dispose clears them from the inventory
            /// and destroys any copies in the world.
            /// </summary>
            internal readonly GameObject Coins = ObjectDB.instance.GetItemPrefab("Coins");
            internal readonly GameObject Scraps = ObjectDB.instance.GetItemPrefab("LeatherScraps");

            public void Dispose()
            {
                Inventory inventory = Player.m_localPlayer.GetInventory();
                foreach (GameObject prefab in new[] { Coins, Scraps })
                {
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => i.m_dropPrefab == prefab).ToList()) inventory.RemoveItem(item);
                    DestroyCopies(prefab.name);
                }
            }
        }

        /// <summary>Looks at <paramref name="target"/> and presses E, crouching (Left Ctrl held) when asked.</summary>
        private static void PressUse(Player player, GameObject target, bool crouch)
        {
            // Controls are read on the fixed step (0.02 s), which not every 1/60 s frame has.
            Input.SetKey(KeyCode.LeftControl, crouch);
            // Three frames of 1/60 s span 0.05 s, so at least one fixed step sees the crouch key
            // before E goes down.
            EngineLoop.Run(3);
            // Hovering is set directly, so the target doesn't depend on camera aim.
            player.m_hovering = target;
            // E is held for one frame. Both keys are then released, and one more frame lets the
            // release be read before hovering is cleared.
            Input.SetKey(KeyCode.E, true);
            EngineLoop.Frame();
            Input.SetKey(KeyCode.E, false);
            Input.SetKey(KeyCode.LeftControl, false);
            EngineLoop.Frame();
            player.m_hovering = null;
        }

        /// <summary>
        /// Sums the stacks of every held item from that prefab.
        /// </summary>
        private static int Count(Player player, GameObject prefab) =>
            player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab == prefab).Sum(i => i.m_stack);

        [Fact]
        public void J58_ACrouchingGoblinPicksTheCreaturesPocketOnceWithE()
        {
            using var loot = new Loot();
            try
            {
                AsRace("goblin", player =>
                {
                    // A steal chance of 1 and no cooldown make the first crouched press certain to
                    // succeed and let the second follow at once.
                    Set(LNE_RaceServerConfig.GoblinPickpocketBaseChance, 1f);
                    Set(LNE_RaceServerConfig.GoblinPickpocketCooldown, 0f);
                    Character boar = SpawnCreature("Boar", player.transform.position + Vector3.forward * 1.5f, drop: loot.Scraps);
                    string hover = CrouchedHover(player, boar);
                    // The failure message lists race, input, crouch, death and distance, to show
                    // why the prompt was missing.
                    Assert.True(hover.Contains("[<color=yellow><b>E</b></color>] Pickpocket"),
                        $"hover '{hover}' goblin={LNE_GoblinFortunePassive.IsGoblin(player)} input={player.TakeInput()} crouch={player.IsCrouching()} dead={player.IsDead()} distance={Vector3.Distance(player.transform.position, boar.transform.position)}");

                    PressUse(player, boar.gameObject, crouch: true);
                    // The first press yields one stolen scrap and a Quick Hands line, and it sets
                    // a ZDO flag on the boar recording the attempt.
                    Assert.Equal(1, Count(player, loot.Scraps));
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Quick Hands: stole 1x [item_leatherscraps]"));
                    Assert.True(boar.m_nview.GetZDO().GetBool("LNE_GoblinPickpocketAttempted"));

                    // The flag blocks a second try: the count stays at 1 and the refusal line
                    // appears.
                    PressUse(player, boar.gameObject, crouch: true);
                    Assert.Equal(1, Count(player, loot.Scraps));
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Someone already tried to pickpocket this creature."));
                    UnityEngine.Object.Destroy(boar.gameObject);

                    // A creature whose drops can't be stolen (here a tool) pays a few of the game's coins instead.
                    Character bare = SpawnCreature("Boar", player.transform.position + Vector3.forward * 1.5f, drop: ObjectDB.instance.GetItemPrefab("Hammer"));
                    PressUse(player, bare.gameObject, crouch: true);
                    int coins = Count(player, loot.Coins);
                    // The Coins count lies between 1 and 3, and the line quotes that exact number.
                    Assert.InRange(coins, 1, 3);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Quick Hands: stole " + coins + " Coins"));
                    UnityEngine.Object.Destroy(bare.gameObject);
                });
            }
            finally { Restore(); }
        }

        private static string CrouchedHover(Player player, Character target)
        {
            // Holds the crouch key for three frames so a fixed step reads it, reads the hover text
            // while crouched, then releases the key and lets one frame pass.
            Input.SetKey(KeyCode.LeftControl, true);
            EngineLoop.Run(3);
            string text = target.GetHoverText();
            Input.SetKey(KeyCode.LeftControl, false);
            EngineLoop.Frame();
            return text;
        }

        /// <summary>
        /// Cases: standing with chance 0 gets nothing and leaves the boar calm. An already alerted
        /// boar refuses. Crouched with both chance and sneak bonus at 0 fails, and the boar turns
        /// hostile. The alert check expects alerted || crouch, because only the failed crouched try
        /// alerts a calm boar.
        /// </summary>
        [Theory]
        [InlineData(false, false, 0f, null)]
        [InlineData(true, true, 0f, "The creature is already alert.")]
        [InlineData(true, false, 0f, "You were caught! The creature turns hostile.")]
        public void J58_StandingPressesAlertedCreaturesAndAFailedRollGetNothing(bool crouch, bool alerted, float chance, string message)
        {
            using var loot = new Loot();
            try
            {
                AsRace("goblin", player =>
                {
                    Set(LNE_RaceServerConfig.GoblinPickpocketBaseChance, chance);
                    Set(LNE_RaceServerConfig.GoblinPickpocketSneakBonus, 0f);
                    Set(LNE_RaceServerConfig.GoblinPickpocketCooldown, 0f);
                    Character boar = SpawnCreature("Boar", player.transform.position + Vector3.forward * 1.5f, drop: loot.Scraps);
                    if (alerted) boar.GetBaseAI().SetAlerted(true);
                    PressUse(player, boar.gameObject, crouch);
                    Assert.Equal(0, Count(player, loot.Scraps));
                    if (message != null) Assert.Contains(GameStandIn.Messages, m => m.Contains(message));
                    Assert.Equal(alerted || crouch, boar.GetBaseAI().IsAlerted());
                    UnityEngine.Object.Destroy(boar.gameObject);
                });
            }
            finally { Restore(); }
        }

        [Fact]
        public void J59_AGoblinGetsRaiderCoinsSensesAndLootsATreasureChestWithBonusCoinsOnce()
        {
            using var loot = new Loot();
            GameObject chest = null;
            try
            {
                AsRace("goblin", player =>
                {
                    // Coin chance and maximum coin chance at 1 give coins on the kill; the count
                    // still falls between 1 and 3.
                    Set(LNE_RaceServerConfig.GoblinRaiderCoinChance, 1f);
                    Set(LNE_RaceServerConfig.GoblinRaiderMaximumCoinChance, 1f);
                    // A 20-health Neck takes 100 slash from the player, so the kill is credited to
                    // the goblin.
                    Character neck = SpawnCreature("Neck", player.transform.position + Vector3.forward * 2f, health: 20f);
                    var hit = new HitData();
                    hit.m_damage.m_slash = 100f;
                    hit.SetAttacker(player);
                    neck.Damage(hit);
                    int raided = Count(player, loot.Coins);
                    Assert.InRange(raided, 1, 3);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("Goblin Raider: +" + raided + " Coins"));

                    // A treasure chest 10 m away holding 25 coins, built inactive and activated
                    // once its parts are in place.
                    chest = new GameObject("TreasureChest_meadows");
                    chest.SetActive(false);
                    chest.transform.position = player.transform.position + Vector3.right * 10f;
                    chest.AddComponent<ZNetView>();
                    chest.AddComponent<SphereCollider>();
                    chest.AddComponent<Container>();
                    chest.SetActive(true);
                    chest.GetComponent<Container>().GetInventory().AddItem(loot.Coins, 25);
                    // Three seconds of frames bring the gold sense line.
                    EngineLoop.Run(90, 1f / 30f);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("You sense the glint of gold..."));

                    // The chest is opened twice, with the screen closed after each. Only 3 extra
                    // coins arrive in all, the Nimble Fingers line shows once, and the chest's own
                    // 25 coins are not taken by opening it.
                    PressUse(player, chest, crouch: false);
                    InventoryGui.instance.Hide();
                    PressUse(player, chest, crouch: false);
                    InventoryGui.instance.Hide();
                    Assert.Equal(raided + 3, Count(player, loot.Coins));
                    Assert.Single(GameStandIn.Messages, m => m.Contains("Nimble Fingers: +3 Coins"));
                }, "LNE_GoblinQuickHandsClaims");
            }
            finally
            {
                Restore();
                UnityEngine.Object.Destroy(chest);
            }
        }

        /// <summary>
        /// Cases: a human killing a plain creature, and a goblin killing a boss; neither gets
        /// coins.
        /// </summary>
        [Theory]
        [InlineData("humano", false)]
        [InlineData("goblin", true)]
        public void J59_RaiderCoinsNeedAGoblinKillerAndANonBossVictim(string race, bool boss)
        {
            using var loot = new Loot();
            try
            {
                AsRace(race, player =>
                {
                    Set(LNE_RaceServerConfig.GoblinRaiderCoinChance, 1f);
                    Set(LNE_RaceServerConfig.GoblinRaiderMaximumCoinChance, 1f);
                    Character victim = SpawnCreature(boss ? "Eikthyr" : "Neck", player.transform.position + Vector3.forward * 2f, health: 20f, boss: boss);
                    var hit = new HitData();
                    hit.m_damage.m_slash = 100f;
                    hit.SetAttacker(player);
                    victim.Damage(hit);
                    Assert.Equal(0, Count(player, loot.Coins));
                });
            }
            finally { Restore(); }
        }

        // ---------------------------------------------------------------- J60–J61 Undead

        private const string FleshStage = "LNE_UndeadCorruptedFleshStage";
        /// <summary>
        /// Custom data keys for the mastered flesh stage and for the count toward the next stage;
        /// AsRace removes both after each undead test.
        /// </summary>
        private const string FleshCount = "LNE_UndeadCorruptedFleshCount";

        /// <summary>Kills a boar next to the player and presses E (Use) at its corpse; returns after the whole two-phase feast.</summary>
        private static void FeastOnABoar(Player player, Action whileEating = null)
        {
            // The boar dies 1.5 m in front of the player, close enough for the corpse prompt.
            Kill(SpawnCreature("Boar", player.transform.position + Vector3.forward * 1.5f));
            // The corpse scan runs every 0.15 s.
            EngineLoop.Run(12);
            // E is held for a single frame to start the feast; whileEating runs right after, while
            // the feast is under way.
            Input.SetKey(KeyCode.E, true);
            EngineLoop.Frame();
            Input.SetKey(KeyCode.E, false);
            whileEating?.Invoke();
            // 16 s of frames at 1/30 s cover both phases.
            EngineLoop.Run(16 * 30, 1f / 30f);
        }

        [Fact]
        public void J60_EatingAFreshCorpseWithEHealsRestoresStaminaAndMastersCorruptedFlesh()
        {
            AsRace("nomuerto", player =>
            {
                float baseMaxHealth = player.GetMaxHealth();
                // A count of 4 makes this feast the fifth of five, shown as [4/5] in the prompt,
                // so it masters stage I.
                player.m_customData[FleshCount] = "4";
                // Half health and half stamina leave room for the gains to show.
                player.SetHealth(player.GetMaxHealth() / 2f);
                player.UseStamina(player.GetMaxStamina() / 2f);
                float health = player.GetHealth();
                float stamina = player.m_stamina;

                AudioSource bite = null;
                MeshFilter bloodbag = null;
                Mesh bloodbagMesh = null;
                FeastOnABoar(player, () =>
                {
                    // The bite audio and the corpse marker are captured during the feast. The
                    // marker is destroyed once the corpse is spent, so only the mesh read here is
                    // left for the check.
                    bite = player.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(a => a.gameObject.name == "LNE_UndeadCannibalizeAudio");
                    // The corpse is marked with a copy of the game's Bloodbag until it is spent.
                    bloodbag = Resources.FindObjectsOfTypeAll<MeshFilter>().FirstOrDefault(f => f.name == "bloodbag_LNEVisual");
                    bloodbagMesh = bloodbag?.sharedMesh;
                });
                // The marker used the bloodbag mesh and is destroyed afterwards; Unity's ==
                // reports the destroyed object as null.
                Assert.Equal("bloodbag", bloodbagMesh?.name);
                Assert.True(bloodbag == null);

                Assert.Contains(GameStandIn.Messages, m => m.Contains("[E] Devour Boar  [4/5]"));
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Devouring corpse..."));
                Assert.Equal("Cannibalizeundead", bite.clip.name);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Profaned flesh: +"));
                Assert.True(player.GetHealth() > health);
                Assert.True(player.m_stamina > stamina);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("CORRUPTED FLESH I MASTERED - Permanent total bonus: +5 health / +3 stamina / +3 eitr."));
                Assert.Equal("0", player.m_customData[FleshStage]);
                Assert.Equal(baseMaxHealth + 5f, player.GetMaxHealth(), 3);
            }, FleshStage, FleshCount);
        }

        [Fact]
        public void J60_DyingLosesTheUnmasteredCountWithANoticeOnRespawnButKeepsTheMasteredStage()
        {
            AsRace("nomuerto", player =>
            {
                player.m_customData[FleshStage] = "0";
                player.m_customData[FleshCount] = "3";
                var hit = new HitData();
                hit.m_damage.m_blunt = 1e6f;
                player.Damage(hit);
                Assert.True(player.IsDead());
                // Death zeroes the unmastered count at once, but the notice waits until the
                // respawn.
                Assert.Equal("0", player.m_customData[FleshCount]);
                // OnSpawned(false) is called directly to play the respawn, then two frames let the
                // notice show.
                player.OnSpawned(false);
                EngineLoop.Run(2);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Your accumulated corruption was lost. Your hunger begins anew."));
                Assert.Equal("0", player.m_customData[FleshStage]);
                // The mastered stage keeps its permanent +5 health.
                Assert.Equal(5f, LNE_UndeadCorpseFeastSystem.GetPermanentHealthBonus(player));
            }, FleshStage, FleshCount, "LNE_UndeadCorruptedFleshLostOnDeath");
        }

        [Fact]
        public void J60_AStageLockedBehindTheNextBossHealsButDoesNotCount()
        {
            AsRace("nomuerto", player =>
            {
                player.m_customData[FleshStage] = "0";
                FeastOnABoar(player);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Your corrupted flesh cannot evolve further until the next boss is defeated."));
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Profaned flesh: +"));
                Assert.False(player.m_customData.ContainsKey(FleshCount));

                // Eikthyr opens stage II.
                Kill(SpawnCreature("Eikthyr", player.transform.position + Vector3.right * 5f, boss: true));
                // The notice names stage II and its goal of eight corpses.
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Eikthyr strengthened your corruption. New stage available: Corrupted Flesh II (8 corpses)."));
            }, FleshStage, FleshCount, "LNE_Undead_Eikthyr");
        }

        [Fact]
        public void J60_AnotherPlayersFeastPlaysOnTheirCopyAndSpendsTheirCorpseHere()
        {
            // Mortis is a remote player on peer 9060, removed again in the finally whether or not
            // the test passes.
            Player remote = GameStandIn.AddRemotePlayer("Mortis", 9060L);
            try
            {
                AsRace("nomuerto", player =>
                {
                    remote.transform.position = player.transform.position + Vector3.right * 2f;
                    Animator animator = remote.GetComponentInChildren<Animator>();
                    // The remote animator runs at 0.5 so that the playback's switch to 1 and its
                    // return to 0.5 can both be seen.
                    animator.speed = 0.5f;
                    Vector3 at = player.transform.position + Vector3.forward * 1.5f;
                    // Fields are joined with '|', and numbers are written with the invariant
                    // culture, so a locale with a decimal comma can't change the message. The
                    // corpse id "Boar:remote:1" is the one a later message names.
                    string spawn = string.Join("|", "C", "Boar:remote:1", "Boar", at.x.ToString(System.Globalization.CultureInfo.InvariantCulture), at.y.ToString(System.Globalization.CultureInfo.InvariantCulture), at.z.ToString(System.Globalization.CultureInfo.InvariantCulture), "0.8");
                    // The routed spawn message places the remote corpse here, and 12 frames later
                    // the local player is offered it.
                    GameStandIn.InvokeRoutedRPCFrom(9060L, "LNE_RPC_UndeadCorpseSpawn", spawn);
                    EngineLoop.Run(12);
                    Assert.Contains(GameStandIn.Messages, m => m.Contains("[E] Devour Boar"));

                    // Consume messages go to the remote player's own view. The first adds
                    // LNE_UndeadRemoteConsumePlayback and sets the animator speed to 1. The one
                    // naming the corpse id spends that corpse, and the last puts the speed back to
                    // 0.5.
                    GameStandIn.InvokeRPCFrom(remote.m_nview, 9060L, "LNE_RPC_UndeadCorpseConsume", "L|1.35");
                    Assert.NotNull(remote.GetComponent<LNE_UndeadRemoteConsumePlayback>());
                    Assert.Equal(1f, animator.speed);
                    GameStandIn.InvokeRPCFrom(remote.m_nview, 9060L, "LNE_RPC_UndeadCorpseConsume", "E|Boar:remote:1");
                    GameStandIn.InvokeRPCFrom(remote.m_nview, 9060L, "LNE_RPC_UndeadCorpseConsume", "R|1.7");
                    EngineLoop.Run(12);
                    GameStandIn.InvokeRPCFrom(remote.m_nview, 9060L, "LNE_RPC_UndeadCorpseConsume", "X");
                    Assert.Equal(0.5f, animator.speed);

                    // The spent corpse can no longer be eaten here.
                    Input.SetKey(KeyCode.E, true);
                    EngineLoop.Frame();
                    Input.SetKey(KeyCode.E, false);
                    EngineLoop.Run(3);
                    Assert.DoesNotContain(GameStandIn.Messages, m => m.Contains("Devouring corpse..."));
                });
            }
            finally { GameStandIn.RemoveRemotePlayer(remote); }
        }

        [Fact]
        public void J61_TheUndeadNeitherChokeInSmokeNorDrownAndMakeNoSwimmingHeadwayWhenExhausted()
        {
            // The same trial runs for an undead and a human, and each assertion compares one kind
            // of harm.
            var undead = EnvironmentTrial("nomuerto");
            var human = EnvironmentTrial("humano");
            // Undead: no Smoked effect left, no smoke damage and no health lost to drowning.
            Assert.Equal((false, false, 0f), (undead.smoked, undead.smokeHurt, undead.drowned));
            Assert.Equal((true, true), (human.smoked, human.smokeHurt));
            Assert.True(human.drowned > 0f);
            // The exhausted undead swimmer's push forward is cancelled every frame: it drifts at most half as far.
            Assert.True(undead.headway < human.headway * 0.6f, undead.headway + " vs " + human.headway);
        }

        /// <summary>Stands in smoke, then swims ahead in deep water with no stamina for 4 s.</summary>
        private static (bool smoked, bool smokeHurt, float drowned, float headway) EnvironmentTrial(string race)
        {
            // The water level is saved so the finally can put it back.
            float water = Floating.s_waterLevel;
            (bool, bool, float, float) result = default;
            AsRace(race, player =>
            {
                Vector3 start = player.transform.position;
                try
                {
                    // A smoke cloud puts "Smoked" on whoever stands in it.
                    float healthy = player.GetHealth();
                    // Smoked is added directly, then 90 frames pass. The check reads whether the
                    // effect is still on and whether health fell.
                    player.GetSEMan().AddStatusEffect("Smoked".GetStableHashCode());
                    EngineLoop.Run(90);
                    bool smoked = player.GetSEMan().GetStatusEffect("Smoked".GetStableHashCode()) != null;
                    bool hurt = player.GetHealth() < healthy;
                    // Smoked is removed and health refilled before the swim, so smoke damage
                    // doesn't count as drowning.
                    player.GetSEMan().RemoveStatusEffect("Smoked".GetStableHashCode(), true);
                    player.SetHealth(player.GetMaxHealth());

                    // Raising both water levels 10 m above the start puts the player in deep
                    // water, and 30 frames let the player settle in.
                    Floating.s_waterLevel = ZoneSystem.instance.m_waterLevel = start.y + 10f;
                    EngineLoop.Run(30);
                    // Stamina is drained to 0 so the swim starts exhausted.
                    player.UseStamina(player.m_stamina);
                    float health = player.GetHealth();
                    Vector3 from = player.transform.position;
                    Input.SetKey(KeyCode.UpArrow, true);
                    // The up key is held for 4 × 60 frames, which is four seconds at 1/60 s.
                    EngineLoop.Run(4 * 60);
                    Input.SetKey(KeyCode.UpArrow, false);
                    Vector3 moved = player.transform.position - from;
                    // Y is dropped, so only horizontal travel counts as headway.
                    moved.y = 0f;
                    // drowned is the health lost during the swim, positive when the player was
                    // hurt.
                    result = (smoked, hurt, health - player.GetHealth(), moved.magnitude);
                }
                finally
                {
                    // The finally puts back the water level, stops the body, returns the player to
                    // the start and fills health, so the next trial or test starts dry and unhurt.
                    Input.SetKey(KeyCode.UpArrow, false);
                    Floating.s_waterLevel = ZoneSystem.instance.m_waterLevel = water;
                    player.m_body.velocity = Vector3.zero;
                    player.m_currentVel = Vector3.zero;
                    player.transform.position = start;
                    player.SetHealth(player.GetMaxHealth());
                    EngineLoop.Run(2);
                }
            });
            // result is set inside the AsRace body, since AsRace itself returns nothing.
            return result;
        }
    }
}
