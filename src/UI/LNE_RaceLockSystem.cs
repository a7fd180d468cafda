/*
 * Keeps the local player bound to one lineage (race) item. The chosen prefab name is stored in
 * player.m_customData. TrySelectRace, RestorePersistedRace and the admin methods write or clear
 * that key, then call EquipRaceInternal or UnlockRaceInternal to bring the inventory into line
 * with it. Harmony prefixes on Humanoid.EquipItem and UnequipItem enforce the lock: the first race
 * equipped becomes locked, a different race is refused, and the locked item cannot be unequipped
 * outside _adminUnlockMode. Postfixes on OnSpawned and a throttled Player.Update re-equip the
 * locked race, or restore it from the ZDO when no lock is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObleTo.Systems;
using UnityEngine;

namespace ObleTo.UI
{
    [HarmonyPatch]
    public static class LNE_RaceLockSystem
    {
        /// <summary>
        /// Keys in player.m_customData. The version key is written as "1" together with the race,
        /// and both are removed together by ClearLockedRace.
        /// </summary>
        private const string LockedRaceKey = "LNE_LOCKED_RACE_PREFAB";
        private const string LockedRaceVersionKey = "LNE_LOCKED_RACE_VERSION";

        /// <summary>
        /// Localization tokens. Each call site passes a Spanish fallback to L or LF, and that
        /// fallback is shown when the token has no translation.
        /// </summary>
        private const string LocNoLocalPlayer = "$lne_racelock_no_local_player";
        private const string LocInvalidPrefab = "$lne_racelock_invalid_prefab";
        private const string LocPrefabNotRegistered = "$lne_racelock_prefab_not_registered";
        private const string LocPrefabNotFound = "$lne_racelock_prefab_not_found";
        private const string LocNeedResetBottleChange = "$lne_racelock_need_reset_bottle_change";
        private const string LocAlreadyChosen = "$lne_racelock_already_chosen";
        private const string LocSelectedPermanent = "$lne_racelock_selected_permanent";
        private const string LocNoLockedRace = "$lne_racelock_no_locked_race";
        private const string LocAdminUnlocked = "$lne_racelock_admin_unlocked";
        private const string LocAdminUnlockFailed = "$lne_racelock_admin_unlock_failed";
        private const string LocForcedByAdmin = "$lne_racelock_forced_by_admin";
        private const string LocInventoryNotFound = "$lne_racelock_inventory_not_found";
        private const string LocObjectDbNotReady = "$lne_racelock_objectdb_not_ready";
        private const string LocRacialSystemFailed = "$lne_racelock_racial_system_failed";
        private const string LocRaceItemAddFailed = "$lne_racelock_race_item_add_failed";
        private const string LocEquipRaceFailed = "$lne_racelock_equip_race_failed";
        private const string LocRaceSecured = "$lne_racelock_race_secured";
        private const string LocCantRemoveLineage = "$lne_racelock_cant_remove_lineage";

        /// <summary>
        /// These use the game's stable string hash, so every peer computes the same int key.
        /// ResetScaleAndRaceZdo resets both values.
        /// </summary>
        private static readonly int ZdoScaleHash = StringExtensionMethods.GetStableHashCode("LNE_RaceScaleAbs");
        private static readonly int ZdoCurrentRaceHash = StringExtensionMethods.GetStableHashCode("LNE_CurrentRacePrefab");

        /// <summary>
        /// Case-insensitive set of prefab names that count as races. IsRacePrefab and the fallback
        /// branch of IsRaceItem check against it, so TrySelectRace and the admin force method
        /// reject any prefab missing from this set.
        /// </summary>
        private static readonly HashSet<string> RacePrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LNE_HUMAN",
            "LNE_Enano",

            "LNE_Tauren",
            "LNE_Tiefling",
            "LNE_Draenei",
            "LNE_Eternal",

            "LNE_Goblin",
            "LNE_FulingRace",
            "LNE_TrollRace",
            "LNE_ELvenrace",

            "LNE_Krigen",
            "LNE_Krigenrace",
            "LNE_Orcovil",
            "LNE_Orcoverde",
            "LNE_Orctraditional",
            "LNE_OrcoUrukai",

            "LNE_Werewolf",
            "LNE_Troll",
            "LNE_Nomuerto",
            "LNE_Mirmidon",
            "LNE_Muspelheim",
            "LNE_Niflborn",
            "LNE_Jotun",

            "LNE_Draconian",
            "LNE_Naga",
            "LNE_GoblinHumanoid",
            "LNE_Minotaur",
            "LNE_HighElf",
            "LNE_NightElf",
            "LNE_Drow",

            "LNE_potionelf",
            "LNE_potionelfodelbosqueoscuro",
            "LNE_potionelfdark",
            "LNE_nightfeeder",
            "LNE_Draugr",
            "LNE_Ulfbjorn",
            "LNE_Dvergr",
            "LNE_MIDGAR",
            "LNE_DvergrEspecial",
            "LNE_Humans",
            "LNE_Fuling",
            "LNE_Naturaltroll",
            "LNE_Elves",
            "LNE_EternalAdmin",
        };

        /// <summary>
        /// Set to true only inside the try/finally blocks of UnlockRaceInternal and
        /// EquipRaceInternal, so the UnequipItem prefix lets the system's own unequips through. The
        /// finally block resets it even when an exception is thrown.
        /// </summary>
        private static bool _adminUnlockMode;
        /// <summary>
        /// Time.time before which the Update postfix skips its check.
        /// </summary>
        private static float _nextEnsureTime;

        public static void Init()
        {
            LNE_Logger.Debug("[LNE RaceLock] Sistema de bloqueo racial iniciado.");
        }

        /// <summary>
        /// Player-driven selection. It validates the player and the prefab, refuses to replace an
        /// existing lock, and otherwise writes the lock and equips the race, clearing any current
        /// race first.
        /// </summary>
        public static bool TrySelectRace(string prefabName, out string message)
        {
            message = "";

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                message = L(LocNoLocalPlayer, "No hay jugador local.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(prefabName))
            {
                message = L(LocInvalidPrefab, "Prefab racial inválido.");
                return false;
            }

            if (!IsRacePrefab(prefabName))
            {
                message = LF(LocPrefabNotRegistered, "Ese prefab no está registrado como raza: {0}", prefabName);
                return false;
            }
            // Cosmetic lineages must also be enabled on the server, available, and selectable at
            // the mirror. The refusal message depends on whether the prefab is a creation lineage.
            if (ObleTo.Systems.LNE_CreatorLineages.IsCosmetic(prefabName) && (!LNE_RaceServerConfig.IsRaceEnabled(prefabName) || !ObleTo.Systems.LNE_CreatorLineages.IsAvailable(prefabName) || !ObleTo.Systems.LNE_CreatorLineages.CanSelectAtMirror(player, prefabName))) { message = ObleTo.Systems.LNE_CreatorLineages.IsCreationLineage(prefabName) ? ObleTo.Systems.LNE_CreatorLineages.MirrorUnavailableMessage : ObleTo.Systems.LNE_CreatorLineages.UnavailableMessage; return false; }

            string lockedRace = GetLockedRace(player);

            // With a lock already present, no new lock is ever written.
            if (!string.IsNullOrWhiteSpace(lockedRace))
            {
                if (!lockedRace.Equals(prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    // A request for another race re-equips the locked race before refusing, so the
                    // player stays in their lineage while being told to drink the reset bottle.
                    EnsureLockedRaceEquipped(player, true);
                    message = L(LocNeedResetBottleChange, "Bebe primero una Botella de Reinicio de Linaje desde tu inventario o barra rápida para quitar tu raza actual.");
                    return false;
                }

                bool ok = EnsureLockedRaceEquipped(player, true);
                message = ok
                    ? L(LocAlreadyChosen, "Tu linaje ya estaba elegido.")
                    : L(LocEquipRaceFailed, "No se pudo equipar la raza.");
                return ok;
            }

            // The lock is written before equipping so the EquipItem prefix sees a matching lock
            // and lets the item through. If equipping fails, the lock is removed again so it never
            // names a race the player does not wear.
            SetLockedRace(player, prefabName);

            // clearCurrentRace is true and removeOtherRaceItems is false, so other race items are
            // unequipped but stay in the inventory.
            bool equipped = EquipRaceInternal(player, prefabName, true, false, out string internalMessage);

            if (!equipped)
            {
                ClearLockedRace(player);
                message = internalMessage;
                return false;
            }

            message = LF(LocSelectedPermanent, "Linaje elegido permanentemente: {0}", prefabName);
            return true;
        }

        /// <summary>
        /// Called by the Update postfix when the customData lock is missing but the ZDO still names
        /// a race. Unlike TrySelectRace, it checks IsRaceEnabled for every race, uses CanEquip
        /// instead of the mirror check for cosmetics, removes other race items, and leaves the lock
        /// in place if equipping fails.
        /// </summary>
        public static bool RestorePersistedRace(Player player, string prefabName, out string message)
        {
            message = "";

            if (player == null)
            {
                message = L(LocNoLocalPlayer, "No hay jugador local.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(prefabName) || !IsRacePrefab(prefabName))
            {
                message = LF(LocPrefabNotRegistered, "Ese prefab no está registrado como raza: {0}", prefabName ?? "");
                return false;
            }

            if (!LNE_RaceServerConfig.IsRaceEnabled(prefabName))
            {
                message = ObleTo.Systems.LNE_CreatorLineages.UnavailableMessage;
                return false;
            }
            if (ObleTo.Systems.LNE_CreatorLineages.IsCosmetic(prefabName) && (!ObleTo.Systems.LNE_CreatorLineages.IsAvailable(prefabName) || !ObleTo.Systems.LNE_CreatorLineages.CanEquip(player, prefabName))) { message = ObleTo.Systems.LNE_CreatorLineages.UnavailableMessage; return false; }

            SetLockedRace(player, prefabName);
            // Creation lineages are also recorded through LNE_CreatorLineages.RememberCreation.
            if (ObleTo.Systems.LNE_CreatorLineages.IsCreationLineage(prefabName)) ObleTo.Systems.LNE_CreatorLineages.RememberCreation(player, prefabName);

            // The out message is overwritten with EquipRaceInternal's result text.
            bool ok = EquipRaceInternal(player, prefabName, true, true, out message);
            return ok;
        }

        /// <summary>
        /// The old lock is read before unlocking so the message can tell "had no lineage" apart
        /// from a successful unlock. UnlockRaceInternal returns true for any non-null player.
        /// </summary>
        public static bool AdminUnlockLocalRace(Player player, bool removeRaceItem, bool showMessage)
        {
            if (player == null) return false;

            var oldLocked = GetLockedRace(player);
            LNE_CharacterCreatorRaceUI.CancelPendingCreatorRace();
            // keepRaceItem is null, so every race item in the inventory is processed.
            bool ok = UnlockRaceInternal(player, removeRaceItem, null);

            if (showMessage)
            {
                if (string.IsNullOrWhiteSpace(oldLocked))
                    player.Message(MessageHud.MessageType.Center, L(LocNoLockedRace, "No tenías linaje bloqueado."));
                else if (ok)
                    player.Message(MessageHud.MessageType.Center, L(LocAdminUnlocked, "Linaje desbloqueado por admin."));
                else
                    player.Message(MessageHud.MessageType.Center, L(LocAdminUnlockFailed, "No se pudo desbloquear el linaje."));
            }

            return ok;
        }

        /// <summary>
        /// Wipes the current lineage, removing its race items, then locks and equips the given
        /// prefab. For cosmetics it checks only CanEquip, not server enablement or availability.
        /// </summary>
        public static bool AdminForceSetLocalRace(Player player, string prefabName, bool showMessage)
        {
            if (player == null) return false;

            if (string.IsNullOrWhiteSpace(prefabName))
            {
                if (showMessage)
                    player.Message(MessageHud.MessageType.Center, L(LocInvalidPrefab, "Prefab inválido."));
                return false;
            }

            if (!IsRacePrefab(prefabName))
            {
                if (showMessage)
                    player.Message(MessageHud.MessageType.Center, LF(LocPrefabNotRegistered, "Ese prefab no está registrado como raza: {0}", prefabName));
                return false;
            }
            // A cosmetic the player cannot equip returns false without a message, even when
            // showMessage is true.
            if (ObleTo.Systems.LNE_CreatorLineages.IsCosmetic(prefabName) && !ObleTo.Systems.LNE_CreatorLineages.CanEquip(player, prefabName)) return false;

            // The nested unlock passes showMessage false, so only the force result is shown.
            AdminUnlockLocalRace(player, true, false);
            SetLockedRace(player, prefabName);

            bool ok = EquipRaceInternal(player, prefabName, true, false, out string message);

            if (showMessage)
            {
                if (ok)
                    player.Message(MessageHud.MessageType.Center, LF(LocForcedByAdmin, "Linaje forzado por admin: {0}", prefabName));
                else
                    player.Message(MessageHud.MessageType.Center, message);
            }

            // On failure the lock is cleared. Because the unlock above already removed the race
            // items, the player is left with no lineage.
            if (!ok)
                ClearLockedRace(player);

            return ok;
        }

        /// <summary>
        /// Clears the racial component, then handles each race item except keepRaceItem: the quest
        /// flag is cleared, the item is unequipped if worn, and it is optionally removed.
        /// Afterwards the lock and the scale/ZDO values are reset.
        /// </summary>
        private static bool UnlockRaceInternal(Player player, bool removeRaceItems, ItemDrop.ItemData keepRaceItem)
        {
            if (player == null) return false;

            Inventory inv = player.GetInventory();

            _adminUnlockMode = true;

            try
            {
                if (player.TryGetComponent<LNE_RacialEquipment>(out var racial))
                {
                    racial.ClearRace(true);
                }

                if (inv != null)
                {
                    // The inventory list is copied because RemoveItem changes the collection while
                    // the loop runs.
                    List<ItemDrop.ItemData> items = inv.GetAllItems().ToList();

                    foreach (var item in items)
                    {
                        if (item == null)
                            continue;

                        if (!IsRaceItem(item))
                            continue;

                        if (keepRaceItem != null && item == keepRaceItem)
                            continue;

                        // Undoes the m_questItem flag that MakeRaceItemPermanent sets, before the
                        // item is unequipped or removed.
                        MakeRaceItemRemovable(item);

                        if (item.m_equipped)
                            player.UnequipItem(item, true);

                        if (removeRaceItems)
                            inv.RemoveItem(item);
                    }
                }
            }
            finally
            {
                _adminUnlockMode = false;
            }

            ClearLockedRace(player);
            ResetScaleAndRaceZdo(player);

            return true;
        }

        /// <summary>
        /// Returns the localized text when Localize gives something non-blank that differs from the
        /// key (case-insensitive). A result equal to the key is treated as untranslated. Exceptions
        /// are swallowed. Otherwise it returns the fallback, or the key when the fallback is null.
        /// A blank key returns the fallback, or "".
        /// </summary>
        private static string L(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key))
                return fallback ?? "";

            try
            {
                if (Localization.instance != null)
                {
                    string text = Localization.instance.Localize(key);
                    if (!string.IsNullOrWhiteSpace(text) &&
                        !string.Equals(text, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return text;
                    }
                }
            }
            catch
            {
            }

            return fallback ?? key;
        }

        /// <summary>
        /// Formats the localized text with args. For example, "...: {0}" with "LNE_Naga" gives
        /// "...: LNE_Naga". If formatting throws, for instance on a translation with a bad
        /// placeholder, the unformatted text is returned.
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            string text = L(key, fallback);

            try
            {
                if (args != null && args.Length > 0)
                    return string.Format(text, args);
            }
            catch
            {
            }

            return text;
        }

        /// <summary>
        /// Returns "" rather than null in every missing case, so callers test the result with
        /// IsNullOrWhiteSpace.
        /// </summary>
        public static string GetLockedRace(Player player)
        {
            if (player == null || player.m_customData == null)
                return "";

            if (player.m_customData.TryGetValue(LockedRaceKey, out var race))
                return race ?? "";

            return "";
        }

        public static bool HasLockedRace(Player player)
        {
            return !string.IsNullOrWhiteSpace(GetLockedRace(player));
        }

        public static bool IsRacePrefab(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                return false;

            return RacePrefabs.Contains(prefabName);
        }

        /// <summary>
        /// Asks LNE_RacialItems first and ignores any exception from it, then falls back to
        /// checking the drop prefab's name against RacePrefabs.
        /// </summary>
        public static bool IsRaceItem(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;

            try
            {
                if (ObleTo.Systems.LNE_RacialItems.IsRacial(item))
                    return true;
            }
            catch
            {
            }

            if (item.m_dropPrefab == null)
                return false;

            return IsRacePrefab(item.m_dropPrefab.name);
        }

        private static void SetLockedRace(Player player, string prefabName)
        {
            if (player == null)
                return;

            // Creates the dictionary if the player has none yet.
            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();

            player.m_customData[LockedRaceKey] = prefabName;
            player.m_customData[LockedRaceVersionKey] = "1";
        }

        private static void ClearLockedRace(Player player)
        {
            if (player == null || player.m_customData == null)
                return;

            if (player.m_customData.ContainsKey(LockedRaceKey))
                player.m_customData.Remove(LockedRaceKey);

            if (player.m_customData.ContainsKey(LockedRaceVersionKey))
                player.m_customData.Remove(LockedRaceVersionKey);
        }

        /// <summary>
        /// Returns false when no lock exists. If the player may no longer equip the locked lineage,
        /// the worn race is cleared but the lock is kept. Otherwise an already-active race returns
        /// true at once, and a missing one is equipped without clearing the current race or
        /// removing other race items.
        /// </summary>
        private static bool EnsureLockedRaceEquipped(Player player, bool showMessage)
        {
            if (player == null)
                return false;

            string lockedRace = GetLockedRace(player);
            if (string.IsNullOrWhiteSpace(lockedRace))
                return false;

            if (!ObleTo.Systems.LNE_CreatorLineages.CanEquip(player, lockedRace))
            {
                // m_customData is non-null here because GetLockedRace just returned a value from
                // it. ClearRace(false) runs only when the component still has a race item or a
                // non-empty current prefab.
                if (player.TryGetComponent<LNE_RacialEquipment>(out var cosmeticOnly) && (cosmeticOnly.CurrentRaceItem != null || player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out var currentCosmetic) && !string.IsNullOrEmpty(currentCosmetic))) cosmeticOnly.ClearRace(false);
                return false;
            }
            if (IsLockedRaceAlreadyActive(player, lockedRace))
                return true;

            bool ok = EquipRaceInternal(player, lockedRace, false, false, out string message);

            if (!ok && showMessage)
                player.Message(MessageHud.MessageType.Center, message);

            return ok;
        }

        /// <summary>
        /// True only when all of these hold: the component exists, its current item's prefab
        /// matches the lock (case-insensitive), the item is still in the inventory, and it is
        /// equipped.
        /// </summary>
        private static bool IsLockedRaceAlreadyActive(Player player, string lockedRace)
        {
            if (player == null || string.IsNullOrWhiteSpace(lockedRace))
                return false;

            if (!player.TryGetComponent<LNE_RacialEquipment>(out var racial))
                return false;

            ItemDrop.ItemData currentRace = racial.CurrentRaceItem;
            if (currentRace == null || currentRace.m_dropPrefab == null)
                return false;

            if (!currentRace.m_dropPrefab.name.Equals(lockedRace, StringComparison.OrdinalIgnoreCase))
                return false;

            Inventory inv = player.GetInventory();
            if (inv == null || !inv.ContainsItem(currentRace))
                return false;

            if (!currentRace.m_equipped)
                return false;

            return true;
        }

        /// <summary>
        /// Checks the player, ObjectDB, inventory, prefab and racial component in that order, each
        /// with its own message. Then, in admin mode, it unequips every other race item and
        /// optionally removes it. The item whose prefab matches is skipped by the loop.
        /// </summary>
        private static bool EquipRaceInternal(Player player, string prefabName, bool clearCurrentRace, bool removeOtherRaceItems, out string message)
        {
            message = "";

            if (player == null)
            {
                message = L(LocNoLocalPlayer, "No hay jugador local.");
                return false;
            }

            if (ObjectDB.instance == null)
            {
                message = L(LocObjectDbNotReady, "ObjectDB no está listo.");
                return false;
            }

            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                message = L(LocInventoryNotFound, "No se encontró inventario.");
                return false;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                message = LF(LocPrefabNotFound, "No se encontró el prefab racial: {0}", prefabName);
                return false;
            }

            LNE_RacialEquipment racial = EnsureRacialEquipment(player);
            if (racial == null)
            {
                message = L(LocRacialSystemFailed, "No se pudo iniciar el sistema racial.");
                return false;
            }

            // Lets the UnequipItem prefix pass even for the currently locked race item.
            _adminUnlockMode = true;

            try
            {
                if (clearCurrentRace)
                    racial.ClearRace(true);

                List<ItemDrop.ItemData> items = inv.GetAllItems().ToList();

                foreach (var item in items)
                {
                    if (item == null)
                        continue;

                    if (!IsRaceItem(item))
                        continue;

                    if (item.m_dropPrefab != null &&
                        item.m_dropPrefab.name.Equals(prefabName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (item.m_equipped)
                        player.UnequipItem(item, true);

                    if (removeOtherRaceItems)
                    {
                        MakeRaceItemRemovable(item);
                        inv.RemoveItem(item);
                    }
                }
            }
            finally
            {
                _adminUnlockMode = false;
            }

            // Searching after the loop means removed items are not found. The lookup matches by
            // prefab name only, not through IsRaceItem.
            ItemDrop.ItemData existing = inv.GetAllItems().FirstOrDefault(i =>
                i != null &&
                i.m_dropPrefab != null &&
                i.m_dropPrefab.name.Equals(prefabName, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                // No matching item, so a fresh copy of the prefab is added.
                existing = AddRaceItemToInventory(inv, prefab);
            }

            if (existing == null)
            {
                message = L(LocRaceItemAddFailed, "No se pudo agregar el item racial al inventario.");
                return false;
            }

            MakeRaceItemPermanent(existing);

            bool equipped = false;

            try
            {
                // This goes through the EquipItem prefix, which allows it only when the lock is
                // empty or equal to prefabName. An exception counts as failure.
                equipped = player.EquipItem(existing, true);
            }
            catch
            {
                equipped = false;
            }

            if (!equipped)
            {
                // Fallback: assign the race directly on the component.
                equipped = racial.SetRace(existing, true);
            }

            if (!equipped)
            {
                message = L(LocEquipRaceFailed, "No se pudo equipar la raza.");
                return false;
            }

            try
            {
                // Scale is recalculated for the new race. Failures are ignored so a successful
                // equip is still reported as secured.
                Systems.ObleToHandler.RecalculateAndWriteScaleExternal(player);
            }
            catch
            {
            }

            message = L(LocRaceSecured, "Raza asegurada.");
            return true;
        }

        /// <summary>
        /// Adds the component when the player lacks one, so the result is null only for a null
        /// player.
        /// </summary>
        private static LNE_RacialEquipment EnsureRacialEquipment(Player player)
        {
            if (player == null)
                return null;

            if (player.TryGetComponent<LNE_RacialEquipment>(out var racial))
                return racial;

            return player.gameObject.AddComponent<LNE_RacialEquipment>();
        }

        /// <summary>
        /// Clones the prefab's item data with stack 1 and quality 1, and sets m_dropPrefab so later
        /// name lookups match. Returns null if the prefab has no ItemDrop or the inventory refuses
        /// the item.
        /// </summary>
        private static ItemDrop.ItemData AddRaceItemToInventory(Inventory inv, GameObject prefab)
        {
            if (inv == null || prefab == null)
                return null;

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
                return null;

            ItemDrop.ItemData data = itemDrop.m_itemData.Clone();
            data.m_stack = 1;
            data.m_quality = 1;
            data.m_dropPrefab = prefab;

            MakeRaceItemPermanent(data);

            bool added = inv.AddItem(data);
            return added ? data : null;
        }

        private static string GetRacePrefabName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
                return "";

            return item.m_dropPrefab.name;
        }

        /// <summary>
        /// Forces a single, weightless quest item. Stack size and weight are set on m_shared.
        /// </summary>
        private static void MakeRaceItemPermanent(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return;

            item.m_stack = 1;
            item.m_shared.m_maxStackSize = 1;
            item.m_shared.m_weight = 0f;
            item.m_shared.m_questItem = true;
        }

        private static void MakeRaceItemRemovable(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return;

            item.m_shared.m_questItem = false;
        }

        /// <summary>
        /// Restores unit transform scale and collision size. When the network view is valid, it
        /// also writes scale 1, an empty current race and a race hash of 0 to the ZDO, so the
        /// networked state shows no race.
        /// </summary>
        private static void ResetScaleAndRaceZdo(Player player)
        {
            if (player == null)
                return;

            player.transform.localScale = Vector3.one;
            ObleTo.Systems.LNE_RaceCollisionSize.Restore(player);

            if (player.m_nview != null && player.m_nview.IsValid())
            {
                var zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ZdoScaleHash, 1f);
                    zdo.Set(ZdoCurrentRaceHash, "");
                    zdo.Set(LNE_RacialEquipment.ZdoRaceHash, 0, false);
                }
            }
        }

        /// <summary>
        /// Priority.First makes this run ahead of other prefixes. It acts only for the local player
        /// equipping a race item, and the checks run in order: CanEquip, then an empty lock (the
        /// incoming race becomes the lock), then a matching lock (allowed), and anything else is
        /// refused.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Humanoid_EquipItem_RaceLock_Patch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                Player player = __instance as Player;

                if (player == null || player != Player.m_localPlayer)
                    return true;

                if (item == null || !IsRaceItem(item))
                    return true;

                string incomingRace = GetRacePrefabName(item);
                if (!ObleTo.Systems.LNE_CreatorLineages.CanEquip(player, incomingRace))
                {
                    __result = false;
                    player.Message(MessageHud.MessageType.Center, ObleTo.Systems.LNE_CreatorLineages.UnavailableMessage);
                    return false;
                }
                string lockedRace = GetLockedRace(player);

                if (string.IsNullOrWhiteSpace(lockedRace))
                {
                    // The first race equipped becomes the permanent lineage.
                    SetLockedRace(player, GetRacePrefabName(item));
                    MakeRaceItemPermanent(item);
                    return true;
                }

                if (lockedRace.Equals(GetRacePrefabName(item), StringComparison.OrdinalIgnoreCase))
                {
                    MakeRaceItemPermanent(item);
                    return true;
                }

                player.Message(
                    MessageHud.MessageType.Center,
                    L(LocNeedResetBottleChange, "Bebe primero una Botella de Reinicio de Linaje desde tu inventario o barra rápida para quitar tu raza actual."));

                // Setting __result to false together with returning false skips EquipItem and
                // reports the equip as failed.
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Blocks only unequipping the locked race's own item, and only outside admin mode. Other
        /// race items and all non-race items pass through.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class Humanoid_UnequipItem_RaceLock_Patch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                Player player = __instance as Player;

                if (player == null || player != Player.m_localPlayer)
                    return true;

                if (_adminUnlockMode)
                    return true;

                if (item == null || !IsRaceItem(item))
                    return true;

                string lockedRace = GetLockedRace(player);
                if (string.IsNullOrWhiteSpace(lockedRace))
                    return true;

                string racePrefab = GetRacePrefabName(item);

                if (lockedRace.Equals(racePrefab, StringComparison.OrdinalIgnoreCase))
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        L(LocCantRemoveLineage, "No puedes quitarte tu linaje. Debes mantenerlo hasta que el admin te permita conseguir otro."));

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// After spawning, a locked race is re-equipped without showing a message.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_RaceLock_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                    return;

                string lockedRace = GetLockedRace(__instance);
                if (string.IsNullOrWhiteSpace(lockedRace))
                    return;

                EnsureLockedRaceEquipped(__instance, false);
            }
        }

        /// <summary>
        /// Skips the check while dead and runs it at most every 1.5 seconds. With no lock, it
        /// restores a race named in the ZDO. Otherwise it makes sure the locked race is still
        /// equipped.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_RaceLock_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                    return;

                if (__instance.IsDead())
                    return;

                if (Time.time < _nextEnsureTime)
                    return;

                // For example, a check at Time.time 20.0 sets the next allowed check to 21.5.
                _nextEnsureTime = Time.time + 1.5f;

                string lockedRace = GetLockedRace(__instance);
                if (string.IsNullOrWhiteSpace(lockedRace))
                {
                    if (__instance.TryGetComponent<LNE_RacialEquipment>(out var eq))
                    {
                        // With the customData lock missing but a valid race still in the ZDO,
                        // restoring rewrites the lock and removes other race items.
                        string persistedRace = eq.GetRacePrefabFromZDO();

                        if (!string.IsNullOrWhiteSpace(persistedRace) &&
                            IsRacePrefab(persistedRace))
                        {
                            RestorePersistedRace(__instance, persistedRace, out _);
                        }
                    }

                    return;
                }

                EnsureLockedRaceEquipped(__instance, false);
            }
        }
    }
}
