using ObleTo.UI;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// Icons and HUD art embedded in the plug-in, found by file name. Null when absent.
    /// </summary>
    internal static class LNE_EmbeddedIconLoader
    {
        internal static Sprite LoadSprite(string fileName) => string.IsNullOrEmpty(fileName) ? null : LNE_RaceDetailPanelUI.LoadEmbeddedSprite(fileName);
    }
}
