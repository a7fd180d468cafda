/*
 * Simulates a thrown boulder and relays its throw across the network. Each physics tick the
 * projectile adds extra gravity to its velocity and sphere-casts along that tick's step for the
 * nearest collider other than its owner or itself. On a hit it applies damage only when created
 * authoritative, then spawns impact effects and destroys itself; it also removes itself after
 * eight seconds. The relay registers two string RPCs on the player's network view, retrying every
 * frame until the view is valid, and sends throw and animation payloads to everybody. Receivers
 * ignore messages for the local player and pass decoded values to LNE_JotunBoulderSystem.
 */
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_JotunBoulderProjectile : MonoBehaviour
    {
        private Player _owner;
        private Vector3 _velocity;
        private float _diameter;
        private float _directDamage;
        private float _areaDamage;
        private float _impactRadius;
        private float _knockback;
        private float _stagger;
        /// <summary>
        /// Only when true does a hit call ResolveImpact; otherwise the impact still shows effects
        /// and destroys the boulder.
        /// </summary>
        private bool _authoritative;
        private bool _initialized;
        private float _dieAt;

        internal void Initialize(Player owner, Vector3 velocity, float diameter, float directDamage, float areaDamage, float impactRadius, float knockback, float stagger, bool authoritative)
        {
            _owner = owner;
            _velocity = velocity;
            // Clamped to 0.5–4, so a diameter of 6 becomes 4; this also bounds the cast radius
            // computed each tick.
            _diameter = Mathf.Clamp(diameter, 0.5f, 4f);
            _directDamage = directDamage;
            _areaDamage = areaDamage;
            _impactRadius = impactRadius;
            _knockback = knockback;
            _stagger = stagger;
            _authoritative = authoritative;
            // Lifetime cap, so a boulder that never hits anything is removed eight seconds after
            // Initialize.
            _dieAt = Time.time + 8f;
            _initialized = true;
        }

        private void FixedUpdate()
        {
            // FixedUpdate does nothing until Initialize has run.
            if (!_initialized) return;
            if (Time.time >= _dieAt)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            float dt = Time.fixedDeltaTime;
            Vector3 pos = transform.position;
            // Gravity is scaled by 1.1 and applied before the step is taken, so this tick's move
            // already uses the updated velocity.
            _velocity += Physics.gravity * 1.1f * dt;
            Vector3 step = _velocity * dt;
            float dist = step.magnitude;

            // Skips the cast for a near-zero step, which also avoids dividing by zero when
            // normalizing.
            if (dist > 0.0001f)
            {
                Vector3 dir = step / dist;
                // Cast radius is 30% of the diameter clamped to 0.3–0.85: a diameter of 2 gives
                // 0.6, 4 gives 1.2 capped to 0.85, and 0.5 gives 0.15 raised to 0.3.
                float radius = Mathf.Clamp(_diameter * 0.30f, 0.30f, 0.85f);
                RaycastHit[] hits = Physics.SphereCastAll(pos, radius, dir, dist, ~0, QueryTriggerInteraction.Ignore);
                RaycastHit? best = null;
                float bestDist = float.MaxValue;
                // SphereCastAll results are unordered, so the loop keeps the smallest distance
                // while skipping the owner's and the boulder's own hierarchies.
                foreach (RaycastHit hit in hits)
                {
                    Collider col = hit.collider;
                    if (col == null) continue;
                    if (_owner != null && (col.transform == _owner.transform || col.transform.IsChildOf(_owner.transform))) continue;
                    if (col.transform == transform || col.transform.IsChildOf(transform)) continue;
                    if (hit.distance >= bestDist) continue;
                    best = hit;
                    bestDist = hit.distance;
                }
                if (best.HasValue)
                {
                    RaycastHit hit = best.Value;
                    // Unity reports a zero point for colliders already overlapping at the start of
                    // the sweep, so the contact is then estimated along the travel direction.
                    Vector3 contact = hit.point != Vector3.zero ? hit.point : pos + dir * Mathf.Max(0f, hit.distance);
                    Character target = null;
                    WearNTear building = null;
                    // A failed lookup leaves target and building null; the impact still resolves
                    // at the contact point.
                    try
                    {
                        if (hit.collider != null)
                        {
                            target = hit.collider.GetComponentInParent<Character>();
                            building = hit.collider.GetComponentInParent<WearNTear>();
                        }
                    }
                    catch { }

                    if (_authoritative && _owner != null)
                    {
                        LNE_JotunBoulderSystem.ResolveImpact(_owner, contact, dir, target, building, _diameter, _directDamage, _areaDamage, _impactRadius, _knockback, _stagger);
                    }
                    LNE_JotunBoulderSystem.SpawnImpactFx(contact, dir, _diameter);
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
            }

            transform.position = pos + step;
            // Spins only above a speed of 0.1 units per second (squared magnitude 0.01).
            if (_velocity.sqrMagnitude > 0.01f)
            {
                transform.Rotate(Vector3.right, 360f * dt, Space.Self);
                transform.Rotate(Vector3.up, 180f * dt, Space.World);
            }
        }
    }

    internal sealed class LNE_JotunBoulderNetworkRelay : MonoBehaviour
    {
        private Player _player;
        private bool _registered;

        internal void Initialize(Player player)
        {
            // Keeps the first player; later calls only retry registration.
            if (_player == null) _player = player;
            TryRegister();
        }

        private void Update()
        {
            if (!_registered) TryRegister();
        }

        private void TryRegister()
        {
            if (_registered || _player == null || _player.m_nview == null || !_player.m_nview.IsValid()) return;
            try
            {
                _player.m_nview.Register<string>(LNE_JotunBoulderSystem.GetVisualRpcName(), RPC_Visual);
                _player.m_nview.Register<string>(LNE_JotunBoulderSystem.GetAnimationRpcName(), RPC_Animation);
                // Set only after both Register calls return, so an exception leaves it false and
                // Update tries again.
                _registered = true;
            }
            catch { }
        }

        internal void Broadcast(Vector3 start, Vector3 velocity, float diameter)
        {
            TryRegister();
            if (!_registered || _player == null || _player.m_nview == null || !_player.m_nview.IsValid()) return;
            try
            {
                string payload = LNE_JotunBoulderSystem.SerializeVisual(start, velocity, diameter);
                _player.m_nview.InvokeRPC(ZNetView.Everybody, LNE_JotunBoulderSystem.GetVisualRpcName(), payload);
            }
            catch { }
        }

        internal void BroadcastAnimation(string action, float diameter)
        {
            TryRegister();
            if (!_registered || _player == null || _player.m_nview == null || !_player.m_nview.IsValid()) return;
            try
            {
                // Payload is "action|diameter" in round-trip invariant format, so receivers in any
                // locale parse the same number.
                string payload = action + "|" + diameter.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                _player.m_nview.InvokeRPC(ZNetView.Everybody, LNE_JotunBoulderSystem.GetAnimationRpcName(), payload);
            }
            catch { }
        }

        private void RPC_Animation(long sender, string payload)
        {
            if (_player == null || _player == Player.m_localPlayer || string.IsNullOrWhiteSpace(payload)) return;
            string[] parts = payload.Split('|');
            string action = parts.Length > 0 ? parts[0] : "";
            // Default for a missing field; a failed TryParse sets diameter to 0, not 1.5.
            float diameter = 1.5f;
            if (parts.Length > 1)
            {
                float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out diameter);
            }
            LNE_JotunBoulderSystem.HandleRemoteAnimation(_player, action, diameter);
        }

        private void RPC_Visual(long sender, string payload)
        {
            if (_player == null || _player == Player.m_localPlayer) return;
            Vector3 start;
            Vector3 velocity;
            float diameter;
            // Malformed payloads are dropped; the release is reported before the remote boulder is
            // created.
            if (!LNE_JotunBoulderSystem.TryDeserializeVisual(payload, out start, out velocity, out diameter)) return;
            LNE_JotunBoulderSystem.NotifyRemoteProjectileReleased(_player);
            LNE_JotunBoulderSystem.CreateRemoteProjectile(start, velocity, diameter);
        }
    }
}
