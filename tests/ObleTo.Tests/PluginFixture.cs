using System;
using System.IO;
using ObleTo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleTo.Tests
{
    /// <summary>Starts the plug-in once, the way the host does, in a fresh BepInEx folder.</summary>
    public sealed class PluginFixture
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "obleto-tests-" + Guid.NewGuid().ToString("N"));
        public readonly ObleToPlugin Plugin;

        public PluginFixture()
        {
            // An earlier version's file and leftovers, for the start to reset and delete (J5).
            string config = Path.Combine(Root, "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "Norvalio.ObleTo.cfg"), "[01 - General]\nConfiguration Version = 1.0.7\nEnable Debug Logs = true\n");
            File.WriteAllText(Path.Combine(config, "ObleTo.General.cfg"), "");
            File.WriteAllText(Path.Combine(config, "Norvalio.ObleTo.cfg.bak"), "");
            // One seed, so the random rolls of a run are the same each time.
            UnityEngine.Random.InitState(1);
            Plugin = Host.Program.Start(Root);
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
