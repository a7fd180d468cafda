/*
 * Lets a dwarf player restore durability on gear in their own inventory by Alt + right-clicking
 * it, and adds a matching hint to that gear's tooltip. The click prefix hands control to Repair,
 * which checks repairability, boss tier and crafting history, derives the amount from a per-tier
 * percent and enforces a cooldown stored as UTC ticks in the player's custom data. The tooltip
 * postfix reads the same tier, percent, cooldown and crafting check but changes nothing.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ObleTo
{
    /// <summary>
    /// Inventory power for Dwarf: Alt + right-click crafted gear to repair durability without a bench.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_DwarfInventoryRepair
    {
        /// <summary>
        /// Custom-data key whose value is the UTC tick count at which the next repair becomes
        /// allowed; Repair writes it and Remaining reads it back.
        /// </summary>
        private const string CooldownKey = "LNE_Dwarf_RepairUntilUtc";

        /// <summary>
        /// Fallback repair percent per boss tier, indexed 0..8 like GetTier's range, used when the
        /// server config entry for that tier is null; Repair rejects tier 0 before any lookup.
        /// </summary>
        private static readonly float[] Defaults =
        {
            0f, 15f, 27f, 39f, 51f, 63f, 75f, 92.5f, 100f
        };

        private static bool Spanish => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Spanish";
        private static string Text(string es, string en) => Spanish ? es : en;

        /// <summary>
        /// Clamping to 0..8 keeps the tier a valid index into Defaults; a null player gives 0.
        /// </summary>
        internal static int GetTier(Player player) => player == null ? 0 : Mathf.Clamp(LNE_DwarfRacialPassive.GetPersonalBossCount(player), 0, 8);

        /// <summary>
        /// Only the local player can qualify, because the counts come from the first stats entry of
        /// the active game profile; the item's shared name must have a craft count of at least 1
        /// there, and any missing piece gives false.
        /// </summary>
        private static bool HasCrafted(Player player, ItemDrop.ItemData item)
        {
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(item?.m_shared?.m_name) || Game.instance == null) return false;
            PlayerProfile.PlayerStats[] stats = Game.instance.GetPlayerProfile()?.m_playerStats;
            Dictionary<string, float> counts = stats != null && stats.Length > 0 ? stats[0]?.m_itemCraftStats : null;
            return counts != null && counts.TryGetValue(item.m_shared.m_name, out float crafted) && crafted >= 1f;
        }

        /// <summary>
        /// Restores a percent of the maximum, but never more than is missing and never a negative
        /// amount; the percent is clamped to 0..100 first. Example: current 40, maximum 200,
        /// percent 27 gives min(160, 54) = 54; at current 180 it gives min(20, 54) = 20; a full
        /// item gives 0.
        /// </summary>
        internal static float RepairAmount(float current, float maximum, float percent)
        {
            return Mathf.Max(0f, Mathf.Min(maximum - current, maximum * Mathf.Clamp(percent, 0f, 100f) / 100f));
        }

        /// <summary>
        /// Seconds left on the cooldown: 0 when no key is stored, the value fails invariant parsing
        /// or the deadline has passed. The tick range check keeps the DateTime constructor from
        /// throwing on an out-of-range stored value.
        /// </summary>
        private static double Remaining(Player player)
        {
            return player.m_customData != null &&
                   player.m_customData.TryGetValue(CooldownKey, out string value) &&
                   long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long until) &&
                   until >= DateTime.MinValue.Ticks &&
                   until <= DateTime.MaxValue.Ticks
                ? Math.Max(0d, (new DateTime(until, DateTimeKind.Utc) - DateTime.UtcNow).TotalSeconds)
                : 0d;
        }

        private static void Tell(Player player, string es, string en) => player.Message(MessageHud.MessageType.Center, Text(es, en));

        private static void Repair(Player player, ItemDrop.ItemData item)
        {
            // Silent exit when the player cannot act or the item is no longer in their inventory.
            if (player.IsDead() || player.IsTeleporting() || item == null || !player.GetInventory().ContainsItem(item)) return;
            if (!item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied) { Tell(player, "Este objeto no se puede reparar.", "This item cannot be repaired."); return; }
            int tier = GetTier(player);
            if (tier == 0) { Tell(player, "Necesitas progreso personal de jefes para desbloquear la reparación.", "You need personal boss progress to unlock repair."); return; }
            if (!HasCrafted(player, item)) { Tell(player, "Debes haber fabricado este tipo de objeto al menos una vez.", "You must have crafted this type of item at least once."); return; }

            // Eligibility and amount are checked before the cooldown, so a full or ineligible item
            // never shows the cooldown message and never starts a new one.
            float max = item.GetMaxDurability();
            // The config entry for this tier overrides Defaults; tier is 1..8 here because 0
            // returned above.
            float pct = LNE_RaceServerConfig.DwarfRepairPercent[tier]?.Value ?? Defaults[tier];
            float amount = RepairAmount(item.m_durability, max, pct);
            if (amount <= 0f) { Tell(player, "No hay durabilidad que recuperar.", "No durability can be restored."); return; }
            double remaining = Remaining(player);
            if (remaining > 0d)
            {
                string seconds = Math.Ceiling(remaining).ToString(CultureInfo.InvariantCulture);
                Tell(player, "Reparación disponible en " + seconds + " s.", "Repair ready in " + seconds + " s.");
                return;
            }

            // The Min is a second guard on top of RepairAmount's cap; durability is applied before
            // the cooldown is stamped.
            item.m_durability = Mathf.Min(max, item.m_durability + amount);
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            // Next allowed time is now plus the configured cooldown seconds (60 when the entry is
            // null), floored at 1 second, stored as an invariant tick string to match the parse in
            // Remaining.
            player.m_customData[CooldownKey] = DateTime.UtcNow.AddSeconds(Mathf.Max(1f, LNE_RaceServerConfig.DwarfRepairCooldown?.Value ?? 60f)).Ticks.ToString(CultureInfo.InvariantCulture);
            // Flags the inventory as changed so its listeners pick up the new durability.
            player.GetInventory().Changed();
            Tell(player, "Reparado: +" + amount.ToString("0.#") + " de durabilidad.", "Repaired: +" + amount.ToString("0.#") + " durability.");
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class RepairClick
        {
            /// <summary>
            /// Returning false skips the game's own right-click handling; every early exit returns
            /// true so the normal click still happens. Once Alt is held over a dwarf's own
            /// inventory the click is consumed even if Repair rejects the item.
            /// </summary>
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                Player player = Player.m_localPlayer;
                if (!(LNE_RaceServerConfig.DwarfRepairEnabled?.Value ?? true) || player == null || !LNE_DwarfRacialPassive.IsDwarf(player)) return true;
                if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return true;
                // Only the player's own inventory grid; other grids keep the default behavior.
                if (grid == null || grid.GetInventory() != player.GetInventory()) return true;
                LNE_DwarfInventoryRepair.Repair(player, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        private static class RepairHint
        {
            /// <summary>
            /// Appends the shortcut, the repair percent and the remaining cooldown seconds, plus
            /// notes when the tier is 0 or the item type was never crafted. The percent shows 0 at
            /// tier 0 because neither config nor Defaults is consulted then.
            /// </summary>
            private static void Postfix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
            {
                Player player = Player.m_localPlayer;
                if (!(LNE_RaceServerConfig.DwarfRepairEnabled?.Value ?? true) || player == null || item == null || !LNE_DwarfRacialPassive.IsDwarf(player) ||
                    __instance.GetInventory() != player.GetInventory() || !item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied || tooltip == null) return;
                int tier = LNE_DwarfInventoryRepair.GetTier(player);
                float pct = tier == 0 ? 0f : LNE_RaceServerConfig.DwarfRepairPercent[tier]?.Value ?? Defaults[tier];
                tooltip.m_text += "\n\n" + LNE_DwarfInventoryRepair.Text("Reparación enana: Alt + clic derecho", "Dwarf repair: Alt + right click") +
                                  "\n" + pct.ToString("0.#") + "% " + LNE_DwarfInventoryRepair.Text("de durabilidad máxima", "of maximum durability") +
                                  " | " + Math.Ceiling(LNE_DwarfInventoryRepair.Remaining(player)) + " s" +
                                  (tier == 0 ? "\n" + LNE_DwarfInventoryRepair.Text("Requiere progreso personal de jefes", "Requires personal boss progress") : "") +
                                  (!LNE_DwarfInventoryRepair.HasCrafted(player, item) ? "\n" + LNE_DwarfInventoryRepair.Text("Debes haber fabricado este tipo de objeto", "You must have crafted this type of item") : "");
            }
        }
    }
}
