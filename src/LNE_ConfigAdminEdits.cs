using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ObleTo;

// Lets an admin edit synchronised entries of this mod's configuration: a
// serialised value is parsed and assigned through BoxedValue, so the
// synchroniser picks it up. Values read during a disk reload take the
// original path, and the reload does not save back to disk.
internal static class LNE_ConfigAdminEdits {
  private static ConfigFile _config;
  private static Func<bool> _isAdmin;
  /// <summary>
  /// Depth is kept per thread, so a reload bypasses the edit only on its own thread.
  /// </summary>
  [ThreadStatic]
  private static int _reloadDepth;

  internal static void Initialize(ConfigFile config, Func<bool> isAdmin) {
    _config = config;
    _isAdmin = isAdmin;
  }

  [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.SetSerializedValue))]
  internal static class SerializedEdit {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    internal static bool Prefix(ConfigEntryBase __instance, string value) {
      // Checks run in this order: own config file only, not during a reload, only synced entries
      // with a local base value, only for admins. Any miss runs the original.
      if (!ReferenceEquals(__instance.ConfigFile, _config)) return true;
      if (_reloadDepth != 0) return true;
      var synced = __instance.Description.Tags?.OfType<ServerSync.OwnConfigEntryBase>().FirstOrDefault();
      if (synced is null || !synced.SynchronizedConfig || synced.LocalBaseValue is null) return true;
      if (_isAdmin is null || !_isAdmin()) return true;
      object parsed;
      // A value that fails to parse falls through to the original method.
      try { parsed = TomlTypeConverter.ConvertToValue(value, __instance.SettingType); }
      catch (Exception) { return true; } // the original's own rejection stays intact
      __instance.BoxedValue = parsed;
      // Returning false skips the original SetSerializedValue.
      return false;
    }
  }

  [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Reload))]
  internal static class DiskReload {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    internal static void Prefix(ConfigFile __instance, out State __state) {
      // A null state marks another config file, so the finalizer leaves that file alone.
      __state = null;
      if (!ReferenceEquals(__instance, _config)) return;
      __state = new State { SaveOnConfigSet = __instance.SaveOnConfigSet };
      _reloadDepth++;
      // Values set while reloading are not saved back to disk.
      __instance.SaveOnConfigSet = false;
    }

    /// <summary>
    /// A finalizer also runs when Reload throws, so the depth and the save flag are always
    /// restored.
    /// </summary>
    internal static void Finalizer(ConfigFile __instance, State __state) {
      if (__state is null) return;
      __instance.SaveOnConfigSet = __state.SaveOnConfigSet;
      _reloadDepth--;
    }

    internal sealed class State { internal bool SaveOnConfigSet; }
  }
}
