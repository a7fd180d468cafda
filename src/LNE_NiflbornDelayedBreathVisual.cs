/*
 * After the delay given to Initialize, calls
 * LNE_NiflbornPermafrostSystem.ReleaseScheduledBreathVisual once for the player and removes
 * itself. If the player is gone or dead first, it removes itself without releasing.
 */
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_NiflbornDelayedBreathVisual : MonoBehaviour
    {
        private Player _player;
        private float _releaseAt;
        private bool _released;

        internal void Initialize(Player player, float delay)
        {
            _player = player;
            // A negative delay counts as zero, so the release happens on the first Update.
            _releaseAt = Time.time + Mathf.Max(0f, delay);
        }

        private void Update()
        {
            if (_released) return;
            if (_player == null || _player.IsDead())
            {
                Destroy(this);
                return;
            }
            if (Time.time < _releaseAt) return;
            _released = true;
            LNE_NiflbornPermafrostSystem.ReleaseScheduledBreathVisual(_player);
            Destroy(this);
        }

        private void OnDestroy()
        {
            _player = null;
        }
    }
}
