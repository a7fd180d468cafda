using System.Linq;
using HarmonyLib;

namespace ObleTo.Systems;

[HarmonyPatch(typeof(Player), "QueueEquipAction")]
public static class LNE_BlockMultipleRaces
{
  /// <summary>
  /// Returning false skips the original QueueEquipAction, so nothing is queued. The check excludes
  /// the item itself, so toggling the equipped racial item still goes through.
  /// </summary>
  private static bool Prefix(Player __instance, ItemDrop.ItemData item)
  {
    // Sin item, permitimos
    if (item == null)
      return true;

    // Verificar si es un item de raza
    if (!LNE_RacialItems.IsRacial(item))
      return true;

    // Revisar si ya hay otro item de raza equipado
    bool alreadyHasRace = __instance
        .GetInventory()
        .GetAllItems()
        .Any(i => i.m_equipped && i != item && LNE_RacialItems.IsRacial(i));

    if (alreadyHasRace)
    {
      __instance.Message(
          MessageHud.MessageType.Center,
          "You can only equip one racial item at a time.");
      return false; // Bloquea el equipamiento
    }

    return true; // Permite el equipamiento
  }
}
