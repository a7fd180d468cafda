/*
 * A Harmony prefix runs before the (GameObject, MaterialPropertyBlock) constructor of
 * MaterialMan.PropertyContainer; it replaces a null block argument with a new empty one and logs a
 * debug line.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    [HarmonyPatch(typeof(MaterialMan.PropertyContainer), MethodType.Constructor,
        new System.Type[] { typeof(GameObject), typeof(MaterialPropertyBlock) })]
    internal static class LNE_MaterialPropertyInitialization
    {
        // __1 binds by position to the second constructor argument, the block.
        private static void Prefix(ref MaterialPropertyBlock __1)
        {
            if (__1 != null) return;
            __1 = new MaterialPropertyBlock();
            LNE_Logger.Debug("[LNE] Initialized an early MaterialMan property block before world visuals were registered.");
        }
    }
}
