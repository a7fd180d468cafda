using BepInEx.Logging;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    // Hides the game's base body while an attached race model brings its own body, and shows it
    // again when the race or its model goes away.
    internal static class LNE_RaceBodyHiding
    {
        private static readonly int ZdoRacePrefabHash = "LNE_CurrentRacePrefab".GetStableHashCode();
        private static readonly int ZdoRaceHash = "LNE_CurrentRaceHash".GetStableHashCode();
        // The character creator has no ZDO yet, so its preview race is kept here per VisEquipment.
        private static readonly Dictionary<VisEquipment, int> PreviewRace = new Dictionary<VisEquipment, int>();
        private static ManualLogSource _log;

        internal static void Init(ManualLogSource log)
        {
            _log = log;
        }

        internal static void Refresh(Player player)
        {
            if (player != null) Apply(player.m_visEquipment);
        }

        /// <summary>A hash of 0 clears the preview race.</summary>
        internal static void SetTemporaryPreviewRace(VisEquipment vis, int raceHash)
        {
            if (vis == null) return;
            if (raceHash == 0) PreviewRace.Remove(vis);
            else PreviewRace[vis] = raceHash;
            Apply(vis);
        }

        /// <summary>
        /// The race shown on this VisEquipment: the creator preview, else the race its owner
        /// wrote into the ZDO, which every peer sees. 0 for none.
        /// </summary>
        internal static int RaceHashOf(VisEquipment vis)
        {
            if (vis == null) return 0;
            if (PreviewRace.TryGetValue(vis, out int preview)) return preview;
            ZNetView nview = vis.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return 0;
            string prefab = zdo.GetString(ZdoRacePrefabHash, "");
            return !string.IsNullOrWhiteSpace(prefab) ? prefab.GetStableHashCode() : zdo.GetInt(ZdoRaceHash, 0);
        }

        private static void Apply(VisEquipment vis)
        {
            if (vis == null || vis.m_bodyModel == null) return;
            VisEquipmentPatches.LNE_RaceBodyMarker marker = vis.GetComponentInChildren<VisEquipmentPatches.LNE_RaceBodyMarker>();
            bool hide = RaceHashOf(vis) != 0 && marker != null && marker.BodyRenderers.Count > 0;
            if (vis.m_bodyModel.enabled == !hide) return;
            vis.m_bodyModel.enabled = !hide;
            _log?.LogDebug("[LNE BodyHiding] " + vis.name + (hide ? ": base body hidden." : ": base body shown."));
        }
    }
}
