// Stand-in for BepInEx's Chainloader (the plug-in loader's registry); a plain stand-in, not the real loader. The host or tests fill it.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
