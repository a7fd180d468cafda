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
            Plugin = Host.Program.Start(Root);
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
