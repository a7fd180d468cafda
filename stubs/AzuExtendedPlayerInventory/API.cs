// Stand-in for the optional inventory plug-in's API (AzuExtendedPlayerInventory.API); a small replacement written from the plug-in's callers, not the real plug-in.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace AzuExtendedPlayerInventory
{
    public static class API
    {
        public static readonly List<Slot> Slots = new List<Slot>();

        // Loaded only when the loader has that plug-in.
        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey("Azumatt.AzuExtendedPlayerInventory");

        // Records the slot; it only takes effect (true) when the inventory plug-in is loaded and the name is new.
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid, int index = -1)
        {
            if (!IsLoaded() || Slots.Exists(s => s.Name == slotName))
            {
                return false;
            }
            var slot = new Slot { Name = slotName, GetItem = getItem, IsValid = isValid };
            if (index < 0 || index > Slots.Count)
            {
                Slots.Add(slot);
            }
            else
            {
                Slots.Insert(index, slot);
            }
            return true;
        }

        public class Slot
        {
            public string Name;
            public Func<Player, ItemDrop.ItemData> GetItem;
            public Func<ItemDrop.ItemData, bool> IsValid;
        }
    }
}
