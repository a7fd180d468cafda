/*
 * Builds and animates a character aura in Unity, plus small self-contained effect components:
 * pulsing elements, a flickering light, a burst, a camera-facing billboard, a beam and a delayed
 * release. LNE_GlyphAura is wired up by assigning its fields and Glyphs, adding optional eyes and
 * hand trails, then calling SetLevel, which turns a level of 1 to 4 into a 0..1 factor `_k` and
 * enables the matching parts. Each LateUpdate then scales everything to the measured chest height
 * and drives the spin, pulse, orbit and tint from `_k`. Most components share one fade pattern: a
 * start time gives a short fade-in, a `_fadeStart` of -1 means "not ending", and once the fade-out
 * reaches zero the renderer or light and the component itself are disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// Level-driven aura. Visibility is decided in SetLevel, and per-frame motion in LateUpdate,
    /// which reads only the state SetLevel and MeasureBody leave behind.
    /// </summary>
    internal sealed class LNE_GlyphAura : MonoBehaviour
    {
        internal Transform Character;
        internal Transform Chest;
        internal Transform Head;
        internal Transform Orbit;
        internal MeshRenderer Ground;
        internal MeshRenderer Inner;
        internal MeshRenderer Crown;
        internal MeshRenderer Cracks;
        internal MeshRenderer ChestGlow;
        internal ParticleSystem Streaks;
        internal ParticleSystem Motes;
        internal ParticleSystem Wisps;
        internal ParticleSystem Haze;
        internal Transform Body;
        internal Light Light;
        /// <summary>
        /// For each particle system, x is the emission rate used at level 1 and y the rate at level
        /// 4. SetLevel lerps between them by `_k`.
        /// </summary>
        internal Vector2 StreakRate;
        internal Vector2 MoteRate;
        internal Vector2 WispRate;
        internal Vector2 HazeRate;
        /// <summary>
        /// When set, ChestGlow gets the double-pulse heartbeat in LateUpdate; otherwise it keeps a
        /// steady glow.
        /// </summary>
        internal bool Heartbeat;
        internal bool InnerAccent;
        internal Color Main = Color.red;
        internal Color Accent = Color.yellow;
        /// <summary>
        /// Glyph colour runs from GlyphLow to GlyphHigh by `_k` squared. GlyphHigh is also the
        /// crown's tint.
        /// </summary>
        internal Color GlyphLow = Color.red;
        internal Color GlyphHigh = Color.yellow;
        /// <summary>
        /// Order matters: only the first `_shown` entries are enabled and placed on the orbit,
        /// evenly spaced by index.
        /// </summary>
        internal readonly List<MeshRenderer> Glyphs = new List<MeshRenderer>();
        internal float GlyphSize = 0.3f;
        /// <summary>
        /// This and the next three pairs hold the level-1 value in x and the level-4 value in y.
        /// </summary>
        internal Vector2 GroundSize = new Vector2(1.9f, 2.5f);
        internal Vector2 SpinSpeed = new Vector2(20f, 60f);
        internal Vector2 OrbitSpeed = new Vector2(60f, 160f);
        internal Vector2 LightPower = new Vector2(0.8f, 2.2f);
        /// <summary>
        /// Indexed by level minus 1, so it needs at least four entries. Each count is clamped to
        /// Glyphs.Count.
        /// </summary>
        internal int[] GlyphCounts = { 3, 4, 6, 8 };
        /// <summary>
        /// Lowest level at which the Inner ring is shown.
        /// </summary>
        internal int InnerFrom = 3;

        /// <summary>
        /// Parallel to `_trailLevels`: the trail at index i emits only from the level stored at the
        /// same index.
        /// </summary>
        private readonly List<TrailRenderer> _trails = new List<TrailRenderer>();
        private readonly List<int> _trailLevels = new List<int>();
        private Transform _eyeL;
        private Transform _eyeR;
        private int _shown;
        /// <summary>
        /// Level factor: 0 at level 1, 1/3 at level 2, 2/3 at level 3, 1 at level 4.
        /// </summary>
        private float _k;
        private float _spin;
        private float _orbit;
        private float _start;
        private int _level = 1;
        /// <summary>
        /// -1 means the aura is live. End stores the time the fade-out began.
        /// </summary>
        private float _fadeStart = -1f;
        private float _fadeLength = 0.5f;
        /// <summary>
        /// Smoothed chest height in the aura's local space. A height of 1.3 corresponds to `_scale`
        /// 1.
        /// </summary>
        private float _chestY = 1.3f;
        private float _scale = 1f;
        private Color _glyphColor = Color.red;

        private void Awake()
        {
            // Reference time for the 0.35 second fade-in in LateUpdate.
            _start = Time.time;
            // Random starting angle for the ring spin.
            _spin = UnityEngine.Random.Range(0f, 360f);
        }

        /// <summary>
        /// Example: level 3 gives `_k` = 2/3 and shows GlyphCounts[2] = 6 glyphs if the list has
        /// that many. The glyph colour lerp factor is 4/9, about 0.44. Out-of-range levels are
        /// clamped, so 0 acts as 1 and 9 acts as 4.
        /// </summary>
        internal void SetLevel(int level)
        {
            _level = Mathf.Clamp(level, 1, 4);
            _k = (_level - 1) / 3f;
            // After End, visible is false, so a later SetLevel keeps every part hidden and leaves
            // particle rates alone.
            var visible = _fadeStart < 0f;
            _shown = Mathf.Clamp(GlyphCounts[_level - 1], 0, Glyphs.Count);
            for (var i = 0; i < Glyphs.Count; i++)
                if (Glyphs[i] != null)
                    Glyphs[i].enabled = visible && i < _shown;
            // Squaring holds low levels near GlyphLow: level 2 gives a factor of only 1/9, about
            // 0.11.
            _glyphColor = Color.Lerp(GlyphLow, GlyphHigh, _k * _k);
            if (Inner != null) Inner.enabled = visible && _level >= InnerFrom;
            // Head is required because LateUpdate positions the crown above it.
            if (Crown != null) Crown.enabled = visible && _level >= 4 && Head != null;
            if (Cracks != null) Cracks.enabled = visible && _level >= 3;
            // Rates are only pushed while live; End has already stopped emission.
            if (visible)
            {
                LNE_RaceVfxKit.SetRate(Streaks, Mathf.Lerp(StreakRate.x, StreakRate.y, _k));
                LNE_RaceVfxKit.SetRate(Motes, Mathf.Lerp(MoteRate.x, MoteRate.y, _k));
                LNE_RaceVfxKit.SetRate(Wisps, Mathf.Lerp(WispRate.x, WispRate.y, _k));
                LNE_RaceVfxKit.SetRate(Haze, Mathf.Lerp(HazeRate.x, HazeRate.y, _k));
            }
            // Trails start with emission off (see AddHandTrail), so they only start once SetLevel
            // runs after they are added.
            for (var i = 0; i < _trails.Count; i++)
                if (_trails[i] != null) _trails[i].emitting = visible && _level >= _trailLevels[i];
        }

        /// <summary>
        /// Does nothing without Head and Character, because LateUpdate positions the eyes from both
        /// every frame.
        /// </summary>
        internal void AddEyes(Color core, Color trail)
        {
            if (Head == null || Character == null) return;
            _eyeL = Eye("EyeL", core, trail);
            _eyeR = Eye("EyeR", core, trail);
        }

        /// <summary>
        /// The eye is parented to the aura, not the head. LateUpdate places it in world space each
        /// frame. It carries a core "Glow" emitter and a smaller, longer-lived "Trail" emitter.
        /// </summary>
        private Transform Eye(string name, Color core, Color trail)
        {
            var eye = new GameObject(name);
            eye.transform.SetParent(transform, false);
            LNE_RaceVfxKit.Emitter(eye.transform, "Glow", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(core.r, core.g, core.b, 0.95f), B = new Color(trail.r, trail.g, trail.b, 0.85f),
                LifeMin = 0.12f, LifeMax = 0.18f, SizeMin = 0.07f, SizeMax = 0.09f,
                Rate = 30f, Radius = 0.002f, Max = 8, World = false, FadeIn = 0.3f
            });
            LNE_RaceVfxKit.Emitter(eye.transform, "Trail", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(trail.r, trail.g, trail.b, 0.6f), B = new Color(trail.r, trail.g * 0.5f, trail.b, 0.4f),
                LifeMin = 0.2f, LifeMax = 0.35f, SizeMin = 0.035f, SizeMax = 0.05f,
                Rate = 25f, Radius = 0.002f, Max = 12, Grow = 0.3f, FadeIn = 0.05f
            });
            return eye.transform;
        }

        /// <summary>
        /// The holder is a child of the aura and follows the hand through LNE_VfxFollow. fromLevel
        /// is clamped to 1..4 and stored alongside the trail for SetLevel.
        /// </summary>
        internal void AddHandTrail(Transform hand, Color head, Color tail, float width, int fromLevel)
        {
            if (hand == null) return;
            var holder = new GameObject("HandTrail");
            holder.transform.SetParent(transform, false);
            // Starts the holder at the hand rather than at the aura's origin.
            holder.transform.position = hand.position;
            holder.AddComponent<LNE_VfxFollow>().Target = hand;
            var trail = LNE_GlyphVfx.AddTrail(holder, 0.16f, width, head, tail, 0.85f);
            // Kept off until SetLevel decides the level is high enough.
            trail.emitting = false;
            _trails.Add(trail);
            _trailLevels.Add(Mathf.Clamp(fromLevel, 1, 4));
        }

        /// <summary>
        /// Runs only once; later calls return early. Emission stops on every child particle system,
        /// inactive ones included, while existing particles play out. The mesh fade happens in
        /// LateUpdate.
        /// </summary>
        internal void End(float seconds = 0.5f)
        {
            if (_fadeStart >= 0f) return;
            _fadeStart = Time.time;
            _fadeLength = Mathf.Max(0.1f, seconds);
            foreach (var sys in GetComponentsInChildren<ParticleSystem>(true))
                sys.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            foreach (var trail in _trails)
                if (trail != null) trail.emitting = false;
            // The object outlives the fade so particles can finish. End(0.5) destroys it after 1.6
            // s, and End(3) after 3 s.
            Destroy(gameObject, Mathf.Max(_fadeLength, 1.6f));
        }

        /// <summary>
        /// Reads the chest height in aura space, clamped to 0.6..3.5, or 1.3 without a Chest. It
        /// eases `_chestY` toward that height at about 5 per second. Scale follows: a chest at 2.6
        /// gives `_scale` 2, clamped to 0.7..2.4.
        /// </summary>
        private void MeasureBody()
        {
            var chestY = Chest != null ? Mathf.Clamp(transform.InverseTransformPoint(Chest.position).y, 0.6f, 3.5f) : 1.3f;
            // At 60 fps this closes about 8% of the gap each frame, which smooths out jitter from
            // the bones.
            _chestY = Mathf.Lerp(_chestY, chestY, Mathf.Clamp01(Time.deltaTime * 5f));
            _scale = Mathf.Clamp(_chestY / 1.3f, 0.7f, 2.4f);
        }

        /// <summary>
        /// Runs in LateUpdate so bone positions from this frame's animation are already applied.
        /// </summary>
        private void LateUpdate()
        {
            var t = Time.time;
            var dt = Time.deltaTime;
            // Fade-in: 0 at spawn, 1 after 0.35 s.
            var fade = Mathf.Clamp01((t - _start) / 0.35f);
            if (_fadeStart >= 0f)
            {
                // Example: with `_fadeLength` 0.5, the fade is 0.5 a quarter second after End and
                // 0 at half a second.
                fade *= 1f - Mathf.Clamp01((t - _fadeStart) / _fadeLength);
                if (fade <= 0f)
                {
                    // Hides all child meshes and stops updating. The delayed Destroy from End
                    // removes the object later.
                    foreach (var mesh in GetComponentsInChildren<MeshRenderer>(true)) mesh.enabled = false;
                    if (Light != null) Light.enabled = false;
                    enabled = false;
                    return;
                }
            }
            MeasureBody();
            var k = _k;

            if (Body != null)
            {
                // The body element sits at 85% of chest height and scales with the character.
                Body.localPosition = new Vector3(0f, _chestY * 0.85f, 0f);
                Body.localScale = Vector3.one * _scale;
            }

            _spin += Mathf.Lerp(SpinSpeed.x, SpinSpeed.y, k) * dt;
            // pulse runs from 0 to 1. Its angular speed rises from 2.5 rad/s at level 1 to 5.5 at
            // level 4.
            var pulse = 0.5f + 0.5f * Mathf.Sin(t * (2.5f + 3f * k));
            // At level 1 with `_scale` 1, the ring size swings between 1.9 and 1.98.
            var ringSize = (Mathf.Lerp(GroundSize.x, GroundSize.y, k) + 0.08f * pulse) * _scale;
            if (Ground != null)
            {
                // Tilted 90 degrees and turned by `_spin` around the vertical axis.
                Ground.transform.localRotation = Quaternion.Euler(90f, _spin, 0f);
                Ground.transform.localScale = Vector3.one * ringSize;
                LNE_RaceVfxKit.Tint(Ground, Main, (0.55f + 0.55f * k) * (0.75f + 0.25f * pulse) * fade);
            }

            if (Inner != null && Inner.enabled)
            {
                // The inner ring counter-rotates 1.6 times faster at 62% of the ground ring's
                // size.
                Inner.transform.localRotation = Quaternion.Euler(90f, -_spin * 1.6f, 0f);
                Inner.transform.localScale = Vector3.one * ringSize * 0.62f;
                LNE_RaceVfxKit.Tint(Inner, InnerAccent ? Accent : Main, (0.45f + 0.4f * k) * (0.8f + 0.2f * pulse) * fade);
            }

            if (Cracks != null && Cracks.enabled)
            {
                Cracks.transform.localRotation = Quaternion.Euler(90f, -_spin * 0.3f, 0f);
                // The cracks ignore the pulse size: a fixed 2.6 times `_scale` with a slow
                // counter-spin.
                Cracks.transform.localScale = Vector3.one * 2.6f * _scale;
                LNE_RaceVfxKit.Tint(Cracks, Main, (0.5f + 0.5f * k) * (0.6f + 0.4f * pulse) * fade);
            }

            _orbit += Mathf.Lerp(OrbitSpeed.x, OrbitSpeed.y, k) * dt;
            // Skipped until SetLevel has set `_shown` above zero.
            if (Orbit != null && _shown > 0)
            {
                // The orbit is centred at 78% of chest height and turns as a whole by `_orbit`.
                Orbit.localPosition = new Vector3(0f, _chestY * 0.78f, 0f);
                Orbit.localRotation = Quaternion.Euler(0f, _orbit, 0f);
                var radius = (0.78f + 0.14f * k) * _scale;
                var size = (GlyphSize + 0.05f * k) * _scale;
                for (var i = 0; i < _shown; i++)
                {
                    var glyph = Glyphs[i];
                    if (glyph == null) continue;
                    // Even spacing: 4 glyphs sit at 0, 90, 180 and 270 degrees.
                    var angle = Mathf.PI * 2f * i / _shown;
                    // Each glyph bobs up and down by ±0.09 times `_scale`. The phase is offset by
                    // index so glyphs don't move in step.
                    glyph.transform.localPosition = new Vector3(
                        Mathf.Cos(angle) * radius,
                        Mathf.Sin(t * 1.7f + i * 1.3f) * 0.09f * _scale,
                        Mathf.Sin(angle) * radius);
                    glyph.transform.localScale = Vector3.one * size;
                    // twinkle stays between 0.7 and 1.0.
                    var twinkle = 0.85f + 0.15f * Mathf.Sin(t * 9f + i * 2.1f);
                    LNE_RaceVfxKit.Tint(glyph, _glyphColor, (0.85f + 0.45f * k) * twinkle * fade);
                    var bb = glyph.GetComponent<LNE_VfxBillboard>();
                    // Only glyphs with an LNE_VfxBillboard get this ±12 roll wobble.
                    if (bb != null) bb.Roll = Mathf.Sin(t * 2f + i) * 12f;
                }
            }

            if (Crown != null && Crown.enabled && Head != null && Character != null)
            {
                // Placed in world space, 0.34 scaled units along the character's up vector from
                // the head. Its rotation follows the character.
                Crown.transform.position = Head.position + Character.up * 0.34f * _scale;
                Crown.transform.rotation = Character.rotation * Quaternion.Euler(90f, -_spin * 2f, 0f);
                Crown.transform.localScale = Vector3.one * (0.62f + 0.05f * pulse) * _scale;
                LNE_RaceVfxKit.Tint(Crown, GlyphHigh, (1.1f + 0.3f * pulse) * fade);
            }

            if (ChestGlow != null)
            {
                if (Chest != null && Character != null)
                {
                    ChestGlow.enabled = true;
                    // Pushed 0.14 scaled units in front of the chest along the character's forward
                    // vector.
                    ChestGlow.transform.position = Chest.position + Character.forward * 0.14f * _scale;
                    // The heartbeat: a double pulse per cycle.
                    var beat = 0f;
                    if (Heartbeat)
                    {
                        // Cycles per second go from 1.1 at level 1 to 2.0 at level 4. The beat has
                        // a peak of 1 at cycle 0 and a peak of 0.6 at 0.2. Each peak falls to
                        // about 0.08 at 0.1 from its centre, so the beat rises sharply as the
                        // cycle wraps.
                        var cycle = Mathf.Repeat(t * (1.1f + 0.9f * k), 1f);
                        beat = Mathf.Exp(-(cycle * cycle) / 0.004f) + 0.6f * Mathf.Exp(-((cycle - 0.2f) * (cycle - 0.2f)) / 0.004f);
                    }
                    ChestGlow.transform.localScale = Vector3.one * (0.75f + 0.3f * beat) * _scale;
                    LNE_RaceVfxKit.Tint(ChestGlow, Main, (0.25f + 0.3f * k + 0.7f * beat) * fade);
                }
                else ChestGlow.enabled = false;
            }

            if (_eyeL != null && _eyeR != null && Head != null && Character != null)
            {
                // Eye scale is clamped more tightly than `_scale`, to 0.8..1.6.
                var eyeScale = Mathf.Clamp(_scale, 0.8f, 1.6f);
                // Midpoint between the eyes: slightly above and in front of the head, along the
                // character's own axes.
                var mid = Head.position + Character.up * 0.085f * eyeScale + Character.forward * 0.12f * eyeScale;
                _eyeL.position = mid - Character.right * 0.036f * eyeScale;
                _eyeR.position = mid + Character.right * 0.036f * eyeScale;
            }

            if (Light != null)
            {
                // Intensity is lerped by level and flickers between 85% and 100%. The fade
                // multiplies it as well.
                Light.intensity = Mathf.Lerp(LightPower.x, LightPower.y, k) * (0.85f + 0.15f * Mathf.Sin(t * 11f)) * fade;
                // Range grows from 4 at level 1 to 5.5 at level 4, times `_scale`.
                Light.range = (4f + 1.5f * k) * _scale;
            }
        }
    }

    // Pulses and optionally spins a single aura element, fading it out after its life.
    internal sealed class LNE_GlyphPulse : MonoBehaviour
    {
        internal Renderer Target;
        private Color _color;
        private float _intensity;
        private float _spin;
        private float _speed;
        private float _depth;
        private float _life;
        private float _start;
        private float _angle;
        private float _seed;
        private LNE_VfxBillboard _billboard;
        private float _fadeStart = -1f;
        private float _fadeLength = 0.5f;

        /// <summary>
        /// A life of 0 or less means the element lives until FadeOut is called. The immediate Tick
        /// runs with a fade of 0, so the element starts at zero intensity.
        /// </summary>
        internal void Setup(Renderer target, Color color, float intensity, float spin, float speed, float depth, float life)
        {
            Target = target;
            _color = color;
            _intensity = intensity;
            _spin = spin;
            _speed = speed;
            _depth = depth;
            _life = life;
            _start = Time.time;
            // Random phase so separate pulses flicker out of step.
            _seed = UnityEngine.Random.value * 6.28f;
            _angle = UnityEngine.Random.Range(0f, 360f);
            _billboard = target != null ? target.GetComponent<LNE_VfxBillboard>() : null;
            Tick();
        }

        /// <summary>
        /// Only the first call counts. The length is at least 0.05 s.
        /// </summary>
        internal void FadeOut(float seconds)
        {
            if (_fadeStart >= 0f) return;
            _fadeStart = Time.time;
            _fadeLength = Mathf.Max(0.05f, seconds);
        }

        private void LateUpdate() { Tick(); }

        private void Tick()
        {
            if (Target == null) { enabled = false; return; }
            var t = Time.time;
            // When the life runs out, the element starts its own 0.8 second fade-out.
            if (_life > 0f && _fadeStart < 0f && t - _start >= _life) FadeOut(0.8f);
            // Fade-in over 0.25 s.
            var fade = Mathf.Clamp01((t - _start) / 0.25f);
            if (_fadeStart >= 0f)
            {
                fade *= 1f - Mathf.Clamp01((t - _fadeStart) / _fadeLength);
                if (fade <= 0f)
                {
                    Target.enabled = false;
                    enabled = false;
                    return;
                }
            }
            // A billboarded target spins through its Roll; otherwise it is turned about its local
            // axis while tilted 90 degrees.
            if (_spin != 0f)
            {
                _angle += _spin * Time.deltaTime;
                if (_billboard != null) _billboard.Roll = _angle;
                else Target.transform.localRotation = Quaternion.Euler(90f, _angle, 0f);
            }
            // speed is in cycles per second (hence 2π). Example: a depth of 0.2 makes the
            // intensity swing between 0.8 and 1.2 times the base.
            var flicker = 1f + _depth * Mathf.Sin(t * _speed * Mathf.PI * 2f + _seed);
            LNE_RaceVfxKit.Tint(Target, _color, _intensity * fade * flicker);
        }
    }

    /// <summary>
    /// Flickers a light between Base × (1 − Flicker) and Base using Perlin noise, with an optional
    /// fade-out. It has no fade-in. When faded, the light is disabled but the object is left in
    /// place.
    /// </summary>
    internal sealed class LNE_GlyphLight : MonoBehaviour
    {
        internal Light Light;
        internal float Base = 1f;
        internal float Flicker = 0.15f;
        private float _seed;
        private float _fadeStart = -1f;
        private float _fadeLength = 0.5f;

        /// <summary>
        /// The random seed picks a separate noise row for each light.
        /// </summary>
        private void Awake() { _seed = UnityEngine.Random.value * 10f; }

        internal void FadeOut(float seconds)
        {
            if (_fadeStart >= 0f) return;
            _fadeStart = Time.time;
            _fadeLength = Mathf.Max(0.05f, seconds);
        }

        private void Update()
        {
            if (Light == null) return;
            var fade = 1f;
            if (_fadeStart >= 0f)
            {
                fade = 1f - Mathf.Clamp01((Time.time - _fadeStart) / _fadeLength);
                if (fade <= 0f)
                {
                    Light.enabled = false;
                    enabled = false;
                    return;
                }
            }
            Light.intensity = Base * fade * (1f - Flicker + Flicker * Mathf.PerlinNoise(Time.time * 8f, _seed));
        }
    }

    // Grows and fades burst parts, and flings movers that fall, slow and fade.
    internal sealed class LNE_GlyphBurst : MonoBehaviour
    {
        /// <summary>
        /// Parts scale and fade in place; movers travel in world space. Every mover shares the
        /// single life set in Setup.
        /// </summary>
        private readonly List<Part> _parts = new List<Part>();
        private readonly List<Mover> _movers = new List<Mover>();
        private float _start;
        private float _duration = 0.5f;
        private float _moverLife = 0.8f;
        private float _minLife;

        /// <summary>
        /// Call this before Add, because Add falls back on `_duration` for parts with no length.
        /// minLife keeps the object alive for at least that long, even when nothing is left to
        /// animate.
        /// </summary>
        internal void Setup(float duration, float moverLife, float minLife)
        {
            _start = Time.time;
            _duration = Mathf.Max(0.05f, duration);
            _moverLife = Mathf.Max(0.05f, moverLife);
            _minLife = minLife;
        }

        /// <summary>
        /// A length of 0 or less uses the burst duration. A delayed part starts at zero intensity
        /// and at its from scale until its delay passes.
        /// </summary>
        internal void Add(Renderer r, Color c, float from, float to, float intensity, float delay = 0f, float length = -1f)
        {
            if (r == null) return;
            _parts.Add(new Part { R = r, C = c, From = from, To = to, Intensity = intensity, Delay = Mathf.Max(0f, delay), Length = length > 0f ? length : _duration });
            r.transform.localScale = Vector3.one * from;
            LNE_RaceVfxKit.Tint(r, c, delay > 0f ? 0f : intensity);
        }

        /// <summary>
        /// gravity pulls the velocity down each frame and drag damps it. Roll spin only applies if
        /// the renderer has an LNE_VfxBillboard.
        /// </summary>
        internal void AddMover(Renderer r, Color c, Vector3 velocity, float intensity, float spin = 0f, float gravity = 2.4f, float drag = 1.4f)
        {
            if (r == null) return;
            _movers.Add(new Mover { R = r, C = c, Velocity = velocity, Intensity = intensity, Spin = spin, Gravity = gravity, Drag = drag, Billboard = r.GetComponent<LNE_VfxBillboard>() });
            LNE_RaceVfxKit.Tint(r, c, intensity);
        }

        private struct Mover
        {
            internal Renderer R;
            internal Color C;
            internal Vector3 Velocity;
            internal float Intensity;
            internal float Spin;
            internal float Gravity;
            internal float Drag;
            internal LNE_VfxBillboard Billboard;
        }

        private struct Part
        {
            internal Renderer R;
            internal Color C;
            internal float From;
            internal float To;
            internal float Intensity;
            internal float Delay;
            internal float Length;
        }

        private void Update()
        {
            var elapsed = Time.time - _start;
            var dt = Time.deltaTime;
            // The object survives while minLife hasn't passed or any part or mover is still
            // pending or running.
            var alive = elapsed < _minLife;
            foreach (var part in _parts)
            {
                if (part.R == null) continue;
                var k = (elapsed - part.Delay) / part.Length;
                // A part still waiting on its delay keeps the burst alive.
                if (k < 0f) { alive = true; continue; }
                // A finished part is hidden once. Null renderers are skipped and don't keep the
                // burst alive.
                if (k >= 1f) { if (part.R.enabled) part.R.enabled = false; continue; }
                alive = true;
                // Ease-out: k = 0.5 has already covered 75% of the scale change.
                var eased = 1f - (1f - k) * (1f - k);
                part.R.transform.localScale = Vector3.one * Mathf.Lerp(part.From, part.To, eased);
                LNE_RaceVfxKit.Tint(part.R, part.C, part.Intensity * (1f - k));
            }
            var moverK = elapsed / _moverLife;
            for (var i = 0; i < _movers.Count; i++)
            {
                var m = _movers[i];
                if (m.R == null) continue;
                // Once the shared mover life ends, every mover is hidden together.
                if (moverK >= 1f) { if (m.R.enabled) m.R.enabled = false; continue; }
                alive = true;
                m.Velocity += Vector3.down * m.Gravity * dt;
                // Frame-based damping: a drag of 1.4 at 60 fps keeps about 97.7% of the velocity
                // per frame.
                m.Velocity *= 1f - Mathf.Min(1f, dt * m.Drag);
                m.R.transform.position += m.Velocity * dt;
                if (m.Spin != 0f && m.Billboard != null) m.Billboard.Roll += m.Spin * dt;
                // Intensity falls off quadratically: half way through the life it is still 0.75.
                LNE_RaceVfxKit.Tint(m.R, m.C, m.Intensity * (1f - moverK * moverK));
                // Mover is a struct, so the updated copy must be written back or its velocity
                // would reset every frame.
                _movers[i] = m;
            }
            // Destroyed once nothing has set alive this frame.
            if (!alive) Destroy(gameObject);
        }
    }

    // Keeps an aura element camera-aligned about a fixed vertical axis.
    internal sealed class LNE_GlyphAxisBillboard : MonoBehaviour
    {
        /// <summary>
        /// Turns the object about the world Y axis only, toward the main camera's flattened
        /// direction. It skips frames where the camera is nearly straight above or below, since
        /// that direction has almost no length.
        /// </summary>
        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var to = cam.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
        }
    }

    // Widens a beam in, holds it, then narrows and fades it out. A negative hold holds
    // until End is called.
    internal sealed class LNE_GlyphBeam : MonoBehaviour
    {
        internal Renderer Target;
        private Color _color;
        private float _width;
        private float _height;
        private float _intensity;
        private float _rise;
        private float _hold;
        private float _fall;
        private float _start;
        private float _endStart;
        private bool _ending;

        /// <summary>
        /// rise is clamped to at least 0.02 s and fall to at least 0.05 s. The immediate Tick
        /// starts the beam at 20% width with no glow.
        /// </summary>
        internal void Setup(Renderer target, Color color, float width, float height, float intensity, float rise, float hold, float fall)
        {
            Target = target;
            _color = color;
            _width = width;
            _height = height;
            _intensity = intensity;
            _rise = Mathf.Max(0.02f, rise);
            _hold = hold;
            _fall = Mathf.Max(0.05f, fall);
            _start = Time.time;
            Tick();
        }

        /// <summary>
        /// Ignored once ending has begun, including after an automatic end.
        /// </summary>
        internal void End(float fall)
        {
            if (_ending) return;
            _ending = true;
            _endStart = Time.time;
            _fall = Mathf.Max(0.05f, fall);
        }

        private void LateUpdate() { Tick(); }

        private void Tick()
        {
            if (Target == null) { enabled = false; return; }
            var t = Time.time;
            var age = t - _start;
            // A non-negative hold ends on schedule. `_endStart` is set to the scheduled moment
            // rather than now, so a late frame doesn't stretch the fall.
            if (!_ending && _hold >= 0f && age >= _rise + _hold)
            {
                _ending = true;
                _endStart = _start + _rise + _hold;
            }
            float width;
            float glow;
            if (_ending)
            {
                // The fall narrows the beam from full width to 30% while the glow drops to 0. It
                // starts at full width and glow even when End comes during the rise.
                var k = Mathf.Clamp01((t - _endStart) / _fall);
                if (k >= 1f) { Target.enabled = false; enabled = false; return; }
                width = 1f - 0.7f * k;
                glow = 1f - k;
            }
            else if (age < _rise)
            {
                var k = age / _rise;
                // The rise widens the beam from 20% to full width as the glow goes from 0 to 1.
                width = Mathf.Lerp(0.2f, 1f, k);
                glow = k;
            }
            else
            {
                width = 1f;
                // While holding, the glow wobbles by ±8%.
                glow = 1f + 0.08f * Mathf.Sin(t * 6f);
            }
            // Only X follows width; Y is the fixed height.
            Target.transform.localScale = new Vector3(_width * width, _height, 1f);
            LNE_RaceVfxKit.Tint(Target, _color, _intensity * glow);
        }
    }

    // Soft-releases its game object once a delay has passed.
    internal sealed class LNE_GlyphReleaseAfter : MonoBehaviour
    {
        internal float Seconds = 1f;
        internal float Fade = 1f;
        private float _start;
        private bool _done;

        /// <summary>
        /// The delay is counted from Start, so Seconds and Fade can still be set after
        /// AddComponent.
        /// </summary>
        private void Start() { _start = Time.time; }

        private void Update()
        {
            // `_done` makes the release happen exactly once.
            if (_done || Time.time - _start < Seconds) return;
            _done = true;
            LNE_GlyphVfx.SoftRelease(gameObject, Fade);
        }
    }
}
