/*
 * Plays a one-shot 3D bite sound on the local player when a corpse feast begins. A Harmony prefix
 * and postfix on BeginConsumption read the private static _isConsuming flag before and after the
 * call. The sound plays only when the flag goes from false to true and the first argument is the
 * living local player. The clip is loaded lazily from an asset bundle and cached. Both the search
 * and the missing-clip warning happen at most once.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using ItemManager;
using UnityEngine;

namespace ObleTo;

/// <summary>
/// Undead Corpse Feast audio hit-point.
///
/// Fires a single cannibalize/bite sound at the start of consumption for the local
/// player. The sound is a 3D source attached to the player.
/// </summary>
[HarmonyPatch]
internal static class LNE_UndeadCannibalizeAudio
{
    internal const string Version = "1.2-UNDEAD-CANNIBALIZE-AUDIO-AT-BEGIN";

    private const string AssetBundleName = "obleto";
    private const string AssetBundleFolder = "assets";
    private const string CannibalizeClipName = "Cannibalizeundead";

    private static AssetBundle _bundle;
    private static AudioClip _cannibalizeClip;
    private static bool _searchedClip;
    private static bool _loggedMissingClip;

    private static void PlayCannibalize(Player player)
    {
        if (player == null)
            return;

        AudioClip clip = GetCannibalizeClip();
        if (clip == null)
            return;

        // Parented one-shot source: safe for any player transform and naturally
        // removed if the player/source is destroyed. No pitch/position variation.
        var host = new GameObject("LNE_UndeadCannibalizeAudio");
        // worldPositionStays is false, so the localPosition set below is relative to the player.
        host.transform.SetParent(player.transform, false);
        Vector3 mouthOffset = Vector3.zero;
        try
        {
            // Converts the offset from the player's root to its center point into the player's
            // local space, so it stays correct as the player rotates. If this throws, 1.1 units up
            // is used instead.
            mouthOffset = player.GetCenterPoint() - player.transform.position;
            mouthOffset = player.transform.InverseTransformVector(mouthOffset);
        }
        catch
        {
            mouthOffset = Vector3.up * 1.1f;
        }

        host.transform.localPosition = mouthOffset;

        var source = host.AddComponent<AudioSource>();
        source.clip = clip;
        source.playOnAwake = false;
        source.loop = false;
        source.volume = 0.95f;
        source.pitch = 1f;
        // Fully 3D with logarithmic falloff between 2.5 and 24 units, and no Doppler shift.
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 2.5f;
        source.maxDistance = 24f;
        source.Play();
        // The host outlives the clip slightly. For example, a 2-second clip is destroyed after
        // 2.25 s, and the delay is never below 0.25 s.
        UnityEngine.Object.Destroy(host, Mathf.Max(0.25f, clip.length + 0.25f));
    }

    private static AudioClip GetCannibalizeClip()
    {
        if (_cannibalizeClip != null)
            return _cannibalizeClip;

        // Once a search has run, a failed lookup is never retried. Later calls return null at
        // once.
        if (_searchedClip)
            return null;

        // The flag is set before loading, so a missing bundle also counts as searched. As a result
        // GetAssetBundle is reached at most once from here.
        _searchedClip = true;
        AssetBundle bundle = GetAssetBundle();
        if (bundle == null)
        {
            LogMissingClipOnce();
            return null;
        }

        try
        {
            // A failed direct load, whether it throws or returns null, falls through to the name
            // scan below.
            _cannibalizeClip = bundle.LoadAsset<AudioClip>(CannibalizeClipName);
        }
        catch
        {
            _cannibalizeClip = null;
        }

        // Fall back to matching asset paths by file name only, ignoring case.
        if (_cannibalizeClip == null)
        {
            try
            {
                var names = bundle.GetAllAssetNames();
                for (int i = 0; i < names.Length; i++)
                {
                    string assetName = names[i];
                    // Asset names are full paths with extensions, so only the bare file name is
                    // compared.
                    string file = Path.GetFileNameWithoutExtension(assetName);
                    if (!string.Equals(file, CannibalizeClipName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    _cannibalizeClip = bundle.LoadAsset<AudioClip>(assetName);
                    if (_cannibalizeClip != null)
                        break;
                }
            }
            catch { }
        }

        if (_cannibalizeClip == null)
            LogMissingClipOnce();

        return _cannibalizeClip;
    }

    private static AssetBundle GetAssetBundle()
    {
        if (_bundle != null)
            return _bundle;

        try
        {
            // Any exception leaves the bundle null, and then no clip is loaded.
            _bundle = PrefabManager.RegisterAssetBundle(AssetBundleName, AssetBundleFolder);
        }
        catch
        {
            _bundle = null;
        }

        return _bundle;
    }

    private static void LogMissingClipOnce()
    {
        if (_loggedMissingClip)
            return;

        _loggedMissingClip = true;
        Debug.LogWarning($"[{"LNE"} Undead] No se encontró AudioClip '{CannibalizeClipName}' en AssetBundle '{AssetBundleName}'.");
    }

    // ====================================================================
    // Trigger: begin-of-consumption, once, locally, when a corpse feast starts.
    // ====================================================================

    [HarmonyPatch]
    private static class BeginConsumptionAudioPatch
    {
        /// <summary>
        /// The field is read with a null instance in ReadIsConsuming, so it is static.
        /// </summary>
        private static readonly FieldInfo IsConsumingField =
            AccessTools.Field(typeof(LNE_UndeadCorpseFeastSystem), "_isConsuming");

        private static MethodBase TargetMethod()
            => AccessTools.Method(typeof(LNE_UndeadCorpseFeastSystem), "BeginConsumption");

        /// <summary>
        /// Returning false makes Harmony skip this patch when either the method or the field is
        /// missing.
        /// </summary>
        private static bool Prepare()
            => TargetMethod() != null && IsConsumingField != null;

        // A second feast request while locally consuming must not replay the sound.
        private static void Prefix(out bool __state)
            => __state = ReadIsConsuming();

        private static void Postfix(object[] __args, bool __state)
        {
            // Requires the flag to flip from false to true during this call. A call that was
            // already consuming, or that failed to start, plays nothing.
            if (__state || !ReadIsConsuming() || __args == null || __args.Length < 1)
                return;

            var consumer = __args[0] as Player;
            // Only the local player hears it, and only when alive.
            if (consumer == null || consumer != Player.m_localPlayer || consumer.IsDead())
                return;

            PlayCannibalize(consumer);
        }

        private static bool ReadIsConsuming()
        {
            try
            {
                if (IsConsumingField == null)
                    return false;
                object value = IsConsumingField.GetValue(null);
                // Any non-bool value or reflection error reads as not consuming.
                return value is bool b && b;
            }
            catch
            {
                return false;
            }
        }
    }
}
