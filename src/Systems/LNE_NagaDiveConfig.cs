/*
 * Declares the voluntary dive settings as static config entries that stay null until Init binds
 * them, all in one config section through the plugin's SyncedConfig helper. Any reader of these
 * fields must therefore run after Init.
 */
namespace ObleTo.Systems;
using BepInEx.Configuration;
using UnityEngine;

// Settings of the voluntary dive of the underwater races. Keys and fog are local; speed and
// depth are the server's.
internal static class LNE_NagaDiveConfig
{
    internal static ConfigEntry<bool> Enabled, UnderwaterFog;
    internal static ConfigEntry<KeyboardShortcut> DiveKey, RiseKey, FastKey;
    internal static ConfigEntry<float> DiveSpeed, FastMultiplier, MaxDepth, FogDensity;

    /// <summary>
    /// Must run before any entry is read; each call assigns all nine fields again.
    /// </summary>
    internal static void Init(ObleToPlugin plugin)
    {
        const string group = "LNE_Naga";
        Enabled = plugin.SyncedConfig(group, "Voluntary Diving", true, "Lets the Naga and the Abyssal Myrmidon dive below the surface with the dive key.", true);
        // The trailing flag is false for the three keys and both fog entries and true for the
        // switch, speed, multiplier and depth, which follows the local/server split described
        // above.
        DiveKey = plugin.SyncedConfig(group, "Dive Key", new KeyboardShortcut(KeyCode.C), "Hold to dive deeper. Local key binding.", false);
        RiseKey = plugin.SyncedConfig(group, "Rise Key", new KeyboardShortcut(KeyCode.Space), "Hold to rise towards the surface. Local key binding.", false);
        FastKey = plugin.SyncedConfig(group, "Fast Swim Key", new KeyboardShortcut(KeyCode.LeftShift), "Hold to swim faster underwater. Local key binding.", false);
        // Ranged entries pass an AcceptableValueRange, which BepInEx uses to clamp values, so a
        // dive speed set to 12 is held at 10.
        DiveSpeed = plugin.SyncedConfig(group, "Dive Speed", 2.5f, new ConfigDescription("Vertical speed in metres per second while diving or rising.", new AcceptableValueRange<float>(0.5f, 10f)), true);
        FastMultiplier = plugin.SyncedConfig(group, "Fast Swim Multiplier", 1.6f, new ConfigDescription("Swim speed multiplier while the fast key is held underwater.", new AcceptableValueRange<float>(1f, 3f)), true);
        MaxDepth = plugin.SyncedConfig(group, "Max Depth", 60f, new ConfigDescription("Deepest dive in metres below the surface.", new AcceptableValueRange<float>(2f, 200f)), true);
        UnderwaterFog = plugin.SyncedConfig(group, "Underwater Fog", true, "Tints and thickens the fog while fully underwater. Local setting.", false);
        FogDensity = plugin.SyncedConfig(group, "Underwater Fog Density", 0.045f, new ConfigDescription("Fog density while fully underwater. Local setting.", new AcceptableValueRange<float>(0.001f, 0.2f)), false);
    }
}
