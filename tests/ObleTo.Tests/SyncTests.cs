/*
 * Feeds AdminCanForceDisabledRaces a server push built by hand and routed in from the server peer,
 * then checks what the entry's Value and its sync wrapper's LocalBaseValue hold. Each test runs
 * its body through AsClient, which puts this game in client mode and afterwards restores server
 * mode and the entry's default.
 */
using System.Linq;
using BepInEx.Configuration;
using ObleTo;
using Xunit;

namespace ObleTo.Tests
{
    // Server sync and admin edits (J7, J8), with this game acting as a client that the server
    // sends its configuration to.
    [Collection("plugin")]
    public sealed class SyncTests
    {
        private static ConfigEntry<bool> Entry => LNE_RaceServerConfig.AdminCanForceDisabledRaces;

        /// <summary>
        /// Single throws unless exactly one sync wrapper sits among the entry's tags.
        /// </summary>
        private static ServerSync.OwnConfigEntryBase Synced => Entry.Description.Tags.OfType<ServerSync.OwnConfigEntryBase>().Single();

        /// <summary>The server's push of Entry and the lock, as the ServerSync replacement sends it.</summary>
        private static void ServerSends(string version, bool admin, bool value)
        {
            ZPackage package = new ZPackage();
            // Layout: the version twice, the admin flag as "1" or "0", an entry count of 2, then
            // section, key and value for Entry and for the lock set to "On".
            foreach (string field in new[] { version, version, admin ? "1" : "0", "2",
                Entry.Definition.Section, Entry.Definition.Key, value ? "true" : "false",
                "01 - General", "Lock Configuration", "On" })
                package.Write(field);
            GameStandIn.InvokeRoutedRPCFrom(ZRoutedRpc.instance.GetServerPeerID(), "Norvalio.ObleTo ConfigSync", package);
        }

        private static void AsClient(System.Action act)
        {
            ZNet.m_isServer = false;
            try { act(); }
            finally
            {
                ZNet.m_isServer = true;
                // Clearing the kept local value and setting Value back to false leave the entry as
                // the next test expects it.
                Synced.LocalBaseValue = null;
                Entry.Value = false;
            }
        }

        [Fact]
        public void J7_AClientTakesTheServersValueKeepsItsOwnAsideAndCantEditALockedConfig()
        {
            Assert.EndsWith("[Synced with Server]", Entry.Description.Description);
            Assert.EndsWith("[Not Synced with Server]", LNE_RaceServerConfig.EnableDebugLogs.Description.Description);
            AsClient(() =>
            {
                // 1.0.7 does not match the 1.0.8 this build writes, so the push is not taken and
                // Value stays false.
                ServerSends("1.0.7", false, true);
                Assert.False(Entry.Value);

                ServerSends("1.0.8", false, true);
                Assert.True(Entry.Value);
                Assert.Equal(false, Synced.LocalBaseValue);

                // With the lock on and no admin flag the local write does not show; Value still
                // reads the server's true.
                Entry.Value = false;
                Assert.True(Entry.Value);
            });
        }

        [Fact]
        public void J8_AnAdminsEditGoesInThroughTheSyncedValueAndAPlayersDoesNot()
        {
            AsClient(() =>
            {
                ServerSends("1.0.8", true, true);
                // Sent with the admin flag, the edit goes in: Value and the kept local value both
                // turn false.
                Entry.SetSerializedValue("false");
                Assert.False(Entry.Value);
                Assert.Equal(false, Synced.LocalBaseValue);

                ServerSends("1.0.8", false, true);
                Entry.SetSerializedValue("false");
                Assert.True(Entry.Value);
            });
        }
    }
}
