/*
 * Drives the started plug-in through the lineage compendium pages, the movable race HUD panels,
 * boss-based lineage progression and the racial stat hooks, and checks the results on the local
 * player. Each test wraps its work in AsRace, which snapshots the player and the boss-progress
 * rule, clears boss progress, grants a lineage through the console, and undoes all of it on
 * Dispose. Time passes only by running engine frames, because pages refresh on a timer and race
 * HUDs are built some frames after a race is given. Config values changed inside a test are put
 * back in finally blocks, since every test in the collection shares one plug-in instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObleTo;
using ObleTo.Systems;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // Compendium, HUD layout, progression and the stat engine (J43–J50), as the started plug-in runs them.
    [Collection("plugin")]
    public sealed class ProgressionTests
    {
        /// <summary>
        /// Compendium page labels are the keys under which pages are stored in the player's
        /// m_knownTexts.
        /// </summary>
        private const string TaurenPage = "Pisotón Tauren / Tauren Stomp";
        private const string NiflbornPage = "Núcleo de Niflheim / Niflheim Core";
        /// <summary>
        /// Name of the routed RPC that another peer sends to credit a boss kill to this player.
        /// </summary>
        private const string CreditRpc = "LNE_RPC_BossProgressionCredit";

        /// <summary>
        /// Taking the fixture makes xUnit start the plug-in before any test here runs; nothing from
        /// it is kept.
        /// </summary>
        public ProgressionTests(PluginFixture fixture)
        {
        }

        /// <summary>
        /// Read fresh on each use, because one test sets Player.m_localPlayer to null for a while.
        /// </summary>
        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Gives the local player a lineage the way an admin does, and on Dispose takes it away again and puts
        /// the player's texts, custom data, skills, health, stamina and eitr back as they were.
        /// </summary>
        private sealed class AsRace : IDisposable
        {
            /// <summary>
            /// Snapshot copies taken when the helper is created; Dispose writes them back.
            /// </summary>
            private readonly Dictionary<string, string> _texts;
            private readonly Dictionary<string, string> _custom;
            private readonly Dictionary<Skills.SkillType, float> _skills;
            private readonly bool _cheat;
            private readonly float _stamina, _eitr;
            private readonly LNE_BossProgressMode _mode;
            /// <summary>
            /// Boss suffixes of the per-lineage progress keys, for example "LNE_Tauren_Eikthyr".
            /// </summary>
            private static readonly string[] Bosses = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth" };

            /// <summary>
            /// A null command grants no lineage; the player is only reset, and a page refresh is
            /// waited for.
            /// </summary>
            internal AsRace(string command)
            {
                Player player = Local;
                // Copies, so that later edits to the player's dictionaries leave the snapshot
                // unchanged.
                _texts = new Dictionary<string, string>(player.m_knownTexts);
                _custom = new Dictionary<string, string>(player.m_customData);
                // Only levels are stored. Dispose sets any skill missing from this map back to 0.
                _skills = player.GetSkills().m_skillData.ToDictionary(pair => pair.Key, pair => pair.Value.m_level);
                _cheat = Terminal.m_cheat;
                _stamina = player.m_stamina;
                _eitr = player.m_eitr;
                // Saved so that a test which changes the rule cannot leak it into the next test.
                _mode = LNE_RaceServerConfig.RaceBossProgressMode.Value;
                // Each test starts from no boss progress under the default rule.
                LNE_RaceServerConfig.RaceBossProgressMode.Value = LNE_BossProgressMode.BossCount;
                // This key also feeds boss progress, as the progress-rule theory shows, so it is
                // cleared along with the boss keys.
                player.m_customData.Remove("VV_PrivateKeys");
                // ToList copies the matching keys first, since removing entries while enumerating
                // the dictionary throws. "LNE_Tauren_Eikthyr" is removed, but
                // "LNE_CurrentRacePrefab" is kept because it ends with no boss suffix.
                foreach (string key in player.m_customData.Keys.Where(key => key.StartsWith("LNE_", StringComparison.Ordinal) && Bosses.Any(boss => key.EndsWith("_" + boss, StringComparison.Ordinal))).ToList())
                    player.m_customData.Remove(key);
                // Cheats are turned on so that the admin console commands are accepted.
                Terminal.m_cheat = true;
                if (command != null)
                {
                    // " me" aims the command at the local player.
                    GameStandIn.RunConsole(command + " me");
                }
                // Lets the compendium write the new lineage's page before the test reads it.
                WaitForPageRefresh();
            }

            public void Dispose()
            {
                Player player = Local;
                // The lineage is removed and given three frames before the snapshot is restored.
                // Anything the removal writes to texts or custom data is then overwritten.
                GameStandIn.RunConsole("quitarraza me");
                EngineLoop.Run(3);
                player.m_knownTexts.Clear();
                foreach (var pair in _texts) player.m_knownTexts[pair.Key] = pair.Value;
                player.m_customData.Clear();
                foreach (var pair in _custom) player.m_customData[pair.Key] = pair.Value;
                // Skills that did not exist when the snapshot was taken drop to level 0.
                foreach (var pair in player.GetSkills().m_skillData) pair.Value.m_level = _skills.TryGetValue(pair.Key, out float level) ? level : 0f;
                // Health is refilled rather than restored, since the snapshot does not keep it.
                player.m_health = player.GetMaxHealth();
                player.m_stamina = _stamina;
                player.m_eitr = _eitr;
                LNE_RaceServerConfig.RaceBossProgressMode.Value = _mode;
                Terminal.m_cheat = _cheat;
                // Runs the same 80 frames as a page refresh, so the next test starts after a
                // refresh under the restored state.
                EngineLoop.Run(80);
            }
        }

        /// <summary>Runs frames past the compendium's 1.25 s refresh.</summary>
        private static void WaitForPageRefresh() => EngineLoop.Run(80);

        /// <summary>
        /// Returns null when the player has no page under that label.
        /// </summary>
        private static string Page(string label) => Local.m_knownTexts.TryGetValue(label, out string text) ? text : null;

        /// <summary>
        /// The object stays inactive while components are added, so their Awake runs only once the
        /// boss flag, faction and max health are set. The default 100000 health keeps targets alive
        /// through repeated test hits.
        /// </summary>
        private static Character Spawn(string name, Vector3 position, bool boss = false, Character.Faction faction = Character.Faction.ForestMonsters, float health = 100000f)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            Character character = go.AddComponent<Character>();
            character.m_boss = boss;
            character.m_faction = faction;
            character.m_maxHealth = health;
            go.SetActive(true);
            return character;
        }

        /// <summary>
        /// Single throws unless exactly one status effect whose name starts with "SE_Race" is
        /// active.
        /// </summary>
        private static ObleToSE_Stats RaceEffect(Player player) =>
            player.GetSEMan().GetStatusEffects().OfType<ObleToSE_Stats>().Single(se => se.name.StartsWith("SE_Race", StringComparison.Ordinal));

        /// <summary>
        /// Builds "token|x|y|z" with round-trip invariant formatting, so the receiver parses the
        /// exact coordinates whatever the culture. For example, Queen at (1.5, 0, 2) gives
        /// "Queen|1.5|0|2".
        /// </summary>
        private static string Payload(string token, Vector3 at) =>
            token + "|" + at.x.ToString("R", CultureInfo.InvariantCulture) + "|" + at.y.ToString("R", CultureInfo.InvariantCulture) + "|" + at.z.ToString("R", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------- J43

        [Fact]
        public void J43_TheLineagePagesAreWrittenIntoKnownTextsWithLiveValues()
        {
            // With no boss progress, Niflborn shows lineage level 1 of 9 and rank 0 of 8.
            using (new AsRace("niflborn"))
            {
                string page = Page(NiflbornPage);
                Assert.NotNull(page);
                Assert.Contains("NIFLHEIM CORE", page);
                Assert.Contains("Lineage level 1 / 9", page);
                Assert.Contains("Rank: <color=#D2F6FF><b>0 / 8</b></color>", page);
            }
            using (new AsRace("tauren"))
            {
                Assert.Contains("Rank: <color=#F5DBAD><b>0 / 8</b></color>", Page(TaurenPage));
                // One boss credit raises the rank to 1 and the lineage level to 2, so the level is
                // the rank plus one.
                Local.m_customData["LNE_Tauren_Eikthyr"] = "1";
                WaitForPageRefresh();
                string page = Page(TaurenPage);
                Assert.Contains("Rank: <color=#F5DBAD><b>1 / 8</b></color>", page);
                Assert.Contains("Lineage level 2 / 9", page);
                // The stomp line shows the live damage from the ability system, formatted the same
                // way.
                Assert.Contains(LNE_TaurenStompAbilitySystem.GetStompDamage(Local).ToString("0.#") + " blunt", page);
            }
        }

        [Fact]
        public void J43_AKnownPageKeepsRefreshingAfterTheRaceChangesButNoPageIsAddedForARaceNotPlayed()
        {
            using (new AsRace("tauren"))
            {
                // Both pages are removed while the player is a Tauren, so neither may come back
                // once the race is gone.
                Local.m_knownTexts.Remove(NiflbornPage);
                Local.m_knownTexts.Remove("Adaptabilidad Humana / Human Adaptability");
                // After the race is taken away, the Tauren page stays known and still reflects the
                // new Elder credit.
                GameStandIn.RunConsole("quitarraza me");
                Local.m_customData["LNE_Tauren_Elder"] = "1";
                WaitForPageRefresh();
                Assert.Contains("Rank: <color=#F5DBAD><b>1 / 8</b></color>", Page(TaurenPage));
                Assert.Null(Page(NiflbornPage));
                Assert.Null(Page("Adaptabilidad Humana / Human Adaptability"));
            }
        }

        [Fact]
        public void J43_AnOldPageLabelIsMovedToItsNewLabel()
        {
            // No race is given here. The refresh alone renames the old label and keeps no entry
            // under it.
            using (new AsRace(null))
            {
                Local.m_knownTexts["Bendición del Naaru / Naaru blessing"] = "old";
                WaitForPageRefresh();
                Assert.False(Local.m_knownTexts.ContainsKey("Bendición del Naaru / Naaru blessing"));
                Assert.True(Local.m_knownTexts.ContainsKey("Bendición de la Luz / Light blessing"));
            }
        }

        // ---------------------------------------------------------------- J44

        // A race's HUD panel, once the race has been given and its HUD built.
        private static RectTransform RaceHud(string name)
        {
            // Sixty frames let the race HUD be built; Find looks only at direct children of the
            // HUD.
            EngineLoop.Run(60);
            return (RectTransform)Hud.instance.transform.Find(name);
        }

        private static Vector3 Centre(RectTransform panel)
        {
            // World corners run from bottom-left (0) to top-right (2), so their midpoint is the
            // panel's centre.
            Vector3[] corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            return (corners[0] + corners[2]) / 2f;
        }

        /// <summary>
        /// Press, move and release each get their own frame, so the panel sees a whole drag.
        /// </summary>
        private static void Drag(Vector3 from, Vector3 by)
        {
            Input.SetMousePosition(from);
            Input.SetMouseButton(0, true);
            EngineLoop.Frame();
            Input.SetMousePosition(from + by);
            EngineLoop.Frame();
            Input.SetMouseButton(0, false);
            EngineLoop.Frame();
        }

        private static void ClearPrefs(string name)
        {
            // Deletes every stored layout key, for example
            // "LNE_MovableHUD_v1_LNE_TrollFrenzyHUD_Compact_X".
            foreach (string suffix in new[] { "_Saved", "_X", "_Y", "_Scale" }) PlayerPrefs.DeleteKey("LNE_MovableHUD_v1_" + name + suffix);
        }

        [Fact]
        public void J44_ARaceHudMovesOnlyWhileTheInventoryIsOpenIsSavedAsFractionsOfTheHudAndIsBuiltThereAgain()
        {
            bool cursor = Cursor.visible;
            const string Name = "LNE_TrollFrenzyHUD_Compact";
            try
            {
                Vector2 moved;
                using (new AsRace("troll"))
                {
                    RectTransform panel = RaceHud(Name);
                    Vector2 start = panel.anchoredPosition;
                    // The cursor is shown but the inventory is closed, so the drag must neither
                    // move the panel nor save anything.
                    Cursor.visible = true;
                    Drag(Centre(panel), new Vector3(150f, 60f, 0f));
                    Assert.Equal(start, panel.anchoredPosition);
                    Assert.Equal(0, PlayerPrefs.GetInt("LNE_MovableHUD_v1_" + Name + "_Saved", 0));

                    // With the inventory open, the same drag moves the panel by exactly (150, 60).
                    InventoryGui.instance.Show(null);
                    Drag(Centre(panel), new Vector3(150f, 60f, 0f));
                    InventoryGui.instance.Hide();
                    moved = panel.anchoredPosition;
                    Assert.Equal(start + new Vector2(150f, 60f), moved);

                    RectTransform hud = (RectTransform)Hud.instance.transform;
                    // The panel centre in HUD-local space; each saved value is its fraction across
                    // the HUD rect. A centre a quarter of the way from xMin to xMax is saved as X
                    // = 0.25.
                    Vector3 centre = hud.InverseTransformPoint(Centre(panel));
                    Assert.Equal(Mathf.InverseLerp(hud.rect.xMin, hud.rect.xMax, centre.x), PlayerPrefs.GetFloat("LNE_MovableHUD_v1_" + Name + "_X", -1f), 4);
                    Assert.Equal(Mathf.InverseLerp(hud.rect.yMin, hud.rect.yMax, centre.y), PlayerPrefs.GetFloat("LNE_MovableHUD_v1_" + Name + "_Y", -1f), 4);
                }
                // J12: the layout is read back when the race's HUD is built again.
                using (new AsRace("troll"))
                {
                    // A fresh grant rebuilds the HUD, which must be placed at the saved position.
                    Assert.Equal(moved, RaceHud(Name).anchoredPosition);
                }
            }
            finally
            {
                InventoryGui.instance.Hide();
                Cursor.visible = cursor;
                ClearPrefs(Name);
            }
        }

        [Fact]
        public void J44_CtrlWheelResizesOnlyCompactPanelsWithinHalfToDoubleAndCtrlRightClickResetsThem()
        {
            bool cursor = Cursor.visible;
            const string Name = "LNE_TrollFrenzyHUD_Compact";
            try
            {
                Cursor.visible = true;
                // The inventory stays open and Ctrl stays held for the whole test; the finally
                // block releases both.
                InventoryGui.instance.Show(null);
                Input.SetKey(KeyCode.LeftControl, true);
                using (new AsRace("elfooscuro"))
                {
                    // The Drow poison panel is not a compact panel, so the wheel leaves its scale
                    // at 1.
                    RectTransform plain = RaceHud("LNE_DrowPoisonHUD");
                    Input.SetMousePosition(Centre(plain));
                    Input.SetMouseScrollDelta(new Vector2(0f, 1f));
                    EngineLoop.Frame();
                    Assert.Equal(Vector3.one, plain.localScale);
                }
                using (new AsRace("troll"))
                {
                    RectTransform compact = RaceHud(Name);
                    Vector2 start = compact.anchoredPosition;
                    Input.SetMousePosition(Centre(compact));
                    // A wheel delta of 3 still adds only one 0.05 step, giving 1.05, which is
                    // saved at once.
                    Input.SetMouseScrollDelta(new Vector2(0f, 3f));
                    EngineLoop.Frame();
                    Assert.Equal(1.05f, compact.localScale.x, 4);
                    Assert.Equal(1.05f, PlayerPrefs.GetFloat("LNE_MovableHUD_v1_" + Name + "_Scale", 1f), 4);
                    // Thirty more steps would reach 1.05 + 1.5 = 2.55; the scale stops at 2.
                    for (int i = 0; i < 30; i++)
                    {
                        Input.SetMousePosition(Centre(compact));
                        Input.SetMouseScrollDelta(new Vector2(0f, 1f));
                        EngineLoop.Frame();
                    }
                    Assert.Equal(2f, compact.localScale.x, 4);
                    // Forty steps down would reach 2 - 2 = 0; the scale stops at 0.5.
                    for (int i = 0; i < 40; i++)
                    {
                        Input.SetMousePosition(Centre(compact));
                        Input.SetMouseScrollDelta(new Vector2(0f, -1f));
                        EngineLoop.Frame();
                    }
                    Assert.Equal(0.5f, compact.localScale.x, 4);
                    // A drag marks the layout as saved, so the reset below has something to clear.
                    Drag(Centre(compact), new Vector3(0f, 80f, 0f));
                    Assert.Equal(1, PlayerPrefs.GetInt("LNE_MovableHUD_v1_" + Name + "_Saved", 0));

                    // Ctrl with a right click restores scale 1 and the built position and deletes
                    // the saved keys; the scale then reads back the -1 default.
                    Input.SetMousePosition(Centre(compact));
                    Input.SetMouseButton(1, true);
                    EngineLoop.Frame();
                    Input.SetMouseButton(1, false);
                    EngineLoop.Frame();
                    Assert.Equal(Vector3.one, compact.localScale);
                    Assert.Equal(start, compact.anchoredPosition);
                    Assert.Equal(0, PlayerPrefs.GetInt("LNE_MovableHUD_v1_" + Name + "_Saved", 0));
                    Assert.Equal(-1f, PlayerPrefs.GetFloat("LNE_MovableHUD_v1_" + Name + "_Scale", -1f));
                }
            }
            finally
            {
                Input.SetKey(KeyCode.LeftControl, false);
                InventoryGui.instance.Hide();
                Cursor.visible = cursor;
                ClearPrefs(Name);
                ClearPrefs("LNE_DrowPoisonHUD");
            }
        }

        // ---------------------------------------------------------------- J45

        [Fact]
        public void J45_ARaceHudIsShrunkAndItsAbilitySlotsAreMovedBesideItAndFollowIt()
        {
            GameObject panel, slot;
            using (new AsRace("troll"))
            {
                // Thirty frames are enough for the HUD to be built and its slot moved out.
                EngineLoop.Run(30);
                Transform hud = Hud.instance.transform;
                RectTransform root = (RectTransform)hud.Find("LNE_TrollFrenzyHUD_Compact");
                RectTransform detached = (RectTransform)hud.Find("LNE_TrollFrenzyHUD_Compact_FrenzySlot_Compact");
                Assert.NotNull(root);
                Assert.NotNull(detached);
                // The panel is shrunk to 220 by 90 and the moved slot is 56 by 62.
                Assert.Equal(new Vector2(220f, 90f), root.sizeDelta);
                Assert.Equal(new Vector2(56f, 62f), detached.sizeDelta);
                // The slot sits 38 units to the right of the panel's right edge at the same
                // height. With pivot.x 0.5 that is 110 + 38 = 148 right of the panel's anchored
                // position.
                Assert.Equal(root.anchoredPosition + new Vector2((1f - root.pivot.x) * 220f + 38f, 0f), detached.anchoredPosition);
                // The slot is no longer a child of the panel.
                Assert.Null(root.Find("FrenzySlot"));

                // Hiding or showing the panel hides or shows the detached slot with it.
                root.gameObject.SetActive(false);
                Assert.False(detached.gameObject.activeSelf);
                root.gameObject.SetActive(true);
                Assert.True(detached.gameObject.activeSelf);
                panel = root.gameObject;
                slot = detached.gameObject;
            }
            // Unity's == null is true for destroyed objects, so this proves the panel and slot are
            // destroyed once the race is removed.
            Assert.True(panel == null);
            Assert.True(slot == null);
        }

        // ---------------------------------------------------------------- J46

        [Fact]
        public void J46_TheRacialStatusIconIsHiddenOnlyWhenTheSettingIsOn()
        {
            using (new AsRace("enano"))
            {
                // One frame lets the HUD rebuild its list of shown effects.
                EngineLoop.Frame();
                Assert.Contains(Hud.instance.m_shownStatusEffects, se => se.name == "SE_RaceDwarf");
                LNE_RaceServerConfig.HideRacialStatusIcon.Value = true;
                try
                {
                    // Wet gives the HUD another effect to show, proving the setting filters only
                    // the racial icon.
                    Local.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
                    EngineLoop.Frame();
                    Assert.DoesNotContain(Hud.instance.m_shownStatusEffects, se => se.name == "SE_RaceDwarf");
                    Assert.Contains(Hud.instance.m_shownStatusEffects, se => se.name == "Wet");
                    // Only the icon is hidden; the racial effect is still applied.
                    Assert.True(Local.GetSEMan().HaveStatusEffect("SE_RaceDwarf".GetStableHashCode()));
                }
                finally
                {
                    LNE_RaceServerConfig.HideRacialStatusIcon.Value = false;
                    Local.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                }
            }
        }

        // ---------------------------------------------------------------- J47

        [Fact]
        public void J47_PlayersTakeSpiritDamageScaledByTheSettingAndTheSpiritEffectHasTheEmbeddedIcon()
        {
            using (new AsRace("humano"))
            {
                Player player = Local;
                // Players are not immune to spirit damage.
                Assert.Equal(HitData.DamageModifier.Normal, player.m_damageModifiers.m_spirit);
                StatusEffect spirit = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectSpirit);
                Assert.NotNull(spirit.m_icon);
                // Same passes only when the loader returns one sprite instance across calls.
                Assert.Same(LNE_EmbeddedIconLoader.LoadSprite("LNE_SpiritIcon.png"), spirit.m_icon);

                // Fills health before the hit and again after it, and returns what the single hit
                // took.
                float SpiritHit(float amount)
                {
                    player.m_health = player.GetMaxHealth();
                    HitData hit = new HitData();
                    hit.m_damage.m_spirit = amount;
                    hit.m_point = player.GetCenterPoint();
                    player.Damage(hit);
                    float lost = player.GetMaxHealth() - player.GetHealth();
                    player.m_health = player.GetMaxHealth();
                    return lost;
                }

                // 10 spirit costs 10 health, 5 with the multiplier at 0.5, and 0 when spirit
                // damage to players is off.
                Assert.Equal(10f, SpiritHit(10f), 3);
                LNE_RaceServerConfig.SpiritDamageToPlayerMultiplier.Value = 0.5f;
                try
                {
                    Assert.Equal(5f, SpiritHit(10f), 3);
                    LNE_RaceServerConfig.EnableSpiritDamageToPlayers.Value = false;
                    Assert.Equal(0f, SpiritHit(10f), 3);
                }
                finally
                {
                    LNE_RaceServerConfig.SpiritDamageToPlayerMultiplier.Value = 1f;
                    LNE_RaceServerConfig.EnableSpiritDamageToPlayers.Value = true;
                }
            }
        }

        // ---------------------------------------------------------------- J48

        [Fact]
        public void J48_ABossKilledNearAPlayerRaisesTheirLineageLevel()
        {
            using (new AsRace("humano"))
            {
                GameStandIn.Messages.Clear();
                // A boss with 50 health, 10 m from the player; the 500 damage hit kills it.
                Character boss = Spawn("Eikthyr", Local.transform.position + new Vector3(10f, 0f, 0f), boss: true, health: 50f);
                boss.Damage(new HitData { m_damage = { m_damage = 500f } });
                // The kill is stored as "1" under the lineage-and-boss key.
                Assert.Equal("1", Local.m_customData["LNE_Human_Eikthyr"]);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Human Adaptability improved"));
                WaitForPageRefresh();
                Assert.Contains("Lineage level 2 / 9", Page("Adaptabilidad Humana / Human Adaptability"));
            }
        }

        /// <summary>
        /// "1" and "yes" count as defeated and "false" does not. Both private-key entries count
        /// despite their different capitals. That gives 4 distinct bosses for BossCount, 2 in
        /// unbroken order from the first for InOrder, and rank 8 for the highest boss.
        /// </summary>
        [Theory]
        [InlineData(LNE_BossProgressMode.BossCount, 4, "Each different boss personally defeated grants one level")]
        [InlineData(LNE_BossProgressMode.InOrder, 2, "Advance by personally defeating bosses in order")]
        [InlineData(LNE_BossProgressMode.HighestBoss, 8, "Your rank is set by the highest-level boss")]
        public void J48_TheProgressRuleTurnsTheBossesDefeatedIntoTheLevel(LNE_BossProgressMode mode, int level, string sentence)
        {
            using (new AsRace("tauren"))
            {
                LNE_RaceServerConfig.RaceBossProgressMode.Value = mode;
                try
                {
                    Local.m_customData["LNE_Tauren_Eikthyr"] = "1";
                    Local.m_customData["LNE_Tauren_Elder"] = "yes";
                    Local.m_customData["LNE_Tauren_Bonemass"] = "false";
                    Local.m_customData["VV_PrivateKeys"] = "defeated_dragon, Defeated_FrozenKing_P3";
                    WaitForPageRefresh();
                    string page = Page(TaurenPage);
                    Assert.Contains("Rank: <color=#F5DBAD><b>" + level + " / 8</b></color>", page);
                    Assert.Contains(sentence, page);
                }
                finally
                {
                    LNE_RaceServerConfig.RaceBossProgressMode.Value = LNE_BossProgressMode.BossCount;
                }
            }
        }

        [Fact]
        public void J48_AbilityDamageIsLevelZeroDamageTimesTheCurveTimesTheSkillBonus()
        {
            // Two boss credits put Niflborn at rank 2, which picks the curve entry used below.
            using (new AsRace("niflborn"))
            {
                string curve = LNE_RaceServerConfig.RaceAbilityPowerByLevel.Value;
                try
                {
                    Local.m_customData["LNE_Niflborn_Eikthyr"] = "1";
                    Local.m_customData["LNE_Niflborn_Elder"] = "1";
                    // Elemental Magic 46 plus the Niflborn's racial +4 is 50, worth 1 + 0.5 × 0.25.
                    Local.GetSkills().GetSkill(Skills.SkillType.ElementalMagic).m_level = 46f;
                    float levelZero = LNE_RaceServerConfig.NiflbornHeartFrostDamage.Value;

                    string HeartDamage()
                    {
                        WaitForPageRefresh();
                        string page = Page(NiflbornPage);
                        int at = page.IndexOf("Damage / radius: ", StringComparison.Ordinal);
                        // Takes 60 characters from the damage label, which is enough to hold the
                        // bolded value.
                        return page.Substring(at, 60);
                    }

                    // The default curve gives a factor of 2.1 here, times the 1.125 skill bonus.
                    Assert.Contains("<b>" + (levelZero * 2.1f * 1.125f).ToString("0.#") + "</b>", HeartDamage());
                    // In this curve, entry index 2 (the value 4) applies at rank 2.
                    LNE_RaceServerConfig.RaceAbilityPowerByLevel.Value = "2, 2, 4";
                    Assert.Contains("<b>" + (levelZero * 4f * 1.125f).ToString("0.#") + "</b>", HeartDamage());
                    // A curve with an entry that does not parse is ignored, and the default factor
                    // of 2.1 comes back.
                    LNE_RaceServerConfig.RaceAbilityPowerByLevel.Value = "1, 1, x";
                    Assert.Contains("<b>" + (levelZero * 2.1f * 1.125f).ToString("0.#") + "</b>", HeartDamage());
                }
                finally
                {
                    LNE_RaceServerConfig.RaceAbilityPowerByLevel.Value = curve;
                }
            }
        }

        // ---------------------------------------------------------------- J49

        [Fact]
        public void J49_ABossDeathCreditsAnAllyOfALineageWithin100Metres()
        {
            // Two remote players of the same lineage, 60 m and 150 m from a boss at the origin.
            Player ally = GameStandIn.AddRemotePlayer("Ally", 4901L);
            Player far = GameStandIn.AddRemotePlayer("Far", 4902L);
            try
            {
                ally.transform.position = new Vector3(60f, 0f, 0f);
                far.transform.position = new Vector3(-150f, 0f, 0f);
                // A remote player's lineage is read from this custom data key.
                ally.m_customData["LNE_CurrentRacePrefab"] = "LNE_Tauren";
                far.m_customData["LNE_CurrentRacePrefab"] = "LNE_Tauren";
                GameStandIn.Messages.Clear();
                // A gd_king kill credits the Elder key.
                Character boss = Spawn("gd_king", Vector3.zero, boss: true, health: 50f);
                boss.Damage(new HitData { m_damage = { m_damage = 500f } });
                Assert.Equal("1", ally.m_customData["LNE_Tauren_Elder"]);
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Shared progress: Elder defeated."));
                // The player 150 m away is outside the 100 m range and gets nothing.
                Assert.False(far.m_customData.ContainsKey("LNE_Tauren_Elder"));
            }
            finally
            {
                GameStandIn.RemoveRemotePlayer(ally);
                GameStandIn.RemoveRemotePlayer(far);
            }
        }

        [Fact]
        public void J49_ACreditThatArrivesBeforeThePlayerExistsIsQueuedFor15Seconds()
        {
            using (new AsRace("tauren"))
            {
                Player player = Local;
                Vector3 at = player.transform.position;
                // With no local player, incoming credits can only be queued.
                Player.m_localPlayer = null;
                try
                {
                    GameStandIn.InvokeRoutedRPCFrom(4903L, CreditRpc, Payload("Queen", at));
                    GameStandIn.InvokeRoutedRPCFrom(4903L, CreditRpc, Payload("Fader", at));
                    // Twenty frames at a 1 s step let the first two credits outlive the 15 s queue
                    // and expire.
                    EngineLoop.Run(20, 1f);
                    // Sent after the wait, so this Queen credit is still queued when the player
                    // returns.
                    GameStandIn.InvokeRoutedRPCFrom(4903L, CreditRpc, Payload("Queen", at));
                }
                finally
                {
                    Player.m_localPlayer = player;
                }
                // Frames for the queue to be applied to the restored player. Only the late Queen
                // credit is given, and Fader is not.
                EngineLoop.Run(30);
                Assert.Equal("1", player.m_customData["LNE_Tauren_Queen"]);
                Assert.False(player.m_customData.ContainsKey("LNE_Tauren_Fader"));
            }
        }

        /// <summary>
        /// The first payload places the kill too far away; the second has an x that does not parse
        /// as a number.
        /// </summary>
        [Theory]
        [InlineData("Moder|500|0|0")]
        [InlineData("Moder|x|0|0")]
        public void J49_ACreditFromTooFarOrWithABadPayloadGivesNothing(string payload)
        {
            using (new AsRace("tauren"))
            {
                GameStandIn.InvokeRoutedRPCFrom(4904L, CreditRpc, payload);
                EngineLoop.Run(30);
                Assert.DoesNotContain(Local.m_customData.Keys, key => key.StartsWith("LNE_Tauren_", StringComparison.Ordinal));
            }
        }

        // ---------------------------------------------------------------- J50

        [Fact]
        public void J50_TheRacialStatsChangeEitrCostDamageDealtAndStealLifeWithAFloatingNumber()
        {
            using (new AsRace("orcovil"))
            {
                Player player = Local;
                ObleToSE_Stats stats = RaceEffect(player);
                // An eitr cost of -0.08 makes a spend of 10 cost 9.2.
                Assert.Equal(-0.08f, stats.eitrCostModifier);
                player.m_eitr = player.GetMaxEitr();
                float before = player.GetEitr();
                player.UseEitr(10f);
                Assert.Equal(10f * (1f + stats.eitrCostModifier), before - player.GetEitr(), 3);

                Character target = Spawn("Greyling", player.transform.position + new Vector3(0f, 0f, 2f));
                try
                {
                    float dealt = 0f, healed = 0f;
                    // Repeats up to 300 hits until a hit heals. Health is reset to 5 each time so
                    // that the heal can be measured.
                    for (int i = 0; i < 300 && healed <= 0f; i++)
                    {
                        player.m_health = 5f;
                        float health = target.GetHealth();
                        HitData hit = new HitData { m_damage = { m_fire = 100f }, m_point = target.GetCenterPoint() };
                        hit.SetAttacker(player);
                        target.Damage(hit);
                        dealt = health - target.GetHealth();
                        healed = player.GetHealth() - 5f;
                    }
                    // Damage dealt is 100 raised by the race's fire bonus.
                    Assert.Equal(100f * (1f + stats.bonusDamageModifiers.m_fire), dealt, 3);
                    // The heal is the damage dealt times the life-steal percent over 100.
                    Assert.Equal(dealt * stats.lifeStealPercentOfDamage / 100f, healed, 3);
                    // The heal also shows as a "+amount" heal text 2 m above the player.
                    Assert.Contains(DamageText.instance.m_worldTexts, t => t.m_type == DamageText.TextType.Heal && t.m_text == "+" + healed.ToString("0.#")
                        && Vector3.Distance(t.m_worldPos, player.transform.position + Vector3.up * 2f) < 0.01f);
                }
                finally
                {
                    UnityEngine.Object.Destroy(target.gameObject);
                    EngineLoop.Frame();
                }
            }
        }

        [Fact]
        public void J50_RaceStatsRaiseTheFoodTotalsAndTheArmour()
        {
            using (new AsRace("enano"))
            {
                EngineLoop.Run(2);
                ObleToSE_Stats stats = RaceEffect(Local);
                // Max health and max stamina follow the race's extras, offset by 25 and 50
                // respectively.
                Assert.Equal(Local.m_baseHP + stats.baseHealthExtra - 25f, Local.GetMaxHealth());
                Assert.Equal(Local.m_baseStamina + stats.baseStaminaExtra - 50f, Local.GetMaxStamina());
                // With nothing worn, body armour comes only from the race.
                Assert.Equal(stats.baseArmorExtra, Local.GetBodyArmor());
                // The race must add armour, add net health and cut net stamina, or the equalities
                // above would prove nothing.
                Assert.True(stats.baseArmorExtra > 0f && stats.baseHealthExtra > 25f && stats.baseStaminaExtra < 50f);
            }
        }

        [Theory]
        [InlineData(Skills.SkillType.Swords, 0.95f)]
        [InlineData(Skills.SkillType.Bows, 1f)]
        public void J50_ASwingCostsARaceWithAMeleeCutLessStaminaThanAHumanButABowShotDoesNot(Skills.SkillType weapon, float factor)
        {
            // Measured before any lineage is given, as the baseline for comparison.
            float human = SwingCost(weapon);
            Assert.True(human > 0f);
            using (new AsRace("orcoverde"))
            {
                Assert.Equal(-0.05f, RaceEffect(Local).meleeStaminaCostModifier);
                // The -0.05 cut gives a sword swing 0.95 of the baseline cost, while a bow shot
                // keeps the full cost.
                Assert.Equal(human * factor, SwingCost(weapon), 3);
                // Stamina spent outside an attack is not cut.
                Local.m_stamina = Local.GetMaxStamina();
                Local.UseStamina(20f);
                Assert.Equal(20f, Local.GetMaxStamina() - Local.m_stamina, 3);
                Local.m_stamina = Local.GetMaxStamina();
            }
        }

        // The stamina one attack costs: a weapon of that skill in hand, the left button down for one short frame (that runs no
        // fixed step).
        private static float SwingCost(Skills.SkillType skill)
        {
            // Weapon helper from the troll, orc, elf and drow tests; it is dropped again in the
            // finally block.
            ItemDrop.ItemData weapon = TrollOrcElfDrowTests.GiveWeapon(Local, "$item_test_weapon", skill, ItemDrop.ItemData.ItemType.OneHandedWeapon, 10f);
            try
            {
                // Frames for the equip to finish before stamina is filled.
                EngineLoop.Run(60);
                Local.m_stamina = Local.GetMaxStamina();
                Input.SetMouseButton(0, true);
                // The 0.001 s frame is short enough to run no fixed step.
                EngineLoop.Frame(0.001f);
                Input.SetMouseButton(0, false);
                // Frames for the attack's stamina cost to be applied.
                EngineLoop.Run(10);
                return Local.GetMaxStamina() - Local.m_stamina;
            }
            finally
            {
                TrollOrcElfDrowTests.DropWeapon(Local, weapon);
                EngineLoop.Run(60);
                Local.m_stamina = Local.GetMaxStamina();
            }
        }

        [Theory]
        [InlineData(Character.Faction.Undead, true)]
        [InlineData(Character.Faction.ForestMonsters, false)]
        public void J50_TheAttackersStatsRaiseDamageVsUndeadAndStagger(Character.Faction faction, bool undead)
        {
            using (new AsRace("draugr"))
            {
                Player player = Local;
                ObleToSE_Stats stats = RaceEffect(player);
                Character target = Spawn("Skeleton", player.transform.position + new Vector3(0f, 0f, 2f), faction: faction);
                try
                {
                    // A stagger factor of 1 makes stagger equal the damage taken before the race's
                    // stagger modifier.
                    target.m_staggerDamageFactor = 1f;
                    HitData hit = new HitData { m_damage = { m_blunt = 100f }, m_point = target.GetCenterPoint() };
                    hit.SetAttacker(player);
                    float health = target.GetHealth();
                    target.Damage(hit);
                    // Undead targets get both multipliers, for example 100 × (1 + blunt bonus) ×
                    // (1 + vs-undead bonus); other targets get only the first.
                    float expected = 100f * (1f + stats.bonusDamageModifiers.m_blunt) * (undead ? 1f + stats.damageVsUndeadModifier : 1f);
                    Assert.Equal(expected, health - target.GetHealth(), 2);
                    Assert.Equal(expected * (1f + stats.staggerDamageModifier), target.m_staggerDamage, 2);
                }
                finally
                {
                    UnityEngine.Object.Destroy(target.gameObject);
                    EngineLoop.Frame();
                }
            }
        }

        [Fact]
        public void J50_CritsLandAtTheRacesChanceForItsBonus()
        {
            using (new AsRace("goblin"))
            {
                Player player = Local;
                ObleToSE_Stats stats = RaceEffect(player);
                Character target = Spawn("Neck", player.transform.position + new Vector3(0f, 0f, 2f));
                try
                {
                    var seen = new HashSet<float>();
                    // Across 500 hits, with the seed fixed at start, both plain and critical hits
                    // are expected.
                    for (int i = 0; i < 500; i++)
                    {
                        HitData hit = new HitData { m_damage = { m_fire = 100f }, m_point = target.GetCenterPoint() };
                        hit.SetAttacker(player);
                        float health = target.GetHealth();
                        target.Damage(hit);
                        seen.Add((float)Math.Round(health - target.GetHealth(), 2));
                    }
                    // Only two rounded losses may occur: plain 100 and 100 × (1 + crit damage).
                    Assert.Equal(new[] { 100f, (float)Math.Round(100f * (1f + stats.critDamage), 2) }, seen.OrderBy(v => v));
                }
                finally
                {
                    UnityEngine.Object.Destroy(target.gameObject);
                    EngineLoop.Frame();
                }
            }
        }

        [Fact]
        public void J50_BackstabsAndArmourPenetrationFollowTheAttackersStats()
        {
            using (new AsRace("elfooscuro"))
            {
                Player player = Local;
                ObleToSE_Stats stats = RaceEffect(player);
                Assert.True(stats.backstabBonusModifier > 0f && stats.armorPenetrationModifier > 0f);
                var go = new GameObject("Draugr");
                go.SetActive(false);
                go.transform.position = player.transform.position + new Vector3(0f, 0f, 2f);
                go.AddComponent<ZNetView>();
                // MonsterAI on a Humanoid target lets the backstab bonus and the chest armour
                // apply.
                go.AddComponent<MonsterAI>();
                Humanoid target = go.AddComponent<Humanoid>();
                target.m_faction = Character.Faction.ForestMonsters;
                target.m_maxHealth = 100000f;
                target.m_chestItem = new ItemDrop.ItemData();
                target.m_chestItem.m_shared.m_armor = 50f;
                go.SetActive(true);
                try
                {
                    float Hit()
                    {
                        // The hit travels along the target's facing, so it lands from behind with
                        // a threefold backstab bonus.
                        HitData hit = new HitData { m_damage = { m_slash = 100f }, m_backstabBonus = 3f, m_dir = target.transform.forward, m_point = target.GetCenterPoint() };
                        hit.SetAttacker(player);
                        float health = target.GetHealth();
                        target.Damage(hit);
                        return health - target.GetHealth();
                    }

                    // Penetration lowers the 50 chest armour only for this attacker's hits.
                    float armour = 50f * (1f - stats.armorPenetrationModifier);
                    Assert.Equal(100f * 3f * (1f + stats.backstabBonusModifier) - armour, Hit(), 2);
                    // A second identical hit gets no backstab multiplier.
                    Assert.Equal(100f - armour, Hit(), 2);
                    // The target's own armour value stays at 50.
                    Assert.Equal(50f, target.GetBodyArmor());
                }
                finally
                {
                    UnityEngine.Object.Destroy(go);
                    EngineLoop.Frame();
                }
            }
        }

        [Fact]
        public void J50_SetStatsSpeedUpAttacksBlightTargetsHardenSummonsAndHasteAfterTeleport()
        {
            using (new AsRace("humano"))
            {
                Player player = Local;
                ObleToSE_Stats stats = RaceEffect(player);
                // Stats are set on the live racial effect, so the hooks read them at once.
                stats.attackSpeedModifier = 0.2f;
                stats.applyBlightDebuff = true;
                stats.summonHealthMultiplier = 0.5f;
                stats.grantsTeleportSpeedBoost = true;
                Character target = Spawn("Boar", player.transform.position + new Vector3(0f, 0f, 2f));
                var summon = new GameObject("Wolf");
                summon.SetActive(false);
                summon.AddComponent<ZNetView>();
                summon.AddComponent<MonsterAI>().m_tamed = true;
                summon.AddComponent<Character>().m_maxHealth = 100f;
                int haste = "SE_PathfinderSpeed".GetStableHashCode();
                try
                {
                    Animator animator = player.m_zanim.m_animator;
                    // A running attack speeds the animator to 1 + 0.2, and clearing it restores 1.
                    player.m_currentAttack = new Attack { m_weapon = new ItemDrop.ItemData(), m_duration = 100f };
                    EngineLoop.Frame();
                    Assert.Equal(1.2f, animator.speed, 3);
                    player.m_currentAttack = null;
                    EngineLoop.Frame();
                    Assert.Equal(1f, animator.speed);

                    float Hit()
                    {
                        HitData hit = new HitData { m_damage = { m_fire = 100f }, m_point = target.GetCenterPoint() };
                        hit.SetAttacker(player);
                        float health = target.GetHealth();
                        target.Damage(hit);
                        return health - target.GetHealth();
                    }
                    // The first hit deals plain damage and applies blight.
                    Assert.Equal(100f, Hit(), 2);
                    Assert.True(target.GetSEMan().HaveStatusEffect("SE_Blighted".GetStableHashCode()));
                    // The blighted target then takes 5% more: 105.
                    Assert.Equal(105f, Hit(), 2);

                    // Activating the tamed summon now gives it 100 × (1 + 0.5) = 150 max and
                    // current health.
                    summon.SetActive(true);
                    Assert.Equal(150f, summon.GetComponent<Character>().GetMaxHealth(), 2);
                    Assert.Equal(150f, summon.GetComponent<Character>().GetHealth(), 2);

                    // A completed teleport must grant the haste status.
                    player.TeleportTo(player.transform.position, player.transform.rotation, true);
                    EngineLoop.Run(150);
                    Assert.False(player.IsTeleporting());
                    Assert.True(player.GetSEMan().HaveStatusEffect(haste));
                }
                finally
                {
                    player.m_currentAttack = null;
                    player.GetSEMan().RemoveStatusEffect(haste, true);
                    UnityEngine.Object.Destroy(target.gameObject);
                    UnityEngine.Object.Destroy(summon);
                    EngineLoop.Frame();
                }
            }
        }

        [Fact]
        public void J50_SetStatsCutDamageTakenAndRewardAParry()
        {
            using (new AsRace("humano"))
            {
                Player player = Local;
                ObleToSE_Stats stats = RaceEffect(player);
                stats.physicalDamageTakenModifier = -0.2f;
                stats.fireResistanceModifier = 0.3f;
                stats.parryBonusModifier = 0.75f;
                stats.staminaRestoreOnParry = 7f;
                var shield = new ItemDrop.ItemData();
                shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
                shield.m_shared.m_blockPower = 1000f;
                shield.m_shared.m_deflectionForce = 20f;
                try
                {
                    // Deflection force of 20 × (1 + 0.75) = 35.
                    Assert.Equal(35f, shield.GetDeflectionForce(1), 3);

                    HitData hit = new HitData { m_damage = { m_slash = 100f, m_fire = 100f } };
                    float health = player.m_health = 1000f;
                    player.m_maxHealth = 1000f;
                    player.Damage(hit);
                    // 100 slash is cut to 80 and 100 fire to 70, so 150 is lost in all.
                    Assert.Equal(80f + 70f, health - player.GetHealth(), 2);

                    player.m_leftItem = shield;
                    player.m_blocking = true;
                    // A block timer of 0.1 keeps the block inside the parry window.
                    player.m_blockTimer = 0.1f;
                    player.m_stamina = 10f;
                    HitData blocked = new HitData { m_damage = { m_slash = 1f }, m_blockable = true, m_dir = -player.transform.forward };
                    player.Damage(blocked);
                    // Stamina starts at 10 and gains the 7 restore, less what the block spends.
                    Assert.InRange(player.m_stamina, 16.5f, 17f);
                }
                finally
                {
                    player.m_leftItem = null;
                    player.m_blocking = false;
                    // A large block timer takes the player out of the parry window before the next
                    // test.
                    player.m_blockTimer = 9999f;
                    EngineLoop.Run(2);
                }
            }
        }
    }
}
