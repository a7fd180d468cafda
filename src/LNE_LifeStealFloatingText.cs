using UnityEngine;

namespace ObleTo
{
    // Floating green number for health gained through life steal, shown over the local player.
    internal static class LNE_LifeStealFloatingText
    {
        internal static void Show(Player player, float healed)
        {
            if (player == null || healed <= 0f || DamageText.instance == null) return;
            DamageText.instance.ShowText(DamageText.TextType.Heal, player.transform.position + Vector3.up * 2f, healed, true);
        }
    }
}
