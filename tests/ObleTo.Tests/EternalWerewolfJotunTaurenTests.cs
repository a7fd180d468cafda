/*
 * Race abilities are exercised the way a player meets them: a console command gives the race, key
 * and mouse presses trigger its powers, and the world clock advances in quarter-second frames. The
 * checks read the player's health, status effects, custom data and network fields, and the
 * messages shown. Helpers press keys, wait a number of seconds, give and remove a race, and build
 * plain blunt hits. Two disposable classes set the moon cycle and the Tauren config and restore
 * them. Each test ends by running the clock long enough for its timers to lapse and then removing
 * the race, because the whole collection shares one plug-in and one player.
 */
using System;
using System.Linq;
using ObleTo;
using ObleTo.Systems;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // Eternal, Werewolf, Ulfbjorn, Jotun and Tauren jobs (J62–J69) as the started plug-in runs them.
    [Collection("plugin")]
    public sealed class EternalWerewolfJotunTaurenTests
    {
        /// <summary>
        /// Kept for the collection's shared setup; the tests here read config through static
        /// entries instead.
        /// </summary>
        private readonly PluginFixture _fixture;

        public EternalWerewolfJotunTaurenTests(PluginFixture fixture) => _fixture = fixture;

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// A press is two frames: one with the key held and one with it released. Every press
        /// therefore also advances game time.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            EngineLoop.Frame();
            Input.SetKey(key, false);
            EngineLoop.Frame();
        }

        private static void Wait(float seconds)
        {
            // Rounds up to whole quarter-second frames. Wait(1.5f) runs 6 frames, and Wait(0.1f)
            // still runs one 0.25 s frame.
            int frames = Mathf.CeilToInt(seconds / 0.25f);
            EngineLoop.Run(frames, 0.25f);
        }

        /// <summary>
        /// Turns devcommands on and leaves them on until RemoveRace. The 30 frames give the race's
        /// systems time to set up before the test presses anything.
        /// </summary>
        private static Player GiveRace(string command)
        {
            Terminal.m_cheat = true;
            GameStandIn.RunConsole(command + " me");
            EngineLoop.Run(30);
            return Local;
        }

        private static void RemoveRace()
        {
            // Unlocks the race and then turns devcommands off, undoing both effects of GiveRace.
            GameStandIn.RunConsole("quitarraza me");
            EngineLoop.Run(2);
            Terminal.m_cheat = false;
        }

        private static HitData Blunt(float amount)
        {
            // Carries only blunt damage, so a test can tell when a race converts it into another
            // damage type.
            var hit = new HitData();
            hit.m_damage.m_blunt = amount;
            return hit;
        }

        /// <summary>
        /// Matches substrings in the messages raised after the given log position, so a message
        /// with numbers after the checked text still counts.
        /// </summary>
        private static bool Shown(int since, string text) => GameStandIn.Messages.Skip(since).Any(m => m.Contains(text));

        // ---------------------------------------------------------------- J62 Ethereal Form

        [Fact]
        public void J62_EtherealFormDropsHitsAndTicksAndLeavesSoulExhaustion()
        {
            try
            {
                Player player = GiveRace("eterno");
                Press(KeyCode.H);
                // H toggles the form on, so the same key later ends it.
                Assert.True(LNE_EternalEtherealSystem.IsFormActive(player));
                // The form wears a copy of the game's Ghost.
                Assert.Equal("Ghost", player.transform.Find("LNE_EternalEtherealVisual").GetComponentInChildren<Renderer>().sharedMaterial.name);

                // Neither the 10-point blunt hit nor Burning may cost health while the form is up.
                // Two frames give any burn a chance to tick.
                float health = player.GetHealth();
                player.Damage(Blunt(10f));
                player.GetSEMan().AddStatusEffect("Burning".GetStableHashCode());
                EngineLoop.Run(2);
                Assert.Equal(health, player.GetHealth());
                Assert.False(player.GetSEMan().HaveStatusEffect("Burning".GetStableHashCode()));
                // The form also blocks attacks, so StartAttack refuses even with no target.
                Assert.False(player.StartAttack(null, false));

                Press(KeyCode.H);
                Assert.False(LNE_EternalEtherealSystem.IsFormActive(player));
                // Leaving the form starts a soul exhaustion timer, which must have time left right
                // after the exit.
                Assert.True(LNE_EternalSoulExhaustion.GetRemaining(player) > 0f);
            }
            finally
            {
                // Runs 1240 frames so exhaustion and the form's cooldown have ended before the
                // race is removed.
                Wait(310f);
                RemoveRace();
            }
        }

        [Fact]
        public void J62_DeepNorthMasteryGivesThirtySecondsAndAHundredFiftyCooldown()
        {
            Player player = GiveRace("eterno");
            // All eight mastery keys are set, up to the Deep North one, which gives the longest
            // form.
            string[] keys = { "LNE_Eternal_Eikthyr", "LNE_Eternal_Elder", "LNE_Eternal_Bonemass", "LNE_Eternal_Moder", "LNE_Eternal_Yagluth", "LNE_Eternal_Queen", "LNE_Eternal_Fader", "LNE_Eternal_DeepNorth" };
            try
            {
                foreach (string key in keys) player.m_customData[key] = "1";
                // Forty frames let the race read the new mastery data before H is pressed.
                EngineLoop.Run(40);
                int since = GameStandIn.Messages.Count;
                Press(KeyCode.H);
                float end = player.m_nview.GetZDO().GetFloat(LNE_EternalEtherealSystem.ZdoEndKey, 0f);
                // The end time on the network object is about 30 s ahead, and the comparison uses
                // one decimal place.
                Assert.Equal(30f, end - (float)ZNet.instance.GetTimeSeconds(), 1);

                // After 31 s the form has ended by itself, 16 s more pass, and H then reports the
                // remaining cooldown.
                Wait(31f);
                Assert.False(LNE_EternalEtherealSystem.IsFormActive(player));
                Wait(16f);
                Press(KeyCode.H);
                // 150 s from the end of the form, 17 s of which have passed.
                Assert.True(Shown(since, "Ethereal Form cooldown: 13"));
            }
            finally
            {
                foreach (string key in keys) player.m_customData.Remove(key);
                // Waits out the rest of the 150 s cooldown before the race is removed.
                Wait(160f);
                RemoveRace();
            }
        }

        [Fact]
        public void J62_ABossKilledNearTheEternalRaisesItsMasteryAndShortensBothCooldowns()
        {
            Player player = GiveRace("eterno");
            try
            {
                int since = GameStandIn.Messages.Count;
                // Eikthyr is spawned as a boss 10 m away; the kill counts because it happens near
                // the Eternal.
                Character boss = HumanDwarfGoblinUndeadTests.SpawnCreature("Eikthyr", player.transform.position + new Vector3(10f, 0f, 0f), 100f, boss: true);
                // 1e6 blunt damage kills the boss in one hit, whatever its health.
                HitData kill = Blunt(1e6f);
                boss.Damage(kill);
                Assert.Equal("1", player.m_customData["LNE_Eternal_Eikthyr"]);
                // The exact text pins both abilities' new durations and cooldowns after a single
                // boss.
                Assert.True(Shown(since, "Eternal mastery improved - Ethereal: 6s / 287s | Immortality: 3s / 236s"));
            }
            finally
            {
                player.m_customData.Remove("LNE_Eternal_Eikthyr");
                // ToList copies the matching keys first, since removing entries while enumerating
                // the same dictionary would throw. This clears any other Eikthyr key the kill
                // wrote.
                foreach (string key in player.m_customData.Keys.Where(k => k.Contains("Eikthyr")).ToList()) player.m_customData.Remove(key);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J63 Eternal Will

        [Fact]
        public void J63_EternalWillMakesTheEternalImmortalForItsWindow()
        {
            Player player = GiveRace("eterno");
            try
            {
                // V starts Eternal Will, and while it lasts a 1000-point hit changes neither
                // health nor death.
                Press(KeyCode.V);
                Assert.True(LNE_EternalImmortalityPassive.IsActive(player));
                float health = player.GetHealth();
                player.Damage(Blunt(1000f));
                Assert.Equal(health, player.GetHealth());
                Assert.False(player.IsDead());

                // Waits half a second past the reported duration, and then a 5-point hit must hurt
                // again.
                Wait(LNE_EternalImmortalityPassive.GetDuration() + 0.5f);
                player.Damage(Blunt(5f));
                Assert.True(player.GetHealth() < health);
            }
            finally
            {
                // Heals first and then waits out the cooldown, so the next test starts at full
                // health with the ability ready.
                player.SetHealth(player.GetMaxHealth());
                Wait(250f);
                RemoveRace();
            }
        }

        [Fact]
        public void J63_EternalWillWaitsForItsCooldownAndBlocksEtherealForm()
        {
            Player player = GiveRace("eterno");
            try
            {
                int since = GameStandIn.Messages.Count;
                Press(KeyCode.V);
                // H during Eternal Will is refused with its own message instead of opening the
                // Ethereal Form.
                Press(KeyCode.H);
                Assert.True(Shown(since, "Eternal Will is active. Your soul cannot leave the body."));
                Wait(10f);
                // After 10 s the window has closed, and a second V is refused with a cooldown of
                // 230 s left.
                Press(KeyCode.V);
                Assert.False(LNE_EternalImmortalityPassive.IsActive(player));
                Assert.True(Shown(since, "Eternal Will cooldown: 230s"));
            }
            finally
            {
                Wait(250f);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J64 / J65 Werewolf

        private static readonly int WerewolfForm = "SE_WerewolfForm".GetStableHashCode();

        /// <summary>
        /// Reads the flag the owner writes to the player's network object, which is what other
        /// peers see.
        /// </summary>
        private static bool IsBeast(Player player) => player.m_nview.GetZDO().GetBool("LNE_IsWerewolf", false);

        [Fact]
        public void J64_TheTransformKeyRevealsTheBeastForSixtySecondsOnEveryPeer()
        {
            // By day, so the moon curse stays out of it.
            SetNight(false);
            Player player = GiveRace("hombrelobo");
            try
            {
                // The key typed into the chat wakes nothing.
                int since = GameStandIn.Messages.Count;
                // While the chat has focus, V and a full second of waiting start neither the
                // transform nor its message.
                Chat.instance.m_focused = true;
                try { Press(KeyCode.V); Wait(1f); }
                finally { Chat.instance.m_focused = false; }
                Assert.False(IsBeast(player));
                Assert.False(Shown(since, "The curse awakens."));

                // The curse message appears at once but the beast flag is still off: the form
                // arrives after a delay, and one second is enough.
                Press(KeyCode.V);
                Assert.False(IsBeast(player));
                Assert.True(Shown(since, "The curse awakens."));
                Wait(1f);
                ZDO zdo = player.m_nview.GetZDO();
                Assert.True(IsBeast(player));
                Assert.True(player.GetSEMan().HaveStatusEffect(WerewolfForm));
                // The end time is 60 s ahead at whole-second precision, and the sequence counter
                // rises with each transform.
                Assert.Equal(60f, zdo.GetFloat("LNE_WerewolfEndTime", 0f) - (float)ZNet.instance.GetTimeSeconds(), 0);
                Assert.True(zdo.GetInt("LNE_WerewolfTransformSeq", 0) > 0);

                // After 61 s the flag and the status effect are both gone.
                Wait(61f);
                Assert.False(IsBeast(player));
                Assert.False(player.GetSEMan().HaveStatusEffect(WerewolfForm));
            }
            finally
            {
                // Three more minutes pass before the day lock is released, so no timer of the form
                // runs on into the next test.
                Wait(180f);
                EnvMan.instance.m_debugTimeOfDay = false;
                RemoveRace();
            }
        }

        [Fact]
        public void J64_ARemoteBeastSeenDyingKeepsTheFormItsOwnerWrote()
        {
            Player bob = GameStandIn.AddRemotePlayer("Bob", 4248L);
            try
            {
                // Bob's network object gets the beast flag as if his owner had written it, and his
                // health is set to zero.
                bob.m_nview.GetZDO().Set("LNE_IsWerewolf", true);
                bob.SetHealth(0f);
                EngineLoop.Frame();
                // One frame later the local side still reads the flag, so a remote death does not
                // clear it here.
                Assert.True(IsBeast(bob));
            }
            finally { GameStandIn.RemoveRemotePlayer(bob); }
        }

        [Fact]
        public void J65_EachForsakenAddsFiftyTwoAndAHalfSecondsToTheVoluntaryForm()
        {
            SetNight(false);
            Player player = GiveRace("hombrelobo");
            try
            {
                // One Forsaken mark, with V pressed by day: the form then lasts 60 + 52.5 = 112.5
                // s at whole-second precision.
                player.m_customData["LNE_Werewolf_Eikthyr"] = "1";
                Press(KeyCode.V);
                Wait(1f);
                float left = player.m_nview.GetZDO().GetFloat("LNE_WerewolfEndTime", 0f) - (float)ZNet.instance.GetTimeSeconds();
                Assert.Equal(60f + 52.5f, left, 0);
                // A second V ends the voluntary form early.
                Press(KeyCode.V);
                Assert.False(IsBeast(player));
            }
            finally
            {
                player.m_customData.Remove("LNE_Werewolf_Eikthyr");
                Wait(180f);
                EnvMan.instance.m_debugTimeOfDay = false;
                RemoveRace();
            }
        }

        /// <summary>Sets the night, the cycle and a short day for the curse tests, and puts them back.</summary>
        private sealed class MoonNight : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the config cycle and the day
            /// length are saved before they are overwritten.
            /// </summary>
            private readonly int _cycle = LNE_RaceServerConfig.WerewolfMoonCycleNights.Value;
            private readonly long _dayLength = EnvMan.instance.m_dayLengthSec;

            public MoonNight(int cycle, long dayLength = 1800L)
            {
                // A cycle of 1 forces the beast on every night. The day length is 1800 s unless a
                // test passes a shorter one.
                LNE_RaceServerConfig.WerewolfMoonCycleNights.Value = cycle;
                EnvMan.instance.m_dayLengthSec = dayLength;
            }

            // Morning first, so a beast the test left out goes back before the world's own clock returns.
            public void Dispose()
            {
                SetNight(false);
                // An empty name clears any forced weather, such as the rain one test sets.
                EnvMan.instance.SetForceEnvironment("");
                // The two seconds of morning let a forced beast change back while the debug time
                // still holds the day.
                Wait(2f);
                EnvMan.instance.m_debugTimeOfDay = false;
                LNE_RaceServerConfig.WerewolfMoonCycleNights.Value = _cycle;
                EnvMan.instance.m_dayLengthSec = _dayLength;
            }
        }

        private static void SetNight(bool night)
        {
            // Takes over the time of day: 0.9 is used for night and 0.5 for day.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = night ? 0.9f : 0.5f;
        }

        [Fact]
        public void J65_TheFullMoonForcesTheBeastStripsItsGearAndSharpensItsClawsUntilMorning()
        {
            Player player = GiveRace("hombrelobo");
            // A test sword is equipped so the check can show the forced beast taking it off.
            var sword = new ItemDrop.ItemData();
            sword.m_shared.m_name = "$item_sword_test";
            sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            player.GetInventory().AddItem(sword);
            player.EquipItem(sword);
            Character prey = HumanDwarfGoblinUndeadTests.SpawnCreature("Boar", player.transform.position + new Vector3(0f, 0f, 2f), 500f);
            try
            {
                using (new MoonNight(1))
                {
                    SetNight(true);
                    Wait(3f);
                    Assert.True(LNE_WerewolfTransformSystem.IsMoonForced(player));
                    Assert.True(IsBeast(player));
                    // Once the moon forces the beast, the sword comes off and cannot be equipped
                    // again.
                    Assert.False(player.IsItemEquiped(sword));
                    Assert.False(player.EquipItem(sword));

                    // A 20-point unarmed blunt claw dealt by the beast has its blunt cleared and
                    // comes back as at least 20 times the moon's multiplier in slash.
                    HitData claw = Blunt(20f);
                    claw.m_skill = Skills.SkillType.Unarmed;
                    claw.SetAttacker(player);
                    prey.Damage(claw);
                    Assert.Equal(0f, claw.m_damage.m_blunt);
                    // The race's own damage bonuses come on top of the moon's claw multiplier.
                    Assert.True(claw.m_damage.m_slash >= 20f * LNE_RaceServerConfig.WerewolfMoonUnarmedDamageMultiplier.Value);

                    int since = GameStandIn.Messages.Count;
                    // V cannot end a form the moon forced.
                    Press(KeyCode.V);
                    Assert.True(Shown(since, "The moon controls your form. You cannot return to human yet."));

                    // Morning ends the forced form within two seconds.
                    SetNight(false);
                    Wait(2f);
                    Assert.False(LNE_WerewolfTransformSystem.IsMoonForced(player));
                    Assert.False(IsBeast(player));
                }
            }
            finally
            {
                player.UnequipItem(sword);
                player.GetInventory().RemoveItem(sword);
                UnityEngine.Object.Destroy(prey.gameObject);
                RemoveRace();
            }
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(1, true)]
        [InlineData(3, true)]
        public void J65_TheCurseFallsEveryCycleNightsAndOnlyAMoonEveryNightIsKeptAwayByRain(int cycle, bool rain)
        {
            Player player = GiveRace("hombrelobo");
            // A wet "Rain" environment is added so it can be forced by name.
            var wet = new EnvSetup { m_name = "Rain", m_isWet = true };
            EnvMan.instance.m_environments.Add(wet);
            try
            {
                // A 40 s day makes three full days pass in the loop's 120 seconds.
                using (new MoonNight(cycle, 40L))
                {
                    if (rain) EnvMan.instance.SetForceEnvironment("Rain");
                    var nights = new System.Collections.Generic.List<bool>();
                    int nightSeconds = 0;
                    for (int second = 0; second < 40 * 3; second++)
                    {
                        Wait(1f);
                        // Counts the seconds of the current night and restarts at zero each day.
                        nightSeconds = EnvMan.IsNight() ? nightSeconds + 1 : 0;
                        // Four seconds into each night, whether the beast is forced is recorded
                        // once per night.
                        if (nightSeconds == 4) nights.Add(LNE_WerewolfTransformSystem.IsMoonForced(player));
                        // Past midnight (the 40 s day's night lasts 20 s) the night keeps its moon.
                        else if (nightSeconds == 14 && nights.Count > 0) Assert.Equal(nights[nights.Count - 1], LNE_WerewolfTransformSystem.IsMoonForced(player));
                    }
                    // Three or four nights fit in the run, depending on where the clock starts.
                    Assert.InRange(nights.Count, 3, 4);
                    // With a cycle of 1 every night forces the beast unless rain falls. With a
                    // cycle of 3 exactly one of the first three nights does, with or without rain.
                    if (cycle == 1) Assert.All(nights, forced => Assert.Equal(!rain, forced));
                    else Assert.Single(nights.Take(3), forced => forced);
                }
            }
            finally
            {
                // The environment is taken out before the wait, so it cannot be chosen again.
                EnvMan.instance.m_environments.Remove(wet);
                Wait(2f);
                RemoveRace();
            }
        }

        [Fact]
        public void J65_TheForcedBeastFeastsOnRawMeatAndRefusesCookedFood()
        {
            Player player = GiveRace("hombrelobo");
            GameObject meat = ObjectDB.instance.GetItemPrefab("RawMeat");
            GameObject cooked = ObjectDB.instance.GetItemPrefab("CookedDeerMeat");
            try
            {
                using (new MoonNight(1))
                {
                    SetNight(true);
                    Wait(3f);
                    player.GetInventory().AddItem(meat, 2);
                    player.GetInventory().AddItem(cooked, 1);
                    // Clears foods and sets health to 10 and stamina to 0, so the raw meat's heal
                    // and stamina can be measured from a known floor.
                    player.m_foods.Clear();
                    player.SetHealth(10f);
                    player.m_stamina = 0f;
                    ItemDrop.ItemData raw = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab == meat);
                    Assert.True(player.ConsumeItem(player.GetInventory(), raw));
                    // One of the two raw pieces was eaten.
                    Assert.Equal(1, player.GetInventory().CountItems(raw.m_shared.m_name));
                    // The 0.01 allowance absorbs float rounding in the heal and stamina checks.
                    Assert.True(player.GetHealth() >= 10f + LNE_RaceServerConfig.WerewolfRawMeatHeal.Value - 0.01f);
                    Assert.True(player.m_stamina >= LNE_RaceServerConfig.WerewolfRawMeatStamina.Value - 0.01f);
                    Assert.True(player.GetSEMan().HaveStatusEffect("SE_LNE_WerewolfFeralFeast".GetStableHashCode()));
                    // The raw cut feeds like its cooked dish, which takes the same food slot: a second one is refused.
                    Assert.Equal("CookedMeat", Assert.Single(player.m_foods).m_name);
                    Assert.False(player.ConsumeItem(player.GetInventory(), raw));

                    ItemDrop.ItemData cookedFood = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab == cooked);
                    // The forced beast refuses the cooked dish, which stays in the inventory.
                    Assert.False(player.ConsumeItem(player.GetInventory(), cookedFood));
                    Assert.Equal(1, player.GetInventory().CountItems(cookedFood.m_shared.m_name));
                    SetNight(false);
                    Wait(2f);
                }
            }
            finally
            {
                // ToList copies the matches before removal, so the inventory is not changed while
                // it is being enumerated.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab == meat || i.m_dropPrefab == cooked).ToList())
                    player.GetInventory().RemoveItem(item);
                player.GetSEMan().RemoveStatusEffect("SE_LNE_WerewolfFeralFeast".GetStableHashCode(), true);
                player.m_foods.Clear();
                player.SetHealth(player.GetMaxHealth());
                RemoveRace();
            }
        }

        [Fact]
        public void J65_OnTheFullMoonTheBeastBitesLeapsAndCannotSleep()
        {
            Player player = GiveRace("hombrelobo");
            // The prey stands 2 m in front of the player, where the bite and the leap can reach
            // it.
            Character prey = HumanDwarfGoblinUndeadTests.SpawnCreature("Boar", player.transform.position + player.transform.forward * 2f, 500f);
            GameObject bed = new GameObject("bed");
            bed.AddComponent<Bed>();
            try
            {
                using (new MoonNight(1))
                {
                    SetNight(true);
                    Wait(3f);
                    player.m_stamina = 100f;
                    // After a frame, the stamina is read again so regeneration is already counted
                    // in the baseline.
                    EngineLoop.Frame();
                    float stamina = player.m_stamina;

                    // Mouse button 1 bites: the prey loses health and stamina falls by the bite's
                    // cost, with one point allowed for regeneration.
                    Input.SetMouseButton(1, true);
                    EngineLoop.Frame();
                    Input.SetMouseButton(1, false);
                    float afterBite = prey.GetHealth();
                    Assert.True(afterBite < 500f);
                    Assert.True(player.m_stamina <= stamina - LNE_RaceServerConfig.WerewolfMoonBiteStaminaCost.Value + 1f);

                    // A second bite right after the first does no damage.
                    Input.SetMouseButton(1, true);
                    EngineLoop.Frame();
                    Input.SetMouseButton(1, false);
                    Assert.Equal(afterBite, prey.GetHealth());

                    player.m_stamina = 100f;
                    // With stamina refilled, mouse button 2 leaps and hurts the prey further.
                    Input.SetMouseButton(2, true);
                    EngineLoop.Frame();
                    Input.SetMouseButton(2, false);
                    Assert.True(prey.GetHealth() < afterBite);

                    Wait(1f);
                    int since = GameStandIn.Messages.Count;
                    // Using a bed at night under the forced moon is refused with its message.
                    Assert.False(player.Interact(bed, false, false));
                    Assert.True(Shown(since, "The full moon will not let you sleep."));
                    SetNight(false);
                    Wait(2f);
                }
            }
            finally
            {
                // Clears the in-bed flag in case the refused interaction set it.
                player.m_inBed = false;
                UnityEngine.Object.Destroy(bed);
                if (prey != null) UnityEngine.Object.Destroy(prey.gameObject);
                RemoveRace();
            }
        }

        [Fact]
        public void J65_BloodScentLeadsToWoundedMeatPreyAndAPredatorKillDropsAnExtraHide()
        {
            Player player = GiveRace("hombrelobo");
            GameObject meat = ObjectDB.instance.GetItemPrefab("RawMeat");
            GameObject hide = ObjectDB.instance.GetItemPrefab("DeerHide");
            Character deer = HumanDwarfGoblinUndeadTests.SpawnCreature("Deer", player.transform.position + new Vector3(30f, 0f, 0f), 100f);
            CharacterDrop drops = deer.gameObject.AddComponent<CharacterDrop>();
            // Both drops have zero chance, so any hide after the kill comes from the beast's
            // extra-hide roll.
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_chance = 0f });
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = hide, m_chance = 0f });
            float chance = LNE_RaceServerConfig.WerewolfPredatorExtraHideChance.Value;
            try
            {
                using (new MoonNight(1))
                {
                    SetNight(true);
                    Wait(3f);
                    // The blood trail may not exist yet, so a missing trail counts as inactive.
                    Assert.False(BloodTrail()?.activeSelf ?? false);

                    // A deer at 20 health and 30 m away counts as wounded prey, and one second
                    // later the trail shows.
                    deer.SetHealth(20f);
                    Wait(1f);
                    GameObject trail = BloodTrail();
                    Assert.True(trail.activeSelf);

                    // A chance of 1 makes the extra hide certain for this kill.
                    LNE_RaceServerConfig.WerewolfPredatorExtraHideChance.Value = 1f;
                    HitData kill = Blunt(1000f);
                    kill.SetAttacker(player);
                    deer.Damage(kill);
                    // Only hides at the scene root count, which leaves prefab templates aside.
                    Assert.Contains(Resources.FindObjectsOfTypeAll<ItemDrop>(), drop => drop.gameObject.name.StartsWith("DeerHide") && drop.transform.parent == null);
                    Wait(1f);
                    // Once the prey is dead, the trail is switched off within a second.
                    Assert.False(trail.activeSelf);
                    SetNight(false);
                    Wait(2f);
                }
            }
            finally
            {
                LNE_RaceServerConfig.WerewolfPredatorExtraHideChance.Value = chance;
                foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.name.StartsWith("DeerHide") && d.transform.parent == null))
                    UnityEngine.Object.Destroy(drop.gameObject);
                if (deer != null) UnityEngine.Object.Destroy(deer.gameObject);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J66 Ulfbjorn

        [Fact]
        public void J66_BjornComesOnVForTwoMinutesAndUlvMustWaitForTheMortalForm()
        {
            Player player = GiveRace("ulfbjorn");
            // The greydwarf stands 1.2 m ahead, inside the claws' reach.
            Character greydwarf = HumanDwarfGoblinUndeadTests.SpawnCreature("Greydwarf", player.transform.position + player.transform.forward * 1.2f, 300f);
            // A rock on a world layer beside it: the claws' line of sight ends in its own collider.
            var rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
            rock.transform.position = player.transform.position + player.transform.forward * 1.5f + player.transform.right;
            // The rock needs a network object, because its damage is read from the "health" field
            // there.
            rock.AddComponent<ZNetView>();
            rock.AddComponent<SphereCollider>().radius = 0.5f;
            rock.AddComponent<Destructible>().m_health = 100f;
            // A bow is no damage source: the claws fall back to the bare hands.
            ItemDrop.ItemData bow = TrollOrcElfDrowTests.GiveWeapon(player, "$item_bow", Skills.SkillType.Bows, ItemDrop.ItemData.ItemType.Bow, 20f);
            try
            {
                Press(KeyCode.V);
                Wait(3f);
                ZDO zdo = player.m_nview.GetZDO();
                Assert.True(LNE_UlfbjornTransformSystem.IsFormActive(player));
                // The bear wears the plug-in's own embedded texture.
                var block = new MaterialPropertyBlock();
                player.transform.Find("LNE_UlfbjornFormVisual").GetComponent<Renderer>().GetPropertyBlock(block);
                Assert.Equal("LNE_Ulfbjorn_Bjornconvert", block.GetTexture("_MainTex").name);
                Assert.Equal("Bjorn", zdo.GetString("LNE_UlfbjornForm", ""));
                // After three seconds of a two-minute form, between 110 and 120 s remain.
                Assert.InRange(zdo.GetFloat("LNE_UlfbjornFormEnd", 0f) - (float)ZNet.instance.GetTimeSeconds(), 110f, 120f);
                // A left click is the bear's light attack on what stands in reach.
                Input.SetMouseButton(0, true);
                EngineLoop.Frame();
                Input.SetMouseButton(0, false);
                Wait(1f);
                Assert.True(greydwarf.GetHealth() < 300f);
                // One light attack hurts both the creature and the rock.
                Assert.True(rock.GetComponent<ZNetView>().GetZDO().GetFloat("health", 100f) < 100f);

                int since = GameStandIn.Messages.Count;
                // H is refused while the bear form is up, and V then ends the form and clears its
                // name.
                Press(KeyCode.H);
                Assert.True(Shown(since, "You must return to your mortal form first."));
                Press(KeyCode.V);
                Assert.False(LNE_UlfbjornTransformSystem.IsFormActive(player));
                Assert.Equal("", zdo.GetString("LNE_UlfbjornForm", ""));
            }
            finally
            {
                UnityEngine.Object.Destroy(greydwarf.gameObject);
                UnityEngine.Object.Destroy(rock);
                TrollOrcElfDrowTests.DropWeapon(player, bow);
                // 800 frames let every Ulfbjorn timer end before the race is removed.
                Wait(200f);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J67 Jotun

        [Fact]
        public void J67_TheBoulderIsRaisedHeldAndThrownForStoneAndStaminaAndCrushesWhatItHits()
        {
            Player player = GiveRace("jotun");
            // A troll stands some five metres tall, in the crosshair of the camera behind the Jotun.
            Character target = HumanDwarfGoblinUndeadTests.SpawnCreature("Troll", player.transform.position + player.transform.forward * 8f, 2000f);
            CapsuleCollider body = target.GetComponent<CapsuleCollider>();
            // The troll's collider is made 5 m tall and centred at 2.5 m so the aim from the
            // camera meets it.
            body.height = 5f;
            body.center = new Vector3(0f, 2.5f, 0f);
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
            try
            {
                player.m_stamina = 100f;
                EngineLoop.Frame();
                float stamina = player.m_stamina;

                Press(KeyCode.V);
                Wait(2f);
                // Raising the boulder takes no stone yet and blocks normal attacks.
                Assert.Equal(10, player.GetInventory().CountItems("$item_stone"));
                Assert.False(player.StartAttack(null, false));
                Wait(4f);
                // The throw uses 3 of the 10 stones, costs stamina and hurts the troll.
                Assert.Equal(7, player.GetInventory().CountItems("$item_stone"));
                Assert.True(player.m_stamina < stamina);
                Assert.True(target.GetHealth() < 2000f);
            }
            finally
            {
                // Removes up to 100 stones, which covers whatever the test left behind.
                player.GetInventory().RemoveItem("$item_stone", 100);
                if (target != null) UnityEngine.Object.Destroy(target.gameObject);
                // Forty seconds let the boulder's cooldown pass.
                Wait(40f);
                RemoveRace();
            }
        }

        [Fact]
        public void J67_CancellingCostsNothingAndTheDeepNorthRaisesAMonolithThatNeedsMoreStone()
        {
            Player player = GiveRace("jotun");
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 5);
            string[] keys = { "LNE_Jotun_Eikthyr", "LNE_Jotun_Elder", "LNE_Jotun_Bonemass", "LNE_Jotun_Moder", "LNE_Jotun_Yagluth", "LNE_Jotun_Queen", "LNE_Jotun_Fader", "LNE_Jotun_DeepNorth" };
            try
            {
                int since = GameStandIn.Messages.Count;
                Press(KeyCode.V);
                Wait(2f);
                // Pressing V while holding cancels, and all 5 stones remain.
                Press(KeyCode.V);
                Wait(1f);
                Assert.Equal(5, player.GetInventory().CountItems("$item_stone"));

                foreach (string key in keys) player.m_customData[key] = "1";
                Press(KeyCode.V);
                // With full mastery the monolith needs 10 stones, so 5 are refused with the amount
                // named.
                Assert.True(Shown(since, "You need 10 Stone to form the boulder."));
                // Five more make 10, and the monolith forms.
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 5);
                Press(KeyCode.V);
                Assert.True(Shown(since, "JOTUN MONOLITH! Aim and click to throw."));
                Wait(2f);
                // This cancel, like the first, frees the ability for cleanup.
                Press(KeyCode.V);
                Wait(1f);
            }
            finally
            {
                foreach (string key in keys) player.m_customData.Remove(key);
                player.GetInventory().RemoveItem("$item_stone", 100);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J68 / J69 Tauren

        private sealed class TaurenSettings : IDisposable
        {
            /// <summary>
            /// The five values are saved by field initializers before the constructor runs. Dispose
            /// restores all five, including the boss and player switches that a test changes inside
            /// the using.
            /// </summary>
            private readonly float _chance = LNE_RaceServerConfig.TaurenStunChanceByTier[0].Value;
            private readonly float _pvpCap = LNE_RaceServerConfig.TaurenPvpStunChanceCap.Value;
            private readonly bool _bosses = LNE_RaceServerConfig.TaurenStunAffectsBosses.Value;
            private readonly bool _players = LNE_RaceServerConfig.TaurenStunAffectsPlayers.Value;
            private readonly float _vsPlayers = LNE_RaceServerConfig.TaurenStompPlayerDamageMultiplier.Value;

            // PvP stomps are scaled down so a fresh player survives them.
            public TaurenSettings(float chance)
            {
                // Sets the stun chance for the first tier and the PvP cap to the same value. With
                // 1 each stun is certain.
                LNE_RaceServerConfig.TaurenStompPlayerDamageMultiplier.Value = 0.1f;
                LNE_RaceServerConfig.TaurenStunChanceByTier[0].Value = chance;
                LNE_RaceServerConfig.TaurenPvpStunChanceCap.Value = chance;
            }

            public void Dispose()
            {
                LNE_RaceServerConfig.TaurenStunChanceByTier[0].Value = _chance;
                LNE_RaceServerConfig.TaurenPvpStunChanceCap.Value = _pvpCap;
                LNE_RaceServerConfig.TaurenStunAffectsBosses.Value = _bosses;
                LNE_RaceServerConfig.TaurenStunAffectsPlayers.Value = _players;
                LNE_RaceServerConfig.TaurenStompPlayerDamageMultiplier.Value = _vsPlayers;
            }
        }

        /// <summary>
        /// Fills stamina, presses V and waits the 1.5 s (6 frames) wind-up.
        /// </summary>
        private static void Stomp(Player player)
        {
            player.m_stamina = 100f;
            Press(KeyCode.V);
            Wait(1.5f);
        }

        [Fact]
        public void J68_TheStompCostsStaminaAndHitsEveryFoeAroundAfterItsWindUp()
        {
            Player player = GiveRace("tauren");
            Character near = HumanDwarfGoblinUndeadTests.SpawnCreature("Greydwarf", player.transform.position + new Vector3(2f, 0f, 0f), 500f);
            Character far = HumanDwarfGoblinUndeadTests.SpawnCreature("Greydwarf", player.transform.position + new Vector3(12f, 0f, 0f), 500f);
            try
            {
                player.m_stamina = 100f;
                Press(KeyCode.V);
                // The cost is taken at the press, before any damage lands.
                Assert.Equal(100f - LNE_RaceServerConfig.TaurenStompStaminaCostByTier[0].Value, player.m_stamina, 0);
                Assert.Equal(500f, near.GetHealth());
                Wait(1.5f);
                Assert.True(near.GetHealth() < 500f);
                // A foe at 2 m is hit after the wind-up, while one at 12 m is not.
                Assert.Equal(500f, far.GetHealth());

                int since = GameStandIn.Messages.Count;
                Press(KeyCode.V);
                // A second stomp at once reports when it will be ready.
                Assert.True(Shown(since, "Stomp ready in"));
            }
            finally
            {
                UnityEngine.Object.Destroy(near.gameObject);
                UnityEngine.Object.Destroy(far.gameObject);
                // Thirty-one seconds let the stomp cooldown pass before the next test.
                Wait(31f);
                RemoveRace();
            }
        }

        [Fact]
        public void J69_AStompStunsFoesAndThroughTheRpcAPvpPlayerWhoCannotAttackUntilItWearsOff()
        {
            Player player = GiveRace("tauren");
            Character foe = HumanDwarfGoblinUndeadTests.SpawnCreature("Greydwarf", player.transform.position + new Vector3(2f, 0f, 0f), 500f);
            Player bob = GameStandIn.AddRemotePlayer("Bob", 4242);
            bob.transform.position = player.transform.position + new Vector3(-2f, 0f, 0f);
            try
            {
                using (new TaurenSettings(1f))
                {
                    // Both players need PvP on for the stomp to reach Bob.
                    player.m_pvp = true;
                    bob.m_pvp = true;
                    Stomp(player);
                    // The foe is stunned, carries the stun effect and cannot start an attack.
                    Assert.True(LNE_TaurenStunStatusEffect.IsStunned(foe));
                    Assert.NotNull(foe.GetComponent<LNE_TaurenStunWorldVfx>());
                    Assert.False(((Humanoid)foe).StartAttack(null, false));
                    // Bob is hurt by the stomp and stunned through the RPC.
                    Assert.True(LNE_TaurenStunStatusEffect.IsStunned(bob));
                    Assert.True(bob.GetHealth() < bob.GetMaxHealth());

                    // Three seconds later both have recovered.
                    Wait(3f);
                    Assert.False(LNE_TaurenStunStatusEffect.IsStunned(foe));
                    Assert.False(LNE_TaurenStunStatusEffect.IsStunned(bob));
                }
            }
            finally
            {
                player.m_pvp = false;
                UnityEngine.Object.Destroy(foe.gameObject);
                // The peer is removed before the player object is destroyed.
                ZNet.instance.RemovePeer(ZNet.instance.GetPeer(4242));
                UnityEngine.Object.Destroy(bob.gameObject);
                Wait(31f);
                RemoveRace();
            }
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void J69_BossesAndPlayersStayStandingWhenTheirSwitchIsOff(bool boss, bool pvp)
        {
            Player player = GiveRace("tauren");
            Player bob = null;
            Character target;
            if (pvp)
            {
                bob = GameStandIn.AddRemotePlayer("Bob", 4243);
                bob.transform.position = player.transform.position + new Vector3(2f, 0f, 0f);
                // Bob, 2 m away with PvP on, is the target in the player case.
                player.m_pvp = bob.m_pvp = true;
                target = bob;
            }
            else
            {
                // In the other case Eikthyr is spawned as a boss with 5000 health.
                target = HumanDwarfGoblinUndeadTests.SpawnCreature("Eikthyr", player.transform.position + new Vector3(2f, 0f, 0f), 5000f, boss);
            }
            try
            {
                using (new TaurenSettings(1f))
                {
                    // Both switches are off, so the target is hurt but never stunned.
                    LNE_RaceServerConfig.TaurenStunAffectsBosses.Value = false;
                    LNE_RaceServerConfig.TaurenStunAffectsPlayers.Value = false;
                    Stomp(player);
                    Assert.True(target.GetHealth() < target.GetMaxHealth());
                    Assert.False(LNE_TaurenStunStatusEffect.IsStunned(target));
                }
            }
            finally
            {
                player.m_pvp = false;
                if (bob != null) ZNet.instance.RemovePeer(ZNet.instance.GetPeer(4243));
                UnityEngine.Object.Destroy(target.gameObject);
                Wait(31f);
                RemoveRace();
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so a trail that is switched off is
        /// still found. When none exists, the result is null.
        /// </summary>
        private static GameObject BloodTrail() =>
            Resources.FindObjectsOfTypeAll<LineRenderer>().Select(line => line.gameObject).FirstOrDefault(go => go.name == "LNE_WerewolfBloodScent");
    }
}
