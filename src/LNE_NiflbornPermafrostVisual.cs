/*
 * Two helpers for effect objects: one spins its transform about the local Y axis, the other
 * destroys its GameObject after a duration and runs a callback when it is destroyed.
 */
using System;
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_NiflbornOrbitVisual : MonoBehaviour
    {
        internal void Initialize(float degreesPerSecond)
        {
            // The rate is clamped to ±360 degrees per second; without Initialize it stays at 68.
            _degreesPerSecond = Mathf.Clamp(degreesPerSecond, -360f, 360f);
        }

        private void Update()
        {
            transform.Rotate(0f, _degreesPerSecond * Time.deltaTime, 0f, Space.Self);
        }

        private float _degreesPerSecond = 68f;
    }

    internal sealed class LNE_NiflbornTimedVisual : MonoBehaviour
    {
        internal void Initialize(float duration, Action onDestroyed)
        {
            // Durations under 0.1 s become 0.1 s. Without Initialize, _destroyAt is 0 and the
            // object is destroyed on its first Update.
            _destroyAt = Time.time + Mathf.Max(0.1f, duration);
            _onDestroyed = onDestroyed;
        }

        private void Update()
        {
            if (Time.time < _destroyAt) return;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The callback runs on any destruction, including destruction by other code before the
            // timer ends, and its exceptions are swallowed.
            try { _onDestroyed?.Invoke(); }
            catch { }
            _onDestroyed = null;
        }

        private float _destroyAt;
        private Action _onDestroyed;
    }
}
