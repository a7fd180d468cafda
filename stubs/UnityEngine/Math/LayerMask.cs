// Stand-in for UnityEngine.LayerMask: a plain stand-in (not the real engine type). Layer names are
// the game's; a name not yet known gets the next free index 8..31 the first time it is asked for.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 },
            { "TransparentFX", 1 },
            { "Ignore Raycast", 2 },
            { "Water", 4 },
            { "UI", 5 },
        };
        private static int s_nextFree = 8;

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            lock (Gate)
            {
                if (Layers.TryGetValue(layerName, out int layer))
                {
                    return layer;
                }
                if (s_nextFree > 31)
                {
                    return -1;
                }
                layer = s_nextFree++;
                Layers[layerName] = layer;
                return layer;
            }
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null)
            {
                return 0;
            }
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
