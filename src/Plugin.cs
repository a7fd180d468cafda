/*
 * MonoBehaviours that run an arcane spell feature at runtime: a moving projectile, its remote
 * look-alike, a rune barrier and short-lived burst and shatter effects, plus two per-player
 * network relays. The authoritative projectile sweeps a sphere along each frame's step and hands
 * character and world hits to LNE_HighElfArcaneMasterySystem. The relays register string RPCs on
 * the player's ZNetView, broadcast payloads that the same system serializes, and on other clients
 * decode them into remote projectiles, barriers or charge updates. Each component keeps its own
 * state; the only shared link is the static system class they all call into.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using GUIFramework;
using Splatform;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Runtime.CompilerServices;


namespace ObleTo
{
    /// <summary>
    /// Moves itself by _velocity every frame and sweeps a sphere along the step; the nearest
    /// contact decides the outcome. Only an instance created with authoritative true and a non-null
    /// owner deals damage; the others still stop on world geometry but pass through characters.
    /// </summary>
    internal sealed class LNE_HighElfArcaneProjectile : MonoBehaviour
    {
        /// <summary>
        /// Characters this projectile has already damaged, so a piercing shot never hits the same
        /// one twice across frames; the set is also handed to LNE_ArcaneHoming.Steer every frame.
        /// </summary>
        private readonly HashSet<Character> _alreadyHit = new HashSet<Character>();
        private Player _owner;
        private Vector3 _velocity;
        private float _dieAt;
        private float _diameter;
        private float _damage;
        private float _splashRadius;
        /// <summary>
        /// Character hits left before the projectile is destroyed; Initialize keeps it at 1 or
        /// more.
        /// </summary>
        private int _remainingTargets;
        private bool _authoritative;
        /// <summary>
        /// Set in Initialize from splash and pierce: splash 3 with pierce 3 gives true, while
        /// splash 2.8 or pierce 2 gives false. It is passed only to world impacts.
        /// </summary>
        private bool _greater;
        /// <summary>
        /// Kept so the lifetime-expiry impact still has a direction on a frame where no step was
        /// taken.
        /// </summary>
        private Vector3 _lastDirection;
        private float _homingTurn, _homingCone, _homingRange;
        private Character _homingTarget;
        private float _nextHomingSearch;
        /// <summary>
        /// Homing fields stay at zero unless this is called; cone is clamped to 0..89 and turn and
        /// range are floored at 0.
        /// </summary>
        internal void SetHoming(float turn, float cone, float range)
        {
            _homingTurn = Mathf.Max(0f, turn);
            _homingCone = Mathf.Clamp(cone, 0f, 89f);
            _homingRange = Mathf.Max(0f, range);
        }

        /// <summary>
        /// Applies floors rather than rejecting input: lifetime 0 still lives 0.2 s, diameter 0.05
        /// becomes 0.12, pierce 0 becomes a single hit, and negative damage or splash become 0.
        /// </summary>
        internal void Initialize(
            Player owner,
            Vector3 velocity,
            float lifetime,
            float diameter,
            float damage,
            float splashRadius,
            int pierceTargets,
            bool authoritative)
        {
            _owner = owner;
            _velocity = velocity;
            _dieAt = Time.time + Mathf.Max(0.2f, lifetime);
            _diameter = Mathf.Max(0.12f, diameter);
            _damage = Mathf.Max(0f, damage);
            _splashRadius = Mathf.Max(0f, splashRadius);
            _remainingTargets = Mathf.Max(1, pierceTargets);
            _authoritative = authoritative;
            _greater = _splashRadius >= 2.9f && _remainingTargets >= 3;
            // A near-zero velocity would give an unusable normal, so forward is used instead.
            _lastDirection = _velocity.sqrMagnitude > 0.001f
                ? _velocity.normalized
                : Vector3.forward;
        }

        /// <summary>
        /// Per frame: check expiry, steer, cast along the step, resolve hits nearest first, then
        /// advance only if nothing ended the projectile.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame with zero delta time skips both expiry and movement, so the
            // projectile waits instead of dying.
            if (dt <= 0f)
            {
                return;
            }

            // Running out of lifetime counts as a world impact at the current position for the
            // authoritative instance, so a missed shot still resolves its splash there.
            if (Time.time >= _dieAt)
            {
                if (_authoritative && _owner != null)
                {
                    LNE_HighElfArcaneMasterySystem.ResolveProjectileWorldImpact(
                        _owner,
                        transform.position,
                        _lastDirection,
                        _damage,
                        _splashRadius,
                        _greater);
                }

                Destroy(gameObject);
                return;
            }

            Vector3 start = transform.position;
            // Steering runs before the step is computed, so this frame's movement already uses the
            // turned velocity.
            _velocity = LNE_ArcaneHoming.Steer(_owner, start, _velocity, _homingTurn, _homingCone, _homingRange,
                _alreadyHit, ref _homingTarget, ref _nextHomingSearch, dt);
            Vector3 step = _velocity * dt;
            float distance = step.magnitude;
            // Steps this small skip the cast and leave the position unchanged.
            if (distance <= 0.0001f)
            {
                return;
            }

            Vector3 direction = step / distance;
            _lastDirection = direction;
            // Cast radius is 42% of the diameter with a floor: diameter 0.5 gives 0.21, while the
            // minimum diameter 0.12 gives 0.0504, raised to 0.06.
            float radius = Mathf.Max(0.06f, _diameter * 0.42f);
            // Casts against every layer (~0) and ignores trigger colliders.
            RaycastHit[] hits = Physics.SphereCastAll(
                start,
                radius,
                direction,
                distance,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                // SphereCastAll returns hits unordered; sorting by distance makes the first
                // blocking surface end the loop before farther hits are seen.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null)
                    {
                        continue;
                    }

                    Transform hitTransform = hit.collider.transform;
                    // Skips colliders belonging to the projectile object or its children.
                    if (hitTransform == transform || hitTransform.IsChildOf(transform))
                    {
                        continue;
                    }

                    Character hitCharacter = null;
                    // A lookup that throws leaves hitCharacter null, so that collider is then
                    // handled as world geometry below.
                    try
                    {
                        hitCharacter = hit.collider.GetComponentInParent<Character>();
                    }
                    catch
                    {
                    }

                    if (hitCharacter == _owner)
                    {
                        continue;
                    }

                    // Unity reports a zero point for colliders already overlapping at the cast
                    // start, so the point is rebuilt along the cast direction from the hit
                    // distance.
                    Vector3 point = hit.point != Vector3.zero
                        ? hit.point
                        : start + direction * Mathf.Max(0f, hit.distance);
                    if (hitCharacter != null)
                    {
                        // A character already damaged is passed through without using up a pierce.
                        if (_alreadyHit.Contains(hitCharacter))
                        {
                            continue;
                        }

                        // A non-authoritative instance flies through characters and is only
                        // stopped by world geometry or lifetime.
                        if (!_authoritative || _owner == null)
                        {
                            continue;
                        }

                        // If the owner no longer passes the race check, the projectile is removed
                        // without dealing damage.
                        if (!LNE_HighElfArcaneMasterySystem.HasHighElfRace(_owner))
                        {
                            Destroy(gameObject);
                            return;
                        }

                        // A target that may not be damaged is passed through, and the projectile
                        // keeps flying.
                        if (!LNE_HighElfArcaneMasterySystem.CanProjectileDamage(_owner, hitCharacter))
                        {
                            continue;
                        }

                        // Marked before resolving and decrementing: with pierce 3, the third
                        // distinct character hit destroys the projectile inside this loop.
                        _alreadyHit.Add(hitCharacter);
                        LNE_HighElfArcaneMasterySystem.ResolveProjectileCharacterHit(
                            _owner,
                            hitCharacter,
                            point,
                            direction,
                            _damage,
                            _splashRadius);
                        _remainingTargets--;
                        if (_remainingTargets <= 0)
                        {
                            Destroy(gameObject);
                            return;
                        }
                    }
                    else
                    {
                        // World geometry ends the projectile on every instance, but only the
                        // authoritative one resolves the impact.
                        if (_authoritative && _owner != null)
                        {
                            LNE_HighElfArcaneMasterySystem.ResolveProjectileWorldImpact(
                                _owner,
                                point,
                                direction,
                                _damage,
                                _splashRadius,
                                _greater);
                        }

                        Destroy(gameObject);
                        return;
                    }
                }
            }

            // Reached only when no hit destroyed it, so after pierce hits the projectile still
            // moves the full step.
            transform.position = start + step;
        }
    }
    /// <summary>
    /// Look-only projectile for other clients: no sphere casts and no damage. It follows the same
    /// homing, treats reaching the homing target as a pierce hit, and dies when its pierces or
    /// lifetime run out.
    /// </summary>
    internal sealed class LNE_HighElfArcaneProjectileVisual : MonoBehaviour
    {
        private Vector3 _velocity;
        private float _dieAt;
        /// <summary>
        /// With no SetHoming call the visual dies at its first counted target contact.
        /// </summary>
        private int _remainingTargets = 1;
        private readonly HashSet<Character> _alreadyHit =
            new HashSet<Character>();
        private Player _owner;
        private float _homingTurn, _homingCone, _homingRange;
        private float _nextHomingSearch;
        private Character _homingTarget;

        /// <summary>
        /// Same 0.2 s lifetime floor as the authoritative projectile.
        /// </summary>
        internal void Initialize(Vector3 velocity, float lifetime)
        {
            _velocity = velocity;
            _dieAt = Time.time + Mathf.Max(0.2f, lifetime);
        }

        /// <summary>
        /// Supplies the owner passed to Steer and the pierce count, in addition to the clamped
        /// homing values.
        /// </summary>
        internal void SetHoming(Player owner, float turn, float cone, float range, int pierce)
        {
            _owner = owner;
            _homingTurn = Mathf.Max(0f, turn);
            _homingCone = Mathf.Clamp(cone, 0f, 89f);
            _homingRange = Mathf.Max(0f, range);
            _remainingTargets = Mathf.Max(1, pierce);
        }

        private void Update()
        {
            // Expiry is checked before reading delta time; unlike the authoritative projectile,
            // there is no guard for a zero-length frame.
            if (Time.time >= _dieAt)
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            _velocity = LNE_ArcaneHoming.Steer(_owner, transform.position, _velocity, _homingTurn, _homingCone, _homingRange,
                _alreadyHit, ref _homingTarget, ref _nextHomingSearch, dt);
            transform.position += _velocity * dt;
            // 0.36 is a squared distance, so being within 0.6 units of the target's center point
            // counts as a hit.
            if (_homingTarget != null
                && (_homingTarget.GetCenterPoint() - transform.position).sqrMagnitude < 0.36f)
            {
                // The reached target is recorded in _alreadyHit and cleared from _homingTarget;
                // with pierce 2, the second such contact destroys the visual.
                _alreadyHit.Add(_homingTarget);
                _homingTarget = null;
                if (--_remainingTargets <= 0) Destroy(gameObject);
            }
        }
    }
    /// <summary>
    /// Barrier look attached under a character: two counter-rotating rune rings at waist and chest
    /// plus a ground circle. The number of lit runes follows durability. The barrier can be held
    /// hidden briefly and then revealed together with a shield bubble, and it is destroyed once the
    /// latest refreshed end time passes.
    /// </summary>
    internal sealed class LNE_HighElfArcaneBarrierVisual : MonoBehaviour
    {
        private float _until;
        private float _born;
        /// <summary>
        /// Range 0..1; drives how many runes are lit and how bright the ground circle is.
        /// </summary>
        private float _durabilityRatio = 1f;
        /// <summary>
        /// Set to 1 by Flash and reduced by 3.5 per second in Tick, so a flash is gone after about
        /// 0.29 s.
        /// </summary>
        private float _flash;
        private bool _built;
        private Transform _ringA;
        private Transform _ringB;
        private Transform _ground;
        private MeshRenderer _groundRenderer;
        private readonly List<MeshRenderer> _runesA =
            new List<MeshRenderer>();
        private readonly List<MeshRenderer> _runesB =
            new List<MeshRenderer>();
        private GameObject[] _bubble;
        private bool _bubbleMade;
        /// <summary>
        /// A negative value means not held; otherwise it is the time at which Update reveals the
        /// barrier on its own.
        /// </summary>
        private float _holdUntil = -1f;
        internal bool AllyVersion { get;
            private set; }

        internal void SetDurabilityRatio(float ratio)
        {
            _durabilityRatio = Mathf.Clamp01(ratio);
        }

        internal void Flash()
        {
            _flash = 1f;
        }
        /// <summary>
        /// Only ever extends the lifetime, because _until takes the larger of the old and new end.
        /// The first call builds, so AllyVersion is fixed for rune counts at that moment; later
        /// calls change only the color.
        /// </summary>
        internal void Refresh(bool allyVersion, float duration)
        {
            AllyVersion = allyVersion;
            _until = Mathf.Max(
                _until,
                Time.time + Mathf.Max(0.1f, duration));
            if (!_built)
            {
                Build();
            }
        }
        /// <summary>
        /// Self version gets 8 waist and 6 chest runes, ally version 6 and 4. The heights given to
        /// NewPivot are replaced by Tick's rise from 0.1, which starts immediately with Tick(0).
        /// </summary>
        private void Build()
        {
            _built = true;
            _born = Time.time;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            _ringA = NewPivot("LNE_RunesWaist", 0.95f);
            _ringB = NewPivot("LNE_RunesChest", 1.55f);
            // Seeds passed to NewRune are offset+i*7: waist ring 0, 7, 14, and so on; chest ring
            // 5, 12, 19, and so on.
            AddRunes(_ringA, _runesA, AllyVersion ? 6 : 8, 0.95f, 0.26f, 0);
            AddRunes(_ringB, _runesB, AllyVersion ? 4 : 6, 0.78f, 0.20f, 5);
            _ground = NewPivot("LNE_RuneCircle", 0.04f);
            _groundRenderer = LNE_HighElfArcaneVfx.NewRing(
                _ground, AllyVersion ? 1.9f : 2.3f);
            // The ground ring renderer is tilted 90 degrees about X relative to its pivot.
            _groundRenderer.transform.localRotation =
                Quaternion.Euler(90f, 0f, 0f);
            Tick(0f);
        }

        /// <summary>
        /// Hold is accepted only within 0.25 s of the last build or reveal. It hides every mesh
        /// renderer and reports whether it took hold.
        /// </summary>
        internal bool Hold(float maxSeconds)
        {
            if (!_built || Time.time - _born > 0.25f) return false;
            _holdUntil = Time.time + Mathf.Max(0.1f, maxSeconds);
            SetVisible(false);
            return true;
        }

        internal void Reveal()
        {
            // The this == null check catches a barrier that Unity has already destroyed. Reveal
            // only acts while held, and resetting _born restarts the rise and fade-in from the
            // reveal moment.
            if (this == null || _holdUntil < 0f) return;
            _holdUntil = -1f;
            _born = Time.time;
            SetVisible(true);
            MakeBubble();
            Tick(0f);
        }

        private void SetVisible(bool visible)
        {
            // Passing true also reaches inactive children, so nothing is missed when toggling.
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = visible;
        }

        private void MakeBubble()
        {
            // Called every frame from Update, so this guard keeps the bubble to a single creation.
            if (_bubbleMade) return;
            _bubbleMade = true;
            _bubble = LNE_ArcaneVanillaShieldFx.Bubble(GetComponentInParent<Character>());
        }
        private Transform NewPivot(string name, float height)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * height;
            return go.transform;
        }

        /// <summary>
        /// Spaces runes evenly around the pivot and turns each one to face the centre; with count 8
        /// they sit 45 degrees apart at the given radius.
        /// </summary>
        private static void AddRunes(
            Transform pivot,
            List<MeshRenderer> list,
            int count,
            float radius,
            float size,
            int offset)
        {
            for (int i = 0; i < count; i++)
            {
                float angle = Mathf.PI * 2f * i / count;
                Vector3 outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                MeshRenderer r = LNE_HighElfArcaneVfx.NewRune(pivot, offset + i * 7, size);
                r.transform.localPosition = outward * radius;
                r.transform.localRotation = Quaternion.LookRotation(-outward);
                list.Add(r);
            }
        }
        /// <summary>
        /// Expiry is checked even while held. A held barrier waits until _holdUntil, then reveals
        /// and falls through to the normal bubble and animation steps on the same frame.
        /// </summary>
        private void Update()
        {
            if (Time.time >= _until)
            {
                Destroy(gameObject);
                return;
            }

            if (_holdUntil >= 0f)
            {
                if (Time.time < _holdUntil) return;
                Reveal();
            }
            MakeBubble();
            Tick(Time.deltaTime);
        }

        /// <summary>
        /// Eases the rise with a cubic ease-out over 0.5 s: at 0.25 s the raw value 0.5 becomes 1 -
        /// 0.5³ = 0.875.
        /// </summary>
        private void Tick(float dt)
        {
            if (_holdUntil >= 0f) return;
            float t = Time.time;
            float grow = Mathf.Clamp01((t - _born) / 0.5f);
            grow = 1f - (1f - grow) * (1f - grow) * (1f - grow);
            if (_ringA != null) _ringA.localPosition = Vector3.up * Mathf.Lerp(0.1f, 0.95f, grow);
            if (_ringB != null) _ringB.localPosition = Vector3.up * Mathf.Lerp(0.1f, 1.55f, grow);
            _flash = Mathf.Max(0f, _flash - dt * 3.5f);
            // Fades in over the first 0.35 s and fades out over the final 0.6 s before _until.
            float fade = Mathf.Clamp01((t - _born) / 0.35f)
                * Mathf.Clamp01((_until - t) / 0.6f);
            Color color = AllyVersion
                ? LNE_HighElfArcaneVfx.AllyColor
                : LNE_HighElfArcaneVfx.SelfColor;
            // Ring scale grows from 0.45 to 1 with the rise, and a full flash adds 8% on top.
            float pulse = (1f + _flash * 0.08f) * Mathf.Lerp(0.45f, 1f, grow);
            if (_ringA != null)
            {
                _ringA.localRotation = Quaternion.Euler(
                    0f,
                    t * 38f,
                    0f);
                _ringA.localScale = Vector3.one * pulse;
            }

            if (_ringB != null)
            {
                _ringB.localRotation = Quaternion.Euler(
                    10f,
                    -t * 52f,
                    0f);
                _ringB.localScale = Vector3.one * pulse;
            }

            if (_ground != null) _ground.localRotation = Quaternion.Euler(0f, -t * 12f, 0f);
            Paint(_runesA, color, fade, t, 0f);
            Paint(_runesB, color, fade, t, 1.3f);
            // Ground alpha before fade is 0.6 at full durability, 0.35 at zero, and up to 0.5 more
            // during a flash.
            LNE_HighElfArcaneVfx.Tint(
                _groundRenderer,
                color,
                fade * (0.35f + 0.25f * _durabilityRatio + 0.5f * _flash));
        }

        private void Paint(List<MeshRenderer> runes, Color color, float fade, float t, float phase)
        {
            // Lit count example: ratio 0.5 with 8 runes gives ceil(3.999) = 4, and ratio 0 gives
            // 0. The 0.001 keeps an exact product such as 3.0 from rounding up to 4 because of
            // float error.
            int lit = Mathf.CeilToInt(_durabilityRatio * runes.Count - 0.001f);
            for (int i = 0; i < runes.Count; i++)
            {
                float glow = 0.12f;
                if (i < lit)
                {
                    glow = 0.85f + 0.15f * Mathf.Sin(t * 3f + i + phase);
                    // Below 35% durability, the last lit rune also flickers at a faster rate.
                    if (i == lit - 1 && _durabilityRatio < 0.35f) glow *= 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * 9f));
                }
                // Unlit runes keep a dim 0.12 glow, and a flash adds up to 1.2 to every rune.
                LNE_HighElfArcaneVfx.Tint(runes[i], color, fade * (glow + _flash * 1.20f));
            }
        }

        /// <summary>
        /// The bubble objects are destroyed together with the barrier, because only this component
        /// holds their references.
        /// </summary>
        private void OnDestroy()
        {
            if (_bubble == null) return;
            foreach (GameObject b in _bubble) if (b != null) Destroy(b);
            _bubble = null;
        }

    }
    /// <summary>
    /// Sprite shard that drifts with its start velocity, falls with 2.4 units/s² of downward
    /// acceleration, spins at a random rate of up to ±420 degrees per second, and fades out
    /// linearly until it destroys itself.
    /// </summary>
    internal sealed class LNE_HighElfArcaneShatterVisual : MonoBehaviour
    {
        private Vector3 _velocity;
        private float _start;
        private float _duration;
        private float _spin;
        private SpriteRenderer _renderer;
        private Color _startColor;

        internal void Initialize(Vector3 velocity, float duration)
        {
            _velocity = velocity;
            _start = Time.time;
            // Duration is floored at 0.1 s, and the color is captured once so each frame fades
            // from the original alpha.
            _duration = Mathf.Max(0.1f, duration);
            _spin = UnityEngine.Random.Range(-420f, 420f);
            _renderer = GetComponent<SpriteRenderer>();
            if (_renderer != null)
            {
                _startColor = _renderer.color;
            }
        }

        private void Update()
        {
            float t = Mathf.Clamp01((Time.time - _start) / _duration);
            transform.position += _velocity * Time.deltaTime;
            _velocity += Vector3.down * 2.4f * Time.deltaTime;
            transform.Rotate(0f, 0f, _spin * Time.deltaTime);
            if (_renderer != null)
            {
                Color color = _startColor;
                color.a *= 1f - t;
                _renderer.color = color;
            }

            if (t >= 1f)
            {
                Destroy(gameObject);
            }
        }
    }
    /// <summary>
    /// Sphere-like burst that grows from 0.1 to the target diameter while its alpha drops to zero.
    /// For example, target 4 over 0.5 s gives a diameter of 2.05 at 0.25 s.
    /// </summary>
    internal sealed class LNE_HighElfArcaneBurstVisual : MonoBehaviour
    {
        private float _start;
        private float _duration;
        private float _targetDiameter;
        private Renderer _renderer;
        private Color _startColor;

        internal void Initialize(float targetDiameter, float duration)
        {
            _start = Time.time;
            _duration = Mathf.Max(0.05f, duration);
            _targetDiameter = Mathf.Max(0.1f, targetDiameter);
            _renderer = GetComponent<Renderer>();
            if (_renderer != null && _renderer.material != null)
            {
                _startColor = _renderer.material.color;
            }
        }

        private void Update()
        {
            float t = Mathf.Clamp01((Time.time - _start) / _duration);
            float diameter = Mathf.Lerp(0.1f, _targetDiameter, t);
            transform.localScale = Vector3.one * diameter;
            if (_renderer != null && _renderer.material != null)
            {
                Color color = _startColor;
                color.a *= 1f - t;
                _renderer.material.color = color;
            }

            if (t >= 1f)
            {
                Destroy(gameObject);
            }
        }
    }
    /// <summary>
    /// Per-player relay that registers three string RPCs on that player's ZNetView once the view is
    /// valid, retrying each frame. It broadcasts projectile and barrier events to everybody and
    /// rebuilds them on receivers. Handlers ignore messages on the relay of the local player, so
    /// only other clients create remote copies.
    /// </summary>
    internal sealed class LNE_HighElfArcaneNetworkRelay : MonoBehaviour
    {
        private Player _player;
        private bool _registered;

        /// <summary>
        /// The first non-null player sticks; later calls cannot rebind the relay.
        /// </summary>
        internal void Initialize(Player player)
        {
            if (_player == null)
            {
                _player = player;
            }

            TryRegister();
        }

        private void Update()
        {
            if (!_registered)
            {
                TryRegister();
            }
        }

        /// <summary>
        /// _registered becomes true only after all three registrations succeed; if any throws, it
        /// stays false and Update tries again.
        /// </summary>
        private void TryRegister()
        {
            if (_registered ||
                _player == null ||
                _player.m_nview == null ||
                !_player.m_nview.IsValid())
            {
                return;
            }

            try
            {
                _player.m_nview.Register<string>(
                    LNE_HighElfArcaneMasterySystem.GetProjectileRpcName(),
                    RPC_Projectile);

                _player.m_nview.Register<string>(
                    LNE_HighElfArcaneMasterySystem.GetBarrierRpcName(),
                    RPC_Barrier);

                _player.m_nview.Register<string>(
                    LNE_HighElfArcaneMasterySystem.GetBarrierBreakRpcName(),
                    RPC_BarrierBreak);

                _registered = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// With the defaults the payload carries no homing and a single pierce. Any failure to send
        /// is swallowed without a message.
        /// </summary>
        internal void BroadcastProjectile(
            Vector3 start,
            Vector3 velocity,
            float diameter,
            float lifetime,
            bool greater,
            float homingTurn = 0f, float homingCone = 0f,
            float homingRange = 0f, int pierceTargets = 1)
        {
            TryRegister();
            if (!_registered ||
                _player == null ||
                _player.m_nview == null ||
                !_player.m_nview.IsValid())
            {
                return;
            }

            try
            {
                string payload =
                    LNE_HighElfArcaneMasterySystem.SerializeProjectile(
                        start,
                        velocity,
                        diameter,
                        lifetime,
                        greater,
                        homingTurn, homingCone, homingRange, pierceTargets);

                _player.m_nview.InvokeRPC(
                    ZNetView.Everybody,
                    LNE_HighElfArcaneMasterySystem.GetProjectileRpcName(),
                    payload);
            }
            catch
            {
            }
        }

        internal void BroadcastBarrier(
            long targetPlayerId,
            bool allyVersion,
            float duration)
        {
            // An id of 0 is treated as no target, and nothing is sent.
            if (targetPlayerId == 0L)
            {
                return;
            }

            TryRegister();
            if (!_registered ||
                _player == null ||
                _player.m_nview == null ||
                !_player.m_nview.IsValid())
            {
                return;
            }

            try
            {
                string payload =
                    LNE_HighElfArcaneMasterySystem.SerializeBarrier(
                        targetPlayerId,
                        allyVersion,
                        duration);

                _player.m_nview.InvokeRPC(
                    ZNetView.Everybody,
                    LNE_HighElfArcaneMasterySystem.GetBarrierRpcName(),
                    payload);
            }
            catch
            {
            }
        }

        internal void BroadcastBarrierBreak(long targetPlayerId)
        {
            if (targetPlayerId == 0L)
            {
                return;
            }

            TryRegister();
            if (!_registered ||
                _player == null ||
                _player.m_nview == null ||
                !_player.m_nview.IsValid())
            {
                return;
            }

            try
            {
                string payload =
                    LNE_HighElfArcaneMasterySystem.SerializeBarrierBreak(
                        targetPlayerId);

                _player.m_nview.InvokeRPC(
                    ZNetView.Everybody,
                    LNE_HighElfArcaneMasterySystem.GetBarrierBreakRpcName(),
                    payload);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The payload is read in two passes: base fields through TryDeserializeProjectile, then
        /// homing and pierce through ReadProjectileHoming, whose outcome is not checked before use.
        /// </summary>
        private void RPC_Projectile(long sender, string payload)
        {
            if (_player == null || _player == Player.m_localPlayer)
            {
                return;
            }

            Vector3 start;
            Vector3 velocity;
            float diameter;
            float lifetime;
            bool greater;

            if (!LNE_HighElfArcaneMasterySystem.TryDeserializeProjectile(
                    payload,
                    out start,
                    out velocity,
                    out diameter,
                    out lifetime,
                    out greater))
            {
                return;
            }

            float homingTurn, homingCone, homingRange;
            int pierce;
            LNE_HighElfArcaneMasterySystem.ReadProjectileHoming(payload, out homingTurn, out homingCone, out homingRange, out pierce);
            LNE_HighElfArcaneMasterySystem.CreateRemoteProjectile(
                start,
                velocity,
                diameter,
                lifetime,
                greater,
                _player,
                homingTurn, homingCone, homingRange, pierce);
        }

        private void RPC_Barrier(long sender, string payload)
        {
            if (_player == null || _player == Player.m_localPlayer)
            {
                return;
            }

            long targetPlayerId;
            bool allyVersion;
            float duration;

            if (!LNE_HighElfArcaneMasterySystem.TryDeserializeBarrier(
                    payload,
                    out targetPlayerId,
                    out allyVersion,
                    out duration))
            {
                return;
            }

            LNE_HighElfArcaneMasterySystem.ApplyRemoteBarrier(
                targetPlayerId,
                allyVersion,
                duration);
            // The caster animation plays only for the non-ally barrier version.
            if (!allyVersion) LNE_HighElfArcaneMasterySystem.PlayArcaneBarrierCastAnimation(_player);
        }

        private void RPC_BarrierBreak(long sender, string payload)
        {
            if (_player == null || _player == Player.m_localPlayer)
            {
                return;
            }

            long targetPlayerId;
            if (!LNE_HighElfArcaneMasterySystem.TryDeserializeBarrierBreak(
                    payload,
                    out targetPlayerId))
            {
                return;
            }

            LNE_HighElfArcaneMasterySystem.RemoveRemoteBarrier(targetPlayerId);
        }
    }

    /// <summary>
    /// Relays charge payloads over one fixed RPC name on the Player component of the same object,
    /// registering once the view is valid and sending only from the owner.
    /// </summary>
    internal sealed class LNE_HighElfArcaneChargeRelay : MonoBehaviour
    {
        private const string Rpc = "LNE_HighElf_ArcaneCharge_V1";
        private Player _player;
        private bool _registered;

        private void Awake()
        {
            // Requires a Player on the same GameObject; otherwise every later step returns early.
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            TryRegister();
        }

        private void TryRegister()
        {
            if (_registered ||
                _player == null ||
                _player.m_nview == null ||
                !_player.m_nview.IsValid())
            {
                return;
            }

            try
            {
                _player.m_nview.Register<string>(Rpc, RPC_Charge);
            }
            catch
            {
            }

            _registered = true;
        }

        /// <summary>
        /// Only the owner of the network view sends; _registered is not required here.
        /// </summary>
        internal void Broadcast(string payload)
        {
            TryRegister();
            if (_player == null ||
                _player.m_nview == null ||
                !_player.m_nview.IsValid() ||
                !_player.m_nview.IsOwner())
            {
                return;
            }

            try
            {
                _player.m_nview.InvokeRPC(
                    ZNetView.Everybody,
                    Rpc,
                    payload);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the other relay, this handler logs a failure as a warning instead of swallowing
        /// it.
        /// </summary>
        private void RPC_Charge(long sender, string payload)
        {
            try
            {
                LNE_HighElfArcaneMasterySystem.ReceiveArcaneCharge(
                    _player,
                    payload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(
                    "[LNE HighElf Charge] RPC: " + ex.Message);
            }
        }
    }
}
