using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ObleTo;
using ObleTo.UI;
using UnityEngine;
using Xunit;
using static ObleTo.Tests.CommandTests;

namespace ObleTo.Tests
{
    // The key-driven tools (J41 equipment fit editor, J42 Jotun rock calibration).
    [Collection("plugin")]
    public sealed class CommandEditorTests
    {
        private readonly PluginFixture _fixture;
        public CommandEditorTests(PluginFixture fixture) { _fixture = fixture; }

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Holds the optional modifier and the key for one frame, releases both, and runs a second
        /// frame. It returns only the messages added during the press.
        /// </summary>
        private static List<string> Press(KeyCode key, KeyCode modifier = KeyCode.None)
        {
            int start = GameStandIn.Messages.Count;
            if (modifier != KeyCode.None) Input.SetKey(modifier, true);
            Input.SetKey(key, true);
            EngineLoop.Frame();
            Input.SetKey(key, false);
            if (modifier != KeyCode.None) Input.SetKey(modifier, false);
            EngineLoop.Frame();
            return GameStandIn.Messages.Skip(start).ToList();
        }

        // ---- J41 ----

        private static string FitPath => Path.Combine(Paths.ConfigPath, "ObleTo.EquipmentFit.json");

        /// <summary>A one-handed weapon with an attach point, equipped in the right hand, and the fit file kept as it was.</summary>
        private static void WithFitTarget(Action<GameObject> act)
        {
            // An open game menu left by another test would take the key presses, so the test fails
            // early with a clear message.
            Assert.False(Menu.IsVisible(), "an earlier test left the game menu open");
            string[] files = { FitPath, FitPath + ".bak" };
            // Each file's text is kept, or null for a file that was missing. The finally block
            // writes the text back or deletes the file.
            string[] kept = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
            bool debug = LNE_RaceServerConfig.EnableDebugLogs.Value;
            var holder = new GameObject("_FitTestItems");
            holder.SetActive(false);
            var prefab = new GameObject("LNE_FitTestSword");
            prefab.transform.SetParent(holder.transform, false);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_fittestsword";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            drop.m_itemData.m_dropPrefab = prefab;
            // An "attach" child gives the weapon its attach point.
            new GameObject("attach").transform.SetParent(prefab.transform, false);
            ObjectDB.instance.m_items.Add(prefab);
            Local.GetInventory().AddItem(prefab, 1);
            ItemDrop.ItemData sword = Local.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_fittestsword");
            Local.EquipItem(sword);
            EngineLoop.Run(2);
            try { act(Local.m_visEquipment.m_rightItemInstance); }
            finally
            {
                // Closes the editor with Escape if the test left it open, before the sword is
                // removed.
                if (LNE_EquipmentFitEditor.IsOpen) Press(KeyCode.Escape);
                Local.UnequipItem(sword);
                Local.GetInventory().RemoveItem(sword);
                ObjectDB.instance.m_items.Remove(prefab);
                ObjectDB.instance.UpdateRegisters();
                UnityEngine.Object.DestroyImmediate(holder);
                for (int i = 0; i < files.Length; i++)
                {
                    if (kept[i] != null) File.WriteAllText(files[i], kept[i]);
                    else if (File.Exists(files[i])) File.Delete(files[i]);
                }
                // Debug logs are switched on only for the reload, then set back to the value saved
                // at the start.
                LNE_RaceServerConfig.EnableDebugLogs.Value = true;
                Type("lnefit reload");
                LNE_RaceServerConfig.EnableDebugLogs.Value = debug;
                EngineLoop.Run(2);
            }
        }

        [Fact]
        public void J41_TheFitEditorsKeysMoveTurnAndScaleTheItemAndEnterSavesTheFileWithABackup()
        {
            WithFitTarget(sword =>
            {
                LNE_RaceServerConfig.EnableDebugLogs.Value = true;
                // The command answers with a console message, and the editor is open only after
                // the next frame.
                Assert.Contains("[Console] Cierra la consola para abrir el editor de equipo.", Type("lnefit"));
                EngineLoop.Frame();
                Assert.True(LNE_EquipmentFitEditor.IsOpen);

                Vector3 position = sword.transform.localPosition;
                // The modifier key held with an arrow moves by 1 cm. R switches to rotation, where
                // the same press turns 5°, and T switches to scale, where PageUp adds 0.01 to z.
                Press(KeyCode.RightArrow, KeyCode.LeftControl);   // position mode: 1 cm to the right
                Press(KeyCode.R);
                Press(KeyCode.UpArrow, KeyCode.LeftControl);      // rotation mode: 5° about X
                Press(KeyCode.T);
                Press(KeyCode.PageUp);                            // scale mode: +0.01 on Z
                Assert.Equal(0.01f, Vector3.Distance(position, sword.transform.localPosition), 4);
                Assert.Equal(5f, Quaternion.Angle(Quaternion.identity, sword.transform.localRotation), 2);
                Assert.Equal(new Vector3(1f, 1f, 1.01f), sword.transform.localScale);

                // Enter saves the fit, and the JSON is checked for the item name, the slot and the
                // scale.
                Press(KeyCode.Return);
                string json = File.ReadAllText(FitPath);
                Assert.Contains("\"item\":\"LNE_FitTestSword\"", json);
                Assert.Contains("\"slot\":\"mano_derecha\"", json);
                Assert.Contains("\"scale\":{\"x\":1,\"y\":1,\"z\":1.01}", json);

                // Shift makes the step finer: 1.01 + 0.001 = 1.011. The second save keeps the
                // first file as .bak.
                Press(KeyCode.PageUp, KeyCode.LeftShift);         // a fine step, saved again: the first file is kept as .bak
                Press(KeyCode.KeypadEnter);
                Assert.Equal(json, File.ReadAllText(FitPath + ".bak"));
                Assert.Contains("\"z\":1.011", File.ReadAllText(FitPath));

                Press(KeyCode.Escape);
                Assert.False(LNE_EquipmentFitEditor.IsOpen);
                // Closed, the saved fit stays on the item.
                Assert.Equal(1.011f, sword.transform.localScale.z, 4);
            });
        }

        [Fact]
        public void J41_F8TogglesTheEditorOnlyWithDebugLogsAndLnefitTellsItsPath()
        {
            WithFitTarget(sword =>
            {
                // With debug logs off, the command refuses and F8 does not open the editor.
                LNE_RaceServerConfig.EnableDebugLogs.Value = false;
                Assert.Contains("[Console] LNE: activa Enable Debug Logs para usar el editor de ajuste de equipo.", Type("lnefit"));
                Press(KeyCode.F8);
                Assert.False(LNE_EquipmentFitEditor.IsOpen);

                LNE_RaceServerConfig.EnableDebugLogs.Value = true;
                // The path subcommand prints the fit file's full path.
                Assert.Contains("[Console] " + FitPath, Type("lnefit path"));
                Assert.Contains("[Console] LNE: ajustes recargados.", Type("lnefit reload"));
                // With debug logs on, F8 opens the editor and a second F8 closes it.
                Press(KeyCode.F8);
                Assert.True(LNE_EquipmentFitEditor.IsOpen);
                Press(KeyCode.F8);
                Assert.False(LNE_EquipmentFitEditor.IsOpen);
            });
        }

        [Fact]
        public void J41_WithNothingToFitTheEditorStaysClosed()
        {
            // The debug flag is saved and restored in the finally block, since this test has no
            // fit target.
            bool debug = LNE_RaceServerConfig.EnableDebugLogs.Value;
            LNE_RaceServerConfig.EnableDebugLogs.Value = true;
            try
            {
                Type("lnefit");
                Assert.False(Menu.IsVisible(), "an earlier test left the game menu open");
                int start = GameStandIn.Messages.Count;
                EngineLoop.Frame();
                Assert.False(LNE_EquipmentFitEditor.IsOpen);
                // With nothing equipped to fit, the next frame shows a centre message and the
                // editor stays closed.
                Assert.Contains("[Center] Equipa un casco, arma o escudo para ajustar.", GameStandIn.Messages.Skip(start));
            }
            finally { LNE_RaceServerConfig.EnableDebugLogs.Value = debug; }
        }

        // ---- J42 ----

        /// <summary>The rock the local Jotun holds (the throw's state is the system's own).</summary>
        private static GameObject HeldRock()
        {
            // Reads the Jotun system's private static table of active throws by reflection, keyed
            // by player. It then reads the held rock from the local player's throw state, so a
            // throw must be in progress.
            var throws = (System.Collections.IDictionary)typeof(LNE_JotunBoulderSystem)
                .GetField("ActiveThrowAnimations", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            object state = throws[Local];
            return (GameObject)state.GetType().GetField("HeldBoulder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(state);
        }

        [Fact]
        public void J42_DuringAJotunThrowTheCalibrationKeysTurnAndMoveTheHeldRockAndPrintIt()
        {
            Assert.False(Menu.IsVisible(), "an earlier test left the game menu open");
            // Cheats are on for the "jotun me" command. Twenty stones give the throw its
            // ammunition.
            Terminal.m_cheat = true;
            Type("jotun me");
            EngineLoop.Run(3);
            Local.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 20);
            try
            {
                // F6 prints nothing when no throw is running.
                Assert.Empty(Press(KeyCode.F6));   // no throw, no calibration
                Press(KeyCode.V);
                // The 60 frames move the throw far enough that a rock is held.
                EngineLoop.Run(60);
                GameObject rock = HeldRock();
                Assert.NotNull(rock);
                Quaternion held = rock.transform.rotation;
                Vector3 at = rock.transform.position;

                Assert.Contains("[Center] CALIBRACIÓN JOTUN: ACTIVADA", Press(KeyCode.F6));
                // LeftArrow lowers the yaw from 45 to 40 and turns the rock by 5°.
                Assert.Contains("[Center] BASE | Yaw | Yaw 40 | F 0.00 | L 0.07 | H 0.02", Press(KeyCode.LeftArrow));
                Assert.Equal(5f, Quaternion.Angle(held, rock.transform.rotation), 2);
                // Each arrow-type key shifts its axis by 0.02: forward goes 0 → 0.02, lateral 0.07
                // → 0.09 and height 0.02 → 0.04.
                Assert.Contains("[Center] BASE | Forward | Yaw 40 | F 0.02 | L 0.07 | H 0.02", Press(KeyCode.UpArrow));
                Assert.Contains("[Center] BASE | Lateral | Yaw 40 | F 0.02 | L 0.09 | H 0.02", Press(KeyCode.Home));
                Assert.Contains("[Center] BASE | Altura | Yaw 40 | F 0.02 | L 0.09 | H 0.04", Press(KeyCode.PageUp));
                Assert.NotEqual(at, rock.transform.position);
                // Insert prints the current values, and Delete returns to 45, 0, 0.07 and 0.02 and
                // restores the rock's rotation.
                Assert.Contains("[Center] BASE | Yaw 40 | Forward 0.02 | Lateral 0.09 | Altura 0.04", Press(KeyCode.Insert));
                Assert.Contains("[Center] BASE | RESET | Yaw 45 | F 0.00 | L 0.07 | H 0.02", Press(KeyCode.Delete));
                Assert.Equal(0f, Quaternion.Angle(held, rock.transform.rotation), 2);
                Assert.Contains("[Center] CALIBRACIÓN JOTUN: DESACTIVADA", Press(KeyCode.F6));
                // With calibration off, LeftArrow no longer prints calibration values.
                Assert.DoesNotContain(Press(KeyCode.LeftArrow), m => m.Contains("Yaw"));
            }
            finally
            {
                Press(KeyCode.V);
                // The matching stones are copied with ToList before the inventory is changed.
                foreach (ItemDrop.ItemData stone in Local.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone").ToList())
                    Local.GetInventory().RemoveItem(stone);
                Type("quitarraza me");
                Terminal.m_cheat = false;
            }
        }
    }
}
