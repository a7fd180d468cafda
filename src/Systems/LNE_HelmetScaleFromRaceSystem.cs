/*
 * A postfix on VisEquipment.AttachItem that scales an attached visual to match a player character.
 * It multiplies the visual's local scale by the player root's Y scale. For the helmet joint it
 * also multiplies by the joint's current Y scale divided by the Y scale stored in its
 * LNE_AttachOriginal. Visuals that are not direct children of the joint, or that belong to
 * non-players, are left alone.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    [HarmonyPatch]
    internal static class LNE_HelmetScaleFromRaceSystem
    {
        /// <summary>
        /// The presence of this marker means the visual has already been compensated.
        /// </summary>
        private sealed class LNE_EquipmentScaleMarker : MonoBehaviour
        {
        }

        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static class VisEquipment_AttachItem_EquipmentScale_Patch
        {
            private static void Postfix(VisEquipment __instance, Transform joint, GameObject __result)
            {
                if (__instance == null || __result == null || joint == null)
                    return;

                Transform visual = __result.transform;
                if (visual.parent != joint)
                    return;

                var player = __instance.GetComponent<Player>() ?? __instance.GetComponentInParent<Player>();
                if (player == null || !joint.IsChildOf(player.transform))
                    return;

                float globalScale = player.transform.localScale.y;
                if (float.IsNaN(globalScale) || float.IsInfinity(globalScale) || globalScale <= 0.01f)
                    return;

                // The marker prevents a second multiplication if the postfix runs again for the
                // same object.
                if (__result.GetComponent<LNE_EquipmentScaleMarker>() != null)
                    return;

                __result.AddComponent<LNE_EquipmentScaleMarker>();

                // Combine the character scale with any change of the helmet joint's scale.
                float jointScaleDelta = 1f;
                // For example, if a stored helmet scale of 1.0 has become 1.2 and the player's Y
                // scale is 1.1, the compensation is 1.32. Other joints keep a delta of 1.
                var original = joint == __instance.m_helmet ? joint.GetComponent<LNE_AttachOriginal>() : null;
                if (original != null && original.Scale.y > 0.0001f)
                {
                    jointScaleDelta = joint.localScale.y / original.Scale.y;
                    if (float.IsNaN(jointScaleDelta) || float.IsInfinity(jointScaleDelta) || jointScaleDelta <= 0.01f)
                        jointScaleDelta = 1f;
                }

                float compensation = globalScale * jointScaleDelta;
                // A compensation of about 1 leaves the scale untouched.
                if (!Mathf.Approximately(compensation, 1f))
                    visual.localScale *= compensation;
            }
        }
    }
}
