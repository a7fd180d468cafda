/*
 * Implements an admin-only console command that clears the "Alma frágil" state from connected
 * players, or lists those players. A client sends the typed name to the server; the host skips
 * that hop and handles it locally. The server checks admin rights, builds a list of ready peers
 * plus any local player, and picks the matches. Each match is cleared directly when it is the
 * host's own character; otherwise the server sends an apply request with a ticket to that player's
 * peer. The peer clears its own character and acks, and the server turns the ack into a result for
 * the requester. Pending tickets expire after 15 seconds, checked once per second from the ZNet
 * update hook, and all handlers are registered again whenever a new ZRoutedRpc instance appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    [HarmonyPatch]
    internal static class LNE_FragileSoulAdminCommand
    {
        /// <summary>
        /// Every peer must register the same names. Request and Result travel between client and
        /// server, Apply goes from the server to a target's owner, and Ack comes back from that
        /// owner to the server.
        /// </summary>
        private const string RequestRpc = "LNE_AdminFragile_Request_V1";
        private const string ApplyRpc = "LNE_AdminFragile_Apply_V2";
        private const string AckRpc = "LNE_AdminFragile_Ack_V1";
        private const string ResultRpc = "LNE_AdminFragile_Result_V1";

        /// <summary>
        /// A server-side record of an apply sent to a remote player. It is keyed by ticket in
        /// Requests, and Expires is measured on the Time.unscaledTime clock.
        /// </summary>
        private sealed class Pending
        {
            internal long Requester;
            internal long Owner;
            internal string Name;
            internal float Expires;
        }

        /// <summary>
        /// A snapshot of one connected player. PlayerId is 0 when the character ZDO could not be
        /// read.
        /// </summary>
        private sealed class Target
        {
            internal long Owner;
            internal long PlayerId;
            internal ZDOID CharacterId;
            internal string Name;
        }

        /// <summary>
        /// Entries are added only by ResetTarget, which runs only on the server. They are removed
        /// by a matching ack or by the expiry sweep.
        /// </summary>
        private static readonly Dictionary<long, Pending> Requests = new Dictionary<long, Pending>();

        /// <summary>
        /// The instance the handlers were registered on. Comparing against it makes registration
        /// happen once per router.
        /// </summary>
        private static ZRoutedRpc _router;
        private static bool _commandRegistered;
        /// <summary>
        /// The ticket counter. Because it is pre-incremented, the first ticket after a reset is 1.
        /// </summary>
        private static long _sequence;
        private static float _nextSweep;

        /// <summary>
        /// The console command is registered only once per process. RPC registration may find no
        /// router yet, in which case the ZNet hooks retry it later.
        /// </summary>
        internal static void Init()
        {
            if (!_commandRegistered)
            {
                new Terminal.ConsoleCommand(
                    "lnealma",
                    "lnealma <nombre completo|ID|me|todos|lista> - elimina Alma frágil o muestra jugadores conectados (admin con devcommands).",
                    Execute);
                _commandRegistered = true;
            }

            EnsureRegistered();
        }

        private static void EnsureRegistered()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Stops here when there is no network yet, or when this router already has the
            // handlers, so they are never registered twice on one instance.
            if (router == null || router == _router)
                return;

            router.Register<string>(RequestRpc, RPC_Request);
            router.Register<long, ZDOID>(ApplyRpc, RPC_Apply);
            router.Register<long, bool>(AckRpc, RPC_Ack);
            router.Register<string>(ResultRpc, RPC_Result);
            _router = router;

            // Router identity changes when the world connection is recreated.
            Requests.Clear();
            _sequence = 0L;
            _nextSweep = 0f;
        }

        /// <summary>
        /// The Awake and Update postfixes retry registration, so the handlers get attached as soon
        /// as a router exists.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void NetworkAwake()
        {
            EnsureRegistered();
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        [HarmonyPostfix]
        private static void NetworkUpdate()
        {
            EnsureRegistered();
            // The sweep runs only on the server, and at most once per second.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.unscaledTime < _nextSweep)
                return;

            _nextSweep = Time.unscaledTime + 1f;
            // The expired keys are copied to an array first, because removing entries while
            // enumerating the dictionary would throw. For example, a ticket sent at t=100 expires
            // at 115; the first sweep at or after 115 removes it and tells the requester that no
            // reply came.
            foreach (long ticket in Requests.Where(p => p.Value.Expires <= Time.unscaledTime).Select(p => p.Key).ToArray())
            {
                Pending pending = Requests[ticket];
                Requests.Remove(ticket);
                Reply(pending.Requester, "Sin respuesta de " + pending.Name + ". Comprueba que ese jugador tenga esta misma DLL y siga conectado.");
            }
        }

        private static void Execute(Terminal.ConsoleEventArgs args)
        {
            // This is only a local gate. The server repeats the admin check in ProcessRequest.
            if (!LNE_CreatorLineages.IsLocalAdmin || !LNE_RaceCommandSystem.HasDevCommands())
            {
                args.Context.AddString("Solo un administrador o anfitrión con devcommands puede usar lnealma.");
                return;
            }

            // All arguments after the command name are joined, so names with spaces work, and
            // surrounding quotes are stripped. For example, `lnealma "Ana Maria"` gives `"Ana` and
            // `Maria"`, which are joined and trimmed to Ana Maria.
            string name = string.Join(" ", args.Args.Skip(1)).Trim().Trim('"').Trim();
            // The same 1–128 character bound is enforced again on the server.
            if (name.Length == 0 || name.Length > 128)
            {
                args.Context.AddString("Uso: lnealma Nombre Del Amigo | lnealma ID | lnealma me | lnealma todos | lnealma lista");
                return;
            }

            EnsureRegistered();
            if (_router == null || ZNet.instance == null)
            {
                args.Context.AddString("La conexión del mundo todavía no está lista.");
            }
            else if (ZNet.instance.IsServer())
            {
                // The host passes its own UID as the sender, and IsAdminSender always accepts that
                // UID.
                ProcessRequest(ZNet.GetUID(), name);
            }
            else
            {
                // Results for this request come back later through RPC_Result.
                _router.InvokeRoutedRPC(_router.GetServerPeerID(), RequestRpc, name);
                args.Context.AddString("Solicitud de reinicio de Alma frágil enviada para: " + name + ".");
            }
        }

        /// <summary>
        /// Returns false on any non-server peer. The host always counts as admin; any other peer
        /// must be ready and have its socket host name in the server's admin list.
        /// </summary>
        internal static bool IsAdminSender(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return false;
            if (sender == ZNet.GetUID()) return true;

            ZNetPeer peer = znet.GetPeer(sender);
            return peer != null && peer.IsReady() && peer.m_rpc != null && znet.m_adminList != null
                && znet.ListContainsId(znet.m_adminList, peer.m_rpc.GetSocket().GetHostName());
        }

        private static void RPC_Request(long sender, string name)
        {
            // A client receiving this request ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ProcessRequest(sender, name);
        }

        private static void ProcessRequest(long sender, string name)
        {
            // The admin check comes first, so a non-admin is rejected even for "lista".
            if (!IsAdminSender(sender))
            {
                Reply(sender, "Solicitud rechazada: no eres administrador del servidor.");
                return;
            }
            // The name is validated again here because the RPC payload comes from the network.
            // Invalid names get no reply.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 128) return;

            ZNet znet = ZNet.instance;
            // Only ready remote peers are included. The local player is added below, but only when
            // one exists.
            List<Target> targets = znet.GetPeers().Where(p => p != null && p.IsReady()).Select(p => new Target {
                Owner = p.m_uid, CharacterId = p.m_characterID, PlayerId = ResolvePlayerId(p.m_characterID), Name = p.m_playerName
            }).ToList();

            Player local = Player.m_localPlayer;
            if (local != null)
                targets.Add(new Target { Owner = ZNet.GetUID(), PlayerId = local.GetPlayerID(), CharacterId = znet.LocalPlayerCharacterID, Name = local.GetPlayerName() });

            // "lista" or "list" sends a header and then one Reply per target, so each player
            // appears as a separate message.
            if (name.Equals("lista", StringComparison.OrdinalIgnoreCase) || name.Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                Reply(sender, "Jugadores conectados detectados: " + targets.Count + ". Usa el nombre completo o el ID de conexión.");
                foreach (Target p in targets)
                    Reply(sender, "\"" + p.Name + "\" | conexión: " + p.Owner + (p.PlayerId != 0L ? " | personaje: " + p.PlayerId : "") + (p.CharacterId == ZDOID.None ? " | personaje todavía entrando" : ""));
                return;
            }

            bool self = name.Equals("me", StringComparison.OrdinalIgnoreCase);
            bool all = name.Equals("todos", StringComparison.OrdinalIgnoreCase) || name.Equals("all", StringComparison.OrdinalIgnoreCase) || name.Equals("global", StringComparison.OrdinalIgnoreCase);
            bool numeric = long.TryParse(name, out long id);
            List<Target> matched = all
                ? targets
                : targets.Where(p => self ? p.Owner == sender : numeric ? p.Owner == id || (p.PlayerId != 0L && p.PlayerId == id) : string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();

            // Single-target modes need exactly one match, while "all" only needs at least one. For
            // example, two players named "ana" are rejected and the admin is pointed to the
            // connection IDs.
            if (matched.Count == 0 || (!all && matched.Count > 1))
            {
                Reply(sender, matched.Count == 0
                    ? "Jugador conectado no encontrado: " + name + ". Usa lnealma lista para ver los nombres e ID."
                    : "Hay varios jugadores con ese nombre. Usa lnealma lista y luego su ID de conexión.");
                return;
            }

            if (all)
                Reply(sender, "Reinicio global de Alma frágil solicitado para " + matched.Count + " jugadores conectados. Se confirmará cada resultado.");

            foreach (Target target in matched)
                ResetTarget(sender, target);
        }

        /// <summary>
        /// Reads the player ID stored on the character's ZDO. It returns 0 when there is no
        /// character, no ZDOMan, or the ZDO is not loaded here.
        /// </summary>
        private static long ResolvePlayerId(ZDOID characterId)
        {
            if (characterId == ZDOID.None) return 0L;
            return ZDOMan.instance?.GetZDO(characterId)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
        }

        private static void ResetTarget(long sender, Target target)
        {
            ZNet znet = ZNet.instance;
            Player local = Player.m_localPlayer;
            // The peer is connected but has not spawned a character yet.
            if (target.CharacterId == ZDOID.None)
            {
                Reply(sender, "El jugador " + target.Name + " está conectado, pero su personaje todavía no está listo. Reintenta cuando aparezca en el mundo.");
                return;
            }

            // The host's own character is cleared immediately, with no ticket. This succeeds only
            // if the local character ID still equals the one in the snapshot.
            if (target.Owner == ZNet.GetUID())
            {
                bool ok = local != null && znet.LocalPlayerCharacterID == target.CharacterId && LNE_DraeneiNaaruSystem.ClearFragileSoulLocal(local);
                Reply(sender, ResultText(target.Name, ok));
                return;
            }

            // Remote targets get a new ticket and a 15-second deadline before Apply is sent to
            // their owner.
            long ticket = ++_sequence;
            Requests[ticket] = new Pending { Requester = sender, Owner = target.Owner, Name = target.Name, Expires = Time.unscaledTime + 15f };
            _router.InvokeRoutedRPC(target.Owner, ApplyRpc, ticket, target.CharacterId);
        }

        /// <summary>
        /// True only on a client, and only for messages coming from the server peer. On the host,
        /// the Apply and Result handlers therefore ignore every call, since the host uses the
        /// direct paths instead.
        /// </summary>
        private static bool IsFromServer(long sender) => ZNet.instance != null && _router != null && !ZNet.instance.IsServer() && sender == _router.GetServerPeerID();

        private static void RPC_Apply(long sender, long ticket, ZDOID characterId)
        {
            if (!IsFromServer(sender)) return;
            Player local = Player.m_localPlayer;
            // The owner clears its character only if its current character ID equals the one sent,
            // so a request aimed at an earlier character reports false.
            bool ok = local != null && characterId != ZDOID.None && ZNet.instance.LocalPlayerCharacterID == characterId && LNE_DraeneiNaaruSystem.ClearFragileSoulLocal(local);
            if (ok) local.Message(MessageHud.MessageType.TopLeft, "Un administrador eliminó tu tiempo de Alma frágil.");
            // The ack is sent even when clearing failed, so the server can report the failure.
            _router.InvokeRoutedRPC(_router.GetServerPeerID(), AckRpc, ticket, ok);
        }

        private static void RPC_Ack(long sender, long ticket, bool ok)
        {
            // Accepted only on the server, for a ticket that is still pending, and from the peer
            // the apply was sent to. An ack arriving after the sweep is dropped.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Requests.TryGetValue(ticket, out Pending pending) || pending.Owner != sender) return;
            Requests.Remove(ticket);
            Reply(pending.Requester, ResultText(pending.Name, ok));
        }

        private static string ResultText(string name, bool ok) => ok
            ? "Alma frágil eliminada de " + name + " (efecto y tiempo guardado)."
            : "No se pudo reiniciar Alma frágil de " + name + ": el personaje ya no está listo.";

        /// <summary>
        /// A result meant for this peer is shown locally; any other recipient gets it through the
        /// Result RPC.
        /// </summary>
        private static void Reply(long recipient, string message)
        {
            if (recipient == ZNet.GetUID()) ShowResult(message);
            else _router.InvokeRoutedRPC(recipient, ResultRpc, message);
        }

        private static void RPC_Result(long sender, string message)
        {
            // Results are shown only when they come from the server.
            if (IsFromServer(sender)) ShowResult(message);
        }

        /// <summary>
        /// The message goes to both the console and the top-left HUD, and either is skipped when it
        /// is missing.
        /// </summary>
        private static void ShowResult(string message)
        {
            Console.instance?.Print(message);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, message);
        }
    }
}
