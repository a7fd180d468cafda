/*
 * Runs the Niflborn, Tiefling, Draenei, Myrmidon, Naga, Muspelheim and hidden lineages' abilities
 * end to end on the started plug-in: a test grants a race by console command, drives keys, time of
 * day, water level and engine frames, sends RPCs as remote players, and reads results through the
 * systems' getters, private fields by reflection and the message log. Each finally block undoes
 * what the test set, often runs extra seconds of frames, and removes the race, so the next test
 * starts from a plain player. GiveRace, RemoveRace, Wait, Shown and Blunt are internal, reachable
 * from other test classes.
 */
using System;
using System.Linq;
using ObleTo;
using ObleTo.Systems;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // Tiefling, Draenei, Myrmidon, Naga, Muspelheim, Niflborn and the hidden lineages (J78–J86) as the started plug-in runs them.
    [Collection("plugin")]
    public sealed class TieflingDraeneiMyrmidonNiflbornTests
    {
        /// <summary>
        /// Reads the Niflborn system's private static _channeling flag by reflection; it is true
        /// while Breath of Winter is channelled and false once the core thaws.
        /// </summary>
        private static bool Channeling => (bool)HarmonyLib.AccessTools.Field(typeof(LNE_NiflbornPermafrostSystem), "_channeling").GetValue(null);

        private readonly PluginFixture _fixture;

        public TieflingDraeneiMyrmidonNiflbornTests(PluginFixture fixture) => _fixture = fixture;

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Runs 0.25 s frames, rounding up: 1 s is 4 frames, 1.5 s is 6 and 17 s is 68, so a wait
        /// never falls short of the time asked.
        /// </summary>
        internal static void Wait(float seconds) => EngineLoop.Run(Mathf.CeilToInt(seconds / 0.25f), 0.25f);

        internal static Player GiveRace(string command)
        {
            // Cheats are switched on for the race command and off again in RemoveRace; the 30
            // frames let the race's setup run before the test reads the player.
            Terminal.m_cheat = true;
            GameStandIn.RunConsole(command + " me");
            EngineLoop.Run(30);
            return Local;
        }

        internal static void RemoveRace()
        {
            // Releases the ability keys first, so a test that failed while holding V, H or E does
            // not leave one pressed; health is refilled last so the next test starts whole.
            foreach (KeyCode key in new[] { KeyCode.V, KeyCode.H, KeyCode.E }) Input.SetKey(key, false);
            GameStandIn.RunConsole("quitarraza me");
            EngineLoop.Run(2);
            Terminal.m_cheat = false;
            Local.SetHealth(Local.GetMaxHealth());
        }

        /// <summary>
        /// Only messages logged after index since count, so text from an earlier test or step
        /// cannot satisfy the check.
        /// </summary>
        internal static bool Shown(int since, string text) => GameStandIn.Messages.Skip(since).Any(m => m.Contains(text));

        /// <summary>
        /// A hit with only blunt damage and no attacker set.
        /// </summary>
        internal static HitData Blunt(float amount)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = amount;
            return hit;
        }

        /// <summary>Daylight, dry, Meadows: no frost forms, so the reserve only moves by the abilities.</summary>
        private static void Daylight(bool on)
        {
            // Pins the clock at 0.5, daytime; passing false drops the override but leaves the
            // stored time at 0.5.
            EnvMan.instance.m_debugTimeOfDay = on;
            EnvMan.instance.m_debugTime = 0.5f;
        }

        private static void Fill()
        {
            // Tops Frost up to 100: one Heart at 50 Frost leaves 50, and a second of Breath leaves
            // 88.
            GameStandIn.RunConsole("lnefill niflborn");
            EngineLoop.Frame();
        }

        /// <summary>
        /// Custom-data flags marking Eikthyr and The Elder as defeated; Breath of Winter is refused
        /// until The Elder's flag is set.
        /// </summary>
        private static readonly string[] ElderKeys = { "LNE_Niflborn_Eikthyr", "LNE_Niflborn_Elder" };

        // ---------------------------------------------------------------- J84 Permafrost

        [Fact]
        public void J84_HeartOfNiflheimSpendsFrostFreezesMonstersAroundAndRaisesIceArmor()
        {
            Player player = GiveRace("niflborn");
            Daylight(true);
            // The monster at 2 m sits inside the burst; the one at 9 m shows the burst stops short
            // of it.
            Humanoid monster = TrollOrcElfDrowTests.SpawnMonster("Greydwarf", new Vector3(0f, 0f, 2f));
            Humanoid far = TrollOrcElfDrowTests.SpawnMonster("Greydwarf", new Vector3(0f, 0f, 9f));
            try
            {
                Fill();
                // Read before the press, so the burst's base damage is known for the range check
                // below.
                float damage = LNE_NiflbornPermafrostSystem.GetHeartDamage(player, 0);
                TrollOrcElfDrowTests.Press(KeyCode.V);
                // 100 Frost from the fill less the Heart's cost of 50.
                Assert.Equal(50f, LNE_NiflbornPermafrostSystem.GetFrostForCompendium(player), 1);
                // The frost burst, raised further by the lineage's own damage bonus.
                Assert.InRange(500f - monster.GetHealth(), damage, damage * 1.2f);
                Assert.Equal(500f, far.GetHealth());
                Assert.True(LNE_NiflbornPermafrostSystem.HasIceArmor(player));
                // The armor starts with a reserve of 120.
                Assert.Equal(120f, LNE_NiflbornPermafrostSystem.GetIceArmorReserve(player), 1);
                Assert.NotNull(player.GetComponentInChildren<LNE_NiflbornOrbitVisual>());

                // A 100-damage hit is taken whole by the armor and drains 88 of its reserve.
                float health = player.GetHealth();
                player.Damage(Blunt(100f));
                Assert.Equal(health, player.GetHealth());
                // 120 − 88 = 32 left for the next hit.
                Assert.Equal(32f, LNE_NiflbornPermafrostSystem.GetIceArmorReserve(player), 1);
                // The next one is more than the reserve can pay: the rest passes and the armor shatters.
                int since = GameStandIn.Messages.Count;
                player.Damage(Blunt(50f));
                Assert.True(player.GetHealth() < health);
                // The part beyond the reserve gets through, but must not kill.
                Assert.False(player.IsDead());
                Assert.False(LNE_NiflbornPermafrostSystem.HasIceArmor(player));
                Assert.True(Shown(since, "Ice Armor has shattered."));
            }
            finally
            {
                UnityEngine.Object.Destroy(monster.gameObject);
                UnityEngine.Object.Destroy(far.gameObject);
                Daylight(false);
                // 17 s outlast the 16 s Heart cooldown, so the next Niflborn test can cast again.
                Wait(17f);
                RemoveRace();
            }
        }

        [Fact]
        public void J84_BreathOfWinterChannelsAFrostConeUntilTheCoreThaws()
        {
            Player player = GiveRace("niflborn");
            Daylight(true);
            // Both flags are set so Breath of Winter is unlocked.
            foreach (string key in ElderKeys) player.m_customData[key] = "1";
            // One monster 4 m in front and one 4 m behind, so the cone is shown to reach only
            // ahead.
            Humanoid ahead = TrollOrcElfDrowTests.SpawnMonster("Greydwarf", player.transform.forward * 4f);
            Humanoid behind = TrollOrcElfDrowTests.SpawnMonster("Greydwarf", -player.transform.forward * 4f);
            try
            {
                float start = player.GetHealth();
                player.Damage(Blunt(11.5f));
                // Loss from an 11.5 blunt hit before any thaw: a 10 hit during Thaw, raised 15%,
                // is 10 × 1.15 = 11.5 and must cost the same.
                float unthawedLoss = start - player.GetHealth();
                player.SetHealth(player.GetMaxHealth());
                Fill();
                Input.SetKey(KeyCode.H, true);
                Wait(1f);
                Assert.True(Channeling);
                // A second of channelling leaves 88 of the 100 filled.
                Assert.Equal(88f, LNE_NiflbornPermafrostSystem.GetFrostForCompendium(player), 0);
                Assert.True(ahead.GetHealth() < 500f);
                Assert.Equal(500f, behind.GetHealth());
                Assert.NotNull(player.GetComponentInChildren<LNE_VfxFrostTrail>());

                int since = GameStandIn.Messages.Count;
                // Eight more seconds drain the rest: the channel ends with H still held and the
                // Thaw begins.
                Wait(8f);
                Assert.False(Channeling);
                Assert.Equal(0f, LNE_NiflbornPermafrostSystem.GetFrostForCompendium(player));
                Assert.True(LNE_NiflbornPermafrostSystem.IsThawed(player));
                Assert.True(Shown(since, "Thaw: your core is depleted for 10 s."));
                // The trail goes only after H is released and a frame runs.
                Input.SetKey(KeyCode.H, false);
                EngineLoop.Frame();
                Assert.Null(player.GetComponentInChildren<LNE_VfxFrostTrail>());

                // Thaw: hits land 15% harder.
                float health = player.GetHealth();
                player.Damage(Blunt(10f));
                Assert.Equal(unthawedLoss, health - player.GetHealth(), 1);
            }
            finally
            {
                Input.SetKey(KeyCode.H, false);
                foreach (string key in ElderKeys) player.m_customData.Remove(key);
                UnityEngine.Object.Destroy(ahead.gameObject);
                UnityEngine.Object.Destroy(behind.gameObject);
                Daylight(false);
                // 11 s outlast the 10 s Thaw announced above.
                Wait(11f);
                RemoveRace();
            }
        }

        /// <summary>Night adds its rate to the strongest of Mountains and Wet; Thaw stops it all.</summary>
        [Theory]
        [InlineData(false, false, false, 0f)]
        [InlineData(true, true, false, 1.5f)]
        [InlineData(true, true, true, 2.4f)]
        public void J84_FrostFormsFromNightAndTheStrongestColdSource(bool night, bool wet, bool mountain, float perSecond)
        {
            // Each row gives a rate checked over 10 s: day in dry Meadows forms nothing, night
            // while wet gives 1.5/s (+15) and night while wet in Mountains 2.4/s (+24).
            Player player = GiveRace("niflborn");
            EnvMan.instance.m_debugTimeOfDay = true;
            // Debug time 0 is night and 0.5 is day.
            EnvMan.instance.m_debugTime = night ? 0f : 0.5f;
            if (wet) player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            if (mountain) player.m_currentBiome = Heightmap.Biome.Mountain;
            try
            {
                float before = LNE_NiflbornPermafrostSystem.GetFrostForCompendium(player);
                Wait(10f);
                Assert.Equal(before + perSecond * 10f, LNE_NiflbornPermafrostSystem.GetFrostForCompendium(player), 1);
            }
            finally
            {
                // Puts back a dry Meadows player so later tests see no frost forming.
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                player.m_currentBiome = Heightmap.Biome.Meadows;
                Daylight(false);
                RemoveRace();
            }
        }

        [Fact]
        public void J84_HeartWaitsForFrostAndCooldownAndBreathForTheElder()
        {
            Player player = GiveRace("niflborn");
            Daylight(true);
            try
            {
                int since = GameStandIn.Messages.Count;
                TrollOrcElfDrowTests.Press(KeyCode.V);
                // With nothing filled the Heart is refused, showing the 0 of 50 needed.
                Assert.True(Shown(since, "Not enough Frost: 0 / 50"));
                Assert.False(LNE_NiflbornPermafrostSystem.HasIceArmor(player));
                Fill();
                TrollOrcElfDrowTests.Press(KeyCode.V);
                // The second press falls inside the cooldown: refused with 16 s to go and no Frost
                // spent, so 50 remain.
                TrollOrcElfDrowTests.Press(KeyCode.V);
                Assert.True(Shown(since, "Heart of Niflheim cooldown: 16s"));
                Assert.Equal(50f, LNE_NiflbornPermafrostSystem.GetFrostForCompendium(player), 1);

                // Without the Elder flags H is refused and no channel starts.
                TrollOrcElfDrowTests.Press(KeyCode.H, 4);
                Assert.True(Shown(since, "Breath of Winter unlocks after defeating The Elder."));
                Assert.False(Channeling);
            }
            finally
            {
                Daylight(false);
                Wait(17f);
                RemoveRace();
            }
        }

        [Fact]
        public void J84_FillingFrostNeedsANiflborn()
        {
            Terminal.m_cheat = true;
            try
            {
                int since = GameStandIn.Messages.Count;
                // No Niflborn race is given here, so the fill is refused and the local player's
                // Frost stays 0.
                GameStandIn.RunConsole("lnefill niflborn");
                Assert.True(Shown(since, "Debes tener equipada la raza Niflborn para rellenar su Escarcha."));
                Assert.Equal(0f, LNE_NiflbornPermafrostSystem.GetFrostForCompendium(Local));
            }
            finally
            {
                Terminal.m_cheat = false;
            }
        }

        [Fact]
        public void J84_TheHeartGesturePlaysOnTheAnimatorAndRemoteNiflbornShowTheirArmorAndBreath()
        {
            Player player = GiveRace("niflborn");
            Player remote = GameStandIn.AddRemotePlayer("Ymir", 4242L);
            try
            {
                Fill();
                Animator animator = LNE_RaceOneShotAnimation.FindAnimator(player);
                // Root motion is set on first so the test can see the gesture turn it off and, 1.5
                // s later, back on.
                animator.applyRootMotion = true;
                Input.SetKey(KeyCode.V, true);
                EngineLoop.Frame();
                Input.SetKey(KeyCode.V, false);
                Assert.False(animator.applyRootMotion);
                Assert.NotNull(player.GetComponent<LNE_NiflbornAbilityAnimationPlayer>());
                Wait(1.5f);
                Assert.True(animator.applyRootMotion);
                animator.applyRootMotion = false;

                EngineLoop.Run(2);
                // A visual RPC from peer 4242 on the remote player's view; "H|5" gives that player
                // the orbiting armor visual.
                GameStandIn.InvokeRPCFrom(remote.m_nview, 4242L, LNE_NiflbornPermafrostSystem.GetVisualRpcName(), "H|5");
                Assert.NotNull(remote.GetComponentInChildren<LNE_NiflbornOrbitVisual>());
                GameStandIn.InvokeRPCFrom(remote.m_nview, 4242L, LNE_NiflbornPermafrostSystem.GetVisualRpcName(), "B");
                // "B" first adds a delayed breath component, which after three 0.25 s frames is
                // gone and a frost trail named LNE_NiflbornBreath exists.
                Assert.NotNull(remote.GetComponent<LNE_NiflbornDelayedBreathVisual>());
                EngineLoop.Run(3, 0.25f);
                Assert.Null(remote.GetComponent<LNE_NiflbornDelayedBreathVisual>());
                Assert.Contains(Resources.FindObjectsOfTypeAll<LNE_VfxFrostTrail>(), t => t != null && t.gameObject.name == "LNE_NiflbornBreath");
                Wait(6f);
                // After 6 s the remote orbit visual has expired.
                Assert.Null(remote.GetComponentInChildren<LNE_NiflbornOrbitVisual>());
            }
            finally
            {
                GameStandIn.RemoveRemotePlayer(remote);
                Wait(17f);
                RemoveRace();
            }
        }
        // ---------------------------------------------------------------- J78 Tiefling

        private static float Field(Type type, string name) => HarmonyLib.Traverse.Create(type).Field(name).GetValue<float>();

        [Fact]
        public void J78_TheFireballTapBurnsAMonsterForEmbersAndSmokeHidesTheTiefling()
        {
            Player player = GiveRace("tiefling");
            foreach (string key in new[] { "LNE_Tiefling_Eikthyr", "LNE_Tiefling_Elder" }) player.m_customData[key] = "1";
            Humanoid monster = TrollOrcElfDrowTests.SpawnMonster("Greydwarf", player.transform.forward * 6f);
            try
            {
                // A tap costs about 10 Eitr; with none, Legacy Embers pay it.
                GameStandIn.RunConsole("lnefill brasas 20");
                int since = GameStandIn.Messages.Count;
                TrollOrcElfDrowTests.Press(KeyCode.V);
                Wait(3f);
                // On failure, the messages logged since the press are shown to say why.
                Assert.True(monster.GetHealth() < 500f, string.Join(" | ", GameStandIn.Messages.Skip(since)));
                // The hit has raised the private static ember count above zero.
                Assert.True(Field(typeof(LNE_TieflingInfernalSystem), "_embers") > 0f);

                // Before the smoke the monster does see the player, so the false checks below come
                // from the cloud.
                Assert.True(BaseAI.CanSeeTarget(monster.transform, monster.GetEyePoint(), 50f, 360f, true, false, player));
                GameStandIn.RunConsole("lnefill brasas 20");
                TrollOrcElfDrowTests.Press(KeyCode.H);
                Wait(0.5f);
                // The cloud lands 5 m ahead, between the Tiefling and the monster.
                Assert.False(BaseAI.CanSeeTarget(monster.transform, monster.GetEyePoint(), 50f, 360f, true, false, player));
                Assert.False(BaseAI.CanHearTarget(monster.transform, 50f, player));
            }
            finally
            {
                foreach (string key in new[] { "LNE_Tiefling_Eikthyr", "LNE_Tiefling_Elder" }) player.m_customData.Remove(key);
                UnityEngine.Object.Destroy(monster.gameObject);
                Wait(60f);
                RemoveRace();
            }
        }

        /// <summary>A remote Tiefling's smoke and a remote Myrmidon's puddle show here, with their sizes clamped.</summary>
        [Fact]
        public void J78_J80_RemoteSmokeAndPuddleArriveByRpcWithTheirRadiusClamped()
        {
            Player remote = GameStandIn.AddRemotePlayer("Azhar", 5151L);
            try
            {
                EngineLoop.Run(2);
                // The payloads ask for sizes past the receiver's caps: the cloud comes out with a
                // _radius of 15 and the puddle with a Radius of 20.
                GameStandIn.InvokeRPCFrom(remote.m_nview, 5151L, "LNE_Tiefling_Fx_V1", "S;0;0;40;99;5;0;0");
                LNE_TieflingSmokeCloud cloud = LNE_TieflingSmokeCloud.Active.Last();
                Assert.Equal(15f, HarmonyLib.Traverse.Create(cloud).Field("_radius").GetValue<float>());

                GameStandIn.InvokeRPCFrom(remote.m_nview, 5151L, "LNE_Myrmidon_Fx_V1", "P;0;0;40;99;5;0.5");
                LNE_MyrmidonPuddle puddle = LNE_MyrmidonPuddle.Active.Last();
                // The puddle's owner is the remote player whose view sent the RPC.
                Assert.Same(remote, puddle.Owner);
                Assert.Equal(20f, puddle.Radius);
            }
            finally
            {
                GameStandIn.RemoveRemotePlayer(remote);
                Wait(8f);
            }
        }

        // ---------------------------------------------------------------- J79 Draenei

        [Fact]
        public void J79_AVTapSpendsLightOnGiftOfTheLightThatHealsTheDraenei()
        {
            Player player = GiveRace("draenei");
            try
            {
                GameStandIn.RunConsole("lnefill luz");
                // Half health leaves room for the heal to show within the 7 s wait.
                player.SetHealth(player.GetMaxHealth() * 0.5f);
                float health = player.GetHealth();
                TrollOrcElfDrowTests.Press(KeyCode.V);
                Wait(7f);
                Assert.True(player.GetHealth() > health);
            }
            finally
            {
                Wait(60f);
                RemoveRace();
            }
        }

        [Fact]
        public void J79_WithoutLightGiftOfTheLightIsRefusedAndStartsNoCooldown()
        {
            Player player = GiveRace("draenei");
            try
            {
                // Light emptied to 0; both presses are refused with the 35 needed, and since
                // neither shows a cooldown line the refusal starts no cooldown.
                GameStandIn.RunConsole("lnefill luz 0");
                int since = GameStandIn.Messages.Count;
                TrollOrcElfDrowTests.Press(KeyCode.V);
                TrollOrcElfDrowTests.Press(KeyCode.V);
                Assert.True(Shown(since, "Not enough Light (you need 35)."));
                Assert.DoesNotContain(GameStandIn.Messages.Skip(since), m => m.Contains("Gift of the Light cooldown"));
            }
            finally
            {
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J80 Myrmidon

        [Fact]
        public void J80_TheSlimePuddleSlowsMonstersCaughtInIt()
        {
            Player player = GiveRace("mirmidon");
            player.m_customData["LNE_Mirmidon_Eikthyr"] = "1";
            Humanoid monster = TrollOrcElfDrowTests.SpawnMonster("Greydwarf", player.transform.forward * 6f);
            try
            {
                Wait(1.5f);
                GameStandIn.RunConsole("lnefill viscosidad");
                TrollOrcElfDrowTests.Press(KeyCode.H);
                Wait(1f);
                // The slow is found by the stable hash of its status effect name.
                Assert.True(monster.GetSEMan().HaveStatusEffect("SE_LNE_MyrmidonPuddleSlow".GetStableHashCode()));
            }
            finally
            {
                player.m_customData.Remove("LNE_Mirmidon_Eikthyr");
                UnityEngine.Object.Destroy(monster.gameObject);
                Wait(25f);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J83 Muspelheim

        [Fact]
        public void J83_AutoImmolationBurnsMonstersAroundAtTheCostOfHealth()
        {
            Player player = GiveRace("muspelheim");
            Humanoid monster = TrollOrcElfDrowTests.SpawnMonster("Greydwarf", player.transform.forward * 2f);
            try
            {
                player.SetHealth(player.GetMaxHealth());
                float health = player.GetHealth();
                int since = GameStandIn.Messages.Count;
                TrollOrcElfDrowTests.Press(KeyCode.V);
                Wait(3f);
                Assert.True(monster.GetHealth() < 500f, string.Join(" | ", GameStandIn.Messages.Skip(since)));
                // The caster's own health drops as the price of the burn.
                Assert.True(player.GetHealth() < health);
            }
            finally
            {
                UnityEngine.Object.Destroy(monster.gameObject);
                Wait(65f);
                RemoveRace();
            }
        }
        /// <summary>Shift + E on a fire: below Eikthyr it is refused; after, a log of fuel is paid with health.</summary>
        [Fact]
        public void J83_VitalSparkFeedsAFireWithHealthOnlyAfterEikthyr()
        {
            var go = new GameObject("fire_pit");
            // Built inactive so Fireplace and ZNetView wake only after their fields are set, when
            // SetActive(true) runs.
            go.SetActive(false);
            go.transform.position = Local.transform.position + Vector3.forward;
            go.AddComponent<ZNetView>();
            Fireplace fire = go.AddComponent<Fireplace>();
            fire.m_secPerFuel = 0f;
            fire.m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            go.SetActive(true);
            Player player = GiveRace("muspelheim");
            try
            {
                player.SetHealth(player.GetMaxHealth());
                // Hovering the fire makes it the target of the Shift + E interaction.
                player.m_hovering = go;
                int since = GameStandIn.Messages.Count;
                Input.SetKey(KeyCode.LeftShift, true);
                TrollOrcElfDrowTests.Press(KeyCode.E);
                Assert.True(Shown(since, "Defeat Eikthyr to master Vital Spark."));
                // Refused: fuel stays at the 3 it started with.
                Assert.Equal(3f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));

                player.m_customData["LNE_Muspelheim_Eikthyr"] = "1";
                // 1.5 s of frames run after the flag is set, before the second try.
                Wait(1.5f);
                float health = player.GetHealth();
                TrollOrcElfDrowTests.Press(KeyCode.E);
                Assert.True(Shown(since, "Vital Spark — the flame lives again."));
                // Accepted: one log more, 3 → 4.
                Assert.Equal(4f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
                Assert.True(player.GetHealth() < health);
            }
            finally
            {
                Input.SetKey(KeyCode.LeftShift, false);
                player.m_hovering = null;
                player.m_customData.Remove("LNE_Muspelheim_Eikthyr");
                UnityEngine.Object.Destroy(go);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J81 / J82 water

        /// <summary>The stand-in world is dry (sea at -30): raise the sea over the player's head, and put it back.</summary>
        private static void Sea(float level)
        {
            ZoneSystem.instance.m_waterLevel = level;
            Floating.s_waterLevel = level;
        }

        [Fact]
        public void J81_AMyrmidonSwimsFasterWithoutStaminaAndNeverDrowns()
        {
            Player player = GiveRace("mirmidon");
            // Sea level and base swim speed are kept so the speed check and the finally block can
            // use them.
            float sea = ZoneSystem.instance.m_waterLevel;
            float baseSwim = player.m_swimSpeed;
            try
            {
                // 5 m of water over the player, with stamina at 0.
                Sea(player.transform.position.y + 5f);
                player.m_stamina = 0f;
                float health = player.GetHealth();
                Input.SetKey(KeyCode.UpArrow, true);
                Wait(4f);
                Assert.True(player.IsSwimming());
                // 1.75 times the base swim speed, to two decimals.
                Assert.Equal(baseSwim * 1.75f, player.m_swimSpeed, 2);
                // Health does not drop over 4 s in the water with no stamina.
                Assert.True(player.GetHealth() >= health);
            }
            finally
            {
                Input.SetKey(KeyCode.UpArrow, false);
                Sea(sea);
                Wait(3f);
                RemoveRace();
            }
        }

        [Fact]
        public void J82_HoldingTheDiveKeyTakesTheNagaDownAndRiseBringsItBack()
        {
            Player player = GiveRace("naga");
            float sea = ZoneSystem.instance.m_waterLevel;
            float baseDepth = player.m_swimDepth;
            try
            {
                // 20 m of water, deep enough for the dive.
                Sea(player.transform.position.y + 20f);
                Wait(1f);
                Input.SetKey(KeyCode.C, true);
                Wait(2f);
                Input.SetKey(KeyCode.C, false);
                Assert.True(LNE_NagaDive.IsDiving);
                // 2.5 m a second for 2 s below the base swim depth.
                Assert.Equal(baseDepth + 5f, player.m_swimDepth, 0);

                // Holding Space for 3 s ends the dive; a frame after release the depth is back at
                // the base.
                Input.SetKey(KeyCode.Space, true);
                Wait(3f);
                Input.SetKey(KeyCode.Space, false);
                EngineLoop.Frame();
                Assert.False(LNE_NagaDive.IsDiving);
                Assert.Equal(baseDepth, player.m_swimDepth);
            }
            finally
            {
                Input.SetKey(KeyCode.C, false);
                Input.SetKey(KeyCode.Space, false);
                Sea(sea);
                Wait(3f);
                RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J85 / J86 hidden and cosmetic lineages

        private static bool HasRaceEffect(Player player) => player.GetSEMan().GetStatusEffects().Any(se => se != null && se.name.StartsWith("SE_Race", StringComparison.Ordinal));

        [Fact]
        public void J85_NightfeederIsBlockedUntilTheServerEnablesItAndThenHasNoRaceEffect()
        {
            // Reads the private RaceEnabledByPrefab dictionary and picks its "Enable Nightfeeder"
            // entry; First throws if no entry has that key.
            var entries = HarmonyLib.Traverse.Create(typeof(LNE_RaceServerConfig)).Field("RaceEnabledByPrefab").GetValue<System.Collections.IDictionary>();
            var enabled = (BepInEx.Configuration.ConfigEntry<bool>)entries.Values.Cast<object>().First(e => ((BepInEx.Configuration.ConfigEntryBase)e).Definition.Key == "Enable Nightfeeder");
            Terminal.m_cheat = true;
            try
            {
                int since = GameStandIn.Messages.Count;
                GameStandIn.RunConsole("nightfeeder me");
                // While the entry is false, the race command is refused with the server message.
                Assert.True(Shown(since, "The race Nightfeeder is blocked by the server configuration."));

                enabled.Value = true;
                Player player = GiveRace("nightfeeder");
                Assert.True(Shown(since, "Player is now Nightfeeder."));
                // Nightfeeder gets no status effect whose name starts with SE_Race.
                Assert.False(HasRaceEffect(player));
            }
            finally
            {
                // Reset even on failure so later tests find Nightfeeder blocked again.
                enabled.Value = false;
                RemoveRace();
            }
        }

        [Fact]
        public void J86_KrigenGetsItsStatsEffectAndTheNaturalTrollItsSpeedPenalty()
        {
            try
            {
                Player player = GiveRace("krigen");
                Assert.True(player.GetSEMan().HaveStatusEffect(EffectRegister.krigenRaceEffect.NameHash()));
                // The first race is removed before the second is given, so only one race's effect
                // is present.
                RemoveRace();

                player = GiveRace("trollnatural");
                Assert.True(player.GetSEMan().HaveStatusEffect(EffectRegister.naturalTrollRaceEffect.NameHash()));
                float speed = 10f;
                player.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                // An 8% speed penalty: 10 × (1 − 0.08) = 9.2.
                Assert.Equal(10f * (1f - 0.08f), speed, 2);
            }
            finally
            {
                RemoveRace();
            }
        }
    }
}
