/*
 * Provides four ground-effect components: a consecration zone, a delayed judgment strike, a
 * component that pins a body in place, and a relay that sends effect payloads over a player's
 * network view. Damage is applied only by instances created as authoritative. Consecration healing
 * runs on every instance, but it touches only the local player and tamed creatures whose network
 * view this client owns, so each character is healed by a single machine. Live consecration zones
 * are kept in a static list that Inside queries. End and OnDestroy both take a zone out of that
 * list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_DraeneiConsecration : MonoBehaviour
    {
        /// <summary>
        /// Registry of live zones. Create adds to it, and End and OnDestroy remove from it. Inside
        /// also skips zones that are ending, in case an entry lingers.
        /// </summary>
        internal static readonly List<LNE_DraeneiConsecration> Active = new List<LNE_DraeneiConsecration>();

        private Player _owner;
        /// <summary>
        /// When false, the zone only shows visuals and does local healing. It never applies damage.
        /// </summary>
        private bool _authoritative;
        /// <summary>
        /// Set once by End. From then on Update does nothing and Inside ignores the zone while its
        /// visual fades.
        /// </summary>
        private bool _ending;
        private bool _cleanse;
        private float _radius;
        private float _endAt;
        /// <summary>
        /// Fraction of maximum health restored on each heal tick, not a flat amount.
        /// </summary>
        private float _heal;
        private float _dps;
        private float _nextDamage;
        private float _nextHeal;

        /// <summary>
        /// Inputs are clamped: radius and duration to at least 0.5, heal and dps to at least zero.
        /// The first damage tick comes 0.25 s after creation and the first heal 0.5 s after. A
        /// failure in the visual is only logged, so the zone is still registered.
        /// </summary>
        internal static void Create(Player owner, Vector3 ground, float radius, float duration, float healPerSecond, bool cleanse, float dps, bool authoritative)
        {
            GameObject zoneObject = new GameObject("LNE_DraeneiConsecration");
            zoneObject.transform.position = ground;
            LNE_DraeneiConsecration zone = zoneObject.AddComponent<LNE_DraeneiConsecration>();
            zone._owner = owner;
            zone._authoritative = authoritative;
            zone._radius = Mathf.Max(0.5f, radius);
            zone._endAt = Time.time + Mathf.Max(0.5f, duration);
            zone._heal = Mathf.Max(0f, healPerSecond);
            zone._cleanse = cleanse;
            zone._dps = Mathf.Max(0f, dps);
            zone._nextDamage = Time.time + 0.25f;
            zone._nextHeal = Time.time + 0.5f;
            try
            {
                LNE_DraeneiVfx.Consecration(zoneObject.transform, zone._radius);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Draenei] Consagración: " + ex.Message);
            }
            Active.Add(zone);
        }

        /// <summary>
        /// Tests a vertical cylinder around the zone's position. The horizontal distance must be
        /// within the radius, and the height offset must lie between -1.5 and 3. For example, with
        /// radius 4 and an offset of (3, 2, 2): 9 + 4 = 13 ≤ 16 and y = 2 is in range, so the point
        /// is inside.
        /// </summary>
        internal bool Contains(Vector3 point)
        {
            Vector3 offset = point - transform.position;
            return offset.x * offset.x + offset.z * offset.z <= _radius * _radius && offset.y > -1.5f && offset.y < 3f;
        }

        internal static bool Inside(Vector3 point)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                if (Active[i] != null && !Active[i]._ending && Active[i].Contains(point))
                {
                    return true;
                }
            }
            return false;
        }

        private void Update()
        {
            if (_ending)
            {
                return;
            }
            float now = Time.time;
            if (now >= _endAt)
            {
                End();
                return;
            }
            // Damage ticks every 0.5 s for half the dps, so dps 20 gives 10 per tick. The schedule
            // advances even when the owner is dead, so those ticks are skipped rather than queued.
            if (_authoritative && _dps > 0f && now >= _nextDamage)
            {
                _nextDamage = now + 0.5f;
                if (_owner != null && !_owner.IsDead())
                {
                    // Candidates are gathered around a point one unit up with a radius one unit
                    // wider. Contains then makes the cylinder the final test.
                    foreach (Character target in LNE_DraeneiNaaruSystem.CharactersNear(transform.position + Vector3.up, _radius + 1f))
                    {
                        if (Contains(target.transform.position))
                        {
                            LNE_DraeneiNaaruSystem.ApplyHoly(_owner, target, _dps * 0.5f, transform.position, 0f);
                        }
                    }
                }
            }
            // Healing does not check _authoritative. Instead, HealHere limits itself to characters
            // this client is responsible for.
            if (now >= _nextHeal)
            {
                _nextHeal = now + 1f;
                HealHere();
            }
        }

        private void HealHere()
        {
            if (_heal <= 0f && !_cleanse)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            // Only the local player is healed here, so each client heals its own player. Friendly
            // stops the zone from helping PvP opponents of the owner.
            if (local != null && !local.IsDead() && Contains(local.transform.position) && Friendly(local))
            {
                if (_heal > 0f)
                {
                    try
                    {
                        // For example, a heal fraction of 0.05 on 200 maximum health restores 10
                        // health per second.
                        local.Heal(local.GetMaxHealth() * _heal, true);
                    }
                    catch
                    {
                    }
                }
                if (_cleanse)
                {
                    LNE_DraeneiNaaruSystem.CleanseCharacter(local);
                }
            }
            List<Character> characters = Character.GetAllCharacters();
            if (characters == null)
            {
                return;
            }
            foreach (Character character in characters)
            {
                // Players are skipped because each one is handled only by its own client in the
                // block above.
                if (character == null || character is Player || character.IsDead() || !Contains(character.transform.position))
                {
                    continue;
                }
                try
                {
                    // Only tamed creatures whose network view this client owns are affected, so
                    // each creature is healed once, by its owner. Any exception just skips that
                    // character.
                    if (!character.IsTamed() || character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner())
                    {
                        continue;
                    }
                    if (_heal > 0f)
                    {
                        character.Heal(character.GetMaxHealth() * _heal, true);
                    }
                    if (_cleanse)
                    {
                        LNE_DraeneiNaaruSystem.CleanseCharacter(character);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A missing owner, or the owner themselves, counts as friendly. Otherwise the target is
        /// hostile only when both players have PvP enabled, and any error counts as friendly.
        /// </summary>
        private bool Friendly(Player target)
        {
            if (_owner == null || target == _owner)
            {
                return true;
            }
            try
            {
                return !_owner.IsPVPEnabled() || !target.IsPVPEnabled();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The zone is unregistered at once so it stops counting for Inside. The object itself is
        /// handed to SoftRelease with a 2-second value, and OnDestroy removes it from the list
        /// again.
        /// </summary>
        private void End()
        {
            _ending = true;
            Active.Remove(this);
            LNE_GlyphVfx.SoftRelease(gameObject, 2f);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
        }
    }

    internal sealed class LNE_DraeneiJudgment : MonoBehaviour
    {
        private Player _owner;
        private bool _authoritative;
        private bool _done;
        private float _radius;
        private float _damage;
        private float _at;

        /// <summary>
        /// The delay is clamped to zero or more. The mark visual gets at least 0.05 s so it is
        /// never given a zero duration. Judgments are not kept in any registry.
        /// </summary>
        internal static void Spawn(Player owner, Vector3 ground, float radius, float delay, float damage, bool authoritative)
        {
            GameObject markObject = new GameObject("LNE_DraeneiJudgment");
            markObject.transform.position = ground;
            LNE_DraeneiJudgment judgment = markObject.AddComponent<LNE_DraeneiJudgment>();
            judgment._owner = owner;
            judgment._authoritative = authoritative;
            judgment._radius = Mathf.Max(0.5f, radius);
            judgment._damage = Mathf.Max(0f, damage);
            judgment._at = Time.time + Mathf.Max(0f, delay);
            try
            {
                LNE_DraeneiVfx.JudgmentMark(ground, judgment._radius, Mathf.Max(0.05f, delay));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Draenei] Juicio: " + ex.Message);
            }
        }

        private void Update()
        {
            // Fires exactly once, on the first frame at or after the scheduled time.
            if (_done || Time.time < _at)
            {
                return;
            }
            _done = true;
            Vector3 center = transform.position;
            try
            {
                LNE_DraeneiVfx.JudgmentStrike(center, _radius);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Draenei] Juicio: " + ex.Message);
            }
            if (_authoritative && _owner != null && _damage > 0f)
            {
                // Targets come from a sphere half a unit wider than the radius, then a vertical
                // band of -2 to 4 filters them. There is no further horizontal cylinder test here,
                // unlike in the consecration zone.
                foreach (Character target in LNE_DraeneiNaaruSystem.CharactersNear(center + Vector3.up, _radius + 0.5f))
                {
                    Vector3 offset = target.transform.position - center;
                    if (offset.y > 4f || offset.y < -2f)
                    {
                        continue;
                    }
                    LNE_DraeneiNaaruSystem.ApplyHoly(_owner, target, _damage, center, 30f);
                }
            }
            // The short delay lets this frame's strike work finish before the object goes away.
            Destroy(gameObject, 0.1f);
        }
    }

    internal sealed class LNE_DraeneiHold : MonoBehaviour
    {
        /// <summary>
        /// World position to hold the object at. The zero vector means no pin is applied.
        /// </summary>
        internal Vector3 Position;

        private Rigidbody _body;

        private void Awake()
        {
            Character character = GetComponent<Character>();
            // Prefers the Character's own body and falls back to a Rigidbody on the same object.
            _body = character != null ? character.m_body : GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            Pin();
        }

        /// <summary>
        /// Pinning again after every other Update overrides any movement made during the frame,
        /// just as FixedUpdate overrides physics steps.
        /// </summary>
        private void LateUpdate()
        {
            Pin();
        }

        private void Pin()
        {
            if (Position == Vector3.zero)
            {
                return;
            }
            if (_body != null)
            {
                // Clearing both velocities keeps physics from carrying the body away between pins.
                _body.velocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
                _body.position = Position;
            }
            transform.position = Position;
        }
    }

    internal sealed class LNE_DraeneiRelay : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// The view the RPC was registered on. Registration happens once per view and again if the
        /// player's view changes.
        /// </summary>
        private ZNetView _registered;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            TryRegister();
        }

        /// <summary>
        /// Retried every frame because the view may not be valid yet in Awake. _registered is set
        /// even when Register throws, so a failed registration is not retried for that view.
        /// </summary>
        private void TryRegister()
        {
            ZNetView view = _player != null ? _player.m_nview : null;
            if (view == null || !view.IsValid() || _registered == view)
            {
                return;
            }
            try
            {
                view.Register<string>("LNE_Draenei_Fx_V1", new Action<long, string>(RPC_Fx));
            }
            catch
            {
            }
            _registered = view;
        }

        /// <summary>
        /// Only the owner of the player's view broadcasts, and it sends to everybody. Failures are
        /// ignored silently.
        /// </summary>
        internal void Send(string payload)
        {
            TryRegister();
            ZNetView view = _player != null ? _player.m_nview : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            try
            {
                view.InvokeRPC(ZNetView.Everybody, "LNE_Draenei_Fx_V1", new object[] { payload });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each peer hands the payload to the system with the player this relay is attached to as
        /// context. The sender id is not used.
        /// </summary>
        private void RPC_Fx(long sender, string payload)
        {
            try
            {
                LNE_DraeneiNaaruSystem.Receive(_player, payload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Draenei] RPC: " + ex.Message);
            }
        }
    }
}
