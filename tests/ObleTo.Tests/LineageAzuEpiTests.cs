using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using AzuEPI.Game.PlayerPreview;
using AzuExtendedPlayerInventory;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // J29 and J30: the optional inventory plug-in's "Racial" slot and character preview. The shared world was started by a loader
    // without that plug-in, so this starts the plug-in once more, in a load context of its own (its
    // own engine, game and loader; only Harmony and the test runner are shared), with a loader that has it.
    [Collection("plugin")]
    public sealed class LineageAzuEpiTests
    {
        public LineageAzuEpiTests(PluginFixture fixture)
        {
        }

        private static string[] _seen;

        /// <summary>Starts the second world once and returns what it saw.</summary>
        private static string[] Seen()
        {
            if (_seen != null) return _seen;
            string dir = Path.GetDirectoryName(typeof(LineageAzuEpiTests).Assembly.Location);
            string root = Path.Combine(Path.GetTempPath(), "obleto-azuepi-" + Guid.NewGuid().ToString("N"));
            var context = new SeparateStart(dir);
            Type world = context.LoadFromAssemblyPath(Path.Combine(dir, "ObleTo.Tests.dll")).GetType(typeof(AzuEpiWorld).FullName);
            _seen = (string[])world.GetMethod(nameof(AzuEpiWorld.Run)).Invoke(null, new object[] { root });
            return _seen;
        }

        [Fact]
        public void J29_WithTheInventoryPluginLoadedTheLineageShowsInTheRacialSlot()
        {
            Assert.Equal(new[] { "Racial", "LNE_Enano", "True", "False", "1" }, Seen().Take(5));
            // The shared world (no inventory plug-in) registered no slot.
            Assert.Empty(API.Slots);
        }

        [Fact]
        public void J30_TheInventoryPreviewMirrorsTheRaceAndItsLooks()
        {
            // Race keys and race model on the preview body, then a look change copied on the next refresh.
            Assert.Equal(new[] { "LNE_Enano", "LNE_Enano".GetStableHashCode().ToString(), "True", "3" }, Seen().Skip(5));
        }

        private sealed class SeparateStart : AssemblyLoadContext
        {
            private readonly string _dir;

            public SeparateStart(string dir) : base("obleto-azuepi") => _dir = dir;

            protected override Assembly Load(AssemblyName name)
            {
                // The test runner and Harmony (whose code generator is process-wide) are shared; the rest is a copy of its own.
                if (name.Name.StartsWith("xunit", StringComparison.Ordinal) || name.Name == "0Harmony") return null;
                string path = Path.Combine(_dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }

    /// <summary>Runs inside the separate load context: a loader with the inventory plug-in, then a player drinking a lineage.</summary>
    public static class AzuEpiWorld
    {
        public static string[] Run(string root)
        {
            // The loader has the inventory plug-in: its assembly is loaded before the plug-ins start.
            Chainloader.PluginInfos["Azumatt.AzuExtendedPlayerInventory"] = new PluginInfo();
            GC.KeepAlive(typeof(PlayerPreviewManager).Assembly);
            Host.Program.Start(root);
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("LNE_Enano"), 1);
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            ItemDrop.ItemData lineage = inventory.GetAllItems().Single(i => i.m_dropPrefab.name == "LNE_Enano");
            ItemDrop.ItemData wood = inventory.GetAllItems().Single(i => i.m_dropPrefab.name == "Wood");
            player.UseItem(inventory, lineage, true);
            EngineLoop.Run(2);

            API.Slot slot = API.Slots.Single(s => s.Name == "Racial");
            ItemDrop.ItemData shown = slot.GetItem(player);

            // The inventory opens with its character preview.
            new GameObject("AzuEPI_CharacterPanel").AddComponent<AzuEPICharacterPanel>();
            EngineLoop.Frame();
            PlayerPreviewManager.ShowPlayerPreview();
            Player preview = AzuEPICharacterPanel.playerPreviewComp;
            string race = preview.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string r) ? r : "";
            string hash = preview.m_customData.TryGetValue("LNE_CurrentRaceHash", out string h) ? h : "";
            var controller = preview.GetComponent<ObleTo.Systems.LNE_RaceVisualController>();
            bool raceModel = controller != null && (int)AccessTools.Field(controller.GetType(), "_currentRaceHash").GetValue(controller) == "LNE_Enano".GetStableHashCode();
            player.m_customData["LNE_TrollAppearance_v1"] = "3";
            EngineLoop.Run(20);
            PlayerPreviewManager.TryRefresh();
            string look = preview.m_customData.TryGetValue("LNE_TrollAppearance_v1", out string l) ? l : "";

            return new[]
            {
                slot.Name, shown?.m_dropPrefab?.name, slot.IsValid(shown).ToString(), slot.IsValid(wood).ToString(),
                API.Slots.Count.ToString(), race, hash, raceModel.ToString(), look
            };
        }
    }
}
