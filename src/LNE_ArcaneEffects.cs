/*
 * Drives the arcane visual effects and projectile homing. The charge orb tints its renderers from
 * charge and instability and sets a roll rate for its ring. The projectile glow spins an orbit
 * that faces the camera and pulses a halo. The burst grows and fades scaled parts while falling
 * movers slow under drag, and its object is destroyed once both timelines end. The billboard faces
 * the main camera at a roll angle that other components keep adding to. The shield helper borrows
 * the game's staff shield effects once, silenced, and homing turns a projectile's velocity toward
 * the best visible enemy within a cone.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObleTo;

internal sealed class LNE_ArcaneChargeOrbFx : MonoBehaviour
{
    internal MeshRenderer Core;
    internal MeshRenderer Halo;
    internal MeshRenderer Ring;
    internal LNE_ArcaneBillboard RingSpin;
    internal ParticleSystem Sparks;
    private readonly List<MeshRenderer> _extras = new();
    /// <summary>
    /// Roll rate in degrees per second. It starts at the value Paint gives for zero charge and zero
    /// instability.
    /// </summary>
    private float _spin = 90f;

    internal void AddExtra(MeshRenderer renderer)
    {
        if (renderer != null)
            _extras.Add(renderer);
    }

    /// <summary>
    /// Alpha is forced to 1 before tinting. For example, charge 1 and unstable 0.5 give core 2.0,
    /// halo 0.55+0.55+0.2=1.3, ring 1.1 and a spin of 90+260+200=550 degrees per second.
    /// </summary>
    internal void Paint(Color color, float charge, float unstable)
    {
        color.a = 1f;
        LNE_HighElfArcaneVfx.Tint(Core, Color.Lerp(color, Color.white, 0.7f), 1.30f + charge * 0.70f);
        LNE_HighElfArcaneVfx.Tint(Halo, color, 0.55f + 0.55f * charge + unstable * 0.4f);
        LNE_HighElfArcaneVfx.Tint(Ring, color, 0.35f + 0.75f * charge);
        foreach (MeshRenderer part in _extras)
            LNE_HighElfArcaneVfx.Tint(part, color, 1.10f);
        if (Sparks != null)
        {
            ParticleSystem.MainModule main = Sparks.main;
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
        }
        _spin = 90f + 260f * charge + 400f * unstable;
    }

    private void Update()
    {
        // This only adds to Roll. The billboard's LateUpdate turns the total into a camera-facing
        // rotation, so the ring spins in screen space.
        if (RingSpin != null)
            RingSpin.Roll += _spin * Time.deltaTime;
    }
}

internal sealed class LNE_ArcaneProjectileGlow : MonoBehaviour
{
    private Transform _orbit;
    private Transform _halo;
    private Vector3 _haloScale;
    private bool _greater;
    private float _seed;

    /// <summary>
    /// The halo's scale at setup becomes the base for the pulse, or Vector3.one when there is no
    /// halo. The random seed of 0 to 10 seconds puts projectiles spawned together out of phase.
    /// </summary>
    internal void Setup(Transform orbit, Transform halo, bool greater)
    {
        _orbit = orbit;
        _halo = halo;
        _greater = greater;
        _haloScale = halo != null ? halo.localScale : Vector3.one;
        _seed = UnityEngine.Random.value * 10f;
    }

    private void LateUpdate()
    {
        float elapsed = Time.time + _seed;
        Camera camera = Camera.main;
        if (_orbit != null && camera != null)
            _orbit.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, elapsed * (_greater ? 260f : 320f));
        if (_halo != null)
            _halo.localScale = _haloScale * (1f + Mathf.Sin(elapsed * 18f) * 0.08f);
    }
}

internal sealed class LNE_ArcaneBurst : MonoBehaviour
{
    // Fragmentos y glóbulos que vuelan y caen
    private struct Mover
    {
        internal MeshRenderer R;
        internal Vector3 Velocity;
        internal float Intensity;
        internal float Spin;
    }

    private struct Part
    {
        internal MeshRenderer R;
        internal float From;
        internal float To;
        internal float Intensity;
    }

    private readonly List<Part> _parts = new();
    private readonly List<Mover> _movers = new();
    private Color _color;
    private float _start;
    private float _duration;

    /// <summary>
    /// The 0.05 floor keeps the divisions in Update away from zero. Call this before Add or
    /// AddMover, since both tint with _color immediately.
    /// </summary>
    internal void Setup(Color color, float duration)
    {
        _color = color;
        _start = Time.time;
        _duration = Mathf.Max(0.05f, duration);
    }

    internal void Add(MeshRenderer r, float from, float to, float intensity)
    {
        _parts.Add(new Part { R = r, From = from, To = to, Intensity = intensity });
        LNE_HighElfArcaneVfx.Tint(r, _color, intensity);
    }

    internal void AddMover(MeshRenderer r, Vector3 velocity, float intensity, float spin = 0f)
    {
        _movers.Add(new Mover { R = r, Velocity = velocity, Intensity = intensity, Spin = spin });
        LNE_HighElfArcaneVfx.Tint(r, _color, intensity);
    }

    private void Update()
    {
        float expand = Mathf.Clamp01((Time.time - _start) / _duration);
        // This is a quadratic ease-out. At expand 0.5 the scale has already covered 0.75 of the
        // way from From to To.
        float ease = 1f - (1f - expand) * (1f - expand);
        for (int i = 0; i < _parts.Count; i++)
        {
            Part part = _parts[i];
            if (part.R == null)
                continue;
            part.R.transform.localScale = Vector3.one * Mathf.Lerp(part.From, part.To, ease);
            // Part intensity drops linearly to zero at the end of the duration.
            LNE_HighElfArcaneVfx.Tint(part.R, _color, part.Intensity * (1f - expand));
        }
        float delta = Time.deltaTime;
        // Movers fade over 1.6 times the duration. A 0.5 second burst keeps its fragments visible
        // until 0.8 seconds.
        float fade = Mathf.Clamp01((Time.time - _start) / (_duration * 1.6f));
        for (int i = 0; i < _movers.Count; i++)
        {
            Mover m = _movers[i];
            if (m.R == null)
                continue;
            // Gravity here is 2.6 units per second squared. Drag removes delta×1.5 of the
            // velocity, capped at all of it, so one long frame can stop a mover but never reverse
            // it.
            m.Velocity += Vector3.down * 2.6f * delta;
            m.Velocity *= 1f - Mathf.Min(1f, delta * 1.5f);
            m.R.transform.position += m.Velocity * delta;
            if (m.Spin != 0f)
            {
                LNE_ArcaneBillboard spin = m.R.GetComponent<LNE_ArcaneBillboard>();
                if (spin != null)
                    spin.Roll += m.Spin * delta;
            }
            LNE_HighElfArcaneVfx.Tint(m.R, _color, m.Intensity * (1f - fade));
            // Mover is a struct, so the changed copy must be written back or the velocity would
            // reset every frame.
            _movers[i] = m;
        }
        // Because the fade span is the longer one, the object survives until the movers finish
        // fading. Renderers already destroyed elsewhere are skipped above.
        if (fade >= 1f && expand >= 1f)
            Destroy(gameObject);
    }
}

internal sealed class LNE_ArcaneBillboard : MonoBehaviour
{
    internal float Roll;

    private void LateUpdate()
    {
        Camera camera = Camera.main;
        if (camera == null)
            return;
        transform.rotation = camera.transform.rotation * UnityEngine.Quaternion.Euler(0f, 0f, Roll);
    }
}

internal static class LNE_ArcaneVanillaShieldFx
{
    private static bool _searched;
    private static EffectList _start;
    private static EffectList _hit;
    private static EffectList _break;
    private static GameObject _holder;

    private static void Find()
    {
        // _searched is set only once ObjectDB exists, so earlier calls retry. After one search,
        // successful or not, no further search happens.
        if (_searched || ObjectDB.instance == null)
            return;
        _searched = true;
        SE_Shield shield = null;
        foreach (StatusEffect status in ObjectDB.instance.m_StatusEffects)
        {
            // This takes the first shield whose name contains "staff" but not "LNE", which
            // excludes this code's own shields.
            if (status is SE_Shield candidate &&
                candidate != null &&
                (candidate.name ?? string.Empty).IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (candidate.name ?? string.Empty).IndexOf("LNE", StringComparison.OrdinalIgnoreCase) < 0)
            {
                shield = candidate;
                break;
            }
        }
        if (shield == null)
        {
            Debug.LogWarning("[LNE HighElf VFX] No se encontró el escudo del bastón: solo efectos propios.");
            return;
        }
        _holder = new GameObject("LNE_ArcaneVanillaShieldFx");
        // The holder is inactive so the clones parented under it stay dormant. DontDestroyOnLoad
        // keeps the holder and its clones across scene loads.
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _start = Clean(shield.m_startEffects);
        _hit = Clean(shield.m_hitEffects);
        _break = Clean(shield.m_breakEffects);
        Debug.Log("[LNE HighElf VFX] Efectos de " + shield.name + ": burbuja " + Count(_start) + ", golpe " + Count(_hit) + ", ruptura " + Count(_break) + ".");
    }

    private static int Count(EffectList list) => list?.m_effectPrefabs?.Length ?? 0;

    // Los prefabs del escudo se clonan bajo un contenedor inactivo (los clones sí se activan al crearlos),
    // se apagan los sonidos y solo se conservan los prefabs con algún Renderer; los demás se descartan.
    private static EffectList Clean(EffectList source)
    {
        if (source?.m_effectPrefabs == null)
            return null;
        List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
        foreach (EffectList.EffectData effect in source.m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
                continue;
            // Prefabs con ZNetView se replican en red; se descartan.
            if (effect.m_prefab.GetComponentInChildren<ZNetView>(true) != null)
                continue;
            // The copy keeps the source prefab's name, then its ZSFX and AudioSource components
            // are removed so spawned effects make no sound.
            GameObject copy = UnityEngine.Object.Instantiate(effect.m_prefab, _holder.transform);
            copy.name = effect.m_prefab.name;
            foreach (ZSFX zsfx in copy.GetComponentsInChildren<ZSFX>(true))
                UnityEngine.Object.DestroyImmediate(zsfx);
            foreach (AudioSource audio in copy.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(audio);
            if (copy.GetComponentsInChildren<Renderer>(true).Length == 0)
            {
                UnityEngine.Object.DestroyImmediate(copy);
                continue;
            }
            effects.Add(new EffectList.EffectData
            {
                m_prefab = copy,
                m_enabled = true,
                m_variant = effect.m_variant,
                m_attach = effect.m_attach,
                m_follow = effect.m_follow,
                m_inheritParentRotation = effect.m_inheritParentRotation,
                m_inheritParentScale = effect.m_inheritParentScale,
                m_multiplyParentVisualScale = effect.m_multiplyParentVisualScale,
                m_randomRotation = effect.m_randomRotation,
                m_scale = effect.m_scale,
                m_childTransform = effect.m_childTransform
            });
        }
        // An empty result becomes null, so Bubble, Hit and Break quietly spawn nothing.
        return effects.Count > 0 ? new EffectList { m_effectPrefabs = effects.ToArray() } : null;
    }

    /// <summary>
    /// This returns null both for a null list and when list.Create throws. The exception is logged
    /// rather than propagated.
    /// </summary>
    private static GameObject[] Create(EffectList list, Vector3 position, Quaternion rotation, Transform parent, float scale = 1f)
    {
        if (list == null)
            return null;
        try
        {
            return list.Create(position, rotation, parent, scale, -1, default(ZDOID));
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[LNE HighElf VFX] " + exception.Message);
            return null;
        }
    }

    internal static GameObject[] Bubble(Character character)
    {
        Find();
        if (_start == null || character == null)
            return null;
        // The bubble is parented to the character so it follows them. It is scaled to twice the
        // character's radius, with a minimum of 0.5.
        return Create(_start, character.GetCenterPoint(), character.transform.rotation, character.transform, Mathf.Max(0.5f, character.GetRadius() * 2f));
    }

    internal static void Hit(Vector3 point, Quaternion rotation, Transform parent)
    {
        Find();
        Create(_hit, point, rotation, parent);
    }

    internal static void Break(Vector3 point, Quaternion rotation)
    {
        Find();
        // With no parent, the break effect stays at the point where it was spawned.
        Create(_break, point, rotation, null);
    }
}

internal static class LNE_ArcaneHoming
{
    private static int _mask;

    private static int BlockMask
    {
        get
        {
            // The mask is computed on first use and cached. A value of 0 is treated as not yet
            // computed.
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            return _mask;
        }
    }

    // Devuelve la nueva dirección (misma rapidez) y actualiza el objetivo.
    // El blanco es el más cercano al eje de la bola dentro del cono y sin obstáculos de por medio.
    internal static Vector3 Steer(
        Player owner,
        Vector3 position,
        Vector3 velocity,
        float turn,
        float cone,
        float range,
        HashSet<Character> alreadyHit,
        ref Character target,
        ref float nextSearch,
        float dt)
    {
        // With turning disabled, no range, no elapsed time or a near-zero speed, the velocity
        // comes back unchanged.
        if (turn <= 0f || range <= 0f || dt <= 0f)
            return velocity;
        float speed = velocity.magnitude;
        if (speed < 0.01f)
            return velocity;
        Vector3 dir = velocity / speed;
        // The squared check drops a target past 1.2 times the range. This lets a locked target
        // drift a little beyond search range before it is released.
        if (target != null && (target.IsDead() || alreadyHit.Contains(target) || (target.GetCenterPoint() - position).sqrMagnitude > range * range * 1.44f))
            target = null;
        // Searches are throttled to one every 0.12 seconds. A successful search replaces the
        // current target, while a failed one keeps it.
        if (Time.time >= nextSearch)
        {
            nextSearch = Time.time + 0.12f;
            Character found = Find(owner, position, dir, cone, range, alreadyHit);
            if (found != null)
                target = found;
        }
        if (target == null)
            return velocity;
        Vector3 toTarget = target.GetCenterPoint() - position;
        if (toTarget.sqrMagnitude < 0.0001f)
            return velocity;
        // The lock breaks once the target leaves a cone 1.6 times wider than the search cone, for
        // example 48° for a 30° cone.
        if (Vector3.Angle(dir, toTarget) > cone * 1.6f)
        {
            target = null;
            return velocity;
        }
        // The direction turns at most turn×dt degrees, for example 3.6° for turn 180 at dt 0.02. A
        // magnitude delta of 0 keeps it a unit vector before speed is restored.
        return Vector3.RotateTowards(dir, toTarget.normalized, turn * Mathf.Deg2Rad * dt, 0f) * speed;
    }

    private static Character Find(Player owner, Vector3 position, Vector3 dir, float cone, float range, HashSet<Character> alreadyHit)
    {
        Character best = null;
        float bestScore = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            // Players, including the owner, dead characters and anyone already hit are never
            // candidates.
            if (character == null || character == owner || character is Player || character.IsDead() || alreadyHit.Contains(character))
                continue;
            if (owner != null && !LNE_HighElfArcaneMasterySystem.CanProjectileDamage(owner, character))
                continue;
            Vector3 point = character.GetCenterPoint();
            Vector3 offset = point - position;
            float distance = offset.magnitude;
            if (distance > range || distance < 0.05f)
                continue;
            float angle = Vector3.Angle(dir, offset);
            if (angle > cone)
                continue;
            // Any hit on the blocking layers between the projectile and the target's center
            // rejects the target for lack of line of sight.
            if (Physics.Linecast(position, point, BlockMask, QueryTriggerInteraction.Ignore))
                continue;
            // Off-axis targets count as farther away. A target 10 m away at 0° scores 10, while
            // one 6 m away at 45° scores 12, so the 10 m target wins.
            float score = distance * (1f + angle / 45f);
            if (score < bestScore)
            {
                bestScore = score;
                best = character;
            }
        }
        return best;
    }
}
