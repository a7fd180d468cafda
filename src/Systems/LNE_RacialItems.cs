/*
 * Decides which items are racial by drop prefab name, gives them a custom item type and forces
 * ItemData.IsEquipable to report them as equipable. The racial equipment code uses IsRacial to
 * send these items to the race slot.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    public static class LNE_RacialItems
    {
        /// <summary>
        /// Cast from a number rather than a named member; NormalizeItemType writes it onto racial
        /// items.
        /// </summary>
        public const ItemDrop.ItemData.ItemType RacialItemType = (ItemDrop.ItemData.ItemType)5000773;

        /// <summary>
        /// Matched against m_dropPrefab.name with the default, case-sensitive comparer.
        /// </summary>
        public static readonly HashSet<string> RacialPrefabs = new HashSet<string>
        {
            "LNE_Orcovil","LNE_Orcoverde","LNE_Orctraditional","LNE_OrcoUrukai",
            "LNE_Troll", "LNE_potionelf","LNE_potionelfodelbosqueoscuro",
            "LNE_Enano", "LNE_potionelfdark","LNE_Mirmidon",
            "LNE_Nomuerto","LNE_Tiefling","LNE_Muspelheim",
            "LNE_Niflborn","LNE_Jotun","LNE_Draenei","LNE_Goblin",
            "LNE_FulingRace","LNE_TrollRace",
            "LNE_ELvenrace","LNE_Krigen","LNE_Krigenrace",
            "LNE_Draconian","LNE_Naga","LNE_GoblinHumanoid",
            "LNE_Minotaur","LNE_HUMAN","LNE_Tauren",
            "LNE_Eternal","LNE_Werewolf","LNE_nightfeeder",
            "LNE_Draugr","LNE_Ulfbjorn","LNE_Dvergr","LNE_MIDGAR","LNE_DvergrEspecial",
            "LNE_Humans","LNE_Fuling","LNE_Naturaltroll",
            "LNE_Elves","LNE_EternalAdmin"
        };

        /// <summary>
        /// Writes to shared data, so every item built from that shared data gets the new type.
        /// </summary>
        public static void NormalizeItemType(ItemDrop.ItemData item)
        {
            if (IsRacial(item) && item.m_shared != null) item.m_shared.m_itemType = RacialItemType;
        }

        /// <summary>
        /// Uses Unity object truth, so a null or destroyed drop prefab makes the item non-racial.
        /// </summary>
        public static bool IsRacial(ItemDrop.ItemData item) => item?.m_dropPrefab && RacialPrefabs.Contains(item.m_dropPrefab.name);
    }

    /// <summary>
    /// Vanilla may reject the custom item type, so racial items are reported as equipable
    /// regardless.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsEquipable))]
    internal static class LNE_RacialItems_IsEquipablePatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref bool __result)
        {
            if (LNE_RacialItems.IsRacial(__instance)) __result = true;
        }
    }
}
