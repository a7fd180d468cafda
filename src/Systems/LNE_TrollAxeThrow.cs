/*
 * Lets a troll player throw an equipped one-handed axe with the secondary attack and have it fly
 * out and come back. A Harmony prefix on Humanoid.StartAttack catches the attack, and TryThrow
 * pays stamina and durability, plays the throw animation and arms a short release timer. The
 * per-player relay calls TickLocal every frame; once the timer expires it builds a text payload
 * and sends it by RPC to everybody. On each client, Receive parses the payload and Launch spawns
 * an LNE_TrollThrownAxe copy of the equipped model, hiding the real model under a reference count.
 * The flying copy sweeps a sphere each frame and hits each character once, with damage applied
 * only on the owner's client. When it ends it restores the model and, for the local player, starts
 * the cooldown.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    // Hacha arrojadiza del troll: con un hacha de una mano en la derecha (y sin
    // otra hacha en la izquierda), el ataque secundario la hace VOLAR.
    //
    // El vuelo es un objeto VISUAL: una copia del modelo real del hacha
    // equipada que gira mientras vuela, avanza en línea recta hasta su
    // alcance o hasta chocar, y vuelve a la mano del lanzador. Cada objetivo
    // recibe como mucho un golpe por vuelo.
    //
    // RED: el dueño lanza y aplica el daño en local; la salida viaja por RPC
    // a todos. Daño = el del hacha * factor de habilidad * multiplicador
    // (ida / vuelta), pasado por ModifyAttack.
    [HarmonyPatch]
    internal static class LNE_TrollAxeThrow
    {
        /// <summary>
        /// RPC name registered by the relay on each player's ZNetView; sending and receiving both
        /// use this exact string.
        /// </summary>
        internal const string Rpc = "LNE_TrollAxeThrow_v1";
        /// <summary>
        /// Seconds between the start of the throw animation and the moment TickLocal releases the
        /// axe.
        /// </summary>
        private const float ReleaseDelay = 0.3f;
        /// <summary>
        /// Time.time before which TryThrow refuses a new throw; OnLocalFlightEnd sets it once the
        /// last local flight ends.
        /// </summary>
        private static float _readyAt;
        /// <summary>
        /// Time.time of the pending release, or negative when none is pending; AttackPatch tests it
        /// with &gt; 0 to block attacks.
        /// </summary>
        private static float _releaseAt = -1f;
        /// <summary>
        /// Count of the local player's live flights: Launch increments it and OnLocalFlightEnd
        /// decrements it, never below zero.
        /// </summary>
        private static int _flying;
        /// <summary>
        /// Per-release counter written as the first payload field.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// Right-hand item at throw time; TickLocal aborts the release if a different item is
        /// equipped, and AttackPatch only blocks attacks while this item is still in hand.
        /// </summary>
        private static ItemDrop.ItemData _thrownItem;
        /// <summary>
        /// Zero doubles as "not built yet" for the lazily computed HitMask.
        /// </summary>
        private static int _hitMask;
        /// <summary>
        /// Animator trigger names in priority order; the first one the animator has is used.
        /// </summary>
        private static readonly string[] Triggers = new string[] { "throw_bomb", "spear_throw" };
        /// <summary>
        /// Keyed by animator controller instance id; a stored null records that no trigger matched,
        /// so the parameters are not scanned again.
        /// </summary>
        private static readonly Dictionary<int, string> TriggerByController = new Dictionary<int, string>();
        /// <summary>
        /// Per-model count of flights currently hiding it; the model is shown again only when its
        /// count falls to zero.
        /// </summary>
        private static readonly Dictionary<GameObject, int> Hidden = new Dictionary<GameObject, int>();

        /// <summary>
        /// Palette shared by the particle effects here and by the flight trail in
        /// LNE_TrollThrownAxe.
        /// </summary>
        internal static readonly Color Ember = new Color(1f, 0.5f, 0.18f, 1f);
        internal static readonly Color Blood = new Color(0.85f, 0.12f, 0.05f, 1f);
        internal static readonly Color Wind = new Color(1f, 0.9f, 0.78f, 1f);

        /// <summary>
        /// Single mask used both by the camera aim raycast and by every flight sphere cast.
        /// </summary>
        internal static int HitMask
        {
            get
            {
                // Built on first read and reused afterwards.
                if (_hitMask == 0)
                    _hitMask = LayerMask.GetMask(new[]
                    {
                        "Default", "static_solid", "Default_small", "piece", "terrain",
                        "vehicle", "character", "character_net", "character_ghost", "hitbox",
                        "character_noenv"
                    });

                return _hitMask;
            }
        }

        /// <summary>
        /// The feature counts as on when the config entry has not been bound.
        /// </summary>
        private static bool Enabled => LNE_TrollAxeThrowConfig.Enabled?.Value ?? true;

        /// <summary>
        /// Every tunable goes through this, so the hard-coded fallback applies while the entry is
        /// null.
        /// </summary>
        private static float Cfg(ConfigEntry<float> entry, float fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        /// <summary>
        /// Axes are recognised by skill type rather than item type; a null item or null shared data
        /// gives false.
        /// </summary>
        private static bool IsAxe(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Axes;
        }

        // 1 = se puede lanzar: hacha de una mano en la derecha (no de doble
        // hacha) y ninguna hacha en la izquierda. 0 = no.
        internal static int ThrowMode(Player player)
        {
            // Checks run in order and any failure returns 0. A one-handed axe in the right hand
            // with a shield in the left gives 1; an axe in each hand gives 0 because the left item
            // is an axe.
            if (player == null) return 0;

            ItemDrop.ItemData right = player.GetRightItem();
            if (!IsAxe(right)) return 0;
            // Weapons that use the dual-axe animation are excluded even when they are typed as
            // one-handed.
            if (right.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.DualAxes) return 0;
            if (right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return 0;

            ItemDrop.ItemData left = player.GetLeftItem();
            return IsAxe(left) ? 0 : 1;
        }

        internal static void ResetLocal()
        {
            // Called when the local player's relay is destroyed. _readyAt is left untouched, so a
            // cooldown that has already started keeps running.
            _releaseAt = -1f;
            _flying = 0;
            _thrownItem = null;
        }

        private static bool TryThrow(Player player)
        {
            // Refused during cooldown or in any state where attacking or moving is blocked; false
            // then becomes StartAttack's result.
            if (Time.time < _readyAt || player.IsDead() || player.InAttack() || player.InDodge() ||
                !player.CanMove() || player.IsStaggering() || player.IsKnockedBack() ||
                player.IsSwimming() || player.InPlaceMode() || player.IsSitting() ||
                player.InEmote() || player.IsTeleporting())
                return false;

            // Only reached after ThrowMode returned 1, so the right item is a non-null axe.
            ItemDrop.ItemData right = player.GetRightItem();
            if (right.m_shared.m_useDurability && right.m_durability <= 0f)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_broken");
                return false;
            }

            // Default cost is 12. While the tribal state is active it is scaled by (1 −
            // StaminaReduction), so a reduction of 0.25 gives 9.
            float stamina = Cfg(LNE_TrollAxeThrowConfig.Stamina, 12f);
            if (LNE_TrollTribalSystem.Local(player)?.Active == true)
                stamina *= 1f - LNE_TrollTribalConfig.StaminaReduction.Value;
            if (!player.HaveStamina(stamina))
            {
                // The flash is cosmetic only; any exception is swallowed so the refused throw
                // still returns false.
                try { Hud.instance?.StaminaBarEmptyFlash(); } catch { }
                return false;
            }

            // Stamina and durability are paid when the throw starts. If TickLocal later aborts the
            // release, they are not given back.
            player.UseStamina(stamina);
            if (right.m_shared.m_useDurability)
                right.m_durability = Mathf.Max(0f, right.m_durability - right.m_shared.m_useDurabilityDrain);
            player.FaceLookDirection();
            PlayThrowAnimation(player);
            // From here until TickLocal clears _releaseAt, AttackPatch cancels every attack.
            _releaseAt = Time.time + ReleaseDelay;
            _thrownItem = right;
            return true;
        }

        // Dispara el primer trigger de lanzamiento que tenga el animator del
        // jugador (throw_bomb / spear_throw); el resultado se guarda por controller.
        private static void PlayThrowAnimation(Player player)
        {
            try
            {
                Animator animator = player.m_animator;
                if (animator == null || animator.runtimeAnimatorController == null || player.m_zanim == null)
                    return;

                // The result is cached per controller, because different controllers can expose
                // different parameters.
                int instanceId = animator.runtimeAnimatorController.GetInstanceID();
                if (!TriggerByController.TryGetValue(instanceId, out string trigger))
                {
                    trigger = null;
                    // The outer loop follows the order of Triggers, so throw_bomb wins whenever
                    // both triggers exist.
                    foreach (string trigger2 in Triggers)
                    {
                        foreach (AnimatorControllerParameter parameter in animator.parameters)
                        {
                            if (parameter.type != AnimatorControllerParameterType.Trigger ||
                                parameter.name != trigger2)
                                continue;

                            trigger = trigger2;
                            break;
                        }

                        if (trigger != null)
                            break;
                    }

                    TriggerByController[instanceId] = trigger;
                }

                // Set through ZSyncAnimation so the trigger is synced to other clients. With no
                // matching trigger, the throw goes ahead without an animation.
                if (trigger != null)
                    player.m_zanim.SetTrigger(trigger);
            }
            catch (Exception e)
            {
                // Failures are only logged; TryThrow has already armed the release by this point.
                Debug.LogWarning("[LNE Troll] Animación de lanzamiento: " + e.Message);
            }
        }

        internal static void TickLocal(Player player)
        {
            // Runs every frame from the local relay and does nothing until the release time has
            // passed.
            if (_releaseAt < 0f || Time.time < _releaseAt) return;
            // Cleared before the checks, so each throw is released at most once even if the checks
            // below abort it.
            _releaseAt = -1f;

            // The release is cancelled if the player is dead or staggered, changed weapon, no
            // longer meets ThrowMode, or is no longer a troll.
            if (player.IsDead() || player.IsStaggering() || player.IsKnockedBack() ||
                player.GetRightItem() != _thrownItem || ThrowMode(player) != 1 ||
                !LNE_TrollTribalSystem.IsTroll(player))
                return;

            player.FaceLookDirection();
            // Falls back to the eye point when the right-hand transform is unavailable.
            Vector3 origin = HandPosition(player, false) ?? player.GetEyePoint();
            float range = Cfg(LNE_TrollAxeThrowConfig.Range, 18f);
            Vector3 dir = AimDirection(player, origin, range);
            float speed = Cfg(LNE_TrollAxeThrowConfig.Speed, 26f);

            // Ten fields in total (sequence, hand, three origin values, three direction values,
            // range, speed), matching the minimum of 10 that Receive requires.
            _seq++;
            // seq;mano;origen;dir;alcance;velocidad
            string payload = string.Join(";",
                _seq.ToString(CultureInfo.InvariantCulture),
                "0",
                F(origin.x), F(origin.y), F(origin.z),
                F(dir.x), F(dir.y), F(dir.z),
                F(range), F(speed));

            // No flight is launched here; the thrower's own flight starts only when this RPC
            // reaches Receive.
            player.GetComponent<LNE_TrollAxeRelay>()?.Send(payload);
        }

        private static string F(float value)
        {
            // Invariant culture keeps '.' as the decimal separator so the ';' split and parsing
            // work in any locale; for example, 1.23456 becomes "1.235".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static float P(string value)
        {
            // An unparseable field becomes 0. A zero direction is then rejected in Receive, and
            // range and speed are clamped there.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : 0f;
        }

        // A dónde mira el jugador: el rayo de la cámara busca el primer objetivo
        // por delante del origen y el hacha va hacia él.
        private static Vector3 AimDirection(Player player, Vector3 origin, float range)
        {
            // Fallback direction when no camera is available or the aim vector turns out
            // degenerate.
            Vector3 direction = player.GetLookDir();
            try
            {
                GameCamera camera = GameCamera.instance;
                if (camera != null)
                {
                    Vector3 start = camera.transform.position;
                    Vector3 forward = camera.transform.forward;
                    // Extends the ray by the camera-to-hand distance so the aim point can still
                    // lie a full range beyond the hand.
                    float maxDistance = range + Vector3.Distance(start, origin);
                    Vector3 end = start + forward * maxDistance;
                    float nearest = float.MaxValue;
                    foreach (RaycastHit hit in Physics.RaycastAll(start, forward, maxDistance,
                        HitMask, QueryTriggerInteraction.Ignore))
                    {
                        // RaycastAll returns hits unordered, so the nearest valid hit is tracked
                        // by hand; the thrower's own colliders are skipped.
                        if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == player ||
                            hit.distance >= nearest)
                            continue;

                        // Hits less than 0.5 m ahead of the hand along the camera's forward are
                        // ignored, such as anything between the third-person camera and the
                        // player.
                        if (Vector3.Dot(hit.point - origin, forward) < 0.5f)
                            continue;

                        nearest = hit.distance;
                        end = hit.point;
                    }

                    // With no hit, the axe aims at the far end of the camera ray, which converges
                    // on the crosshair line.
                    Vector3 aim = end - origin;
                    if (aim.sqrMagnitude > 0.01f) direction = aim;
                }
            }
            catch { }

            // Last guard before normalising, so the result is never a zero vector.
            if (direction.sqrMagnitude < 0.0001f) direction = player.transform.forward;
            return direction.normalized;
        }

        // Posición de la mano derecha o izquierda según el VisEquipment.
        internal static Vector3? HandPosition(Player player, bool left)
        {
            // Returns null when the player, the VisEquipment or the hand transform is missing;
            // callers substitute the eye point or chest height.
            VisEquipment equipment = player != null ? player.m_visEquipment : null;
            Transform hand = equipment != null ? (left ? equipment.m_leftHand : equipment.m_rightHand) : null;
            return hand != null ? (Vector3?)hand.position : null;
        }

        // Recibe la salida por RPC en todos los clientes y arranca el vuelo.
        // Solo el cliente dueño lleva el objeto y aplica el daño.
        internal static void Receive(Player owner, string payload)
        {
            string[] f = payload.Split(';');
            // Needs an owner, at least ten fields and hand field "0"; anything else is ignored.
            if (owner == null || f.Length < 10 || f[1] != "0") return;
            // Only the thrower's own client rechecks the weapon setup on arrival; remote clients
            // launch the flight regardless.
            if (owner == Player.m_localPlayer && ThrowMode(owner) != 1) return;

            Vector3 origin = new Vector3(P(f[2]), P(f[3]), P(f[4]));
            Vector3 dir = new Vector3(P(f[5]), P(f[6]), P(f[7]));
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            // Bounded to 2–60 for range and 4–80 for speed; for example, a range of 100 becomes 60
            // and a speed of 1 becomes 4.
            float range = Mathf.Clamp(P(f[8]), 2f, 60f);
            float speed = Mathf.Clamp(P(f[9]), 4f, 80f);

            bool local = owner == Player.m_localPlayer;
            VisEquipment visuals = owner.m_visEquipment;
            // The owner's right-hand model as seen on this client; if it is null, the flight shows
            // only the trail.
            GameObject model = visuals != null ? visuals.m_rightItemInstance : null;
            // Only the owner's client passes the item, and DealDamage returns without an item, so
            // damage happens only there.
            ItemDrop.ItemData item = local ? owner.GetRightItem() : null;
            Launch(owner, local, item, model, false, origin, dir, range, speed,
                Cfg(LNE_TrollAxeThrowConfig.DamageMultiplier, 1f));
        }

        private static void Launch(Player owner, bool local, ItemDrop.ItemData item, GameObject source,
            bool leftHand, Vector3 origin, Vector3 dir, float range, float speed, float multiplier)
        {
            try
            {
                GameObject root = LNE_TrollThrownAxe.Build(source, origin);
                var flight = root.AddComponent<LNE_TrollThrownAxe>();
                // The outward hit uses DamageMultiplier (default 1) and the return hit uses
                // ReturnMultiplier (default 0.5).
                flight.Setup(owner, local, item, source, leftHand, dir, range, speed, multiplier,
                    Cfg(LNE_TrollAxeThrowConfig.ReturnMultiplier, 0.5f));

                // El modelo real se esconde mientras vuele; se recupera al
                // terminar. El conteo anidado por si dos vuelos comparten modelo.
                Hide(source);
                // Only local flights are counted. If Build or Setup throws, nothing has been
                // hidden yet and the count is unchanged.
                if (local) _flying++;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LNE Troll] Hacha arrojadiza: " + e.Message);
            }
        }

        private static void Hide(GameObject source)
        {
            if (source == null) return;
            // A model seen for the first time gets count 0 from TryGetValue, so it is stored as 1.
            Hidden.TryGetValue(source, out int count);
            Hidden[source] = count + 1;
            source.SetActive(false);
        }

        internal static void Restore(GameObject source)
        {
            // Models never hidden are ignored, so restoring twice is harmless once the entry is
            // gone.
            if (source == null || !Hidden.TryGetValue(source, out int count)) return;
            // With two flights sharing a model, the count goes 2 → 1 on the first restore and the
            // model stays hidden; the second restore removes the entry and shows it.
            if (count > 1) Hidden[source] = count - 1;
            else { Hidden.Remove(source); source.SetActive(true); }
        }

        internal static void OnLocalFlightEnd()
        {
            _flying = Mathf.Max(0, _flying - 1);
            // The cooldown starts only when the last local flight ends; with the default of 0.8 s,
            // the next throw is possible 0.8 s after the catch.
            if (_flying == 0) _readyAt = Time.time + Cfg(LNE_TrollAxeThrowConfig.Cooldown, 0.8f);
        }

        // Ningún ataque mientras el lanzamiento está pendiente o el hacha lanzada
        // sigue en vuelo; el ataque secundario lanza el hacha si es posible.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class AttackPatch
        {
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                // Other characters, remote players, non-trolls and the disabled feature all fall
                // through to the original method.
                if (!(__instance is Player player) || player != Player.m_localPlayer ||
                    !Enabled || !LNE_TrollTribalSystem.IsTroll(player))
                    return true;

                // While a release is pending, or the thrown axe is still flying and still
                // equipped, every attack is cancelled, primary ones included. Switching to another
                // weapon lifts the in-flight block.
                if (_releaseAt > 0f || (_flying > 0 && player.GetRightItem() == _thrownItem))
                {
                    __result = false;
                    return false;
                }

                // Primary attacks keep the normal behaviour.
                if (!secondaryAttack)
                    return true;

                int mode = ThrowMode(player);
                if (mode == 0) return true;

                // Once throw mode applies, the original secondary attack never runs; a refused
                // throw reports false.
                __result = TryThrow(player);
                return false;
            }
        }

        // Un relé por jugador (Awake) para el RPC y el tick del lanzador.
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class SetupPatch
        {
            private static void Postfix(Player __instance)
            {
                // Guards against adding a second relay to the same player.
                if (__instance != null && __instance.GetComponent<LNE_TrollAxeRelay>() == null)
                    __instance.gameObject.AddComponent<LNE_TrollAxeRelay>();
            }
        }

        // Jugadores solo con PvP en ambos lados; el resto, si es enemigo.
        internal static bool CanHit(Player owner, Character target)
        {
            // Self, dead and null targets are never hit.
            if (owner == null || target == null || target == owner || target.IsDead()) return false;
            // A player can be hit only when both sides have PvP enabled.
            if (target is Player player) return owner.IsPVPEnabled() && player.IsPVPEnabled();
            return BaseAI.IsEnemy(owner, target);
        }

        // Daño del hacha * multiplicador * factor de habilidad de hachas,
        // pasado por ModifyAttack antes de aplicarlo.
        internal static void DealDamage(Player owner, Character target, ItemDrop.ItemData item,
            float multiplier, Vector3 point, Vector3 dir)
        {
            if (owner == null || target == null || item?.m_shared == null || multiplier <= 0f) return;

            var hit = new HitData();
            // The damage is scaled uniformly across all types; for example, 40 slash with
            // multiplier 0.5 and a skill factor of 0.8 gives 16.
            hit.m_damage = item.GetDamage();
            hit.m_damage.Modify(multiplier * owner.GetSkills().GetRandomSkillFactor(Skills.SkillType.Axes));
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_skill = Skills.SkillType.Axes;
            hit.m_skillLevel = owner.GetSkillLevel(Skills.SkillType.Axes);
            hit.m_hitType = HitData.HitType.PlayerHit;
            // Push force is 60% of the weapon's attack force.
            hit.m_pushForce = item.m_shared.m_attackForce * 0.6f;
            hit.m_backstabBonus = item.m_shared.m_backstabBonus;
            hit.m_staggerMultiplier = 1f;
            // Values are clamped into the field types' ranges before the narrowing casts.
            hit.m_toolTier = (short)Mathf.Clamp(item.m_shared.m_toolTier, short.MinValue, short.MaxValue);
            hit.m_itemLevel = (short)Mathf.Clamp(item.m_quality, short.MinValue, short.MaxValue);
            hit.m_itemWorldLevel = (byte)Mathf.Clamp(item.m_worldLevel, 0, 255);
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_ranged = true;
            hit.SetAttacker(owner);

            // Status effects can adjust the hit before the target receives it.
            owner.GetSEMan().ModifyAttack(Skills.SkillType.Axes, ref hit);
            target.Damage(hit);
            // Axe skill is raised by 0.5 for each target hit.
            owner.RaiseSkill(Skills.SkillType.Axes, 0.5f);
        }

        // Efectos breves: chispas y destello al golpear, chispas y polvo al
        // chocar contra el mundo, y un brillo al recoger el hacha.
        internal static void HitFx(Vector3 point)
        {
            // Burst of sparks in the ember and blood palette plus a short ember flash at the
            // impact point.
            GameObject spot = LNE_RaceVfxKit.Transient("LNE_TrollAxeHit", point, 1.5f);
            LNE_RaceVfxKit.Emitter(spot.transform, "Sparks", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(),
                Additive = true,
                A = Ember,
                B = Blood,
                Loop = false,
                Burst = 12,
                LifeMin = 0.2f,
                LifeMax = 0.45f,
                SpeedMin = 2f,
                SpeedMax = 5f,
                SizeMin = 0.04f,
                SizeMax = 0.08f,
                Gravity = 0.8f,
                Radius = 0.08f,
                Max = 14,
                Stretch = true,
                FadeIn = 0.02f
            });
            LNE_RaceVfxKit.Flash(point, Ember, 3f, 1.4f, 0.18f);
        }

        internal static void BounceFx(Vector3 point)
        {
            // Stretched chips plus a few slow, growing non-additive smoke puffs for world impacts.
            GameObject spot = LNE_RaceVfxKit.Transient("LNE_TrollAxeBounce", point, 1.5f);
            LNE_RaceVfxKit.Emitter(spot.transform, "Chips", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(),
                Additive = true,
                A = Wind,
                B = Ember,
                Loop = false,
                Burst = 8,
                LifeMin = 0.15f,
                LifeMax = 0.35f,
                SpeedMin = 1.5f,
                SpeedMax = 3.5f,
                SizeMin = 0.03f,
                SizeMax = 0.06f,
                Gravity = 1f,
                Radius = 0.05f,
                Max = 10,
                Stretch = true,
                FadeIn = 0.02f
            });
            LNE_RaceVfxKit.Emitter(spot.transform, "Dust", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Smoke(),
                Additive = false,
                A = new Color(0.45f, 0.4f, 0.33f, 0.4f),
                B = new Color(0.4f, 0.36f, 0.3f, 0.25f),
                Loop = false,
                Burst = 3,
                LifeMin = 0.5f,
                LifeMax = 0.8f,
                SpeedMin = 0.2f,
                SpeedMax = 0.6f,
                SizeMin = 0.3f,
                SizeMax = 0.5f,
                Grow = 1.6f,
                Radius = 0.1f,
                Max = 4,
                FadeIn = 0.05f
            });
        }

        internal static void CatchFx(Vector3 point)
        {
            // A small, slow gleam on catch, with no gravity or stretch.
            GameObject spot = LNE_RaceVfxKit.Transient("LNE_TrollAxeCatch", point, 1f);
            LNE_RaceVfxKit.Emitter(spot.transform, "Gleam", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(),
                Additive = true,
                A = Wind,
                B = Ember,
                Loop = false,
                Burst = 6,
                LifeMin = 0.15f,
                LifeMax = 0.3f,
                SpeedMin = 0.5f,
                SpeedMax = 1.5f,
                SizeMin = 0.03f,
                SizeMax = 0.05f,
                Radius = 0.05f,
                Max = 8,
                FadeIn = 0.02f
            });
        }
    }

    /// <summary>
    /// A component added to every player in Player.Awake. Each client's copy receives the RPC for
    /// its player, and only the local player's copy drives TickLocal.
    /// </summary>
    internal sealed class LNE_TrollAxeRelay : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Remembers which ZNetView already has the handler, so each view registers only once.
        /// </summary>
        private ZNetView _registered;

        private void Awake() => _player = GetComponent<Player>();

        private void Update()
        {
            // Registration is retried each frame until the view becomes valid.
            TryRegister();
            if (_player != null && _player == Player.m_localPlayer)
                LNE_TrollAxeThrow.TickLocal(_player);
        }

        private void OnDestroy()
        {
            // Clears the pending throw state when the local player's object goes away.
            if (_player != null && _player == Player.m_localPlayer)
                LNE_TrollAxeThrow.ResetLocal();
        }

        // El RPC se registra cuando el ZNetView ya es válido (en Awake puede
        // no serlo todavía).
        private void TryRegister()
        {
            var nview = _player != null ? _player.m_nview : null;
            // Skips registration when the view is missing, not yet valid, or already registered.
            if (nview == null || !nview.IsValid() || _registered == nview) return;
            // Registration errors are swallowed, and the view is still marked so registration is
            // not retried.
            try { nview.Register<string>(LNE_TrollAxeThrow.Rpc,
                new Action<long, string>(RPC_Throw)); } catch { }
            _registered = nview;
        }

        internal void Send(string payload)
        {
            TryRegister();
            var nview = _player != null ? _player.m_nview : null;
            // Only the owner of the player's view sends; otherwise the payload is dropped
            // silently.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            try { nview.InvokeRPC(ZNetView.Everybody,
                LNE_TrollAxeThrow.Rpc, payload); }
            catch { }
        }

        private void RPC_Throw(long sender, string payload)
        {
            // Exceptions from a bad payload are logged instead of propagating out of the RPC
            // handler.
            try { LNE_TrollAxeThrow.Receive(_player, payload); }
            catch (Exception e)
            { UnityEngine.Debug.LogWarning("[LNE Troll] RPC hacha: " + e.Message); }
        }
    }

    // El hacha en vuelo. Es un GameObject VISUAL suelto: una copia del modelo
    // real del hacha equipada que gira sobre su eje mientras vuela. Avanza en
    // línea recta barriendo con una esfera, golpea a cada personaje una sola
    // vez y vuelve a la mano del lanzador. Solo el cliente dueño aplica daño.
    internal sealed class LNE_TrollThrownAxe : MonoBehaviour
    {
        private Player _owner;
        private bool _local;
        private bool _leftHand;
        /// <summary>
        /// Set by BeginReturn and never cleared; after that, movement heads for the hand.
        /// </summary>
        private bool _returning;
        /// <summary>
        /// Guards against ending twice, once through Finish and once through OnDestroy.
        /// </summary>
        private bool _finished;
        private ItemDrop.ItemData _item;
        private GameObject _source;
        private Vector3 _dir;
        /// <summary>
        /// Shared by the outward and return legs, so a character hit going out is not hit again
        /// coming back.
        /// </summary>
        private readonly HashSet<Character> _hit = new HashSet<Character>();
        private float _range;
        private float _speed;
        private float _multiplier;
        private float _returnMultiplier;
        /// <summary>
        /// Distance covered outward, compared against _range and used by the launch-overlap rule in
        /// Cast.
        /// </summary>
        private float _travel;
        private Vector3 _axis;
        /// <summary>
        /// Accumulated spin angle in degrees, applied as an absolute rotation every frame.
        /// </summary>
        private float _spin;
        private float _returnSpeed;
        /// <summary>
        /// Time the return began; the catch is forced after MaxReturnSeconds.
        /// </summary>
        private float _returnStart;
        /// <summary>
        /// Setup time, used for the 12-second safety limit in Update.
        /// </summary>
        private float _born;

        private const float Radius = 0.35f;        // radio del barrido del hacha
        private const float SpinSpeed = 1080f;     // grados por segundo
        private const float MaxReturnSeconds = 4f;

        // Copia el modelo equipado sin colisionadores, cuerpos rígidos ni mallas
        // con piel, lo centra en el origen según sus bounds y añade una estela
        // en la punta.
        internal static GameObject Build(GameObject source, Vector3 origin)
        {
            var root = new GameObject("LNE_TrollThrownAxe");
            root.transform.position = origin;

            // Default size used for the tip and trail when no model can be measured.
            float extent = 0.45f;
            if (source != null)
            {
                var copy = UnityEngine.Object.Instantiate(source, source.transform.position,
                    source.transform.rotation);
                copy.name = "Model";
                // The copy has no parent yet, so lossyScale gives it the model's world size.
                copy.transform.localScale = source.transform.lossyScale;
                // The source may already be hidden by another flight, so the copy is activated
                // explicitly.
                copy.SetActive(true);
                // Physics and skinned meshes are stripped so the copy cannot collide or fall; only
                // MeshRenderers remain to draw it.
                foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(collider);
                foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
                    UnityEngine.Object.Destroy(body);
                foreach (var skinned in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    UnityEngine.Object.Destroy(skinned);

                // Combines all MeshRenderer bounds. The extent is clamped to 0.25–1.2, so an
                // extent magnitude of 2 becomes 1.2.
                var bounds = new Bounds(source.transform.position, Vector3.zero);
                bool first = false;
                foreach (var mesh in copy.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!first) { bounds = mesh.bounds; first = true; }
                    else bounds.Encapsulate(mesh.bounds);
                }
                if (first) extent = Mathf.Clamp(bounds.extents.magnitude, 0.25f, 1.2f);

                // Offset from the copy's pivot to its visual centre, falling back to the pivot
                // when there are no meshes.
                var center = (first ? bounds.center : source.transform.position) - copy.transform.position;
                copy.transform.SetParent(root.transform, true);
                // Puts the visual centre on the root, so the spin turns around the middle of the
                // axe.
                copy.transform.position = origin - center;
            }

            var point = new GameObject("Tip");
            point.transform.SetParent(root.transform, false);
            // Tip at 80% of the extent along local Y. Trail width is 0.12 × max(1, extent × 1.6),
            // so extent 1 gives 0.192 and extent 0.45 gives 0.12.
            point.transform.localPosition = new Vector3(0f, extent * 0.8f, 0f);
            LNE_GlyphVfx.AddTrail(point, 0.14f, 0.12f * Mathf.Max(1f, extent * 1.6f),
                LNE_TrollAxeThrow.Wind, LNE_TrollAxeThrow.Ember, 0.45f);
            return root;
        }

        internal void Setup(Player owner, bool local, ItemDrop.ItemData item, GameObject source,
            bool leftHand, Vector3 dir, float range, float speed, float multiplier, float returnMultiplier)
        {
            _owner = owner;
            _local = local;
            _item = item;
            _source = source;
            _leftHand = leftHand;
            _dir = dir;
            _range = range;
            _speed = speed;
            _multiplier = multiplier;
            _returnMultiplier = returnMultiplier;
            // Perpendicular a la dirección de vuelo y a la vertical: el eje del giro.
            _axis = Vector3.Cross(Vector3.up, dir);
            // A straight up or down throw makes the cross product near zero, so the owner's right
            // vector is used instead.
            if (_axis.sqrMagnitude < 0.001f) _axis = owner != null ? owner.transform.right : Vector3.right;
            _axis.Normalize();
            _born = Time.time;
        }

        /// <summary>
        /// Falls back to 1.4 m above the owner's position, or to the axe's own position when there
        /// is no owner.
        /// </summary>
        private Vector3 Hand() => LNE_TrollAxeThrow.HandPosition(_owner, _leftHand)
            ?? (_owner != null ? _owner.transform.position + Vector3.up * 1.4f : transform.position);

        private void Update()
        {
            if (_finished) return;
            // A missing or dead owner, or 12 seconds of life, ends the flight without a catch.
            if (_owner == null || _owner.IsDead() || Time.time - _born > 12f)
            { Finish(false); return; }

            float delta = Time.deltaTime;
            _spin += SpinSpeed * delta;
            Vector3 prev = transform.position;
            Vector3 next;

            if (!_returning)
            {
                float step = _speed * delta;
                next = prev + _dir * step;
                _travel += step;
                // On an outward hit, the axe stops at the contact point and starts returning in
                // the same frame; otherwise it turns back once the full range is covered.
                if (Cast(prev, next, true, out Vector3 stop)) { next = stop; BeginReturn(); }
                else if (_travel >= _range) BeginReturn();
            }
            else
            {
                // El hacha busca la mano acelerando: el objetivo se mueve
                // mientras vuela.
                Vector3 target = Hand();
                // Return speed starts at 0.35 × speed and grows by 45 per second up to 1.6 ×
                // speed. At speed 26 that is 9.1 rising to 41.6 after about 0.72 s.
                _returnSpeed = Mathf.Min(_returnSpeed + 45f * delta, _speed * 1.6f);
                Vector3 to = target - prev;
                float distance = to.magnitude;
                float step = _returnSpeed * delta;
                // The axe counts as caught within 0.5 m, within one step, or after 4 s of
                // returning; it then snaps to the hand.
                if (distance <= Mathf.Max(0.5f, step) || Time.time - _returnStart > MaxReturnSeconds)
                { transform.position = target; Finish(true); return; }
                next = prev + to / distance * step;
                // The return sweep can still damage new targets but never stops the axe.
                Cast(prev, next, false, out _);
            }

            transform.position = next;
            // Replaced each frame rather than accumulated, so the spin stays around the fixed axis
            // chosen in Setup.
            transform.rotation = Quaternion.AngleAxis(_spin, _axis);
        }

        private void BeginReturn()
        {
            _returning = true;
            _returnStart = Time.time;
            // The return leg starts slower than the throw and then accelerates in Update.
            _returnSpeed = _speed * 0.35f;
        }

        // Barrido del tramo con una esfera: al golpear un personaje lo apunta
        // (una vez por vuelo); en la ida, el primer personaje o muro la detiene.
        private bool Cast(Vector3 prev, Vector3 next, bool outward, out Vector3 stop)
        {
            // Defaults to the full segment end, so callers can use it even when nothing is hit.
            stop = next;
            Vector3 move = next - prev;
            float length = move.magnitude;
            // A zero-length move is skipped to avoid dividing by zero when building the direction.
            if (length < 0.0001f) return false;
            Vector3 forward = move / length;

            RaycastHit[] hits = Physics.SphereCastAll(prev, Radius, forward, length,
                LNE_TrollAxeThrow.HitMask, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits unordered; sorting lets the nearest hit decide where the
            // axe stops.
            if (hits.Length > 1) Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) continue;
                Character target = hit.collider.GetComponentInParent<Character>();
                if (target != null)
                {
                    // Skipped entries do not stop the axe, so it passes through allies and
                    // characters it has already hit.
                    if (target == _owner || _hit.Contains(target) || !LNE_TrollAxeThrow.CanHit(_owner, target))
                        continue;
                    _hit.Add(target);
                    // A distance of 0 means the sphere started inside the collider, where Unity
                    // reports a zero point, so the character's centre is used instead.
                    Vector3 point = hit.distance > 0f ? hit.point : target.GetCenterPoint();
                    // Every client shows the hit effect, but only the owner's client applies
                    // damage.
                    if (_local)
                        LNE_TrollAxeThrow.DealDamage(_owner, target, _item,
                            outward ? _multiplier : _returnMultiplier, point, forward);
                    LNE_TrollAxeThrow.HitFx(point);
                    // On the way out, the first valid character ends the outward leg at the
                    // distance it was hit.
                    if (outward) { stop = prev + forward * hit.distance; return true; }
                    continue;
                }

                // On the return leg, world geometry is ignored entirely.
                if (!outward) continue;
                if (hit.collider.GetComponentInParent<Player>() != null) continue;
                // Solapamiento nada más lanzarla: no cuenta como choque.
                if (_travel < 0.6f && hit.distance <= 0f) continue;
                // Stops 5 cm short of the contact point so the axe does not sit inside the
                // surface.
                stop = prev + forward * Mathf.Max(0f, hit.distance - 0.05f);
                LNE_TrollAxeThrow.BounceFx(hit.distance > 0f ? hit.point : stop);
                return true;
            }
            return false;
        }

        private void Finish(bool caught)
        {
            if (_finished) return;
            _finished = true;
            // The model is restored before the object is destroyed; the flag keeps OnDestroy from
            // doing it again.
            LNE_TrollAxeThrow.Restore(_source);
            if (caught) LNE_TrollAxeThrow.CatchFx(transform.position);
            if (_local) LNE_TrollAxeThrow.OnLocalFlightEnd();
            // Destroy triggers OnDestroy, which then returns early because _finished is already
            // set.
            Destroy(gameObject);
        }

        // Si el objeto se destruye antes de terminar, devuelve el modelo igualmente:
        // sin restaurar, el modelo real del hacha se quedaría oculto.
        private void OnDestroy()
        {
            // When the object is destroyed without Finish, this still restores the model and
            // releases the local flight count, but plays no catch effect.
            if (_finished) return;
            _finished = true;
            LNE_TrollAxeThrow.Restore(_source);
            if (_local) LNE_TrollAxeThrow.OnLocalFlightEnd();
        }
    }
}
