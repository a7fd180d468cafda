/*
 * Blocks gameplay input for the local player while a race panel or the equipment fit editor is
 * open, and briefly after a panel closes. Prefixes on ZInput's string-keyed button and axis
 * getters skip the original while BlocksGameplay is true. Postfixes on both TakeInput methods
 * force false, and a SetControls prefix zeroes its bool and Vector3 arguments.
 * SuppressClosingClick arms a short grace period so the closing click does not reach the game.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ObleTo.UI
{
    // TakeInput is the right-click interaction boundary too. GetButtonDown/Up is the
    // finishing input for charge combat actions and cannot be masked with GetButton alone.
    [HarmonyPatch]
    internal static class LNE_RacePanelGameplayInputBlock
    {
        private static bool _releasePending;
        private static int _closedFrame;

        internal static void SuppressClosingClick()
        {
            // Arms the grace period: blocking lasts through the next frame and then until both
            // mouse buttons are up.
            _releasePending = true;
            _closedFrame = UnityEngine.Time.frameCount;
        }

        internal static bool BlocksGameplay
        {
            get
            {
                // Without a local player nothing is blocked, and a pending release is dropped so
                // it cannot carry into the next session.
                if (Player.m_localPlayer == null)
                {
                    _releasePending = false;
                    return false;
                }
                if (LNE_RaceSelectionUI.IsAnyRacePanelOpen || LNE_EquipmentFitEditor.IsOpen)
                    return true;
                if (!_releasePending)
                    return false;
                // Closed at frame 100: frames 100 and 101 always block; from 102 on, blocking
                // holds only while the left or right button is held, and the first frame with both
                // up clears the flag.
                if (UnityEngine.Time.frameCount <= _closedFrame + 1
                    || UnityEngine.Input.GetMouseButton(0)
                    || UnityEngine.Input.GetMouseButton(1))
                    return true;
                _releasePending = false;
                return false;
            }
        }

        /// <summary>
        /// Picks public static ZInput methods named GetButton, GetButtonDown, GetButtonUp or
        /// GetAxis whose first parameter is a string; if the type is not found, nothing is patched.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var zInput = AccessTools.TypeByName("ZInput");
            if (zInput == null) yield break;
            foreach (var method in zInput.GetMethods(
                         System.Reflection.BindingFlags.Static
                         | System.Reflection.BindingFlags.Public))
            {
                if (method.Name != "GetButton" && method.Name != "GetButtonDown"
                    && method.Name != "GetButtonUp" && method.Name != "GetAxis")
                    continue;
                var parameters = method.GetParameters();
                if (parameters.Length > 0 && parameters[0].ParameterType == typeof(string))
                    yield return method;
            }
        }

        /// <summary>
        /// Returning false skips the original, so callers get the default false or zero.
        /// </summary>
        private static bool Prefix() => !BlocksGameplay;
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class LNE_RacePanelControllerInputPatch
    {
        /// <summary>
        /// Lowest priority runs this postfix after the others, so its false is the final result.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerController __instance, ref bool __result)
        {
            // Only the controller on the local player is affected.
            if (__instance != null && __instance.GetComponent<Player>() == Player.m_localPlayer
                && LNE_RacePanelGameplayInputBlock.BlocksGameplay)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class LNE_RacePanelPlayerInputPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && LNE_RacePanelGameplayInputBlock.BlocksGameplay)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class LNE_RacePanelControlsPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance, object[] __args)
        {
            if (__instance != Player.m_localPlayer
                || !LNE_RacePanelGameplayInputBlock.BlocksGameplay)
                return;
            // Each bool becomes false and each Vector3 becomes zero; arguments of other types are
            // left as they are.
            for (int i = 0; i < __args.Length; ++i)
            {
                if (__args[i] is bool)
                    __args[i] = false;
                else if (__args[i] is UnityEngine.Vector3)
                    __args[i] = UnityEngine.Vector3.zero;
            }
        }
    }
}
