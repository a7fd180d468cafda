/*
 * Console commands are driven by typing lines into the game console, and the tests check both the
 * messages shown and the race locks that result. Race, removal, refill and cooldown commands are
 * covered, along with the admin-only Eternal command. Helpers turn devcommands on, act as a
 * client, add a remote player or equip a race for the length of a callback. Each helper undoes its
 * change in a finally block. Tests in the "plugin" collection share one started plug-in and one
 * local player, so every test unlocks the races it set before it returns.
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
    // Console commands (J31–J37): typed into the game's console, with devcommands or admin rights where the code asks for them.
    [Collection("plugin")]
    public sealed class CommandTests
    {
        /// <summary>
        /// The collection's shared fixture; it is used here only to reach the plug-in's config
        /// file.
        /// </summary>
        private readonly PluginFixture _fixture;
        public CommandTests(PluginFixture fixture) { _fixture = fixture; }

        /// <summary>
        /// Always read live, so a test sees the current local player rather than one captured
        /// earlier.
        /// </summary>
        private static Player Local => Player.m_localPlayer;

        /// <summary>Types the lines and returns what the game showed meanwhile.</summary>
        internal static List<string> Type(params string[] lines)
        {
            // Notes where the message log ends before typing, so only messages raised by these
            // lines are returned, from the console, the screen center or anywhere else.
            int start = GameStandIn.Messages.Count;
            // Lines run in order, so a later line sees the effects of an earlier one, as in "enano
            // me" followed by "enano Bob".
            foreach (string line in lines) GameStandIn.RunConsole(line);
            // Skip works on the log's count taken before typing. If five messages existed and two
            // were added, the result holds those two.
            return GameStandIn.Messages.Skip(start).ToList();
        }

        /// <summary>
        /// Devcommands stay on only for the action. A nested call does not restore the earlier
        /// value: it leaves the flag false, so an outer action continues without cheats.
        /// </summary>
        internal static void WithCheats(Action act)
        {
            // This is the switch the commands check before they accept "me" or a player name.
            Terminal.m_cheat = true;
            try { act(); }
            finally { Terminal.m_cheat = false; }
        }

        /// <summary>
        /// Runs the action with the local peer not acting as server, and then sets it back to
        /// server. This means the tests otherwise run as host.
        /// </summary>
        private static void AsClient(Action act)
        {
            ZNet.m_isServer = false;
            try { act(); }
            finally { ZNet.m_isServer = true; }
        }

        /// <summary>
        /// Adds a named remote player on the given peer ID for the action and always removes it
        /// again, even when an assertion fails.
        /// </summary>
        internal static void WithRemote(string name, long peer, Action<Player> act)
        {
            Player remote = GameStandIn.AddRemotePlayer(name, peer);
            try { act(remote); }
            finally { GameStandIn.RemoveRemotePlayer(remote); }
        }

        /// <summary>
        /// Equips a race on the local player with cheats on, runs three frames so the race can
        /// settle, then runs the action. It always unlocks the race afterwards and runs two more
        /// frames so the removal finishes before the next test.
        /// </summary>
        private static void WithRace(string command, Action act)
        {
            WithCheats(() =>
            {
                Type(command + " me");
                EngineLoop.Run(3);
                try { act(); }
                finally { Type("quitarraza me"); EngineLoop.Run(2); }
            });
        }

        /// <summary>
        /// Sets a config entry and returns a guard that restores the old value when disposed, meant
        /// to be used in a using block.
        /// </summary>
        private static ConfigEntryGuard<T> Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value) => new ConfigEntryGuard<T>(entry, value);

        /// <summary>
        /// Keeps the value an entry had before it was overwritten. Guards on the same entry must be
        /// disposed in reverse order so the first stored value is the one that ends up restored.
        /// </summary>
        private sealed class ConfigEntryGuard<T> : IDisposable
        {
            private readonly BepInEx.Configuration.ConfigEntry<T> _entry;
            private readonly T _old;
            /// <summary>
            /// The old value is read before the new one is written. Reversing these two steps would
            /// make Dispose restore the test's own value.
            /// </summary>
            public ConfigEntryGuard(BepInEx.Configuration.ConfigEntry<T> entry, T value) { _entry = entry; _old = entry.Value; entry.Value = value; }
            public void Dispose() => _entry.Value = _old;
        }

        /// <summary>
        /// BepInEx returns the existing entry when the section and key are already bound, so this
        /// reaches the plug-in's own switch. The default of true applies only to an entry that did
        /// not exist yet.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<bool> RaceEnabled(string key) =>
            _fixture.Plugin.Config.Bind("02 - Race Availability", key, true);

        // ---- J31 ----

        [Fact]
        public void J31_ARaceCommandLocksTheRaceOnYourselfAndThroughItsRpcOnAnotherPlayer()
        {
            // Bob uses peer 4242. Both locks go through the same command name, in its Spanish form
            // for the local player and its English alias for Bob.
            WithCheats(() => WithRemote("Bob", 4242L, bob =>
            {
                List<string> shown = Type("enano me");
                // The race is read back by its internal ID, not by the name that was typed.
                Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(Local));
                Assert.Contains("[Console] Player is now Enano.", shown);

                // A remote target is reached through the race RPC, yet the lock is visible on Bob
                // at once. The confirmation uses the race's display name.
                shown = Type("dwarf Bob");
                Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(bob));
                Assert.Contains("[Console] Bob is now Enano.", shown);
                // Unlocks both players so the shared fixture starts clean for the next test.
                Type("quitarraza me", "quitarraza Bob");
            }));
        }

        [Fact]
        public void J31_EveryRaceNameAndAliasLocksItsRace()
        {
            // Maps each typed command or alias to the race ID it must lock. Several aliases share
            // one ID, and the internal ID "LNE_Orctraditional" is accepted as a command as well.
            // Both the accented and unaccented spellings of licantropo are listed.
            var names = new Dictionary<string, string>
            {
                ["orcovil"] = "LNE_Orcovil", ["orcoverde"] = "LNE_Orcoverde", ["orc"] = "LNE_Orcoverde",
                ["orcotradicional"] = "LNE_Orctraditional", ["LNE_Orctraditional"] = "LNE_Orctraditional",
                ["urukai"] = "LNE_OrcoUrukai", ["orcourukai"] = "LNE_OrcoUrukai", ["troll"] = "LNE_Troll",
                ["altoelfo"] = "LNE_potionelf", ["elfo"] = "LNE_potionelf", ["highelf"] = "LNE_potionelf",
                ["elfobosqueoscuro"] = "LNE_potionelfodelbosqueoscuro", ["elfobosque"] = "LNE_potionelfodelbosqueoscuro", ["nightelf"] = "LNE_potionelfodelbosqueoscuro",
                ["elfooscuro"] = "LNE_potionelfdark", ["elfonegro"] = "LNE_potionelfdark", ["darkelf"] = "LNE_potionelfdark",
                ["enano"] = "LNE_Enano", ["anao"] = "LNE_Enano", ["dwarf"] = "LNE_Enano",
                ["nomuerto"] = "LNE_Nomuerto", ["undead"] = "LNE_Nomuerto", ["draugr"] = "LNE_Draugr",
                ["ulfbjorn"] = "LNE_Ulfbjorn", ["oso"] = "LNE_Ulfbjorn", ["bear"] = "LNE_Ulfbjorn",
                ["tiefling"] = "LNE_Tiefling", ["mirmidon"] = "LNE_Mirmidon", ["myrmidon"] = "LNE_Mirmidon",
                ["naga"] = "LNE_Naga", ["muspelheim"] = "LNE_Muspelheim", ["muspel"] = "LNE_Muspelheim",
                ["niflborn"] = "LNE_Niflborn", ["niflheim"] = "LNE_Niflborn", ["jotun"] = "LNE_Jotun", ["jotunn"] = "LNE_Jotun",
                ["draconiano"] = "LNE_Draconian", ["draconian"] = "LNE_Draconian", ["draenei"] = "LNE_Draenei",
                ["goblin"] = "LNE_Goblin", ["goblinhumanoide"] = "LNE_GoblinHumanoid", ["semigoblin"] = "LNE_GoblinHumanoid", ["humanoidgoblin"] = "LNE_GoblinHumanoid",
                ["fuling"] = "LNE_FulingRace", ["trollnatural"] = "LNE_TrollRace", ["naturaltroll"] = "LNE_TrollRace",
                ["elven"] = "LNE_ELvenrace", ["krigen"] = "LNE_Krigen", ["tauren"] = "LNE_Tauren",
                ["minotauro"] = "LNE_Minotaur", ["minotaur"] = "LNE_Minotaur", ["humano"] = "LNE_HUMAN", ["human"] = "LNE_HUMAN",
                ["midgar"] = "LNE_MIDGAR", ["midgard"] = "LNE_MIDGAR", ["midgardiano"] = "LNE_MIDGAR",
                ["eterno"] = "LNE_Eternal", ["eternal"] = "LNE_Eternal",
                ["hombrelobo"] = "LNE_Werewolf", ["werewolf"] = "LNE_Werewolf", ["licántropo"] = "LNE_Werewolf", ["licantropo"] = "LNE_Werewolf",
            };
            WithCheats(() =>
            {
                foreach (var pair in names)
                {
                    Type(pair.Key + " me");
                    // Passes the command and the race it actually produced as the failure text, so
                    // a wrong mapping names itself.
                    Assert.True(pair.Value == LNE_RaceLockSystem.GetLockedRace(Local), pair.Key + " gave " + LNE_RaceLockSystem.GetLockedRace(Local));
                    Type("quitarraza me");
                    // One frame after each unlock lets the removal settle before the next race is
                    // equipped.
                    EngineLoop.Frame();
                }
            });
        }

        [Fact]
        public void J31_ADisabledRaceIsRefusedUnlessAdminsMayForceIt()
        {
            WithCheats(() =>
            {
                // Nightfeeder is refused with default settings, and nothing is locked.
                Assert.Contains("[Console] The race Nightfeeder is blocked by the server configuration.", Type("nightfeeder me"));
                Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));

                // With admins allowed to force disabled races, the alias "feeder" now locks the
                // same race that was refused a moment before.
                using (Set(LNE_RaceServerConfig.AdminCanForceDisabledRaces, true))
                {
                    Type("feeder me");
                    Assert.Equal("LNE_nightfeeder", LNE_RaceLockSystem.GetLockedRace(Local));
                    Type("quitarraza me");
                }
            });
        }

        [Fact]
        public void J31_TheReceivingClientAlsoRefusesADisabledRace()
        {
            int start = GameStandIn.Messages.Count;
            // Calls the equip RPC directly, as the local peer and aimed at itself, with the race
            // ID and display name. This skips the console check, so the refusal shown in the
            // screen center comes from the receiving side.
            GameStandIn.InvokeRoutedRPCFrom(ZNet.GetUID(), "LNE_RaceCommand_EquipRace", "LNE_nightfeeder", "Nightfeeder", true, ZNet.GetUID());
            Assert.Contains("[Center] The race Nightfeeder is blocked by the server configuration.", GameStandIn.Messages.Skip(start));
            Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));
        }

        [Fact]
        public void J31_OnlyAnAdminsRaceCallsPassTheServerToTheTargetsOwner()
        {
            // Bob (4246) is the target and Eve (4247) is the caller. The local player first gets
            // Troll so the remove RPC has something to take away.
            WithRemote("Bob", 4246L, bob => WithRemote("Eve", 4247L, eve =>
            {
                WithCheats(() => Type("troll me"));
                // While Eve is not an admin, both her equip call for Bob and her remove call for
                // the local player have no effect.
                GameStandIn.InvokeRoutedRPCFrom(4247L, "LNE_RaceCommand_EquipRace", "LNE_Enano", "Enano", true, 4246L);
                GameStandIn.InvokeRoutedRPCFrom(4247L, "LNE_RaceCommand_RemoveRace", true, ZNet.GetUID());
                Assert.False(LNE_RaceLockSystem.HasLockedRace(bob));
                Assert.Equal("LNE_Troll", LNE_RaceLockSystem.GetLockedRace(Local));

                // Admin rights are looked up by the player name "Eve", not by the peer ID.
                ZNet.instance.m_adminList.Add("Eve");
                try
                {
                    // The same two calls now take effect: Bob becomes Enano and the local Troll is
                    // removed.
                    GameStandIn.InvokeRoutedRPCFrom(4247L, "LNE_RaceCommand_EquipRace", "LNE_Enano", "Enano", true, 4246L);
                    GameStandIn.InvokeRoutedRPCFrom(4247L, "LNE_RaceCommand_RemoveRace", true, ZNet.GetUID());
                    Assert.Equal("LNE_Enano", LNE_RaceLockSystem.GetLockedRace(bob));
                    Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));
                }
                finally { ZNet.instance.m_adminList.Remove("Eve"); WithCheats(() => Type("quitarraza me", "quitarraza Bob")); }
            }));
        }

        [Fact]
        public void J31_ARaceCommandNeedsDevcommandsATargetAndAKnownPlayer()
        {
            // Without devcommands the command is refused before the target is checked.
            Assert.Contains("[Console] Only admins with devcommands can use this command.", Type("troll me"));
            Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));
            WithCheats(() =>
            {
                // A bare race command prints the usage line, and an unknown name prints "Player
                // not found."; neither locks anything.
                Assert.Contains("[Console] Uso: troll me or troll PlayerName", Type("troll"));
                Assert.Contains("[Console] Player not found.", Type("troll Nobody"));
                Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));
            });
        }

        [Fact]
        public void J31_APlayerIdNamesThePlayer()
        {
            WithCheats(() => WithRemote("Bob", 4243L, bob =>
            {
                // A numeric player ID picks Bob out just as his name would, and the local player
                // stays without a race.
                Type("troll " + bob.GetPlayerID());
                Assert.Equal("LNE_Troll", LNE_RaceLockSystem.GetLockedRace(bob));
                Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));
                Type("quitarraza Bob");
            }));
        }

        // ---- J32 ----

        [Fact]
        public void J32_RazasListsTheEnabledRacesAndTheUsage()
        {
            // Needs no cheats: listing the races is open to everyone.
            List<string> shown = Type("razas");
            Assert.Contains("[Console] - enano = Enano", shown);
            Assert.Contains("[Console] - hombrelobo = Hombre Lobo", shown);
            // Disabled races are left out of the list, which is why nightfeeder never appears with
            // default settings.
            Assert.DoesNotContain(shown, m => m.Contains("nightfeeder"));
            Assert.Contains(shown, m => m.Contains("quitarraza me"));
            // Turning off the dwarf's availability switch removes its line from the next listing.
            // The guard switches it back on afterwards.
            using (Set(RaceEnabled("Enable Dwarf"), false))
                Assert.DoesNotContain("[Console] - enano = Enano", Type("razas"));
        }

        // ---- J33 ----

        [Fact]
        public void J33_QuitarrazaUnlocksTheRaceAndDeletesItsItemsHereAndOnAnotherPlayer()
        {
            WithCheats(() => WithRemote("Bob", 4244L, bob =>
            {
                // Locks Enano on both players, then runs two frames so the race items reach the
                // inventory before the check.
                Type("enano me", "enano Bob");
                EngineLoop.Run(2);
                Assert.Contains(Local.GetInventory().GetAllItems(), LNE_RaceLockSystem.IsRaceItem);

                List<string> shown = Type("quitarraza me");
                Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));
                Assert.DoesNotContain(Local.GetInventory().GetAllItems(), LNE_RaceLockSystem.IsRaceItem);
                Assert.Contains("[Console] Race removed/unlocked from Player.", shown);

                // Lowercase "bob" still finds Bob. The remote removal is sent as an order, so only
                // the prefix of its confirmation is checked.
                shown = Type("quitarraza bob");
                Assert.False(LNE_RaceLockSystem.HasLockedRace(bob));
                Assert.DoesNotContain(bob.GetInventory().GetAllItems(), LNE_RaceLockSystem.IsRaceItem);
                Assert.Contains(shown, m => m.StartsWith("[Console] Orden enviada a Bob"));
            }));
        }

        [Fact]
        public void J33_QuitarrazaNeedsDevcommandsATargetAndAKnownPlayer()
        {
            // The refusal comes first, even with a valid "me" target.
            Assert.Contains("[Console] Only admins with devcommands can use this command.", Type("quitarraza me"));
            WithCheats(() =>
            {
                Assert.Contains("[Console] Usage: quitarraza me or quitarraza PlayerName", Type("quitarraza"));
                Assert.Contains("[Console] Player not found.", Type("quitarraza Nobody"));
            });
        }

        // ---- J34 ----

        [Theory]
        [InlineData("orcovil", "orcovil", "Corrupción Vil rellenada: ")]
        [InlineData("niflborn", "nilborn", "Escarcha rellenada: 100.")]
        [InlineData("orc", "orcfury", "Furia orca: ")]
        [InlineData("tiefling", "brasas", "Brasas del Legado: ")]
        [InlineData("draenei", "luz", "Luz: 100.")]
        [InlineData("mirmidon", "viscosidad", "Viscosidad: ")]
        [InlineData("elfobosque", "gracia", "Gracia lunar: ")]
        [InlineData("niflborn", "", "Escarcha rellenada: 100.")]
        public void J34_LnefillFillsTheResourceItNamesOrOfYourRace(string race, string resource, string expected)
        {
            WithRace(race, () =>
            {
                // Trim turns an empty resource into a bare "lnefill", which fills the resource of
                // the equipped race.
                List<string> shown = Type(("lnefill " + resource).Trim());
                // Only the start of the message is checked, because several resources report an
                // amount after the colon.
                Assert.Contains(shown, m => m.StartsWith("[Console] " + expected));
                // For Niflborn the stored frost value is checked as well, and it must reach 100.
                if (race == "niflborn") Assert.Equal(100f, LNE_NiflbornPermafrostSystem.GetFrostForCompendium(Local));
            });
        }

        [Fact]
        public void J34_AnAmountSetsTheResourceAndTheWrongRaceOrWordIsRefused()
        {
            WithRace("draenei", () =>
            {
                // "lnerellenar" is an alias, and a number after the resource sets the resource to
                // that amount instead of filling it, so Luz reads 30.
                Assert.Contains("[Console] Luz: 30.", Type("lnerellenar luz 30"));
                // Naming another race's resource is refused with that race's name, not ignored.
                Assert.Contains("[Console] Debes tener equipada la raza Niflborn para rellenar su Escarcha.", Type("lnefill escarcha"));
                Assert.Contains(Type("lnefill nada"), m => m.StartsWith("[Console] Uso: lnefill "));
            });
            // This runs after WithRace has turned cheats off, so the same command is now refused.
            Assert.Contains("[Console] Only admins with devcommands can use this command.", Type("lnefill"));
        }

        // ---- J35 ----

        [Fact]
        public void J35_LnecdResetsTheDraeneiCooldowns()
        {
            WithRace("draenei", () =>
            {
                // Both timestamps are pushed far into the future, so only a reset can clear them.
                Local.m_customData["LNE_DraeneiInterventionReadyAt"] = "999999";
                Local.m_customData["LNE_DraeneiLockoutUntil"] = "999999";
                Assert.Contains(Type("lnecd"), m => m.StartsWith("[Console] Draenei: recargas de habilidades, Intervención y bloqueo"));
                // A reset removes the keys rather than writing a zero.
                Assert.False(Local.m_customData.ContainsKey("LNE_DraeneiInterventionReadyAt"));
                Assert.False(Local.m_customData.ContainsKey("LNE_DraeneiLockoutUntil"));
            });
        }

        /// <summary>
        /// "habilidades" clears only the Intervention ready time, and "global" clears only the
        /// lockout. The expected flags say which key must be gone.
        /// </summary>
        [Theory]
        [InlineData("lneresetcooldown habilidades", true, false)]
        [InlineData("lnecd global", false, true)]
        public void J35_AModeResetsOnlyItsPart(string line, bool skills, bool global)
        {
            WithRace("draenei", () =>
            {
                Local.m_customData["LNE_DraeneiInterventionReadyAt"] = "999999";
                Local.m_customData["LNE_DraeneiLockoutUntil"] = "999999";
                Type(line);
                Assert.Equal(skills, !Local.m_customData.ContainsKey("LNE_DraeneiInterventionReadyAt"));
                Assert.Equal(global, !Local.m_customData.ContainsKey("LNE_DraeneiLockoutUntil"));
                // Removes whichever key the mode left, so the next case starts without a cooldown.
                Local.m_customData.Remove("LNE_DraeneiInterventionReadyAt");
                Local.m_customData.Remove("LNE_DraeneiLockoutUntil");
            });
        }

        [Fact]
        public void J35_LnecdIsRefusedToNonAdminsToOtherRacesAndToAWrongMode()
        {
            // The same refusal covers a missing devcommands flag and a client without host rights.
            const string refused = "[Console] Solo un administrador o anfitrión con devcommands puede reiniciar las recargas.";
            Assert.Contains(refused, Type("lnecd"));
            WithCheats(() =>
            {
                // Devcommands alone do not help a client: the command also needs the server side.
                AsClient(() => Assert.Contains(refused, Type("lnecd")));
                // As host with cheats on, the next check is the equipped race; without Draenei the
                // command stops there.
                Assert.Contains("[Console] Debes tener un jugador local con la raza Draenei equipada.", Type("lnecd"));
                // An extra word after a valid mode brings the usage line.
                Assert.Contains(Type("lnecd todo ya"), m => m.StartsWith("[Console] Uso: lnecd"));
            });
        }

        // ---- J36 ----

        [Fact]
        public void J36_EternaladminForcesTheAdminEternalOnAnAdmin()
        {
            // Runs without devcommands: as host the command goes through, and its message appears
            // in the screen center.
            List<string> shown = Type("eternaladmin me");
            try
            {
                Assert.Equal("LNE_EternalAdmin", LNE_RaceLockSystem.GetLockedRace(Local));
                Assert.Contains("[Center] Lineage forced by an admin: LNE_EternalAdmin", shown);
            }
            finally { WithCheats(() => Type("quitarraza me")); }
        }

        [Fact]
        public void J36_EternaladminIsRefusedToAPlayerAndTakesOnlyMe()
        {
            // As a client the command is refused with a message that starts with the access
            // requirement.
            AsClient(() => Assert.Contains(Type("eternaladmin me"), m => m.StartsWith("[Console] EternalAdmin requires administrator or host access")));
            // Any target other than "me" is answered with the accepted form, "eternaladmin me",
            // and nothing is locked.
            Assert.Contains("[Console] eternaladmin me", Type("eternaladmin Bob"));
            Assert.False(LNE_RaceLockSystem.HasLockedRace(Local));
        }
    }
}
