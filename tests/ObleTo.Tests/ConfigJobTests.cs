/*
 * Checks the configuration jobs of the started plug-in through its file on disk in BepInEx's
 * config folder. Tests read the file fresh through ConfigText and write it through EditConfigFile,
 * a regex replacement of whole lines. They then either call Config.Reload or wait for the
 * plug-in's own reload. Entries changed during a test are set back at its end, because the plugin
 * collection shares one configuration across its tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using ObleTo;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // Configuration jobs (J5–J12) as the started plug-in runs them.
    [Collection("plugin")]
    public sealed class ConfigJobTests
    {
        private readonly PluginFixture _fixture;

        public ConfigJobTests(PluginFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Reads the whole file on each access, so it always shows what is on disk at that moment.
        /// </summary>
        private string ConfigText => File.ReadAllText(Path.Combine(Paths.ConfigPath, "Norvalio.ObleTo.cfg"));

        [Fact]
        public void J5_AnOutdatedFileIsResetLeftoversDeletedAndSavedOnce()
        {
            // After startup, both the split file and the backup copy are gone.
            Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "ObleTo.General.cfg")));
            Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "Norvalio.ObleTo.cfg.bak")));
            // The file holds the expected Configuration Version line and debug logs set to false,
            // and the live entry agrees.
            Assert.Contains("Configuration Version = 1.0.8", ConfigText);
            Assert.Contains("Enable Debug Logs = false", ConfigText);
            Assert.False(LNE_RaceServerConfig.EnableDebugLogs.Value);
            // With SaveOnConfigSet on, setting an entry's Value writes the file. The other tests
            // rely on this to undo their edits.
            Assert.True(_fixture.Plugin.Config.SaveOnConfigSet);
        }

        /// <summary>Writes a value into the .cfg as an admin editing the file would.</summary>
        private void EditConfigFile(string key, string value)
        {
            string path = Path.Combine(Paths.ConfigPath, "Norvalio.ObleTo.cfg");
            // The multiline anchor matches a whole line that starts with the key followed by " =
            // ", and Regex.Escape keeps the key's characters literal. Every matching line is
            // replaced, and a missing key leaves the file unchanged without an error. Example: key
            // "Enable Dwarf" with value "false" turns "Enable Dwarf = true" into "Enable Dwarf =
            // false".
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "(?m)^" + Regex.Escape(key) + " = .*$", key + " = " + value));
        }

        [Fact]
        public void J9_AnEditOnDiskIsReloadedOnTheMainThread()
        {
            EditConfigFile("Enable Debug Logs", "true");
            Stopwatch clock = Stopwatch.StartNew();
            // Polls for up to 5 s, sleeping 20 ms and pumping one engine frame per round, because
            // the reload is applied from the frame update and not at the moment the file changes.
            while (!LNE_RaceServerConfig.EnableDebugLogs.Value && clock.ElapsedMilliseconds < 5000)
            {
                System.Threading.Thread.Sleep(20);
                EngineLoop.Frame();
            }
            // The value is copied out before being set back to false, so the entry is restored
            // even when the assertion then fails.
            bool reloaded = LNE_RaceServerConfig.EnableDebugLogs.Value;
            LNE_RaceServerConfig.EnableDebugLogs.Value = false;
            Assert.True(reloaded);
        }

        [Fact]
        public void J10_ADisabledRaceIsRefusedUnlessAdminsMayForceIt()
        {
            Terminal.m_cheat = true;
            // Reload reads the edited file right away, so the disabled dwarf takes effect without
            // waiting for a frame.
            EditConfigFile("Enable Dwarf", "false");
            _fixture.Plugin.Config.Reload();
            Assert.False(LNE_RaceServerConfig.IsRaceEnabled("LNE_Enano"));
            GameStandIn.RunConsole("enano me");
            // With the race off and no override, "enano me" leaves some other race locked, or
            // none.
            Assert.NotEqual("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Player.m_localPlayer));

            // Allowing admins to force disabled races is the only change before the same command
            // succeeds.
            LNE_RaceServerConfig.AdminCanForceDisabledRaces.Value = true;
            GameStandIn.RunConsole("enano me");
            Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Player.m_localPlayer));

            // Removes the race, clears the override and turns the dwarf back on in the file, in
            // that order, so later tests find the default state.
            GameStandIn.RunConsole("quitarraza me");
            LNE_RaceServerConfig.AdminCanForceDisabledRaces.Value = false;
            EditConfigFile("Enable Dwarf", "true");
            _fixture.Plugin.Config.Reload();
        }

        [Fact]
        public void J11_RaceStatBlocksReachTheRacialEffect()
        {
            // SE_RaceDwarf is looked up by name among ObjectDB's status effects and cast to
            // ObleToSE_Stats; the cast throws if the entry has another type.
            ObleToSE_Stats dwarf = (ObleToSE_Stats)ObjectDB.instance.m_StatusEffects.First(se => se != null && se.name == "SE_RaceDwarf");
            // Base extra health is 25 plus the configured dwarf health bonus, so the check holds
            // for any value in that entry.
            Assert.Equal(25f + LNE_RaceServerConfig.Dwarf.HealthBonus.Value, dwarf.baseHealthExtra);
            Assert.Contains(dwarf.m_mods, m => m.m_type == HitData.DamageType.Blunt && m.m_modifier == HitData.DamageModifier.Resistant);
            Assert.Equal(7f, dwarf.extraSkills[Skills.SkillType.Pickaxes]);
        }

        [Fact]
        public void J12_TheFitFileIsWrittenAndReadBack()
        {
            // Saving through one instance and finding through a fresh one on the same path shows
            // that the profile went through the file and not through memory.
            string path = Path.Combine(Paths.ConfigPath, "ObleTo.EquipmentFit.json");
            var profile = new LNE_EquipmentFitProfile { race = "LNE_Enano", slot = "casco", item = "HelmetBronze", type = "casco" };
            Assert.True(new LNE_EquipmentFitProfiles(path).Save(profile, false, out _));
            var reread = new LNE_EquipmentFitProfiles(path);
            Assert.True(reread.Load(out _));
            Assert.NotNull(reread.Find(profile));
        }
    }
}
