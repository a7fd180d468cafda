/*
 * Changes how cloth on shoulder items is set up for characters that have race bone data. The
 * AttachArmor patch records, for the length of that call, that a shoulder item is being attached
 * and whether it counts as native armour. The SetupCloth patch reads that record: a native
 * shoulder gets only its bone map swapped for one that follows the race orientation, and any other
 * shoulder gets both the bone map and the collider list pointed at a race cape skeleton. Both
 * private fields are saved in State and written back by the Finalizer once SetupCloth ends.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using MagicaCloth2;

namespace ObleTo.Systems
{
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class LNE_CapeAttachArmorPatch
    {
        /// <summary>
        /// Above zero while an AttachArmor call for a shoulder item is running; SetupCloth acts
        /// only then.
        /// </summary>
        internal static int ShoulderDepth;
        /// <summary>
        /// A stack, so nested attachments each keep their own native flag; NativeShoulder peeks the
        /// innermost one and is false when the stack is empty.
        /// </summary>
        private static readonly Stack<bool> NativeShoulders=new Stack<bool>();
        internal static bool NativeShoulder { get { return NativeShoulders.Count > 0 && NativeShoulders.Peek(); } }

        /// <summary>
        /// False when ObjectDB is not ready, the hash has no prefab, or the prefab has no ItemDrop.
        /// </summary>
        private static bool IsShoulder(int itemHash)
        {
            if (ObjectDB.instance == null) return false;
            var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// __0 is the item hash. __state records whether a push happened, so the Finalizer pops
        /// only what this call pushed; a failed lookup counts as not a shoulder.
        /// </summary>
        private static void Prefix(VisEquipment __instance, int __0, out bool __state)
        {
            __state = false;
            try { __state = IsShoulder(__0); }
            catch (Exception) { __state = false; }
            // Without race bone data the pushed flag is false.
            if (__state) { NativeShoulders.Push(LNE_RaceBonePositions.ForVis(__instance)?.UsesNativeArmor(__0) ?? false); ShoulderDepth++; }
        }

        /// <summary>
        /// Harmony runs finalizers even when AttachArmor throws, which keeps the counter and the
        /// stack balanced; returning the exception leaves it thrown.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state && ShoulderDepth > 0) { ShoulderDepth--; NativeShoulders.Pop(); }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    internal static class LNE_CapeSetupClothPatch
    {
        private static readonly FieldInfo BoneMapField = AccessTools.Field(typeof(VisEquipment), "m_boneMap");
        private static readonly FieldInfo CollidersField = AccessTools.Field(typeof(VisEquipment), "m_clothColliders");

        /// <summary>
        /// When the method or either field is missing, Harmony skips this patch.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(VisEquipment), "SetupCloth") != null && BoneMapField != null && CollidersField != null;
        }

        private static void Prefix(VisEquipment __instance, GameObject __0, out State __state)
        {
            // A null state tells the Finalizer there is nothing to restore.
            __state = null;
            // Shoulder cloth setup only happens inside an AttachArmor attachment
            if (LNE_CapeAttachArmorPatch.ShoulderDepth <= 0 || __instance == null || __0 == null
                || BoneMapField == null || CollidersField == null) return;
            try
            {
                var bones = LNE_RaceBonePositions.ForVis(__instance);
                if (bones == null || !bones.UsesRaceCapes) return;
                var cloths = __0.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true);
                if (cloths.Length == 0) return;
                if (LNE_CapeAttachArmorPatch.NativeShoulder)
                {
                    // Native Orco shoulders keep their normal material, pieces and
                    // cloth simulation; only their bone orientation changes.
                    if (!LNE_OrcNativeArmorPolicy.FollowNativeOrcOrientation) return;
                    var nativeMap = BoneMapField.GetValue(__instance) as Dictionary<string, Transform>;
                    if (nativeMap == null) return;
                    // The colliders are saved even though they are unchanged, so the Finalizer
                    // writes back the same object.
                    __state = new State { BoneMap = nativeMap, Colliders = CollidersField.GetValue(__instance) };
                    BoneMapField.SetValue(__instance, bones.NativeArmorBoneMap(nativeMap));
                    return;
                }
                var colliders = bones.EnsureCapeBodyColliders();
                if (colliders == null) return;
                var strictMap = bones.PrepareMagicaCape(__0, cloths);
                if (strictMap == null) return;
                __state = new State { BoneMap = BoneMapField.GetValue(__instance), Colliders = CollidersField.GetValue(__instance) };
                BoneMapField.SetValue(__instance, strictMap);
                // A new list is filled from colliders.Colliders, so changes to the assigned list
                // do not touch the source collection.
                CollidersField.SetValue(__instance, new List<ColliderComponent>(colliders.Colliders));
                LNE_Logger.Debug("[LNE BonePositions] capa " + __0.name + ": Magica Cloth sobre el esqueleto de capa del goblin");
            }
            catch (Exception e)
            {
                // A cape that fails to set up keeps the player's normal setup
                if (LNE_RaceServerConfig.EnableDebugLogs?.Value ?? false)
                    Debug.LogWarning("[LNE BonePositions] capa " + __0.name + ": no se pudo armar sobre el goblin (" + e.Message + ")");
                // If the swap already happened, the saved values go back now and the state is
                // cleared, so the Finalizer does not write them a second time.
                if (__state != null)
                {
                    BoneMapField.SetValue(__instance, __state.BoneMap);
                    CollidersField.SetValue(__instance, __state.Colliders);
                    __state = null;
                }
            }
        }

        /// <summary>
        /// Runs after SetupCloth, even when it throws, and puts back the bone map and colliders
        /// that the Prefix saved.
        /// </summary>
        private static Exception Finalizer(Exception __exception, VisEquipment __instance, State __state)
        {
            if (__state != null && __instance != null && BoneMapField != null && CollidersField != null)
            {
                BoneMapField.SetValue(__instance, __state.BoneMap);
                CollidersField.SetValue(__instance, __state.Colliders);
            }
            return __exception;
        }

        internal sealed class State
        {
            internal object BoneMap;
            internal object Colliders;
        }
    }
}
