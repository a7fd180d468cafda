/*
 * Sends a centered announcement to every player when a Masterwork item is forged or named.
 * AnnounceForged or AnnounceNamed checks the item and packs the event type, forge id, item name
 * and custom name into a ZPackage. A host handles that package on the spot; a client routes it to
 * the server peer. The server re-reads and cleans the fields, takes the player name from the
 * sending peer rather than the payload, drops repeats, and broadcasts to all peers. Each receiver
 * accepts the broadcast only from the server peer and shows a localized message to its local
 * player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_DwarfMasterworkAnnouncements
    {
        /// <summary>
        /// Both sides register these names in EnsureRegistered, and requests and broadcasts are
        /// matched by them.
        /// </summary>
        private const string RequestRpc = "LNE_RPC_DwarfMasterworkRequest";
        private const string AnnouncementRpc = "LNE_RPC_DwarfMasterworkAnnouncement";
        /// <summary>
        /// The event type is the first field of every package, and the server rejects any value
        /// other than these two.
        /// </summary>
        private const string ForgedEvent = "forged";
        private const string NamedEvent = "named";
        /// <summary>
        /// Caps the repeat memory: once more distinct ids arrive, the oldest are forgotten and
        /// could be announced again.
        /// </summary>
        private const int MaximumRememberedEvents = 2048;

        /// <summary>
        /// Holds "type:forgeId" ids already broadcast by the server; the ordinal comparer makes
        /// them case-sensitive.
        /// </summary>
        private static readonly HashSet<string> BroadcastEvents =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Keeps the same ids in arrival order so RememberEvent can evict the oldest from
        /// BroadcastEvents.
        /// </summary>
        private static readonly Queue<string> BroadcastEventOrder =
            new Queue<string>();

        /// <summary>
        /// The router the handlers were registered on; it is null until the first successful
        /// registration. When ZRoutedRpc.instance becomes a different object, registration runs
        /// again on that object.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;

        /// <summary>
        /// Only Masterwork-quality items pass; the forge id keys repeat detection and the custom
        /// name is sent empty.
        /// </summary>
        internal static void AnnounceForged(ItemDrop.ItemData item, Player crafter)
        {
            Log("AnnounceForged invocado | item=" + (item?.m_shared?.m_name ?? "<null>") +
                " | calidad=" + (item != null
                    ? LNE_DwarfRacialPassive.GetForgeQuality(item).ToString()
                    : "<null>") +
                " | jugador=" + SafePlayerName(crafter));

            if (item?.m_shared == null || crafter == null ||
                LNE_DwarfRacialPassive.GetForgeQuality(item) !=
                    LNE_DwarfRacialPassive.DwarfForgeQuality.Masterwork)
            {
                LogWarning("AnnounceForged cancelado: datos inválidos o no es Obra Maestra.");
                return;
            }
            // The crafter is not serialized; on the host path SendRequest reads it for the name,
            // and the server otherwise resolves the name from the peer.
            SendRequest(ForgedEvent,
                LNE_DwarfRacialPassive.GetForgeId(item),
                item.m_shared.m_name ?? "",
                "",
                crafter);
        }

        internal static void AnnounceNamed(ItemDrop.ItemData item, Player crafter)
        {
            Log("AnnounceNamed invocado | item=" + (item?.m_shared?.m_name ?? "<null>") +
                " | nombre=" + LNE_DwarfRacialPassive.GetCustomName(item) +
                " | jugador=" + SafePlayerName(crafter));

            // Naming is announced only when the item already reports a Masterwork name, so the
            // caller must store the name before calling this.
            if (item?.m_shared == null || crafter == null ||
                !LNE_DwarfRacialPassive.IsMasterworkNamed(item))
            {
                LogWarning("AnnounceNamed cancelado: datos inválidos o la pieza no figura bautizada.");
                return;
            }
            SendRequest(NamedEvent,
                LNE_DwarfRacialPassive.GetForgeId(item),
                item.m_shared.m_name ?? "",
                LNE_DwarfRacialPassive.GetCustomName(item),
                crafter);
        }

        /// <summary>
        /// Runs once per router instance; calling it again with the same router returns early.
        /// Registering on a new router also clears the repeat memory.
        /// </summary>
        internal static void EnsureRegistered()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null) return;
            if (ReferenceEquals(router, _registeredRouter)) return;

            try
            {
                router.Register<ZPackage>(RequestRpc, RPC_RequestAnnouncement);
                router.Register<ZPackage>(AnnouncementRpc, RPC_Announcement);
                // Stored only after both Register calls succeed, so a failure leaves the field
                // unchanged and the next call retries.
                _registeredRouter = router;
                BroadcastEvents.Clear();
                BroadcastEventOrder.Clear();
                Log("RPC registrados correctamente | servidor=" +
                    (ZNet.instance != null && ZNet.instance.IsServer()) +
                    " | serverPeer=" + router.GetServerPeerID());
            }
            catch (Exception exception)
            {
                LogWarning("No se pudieron registrar los RPC: " + exception);
            }
        }

        private static void SendRequest(string eventType, string forgeId,
            string itemName, string customName, Player crafter)
        {
            // Registering here means the first announcement works even if nothing registered
            // earlier.
            EnsureRegistered();
            ZRoutedRpc router = _registeredRouter;
            if (router == null || ZNet.instance == null)
            {
                LogWarning("SendRequest cancelado: router=" + (router != null) +
                    " ZNet=" + (ZNet.instance != null));
                return;
            }

            Log("Preparando solicitud | evento=" + eventType +
                " | ForgeId=" + forgeId +
                " | item=" + itemName +
                " | nombre=" + customName +
                " | IsServer=" + ZNet.instance.IsServer() +
                " | serverPeer=" + router.GetServerPeerID());
            ZPackage package = CreatePackage(
                eventType, forgeId, itemName, customName);

            try
            {
                // On the host no RPC round trip happens; the sender is the server's own peer id
                // and the name comes from the crafter object.
                if (ZNet.instance.IsServer())
                {
                    Log("Host detectado: procesando anuncio directamente en el servidor.");
                    ProcessServerRequest(router.GetServerPeerID(), package,
                        SafePlayerName(crafter));
                    return;
                }

                Log("Cliente: enviando solicitud RPC al servidor.");
                // Targets only the server peer; RPC_RequestAnnouncement handles it there.
                router.InvokeRoutedRPC(
                    router.GetServerPeerID(), RequestRpc, new object[] { package });
                Log("Solicitud RPC enviada.");
            }
            catch (Exception exception)
            {
                LogWarning("No se pudo solicitar el anuncio global: " + exception);
            }
        }

        /// <summary>
        /// Field order must match the four reads in ProcessServerRequest; a null becomes an empty
        /// string, which later fails validation.
        /// </summary>
        private static ZPackage CreatePackage(string eventType, string forgeId,
            string itemName, string customName)
        {
            ZPackage package = new ZPackage();
            package.Write(eventType ?? "");
            package.Write(forgeId ?? "");
            package.Write(itemName ?? "");
            package.Write(customName ?? "");
            return package;
        }

        /// <summary>
        /// Arrives on any instance that registered; only the server acts, and the player name comes
        /// from the sender id, never from the payload.
        /// </summary>
        private static void RPC_RequestAnnouncement(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                LogWarning("RPC_RequestAnnouncement ignorado: esta instancia no es servidor.");
                return;
            }

            Log("RPC_RequestAnnouncement recibido | sender=" + sender);
            string playerName = ResolveAuthoritativePlayerName(sender);
            if (string.IsNullOrWhiteSpace(playerName))
            {
                LogWarning("Solicitud rechazada: no se pudo resolver el jugador del sender=" + sender);
                return;
            }

            Log("Jugador autoritativo resuelto: " + playerName);
            ProcessServerRequest(sender, package, playerName);
        }

        private static void ProcessServerRequest(long sender, ZPackage package,
            string authoritativePlayerName)
        {
            if (package == null || _registeredRouter == null)
            {
                LogWarning("ProcessServerRequest cancelado: package=" + (package != null) +
                    " router=" + (_registeredRouter != null));
                return;
            }

            try
            {
                package.SetPos(0);
                // Reading starts from position 0 after the rewind above; on the host path the
                // package was just written, so its position was at the end.
                string eventType = package.ReadString();
                // CleanIdentifier returns "" for anything malformed, which the check below then
                // rejects.
                string forgeName = CleanIdentifier(package.ReadString());
                // The item name may keep '$' so a localization token survives for Localize; the
                // custom name has '$' removed and is capped at 40.
                string itemName = CleanText(package.ReadString(), 100, true);
                string customName = CleanText(package.ReadString(), 40, false);
                Log("Payload recibido | sender=" + sender +
                    " | evento=" + eventType +
                    " | ForgeId=" + forgeName +
                    " | item=" + itemName +
                    " | nombre=" + customName +
                    " | jugador=" + authoritativePlayerName);

                // A forge event needs a forge id and an item name; a name event also needs a
                // non-blank custom name.
                if ((eventType != ForgedEvent && eventType != NamedEvent) ||
                    string.IsNullOrWhiteSpace(forgeName) ||
                    string.IsNullOrWhiteSpace(itemName) ||
                    (eventType == NamedEvent && string.IsNullOrWhiteSpace(customName)))
                {
                    LogWarning("Payload rechazado: campos inválidos.");
                    return;
                }
                // For example, "forged:abc-1" and "named:abc-1" are different ids, so forging and
                // naming the same piece can each be announced once.
                string eventId = eventType + ':' + forgeName;
                // The id is recorded before the name check below, so a request rejected there
                // still uses up its id.
                if (!RememberEvent(eventId))
                {
                    LogWarning("Evento duplicado ignorado: " + eventId);
                    return;
                }

                string announcedName = CleanText(authoritativePlayerName, 64, false);
                if (string.IsNullOrWhiteSpace(announcedName))
                {
                    LogWarning("Payload rechazado: nombre autoritativo vacío tras sanitizar.");
                    return;
                }
                BroadcastAnnouncement(eventType, announcedName, itemName, customName);
                Log("Anuncio global " + eventType +
                    " aceptado del peer " + sender + " | ForgeId=" + forgeName);
            }
            catch (Exception exception)
            {
                LogWarning("Solicitud de anuncio inválida: " + exception);
            }
        }
        /// <summary>
        /// Tries the peer's reported player name first, then a player whose network object is owned
        /// by the sender. Exceptions are swallowed, and "" tells the caller to reject the request.
        /// </summary>
        private static string ResolveAuthoritativePlayerName(long sender)
        {
            try
            {
                ZNetPeer peer = ZNet.instance?.GetPeer(sender);
                if (!string.IsNullOrWhiteSpace(peer?.m_playerName))
                    return peer.m_playerName;
            }
            catch { }

            try
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player?.m_nview == null || !player.m_nview.IsValid()) continue;
                    ZDO zdo = player.m_nview.GetZDO();
                    if (zdo != null && zdo.GetOwner() == sender)
                        return SafePlayerName(player);
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Target 0 routes the RPC to every peer, the server included. The field order (event,
        /// player, item, custom name) differs from the request's.
        /// </summary>
        private static void BroadcastAnnouncement(string eventType, string playerName,
            string rawItemName, string customName)
        {
            ZPackage package = new ZPackage();
            package.Write(eventType);
            package.Write(playerName);
            package.Write(rawItemName);
            package.Write(customName);
            _registeredRouter.InvokeRoutedRPC(0L, AnnouncementRpc,
                new object[] { package });
        }

        /// <summary>
        /// Runs on every peer that registered; a package is ignored unless the sender id equals the
        /// server peer id.
        /// </summary>
        private static void RPC_Announcement(long sender, ZPackage package)
        {
            if (!IsFromServer(sender) || package == null) return;
            try
            {
                package.SetPos(0);
                string eventType = package.ReadString();
                // Fields are cleaned again with the same limits the server used, so the display
                // does not depend on the server's cleaning.
                string player = CleanText(package.ReadString(), 64, false);
                string itemName = CleanText(package.ReadString(), 100, true);
                string customName = CleanText(package.ReadString(), 40, false);
                if (string.IsNullOrWhiteSpace(player) ||
                    string.IsNullOrWhiteSpace(itemName)) return;

                // Turns a token such as "$item_x" into display text; plain text passes through.
                string item = Localize(itemName);
                string title;
                string message;
                if (eventType == ForgedEvent)
                {
                    title = LNE_Localization.Select(
                        "OBRA MAESTRA FORJADA", "MASTERWORK FORGED");
                    message = string.Format(LNE_Localization.Select(
                        "El enano {0} ha forjado una Obra Maestra: {1}",
                        "The dwarf {0} has forged a Masterwork: {1}"), player, item);
                }
                else if (eventType == NamedEvent && !string.IsNullOrWhiteSpace(customName))
                {
                    title = LNE_Localization.Select(
                        "OBRA MAESTRA BAUTIZADA", "MASTERWORK NAMED");
                    message = string.Format(LNE_Localization.Select(
                        "El enano {0} ha bautizado {1} como \"{2}\"",
                        "The dwarf {0} has named {1} \"{2}\""), player, item, customName);
                }
                else return;

                ShowAnnouncement(title, message);
            }
            catch (Exception exception)
            {
                // Display failures are logged at debug level only and never propagate into the RPC
                // dispatch.
                LNE_Logger.Debug("[LNE Dwarf] No se pudo mostrar el anuncio global: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Returns false whenever the network objects are missing or the lookup throws.
        /// </summary>
        private static bool IsFromServer(long sender)
        {
            try
            {
                if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
                return sender == ZRoutedRpc.instance.GetServerPeerID();
            }
            catch { return false; }
        }


        /// <summary>
        /// Returns false for a repeat. For example, adding the 2049th distinct id makes the count
        /// 2049, so the oldest id is dequeued and removed from the set.
        /// </summary>
        private static bool RememberEvent(string eventId)
        {
            if (!BroadcastEvents.Add(eventId)) return false;
            BroadcastEventOrder.Enqueue(eventId);
            while (BroadcastEventOrder.Count > MaximumRememberedEvents)
                BroadcastEvents.Remove(BroadcastEventOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// Accepts up to 64 letters, digits, '-' or '_'; "ab_1-x" passes, while "ab 1" or a
        /// 65-character string becomes "". char.IsLetterOrDigit also accepts non-Latin letters.
        /// </summary>
        private static string CleanIdentifier(string value)
        {
            string clean = value ?? "";
            if (clean.Length > 64) return "";
            foreach (char c in clean)
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_') return "";
            return clean;
        }

        /// <summary>
        /// Passing false for allowLocalizationToken strips every '$' after sanitizing, so
        /// player-supplied text cannot become a localization token.
        /// </summary>
        private static string CleanText(string value, int maximumLength,
            bool allowLocalizationToken)
        {
            string clean = LNE_DwarfRacialPassive.Sanitize(value, maximumLength, false);
            if (!allowLocalizationToken) clean = clean.Replace("$", "");
            return clean;
        }

        /// <summary>
        /// Gives "" for a null player or a throwing lookup, which callers treat as no name.
        /// </summary>
        private static string SafePlayerName(Player player)
        {
            try { return player?.GetPlayerName() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Falls back to the raw value when localization is not ready or throws.
        /// </summary>
        private static string Localize(string value)
        {
            try
            {
                return Localization.instance != null
                    ? Localization.instance.Localize(value)
                    : value;
            }
            catch { return value; }
        }

        /// <summary>
        /// An instance with no local player, such as a dedicated server, shows nothing.
        /// </summary>
        private static void ShowAnnouncement(string title, string message)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center,
                FormatAnnouncement(title, message), 0, null);
        }

        private static string FormatAnnouncement(string title, string message)
        {
            // Uses Unity rich text: the title is bold and orange on its own line, above the
            // message.
            return "<color=#FFB84A><b>" + title + "</b></color>\n" + message;
        }

        private static void Log(string message)
        {
            LNE_Logger.Debug("[LNE Dwarf Announce] " + message);
        }

        /// <summary>
        /// Warnings also go to the debug log, marked only by the prefix.
        /// </summary>
        private static void LogWarning(string message)
        {
            LNE_Logger.Debug("[LNE Dwarf Announce] WARNING: " + message);
        }
    }
}
