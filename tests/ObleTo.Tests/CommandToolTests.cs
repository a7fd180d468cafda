/*
 * Drives the plug-in's console commands by typing lines and by sending routed RPCs as if from
 * other peers, then checks both the state they change and the lines they print. Printed output is
 * taken as the slice of GameStandIn.Messages added during one action, so output from earlier steps
 * never reaches an assertion. Each test that flips a shared static (cheat flag, debug mode, admin
 * list, fit tuning, bone scales, seat preview or race) puts it back in a finally block, because
 * the tests in the plugin collection share one started plug-in and run one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObleTo;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using Xunit;
using static ObleTo.Tests.CommandTests;

namespace ObleTo.Tests
{
    // Console commands (J37–J40): the Fragile Soul reset between peers and the fit, bone and mount tools.
    [Collection("plugin")]
    public sealed class CommandToolTests
    {
        /// <summary>
        /// Custom data key holding the Fragile Soul time. Tests seed it with "999999", so a clear
        /// shows up as the key disappearing rather than as a changed value.
        /// </summary>
        private const string FragileKey = "LNE_DraeneiFragileUntil";
        private readonly PluginFixture _fixture;
        public CommandToolTests(PluginFixture fixture) { _fixture = fixture; }

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Returns only the lines added while act runs. With 12 messages already stored and two
        /// printed by act, start is 12 and Skip(12) yields those two. If act cleared the list, the
        /// slice would come back short.
        /// </summary>
        private static List<string> Shown(Action act)
        {
            int start = GameStandIn.Messages.Count;
            act();
            return GameStandIn.Messages.Skip(start).ToList();
        }

        // ---- J37 ----

        [Fact]
        public void J37_LnealmaClearsFragileSoulOnAnotherPlayerByApplyAckAndResult()
        {
            // Bob is a remote player on peer 5001. Typing the command on the local console must
            // reach Bob's side and come back within the one Type call: Bob's key is gone, Bob gets
            // the top-left notice, and the local console gets the confirmation.
            WithCheats(() => WithRemote("Bob", 5001L, bob =>
            {
                bob.m_customData[FragileKey] = "999999";
                List<string> shown = Type("lnealma Bob");
                Assert.False(bob.m_customData.ContainsKey(FragileKey));
                Assert.Contains("[TopLeft] Un administrador eliminó tu tiempo de Alma frágil.", shown);
                Assert.Contains("[Console] Alma frágil eliminada de Bob (efecto y tiempo guardado).", shown);
            }));
        }

        [Fact]
        public void J37_TheServerChecksTheRequestersAdminRightsAndRepliesToThem()
        {
            // No cheats here. The request arrives as a routed RPC sent by Bob's own peer with the
            // target "me", so the server judges Bob's rights, not the local player's. The first
            // try is refused and the key stays.
            WithRemote("Bob", 5002L, bob =>
            {
                bob.m_customData[FragileKey] = "999999";
                List<string> shown = Shown(() => GameStandIn.InvokeRoutedRPCFrom(5002L, "LNE_AdminFragile_Request_V1", "me"));
                Assert.Contains("[Console] Solicitud rechazada: no eres administrador del servidor.", shown);
                Assert.True(bob.m_customData.ContainsKey(FragileKey));

                // Adding Bob to the server admin list is the only change before the same request
                // is repeated. The finally takes him out again, so later tests don't find an extra
                // admin.
                ZNet.instance.m_adminList.Add("Bob");
                try
                {
                    shown = Shown(() => GameStandIn.InvokeRoutedRPCFrom(5002L, "LNE_AdminFragile_Request_V1", "me"));
                    Assert.False(bob.m_customData.ContainsKey(FragileKey));
                    Assert.Contains("[Console] Alma frágil eliminada de Bob (efecto y tiempo guardado).", shown);
                }
                finally { ZNet.instance.m_adminList.Remove("Bob"); }
            });
        }

        [Fact]
        public void J37_ATicketNobodyAnswersExpiresAfterFifteenSeconds()
        {
            const long peer = 5003L;
            // Ghost gets a peer entry on 5003 that stays registered after its player object is
            // destroyed. The command still finds a connected player, but no answer ever comes
            // back.
            Player ghost = GameStandIn.AddRemotePlayer("Ghost", peer);
            ZNetPeer entry = ZNet.instance.GetPeer(peer);
            // A peer without the plug-in: nothing on its side takes the Apply.
            UnityEngine.Object.DestroyImmediate(ghost.gameObject);
            try
            {
                // Issuing the command prints nothing that names Ghost right away; the timeout line
                // is the only reply expected.
                WithCheats(() => Assert.Empty(Type("lnealma Ghost").Where(m => m.Contains("Ghost"))));
                // Thirteen one-second frames must pass without the timeout line, and four more
                // (seventeen seconds in all) must bring it. This brackets the fifteen-second
                // expiry.
                Assert.DoesNotContain(Shown(() => EngineLoop.Run(13, 1f)), m => m.Contains("Sin respuesta"));
                Assert.Contains(Shown(() => EngineLoop.Run(4, 1f)), m => m == "[Console] Sin respuesta de Ghost. Comprueba que ese jugador tenga esta misma DLL y siga conectado.");
            }
            finally { ZNet.instance.RemovePeer(entry); }
        }

        [Fact]
        public void J37_LnealmaOnTheHostListsClearsItselfAndRefusesWrongInput()
        {
            // Outside cheat mode the local host is refused, even when it targets its own entry.
            Assert.Contains("[Console] Solo un administrador o anfitrión con devcommands puede usar lnealma.", Type("lnealma me"));
            WithCheats(() =>
            {
                // lista prints a header and then one line per connected player. The local player
                // is named "Player" and its line shows its own ZNet UID as the connection.
                List<string> shown = Type("lnealma lista");
                Assert.Contains(shown, m => m.StartsWith("[Console] Jugadores conectados detectados: "));
                Assert.Contains(shown, m => m.StartsWith("[Console] \"Player\" | conexión: " + ZNet.GetUID()));

                // With the target "me", the local player's own key is cleared and the confirmation
                // uses its name.
                Local.m_customData[FragileKey] = "999999";
                Assert.Contains("[Console] Alma frágil eliminada de Player (efecto y tiempo guardado).", Type("lnealma me"));
                Assert.False(Local.m_customData.ContainsKey(FragileKey));

                // No argument prints the usage line, and an unknown name prints the not-found
                // line; neither touches any custom data.
                Assert.Contains(Type("lnealma"), m => m.StartsWith("[Console] Uso: lnealma "));
                Assert.Contains(Type("lnealma Nadie"), m => m.StartsWith("[Console] Jugador conectado no encontrado: Nadie."));
            });
        }

        // ---- J38 ----

        /// <summary>Keeps the fit tuning as it was (its statics are the game-wide live values).</summary>
        private static void KeepingFitSettings(Action act)
        {
            // Collects every static float, bool or int field of LNE_RaceBonePositions, public or
            // not. Readonly and const fields are left out because SetValue can't write them back.
            // Fields of other types are not captured, so the item offsets are reset by their own
            // calls instead.
            FieldInfo[] fields = typeof(LNE_RaceBonePositions).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => !f.IsInitOnly && !f.IsLiteral && (f.FieldType == typeof(float) || f.FieldType == typeof(bool) || f.FieldType == typeof(int))).ToArray();
            // Values are stored in the same order as fields, so index i pairs each saved value
            // with its field on restore.
            object[] saved = fields.Select(f => f.GetValue(null)).ToArray();
            try { act(); }
            finally
            {
                // The offset resets run before the field loop, so if they touch any captured
                // field, the saved value still wins.
                LNE_RaceBonePositions.ResetHandItemOffsets();
                LNE_RaceBonePositions.ResetBackItemOffsets();
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
            }
        }

        [Fact]
        public void J38_LneraceSetsTheFitMultipliersClampedAndReportsThem()
        {
            KeepingFitSettings(() =>
            {
                // SettingsVersion is read first because each of these commands raises it by one:
                // the five lines here must give version + 5.
                int version = LNE_RaceBonePositions.SettingsVersion;
                // weapon 9 is clamped to 2.5, and helmetfwd -2 is clamped to -0.5; the helmetfwd
                // line goes through lnetauren and still lands on the same static. "lnerace off"
                // turns only armor fit off and leaves the earlier values in place.
                List<string> shown = Type("lnerace armor 1.2", "lnerace weapon 9", "lnetauren helmetfwd -2", "lnerace hairphys on", "lnerace off");
                Assert.Equal(1.2f, LNE_RaceBonePositions.ArmorInflate);
                Assert.Equal(2.5f, LNE_RaceBonePositions.WeaponScale);
                Assert.Equal(-0.5f, LNE_RaceBonePositions.HelmetForward);
                Assert.True(LNE_RaceBonePositions.HairPhysics);
                Assert.False(LNE_RaceBonePositions.ArmorFitEnabled);
                Assert.Equal(version + 5, LNE_RaceBonePositions.SettingsVersion);
                // The status line reports the whole tuning. The checked parts show off, armor 1.2,
                // the untouched armorhelmet 1, the clamped weapon 2.5 and hairphys on.
                Assert.Contains(shown, m => m.StartsWith("[Console] LNE razas (") && m.Contains(": off | armor 1.2 | armorhelmet 1 | weapon 2.5 |") && m.Contains("| hairphys on"));
            });
        }

        /// <summary>
        /// Each case runs reset first, so the expected value never depends on what earlier tests
        /// left. "chest 0" writes 0 into TorsoArmorOverride; "armor abc" can't be parsed, so
        /// ArmorInflate keeps its reset value of 1.04.
        /// </summary>
        [Theory]
        [InlineData("lnerace chest 0", "TorsoArmorOverride", 0f)]
        [InlineData("lnerace armor abc", "ArmorInflate", 1.04f)]
        public void J38_EachSubcommandSetsItsValue(string line, string field, float expected)
        {
            KeepingFitSettings(() =>
            {
                Type("lnerace reset", line);
                // The field is read by name through reflection, so one theory covers any float
                // setting.
                Assert.Equal(expected, (float)typeof(LNE_RaceBonePositions).GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null));
            });
        }

        [Fact]
        public void J38_ResetRestoresTheDefaultsAndHelmetdebugReports()
        {
            KeepingFitSettings(() =>
            {
                // Three settings are moved off their defaults, and reset must bring each one back:
                // ArmorInflate to 1.04, CapeMode to 1 after "cape hide", and SpineFlexOverride to
                // 0.
                Type("lnerace armor 1.3", "lnerace cape hide", "lnerace spine 0.5", "lnerace reset");
                Assert.Equal(1.04f, LNE_RaceBonePositions.ArmorInflate);
                Assert.Equal(1, LNE_RaceBonePositions.CapeMode);
                Assert.Equal(0f, LNE_RaceBonePositions.SpineFlexOverride);
                // helmetdebug prints exactly one line and leaves SettingsVersion as it was, so it
                // only reports.
                int version = LNE_RaceBonePositions.SettingsVersion;
                List<string> shown = Type("lnerace helmetdebug");
                Assert.Single(shown);
                Assert.Equal(version, LNE_RaceBonePositions.SettingsVersion);
            });
        }

        // ---- J39 ----

        [Fact]
        public void J39_LneboneScalesTheBonesOfTheRaceBodyAndResetsThem()
        {
            // Before debug mode is on, lnebone refuses every subcommand, list included.
            Assert.Contains("[Console] Solo disponible con devcommands para pruebas visuales.", Type("lnebone list"));
            Player.m_debugMode = true;
            // A race visual hangs under the body model's parent. Without a marked child there,
            // list reports that no humanoid race visual is active.
            Transform body = Local.m_visEquipment.m_bodyModel.transform.parent;
            Assert.Contains("[Console] No se encontró un visual racial humanoide activo. Los modelos testing no usan este modo todavía.", Type("lnebone list"));
            // The skin a race item attaches next to the body (the placeholder art has none).
            var skin = new GameObject("RaceSkin");
            skin.transform.SetParent(body, false);
            // The LNE_RaceBodyMarker component is what makes the command accept the body as a race
            // visual.
            skin.AddComponent<VisEquipmentPatches.LNE_RaceBodyMarker>();
            try
            {
                Transform head = Local.m_animator.GetBoneTransform(HumanBodyBones.Head);
                // The head's scale before any change; reset must return to exactly this value.
                Vector3 before = head.localScale;
                Assert.Contains(Type("lnebone list"), m => m.StartsWith("[Console] Huesos disponibles (") && m.Contains("Head"));
                // A single number scales all three axes: "head 1.2" gives (1.2, 1.2, 1.2).
                Assert.Contains("[Console] LNE Bone Test: Head = (1.2, 1.2, 1.2)", Type("lnebone head 1.2"));
                Assert.Equal(new Vector3(1.2f, 1.2f, 1.2f), head.localScale);
                Assert.Contains(Type("lnebone preset dvergr"), m => m.StartsWith("[Console] LNE Bone Test: "));
                // An unknown bone name is refused by name. The preset line above only has to
                // report; which bones it changes is not checked.
                Assert.Contains(Type("lnebone cola 2"), m => m.StartsWith("[Console] Hueso no reconocido: cola."));
                Assert.Contains("[Console] LNE Bone Test: escalas restauradas.", Type("lnebone reset"));
                Assert.Equal(before, head.localScale);
            }
            finally
            {
                // The finally repeats the reset so a failed assertion still leaves the bones at
                // their old scale. It then turns debug mode off and removes the marked child.
                Type("lnebone reset");
                Player.m_debugMode = false;
                UnityEngine.Object.DestroyImmediate(skin);
            }
        }

        // ---- J40 ----

        [Fact]
        public void J40_LnemountSetsMovesAndResetsTheLocalSeatOffset()
        {
            // Cheat mode plus "enano me" gives the local player the LNE_Enano shape, and the seat
            // preview is keyed by that shape.
            Terminal.m_cheat = true;
            Type("enano me");
            try
            {
                // pos sets the offset outright to (0, 0.1, -0.03), printed with three decimals.
                Assert.Contains("[Console] [LNE MountCal] Vista previa LOCAL aplicada a LNE_Enano: (0.000, 0.100, -0.030)", Type("lnemount pos 0 0.1 -0.03"));
                // up adds to Y only: 0.100 + 0.05 = 0.150.
                Assert.Contains("[Console] [LNE MountCal] Vista previa LOCAL aplicada a LNE_Enano: (0.000, 0.150, -0.030)", Type("lnemount up 0.05"));
                // move adds to each axis and accepts a comma as the decimal mark: X 0 + 0.02 =
                // 0.020, Y stays 0.150, and Z -0.03 + (-0.01) = -0.040.
                Assert.Contains("[Console] [LNE MountCal] Vista previa LOCAL aplicada a LNE_Enano: (0.020, 0.150, -0.040)", Type("lnemount move 0.02 0 -0,01"));
                // save prints the RaceSeatOffsets entry with the previewed offset written as
                // "LNE_Enano:0.020,0.150,-0.040".
                List<string> saved = Type("lnemount save");
                Assert.Contains(saved, m => m.StartsWith("[Console] [LNE MountCal] RaceSeatOffsets = ") && m.Contains("LNE_Enano:0.020,0.150,-0.040"));
                // After reset the preview is dropped, so info shows the server config source
                // again.
                Assert.Contains("[Console] [LNE MountCal] Previsualizacion restaurada para LNE_Enano.", Type("lnemount reset"));
                Assert.Contains(Type("lnemount info"), m => m.Contains("Prefab/Forma=LNE_Enano | CONFIG SERVIDOR"));
            }
            finally { Type("lnemount reset", "quitarraza me"); Terminal.m_cheat = false; }
        }

        [Fact]
        public void J40_LnemountRefusesBadNumbersFarOffsetsAndUnknownWords()
        {
            Terminal.m_cheat = true;
            Type("enano me");
            try
            {
                // A word where a number belongs prints the pos usage instead of moving anything.
                Assert.Contains("[Console] [LNE MountCal] Uso: lnemount pos 0 0.10 -0.03", Type("lnemount pos 0 x 0"));
                // down takes only positive meters, so -1 is refused with its usage line.
                Assert.Contains("[Console] [LNE MountCal] Uso: lnemount down 0.05  (metros positivos)", Type("lnemount down -1"));
                // Y = 6 lies outside the range of ±5 m and is refused.
                Assert.Contains("[Console] [LNE MountCal] Error: offset fuera del rango de -5 a +5 metros.", Type("lnemount pos 0 6 0"));
                Assert.Contains("[Console] [LNE MountCal] Comando desconocido. Usa: lnemount help", Type("lnemount vuela"));
                Assert.Contains(Type("lnemount help"), m => m.StartsWith("[Console] [LNE MountCal] lnemount pos X Y Z"));
                // None of the refused lines applied a preview, so info still shows the server
                // config.
                Assert.Contains(Type("lnemount info"), m => m.Contains("CONFIG SERVIDOR"));
            }
            finally { Type("quitarraza me"); Terminal.m_cheat = false; }
        }
    }
}
