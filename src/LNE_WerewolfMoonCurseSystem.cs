using UnityEngine;

namespace ObleTo
{
    // The werewolf's moon curse: how long a voluntary transformation lasts.
    internal static class LNE_WerewolfMoonCurseSystem
    {
        internal static float GetVoluntaryTransformDuration(Player player, float configured)
        {
            return Mathf.Max(1f, configured);
        }
    }
}
