/*
 * Holds one racial item in a race slot kept on a per-player component instead of the vanilla
 * equipment slots, and publishes the choice to the player's custom data and, when owned, to its
 * ZDO. Harmony patches add the component to the player prefab and send racial items from EquipItem
 * and UnequipItem to SetRace and ClearRace, skipping vanilla code. IsItemEquiped answers from the
 * same slot. Each change ends in RefreshRaceSystems, which updates scale, race visuals, equipment
 * visuals and body hiding. When the local player spawns, the race is restored from the ZDO or from
 * the locked race.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ObleTo.UI;

namespace ObleTo.Systems
{
    /// <summary>
    /// _currentRaceItem is the race slot; it is compared by reference, so only that exact inventory
    /// item counts as equipped.
    /// </summary>
    public class LNE_RacialEquipment : MonoBehaviour
    {
        private Player _player;
        private ZNetView _nview;

        private ItemDrop.ItemData _currentRaceItem;
        /// <summary>
        /// Kept only so RemoveRaceStatus can remove exactly the effect ApplyRaceStatus added.
        /// </summary>
        private StatusEffect _currentRaceStatus;

        /// <summary>
        /// The same strings are also used as keys in Player.m_customData by WriteRaceToZDO, so both
        /// stores describe one race.
        /// </summary>
        public static readonly int ZdoRacePrefabHash = "LNE_CurrentRacePrefab".GetStableHashCode();
        public static readonly int ZdoRaceHash = "LNE_CurrentRaceHash".GetStableHashCode();
        public ItemDrop.ItemData CurrentRaceItem => _currentRaceItem;

        private void Awake()
        {
            EnsureRefs();
        }

        /// <summary>
        /// Fills only references still missing, so every entry point can call it first without
        /// cost.
        /// </summary>
        private void EnsureRefs()
        {
            if (_player == null) _player = GetComponent<Player>();
            if (_nview == null) _nview = GetComponent<ZNetView>();
        }

        public bool IsRaceEquipped(ItemDrop.ItemData item) => item != null && _currentRaceItem == item;

        /// <summary>
        /// Returns false without touching state when the player, item or drop prefab is missing,
        /// when the item is not racial, or when CanEquip refuses. A racial item left in the vanilla
        /// utility slot is released, so races never occupy that slot.
        /// </summary>
        public bool SetRace(ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            EnsureRefs();
            if (_player == null || item == null || item.m_dropPrefab == null) return false;
            if (!LNE_RacialItems.IsRacial(item)) return false;
            if (!LNE_CreatorLineages.CanEquip(_player, item.m_dropPrefab.name)) return false;

            LNE_RacialItems.NormalizeItemType(item);
            if (LNE_RacialItems.IsRacial(_player.m_utilityItem))
            {
                _player.m_utilityItem.m_equipped = false;
                _player.m_utilityItem = null;
            }

            // Re-equipping the current item only marks it equipped and refreshes; the ZDO and
            // status effect stay as they were.
            if (_currentRaceItem == item)
            {
                item.m_equipped = true;
                RefreshRaceSystems();
                return true;
            }

            // The old race is cleared first, so its status effect is removed and empty values are
            // written before the new prefab name is stored.
            ClearRace(triggerEquipEffects);

            _currentRaceItem = item;
            item.m_equipped = true;
            WriteRaceToZDO(item.m_dropPrefab.name);
            ApplyRaceStatus(item);

            if (triggerEquipEffects) _player.TriggerEquipEffect(item);
            RefreshRaceSystems();
            return true;
        }

        /// <summary>
        /// Runs even when no race is set: it still writes empty values and refreshes, which is how
        /// RestoreFromZDO resets a player without a race.
        /// </summary>
        public void ClearRace(bool triggerEquipEffects)
        {
            EnsureRefs();
            if (_player == null) return;

            var oldItem = _currentRaceItem;
            RemoveRaceStatus();
            _currentRaceItem = null;

            if (oldItem != null) oldItem.m_equipped = false;
            WriteRaceToZDO("");
            if (triggerEquipEffects && oldItem != null) _player.TriggerEquipEffect(oldItem);
            RefreshRaceSystems();
        }

        /// <summary>
        /// Scale is recalculated before the visual controller refreshes. The controller is added on
        /// first use. Exceptions from UpdateVisuals are swallowed so that body hiding still runs.
        /// </summary>
        private void RefreshRaceSystems()
        {
            if (_player == null) return;

            ObleToHandler.RecalculateAndWriteScaleExternal(_player);

            if (!_player.TryGetComponent(out LNE_RaceVisualController visual)) visual = _player.gameObject.AddComponent<LNE_RaceVisualController>();
            visual.Refresh();

            // A failure here is ignored, so a visuals error never stops the race change.
            try { if (_player.m_visEquipment != null) _player.m_visEquipment.UpdateVisuals(); }
            catch { }

            LNE_RaceBodyHiding.Refresh(_player);
        }

        /// <summary>
        /// Cosmetic lineages (SizeSources keys) get no status effect here. Others have their equip
        /// effect added by name hash, at the item's quality as level.
        /// </summary>
        private void ApplyRaceStatus(ItemDrop.ItemData item)
        {
            if (_player == null || item == null || item.m_shared == null) return;
            if (LNE_CreatorLineages.IsCosmetic(item.m_dropPrefab?.name)) return;
            var se = item.m_shared.m_equipStatusEffect;
            if (se == null) return;
            _currentRaceStatus = _player.GetSEMan()?.AddStatusEffect(se.NameHash(), resetTime: false, item.m_quality, 0f);
        }

        private void RemoveRaceStatus()
        {
            if (_player == null || _currentRaceStatus == null) return;
            _player.GetSEMan()?.RemoveStatusEffect(_currentRaceStatus.NameHash(), quiet: false);
            _currentRaceStatus = null;
        }

        /// <summary>
        /// A null, empty or whitespace name stores "" with hash 0. Custom data is updated whenever
        /// a player exists.
        /// </summary>
        private void WriteRaceToZDO(string prefabName)
        {
            EnsureRefs();
            string safe = prefabName ?? "";
            int hash = string.IsNullOrWhiteSpace(safe) ? 0 : safe.GetStableHashCode();

            if (_player != null)
            {
                if (_player.m_customData == null) _player.m_customData = new Dictionary<string, string>();
                _player.m_customData["LNE_CurrentRacePrefab"] = safe;
                _player.m_customData["LNE_CurrentRaceHash"] = hash.ToString();
            }

            // The ZDO is written only when the view is valid and this client owns it; otherwise
            // only custom data changes.
            if (_nview == null || !_nview.IsValid()) return;
            var zdo = _nview.GetZDO();
            if (zdo == null) return;
            if (!_nview.IsOwner()) return;
            zdo.Set(ZdoRacePrefabHash, safe);
            zdo.Set(ZdoRaceHash, hash);
        }

        /// <summary>
        /// Returns "" when there is no valid view or ZDO, the same value as "no race".
        /// </summary>
        public string GetRacePrefabFromZDO()
        {
            EnsureRefs();
            if (_nview == null || !_nview.IsValid()) return "";
            var zdo = _nview.GetZDO();
            if (zdo == null) return "";
            return zdo.GetString(ZdoRacePrefabHash, "");
        }

        public int GetRaceHashFromZDO()
        {
            EnsureRefs();
            if (_nview == null || !_nview.IsValid()) return 0;
            var zdo = _nview.GetZDO();
            if (zdo == null) return 0;
            return zdo.GetInt(ZdoRaceHash, 0);
        }

        /// <summary>
        /// Uses the ZDO prefab first and the locked race second; if both are blank the race is
        /// cleared. Inventory items are matched by drop prefab name, ignoring case. A found item is
        /// equipped without effects. Otherwise, for the local player only, RestorePersistedRace is
        /// asked to supply it.
        /// </summary>
        public void RestoreFromZDO()
        {
            EnsureRefs();
            if (_player == null) return;
            string prefabName = GetRacePrefabFromZDO();
            string lockedRace = LNE_RaceLockSystem.GetLockedRace(_player);

            if (string.IsNullOrWhiteSpace(prefabName) && !string.IsNullOrWhiteSpace(lockedRace))
                prefabName = lockedRace;

            if (string.IsNullOrWhiteSpace(prefabName))
            {
                ClearRace(triggerEquipEffects: false);
                return;
            }

            var inv = _player.GetInventory();
            if (inv == null) return;
            var item = inv.GetAllItems()
                .FirstOrDefault(i => i != null &&
                                    i.m_dropPrefab != null &&
                                    i.m_dropPrefab.name.Equals(prefabName, System.StringComparison.OrdinalIgnoreCase));

            if (item != null) SetRace(item, triggerEquipEffects: false);
            else if (_player == Player.m_localPlayer)
                LNE_RaceLockSystem.RestorePersistedRace(_player, prefabName, out _);
        }
    }

    /// <summary>
    /// Runs before FejdStartup.Awake so the player prefab already carries the component when
    /// players are spawned; the check avoids adding a second copy.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
    internal static class LNE_RacialEquipment_AddToPlayerPrefab
    {
        static void Prefix(FejdStartup __instance)
        {
            if (__instance == null || __instance.m_playerPrefab == null) return;
            if (__instance.m_playerPrefab.GetComponent<LNE_RacialEquipment>() == null)
                __instance.m_playerPrefab.AddComponent<LNE_RacialEquipment>();
        }
    }

    /// <summary>
    /// Only the local player restores from its ZDO; other players keep whatever the network shows.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class LNE_RacialEquipment_RestoreOnSpawn
    {
        static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (__instance.TryGetComponent(out LNE_RacialEquipment comp)) comp.RestoreFromZDO();
            if (__instance.TryGetComponent(out LNE_RaceVisualController visual)) visual.Refresh();
            LNE_RaceBodyHiding.Refresh(__instance);
        }
    }

    /// <summary>
    /// High priority makes this run before lower-priority prefixes. Returning false skips vanilla
    /// EquipItem for every racial item on a player, so racial items never enter vanilla slots. An
    /// item not in the player's inventory is refused with false.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class LNE_RacialEquipment_EquipPatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            if (__instance is not Player p) return true;
            if (item == null || !LNE_RacialItems.IsRacial(item)) return true;
            var inv = p.GetInventory();
            if (inv == null || !inv.ContainsItem(item))
            {
                __result = false;
                return false;
            }

            if (!p.TryGetComponent(out LNE_RacialEquipment comp))
                comp = p.gameObject.AddComponent<LNE_RacialEquipment>();

            __result = comp.SetRace(item, triggerEquipEffects);
            return false;
        }
    }

    /// <summary>
    /// Without the component, vanilla unequip is skipped and nothing changes. A racial item that is
    /// not the current race, such as one left in a vanilla slot, falls through to vanilla code.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class LNE_RacialEquipment_UnequipPatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            if (__instance is not Player p) return true;
            if (item == null || !LNE_RacialItems.IsRacial(item)) return true;

            if (!p.TryGetComponent(out LNE_RacialEquipment comp)) return false;
            if (!comp.IsRaceEquipped(item)) return true;

            comp.ClearRace(triggerEquipEffects);
            return false;
        }
    }

    /// <summary>
    /// For racial items the vanilla answer is replaced by the race slot check; without the
    /// component the vanilla result stays.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    internal static class LNE_RacialEquipment_IsEquippedPatch
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance is not Player p) return;
            if (item == null || !LNE_RacialItems.IsRacial(item)) return;
            if (p.TryGetComponent(out LNE_RacialEquipment comp))
                __result = comp.IsRaceEquipped(item);
        }
    }
}
