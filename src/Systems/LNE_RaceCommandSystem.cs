/*
 * Registers the console commands that let an admin with devcommands give or remove a player's
 * race. It also adds cheat commands that refill the local player's racial resource or reset
 * Draenei cooldowns, and a chat hook that turns typed codes into a race choice or a race reset.
 * Init must run first: it reads the synced config, fills CommandToRace from AllRaces, and
 * registers one console command per map key. A command aimed at the local player is applied
 * directly. For any other player, a routed RPC goes to the server peer, which checks the sender
 * and forwards it to the peer owning that player's ZDO, and that peer runs EquipRaceLocal or
 * RemoveRaceLocal. The RPC handlers are tied to whichever ZRoutedRpc instance exists, so commands,
 * the chat prefix and player spawn all call RegisterRpcIfNeeded again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.UI;
using UnityEngine;

namespace ObleTo.Systems
{
    public static class LNE_RaceCommandSystem
    {
        /// <summary>
        /// Route names used both when invoking and when registering the handlers, so every peer
        /// must register the same strings for a forwarded call to be received.
        /// </summary>
        private const string RpcEquipRace = "LNE_RaceCommand_EquipRace";
        private const string RpcRemoveRace = "LNE_RaceCommand_RemoveRace";

        /// <summary>
        /// Localization keys resolved through L and LF; when a key has no translation, the Spanish
        /// text passed next to it at each call site is shown instead.
        /// </summary>
        private const string LocConsoleRacesDescription = "$lne_command_razas_description";
        private const string LocConsoleRacesAvailable = "$lne_command_razas_available";
        private const string LocConsoleUseAdmin = "$lne_command_use_admin";
        private const string LocConsoleExampleSelf = "$lne_command_example_self";
        private const string LocConsoleExamplePlayer = "$lne_command_example_player";
        private const string LocConsoleRemoveHelp = "$lne_command_remove_help";
        private const string LocConsoleRemoveDescription = "$lne_command_quitarraza_description";
        private const string LocConsoleOnlyAdmin = "$lne_command_only_admin";
        private const string LocConsoleUseRemove = "$lne_command_use_remove";
        private const string LocConsoleUseRace = "$lne_command_use_race";
        private const string LocConsolePlayerNotFound = "$lne_command_player_not_found";
        private const string LocConsoleCouldNotRemove = "$lne_command_could_not_remove";
        private const string LocConsoleRaceRemovedFrom = "$lne_command_race_removed_from";
        private const string LocConsoleCouldNotEquip = "$lne_command_could_not_equip";
        private const string LocConsolePlayerNowRace = "$lne_command_player_now_race";
        private const string LocMessageRaceDefined = "$lne_command_race_defined";
        private const string LocMessageRaceDefineFailed = "$lne_command_race_define_failed";
        private const string LocMessageRaceRemoved = "$lne_command_race_removed";
        private const string LocMessageRaceRemoveFailed = "$lne_command_race_remove_failed";
        private const string LocMessageAlreadyChosen = "$lne_command_already_chosen";
        private const string LocRaceCommandDescription = "$lne_command_race_description";
        private const string LocRaceDisabledByServer = "$lne_command_race_disabled_by_server";

        private static ConfigEntry<string> LockedPlayersLegacy;
        /// <summary>
        /// Synced chat code that resets the local player's race; it stays null until Init runs,
        /// which is why the chat prefix checks it for null before comparing.
        /// </summary>
        private static ConfigEntry<string> ResetSecretCode;

        /// <summary>
        /// One selectable race: Command is its main console name, Aliases are extra console names,
        /// PrefabName is the value given to the server config checks and the lock system, and
        /// SecretCode is what a player types in chat to pick it.
        /// </summary>
        private sealed class RaceDef
        {
            public string Command;
            public string DisplayName;
            public string PrefabName;
            public string SecretCode;
            public string[] Aliases;
            public RaceDef(string command, string displayName, string prefabName, string secretCode, params string[] aliases)
            {
                Command = command;
                DisplayName = displayName;
                PrefabName = prefabName;
                SecretCode = secretCode;
                // A null aliases array becomes empty so BuildCommandMap can loop over Aliases
                // without a null check.
                Aliases = aliases ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Maps every command name and alias, ignoring case, to its race; "Enano", "enano" and
        /// "dwarf" all resolve to the same RaceDef.
        /// </summary>
        private static readonly Dictionary<string, RaceDef> CommandToRace = new Dictionary<string, RaceDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// List order matters: the "razas" listing follows it, GetRaceFromSecretCode returns the
        /// first race whose code matches, and in BuildCommandMap a name repeated here would end up
        /// pointing at the later race.
        /// </summary>
        private static readonly List<RaceDef> AllRaces = new List<RaceDef>
        {
            new RaceDef("orcovil", "Orcovil", "LNE_Orcovil", "lne_orcovil_01"),
            new RaceDef("orcoverde", "Orco Verde", "LNE_Orcoverde", "lne_orcoverde_01", "orc"),
            new RaceDef("orcotradicional", "Orco Verde tradicional", "LNE_Orctraditional", "LNE_Orctraditional_02", "LNE_Orctraditional"),
            new RaceDef("urukai", "Urukai", "LNE_OrcoUrukai", "lne_urukai_01", "orcourukai", "orcoUrukai"),
            new RaceDef("troll", "Troll", "LNE_Troll", "lne_troll_01"),
            new RaceDef("altoelfo", "Alto Elfo", "LNE_potionelf", "lne_altoelfo_01", "elfo", "highelf"),
            new RaceDef("elfobosqueoscuro", "Elfo del Bosque Oscuro", "LNE_potionelfodelbosqueoscuro", "lne_elfobosque_01", "elfobosque", "nightelf"),
            new RaceDef("elfooscuro", "Elfo Oscuro", "LNE_potionelfdark", "lne_elfooscuro_01", "elfonegro", "darkelf"),
            new RaceDef("enano", "Enano", "LNE_Enano", "lne_enano_01", "anao", "dwarf"),
            new RaceDef("nomuerto", "No Muerto", "LNE_Nomuerto", "lne_nomuerto_01", "undead"),
            new RaceDef("draugr", "Draugr", "LNE_Draugr", "lne_draugr_01"),
            new RaceDef("ulfbjorn", "Ulfbjorn", "LNE_Ulfbjorn", "lne_ulfbjorn_01", "oso", "bear"),
            new RaceDef("tiefling", "Tiefling", "LNE_Tiefling", "lne_tiefling_01"),
            new RaceDef("mirmidon", "Mirmidón", "LNE_Mirmidon", "lne_mirmidon_01", "myrmidon"),
            new RaceDef("naga", "Naga", "LNE_Naga", "lne_naga_01"),
            new RaceDef("muspelheim", "Muspelheim", "LNE_Muspelheim", "lne_muspelheim_01", "muspel"),
            new RaceDef("niflborn", "Niflborn", "LNE_Niflborn", "lne_niflborn_01", "niflheim"),
            new RaceDef("jotun", "Jotun", "LNE_Jotun", "lne_jotun_01", "jotunn"),
            new RaceDef("draconiano", "Draconiano", "LNE_Draconian", "lne_draconiano_01", "draconian"),
            new RaceDef("draenei", "Draenei", "LNE_Draenei", "lne_draenei_01"),
            new RaceDef("goblin", "Goblin", "LNE_Goblin", "lne_goblin_01"),
            new RaceDef("goblinhumanoide", "Goblin Humanoide", "LNE_GoblinHumanoid", "lne_goblinhumanoide_01", "semigoblin", "humanoidgoblin"),
            new RaceDef("fuling", "Fuling", "LNE_FulingRace", "lne_fuling_01"),
            new RaceDef("trollnatural", "Troll Natural", "LNE_TrollRace", "lne_trollnatural_01", "naturaltroll"),
            new RaceDef("elven", "Elven", "LNE_ELvenrace", "lne_elven_01"),
            new RaceDef("krigen", "Krigen", "LNE_Krigen", "lne_krigen_01"),
            new RaceDef("tauren", "Tauren", "LNE_Tauren", "lne_tauren_01"),
            new RaceDef("minotauro", "Minotauro", "LNE_Minotaur", "lne_minotauro_01", "minotaur"),
            new RaceDef("humano", "Humano", "LNE_HUMAN", "lne_humano_01", "human"),
            new RaceDef("midgar", "Midgar", "LNE_MIDGAR", "lne_midgar_01", "midgard", "midgardiano"),
            new RaceDef("eterno", "Eterno", "LNE_Eternal", "lne_eterno_01", "eternal"),
            new RaceDef("hombrelobo", "Hombre Lobo", "LNE_Werewolf", "lne_hombrelobo_01", "werewolf", "licántropo", "licantropo"),
            new RaceDef("nightfeeder", "Nightfeeder", "LNE_nightfeeder", "lne_nightfeeder_01", "feeder", "night")
        };

        /// <summary>
        /// Call order matters: the config entries are created before any command can read them, and
        /// BuildCommandMap must fill the map before RegisterConsoleCommands walks it. The final
        /// RegisterRpcIfNeeded does nothing if ZRoutedRpc does not exist yet; the later calls from
        /// commands, chat and OnSpawned cover that case.
        /// </summary>
        public static void Init(ObleToPlugin plugin)
        {
            // Estos campos se conservan para no romper llamadas existentes, pero ya NO controlan el bloqueo.
            // El bloqueo real por jugador se guarda en Character.m_customData y se sincroniza por ZDO.
            LockedPlayersLegacy = plugin.SyncedConfig<string>(
                "Racial Commands",
                "PlayersBloqueados",
                "",
                new ConfigDescription(
                    "LEGACY: antes se usaba para bloquear razas por comando. Ahora el bloqueo real se guarda en m_customData.",
                    null
                ),
                true
            );
            // Synced from the server, so every client compares chat input against the same reset
            // code; the comparison trims the input and ignores case.
            ResetSecretCode = plugin.SyncedConfig<string>(
                "Racial Commands",
                "CodigoSecretoReset",
                "lne_reset_race_777",
                new ConfigDescription(
                    "Código secreto que permite al jugador borrar su raza, eliminar el ítem racial y volver a elegir.",
                    null
                ),
                true
            );

            BuildCommandMap();
            RegisterConsoleCommands();
            LNE_CreatorLineages.RegisterAdminCommand();
            LNE_RaceBoneScaleTesting.RegisterConsoleCommand();
            LNE_FragileSoulAdminCommand.Init();
            RegisterRpcIfNeeded();
        }

        private static void BuildCommandMap()
        {
            // Clearing first means a second Init rebuilds the map from AllRaces alone instead of
            // keeping stale entries.
            CommandToRace.Clear();

            foreach (RaceDef race in AllRaces)
            {
                // The indexer overwrites instead of throwing, so a command or alias that repeats
                // an existing key silently retargets it to this race.
                CommandToRace[race.Command] = race;

                foreach (string alias in race.Aliases)
                {
                    // Blank aliases are skipped because a blank name could not be typed as a
                    // console command.
                    if (string.IsNullOrWhiteSpace(alias))
                        continue;

                    CommandToRace[alias] = race;
                }
            }
        }

        private static void RegisterConsoleCommands()
        {
            // Guards against registering one name twice; it uses the same case-insensitive
            // comparer as the map, so "Orc" and "orc" count as one name.
            HashSet<string> registeredCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, RaceDef> pair in CommandToRace)
            {
                string commandName = pair.Key;
                RaceDef race = pair.Value;

                if (!registeredCommands.Add(commandName))
                    continue;

                RegisterRaceCommand(commandName, race);
            }

            // "razas" has no admin check: any player can list the races and read the usage lines.
            new Terminal.ConsoleCommand(
                "razas",
                L(LocConsoleRacesDescription, "Muestra las razas disponibles de ObleTo."),
                args =>
                {
                    args.Context.AddString(L(LocConsoleRacesAvailable, "Razas disponibles:"));
                    foreach (RaceDef race in AllRaces)
                    {
                        // Un servidor puede dejar una raza técnicamente cargada pero no disponible
                        // para ningún jugador. Se oculta también en las ayudas del comando "razas".
                        if (!LNE_RaceServerConfig.IsRaceEnabled(race.PrefabName))
                            continue;

                        args.Context.AddString("- " + race.Command + " = " + race.DisplayName);
                    }

                    args.Context.AddString(L(LocConsoleUseAdmin, "Uso admin: raza me o raza NombreDelPlayer"));
                    args.Context.AddString(L(LocConsoleExampleSelf, "Ejemplo: orcovil me"));
                    args.Context.AddString(L(LocConsoleExamplePlayer, "Ejemplo: enano NombreDelPlayer"));
                    args.Context.AddString(L(LocConsoleRemoveHelp, "Para quitar raza: quitarraza me o quitarraza NombreDelPlayer"));
                }
            );

            new Terminal.ConsoleCommand(
                "quitarraza",
                L(LocConsoleRemoveDescription, "quitarraza me o quitarraza NombreDelPlayer"),
                args =>
                {
                    // Re-arms the RPC handlers in case the ZRoutedRpc instance was recreated since
                    // the last registration, for example after reconnecting.
                    RegisterRpcIfNeeded();

                    if (!HasDevCommands())
                    {
                        args.Context.AddString(L(LocConsoleOnlyAdmin, "Solo ADM con devcommands puede usar este comando."));
                        return;
                    }

                    // Args[0] is the command name itself, so at least one more word is needed to
                    // name a target.
                    if (args.Args.Length < 2)
                    {
                        args.Context.AddString(L(LocConsoleUseRemove, "Uso: quitarraza me o quitarraza NombreDelPlayer"));
                        return;
                    }

                    Player target = GetTargetPlayer(args);
                    if (target == null)
                    {
                        args.Context.AddString(L(LocConsolePlayerNotFound, "Player no encontrado."));
                        return;
                    }

                    bool removed;
                    // A local target is changed in place without any RPC; a remote one goes
                    // through the server and the owning client.
                    if (target == Player.m_localPlayer)
                        removed = RemoveRaceLocal(true);
                    else
                        removed = SendRemoveRaceRpc(target, true);

                    // For a remote target, true only means the RPC was sent, not that the owning
                    // client applied the removal.
                    if (!removed)
                    {
                        args.Context.AddString(L(LocConsoleCouldNotRemove, "No se pudo quitar la raza."));
                        return;
                    }

                    // Si el admin se aplica el comando a sí mismo, el cambio es inmediato en su propio cliente
                    // (Player.m_localPlayer es el target) y el mensaje "eliminada" ya salió por RemoveRaceLocal.
                    // Para un jugador remoto se envía un RPC routed y el mensaje lo ve el propio jugador
                    // cuando su cliente aplica el borrado.
                    if (target == Player.m_localPlayer)
                        args.Context.AddString(LF(LocConsoleRaceRemovedFrom, "Raza eliminada/desbloqueada de {0}.", target.GetPlayerName()));
                    else
                        args.Context.AddString(
                            "Orden enviada a " + target.GetPlayerName() +
                            ": en su pantalla debe salir \"Tu raza fue eliminada\". " +
                            "Si no sale, que escriba cualquier cosa en el chat y repite el comando."
                        );
                }
            );

            // Comando cheat para pruebas: rellena el recurso racial del jugador local (estimulantes,
            // ranciabrasas y similares) sin esperar a generarlo. Nombres alternativos: lnerellenar y lnefill.
            RegisterResourceFillCommand("lnerellenar");
            // Both names register the same handler, so they behave identically.
            RegisterResourceFillCommand("lnefill");
            // Same for the two cooldown command names: each builds a separate command bound to
            // ExecuteDraeneiCooldownReset.
            RegisterDraeneiCooldownCommand("lnecd");
            RegisterDraeneiCooldownCommand("lneresetcooldown");
        }

        private static void RegisterDraeneiCooldownCommand(string command)
        {
            new Terminal.ConsoleCommand(
                command,
                command + " [todo|habilidades|global] - reinicia recargas del draenei local (admin con devcommands).",
                ExecuteDraeneiCooldownReset
            );
        }

        /// <summary>
        /// Resets the Draenei cooldowns of the local player only; the mode word picks which
        /// cooldowns are cleared.
        /// </summary>
        private static void ExecuteDraeneiCooldownReset(Terminal.ConsoleEventArgs args)
        {
            // Stricter than the other commands: the player must be a local admin according to
            // LNE_CreatorLineages and must also have devcommands or cheats on.
            if (!LNE_CreatorLineages.IsLocalAdmin || !HasDevCommands())
            {
                args.Context.AddString("Solo un administrador o anfitrión con devcommands puede reiniciar las recargas.");
                return;
            }

            string mode = args.Args.Length >= 2 ? args.Args[1].Trim().ToLowerInvariant() : "todo";
            bool skills = mode == "todo" || mode == "all" || mode == "habilidades" || mode == "skills";
            bool global = mode == "todo" || mode == "all" || mode == "global";
            if (args.Args.Length > 2 || (!skills && !global))
            {
                args.Context.AddString("Uso: lnecd [todo|habilidades|global]. Sin argumento reinicia ambas recargas.");
                return;
            }

            // When the reset call returns false, the message assumes the local player is missing
            // or is not a Draenei.
            if (!LNE_DraeneiNaaruSystem.TryResetCooldownsForAdmin(Player.m_localPlayer, skills, global))
            {
                args.Context.AddString("Debes tener un jugador local con la raza Draenei equipada.");
                return;
            }

            // The message matches the two flags, so the player can see which cooldowns were
            // cleared and which were kept.
            args.Context.AddString(
                skills && global
                    ? "Draenei: recargas de habilidades, Intervención y bloqueo de Luz agotada reiniciados."
                    : skills
                        ? "Draenei: recargas de habilidades e Intervención reiniciadas. Luz agotada se conserva."
                        : "Draenei: bloqueo global de Luz agotada eliminado. Las recargas de habilidades se conservan.");
        }

        /// <summary>
        /// Registers one refill command under the given name; the keyword after it picks the racial
        /// resource, and some resources accept an amount after the keyword.
        /// </summary>
        private static void RegisterResourceFillCommand(string command)
        {
            new Terminal.ConsoleCommand(
                command,
                command + " [orcovil|nilborn|orcfury|brasas [cantidad]] - rellena el recurso racial del jugador local.",
                args =>
                {
                    if (!HasDevCommands()) { args.Context.AddString(L(LocConsoleOnlyAdmin, "Solo ADM con devcommands puede usar este comando.")); return; }
                    Player player = Player.m_localPlayer;
                    if (player == null) { args.Context.AddString("El jugador local todavía no está listo."); return; }
                    // No argument leaves mode empty, which triggers the race auto-detection
                    // further down.
                    string mode = args.Args.Length >= 2 ? args.Args[1].Trim().ToLowerInvariant() : "";
                    // Each flag checks a set of Spanish and English keywords; a keyword outside
                    // every set leaves all flags false and ends at the usage line.
                    bool fillOrcovil = mode == "orcovil" || mode == "fel" || mode == "corrupcion" || mode == "corrupción";
                    bool fillNiflborn = mode == "nilborn" || mode == "niflborn" || mode == "frost" || mode == "escarcha";
                    bool fillOrcRace = mode == "orcfury" || mode == "fury" || mode == "furia" || mode == "orc";
                    bool fillTiefling = mode == "brasas" || mode == "embers" || mode == "tiefling";
                    bool fillDraenei = mode == "luz" || mode == "light" || mode == "draenei";
                    bool fillMyrmidon = mode == "viscosidad" || mode == "viscosity" || mode == "baba" || mode == "mirmidon" || mode == "myrmidon";
                    bool fillNightElf = mode == "gracia" || mode == "grace" || mode == "elune" || mode == "luna" || mode == "lunar" || mode == "elfo" || mode == "nightelf";
                    // Auto-detection marks at most one flag: each check runs only when all earlier
                    // ones are false, giving the priority Orcovil, Niflborn, orc, Tiefling,
                    // Draenei, Myrmidon, night elf. Example: a Niflborn player who is not Orcovil
                    // gets only fillNiflborn set.
                    if (string.IsNullOrWhiteSpace(mode))
                    {
                        fillOrcovil = LNE_OrcovilFelEnergySystem.IsOrcovil(player);
                        fillNiflborn = !fillOrcovil && LNE_NiflbornPermafrostSystem.IsNiflborn(player);
                        fillOrcRace = !fillOrcovil && !fillNiflborn && LNE_OrcFurySystem.IsSupportedOrc(player);
                        fillTiefling = !fillOrcovil && !fillNiflborn && !fillOrcRace && LNE_TieflingInfernalSystem.IsTiefling(player);
                        fillDraenei = !fillOrcovil && !fillNiflborn && !fillOrcRace && !fillTiefling && LNE_DraeneiNaaruSystem.IsDraenei(player);
                        fillMyrmidon = !fillOrcovil && !fillNiflborn && !fillOrcRace && !fillTiefling && !fillDraenei && LNE_MyrmidonViscositySystem.IsMyrmidon(player);
                        fillNightElf = !fillOrcovil && !fillNiflborn && !fillOrcRace && !fillTiefling && !fillDraenei && !fillMyrmidon && LNE_DarkForestElfSystem.IsElf(player);
                    }
                    // The Orcovil and Niflborn branches ignore a third argument; only the later
                    // branches read an optional amount.
                    if (fillOrcovil)
                    {
                        if (!LNE_OrcovilFelEnergySystem.TryFillEnergyForAdmin(player, out float energy))
                        {
                            args.Context.AddString("Debes tener equipada la raza Orcovil para rellenar su Corrupción Vil.");
                            return;
                        }
                        args.Context.AddString("Corrupción Vil rellenada: " + energy.ToString("0.##") + ".");
                        return;
                    }
                    if (fillNiflborn)
                    {
                        if (!LNE_NiflbornPermafrostSystem.TryFillFrostForAdmin(player, out float frost))
                        {
                            args.Context.AddString("Debes tener equipada la raza Niflborn para rellenar su Escarcha.");
                            return;
                        }
                        args.Context.AddString("Escarcha rellenada: " + frost.ToString("0.##") + ".");
                        return;
                    }
                    if (fillOrcRace)
                    {
                        // The amount stays -1 unless a third argument parses. The invariant
                        // culture means "2.5" parses on any system locale, while "2,5" fails and
                        // leaves -1.
                        float value = -1f;
                        if (args.Args.Length >= 3 && float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float parsed)) value = parsed;
                        // Failure is reported as the player not having a compatible orc race,
                        // based only on the false return of the fill call.
                        if (!LNE_OrcFurySystem.TryFillFuryForAdmin(player, value, out float fury))
                        {
                            args.Context.AddString("Debes tener equipada una raza orca compatible para rellenar su Furia.");
                            return;
                        }
                        args.Context.AddString("Furia orca: " + fury.ToString("0.##") + ".");
                        return;
                    }
                    if (fillTiefling)
                    {
                        float value = -1f;
                        if (args.Args.Length >= 3 && float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float parsed)) value = parsed;
                        if (!LNE_TieflingInfernalSystem.TryFillEmbersForAdmin(player, value, out float embers))
                        {
                            args.Context.AddString("Debes tener equipada la raza Tiefling para rellenar sus Brasas del Legado.");
                            return;
                        }
                        args.Context.AddString("Brasas del Legado: " + embers.ToString("0.##") + ".");
                        return;
                    }
                    if (fillDraenei)
                    {
                        float value = -1f;
                        if (args.Args.Length >= 3 && float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float parsed)) value = parsed;
                        if (!LNE_DraeneiNaaruSystem.TryFillLightForAdmin(player, value, out float light))
                        {
                            args.Context.AddString("Debes tener equipada la raza Draenei para rellenar su Luz.");
                            return;
                        }
                        args.Context.AddString("Luz: " + light.ToString("0.##") + ".");
                        return;
                    }
                    if (fillMyrmidon)
                    {
                        float value = -1f;
                        if (args.Args.Length >= 3 && float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float parsed)) value = parsed;
                        if (!LNE_MyrmidonViscositySystem.TryFillViscosityForAdmin(player, value, out float viscosity))
                        {
                            args.Context.AddString("Debes tener equipada la raza Myrmidón para rellenar su Viscosidad.");
                            return;
                        }
                        args.Context.AddString("Viscosidad: " + viscosity.ToString("0.##") + ".");
                        return;
                    }
                    if (fillNightElf)
                    {
                        float value = -1f;
                        if (args.Args.Length >= 3 && float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float parsed)) value = parsed;
                        if (!LNE_DarkForestElfSystem.TryFillGraceForAdmin(player, value, out float grace))
                        {
                            args.Context.AddString("Debes tener equipada la raza Elfo del Bosque Oscuro para rellenar su Gracia lunar.");
                            return;
                        }
                        args.Context.AddString("Gracia lunar: " + grace.ToString("0.##") + ".");
                        return;
                    }
                    // Reached when the keyword matches no resource, or when auto-detection found
                    // none of the supported races on the local player.
                    args.Context.AddString("Uso: " + command + " [orcovil|nilborn|orcfury|brasas|luz|viscosidad|gracia]. Sin argumento detecta tu raza actual.");
                }
            );
        }

        /// <summary>
        /// Each map key gets its own command, and the lambda captures its RaceDef, so an alias such
        /// as "dwarf" acts exactly like "enano".
        /// </summary>
        private static void RegisterRaceCommand(string command, RaceDef race)
        {
            new Terminal.ConsoleCommand(
                command,
                LF(LocRaceCommandDescription, "{0} me o {0} NombreDelPlayer", command),
                args =>
                {
                    // Re-arms the handlers first so that a remote equip request sent below can be
                    // received on this peer as well.
                    RegisterRpcIfNeeded();

                    if (!HasDevCommands())
                    {
                        args.Context.AddString(L(LocConsoleOnlyAdmin, "Solo ADM con devcommands puede usar este comando."));
                        return;
                    }

                    // The server config is checked before the target is even parsed;
                    // CanUseRaceByServerConfig also lets it pass when the admin-force setting is
                    // on.
                    if (!CanUseRaceByServerConfig(race.PrefabName))
                    {
                        args.Context.AddString(LF(
                            LocRaceDisabledByServer,
                            "La raza {0} está bloqueada por la configuración del servidor.",
                            race.DisplayName
                        ));
                        return;
                    }

                    // Uso básico:
                    // raza
                    if (args.Args.Length < 2)
                    {
                        args.Context.AddString("Uso: " + LF(LocRaceCommandDescription, "{0} me o {0} NombreDelPlayer", command));
                        return;
                    }

                    // A missing target and a name matching no loaded player both return null and
                    // produce the same message.
                    Player target = GetTargetPlayer(args);
                    if (target == null)
                    {
                        args.Context.AddString(L(LocConsolePlayerNotFound, "Player no encontrado."));
                        return;
                    }

                    bool sent;
                    // Both paths pass lockPlayer as true, so an admin assignment always goes
                    // through the forced lock in EquipRaceLocal.
                    if (target == Player.m_localPlayer)
                        sent = EquipRaceLocal(race.PrefabName, race.DisplayName, true);
                    else
                        sent = SendEquipRaceRpc(target, race, true);

                    if (!sent)
                    {
                        args.Context.AddString(LF(LocConsoleCouldNotEquip, "No se pudo equipar la raza {0}.", race.DisplayName));
                        return;
                    }

                    // For a remote target this message prints as soon as the RPC is sent; the
                    // owning client can still refuse, for example through its own server config
                    // check.
                    args.Context.AddString(LF(LocConsolePlayerNowRace, "{0} ahora es {1}.", target.GetPlayerName(), race.DisplayName));
                }
            );
        }

        /// <summary>
        /// Texto que viene de la localización activa de Valheim. Si un idioma no tiene esa clave
        /// todavía, se usa una cadena neutral para que no aparezcan claves crudas en ningún HUD.
        /// </summary>
        private static string L(string key, string fallback)
        {
            // An empty key skips the localization lookup and returns the fallback text.
            if (string.IsNullOrWhiteSpace(key))
                return fallback ?? "";

            try
            {
                if (Localization.instance != null)
                {
                    string localized = Localization.instance.Localize(key);
                    // A result equal to the key, ignoring case, counts as untranslated, so the
                    // fallback is used instead of showing a raw "$lne_..." key.
                    if (!string.IsNullOrWhiteSpace(localized)
                        && !string.Equals(localized, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return localized;
                    }
                }
            }
            catch
            {
                // En escenas sin Localization inicializada se usa el fallback neutral.
            }

            // The fallback wins when one is given; the key is returned only when both lookup and
            // fallback fail.
            return fallback ?? key;
        }

        /// <summary>
        /// Formats the localized text; a translation whose placeholders don't match the arguments
        /// returns the unformatted text instead of throwing.
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            string text = L(key, fallback);
            try
            {
                return args != null && args.Length > 0
                    ? string.Format(text, args)
                    : text;
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// True when the race is enabled, or when the admin-force setting exists and is on.
        /// EquipRaceLocal also calls this on the target's client, so that client evaluates the
        /// setting again.
        /// </summary>
        private static bool CanUseRaceByServerConfig(string prefabName)
        {
            return LNE_RaceServerConfig.IsRaceEnabled(prefabName)
                || (LNE_RaceServerConfig.AdminCanForceDisabledRaces != null
                    && LNE_RaceServerConfig.AdminCanForceDisabledRaces.Value);
        }

        /// <summary>
        /// Resolves the target from the words after the command name, so names with spaces work:
        /// "enano Juan Perez" searches for "Juan Perez".
        /// </summary>
        private static Player GetTargetPlayer(Terminal.ConsoleEventArgs args)
        {
            // Admite playerID y nombre:
            // raza 123456789 | raza NombreDelPlayer | raza me
            string typedName = string.Join(" ", args.Args.Skip(1)).Trim();
            if (typedName.Equals("me", StringComparison.OrdinalIgnoreCase))
                return Player.m_localPlayer;

            // playerID exacto
            if (long.TryParse(typedName, out long typedId))
            {
                Player byID = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == typedId);
                if (byID != null)
                    return byID;
            }

            // Nombre exacto sin distinguir mayúsculas/minúsculas.
            return Player.GetAllPlayers().FirstOrDefault(p =>
                p != null && p.GetPlayerName().Equals(typedName, StringComparison.OrdinalIgnoreCase)
            );
        }

        /// <summary>
        /// Returns false without sending when the target has no valid network view, no RPC instance
        /// exists, the ZDO is missing or it has no owner (0). True means sent, not applied.
        /// </summary>
        private static bool SendEquipRaceRpc(Player target, RaceDef race, bool lockPlayer)
        {
            if (target == null)
                return false;

            if (target.m_nview == null || !target.m_nview.IsValid())
                return false;

            if (ZRoutedRpc.instance == null)
                return false;

            ZDO zdo = target.m_nview.GetZDO();
            if (zdo == null)
                return false;

            long owner = zdo.GetOwner();
            if (owner == 0L)
                return false;

            // Sent to the server peer rather than the owner directly; the owner ID travels as the
            // last parameter so the server can forward the call to the right client.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcEquipRace, race.PrefabName, race.DisplayName, lockPlayer, owner);
            return true;
        }

        /// <summary>
        /// Same preconditions as SendEquipRaceRpc, but it carries only the unlock flag and the
        /// owner ID.
        /// </summary>
        private static bool SendRemoveRaceRpc(Player target, bool unlockPlayer)
        {
            if (target == null)
                return false;

            if (target.m_nview == null || !target.m_nview.IsValid())
                return false;

            if (ZRoutedRpc.instance == null)
                return false;

            ZDO zdo = target.m_nview.GetZDO();
            if (zdo == null)
                return false;

            long owner = zdo.GetOwner();
            if (owner == 0L)
                return false;

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcRemoveRace, unlockPlayer, owner);
            return true;
        }

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on; a different or new
        /// instance triggers registration again.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;

        /// <summary>
        /// Registra los handlers de los RPC de equipar y quitar raza.
        /// El handler se auto-re-arma si la instancia de ZRoutedRpc del cliente cambia o se recrea.
        /// </summary>
        private static void RegisterRpcIfNeeded()
        {
            ZRoutedRpc instance = ZRoutedRpc.instance;
            if (instance == null)
                return;

            // Returning early on the same instance keeps each route from being registered twice on
            // it.
            if (ReferenceEquals(instance, _registeredRpc))
                return;

            instance.Register<string, string, bool, long>(RpcEquipRace, RPC_EquipRace);
            instance.Register<bool, long>(RpcRemoveRace, RPC_RemoveRace);
            _registeredRpc = instance;
        }

        /// <summary>
        /// RPC que los admins envían al servidor vía SendEquipRaceRpc. El servidor comprueba que el emisor es admin
        /// y lo reenvía al cliente dueño del jugador, que sólo lo aplica si llega del servidor.
        /// </summary>
        private static void RPC_EquipRace(long sender, string prefabName, string displayName, bool lockPlayer, long owner)
        {
            // Accepts the call only from an admin per IsAdminSender or from the server peer; a
            // forwarded call reaching the owner client comes from the server, so it passes this
            // check there.
            if (!LNE_FragileSoulAdminCommand.IsAdminSender(sender) && sender != ZRoutedRpc.instance.GetServerPeerID())
                return;
            // Routing hop: admin client A sends to server S; on S the owner B is not S's UID, so S
            // forwards to B; on B the owner equals its own UID, so the race is applied there. If
            // the server itself owns the player, it applies the race directly.
            if (owner != ZNet.GetUID())
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcEquipRace, prefabName, displayName, lockPlayer, owner);
            else
                EquipRaceLocal(prefabName, displayName, lockPlayer);
        }

        /// <summary>
        /// RPC reactivo para quitar raza (borrar bloqueo + remover todos los items raciales del inventario).
        /// </summary>
        private static void RPC_RemoveRace(long sender, bool unlockPlayer, long owner)
        {
            // Same sender check and forwarding as RPC_EquipRace, but the owning client runs
            // RemoveRaceLocal.
            if (!LNE_FragileSoulAdminCommand.IsAdminSender(sender) && sender != ZRoutedRpc.instance.GetServerPeerID())
                return;
            if (owner != ZNet.GetUID())
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcRemoveRace, unlockPlayer, owner);
            else
                RemoveRaceLocal(unlockPlayer);
        }

        /// <summary>
        /// Aplica la raza al player local (lo que llega por RPC). Con bloqueo usa AdminForceSetLocalRace del LockSystem.
        /// El mensaje de confirmación SIEMPRE se muestra desde el cliente afectado, para que el target lo vea.
        /// </summary>
        private static bool EquipRaceLocal(string prefabName, string displayName, bool lockPlayer)
        {
            // Always acts on the local player, so this must run on the client that owns the
            // target, which the RPC forwarding ensures.
            Player player = Player.m_localPlayer;
            if (player == null)
                return false;

            // The owning client checks the server config again and shows the refusal on its own
            // screen.
            if (!CanUseRaceByServerConfig(prefabName))
            {
                player.Message(MessageHud.MessageType.Center,
                    LF(
                        LocRaceDisabledByServer,
                        "La raza {0} está bloqueada por la configuración del servidor.",
                        displayName
                    ),
                    0, null);
                return false;
            }

            if (lockPlayer)
            {
                // The forced lock path shows its success or failure message on this client, so the
                // affected player sees it.
                bool ok = LNE_RaceLockSystem.AdminForceSetLocalRace(player, prefabName, false);
                if (ok)
                {
                    player.Message(MessageHud.MessageType.Center,
                        LF(LocMessageRaceDefined, "Raza definida: {0}", displayName), 0, null);
                    return true;
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center,
                        LF(LocMessageRaceDefineFailed, "No se pudo definir la raza: {0}", displayName), 0, null);
                    return false;
                }
            }

            // Sin bloqueo forzado: selección normal de raza.
            bool selected = LNE_RaceLockSystem.TrySelectRace(prefabName, out string msg);
            if (!string.IsNullOrWhiteSpace(msg))
                player.Message(MessageHud.MessageType.Center, msg, 0, null);
            return selected;
        }

        /// <summary>
        /// Quita la raza del player local y borra todos los ítems raciales de su inventario.
        /// </summary>
        private static bool RemoveRaceLocal(bool unlockPlayer)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return false;

            // showMessage is false because this method prints its own success or failure message
            // just below, so the player sees only one message.
            bool ok = LNE_RaceLockSystem.AdminUnlockLocalRace(player, removeRaceItem: true, showMessage: false);
            player.Message(MessageHud.MessageType.Center,
                ok ? L(LocMessageRaceRemoved, "Tu raza fue eliminada. Ya puedes elegir otra.") : L(LocMessageRaceRemoveFailed, "No se pudo eliminar tu raza."),
                0, null);
            return ok;
        }

        /// <summary>
        /// Chat code path for the player's own choice: it refuses when a race is already locked,
        /// and it checks only IsRaceEnabled, so the admin-force setting does not apply here.
        /// </summary>
        private static void TransformLocalPlayerFromSecretCode(RaceDef race)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            if (LNE_RaceLockSystem.HasLockedRace(player))
            {
                player.Message(MessageHud.MessageType.Center, L(LocMessageAlreadyChosen, "Ya elegiste tu raza."), 0, null);
                return;
            }
            if (!LNE_RaceServerConfig.IsRaceEnabled(race.PrefabName))
            {
                player.Message(MessageHud.MessageType.Center,
                    LF(LocRaceDisabledByServer, "La raza {0} está bloqueada por la configuración del servidor.", race.DisplayName),
                    0, null);
                return;
            }

            bool selected = LNE_RaceLockSystem.TrySelectRace(race.PrefabName, out string msg);
            if (!string.IsNullOrWhiteSpace(msg))
                player.Message(MessageHud.MessageType.Center, msg, 0, null);
            if (selected)
                player.Message(MessageHud.MessageType.Center, LF(LocMessageRaceDefined, "Raza definida: {0}", race.DisplayName), 0, null);
        }

        /// <summary>
        /// Compares the whole chat line with each race's code, ignoring case, and returns the first
        /// match in AllRaces order.
        /// </summary>
        private static RaceDef GetRaceFromSecretCode(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            foreach (RaceDef race in AllRaces)
            {
                if (text.Equals(race.SecretCode, StringComparison.OrdinalIgnoreCase))
                    return race;
            }

            return null;
        }

        /// <summary>
        /// Looks up four static flags by reflection and returns true as soon as one is set.
        /// </summary>
        public static bool HasDevCommands()
        {
            return GetBool("Terminal", "m_cheat")
                || GetBool("Console", "m_cheat")
                || GetBool("Terminal", "m_devcommands")
                || GetBool("Console", "m_devcommands");
        }

        /// <summary>
        /// Returns false when the type or the field cannot be found, or when the field value is not
        /// a true bool.
        /// </summary>
        private static bool GetBool(string typeName, string fieldName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null)
                return false;

            FieldInfo field = AccessTools.Field(type, fieldName);
            if (field == null)
                return false;

            object value = field.GetValue(null);
            return value is bool b && b;
        }

        /// <summary>
        /// The prefix runs before Chat.InputText; returning false skips the original method, so a
        /// matched code is never sent as a chat message.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "InputText")]
        private static class ChatSecretCodePatch
        {
            private static bool Prefix(Chat __instance)
            {
                RegisterRpcIfNeeded();

                // The input field is read by reflection, and a missing field yields empty text, so
                // normal chat simply continues.
                object input = GetTerminalInput(__instance);
                string text = GetInputText(input).Trim();
                // The reset code is checked before the race codes, so it takes effect even if a
                // race code happened to have the same text.
                if (ResetSecretCode != null && text.Equals(ResetSecretCode.Value, StringComparison.OrdinalIgnoreCase))
                {
                    RemoveRaceLocal(true);
                    // The input is cleared so the code does not stay in the chat box.
                    SetInputText(input, "");
                    return false;
                }
                RaceDef race = GetRaceFromSecretCode(text);
                // Text that matches no code returns true, and the message goes through normal
                // chat.
                if (race == null)
                    return true;

                TransformLocalPlayerFromSecretCode(race);
                SetInputText(input, "");
                return false;
            }

            private static object GetTerminalInput(Chat chat)
            {
                if (chat == null)
                    return null;

                // Reads m_input as declared on Terminal, using the Chat instance as the object.
                FieldInfo inputTextField = AccessTools.Field(typeof(Terminal), "m_input");
                if (inputTextField == null)
                    return null;

                return inputTextField.GetValue(chat);
            }

            private static string GetInputText(object input)
            {
                if (input == null)
                    return "";

                // The text property is found by name, lowercase first and then capitalized; a
                // missing property or a null value yields "".
                PropertyInfo textProperty = input.GetType().GetProperty("text") ?? input.GetType().GetProperty("Text");
                return textProperty != null ? textProperty.GetValue(input)?.ToString() ?? "" : "";
            }

            private static void SetInputText(object input, string value)
            {
                if (input == null)
                    return;

                PropertyInfo textProperty = input.GetType().GetProperty("text") ?? input.GetType().GetProperty("Text");
                // Writes only when the property exists and has a setter; otherwise the input is
                // left as it was.
                if (textProperty != null && textProperty.CanWrite)
                    textProperty.SetValue(input, value);
            }
        }

        /// <summary>
        /// Hook extra: en algunos clientes Awake/ClientAwake puede correr antes de que ZRoutedRpc
        /// esté disponible. Con este Postfix al spawnear al player nos aseguramos de que el handler
        /// esté registrado antes de aceptar un comando del admin.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class RegisterRpcOnSpawnPatch
        {
            /// <summary>
            /// Registers the RPC handlers again after the player spawns, in case no ZRoutedRpc
            /// instance existed when Init ran.
            /// </summary>
            private static void Postfix()
            {
                RegisterRpcIfNeeded();
            }
        }

    }
}
