/*
 * Ticks the assigned editor each frame, ahead of most scripts because of its very early execution
 * order.
 */
using UnityEngine;

namespace ObleTo.UI
{
    [DefaultExecutionOrder(-20000)]
    internal sealed class LNE_EquipmentFitEarlyFrame : MonoBehaviour
    {
        internal LNE_EquipmentFitEditor Editor;
        private void Update()
        {
            if (Editor != null) Editor.Tick();
        }
    }
}
