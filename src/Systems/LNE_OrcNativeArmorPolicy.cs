/*
 * Tags instances of a fixed set of armour items, matched by stable hashes of their prefab names,
 * with an LNE_OrcNativeArmor component as AttachItem and AttachArmor return them. While
 * orientation following is on, it also binds each tagged instance to the race bone positions of
 * its VisEquipment. Bypass lets other code leave such parts alone on the two listed races.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace ObleTo.Systems
{
internal static class LNE_OrcNativeArmorPolicy
{
    private static readonly HashSet<int> Items = new HashSet<int>{StringExtensionMethods.GetStableHashCode("VCAH_ORCWOLFCHEST"),StringExtensionMethods.GetStableHashCode("VCAH_ORCWOLFTHELMET"),StringExtensionMethods.GetStableHashCode("VCAH_ORCWOLFTLEGS"),StringExtensionMethods.GetStableHashCode("VCAH_ORCFLAG"),StringExtensionMethods.GetStableHashCode("VCAH_ORCGRUNCHEST"),StringExtensionMethods.GetStableHashCode("VCAH_ORCGRUNTHELMET"),StringExtensionMethods.GetStableHashCode("VCAH_ORCGRUNTLEGS"),StringExtensionMethods.GetStableHashCode("VCAH_ORCSHAMANCHEST"),StringExtensionMethods.GetStableHashCode("VCAH_ORCSHAMANWOLFHAT"),StringExtensionMethods.GetStableHashCode("VCAH_ORCSHAMANWOLFLEGS")};
    // Orco native shoulders should inherit the player bone orientation. Keep
    // this as one switch for the reusable Orco-race armour presentation rule.
    internal static readonly bool FollowNativeOrcOrientation = true;
    internal static bool AppliesToRace(string race) => race=="LNE_Orcoverde"||race=="LNE_Orcovil";
    internal static bool IsNativeItem(int hash) => Items.Contains(hash);
    /// <summary>
    /// True when the part or one of its parents carries the marker; with attachmentPoint set it
    /// also searches descendants, inactive ones included, so an attach point that holds tagged
    /// armour also bypasses.
    /// </summary>
    internal static bool Bypass(string race, Transform part, bool attachmentPoint=false) { if(!AppliesToRace(race)||part==null) return false; if(part.GetComponentInParent<LNE_OrcNativeArmor>()!=null) return true; return attachmentPoint&&part.GetComponentInChildren<LNE_OrcNativeArmor>(true)!=null; }
    /// <summary>
    /// The GetComponent check keeps a repeated attach from adding a second marker; binding is
    /// skipped when no VisEquipment is passed.
    /// </summary>
    private static void Tag(int itemHash, GameObject instance, VisEquipment vis = null) { if(instance!=null&&IsNativeItem(itemHash)&&instance.GetComponent<LNE_OrcNativeArmor>()==null) instance.AddComponent<LNE_OrcNativeArmor>(); if(FollowNativeOrcOrientation&&instance!=null&&IsNativeItem(itemHash)&&vis!=null)LNE_RaceBonePositions.ForVis(vis)?.BindNativeArmor(instance); }
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")] private static class ItemTag { private static void Postfix(VisEquipment __instance, int itemHash, GameObject __result) => Tag(itemHash,__result,__instance); }
    /// <summary>
    /// AttachArmor can return several pieces, and each is tagged with the same item hash; a null
    /// result is skipped.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")] private static class ArmorTag { private static void Postfix(VisEquipment __instance, int itemHash, List<GameObject> __result) { if(__result==null)return; foreach(GameObject item in __result)Tag(itemHash,item,__instance); } }
}
}
