/*
 * Registers a "Racial" slot with the AzuExtendedPlayerInventory API when that mod is loaded,
 * filling it with the player's current racial item and accepting only items that
 * LNE_RacialItems.IsRacial approves.
 */
using BepInEx.Logging;
using AzuExtendedPlayerInventory;
using ObleTo.Systems;
using UnityEngine;

namespace ObleTo.Systems;

public static class LNE_RacialSlot_AzuEPI
{
  private static bool _initialized;

  public static void TryRegisterRacialSlot(ManualLogSource log)
  {
    if (_initialized)
      return;
    // The flag is set before the load check, so only the first call tries to register, even if
    // AzuEPI was missing or AddSlot failed.
    _initialized = true;

    if (!AzuExtendedPlayerInventory.API.IsLoaded())
    {
      log.LogInfo("[LNE] AzuEPI no detectado → slot racial visual desactivado");
      return;
    }

    // Agregar el slot racial
    bool success = AzuExtendedPlayerInventory.API.AddSlot(
        "Racial",
        GetEquippedRacialItem,
        LNE_RacialItems.IsRacial,
        -1
    );

    if (success)
      log.LogInfo("[LNE] Slot 'Racial' agregado correctamente (AzuEPI)");
    else
      log.LogWarning("[LNE] No se pudo agregar slot 'Racial' (¿ya existe?)");
  }

  /// <summary>
  /// Obtiene el item racial actualmente equipado
  /// </summary>
  private static ItemDrop.ItemData GetEquippedRacialItem(Player player)
  {
    if (player == null)
      return null;

    // Players without a LNE_RacialEquipment component show an empty slot.
    if (player.TryGetComponent<LNE_RacialEquipment>(out var equipment))
    {
      return equipment.CurrentRaceItem;
    }

    return null;
  }
}
