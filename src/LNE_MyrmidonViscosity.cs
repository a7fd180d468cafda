/*
 * Runs a spit attack that leaves slowing puddles, plus a network relay and an eye-placement
 * helper. A spit projectile moves under gravity and sphere-casts along each frame's step. When it
 * hits something or reaches its range, it splashes; if authoritative, it hands the hit to
 * LNE_MyrmidonViscositySystem.SpitHit. Puddles share the static Active list, so Inside can test a
 * point against every live puddle. The relay registers an RPC on the player's ZNetView, broadcasts
 * owner payloads and passes received ones to Receive. The eyes component pins two transforms in
 * front of a head every LateUpdate.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ObleTo
{
    internal sealed class LNE_MyrmidonPuddle : MonoBehaviour
    {
        /// <summary>
        /// Shared registry read by Inside. Entries are added in Create and removed on expiry or in
        /// OnDestroy, so destroyed puddles do not stay listed.
        /// </summary>
        internal static readonly List<LNE_MyrmidonPuddle> Active = new List<LNE_MyrmidonPuddle>();
        internal Player Owner;
        internal float Radius;
        internal float Slow;
        internal bool Ending;
        float _start;
        float _endAt;
        Transform _visual;

        /// <summary>
        /// Inputs are clamped: radius at least 1, slow between 0 and 0.9, and duration at least 1
        /// second. For example, slow 1.5 becomes 0.9 and duration 0 becomes 1. If building the
        /// visual throws, the error is logged and the puddle is still registered.
        /// </summary>
        internal static void Create(Player owner, Vector3 ground, float radius, float duration, float slow)
        {
            GameObject go = new GameObject("LNE_MyrmidonPuddle");
            go.transform.position = LNE_RaceVfxKit.GroundPoint(ground);
            LNE_MyrmidonPuddle p = go.AddComponent<LNE_MyrmidonPuddle>();
            p.Owner = owner;
            p.Radius = Mathf.Max(1f, radius);
            p.Slow = Mathf.Clamp(slow, 0f, .9f);
            p._start = Time.time;
            p._endAt = Time.time + Mathf.Max(1f, duration);
            try
            {
                p._visual = LNE_MyrmidonVfx.Puddle(go.transform, p.Radius);
                // The splat size is 45% of the radius, bounded to 1–3. Radius 4 gives 1.8 and
                // radius 10 gives 3.
                LNE_MyrmidonVfx.Splat(go.transform.position, Vector3.up, Mathf.Clamp(p.Radius * .45f, 1f, 3f));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LNE Myrmidon] Charco: " + e.Message);
            }
            Active.Add(p);
        }
        /// <summary>
        /// Tests a vertical cylinder: horizontal distance against Radius, and height offset
        /// strictly between -1.2 and 2.5 from the centre. For a radius-4 puddle, a point 3 sideways
        /// and 2 up counts, but 3 up does not.
        /// </summary>
        internal bool Contains(Vector3 point)
        {
            Vector3 d = point - transform.position;
            return d.x * d.x + d.z * d.z <= Radius * Radius && d.y > -1.2f && d.y < 2.5f;
        }
        internal static bool Inside(Vector3 point)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                // The null check skips entries whose objects were destroyed. Ending puddles are
                // never counted.
                if (Active[i] != null && !Active[i].Ending && Active[i].Contains(point)) return true;
            }
            return false;
        }
        void Update()
        {
            // On expiry the puddle leaves Active at once, so Inside stops counting it. The visual
            // fades over 1.2 s, and the object is destroyed 0.1 s after that.
            if (!Ending && Time.time >= _endAt)
            {
                Ending = true;
                Active.Remove(this);
                if (_visual != null) LNE_GlyphVfx.SoftRelease(_visual.gameObject, 1.2f);
                Destroy(gameObject, 1.3f);
                return;
            }
            if (_visual != null && !Ending)
            {
                // Ease-out cubic growth over the first 0.4 s. At 0.2 s, u=0.5 and e=0.875, so the
                // scale is 0.9.
                float u = Mathf.Clamp01((Time.time - _start) / .4f);
                float e = 1f - (1f - u) * (1f - u) * (1f - u);
                _visual.localScale = Vector3.one * Mathf.Lerp(.2f, 1f, e);
            }
        }
        void OnDestroy() { Active.Remove(this); }
    }

    internal sealed class LNE_MyrmidonSpit : MonoBehaviour
    {
        const float Speed = 24f;
        const float Gravity = 5f;
        /// <summary>
        /// The layer mask is computed on the first Update and then cached for all projectiles.
        /// </summary>
        static int _mask;
        Player _owner;
        bool _authoritative;
        bool _done;
        Vector3 _velocity;
        float _range;
        float _travelled;
        float _damage;
        float _slow;
        float _seconds;
        float _splash;

        /// <summary>
        /// Velocity is dir times Speed, so the length of dir scales the speed. The object is
        /// destroyed after 5 s even if it never impacts.
        /// </summary>
        internal static void Fire(Player owner, Vector3 origin, Vector3 dir, float range, bool authoritative, float damage, float slow, float seconds, float splash)
        {
            GameObject go = new GameObject("LNE_MyrmidonSpit");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(dir);
            LNE_MyrmidonSpit b = go.AddComponent<LNE_MyrmidonSpit>();
            b._owner = owner; b._authoritative = authoritative;
            b._velocity = dir * Speed; b._range = range;
            b._damage = damage; b._slow = slow; b._seconds = seconds; b._splash = splash;
            // Splash above 0.1 picks the splashing glob look.
            try { LNE_MyrmidonVfx.Glob(go.transform, splash > .1f); LNE_MyrmidonVfx.Mouth(origin, dir); }
            catch (Exception e) { Debug.LogWarning("[LNE Myrmidon] Escupitajo: " + e.Message); }
            Destroy(go, 5f);
        }
        void Update()
        {
            // After Impact the projectile stops moving while SoftRelease fades it out.
            if (_done) return;
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "character", "character_net", "character_ghost", "hitbox", "vehicle");
            float dt = Time.deltaTime;
            Vector3 from = transform.position;
            _velocity += Vector3.down * Gravity * dt;
            Vector3 step = _velocity * dt;
            float len = step.magnitude;
            if (len > .0001f)
            {
                // Sorting by distance makes the nearest valid hit win, because SphereCastAll
                // returns hits unordered.
                RaycastHit[] hits = Physics.SphereCastAll(from, .2f, step / len, len, _mask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, delegate(RaycastHit x, RaycastHit y) { return x.distance.CompareTo(y.distance); });
                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit h = hits[i];
                    // Skips the owner's own colliders and character, so the spit cannot hit its
                    // shooter.
                    if (h.collider == null || (_owner != null && h.collider.transform.IsChildOf(_owner.transform))) continue;
                    Character c = h.collider.GetComponentInParent<Character>();
                    if (c != null && c == _owner) continue;
                    // A zero hit point becomes the midpoint of the step. A near-zero normal
                    // becomes the reversed travel direction.
                    Vector3 point = h.point.sqrMagnitude > .0001f ? h.point : from + step * .5f;
                    Impact(point, c, h.normal.sqrMagnitude > .01f ? h.normal : -step / len);
                    return;
                }
            }
            transform.position = from + step;
            if (_velocity.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(_velocity);
            // Range counts distance along the curved path. At 24 units per second, a range of 30
            // is reached after about 1.25 s.
            _travelled += len;
            if (_travelled >= _range) Impact(transform.position, null, Vector3.up);
        }
        void Impact(Vector3 point, Character target, Vector3 normal)
        {
            _done = true;
            transform.position = point;
            // Splash 2 gives a splat of max(1.2, 1.6) = 1.6. Splash 0 gives 0.9.
            try { LNE_MyrmidonVfx.Splat(point, normal, _splash > .1f ? Mathf.Max(1.2f, _splash * .8f) : .9f); } catch { }
            // Only the authoritative copy applies gameplay effects; the other copies only show
            // visuals.
            if (_authoritative && _owner != null)
            {
                try { LNE_MyrmidonViscositySystem.SpitHit(_owner, point, target, _damage, _slow, _seconds, _splash); }
                catch (Exception e) { Debug.LogWarning("[LNE Myrmidon] Impacto: " + e.Message); }
            }
            LNE_GlyphVfx.SoftRelease(gameObject, .5f);
        }
    }

    internal sealed class LNE_MyrmidonRelay : MonoBehaviour
    {
        Player _player;
        ZNetView _registered;
        void Awake() { _player = GetComponent<Player>(); }
        void Update() { TryRegister(); }
        void TryRegister()
        {
            ZNetView nv = _player != null ? _player.m_nview : null;
            // Registers again only when the player's ZNetView differs from the one already
            // registered.
            if (nv == null || !nv.IsValid() || _registered == nv) return;
            try { nv.Register<string>("LNE_Myrmidon_Fx_V1", RPC_Fx); } catch { }
            _registered = nv;
        }
        internal void Send(string payload)
        {
            TryRegister();
            ZNetView nv = _player != null ? _player.m_nview : null;
            // Only the owner of the view sends the payload.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            try { nv.InvokeRPC(ZNetView.Everybody, "LNE_Myrmidon_Fx_V1", payload); }
            catch { }
        }
        void RPC_Fx(long sender, string payload)
        {
            try { LNE_MyrmidonViscositySystem.Receive(_player, payload); }
            catch (Exception e) { Debug.LogWarning("[LNE Myrmidon] RPC: " + e.Message); }
        }
    }

    internal sealed class LNE_MyrmidonEyes : MonoBehaviour
    {
        internal Transform Character;
        internal Transform Head;
        internal Transform Left;
        internal Transform Right;
        void LateUpdate()
        {
            // The component destroys its own object once the character or head is gone.
            if (Character == null || Head == null) { Destroy(gameObject); return; }
            // The eye centre sits 0.085 above and 0.13 ahead of the head along the character's
            // axes. The two eyes are 0.08 apart.
            Vector3 c = Head.position + Character.up * .085f + Character.forward * .13f;
            if (Left != null) Left.position = c - Character.right * .04f;
            if (Right != null) Right.position = c + Character.right * .04f;
        }
    }
}
