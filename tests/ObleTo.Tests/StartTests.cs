/*
 * Checks that starting the plug-in under PluginFixture wrote its config file, registered its
 * items, piece, a race status effect and two console commands, that engine frames arm a routed
 * announcement RPC, and that each Harmony patch class in the plug-in assembly has been applied.
 * The "plugin" collection makes xUnit run these tests one after another with the other classes
 * that share it, because they all act on the same started game.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ObleTo;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    [Collection("plugin")]
    public sealed class StartTests
    {
        private readonly PluginFixture _fixture;

        public StartTests(PluginFixture fixture) => _fixture = fixture;

        [Fact]
        public void J1_StartWritesTheConfigAndRegistersItemsEffectsCommandsAndThePiece()
        {
            // The file name is fixed under BepInEx's config folder; if start-up never wrote it,
            // ReadAllText throws and the test fails here.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Norvalio.ObleTo.cfg"));
            Assert.Contains("[01 - General]", cfg);
            Assert.Contains("Configuration Version = 1.0.8", cfg);
            foreach (string prefab in new[] { "LNE_MIDGAR", "LNE_Botlereset", "LNE_Werewolf", "LNE_DrowPoison", "LNE_DrowPoisonMatriarch" })
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(prefab));
            Assert.NotNull(ZNetScene.instance.GetPrefab("LNE_MIRRORRACE"));
            Assert.Contains(ObjectDB.instance.m_StatusEffects, se => se != null && se.name == "SE_RaceHuman");
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("LNE_MIDGAR").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect);
            Assert.True(Terminal.commands.ContainsKey("razas"));
            Assert.True(Terminal.commands.ContainsKey("quitarraza"));
        }

        [Fact]
        public void J2_FrameTicksArmTheMasterworkAnnouncementRpc()
        {
            // Two frames run before the call, since the claim under test is that frame ticks arm
            // the RPC's handler.
            EngineLoop.Run(2);
            ZPackage package = new ZPackage();
            // The fields go in the order the announcement reads them; the expected text is built
            // from the first three, and the last is empty.
            foreach (string field in new[] { "forged", "Durin", "Iron Sword", "" }) package.Write(field);
            GameStandIn.InvokeRoutedRPCFrom(ZNet.GetUID(), "LNE_RPC_DwarfMasterworkAnnouncement", package);
            Assert.Contains(GameStandIn.Messages, m => m.Contains("The dwarf Durin has forged a Masterwork: Iron Sword"));
        }

        [Fact]
        public void J3_EveryPatchClassIsApplied()
        {
            // Gathers the declaring type of every prefix, postfix, transpiler and finalizer owned
            // by the plug-in's Harmony id; the set counts a class that patches several methods
            // once.
            var owned = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == "Norvalio.ObleTo")
                .Select(patch => patch.PatchMethod.DeclaringType)
                .ToHashSet();
            Type[] patchClasses = typeof(ObleToPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>(false).Any() && AccessTools.GetDeclaredMethods(t).Any(IsPatchMethod))
                .ToArray();
            // A floor on the count keeps an empty reflection result from passing the Empty check
            // below.
            Assert.True(patchClasses.Length > 250);
            // A class is left out only where its own Prepare says so.
            Type[] missing = patchClasses.Where(t => !owned.Contains(t) && !PrepareDeclines(t)).ToArray();
            Assert.Empty(missing);
        }

        private static bool IsPatchMethod(MethodInfo m) =>
            new[] { "Prefix", "Postfix", "Transpiler", "Finalizer" }.Contains(m.Name)
            || m.GetCustomAttributes().Any(a => a is HarmonyPrefix || a is HarmonyPostfix || a is HarmonyTranspiler || a is HarmonyFinalizer);

        /// <summary>
        /// Calls the class's static Prepare with null for each parameter and reports a decline only
        /// when it returns false; a class with no Prepare, or whose Prepare returns anything else,
        /// must be among the owned ones.
        /// </summary>
        private static bool PrepareDeclines(Type type)
        {
            MethodInfo prepare = AccessTools.Method(type, "Prepare");
            if (prepare == null) return false;
            object[] args = prepare.GetParameters().Select(p => (object)null).ToArray();
            return prepare.Invoke(null, args) is bool ok && !ok;
        }
    }
}
