/*
 * Runs the in-world effects of the tiefling abilities: a fireball projectile, a smoke cloud, a
 * burning ash field and a per-player RPC relay. The fireball sweeps a sphere along its path each
 * frame and, on the casting client only, hands the impact point to
 * LNE_TieflingInfernalSystem.Explode. Visual copies on other clients just vanish. Smoke clouds
 * register in a shared static Active list, which the static queries Blocks, Affect, Inside and
 * EnemyCloudAt read. End or OnDestroy removes a cloud from that list. The ash field burns on
 * half-second ticks. The relay registers one RPC on the player's network view and forwards
 * payloads to LNE_TieflingInfernalSystem.Receive.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_TieflingFireball : MonoBehaviour
    {
        private Player _owner;
        private Vector3 _velocity;
        private Vector3 _direction;
        private float _dieAt;
        private float _castRadius;
        /// <summary>
        /// When true, this instance resolves damage and explosions; when false it is a visual copy
        /// that passes through players and never explodes.
        /// </summary>
        private bool _authoritative;
        private LNE_TieflingInfernalSystem.FireballStats _stats;
        private GameObject _trail;
        /// <summary>
        /// Cached layer mask, computed lazily by Mask(); zero means it has not been computed yet.
        /// </summary>
        private static int _mask;

        /// <summary>
        /// Builds a self-moving ball with a fixed three-second lifetime. The cast radius is 45% of
        /// the diameter with a floor of 0.08, so a 0.5 diameter gives 0.225. If the trail VFX
        /// throws, the warning is logged and the ball still flies without a trail.
        /// </summary>
        internal static void Spawn(
            Player owner,
            Vector3 start,
            Vector3 velocity,
            LNE_TieflingInfernalSystem.FireballStats stats,
            bool authoritative)
        {
            GameObject go = new GameObject(
                authoritative ? "LNE_TieflingFireball" : "LNE_TieflingFireballVisual");
            go.transform.position = start;
            LNE_TieflingFireball ball = go.AddComponent<LNE_TieflingFireball>();
            ball._owner = owner;
            ball._velocity = velocity;
            // A near-zero velocity falls back to world forward, so a later explosion still gets a
            // usable direction.
            ball._direction = velocity.sqrMagnitude > 0.001f
                ? velocity.normalized
                : Vector3.forward;
            ball._dieAt = Time.time + 3f;
            ball._stats = stats;
            ball._authoritative = authoritative;
            ball._castRadius = Mathf.Max(0.08f, stats.Diameter * 0.45f);
            try
            {
                ball._trail = LNE_TieflingVfx.Projectile(go.transform, stats.Diameter);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Tiefling] Bola lanzada: " + ex.Message);
            }
        }

        private static int Mask()
        {
            if (_mask == 0)
                _mask = LayerMask.GetMask(new string[]
                {
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                    "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv"
                });
            return _mask;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (Time.time >= _dieAt)
            {
                Finish(transform.position, null);
                return;
            }
            Vector3 from = transform.position;
            // Once the ball is 0.15 below water level it fizzles, and Finish runs with fizzled
            // set, so no explosion is resolved.
            if (ZoneSystem.instance != null &&
                from.y < ZoneSystem.instance.m_waterLevel - 0.15f)
            {
                LNE_TieflingVfx.Fizzle(from);
                Finish(from, null, true); // la lava se apaga en agua
                return;
            }
            // The gravity here is 3 units/s² and is applied before the step. At 60 fps (dt ≈
            // 0.0167) that adds about 0.05 of downward speed per frame.
            _velocity += Vector3.down * 3f * dt;
            Vector3 step = _velocity * dt;
            float distance = step.magnitude;
            // A negligible step leaves the ball where it is for this frame.
            if (distance <= 0.0001f) return;
            Vector3 dir = step / distance;
            _direction = dir;
            // Sweeping the whole frame's step, instead of testing only the new position, keeps
            // fast balls from skipping through thin colliders.
            RaycastHit[] hits = Physics.SphereCastAll(
                from,
                _castRadius,
                dir,
                distance,
                Mask(),
                QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                // SphereCastAll returns hits in no particular order. Sorting by distance makes the
                // first valid hit in the loop the real impact.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    Transform ht = hit.collider.transform;
                    if (ht == transform || ht.IsChildOf(transform)) continue; // estela
                    Character ch = null;
                    try
                    {
                        ch = hit.collider.GetComponentInParent<Character>();
                    }
                    catch
                    {
                    }
                    if (ch != null && ch == _owner) continue; // nunca al lanzador
                    // Unity reports a zero point for colliders already overlapping the sphere at
                    // the start of the sweep. The fallback then uses the origin plus the hit
                    // distance along the direction.
                    Vector3 impact = hit.point != Vector3.zero
                        ? hit.point
                        : from + dir * Mathf.Max(0f, hit.distance);
                    if (ch != null)
                    {
                        if (_authoritative)
                        {
                            // A character the owner may not damage is skipped, so the ball flies
                            // on past it instead of stopping.
                            if (!LNE_TieflingInfernalSystem.CanDamage(_owner, ch)) continue;
                            Finish(impact, ch);
                            return;
                        }
                        // Visual local: cruza a los jugadores sin desvanecerse.
                        if (ch is Player) continue;
                    }
                    // Any surface, or a non-player creature seen by a visual copy, ends the ball
                    // here with no direct target.
                    Finish(impact, null);
                    return;
                }
            }
            // The ball only advances when nothing in the sweep stopped it.
            transform.position = from + step;
        }

        // El estallido se resuelve solo en el cliente que lanzó la bola.
        private void Finish(Vector3 point, Character direct, bool fizzled = false)
        {
            if (_authoritative && !fizzled && _owner != null)
            {
                try
                {
                    LNE_TieflingInfernalSystem.Explode(_owner, point, _direction, _stats, direct, false);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[LNE Tiefling] Explosión: " + ex.Message);
                }
            }
            if (_trail != null)
            {
                _trail.transform.SetParent(null, true);
                LNE_RaceVfxKit.Release(_trail, 1.2f);
                _trail = null;
            }
            Destroy(gameObject);
        }
    }

    // Humo negro que engaña a la mirada: las criaturas comunes que la
    // cruzan (o están dentro, o persiguen a alguien dentro) pierden el
    // objetivo; los bosses lo ignoran. Además ralentiza a quien está
    // dentro y, si tiene quemadura, daña a los enemigos.
    internal sealed class LNE_TieflingSmokeCloud : MonoBehaviour
    {
        /// <summary>
        /// Shared registry of live clouds that the static queries read. Create adds to it; End and
        /// OnDestroy remove from it.
        /// </summary>
        internal static readonly List<LNE_TieflingSmokeCloud> Active =
            new List<LNE_TieflingSmokeCloud>();
        /// <summary>
        /// Caches, by transform instance ID, whether a watcher is a boss. It is cleared whenever
        /// the last cloud leaves Active.
        /// </summary>
        private static readonly Dictionary<int, bool> BossCache = new Dictionary<int, bool>();
        /// <summary>
        /// The -1 start value never matches a real amount, so ApplySlow builds the template on its
        /// first call.
        /// </summary>
        private static float _slowAmount = -1f;
        private const float BlindDistance = 2.5f; // cuerpo a cuerpo: el humo no oculta
        private float _radius;
        private float _endAt;
        private float _slow;
        private float _burn;
        private float _nextBurn;
        private bool _authoritative;
        private bool _ending;
        private Player _owner;
        private const string SlowName = "SE_LNE_TieflingSmokeSlow";
        private static SE_Stats _slowTemplate;

        /// <summary>
        /// Radius and duration are floored at 1, slow is clamped to 0–0.9, and burn is floored at
        /// 0. The first burn tick comes 0.5 s after creation. The cloud joins Active even if its
        /// VFX fails.
        /// </summary>
        internal static void Create(
            Player owner,
            Vector3 ground,
            float radius,
            float duration,
            float slow,
            float burnDps,
            bool authoritative)
        {
            GameObject host = new GameObject("LNE_TieflingSmokeCloud");
            host.transform.position = ground;
            LNE_TieflingSmokeCloud cloud = host.AddComponent<LNE_TieflingSmokeCloud>();
            cloud._owner = owner;
            cloud._authoritative = authoritative;
            cloud._radius = Mathf.Max(1f, radius);
            cloud._endAt = Time.time + Mathf.Max(1f, duration);
            cloud._slow = Mathf.Clamp(slow, 0f, 0.9f);
            cloud._burn = Mathf.Max(0f, burnDps);
            cloud._nextBurn = Time.time + 0.5f;
            try
            {
                LNE_TieflingVfx.SmokeCloud(host.transform, cloud._radius, cloud._burn > 0f);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Tiefling] Humo: " + ex.Message);
            }
            Active.Add(cloud);
        }

        /// <summary>
        /// Tests a vertical cylinder around the cloud center: horizontal distance within the
        /// radius, and height from 1.5 below the center to radius + 1.5 above it. With a radius of
        /// 4, that means y offsets between -1.5 and 5.5.
        /// </summary>
        internal bool Contains(Vector3 point)
        {
            Vector3 delta = point - transform.position;
            return delta.x * delta.x + delta.z * delta.z <= _radius * _radius &&
                   delta.y > -1.5f &&
                   delta.y < _radius + 1.5f;
        }

        /// <summary>
        /// Projects the point one unit above the center onto segment a–b, with t clamped to the
        /// segment. It reports a crossing when that closest point lies within 90% of the radius. A
        /// zero-length segment uses a itself.
        /// </summary>
        private bool Crosses(Vector3 a, Vector3 b)
        {
            Vector3 mid = transform.position + Vector3.up;
            Vector3 ab = b - a;
            float d2 = ab.sqrMagnitude;
            float t = d2 > 0.0001f ? Mathf.Clamp01(Vector3.Dot(mid - a, ab) / d2) : 0f;
            Vector3 closest = a + ab * t;
            float reach = _radius * 0.9f;
            return (closest - mid).sqrMagnitude <= reach * reach;
        }

        /// <summary>
        /// Returns true when a cloud contains either end of the sight line or lies across it, the
        /// two are more than 2.5 m apart, and the watcher is not a boss. The boss lookup only runs
        /// after a crossing is found, and its result is cached.
        /// </summary>
        internal static bool Blocks(Transform me, Character target)
        {
            if (Active.Count == 0 || me == null || target == null) return false;
            Vector3 from = me.position;
            Vector3 to = target.transform.position;
            // Cuerpo a cuerpo: el humo no oculta, el combate se resuelve a la vista.
            if ((from - to).sqrMagnitude <= BlindDistance * BlindDistance) return false;
            bool crosses = false;
            for (int i = 0; i < Active.Count; i++)
            {
                LNE_TieflingSmokeCloud cloud = Active[i];
                if (cloud == null) continue;
                if (!cloud.Contains(from) && !cloud.Contains(to) &&
                    !cloud.Crosses(from, to))
                    continue;
                crosses = true;
                break;
            }
            if (!crosses) return false;
            int key = me.GetInstanceID();
            if (!BossCache.TryGetValue(key, out bool isBoss))
            {
                Character c = null;
                try { c = me.GetComponent<Character>(); }
                catch { }
                isBoss = c != null && c.IsBoss();
                BossCache[key] = isBoss;
            }
            return !isBoss;
        }

        /// <summary>
        /// Returns the first cloud still running, owned by another player and containing the point,
        /// and only when both owner and victim have PvP enabled. A cloud whose PvP check throws is
        /// skipped.
        /// </summary>
        internal static LNE_TieflingSmokeCloud EnemyCloudAt(Player victim, Vector3 point)
        {
            if (victim == null) return null;
            for (int i = 0; i < Active.Count; i++)
            {
                LNE_TieflingSmokeCloud cloud = Active[i];
                if (cloud == null || cloud._ending || cloud._owner == null ||
                    cloud._owner == victim || !cloud.Contains(point))
                    continue;
                try
                {
                    if (cloud._owner.IsPVPEnabled() && victim.IsPVPEnabled())
                        return cloud;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike EnemyCloudAt, this ignores ownership and PvP: any registered cloud containing the
        /// point counts.
        /// </summary>
        internal static bool Inside(Vector3 point)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                if (Active[i] != null && Active[i].Contains(point))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the strongest slow of all overlapping clouds instead of adding them, so 0.3 and 0.5
        /// give 0.5. The target check runs even outside a cloud, because Blocks also catches sight
        /// lines crossing one; a blocked MonsterAI loses its creature target.
        /// </summary>
        internal static void Affect(Character character, Vector3 position)
        {
            float slow = 0f;
            bool inside = false;
            for (int i = 0; i < Active.Count; i++)
            {
                LNE_TieflingSmokeCloud cloud = Active[i];
                if (cloud == null || !cloud.Contains(position)) continue;
                inside = true;
                slow = Mathf.Max(slow, cloud._slow);
            }
            if (inside && slow > 0.001f) ApplySlow(character, slow);
            MonsterAI ai = character.GetBaseAI() as MonsterAI;
            Character target = ai != null ? ai.m_targetCreature : null;
            if (target != null && Blocks(character.transform, target))
                ai.m_targetCreature = null;
        }

        /// <summary>
        /// One shared SE_Stats template is rebuilt only when the requested amount differs from the
        /// last one. Its TTL is one second, so the slow lasts only while Affect keeps reapplying
        /// it. Any failure is swallowed.
        /// </summary>
        private static void ApplySlow(Character character, float amount)
        {
            try
            {
                SEMan sem = character.GetSEMan();
                if (sem == null) return;
                if (_slowTemplate == null || !Mathf.Approximately(_slowAmount, amount))
                {
                    _slowTemplate = ScriptableObject.CreateInstance<SE_Stats>();
                    _slowTemplate.name = SlowName;
                    _slowTemplate.m_name = LNE_Localization.Select("Humo del Abismo", "Abyssal Smoke");
                    _slowTemplate.m_ttl = 1f;
                    _slowTemplate.m_speedModifier = -amount;
                    _slowAmount = amount;
                }
                sem.AddStatusEffect(_slowTemplate, true, 0, 0f, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expiry is checked on every client, but burning only happens on the authoritative one,
        /// once per second after the first 0.5 s delay.
        /// </summary>
        private void Update()
        {
            if (_ending) return;
            float now = Time.time;
            if (now >= _endAt)
            {
                End();
                return;
            }
            if (!_authoritative || _burn <= 0f || now < _nextBurn) return;
            _nextBurn = now + 1f;
            Burn();
        }

        /// <summary>
        /// Candidates come from a sphere one unit above the center with radius + 1, then are
        /// filtered by the cylinder test and CanDamage. Since ticks are one second apart, each hit
        /// deals _burn, the damage per second. The hit count is reported only when the owner is the
        /// local player.
        /// </summary>
        private void Burn()
        {
            if (_owner == null || _owner.IsDead()) return;
            int hits = 0;
            foreach (Character ch in LNE_TieflingInfernalSystem.CharactersNear(
                         transform.position + Vector3.up, _radius + 1f))
            {
                if (!Contains(ch.transform.position) ||
                    !LNE_TieflingInfernalSystem.CanDamage(_owner, ch))
                    continue;
                LNE_TieflingInfernalSystem.ApplyFire(_owner, ch, _burn,
                    ch.GetCenterPoint(), Vector3.up, 0f, 1f);
                hits++;
            }
            if (_owner == Player.m_localPlayer)
                LNE_TieflingInfernalSystem.SmokeBurned(hits);
        }

        /// <summary>
        /// Removing the cloud from Active right away stops slowing, blinding and EnemyCloudAt,
        /// while SoftRelease fades the visuals over 4 s. Setting _ending stops Update from ending
        /// the cloud twice.
        /// </summary>
        private void End()
        {
            _ending = true;
            Active.Remove(this);
            if (Active.Count == 0) BossCache.Clear();
            LNE_GlyphVfx.SoftRelease(gameObject, 4f);
        }

        /// <summary>
        /// Covers destruction paths that never went through End. Removing an entry that is already
        /// gone does nothing.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
            if (Active.Count == 0) BossCache.Clear();
        }
    }

    // Suelo ardiente: quema a quien esté dentro, hasta dos metros de
    // altura. Marca temporal.
    internal sealed class LNE_TieflingAshField : MonoBehaviour
    {
        private Player _owner;
        private float _radius;
        private float _endAt;
        private float _dps;
        private float _next;

        /// <summary>
        /// The field is snapped to the ground point and has no VFX of its own. Radius and duration
        /// are floored at 0.5, and the first tick comes 0.5 s in. Unlike the smoke cloud, there is
        /// no authoritative flag, so every spawned field applies damage.
        /// </summary>
        internal static void Spawn(
            Player owner,
            Vector3 point,
            float radius,
            float duration,
            float dps)
        {
            GameObject host = new GameObject("LNE_TieflingAshField");
            host.transform.position = LNE_RaceVfxKit.GroundPoint(point);
            LNE_TieflingAshField field = host.AddComponent<LNE_TieflingAshField>();
            field._owner = owner;
            field._radius = Mathf.Max(0.5f, radius);
            field._endAt = Time.time + Mathf.Max(0.5f, duration);
            field._dps = Mathf.Max(0f, dps);
            field._next = Time.time + 0.5f;
        }

        // Aquí solo se hace la quemadura, un latido cada medio segundo.
        private void Update()
        {
            // The field destroys itself once expired or when the owner reference is gone.
            float now = Time.time;
            if (now >= _endAt || _owner == null)
            {
                Destroy(gameObject);
                return;
            }
            if (now < _next) return;
            _next = now + 0.5f;
            Vector3 p = transform.position;
            foreach (Character ch in LNE_TieflingInfernalSystem.CharactersNear(p, _radius))
            {
                Vector3 d = ch.transform.position - p;
                // Only characters from 1.5 below to 2 above the field's ground point, and ones the
                // owner may damage, are burned.
                if (d.y > 2f || d.y < -1.5f || !LNE_TieflingInfernalSystem.CanDamage(_owner, ch))
                    continue;
                // Half the dps per half-second tick gives the full rate per second: dps 10 means 5
                // per tick.
                LNE_TieflingInfernalSystem.ApplyFire(_owner, ch, _dps * 0.5f,
                    ch.GetCenterPoint(), Vector3.up, 0f, 1f);
            }
        }
    }

    // Retransmisión de los efectos del tiflin a todas las máquinas por RPC.
    internal sealed class LNE_TieflingRelay : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// The network view the RPC was last registered on. When the player's view changes or first
        /// becomes valid, registration happens again. It is set even if Register threw, so a
        /// failing view is not retried.
        /// </summary>
        private ZNetView _registered;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            // Polling every frame covers a network view that becomes valid after Awake.
            TryRegister();
        }

        private void TryRegister()
        {
            ZNetView nv = _player != null ? _player.m_nview : null;
            if (nv == null || !nv.IsValid() || _registered == nv) return;
            try
            {
                nv.Register<string>("LNE_Tiefling_Fx_V1", RPC_Fx);
            }
            catch
            {
            }
            _registered = nv;
        }

        /// <summary>
        /// Only the owner of the player's network view broadcasts. Calls on other clients, or
        /// before the view is valid, are dropped silently.
        /// </summary>
        internal void Send(string payload)
        {
            TryRegister();
            ZNetView nv = _player != null ? _player.m_nview : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            try
            {
                nv.InvokeRPC(ZNetView.Everybody, "LNE_Tiefling_Fx_V1", payload);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The sender ID is ignored; the payload is interpreted for the player this relay sits on.
        /// Errors are logged, not thrown.
        /// </summary>
        private void RPC_Fx(long sender, string payload)
        {
            try
            {
                LNE_TieflingInfernalSystem.Receive(_player, payload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Tiefling] RPC: " + ex.Message);
            }
        }
    }
}
