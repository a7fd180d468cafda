/*
 * Drives a level-scaled aura effect. SetLevel clamps the level to 1–4, maps it to n in 0..1, and
 * sets emission rates, light intensity and crack visibility. Update reuses that n each frame to
 * spin, pulse and tint the ring and cracks and to flicker the light. Null renderers, light or Fire
 * array are skipped.
 */
using BepInEx;
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_VfxRageAura : MonoBehaviour
    {
        internal ParticleSystem Embers, Haze, Smoke;
        internal ParticleSystem[] Fire;
        internal MeshRenderer Ring, Cracks;
        internal Light Light;
        internal Color Hot;
        private int _level = 1;

        internal void SetLevel(int level)
        {
            // Clamping keeps n in 0..1; level 3 gives n = 2/3, so embers emit 12 + 43·2/3 ≈ 40.7.
            _level = Mathf.Clamp(level, 1, 4);
            float n = (_level - 1) / 3f;
            LNE_RaceVfxKit.SetRate(Embers, Mathf.Lerp(12f, 55f, n));
            LNE_RaceVfxKit.SetRate(Haze, Mathf.Lerp(3f, 9f, n));
            // Smoke emits only at level 3 (6) and level 4 (12).
            LNE_RaceVfxKit.SetRate(Smoke, _level >= 3 ? (_level >= 4 ? 12f : 6f) : 0f);
            if (Fire != null)
            {
                float f = _level >= 4 ? 34f : _level == 3 ? 20f : _level == 2 ? 9f : 0f;
                foreach (ParticleSystem p in Fire) LNE_RaceVfxKit.SetRate(p, f);
            }
            // Update overwrites this every frame with a flickering value.
            if (Light != null) Light.intensity = Mathf.Lerp(0.9f, 2.4f, n);
            if (Cracks != null) Cracks.enabled = _level >= 3;
        }

        private void Update()
        {
            float n = (_level - 1) / 3f;
            if (Ring != null)
            {
                Ring.transform.localRotation = Quaternion.Euler(90f, Time.time * (20f + 40f * n), 0f);
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (3f + 4f * n));
                Ring.transform.localScale = Vector3.one * (1.7f + 0.35f * n + 0.12f * pulse);
                // Level 1 uses a fixed 0.3 strength; level 2 gives 0.45 + 0.6·1/3 = 0.65. Either
                // is scaled by 0.7–1.0 with the pulse.
                LNE_RaceVfxKit.Tint(Ring, Hot, (_level >= 2 ? 0.45f + 0.6f * n : 0.3f) * (0.7f + 0.3f * pulse));
            }
            if (Cracks != null && Cracks.enabled)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 5f);
                Cracks.transform.localRotation = Quaternion.Euler(90f, Time.time * -8f, 0f);
                LNE_RaceVfxKit.Tint(Cracks, Hot, (0.5f + 0.6f * n) * (0.6f + 0.4f * pulse));
            }
            // Flicker stays between 80% and 100% of the level's base intensity.
            if (Light != null) Light.intensity = Mathf.Lerp(0.9f, 2.4f, n) * (0.8f + 0.2f * Mathf.Sin(Time.time * 11f));
        }
    }
}
