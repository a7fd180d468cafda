/*
 * Turns a player into a bear or wolf form. It hides the player's own renderers and parents a copy
 * of the creature prefab's Visual object under the player, then runs that form's melee attacks, a
 * two-slot HUD and network sync. Input on the local client starts a coroutine that writes the form
 * and its end time to the player's ZDO. Every instance, local or remote, polls those ZDO keys in
 * Update and builds or tears down the visual to match. Attacks go out as a rising sequence number
 * plus a kind code, so other clients replay only the animation and sound. Damage is dealt only on
 * the attacking client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    internal sealed class LNE_UlfbjornFormController : MonoBehaviour
    {
        private const string VisualRootName = "LNE_UlfbjornFormVisual";
        private const string BearPrefabName = "Bjorn";
        private const string UlvPrefabName = "Ulv";
        private const string BearTextureResourceSuffix = ".textures.Bjornconvert.png";
        private const string BearFormIconFileName = "UlfbjornBearFormIcon.png";
        private const string UlvFormIconFileName = "UlfbjornUlvFormIcon.png";
        private const string BearFormEffectName = "SE_UlfbjornBearForm";
        private const string UlvFormEffectName = "SE_UlfbjornUlvForm";
        private static readonly int MainTexProperty = Shader.PropertyToID("_MainTex");
        private static readonly int BaseMapProperty = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorMapProperty = Shader.PropertyToID("_BaseColorMap");
        private static readonly int OnGroundHash = Animator.StringToHash("onGround");
        private static readonly int InWaterHash = Animator.StringToHash("inWater");
        private static readonly int ForwardSpeedHash = Animator.StringToHash("forward_speed");
        private static readonly int SidewaySpeedHash = Animator.StringToHash("sideway_speed");
        private static readonly int TurnSpeedHash = Animator.StringToHash("turn_speed");
        private static readonly int SpeedHash = Animator.StringToHash("speed");
        private static readonly int MovingHash = Animator.StringToHash("moving");
        /// <summary>
        /// Looked up on Humanoid first and then on Player. If neither has the member the result is
        /// null, and ReadItemField and InvokeCurrentWeapon then return null instead of throwing.
        /// </summary>
        private static readonly FieldInfo UnarmedWeaponField = AccessTools.Field(typeof(Humanoid), "m_unarmedWeapon")
            ?? AccessTools.Field(typeof(Player), "m_unarmedWeapon");
        private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem")
            ?? AccessTools.Field(typeof(Player), "m_rightItem");
        private static readonly MethodInfo GetCurrentWeaponMethod = AccessTools.Method(typeof(Humanoid), "GetCurrentWeapon")
            ?? AccessTools.Method(typeof(Player), "GetCurrentWeapon");
        /// <summary>
        /// Shared by every controller instance. Once the load flag below is set, the embedded
        /// texture is never read again, even if the first attempt failed and left this null.
        /// </summary>
        private static Texture2D _customBearTexture;
        private static bool _customBearTextureLoadAttempted;

        private Player _player;
        private GameObject _formVisual;
        private Animator _formAnimator;
        private Animator _playerAnimator;
        /// <summary>
        /// The form this instance is currently showing. On the local client it is set before the
        /// ZDO is written; on remote clients it follows the ZDO through ReconcileNetworkState.
        /// </summary>
        private LNE_UlfbjornTransformSystem.Form _activeForm = LNE_UlfbjornTransformSystem.Form.None;
        private GameObject _hudRoot;
        private FormHudSlot _bearHud;
        private FormHudSlot _ulvHud;
        /// <summary>
        /// Next Time.time at which the ZDO form and attack keys are polled. The interval is 0.5 s
        /// with no form and 0.1 s while a form is active.
        /// </summary>
        private float _nextNetworkPoll;
        private float _nextRaceEligibilityCheck;
        /// <summary>
        /// Boss tier read with the race check. A value of 8 or more makes a new form permanent, and
        /// GetFormDuration clamps it to 0..7 when computing the timed bonus.
        /// </summary>
        private int _cachedBossTier;
        private float _nextRendererSweep;
        private float _nextRendererCacheRefresh;
        private float _nextVisualRetry;
        /// <summary>
        /// Measured in local Time.time, while _localEndTime is measured in network seconds from
        /// GetNetworkTime. The two values must never be compared with each other.
        /// </summary>
        private float _cooldownUntil;
        /// <summary>
        /// Network-time moment the active timed form expires. A value of 0 means no expiry, which
        /// is how permanent forms are stored.
        /// </summary>
        private float _localEndTime;
        /// <summary>
        /// Last attack sequence seen in the ZDO. Remote replays fire only when the ZDO value
        /// differs from this, and PublishAttack updates it so a client never replays its own
        /// attack.
        /// </summary>
        private int _lastAttackSequence;
        private bool _cachedHasUlfbjornRace;
        private bool _isAttacking;
        private bool _isTransforming;
        private bool _isQuitting;

        /// <summary>
        /// Original enabled and forceRenderingOff values of each player renderer hidden for the
        /// form. Entries are added only on first sight, so RestoreHiddenRenderers returns each
        /// renderer to its state from before the form.
        /// </summary>
        private readonly Dictionary<Renderer, RendererState> _hiddenRenderers = new Dictionary<Renderer, RendererState>();
        /// <summary>
        /// Reused list of the player's renderers. It is rebuilt only when empty, when the equipment
        /// signature changes, or once a second, so sweeps avoid a full GetComponentsInChildren on
        /// every call.
        /// </summary>
        private readonly List<Renderer> _rendererSweepCache = new List<Renderer>(64);
        /// <summary>
        /// Parameter types of the form animator and the player animator, keyed by name hash. The
        /// Get/Set helpers only touch parameters that exist with the expected type.
        /// </summary>
        private readonly Dictionary<int, AnimatorControllerParameterType> _formParameters = new Dictionary<int, AnimatorControllerParameterType>();
        private readonly Dictionary<int, AnimatorControllerParameterType> _playerParameters = new Dictionary<int, AnimatorControllerParameterType>();
        /// <summary>
        /// int.MinValue is a sentinel that differs from any earlier signature, so the next
        /// HideNonFormRenderers always rebuilds the renderer cache.
        /// </summary>
        private int _lastRendererEquipmentSignature = int.MinValue;

        internal LNE_UlfbjornTransformSystem.Form ActiveForm
        {
            get
            {
                return _activeForm;
            }
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
            CachePlayerAnimator();
            // Seeds the sequence from whatever the ZDO already holds, so an attack published
            // before this component existed is not replayed as new on the first poll.
            _lastAttackSequence = ReadZdoInt("LNE_UlfbjornAttackSeq", 0);
        }

        private void Start()
        {
            // The forced reconcile skips the "form unchanged" shortcut. A player who is already in
            // a form when this component starts gets the visual built right away, without waiting
            // for the first poll.
            ReconcileNetworkState(true);
        }

        private void Update()
        {
            if (this._player == null)
                return;
            if (this._player == Player.m_localPlayer)
            {
                // Race membership and boss tier are cached for 0.5 s; input handling, HUD and
                // ActivateRoutine's permanence check all read these cached values.
                if (Time.time >= this._nextRaceEligibilityCheck)
                {
                    this._nextRaceEligibilityCheck = Time.time + 0.5f;
                    this._cachedHasUlfbjornRace = LNE_UlfbjornTransformSystem.HasUlfbjornRace(this._player);
                    this._cachedBossTier = this._cachedHasUlfbjornRace ? LNE_UlfbjornTransformSystem.GetUlfbjornBossTier(this._player) : 0;
                }
                // Expiry, death and config checks run only while a form is active;
                // HandleLocalState relies on this and does nothing useful otherwise.
                if (this._activeForm != LNE_UlfbjornTransformSystem.Form.None)
                    this.HandleLocalState();
                if (this._cachedHasUlfbjornRace)
                {
                    this.HandleTransformInput();
                    this.HandleAttackInput();
                }
                this.UpdateTransformHud();
            }
            // Runs for remote players too, so their visuals and attack replays follow their
            // owner's ZDO. The faster 0.1 s interval while in a form makes reverts and attacks
            // show up sooner.
            if (Time.time >= this._nextNetworkPoll)
            {
                this._nextNetworkPoll = Time.time + (this._activeForm == LNE_UlfbjornTransformSystem.Form.None ? 0.5f : 0.1f);
                this.ReconcileNetworkState(false);
                this.ReconcileRemoteAttack();
            }
            // Runs every frame on every client; it returns at once when no form animator exists.
            this.SyncNativeAnimator();
        }

        private void LateUpdate()
        {
            if (this._activeForm == LNE_UlfbjornTransformSystem.Form.None)
                return;
            // During an attack the renderer cache refresh is forced and the sweep runs every
            // frame. Outside attacks the sweep is throttled to once per 0.25 s.
            if (this._isAttacking)
            {
                _nextRendererCacheRefresh = 0f;
                HideNonFormRenderers();
            }
            else
            {
                if (Time.time < this._nextRendererSweep)
                    return;
                this._nextRendererSweep = Time.time + 0.25f;
                HideNonFormRenderers();
            }
        }

        private void OnApplicationQuit()
        {
            // Lets OnDestroy tell an application shutdown apart from a normal destroy.
            _isQuitting = true;
        }

        private void OnDestroy()
        {
            // Only the owning local client clears the ZDO form keys. They are left alone during
            // shutdown, and remote instances never write them.
            if (!this._isQuitting && this._player != null && this._player == Player.m_localPlayer)
            {
                this.ClearNetworkForm();
            }
            // Renderers are restored before the visual is destroyed, so the player's own model is
            // visible again even when this component is removed mid-form.
            this.RestoreHiddenRenderers();
            this.DestroyFormVisual();
            this.DestroyTransformHud();
        }

        private void HandleLocalState()
        {
            // Death, a disabled config and losing the race all revert quietly with no cooldown.
            // Only a natural timeout reverts with the message and the cooldown.
            if (this._player.IsDead())
            {
                if (this._activeForm != LNE_UlfbjornTransformSystem.Form.None)
                    this.ReturnToMortal(true, false);
            }
            else if (this._activeForm != LNE_UlfbjornTransformSystem.Form.None)
            {
                if (!FormsEnabled())
                {
                    this.ReturnToMortal(true, false);
                    return;
                }

                if (!LNE_UlfbjornTransformSystem.HasUlfbjornRace(this._player))
                    this.ReturnToMortal(true, false);
                else if (this._localEndTime > 0f && this.GetNetworkTime() >= this._localEndTime)
                    this.ReturnToMortal(false, true);
            }
        }

        private void HandleTransformInput()
        {
            if (!this.FormsEnabled())
                return;
            if (!this._cachedHasUlfbjornRace)
                return;
            if (this._isTransforming)
                return;
            if (!GameplayInputAllowed())
                return;
            // The bear key is checked first and ulv is read only when bear was not pressed, so
            // pressing both keys in the same frame picks the bear form.
            bool bear = ShortcutPressed(LNE_RaceServerConfig.UlfbjornBearKey, KeyCode.V);
            bool ulv = !bear && ShortcutPressed(LNE_RaceServerConfig.UlfbjornUlvKey, KeyCode.H);
            if (!bear && !ulv)
                return;
            LNE_UlfbjornTransformSystem.Form desired = bear ? LNE_UlfbjornTransformSystem.Form.Bjorn : LNE_UlfbjornTransformSystem.Form.Ulv;
            if (this._activeForm != LNE_UlfbjornTransformSystem.Form.None)
            {
                // Pressing the key of the form already active reverts with the cooldown applied.
                // Pressing the other form's key only shows a message, because a form must be left
                // before another can be taken.
                if (this._activeForm == desired)
                {
                    this.ReturnToMortal(false, true);
                }
                else
                {
                    ShowCenter("$lne_ulfbjorn_form_exclusive", "Primero debes volver a tu forma mortal.");
                }
            }
            else
            {
                // Cooldown is counted in local Time.time and shown rounded up. For example, 2.3 s
                // left shows as "3".
                float cooldown = Mathf.Max(0f, this._cooldownUntil - Time.time);
                if (cooldown > 0f)
                {
                    ShowCenterFormat("$lne_ulfbjorn_form_cooldown", "Transformación en recarga: {0}s", Mathf.CeilToInt(cooldown).ToString());
                }
                else
                    this.Activate(desired);
            }
        }

        private void Activate(LNE_UlfbjornTransformSystem.Form form)
        {
            if (this._isTransforming)
                return;
            // Activate can be called again before the coroutine's first line runs only within the
            // same call path; ActivateRoutine sets _isTransforming immediately, which blocks
            // further input until it finishes.
            this.StartCoroutine(this.ActivateRoutine(form));
        }

        private System.Collections.IEnumerator ActivateRoutine(LNE_UlfbjornTransformSystem.Form form)
        {
            this._isTransforming = true;

            float animationDuration = LNE_WerewolfTransformSystem.PlayTransformationAnimationAndFx(this._player);
            // The wait before the reveal is the longer of the configured reveal delay (0..3 s) and
            // the length reported by the transformation animation. For example, 0.65 and 1.2 give
            // 1.2 s.
            float revealDelay = Mathf.Max(GetTransformRevealDelay(), animationDuration);
            if (revealDelay > 0f)
                yield return new WaitForSeconds(revealDelay);

            // The world may change during the wait, so every precondition is checked again. On
            // failure only the transforming flag is cleared; nothing has been written yet.
            if (this._player == null
                || this._player.IsDead()
                || !this.FormsEnabled()
                || !LNE_UlfbjornTransformSystem.HasUlfbjornRace(this._player)
                || this._activeForm != LNE_UlfbjornTransformSystem.Form.None)
            {
                this._isTransforming = false;
                yield break;
            }

            // Boss tier 8 or more gives a permanent form, stored as duration 0 and end time 0.
            // Otherwise the end time is the network time now plus GetFormDuration.
            bool permanent = _cachedBossTier >= 8;
            float duration = permanent ? 0.0f : GetFormDuration();
            float endTime = permanent ? 0.0f : GetNetworkTime() + duration;

            // Local state is set first, then the ZDO, then the status effect. Remote clients and
            // this client's own poll then see the same form this client now holds.
            _activeForm = form;
            _localEndTime = endTime;
            WriteNetworkForm(form, endTime);
            ApplyFormStatus(form, duration);

            // If the prefab or its Visual child is missing, every step above is undone in reverse:
            // status effects, ZDO keys, local form and end time. No cooldown is applied in that
            // case.
            if (!BuildFormVisual(form))
            {
                RemoveFormStatuses();
                ClearNetworkForm();
                _activeForm = LNE_UlfbjornTransformSystem.Form.None;
                _localEndTime = 0f;
                _isTransforming = false;
                ShowCenter("$lne_ulfbjorn_form_missing", "No se encontró el prefab de esta forma.");
                yield break;
            }

            // The heal is applied only after the visual has been built, so a failed transform
            // gives no health.
            float heal = GetFormHealthBonus(form);
            if (heal > 0f)
                this._player.Heal(heal, true);

            ShowCenter(form == LNE_UlfbjornTransformSystem.Form.Bjorn ? "$lne_ulfbjorn_bear_awaken" : "$lne_ulfbjorn_ulv_awaken",
                form == LNE_UlfbjornTransformSystem.Form.Bjorn ? "El espíritu de Bjorn despierta." : "El espíritu de Ulv despierta.");

            this._isTransforming = false;
        }

        private void ReturnToMortal(bool quiet, bool applyCooldown, bool playRevertFx = true)
        {
            if (this._activeForm == LNE_UlfbjornTransformSystem.Form.None)
                return;
            // The form is captured before it is cleared so the matching revert effects can be
            // chosen. _activeForm is cleared before renderers are restored, so LateUpdate stops
            // hiding them.
            var form = this._activeForm;
            this._isAttacking = false;
            this._activeForm = LNE_UlfbjornTransformSystem.Form.None;
            this._localEndTime = 0.0f;
            RemoveFormStatuses();
            ClearNetworkForm();
            // RestoreHiddenRenderers must come before DestroyFormVisual. Once _formVisual is null,
            // HideNonFormRenderers returns early and nothing re-hides the player.
            RestoreHiddenRenderers();
            DestroyFormVisual();
            if (playRevertFx && _player != null && !_player.IsDead())
                PlayRevertFx(form);
            if (applyCooldown)
                this._cooldownUntil = Time.time + GetFormCooldown();
            RefreshRaceVisualsAfterRevert();
            if (!quiet)
            {
                ShowCenter("$lne_ulfbjorn_return_mortal", "Vuelves a tu forma mortal.");
            }
        }

        private void HandleAttackInput()
        {
            // Attacks need an active form with a found animator, no attack already running, and no
            // menu or chat open.
            if (this._activeForm == LNE_UlfbjornTransformSystem.Form.None || this._formAnimator == null || this._isAttacking || !GameplayInputAllowed())
                return;
            AttackSpec spec = null;
            // Left click gives the light attack in both forms. Right click gives the ulv slash in
            // wolf form and the bear heavy attack in bear form. Middle click gives the ulv heavy
            // attack only in wolf form and does nothing in bear form.
            if (Input.GetMouseButtonDown(0))
                spec = this.BuildAttackSpec(false, false);
            else if (this._activeForm == LNE_UlfbjornTransformSystem.Form.Ulv && Input.GetMouseButtonDown(1))
                spec = this.BuildAttackSpec(false, true);
            else if (Input.GetMouseButtonDown(1))
                spec = this.BuildAttackSpec(true, false);
            else if (this._activeForm == LNE_UlfbjornTransformSystem.Form.Ulv && Input.GetMouseButtonDown(2))
                spec = this.BuildAttackSpec(true, false);
            if (spec == null)
                return;
            // Stamina is checked before it is spent. When there is not enough, only a message is
            // shown and the attack never starts.
            if (spec.Stamina > 0f && !this._player.HaveStamina(spec.Stamina))
            {
                ShowCenter("$lne_ulfbjorn_no_stamina", "No tienes suficiente estamina.");
            }
            else
            {
                if (spec.Stamina > 0f)
                    this._player.UseStamina(spec.Stamina);
                this.StartCoroutine(this.AttackRoutine(spec));
            }
        }

        /// <summary>
        /// Each branch sets Kind to a code from 1 to 5 that AttackSpecFromKind maps back to the
        /// same trigger and sound lists on remote clients. The two switches must be kept in step.
        /// </summary>
        private AttackSpec BuildAttackSpec(bool heavy, bool ulvSlash)
        {
            AttackSpec attack;
            // With default config, a heavy bear attack pushes with 75 × 1.3 = 97.5 and costs 28
            // stamina. Its damage lands 0.55 s in, and input is locked for 1.15 s.
            if (_activeForm == LNE_UlfbjornTransformSystem.Form.Bjorn)
            {
                attack = new AttackSpec
                {
                    Kind = heavy ? 2 : 1,
                    Radius = Value(LNE_RaceServerConfig.UlfbjornBearAttackRadius, 2.2f),
                    PushForce = Value(LNE_RaceServerConfig.UlfbjornBearPushForce, 75f) * (heavy ? 1.3f : 1f),
                    Stamina = heavy
                        ? Value(LNE_RaceServerConfig.UlfbjornBearHeavyAttackStamina, 28f)
                        : Value(LNE_RaceServerConfig.UlfbjornBearAttackStamina, 18f),
                    DamageDelay = heavy ? 0.55f : 0.32f,
                    LockDuration = heavy ? 1.15f : 0.78f,
                    TriggerCandidates = heavy
                        ? new[] { "attack2", "attack_claw_double", "attack_claw1", "attack_slam", "attack_bite" }
                        : new[] { "attack1", "attack_claw", "attack_claw0", "attack_swipe", "attack_bite", "attack" },
                    SoundCandidates = new[]
                    {
                        "sfx_bjorn_attack",
                        "sfx_bear_attack",
                        "sfx_lox_attack_bite",
                        "sfx_troll_attack"
                    }
                };
                return FinalizeAttackSpec(attack);
            }
            else if (ulvSlash)
            {
                // The slash widens the ulv radius and push force. With the 1.65 default, radius is
                // 1.65 × 1.15 = 1.8975, and push is 38 × 1.25 = 47.5.
                attack = new AttackSpec
                {
                    Kind = 5,
                    Radius = Value(LNE_RaceServerConfig.UlfbjornUlvAttackRadius, 1.65f) * 1.15f,
                    PushForce = Value(LNE_RaceServerConfig.UlfbjornUlvPushForce, 38f) * 1.25f,
                    Stamina = Value(LNE_RaceServerConfig.UlfbjornUlvLeapAttackStamina, 26f),
                    DamageDelay = 0.38f,
                    LockDuration = 0.85f,
                    TriggerCandidates = new[] { "attack_slash", "attack_claw", "attack_bite" },
                    SoundCandidates = new[]
                    {
                        "sfx_ulv_attack",
                        "sfx_wolf_attack",
                        "sfx_fenring_attack"
                    }
                };
                return FinalizeAttackSpec(attack);
            }
            else
            {
                attack = new AttackSpec
                {
                    Kind = heavy ? 4 : 3,
                    Radius = Value(LNE_RaceServerConfig.UlfbjornUlvAttackRadius, 1.65f),
                    PushForce = Value(LNE_RaceServerConfig.UlfbjornUlvPushForce, 38f) * (heavy ? 1.25f : 1f),
                    Stamina = heavy
                        ? Value(LNE_RaceServerConfig.UlfbjornUlvHeavyAttackStamina, 20f)
                        : Value(LNE_RaceServerConfig.UlfbjornUlvAttackStamina, 12f),
                    DamageDelay = heavy ? 0.30f : 0.2f,
                    LockDuration = heavy ? 0.8f : 0.58f,
                    TriggerCandidates = new[] { "attack_bite", "attack", "attack1" },
                    SoundCandidates = new[]
                    {
                        "sfx_ulv_attack",
                        "sfx_wolf_attack",
                        "sfx_fenring_attack"
                    }
                };
                return FinalizeAttackSpec(attack);
            }
        }

        private AttackSpec FinalizeAttackSpec(AttackSpec spec)
        {
            // The weapon is chosen once when the attack starts, so switching items during the
            // swing does not change that attack's damage.
            if (spec != null)
                spec.DamageSource = ResolveDamageSource();

            return spec;
        }

        private ItemDrop.ItemData ResolveDamageSource()
        {
            // Preference order: right-hand item, then GetCurrentWeapon, each only if it passes the
            // melee filter. The unarmed weapon is used last, and the filter is not applied to it.
            ItemDrop.ItemData rightItem = ReadItemField(RightItemField);
            if (IsAllowedMeleeDamageSource(rightItem))
                return rightItem;

            ItemDrop.ItemData currentWeapon = InvokeCurrentWeapon();
            if (IsAllowedMeleeDamageSource(currentWeapon))
                return currentWeapon;

            return ReadItemField(UnarmedWeaponField);
        }

        private static bool IsAllowedMeleeDamageSource(ItemDrop.ItemData item)
        {
            // An item without shared data, or one that is not a weapon, is rejected. Of the
            // weapons, bows, crossbows and both magic skill types are rejected; every other skill
            // type counts as melee.
            if (item?.m_shared == null || !item.IsWeapon())
                return false;

            Skills.SkillType skill = item.m_shared.m_skillType;
            return skill != Skills.SkillType.Bows
                && skill != Skills.SkillType.Crossbows
                && skill != Skills.SkillType.ElementalMagic
                && skill != Skills.SkillType.BloodMagic;
        }

        private ItemDrop.ItemData ReadItemField(FieldInfo field)
        {
            if (this._player == null || field == null)
                return null;

            try
            {
                object value = field.GetValue(this._player);
                // The reflected field may hold an ItemDrop or the ItemData itself; both shapes are
                // handled, and anything else becomes null.
                return value is ItemDrop drop ? drop.m_itemData : value as ItemDrop.ItemData;
            }
            catch
            {
                return null;
            }
        }

        private ItemDrop.ItemData InvokeCurrentWeapon()
        {
            if (this._player == null || GetCurrentWeaponMethod == null)
                return null;

            try
            {
                return GetCurrentWeaponMethod.Invoke(this._player, null) as ItemDrop.ItemData;
            }
            catch
            {
                return null;
            }
        }

        private IEnumerator AttackRoutine(AttackSpec spec)
        {
            // Renderers are re-hidden with a forced cache refresh at the start, after one frame,
            // and at the end. The attack animation may cause renderers to show again.
            this._isAttacking = true;
            this._nextRendererCacheRefresh = 0.0f;
            this.HideNonFormRenderers();
            // Locomotion parameters are zeroed before the trigger, and SyncNativeAnimator keeps
            // forward and sideways speed at 0 while _isAttacking is set. The attack clip therefore
            // does not blend with running.
            this.ZeroNativeMotionParameters();
            this.TriggerFormAnimation(spec.TriggerCandidates);
            // Publishing bumps the ZDO sequence, so other clients replay the animation and sound
            // on their next poll.
            PublishAttack(spec.Kind);
            PlayFirstAvailableEffect(spec.SoundCandidates);
            yield return null;
            if (_activeForm != LNE_UlfbjornTransformSystem.Form.None)
            {
                _nextRendererCacheRefresh = 0f;
                HideNonFormRenderers();
            }

            // The one-frame yield above already used some of the delay. For example, bear light
            // 0.32 s at a 0.016 s frame waits about 0.304 s more.
            float remainingDamageDelay = Mathf.Max(0f, spec.DamageDelay - Time.deltaTime);
            if (remainingDamageDelay > 0f)
                yield return (object)new WaitForSeconds(remainingDamageDelay);
            // Damage is skipped if the form ended or the player died during the wait, but the lock
            // below still runs.
            if (this._activeForm != LNE_UlfbjornTransformSystem.Form.None && !this._player.IsDead())
                this.ExecuteMeleeDamage(spec);
            // The lock lasts for the rest of LockDuration after the hit. For bear light, 0.78 −
            // 0.32 = 0.46 s, so the whole attack takes about 0.78 s.
            float remaining = spec.LockDuration - spec.DamageDelay;
            if (remaining > 0f)
                yield return (object)new WaitForSeconds(remaining);
            if (_activeForm != LNE_UlfbjornTransformSystem.Form.None)
            {
                _nextRendererCacheRefresh = 0f;
                HideNonFormRenderers();
            }
            // Clearing this re-enables attack input and lets SyncNativeAnimator copy movement
            // speeds again.
            this._isAttacking = false;
        }

        private void ExecuteMeleeDamage(AttackSpec spec)
        {
            Vector3 position = this._player.transform.position;
            float aimHeight = this._activeForm == LNE_UlfbjornTransformSystem.Form.Bjorn ? 0.85f : 0.55f;
            // The sphere is centred ahead of the player at 0.85 m plus 0.55 × radius, and raised
            // to chest height. With the bear default radius of 2.2, that is 0.85 + 1.21 = 2.06 m
            // forward and 0.85 m up.
            Vector3 origin = position + this._player.transform.forward * (0.85f + spec.Radius * 0.55f) + Vector3.up * aimHeight;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] colliders = Physics.OverlapSphere(origin, spec.Radius, mask);
            HashSet<GameObject> hitTargets = new HashSet<GameObject>();
            foreach (Collider collider in colliders)
            {
                if (collider == null)
                    continue;

                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible == null)
                    continue;

                Component destructibleComponent = destructible as Component;
                Character character = collider.GetComponentInParent<Character>();
                if (character == null && destructibleComponent != null)
                    character = destructibleComponent.GetComponentInParent<Character>();

                // Colliders are grouped into one target object: the Character, else the ZNetView
                // owner, else the destructible's root, else the collider's root. The HashSet then
                // lets each target be damaged at most once per swing.
                ZNetView nview = character == null ? collider.GetComponentInParent<ZNetView>() : null;
                GameObject targetObject = character != null
                    ? character.gameObject
                    : nview != null
                        ? nview.gameObject
                        : destructibleComponent != null
                            ? destructibleComponent.transform.root.gameObject
                            : collider.transform.root.gameObject;
                // The target is recorded in the set before the PvP, cone and line checks. If its
                // first collider fails one of them, its other colliders are not tried in this
                // swing.
                if (targetObject == null || targetObject == this._player.gameObject || !hitTargets.Add(targetObject))
                    continue;

                // Other players are skipped unless both sides have PvP on. SameCharacter also
                // skips anything that shares the attacker's transform root.
                if (character != null && (SameCharacter(this._player, character) || !CanHitTarget(this._player, character)))
                    continue;

                Vector3 point = collider.bounds.center;
                Vector3 toTarget = point - position;
                // Only targets within 75° of the facing direction are hit, a 150° cone. Points
                // closer than about 3 cm skip the angle test, because their direction is
                // undefined.
                if (toTarget.sqrMagnitude > 0.001f && Vector3.Angle(this._player.transform.forward, toTarget.normalized) > 75f)
                    continue;

                RaycastHit rayHit;
                int lineMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
                // Anything on the world layers between the chest point and the target, other than
                // the target itself, blocks the hit, so there are no hits through walls or terrain.
                if (Physics.Linecast(position + Vector3.up * aimHeight, point, out rayHit, lineMask)
                    && rayHit.collider != collider
                    && !rayHit.collider.transform.IsChildOf(targetObject.transform))
                    continue;

                // DamageSource is normally set by FinalizeAttackSpec. It is resolved again here
                // only for a spec that lacks one, and a target is skipped if no weapon data can be
                // found.
                ItemDrop.ItemData weapon = spec.DamageSource ?? ResolveDamageSource();
                if (weapon?.m_shared == null)
                    continue;

                Skills.SkillType skill = weapon.m_shared.m_skillType;
                HitData.DamageTypes damage = weapon.GetDamage();
                // Weapon damage is scaled by the player's random skill factor for that weapon's
                // skill. The status effects then get a chance to change the finished hit before it
                // is applied.
                damage.Modify(this._player.GetRandomSkillFactor(skill));
                HitData hit = new HitData();
                hit.m_damage = damage;
                hit.m_pushForce = spec.PushForce;
                hit.m_point = point;
                hit.m_dir = this._player.transform.forward;
                hit.m_skill = skill;
                hit.m_skillLevel = this._player.GetSkillLevel(skill);
                hit.m_itemLevel = (short)weapon.m_quality;
                hit.m_itemWorldLevel = (byte)weapon.m_worldLevel;
                hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
                hit.m_backstabBonus = weapon.m_shared.m_backstabBonus;
                hit.m_staggerMultiplier = 1f;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.SetAttacker(this._player);
                this._player.GetSEMan()?.ModifyAttack(skill, ref hit);
                destructible.Damage(hit);
            }
        }

        private void ReconcileNetworkState(bool force)
        {
            // Three cases: the form is unchanged, the network says no form, or the network names a
            // different form. force sends an unchanged form into one of the last two branches.
            LNE_UlfbjornTransformSystem.Form form = this.ReadNetworkForm();
            if (form == this._activeForm && !force)
            {
                // While a form stays active but its visual is missing, for example because the
                // prefab was not loaded yet, the build is retried at most once a second.
                if (form != LNE_UlfbjornTransformSystem.Form.None && this._formVisual == null && Time.time >= this._nextVisualRetry)
                {
                    this._nextVisualRetry = Time.time + 1f;
                    this.BuildFormVisual(form);
                }
            }
            else if (form == LNE_UlfbjornTransformSystem.Form.None)
            {
                LNE_UlfbjornTransformSystem.Form oldForm = this._activeForm;
                this._activeForm = form;
                this.RestoreHiddenRenderers();
                this.DestroyFormVisual();
                // Revert effects play only when a form actually ended on a living player, so the
                // forced reconcile at Start plays nothing.
                if (oldForm != LNE_UlfbjornTransformSystem.Form.None && this._player != null && !this._player.IsDead())
                {
                    this.PlayRevertFx(oldForm);
                }
            }
            else
            {
                this._activeForm = form;
                this.BuildFormVisual(form);
                // Only the local client reads the end time. If the form expired while this
                // instance was not running, it reverts quietly with no cooldown.
                if (this._player == Player.m_localPlayer)
                {
                    this._localEndTime = this.ReadZdoFloat("LNE_UlfbjornFormEnd", 0f);

                    if (this._localEndTime > 0f && this.GetNetworkTime() >= this._localEndTime)
                        this.ReturnToMortal(true, false);
                }
            }
        }

        private bool BuildFormVisual(LNE_UlfbjornTransformSystem.Form form)
        {
            // Any earlier visual is torn down first, so calling this again replaces the visual
            // instead of stacking a second copy.
            this.RestoreHiddenRenderers();
            this.DestroyFormVisual();
            string prefabName = form == LNE_UlfbjornTransformSystem.Form.Bjorn ? BearPrefabName : UlvPrefabName;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Debug.LogWarning((object)("[LNE Ulfbjorn] No se encontró el prefab de forma: " + prefabName));
                return false;
            }
            Transform visualTransform = FindVisualTransform(prefab.transform);
            if (visualTransform == null)
            {
                Debug.LogWarning((object)("[LNE Ulfbjorn] El prefab " + prefabName + " no contiene un objeto Visual."));
                return false;
            }
            // Only the prefab's Visual child is copied, not the whole creature. It is parented to
            // the player so it follows the player's transform; scale and height offset come from
            // per-form config.
            _formVisual = UnityEngine.Object.Instantiate(visualTransform.gameObject, this._player.transform);
            _formVisual.name = VisualRootName;
            _formVisual.SetActive(true);
            float scale = form == LNE_UlfbjornTransformSystem.Form.Bjorn ? Value(LNE_RaceServerConfig.UlfbjornBearVisualScale, 1f) : Value(LNE_RaceServerConfig.UlfbjornUlvVisualScale, 1f);
            float yOffset = form == LNE_UlfbjornTransformSystem.Form.Bjorn ? Value(LNE_RaceServerConfig.UlfbjornBearVisualYOffset, 0f) : Value(LNE_RaceServerConfig.UlfbjornUlvVisualYOffset, 0f);
            _formVisual.transform.localPosition = new Vector3(0f, yOffset, 0f);
            _formVisual.transform.localRotation = Quaternion.identity;
            _formVisual.transform.localScale = Vector3.one * scale;
            if (form == LNE_UlfbjornTransformSystem.Form.Bjorn)
                ApplyCustomBearTexture(_formVisual);
            // Every MonoBehaviour on the copy whose type name contains "AnimEvent", in any letter
            // case, is destroyed before the animator runs.
            RemoveUnsafeAnimationEvents(_formVisual);
            _formAnimator = _formVisual.GetComponent<Animator>() ?? _formVisual.GetComponentInChildren<Animator>(true);
            if (_formAnimator != null)
            {
                _formAnimator.enabled = true;
                // Root motion is off so the animator cannot move the copy away from the player.
                // AlwaysAnimate keeps it animating while it is offscreen.
                _formAnimator.applyRootMotion = false;
                _formAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                CacheAnimatorParameters(_formAnimator, _formParameters);
            }
            foreach (Renderer renderer in _formVisual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                    continue;

                // Every renderer in the copy is forced visible, and skinned meshes recompute their
                // bounds offscreen, whatever state the prefab stored.
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                if (renderer is SkinnedMeshRenderer skinnedRenderer)
                    skinnedRenderer.updateWhenOffscreen = true;
            }
            // HideNonFormRenderers skips anything under _formVisual, so it must run after the
            // visual is assigned, or the form would hide itself.
            CachePlayerAnimator();
            HideNonFormRenderers();
            this.LogAnimatorDiagnostics(prefabName);
            return true;
        }

        private static void ApplyCustomBearTexture(GameObject visual)
        {
            Texture2D customTexture = LoadCustomBearTexture();
            if (visual == null || customTexture == null)
                return;

            int rendererCount = 0;
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Particle and trail renderers are skipped. Other renderers are changed only if at
                // least one of their materials has one of the three texture properties.
                if (renderer == null || renderer is ParticleSystemRenderer || renderer is TrailRenderer)
                    continue;

                bool usesTextureShader = false;
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null)
                        continue;
                    if (material.HasProperty(MainTexProperty) || material.HasProperty(BaseMapProperty) || material.HasProperty(BaseColorMapProperty))
                    {
                        usesTextureShader = true;
                        break;
                    }
                }
                if (!usesTextureShader)
                    continue;

                // A property block changes only this renderer, so the prefab's shared materials
                // stay untouched. All three texture slots are set so the texture applies whichever
                // slot the shader reads.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetTexture(MainTexProperty, customTexture);
                block.SetTexture(BaseMapProperty, customTexture);
                block.SetTexture(BaseColorMapProperty, customTexture);
                renderer.SetPropertyBlock(block);
                rendererCount += 1;
            }
            LNE_Logger.Debug("[LNE Ulfbjorn] Textura exclusiva de Bjorn aplicada a " + rendererCount + " renderer(s).");
        }

        private static Texture2D LoadCustomBearTexture()
        {
            if (_customBearTextureLoadAttempted)
            {
                return _customBearTexture;
            }
            // The flag is set before loading, so a missing resource or a decode failure is not
            // retried for the rest of the process.
            _customBearTextureLoadAttempted = true;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = null;
                string[] resourceNames = assembly.GetManifestResourceNames();
                foreach (string candidate in resourceNames)
                {
                    // The first manifest resource whose name ends with the suffix, compared
                    // without letter case, is used.
                    if (candidate.EndsWith(BearTextureResourceSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        resourceName = candidate;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(resourceName))
                {
                    LNE_Logger.Debug("[LNE Ulfbjorn] No se encontró el recurso Bjornconvert.png.");
                    return null;
                }
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                        {
                            name = "LNE_Ulfbjorn_Bjornconvert"
                        };
                        texture.filterMode = FilterMode.Bilinear;
                        texture.wrapMode = TextureWrapMode.Repeat;
                        texture.anisoLevel = 2;
                        texture.hideFlags = HideFlags.DontSave;
                        // On decode failure the texture object is destroyed and null is returned.
                        // The cached field stays null.
                        if (!ImageConversion.LoadImage(texture, memory.ToArray(), true))
                        {
                            UnityEngine.Object.Destroy(texture);
                            return null;
                        }
                        _customBearTexture = texture;
                    }
                }
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Ulfbjorn] No se pudo cargar Bjornconvert.png: " + ex.Message);
            }
            return _customBearTexture;
        }

        private static Transform FindVisualTransform(Transform root)
        {
            if (root == null)
                return (Transform)null;
            // A direct child named exactly "Visual" is preferred. Otherwise every transform,
            // inactive ones and the root included, is searched for that name in any letter case.
            Transform transform = root.Find("Visual");
            if (transform != null)
                return transform;
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && string.Equals(child.name, "Visual", StringComparison.OrdinalIgnoreCase))
                    return child;
            }
            return (Transform)null;
        }

        private static void RemoveUnsafeAnimationEvents(GameObject root)
        {
            if (root == null)
                return;
            foreach (MonoBehaviour monoBehaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (monoBehaviour == null)
                    continue;
                string name = monoBehaviour.GetType().Name;
                if (name.IndexOf("AnimEvent", StringComparison.OrdinalIgnoreCase) >= 0)
                    UnityEngine.Object.Destroy(monoBehaviour);
            }
        }

        private void DestroyFormVisual()
        {
            if (this._formVisual != null)
                UnityEngine.Object.Destroy(this._formVisual);
            this._formVisual = (GameObject)null;
            // The form animator and its parameter map are cleared with the visual, so the animator
            // helpers do nothing until a new visual is built.
            this._formAnimator = null;
            this._formParameters.Clear();
        }

        private void HideNonFormRenderers()
        {
            if (this._player == null || this._formVisual == null)
                return;
            Transform formRoot = this._formVisual.transform;
            int equipmentSignature = GetRendererEquipmentSignature();
            // The cache is rebuilt when empty, when equipment changes, or once a second. Setting
            // _nextRendererCacheRefresh to 0 elsewhere forces a rebuild on the next call.
            if (this._rendererSweepCache.Count == 0 || equipmentSignature != this._lastRendererEquipmentSignature || Time.time >= this._nextRendererCacheRefresh)
            {
                this._rendererSweepCache.Clear();
                this._player.GetComponentsInChildren<Renderer>(true, this._rendererSweepCache);
                this._lastRendererEquipmentSignature = equipmentSignature;
                this._nextRendererCacheRefresh = Time.time + 1f;
            }
            for (int index = 0; index < this._rendererSweepCache.Count; ++index)
            {
                Renderer renderer = this._rendererSweepCache[index];
                // Renderers inside the form visual stay visible. Newly spawned player renderers,
                // such as new equipment, are hidden as soon as the cache is rebuilt.
                if (renderer == null || renderer.transform.IsChildOf(formRoot))
                    continue;
                if (!this._hiddenRenderers.ContainsKey(renderer))
                {
                    this._hiddenRenderers[renderer] = new RendererState()
                    {
                        Enabled = renderer.enabled,
                        ForceRenderingOff = renderer.forceRenderingOff
                    };
                }
                // forceRenderingOff is used for hiding and enabled is never changed here. Both
                // values are still saved so the restore can put both back.
                if (!renderer.forceRenderingOff)
                    renderer.forceRenderingOff = true;
            }
        }

        private int GetRendererEquipmentSignature()
        {
            VisEquipment vis = this._player != null ? this._player.m_visEquipment : null;
            if (vis == null)
                return 0;
            // Combines the nine equipment item hashes into one value with the usual 17/31 scheme.
            // Overflow wraps because of unchecked. A player with no VisEquipment always gives 0.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + vis.m_currentUtilityItemHash;
                hash = hash * 31 + vis.m_currentChestItemHash;
                hash = hash * 31 + vis.m_currentLegItemHash;
                hash = hash * 31 + vis.m_currentHelmetItemHash;
                hash = hash * 31 + vis.m_currentShoulderItemHash;
                hash = hash * 31 + vis.m_currentRightItemHash;
                hash = hash * 31 + vis.m_currentLeftItemHash;
                hash = hash * 31 + vis.m_currentRightBackItemHash;
                hash = hash * 31 + vis.m_currentLeftBackItemHash;
                return hash;
            }
        }

        private void RestoreHiddenRenderers()
        {
            foreach (KeyValuePair<Renderer, RendererState> item in this._hiddenRenderers)
            {
                if (item.Key == null)
                    continue;
                item.Key.enabled = item.Value.Enabled;
                item.Key.forceRenderingOff = item.Value.ForceRenderingOff;
            }
            this._hiddenRenderers.Clear();
            this._rendererSweepCache.Clear();
            // The sentinel signature and zero refresh time make the next hide sweep rebuild its
            // cache from scratch.
            this._lastRendererEquipmentSignature = int.MinValue;
            this._nextRendererCacheRefresh = 0f;
        }

        private void SyncNativeAnimator()
        {
            if (this._formAnimator == null)
                return;
            this.CachePlayerAnimator();
            if (this._playerAnimator == null)
                return;
            // Values are read from the player's own animator, with defaults when a parameter is
            // missing: on-ground true, in-water false, speeds 0.
            bool onGround = this.GetBool(this._playerAnimator, this._playerParameters, OnGroundHash, true);
            bool inWater = this.GetBool(this._playerAnimator, this._playerParameters, InWaterHash, false);
            // During an attack the planar speeds are sent as 0 so the form stays still in its
            // attack clip. Turn speed is still copied.
            float forwardSpeed = this._isAttacking ? 0f : this.GetFloat(this._playerAnimator, this._playerParameters, ForwardSpeedHash, 0f);
            float sidewaySpeed = this._isAttacking ? 0f : this.GetFloat(this._playerAnimator, this._playerParameters, SidewaySpeedHash, 0f);
            float turnSpeed = this.GetFloat(this._playerAnimator, this._playerParameters, TurnSpeedHash, 0f);
            this.SetFloat(this._formAnimator, this._formParameters, ForwardSpeedHash, forwardSpeed);
            this.SetFloat(this._formAnimator, this._formParameters, SidewaySpeedHash, sidewaySpeed);
            this.SetFloat(this._formAnimator, this._formParameters, TurnSpeedHash, turnSpeed);
            // Speed is the planar magnitude: forward 3 and sideways 4 give 5. "moving" becomes
            // true once the absolute speeds add up to more than 0.01.
            this.SetFloat(this._formAnimator, this._formParameters, SpeedHash, Mathf.Sqrt(forwardSpeed * forwardSpeed + sidewaySpeed * sidewaySpeed));
            this.SetBool(this._formAnimator, this._formParameters, OnGroundHash, onGround);
            this.SetBool(this._formAnimator, this._formParameters, InWaterHash, inWater);
            this.SetBool(this._formAnimator, this._formParameters, MovingHash, Mathf.Abs(forwardSpeed) + Mathf.Abs(sidewaySpeed) > 0.01f);
        }

        private void ZeroNativeMotionParameters()
        {
            if (this._formAnimator == null)
                return;
            this.SetFloat(this._formAnimator, this._formParameters, ForwardSpeedHash, 0.0f);
            this.SetFloat(this._formAnimator, this._formParameters, SidewaySpeedHash, 0.0f);
            this.SetFloat(this._formAnimator, this._formParameters, SpeedHash, 0.0f);
            this.SetBool(this._formAnimator, this._formParameters, MovingHash, false);
        }

        private void CachePlayerAnimator()
        {
            // The lookup stops once an animator is found. Until then it looks for a direct
            // "Visual" child on each call, which may appear after the player spawns.
            if (this._playerAnimator != null || this._player == null)
                return;
            Transform visual = this._player.transform.Find("Visual");
            this._playerAnimator = visual != null ? visual.GetComponent<Animator>() : null;
            if (this._playerAnimator != null)
                this.CacheAnimatorParameters(this._playerAnimator, this._playerParameters);
        }

        private void TriggerFormAnimation(string[] candidates)
        {
            if (this._formAnimator == null || candidates == null)
                return;
            foreach (string candidate in candidates)
            {
                // The first candidate that exists as a trigger is fired, matched without letter
                // case, and the rest are ignored. If none match, only a debug line is logged.
                string parameterName = this.FindParameter(this._formAnimator, candidate, AnimatorControllerParameterType.Trigger);
                if (string.IsNullOrEmpty(parameterName))
                    continue;
                this._formAnimator.SetTrigger(parameterName);
                return;
            }
            LNE_Logger.Debug("[LNE Ulfbjorn] No se encontró trigger compatible para " + this._activeForm + ".");
        }

        private void ReconcileRemoteAttack()
        {
            int seq = this.ReadZdoInt("LNE_UlfbjornAttackSeq", 0);
            // A sequence of 0 or less, or one already seen, is ignored. If several attacks happen
            // between polls, only the last kind is replayed.
            if (seq <= 0 || seq == this._lastAttackSequence)
                return;
            this._lastAttackSequence = seq;
            // The local client has already played its own attack. Remote players not showing a
            // form have no animator to drive, so only the sequence is recorded for them.
            if (this._player == Player.m_localPlayer || this._activeForm == LNE_UlfbjornTransformSystem.Form.None)
                return;
            int kind = this.ReadZdoInt("LNE_UlfbjornAttackKind", 0);
            AttackSpec spec = this.AttackSpecFromKind(kind);
            if (spec != null)
            {
                // Remote replays show only the animation and sound; damage is dealt only by
                // ExecuteMeleeDamage on the attacking client.
                this.TriggerFormAnimation(spec.TriggerCandidates);
                this.PlayFirstAvailableEffect(spec.SoundCandidates);
            }
        }

        private AttackSpec AttackSpecFromKind(int kind)
        {
            // Trigger and sound lists here must match those in BuildAttackSpec for the same kind.
            // Kinds 3 and 4 share one entry, and any unknown kind returns null, which plays
            // nothing.
            switch (kind)
            {
                case 1:
                    return new AttackSpec()
                    {
                        TriggerCandidates = new string[6]
                        {
                            "attack1",
                            "attack_claw",
                            "attack_claw0",
                            "attack_swipe",
                            "attack_bite",
                            "attack"
                        },
                        SoundCandidates = new string[4]
                        {
                            "sfx_bjorn_attack",
                            "sfx_bear_attack",
                            "sfx_lox_attack_bite",
                            "sfx_troll_attack"
                        }
                    };
                case 2:
                    return new AttackSpec()
                    {
                        TriggerCandidates = new string[5]
                        {
                            "attack2",
                            "attack_claw_double",
                            "attack_claw1",
                            "attack_slam",
                            "attack_bite"
                        },
                        SoundCandidates = new string[4]
                        {
                            "sfx_bjorn_attack",
                            "sfx_bear_attack",
                            "sfx_lox_attack_bite",
                            "sfx_troll_attack"
                        }
                    };
                case 3:
                case 4:
                    return new AttackSpec()
                    {
                        TriggerCandidates = new string[3]
                        {
                            "attack_bite",
                            "attack",
                            "attack1"
                        },
                        SoundCandidates = new string[3]
                        {
                            "sfx_ulv_attack",
                            "sfx_wolf_attack",
                            "sfx_fenring_attack"
                        }
                    };
                case 5:
                    return new AttackSpec()
                    {
                        TriggerCandidates = new string[3]
                        {
                            "attack_slash",
                            "attack_claw",
                            "attack_bite"
                        },
                        SoundCandidates = new string[3]
                        {
                            "sfx_ulv_attack",
                            "sfx_wolf_attack",
                            "sfx_fenring_attack"
                        }
                    };
                default:
                    return (AttackSpec)null;
            }
        }

        private void PublishAttack(int kind)
        {
            ZDO zdo = this.GetOwnedZdo();
            if (zdo == null)
                return;
            // Only the ZDO owner writes. The kind is set before the sequence bump, so a reader
            // that sees the new sequence also finds the matching kind. The local copy is updated
            // so this client does not replay its own attack.
            int sequence = zdo.GetInt("LNE_UlfbjornAttackSeq", 0) + 1;
            zdo.Set("LNE_UlfbjornAttackKind", kind);
            zdo.Set("LNE_UlfbjornAttackSeq", sequence);
            this._lastAttackSequence = sequence;
        }

        private void WriteNetworkForm(LNE_UlfbjornTransformSystem.Form form, float endTime)
        {
            ZDO zdo = this.GetOwnedZdo();
            if (zdo == null)
                return;

            // The form is stored by its enum name and read back with a case-insensitive parse. The
            // end time is in network seconds, with 0 meaning permanent.
            zdo.Set("LNE_UlfbjornForm", form.ToString());
            zdo.Set("LNE_UlfbjornFormEnd", endTime);
        }

        private void ClearNetworkForm()
        {
            ZDO zdo = this.GetOwnedZdo();
            if (zdo == null)
                return;
            // This value does not parse as a Form name, so ReadNetworkForm turns it into None.
            zdo.Set("LNE_UlfbjornForm", "");
            zdo.Set("LNE_UlfbjornFormEnd", 0.0f);
        }

        private LNE_UlfbjornTransformSystem.Form ReadNetworkForm()
        {
            string text = this.ReadZdoString("LNE_UlfbjornForm", "");
            LNE_UlfbjornTransformSystem.Form result;
            // Any text that does not parse as a Form name reads as None.
            return Enum.TryParse<LNE_UlfbjornTransformSystem.Form>(text, true, out result)
                ? result
                : LNE_UlfbjornTransformSystem.Form.None;
        }

        private ZDO GetOwnedZdo()
        {
            // Writes need a valid net view that this client owns. Otherwise null is returned and
            // every write helper does nothing.
            return !(this._player?.m_nview == null)
                && this._player.m_nview.IsValid()
                && this._player.m_nview.IsOwner()
                ? this._player.m_nview.GetZDO()
                : null;
        }

        private ZDO GetZdo()
        {
            // Reads only need a valid net view, so remote instances can see their owner's state.
            return (this._player?.m_nview == null || !this._player.m_nview.IsValid()) ? null : this._player.m_nview.GetZDO();
        }

        private string ReadZdoString(string key, string fallback)
        {
            ZDO zdo = this.GetZdo();
            return (object)zdo != null ? zdo.GetString(key, fallback) : fallback;
        }

        private int ReadZdoInt(string key, int fallback)
        {
            ZDO zdo = this.GetZdo();
            return (object)zdo != null ? zdo.GetInt(key, fallback) : fallback;
        }

        private float ReadZdoFloat(string key, float fallback)
        {
            ZDO zdo = this.GetZdo();
            return (object)zdo != null ? zdo.GetFloat(key, fallback) : fallback;
        }

        private void ApplyFormStatus(LNE_UlfbjornTransformSystem.Form form, float duration)
        {
            StatusEffect template = form == LNE_UlfbjornTransformSystem.Form.Bjorn ? EffectRegister.ulfbjornBearFormEffect : EffectRegister.ulfbjornUlvFormEffect;
            SEMan seMan = this._player?.GetSEMan();
            if (template == null || seMan == null)
                return;
            // The template's ttl is changed only for the duration of AddStatusEffect, so the new
            // instance starts with this form's duration. The finally block puts the shared
            // template back even if the add throws.
            float previousTtl = template.m_ttl;
            StatusEffect effect = null;
            try
            {
                template.m_ttl = duration;
                effect = seMan.AddStatusEffect(template.NameHash(), true);
            }
            finally
            {
                template.m_ttl = previousTtl;
            }
            // The ttl is set again on the returned instance, so it carries the duration even if
            // the add path did not copy it from the template.
            if (effect != null)
                effect.m_ttl = duration;
        }

        private void RemoveFormStatuses()
        {
            SEMan seMan = this._player?.GetSEMan();
            if (seMan == null)
                return;
            // Both form effects are removed by name hash whichever form was active, so a leftover
            // effect from the other form is cleared too.
            seMan.RemoveStatusEffect(BearFormEffectName.GetStableHashCode(), true);
            seMan.RemoveStatusEffect(UlvFormEffectName.GetStableHashCode(), true);
        }

        private void RefreshRaceVisualsAfterRevert()
        {
            // Only the local player's race visuals are refreshed. Exceptions are logged so a
            // refresh failure cannot break the revert.
            if (_player == null || _player != Player.m_localPlayer)
                return;
            try
            {
                LNE_RaceVisualController controller = _player.GetComponent<LNE_RaceVisualController>();
                controller?.Refresh();
                LNE_RaceBodyHiding.Refresh(_player);
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Ulfbjorn] Refresh tras volver a forma mortal: " + ex.Message);
            }
        }

        private void PlayRevertFx(LNE_UlfbjornTransformSystem.Form form)
        {
            // One visual effect and one sound are spawned, each taken as the first prefab that
            // exists in its list.
            PlayFirstAvailableEffect(form == LNE_UlfbjornTransformSystem.Form.Bjorn
                ? new[] { "fx_bjorn_death", "vfx_bjorn_death" }
                : new[] { "vfx_ulv_death", "fx_ulv_death" });
            PlayFirstAvailableEffect(form == LNE_UlfbjornTransformSystem.Form.Bjorn
                ? new[] { "sfx_bjorn_death", "sfx_bear_death", "sfx_lox_death" }
                : new[] { "sfx_ulv_death", "sfx_wolf_death", "sfx_fenring_death" });
        }

        private void PlayFirstAvailableEffect(string[] names)
        {
            if (names == null || ZNetScene.instance == null || this._player == null)
                return;
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null)
                {
                    // The effect is placed at the player's position in world space, not parented,
                    // so it stays where it spawned if the player moves.
                    UnityEngine.Object.Instantiate<GameObject>(prefab, this._player.transform.position, Quaternion.identity);
                    break;
                }
            }
        }

        private void LogAnimatorDiagnostics(string prefabName)
        {
            if (this._formAnimator == null)
            {
                LNE_Logger.Debug("[LNE Ulfbjorn] " + prefabName + " no tiene Animator en Visual.");
            }
            else
            {
                List<string> parameters = new List<string>();
                // Lists every form animator parameter as name:type, which helps check which
                // triggers the candidate lists can match.
                foreach (AnimatorControllerParameter parameter in this._formAnimator.parameters)
                    parameters.Add(parameter.name + ":" + parameter.type);
                LNE_Logger.Debug("[LNE Ulfbjorn] Forma " + prefabName + " preparada | animator=" + this._formAnimator.name + " | params=[" + string.Join(", ", parameters.ToArray()) + "]");
            }
        }

        private static bool CanHitTarget(Player attacker, Character target)
        {
            // Non-player characters can always be hit. A player can be hit only when both players
            // have PvP on, and any exception blocks the hit.
            if (!(target is Player))
                return true;

            try
            {
                return attacker.IsPVPEnabled() && ((Player)target).IsPVPEnabled();
            }
            catch
            {
                return false;
            }
        }

        private static bool SameCharacter(Player player, Character target)
        {
            if (player == null || target == null)
                return false;

            // Checks the object, its GameObject and the shared transform root, so colliders on
            // child objects of the attacker count as the attacker.
            return player == target
                || player.gameObject == target.gameObject
                || player.transform.root == target.transform.root;
        }

        private void UpdateTransformHud()
        {
            // The HUD is hidden, not destroyed, for remote players, dead players, non-members of
            // the race, or when forms are disabled.
            if (this._player == null
                || this._player != Player.m_localPlayer
                || this._player.IsDead()
                || !this._cachedHasUlfbjornRace
                || !this.FormsEnabled())
            {
                this.HideTransformHud();
                return;
            }

            this.EnsureTransformHud();
            if (this._hudRoot == null)
                return;
            if (!this._hudRoot.activeSelf)
                this._hudRoot.SetActive(true);

            // A form counts as permanent for display only when it has no end time and the cached
            // tier is 8 or more. Cooldown is shown only while no form is active.
            bool activePermanent = this._activeForm != LNE_UlfbjornTransformSystem.Form.None && this._localEndTime <= 0f && this._cachedBossTier >= 8;
            float activeRemaining = (this._activeForm == LNE_UlfbjornTransformSystem.Form.None || activePermanent) ? 0f : Mathf.Max(0f, this._localEndTime - this.GetNetworkTime());
            float cooldownRemaining = this._activeForm == LNE_UlfbjornTransformSystem.Form.None ? Mathf.Max(0f, this._cooldownUntil - Time.time) : 0f;
            this.UpdateHudSlot(this._bearHud, LNE_UlfbjornTransformSystem.Form.Bjorn, LNE_RaceServerConfig.UlfbjornBearKey, KeyCode.V, activeRemaining, cooldownRemaining, activePermanent);
            this.UpdateHudSlot(this._ulvHud, LNE_UlfbjornTransformSystem.Form.Ulv, LNE_RaceServerConfig.UlfbjornUlvKey, KeyCode.H, activeRemaining, cooldownRemaining, activePermanent);
        }

        private void EnsureTransformHud()
        {
            // Built once, lazily, under the game HUD. It is recreated only after
            // DestroyTransformHud has cleared _hudRoot.
            if (this._hudRoot != null || Hud.instance == null)
                return;

            this._hudRoot = new GameObject("LNE_UlfbjornFormsHUD");
            this._hudRoot.transform.SetParent(Hud.instance.transform, false);
            RectTransform rect = this._hudRoot.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            // The 108-pixel width fits two 52-pixel slots at x 0 and 56 with a 4-pixel gap. It is
            // anchored near the bottom-left corner.
            rect.sizeDelta = new Vector2(108f, 52f);
            rect.anchoredPosition = new Vector2(135f, 88f);

            this._bearHud = CreateHudSlot(this._hudRoot.transform, BearPrefabName, 0f, BearFormIconFileName);
            this._ulvHud = CreateHudSlot(this._hudRoot.transform, UlvPrefabName, 56f, UlvFormIconFileName);
            this._hudRoot.SetActive(false);
        }

        private static FormHudSlot CreateHudSlot(Transform parent, string name, float x, string iconFileName)
        {
            FormHudSlot slot = new FormHudSlot();
            slot.Root = new GameObject(name + "Form");
            slot.Root.transform.SetParent(parent, false);
            RectTransform rect = slot.Root.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(52f, 52f);
            rect.anchoredPosition = new Vector2(x, 0f);

            GameObject iconObj = CreateStretchedUiObject(slot.Root.transform, "Icon");
            slot.Icon = iconObj.AddComponent<Image>();
            slot.Icon.sprite = LNE_EmbeddedIconLoader.LoadSprite(iconFileName);
            // UI Forma: solo textura embebida del mod, sin fallback cromático/símbolo.
            slot.Icon.preserveAspect = true;
            slot.Icon.color = Color.white;

            // Children are drawn in creation order: icon, active overlay, cooldown overlay, timer
            // text, then the key badge on top.
            GameObject activeObj = CreateStretchedUiObject(slot.Root.transform, "ActiveOverlay");
            slot.ActiveOverlay = activeObj.AddComponent<Image>();
            slot.ActiveOverlay.color = new Color(1f, 0.72f, 0.16f, 0.32f);
            // The radial fill starts at the top and runs counter-clockwise, so it shrinks toward
            // the top as its fill amount falls toward 0.
            slot.ActiveOverlay.type = Image.Type.Filled;
            slot.ActiveOverlay.fillMethod = Image.FillMethod.Radial360;
            slot.ActiveOverlay.fillOrigin = (int)Image.Origin360.Top;
            slot.ActiveOverlay.fillClockwise = false;
            slot.ActiveOverlay.fillAmount = 0f;
            slot.ActiveOverlay.enabled = false;

            GameObject cooldownObj = CreateStretchedUiObject(slot.Root.transform, "CooldownOverlay");
            slot.CooldownOverlay = cooldownObj.AddComponent<Image>();
            slot.CooldownOverlay.color = new Color(0f, 0f, 0f, 0.72f);
            slot.CooldownOverlay.type = Image.Type.Filled;
            slot.CooldownOverlay.fillMethod = Image.FillMethod.Radial360;
            slot.CooldownOverlay.fillOrigin = (int)Image.Origin360.Top;
            slot.CooldownOverlay.fillClockwise = false;
            slot.CooldownOverlay.fillAmount = 0f;

            GameObject timerObj = CreateStretchedUiObject(slot.Root.transform, "Timer");
            slot.TimerText = timerObj.AddComponent<Text>();
            ConfigureHudText(slot.TimerText, 18, TextAnchor.MiddleCenter);

            GameObject keyBadge = new GameObject("KeyBadge");
            keyBadge.transform.SetParent(slot.Root.transform, false);
            RectTransform keyRect = keyBadge.AddComponent<RectTransform>();
            // The badge covers the lower-right corner of the slot, from 57% to 100% of its width
            // and the bottom 38% of its height.
            keyRect.anchorMin = new Vector2(0.57f, 0f);
            keyRect.anchorMax = new Vector2(1f, 0.38f);
            keyRect.offsetMin = Vector2.zero;
            keyRect.offsetMax = Vector2.zero;
            Image keyBg = keyBadge.AddComponent<Image>();
            keyBg.color = new Color(0f, 0f, 0f, 0.76f);

            GameObject keyObj = CreateStretchedUiObject(keyBadge.transform, "Key");
            slot.KeyText = keyObj.AddComponent<Text>();
            ConfigureHudText(slot.KeyText, 13, TextAnchor.MiddleCenter);
            return slot;
        }

        private static GameObject CreateStretchedUiObject(Transform parent, string name)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return obj;
        }

        private static void ConfigureHudText(Text text, int fontSize, TextAnchor alignment)
        {
            if (text == null)
                return;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = alignment;
            text.color = Color.white;
            text.text = "";
            Outline outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        private void UpdateHudSlot(FormHudSlot slot, LNE_UlfbjornTransformSystem.Form form, ConfigEntry<KeyboardShortcut> shortcut, KeyCode fallback, float activeRemaining, float cooldownRemaining, bool activePermanent)
        {
            if (slot == null)
                return;

            bool active = this._activeForm == form;
            // The slot of the form not in use is greyed out while the other form is active. With
            // no form active, both icons stay white.
            bool inactiveAlternative = this._activeForm != LNE_UlfbjornTransformSystem.Form.None && !active;
            if (slot.Icon != null)
            {
                slot.Icon.color = inactiveAlternative ? new Color(0.42f, 0.42f, 0.42f, 0.72f) : Color.white;
            }

            if (slot.ActiveOverlay != null)
            {
                slot.ActiveOverlay.enabled = active && (activePermanent || activeRemaining > 0f);
                // The fill is the share of time left over the full duration, recomputed from the
                // current tier. For example, 60 s left of 180 gives 0.33. The 0.1 floor avoids
                // dividing by zero.
                slot.ActiveOverlay.fillAmount = !active ? 0f : (activePermanent ? 1f : (activeRemaining > 0f ? Mathf.Clamp01(activeRemaining / Mathf.Max(0.1f, GetFormDuration())) : 0f));
            }

            if (slot.CooldownOverlay != null)
            {
                slot.CooldownOverlay.fillAmount = cooldownRemaining > 0f ? Mathf.Clamp01(cooldownRemaining / Mathf.Max(0.1f, GetFormCooldown())) : 0f;
            }

            if (slot.TimerText != null)
            {
                // -1 is a sentinel for a permanent form and is shown as "MAX". The active time
                // wins over the cooldown, and 0 leaves the text empty.
                int seconds = active && activePermanent
                    ? -1
                    : active && activeRemaining > 0f
                        ? Mathf.CeilToInt(activeRemaining)
                        : cooldownRemaining > 0f
                            ? Mathf.CeilToInt(cooldownRemaining)
                            : 0;

                // The text is rewritten only when the whole-second value changes. The int.MinValue
                // start makes the first update always write.
                if (slot.LastTimerValue != seconds)
                {
                    slot.LastTimerValue = seconds;
                    slot.TimerText.text = seconds == -1 ? "MAX" : (seconds > 0 ? seconds.ToString() : "");
                }
            }

            // A null config entry falls back to the hard-coded key. The label is rebuilt only when
            // the key changes.
            KeyCode key = shortcut != null ? shortcut.Value.MainKey : fallback;
            if (slot.KeyText != null && slot.LastKey != key)
            {
                slot.LastKey = key;
                string label = GetShortcutLabel(key);
                slot.LastKeyLabel = label;
                slot.KeyText.text = label;
            }
        }

        private static string GetShortcutLabel(KeyCode key)
        {
            string label = key.ToString();
            // Number-row key names drop their "Alpha" prefix, so Alpha1 shows as "1".
            if (label.StartsWith("Alpha", StringComparison.Ordinal))
                label = label.Substring("Alpha".Length);
            return label;
        }

        private void HideTransformHud()
        {
            if (this._hudRoot != null && this._hudRoot.activeSelf)
                this._hudRoot.SetActive(false);
        }

        private void DestroyTransformHud()
        {
            if (this._hudRoot != null)
                UnityEngine.Object.Destroy(this._hudRoot);
            this._hudRoot = null;
            this._bearHud = null;
            this._ulvHud = null;
        }

        private static bool GameplayInputAllowed()
        {
            // Input is blocked while chat has focus, while the console, menu or inventory is open,
            // or while either race panel is open.
            if (Chat.instance != null && Chat.instance.HasFocus())
                return false;
            if (Console.IsVisible() || Menu.IsVisible())
                return false;
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                return false;
            if (LNE_RaceSelectionUI.IsOpen || LNE_RaceDetailPanelUI.IsOpen)
                return false;
            return true;
        }

        private static bool ShortcutPressed(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
        {
            // Uses the config shortcut, modifiers included, when an entry exists. Otherwise it
            // falls back to a plain key-down check.
            return entry != null ? entry.Value.IsDown() : Input.GetKeyDown(fallback);
        }

        private bool FormsEnabled()
        {
            // A missing config entry counts as enabled.
            return LNE_RaceServerConfig.UlfbjornFormsEnabled == null || LNE_RaceServerConfig.UlfbjornFormsEnabled.Value;
        }

        private float GetFormDuration()
        {
            // The base is at least 5 s. The tier is clamped to 0..7, and each reward tier adds 60
            // s. For example, a base of 120 with RewardTier returning 2 gives 240 s.
            float baseDuration = Mathf.Max(5f, Value(LNE_RaceServerConfig.UlfbjornFormDuration, 120f));
            int bossTier = this._cachedBossTier;
            int rewardTier = Mathf.Clamp(bossTier, 0, 7);
            return baseDuration + LNE_DeepNorthProgress.RewardTier(rewardTier) * 60f;
        }

        private static float GetFormCooldown()
        {
            // Negative config values become 0, and the default of 0 means no cooldown.
            return Mathf.Max(0f, Value(LNE_RaceServerConfig.UlfbjornFormCooldown, 0f));
        }

        private static float GetTransformRevealDelay()
        {
            // Clamped to 0..3 s. ActivateRoutine still waits longer if the transformation
            // animation runs longer.
            return Mathf.Clamp(Value(LNE_RaceServerConfig.UlfbjornTransformRevealDelay, 0.65f), 0f, 3f);
        }

        private static float GetFormHealthBonus(LNE_UlfbjornTransformSystem.Form form)
        {
            LNE_RaceBalanceConfig config = form == LNE_UlfbjornTransformSystem.Form.Bjorn
                ? LNE_RaceServerConfig.UlfbjornBearForm
                : LNE_RaceServerConfig.UlfbjornUlvForm;
            // Negative bonuses are treated as 0, so activation never deals damage through Heal.
            return config?.HealthBonus != null ? Mathf.Max(0f, config.HealthBonus.Value) : 0f;
        }

        private float GetNetworkTime()
        {
            // Falls back to local Time.time before ZNet exists. End times written then would then
            // be measured on that local clock.
            return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
        }

        private static float Value(ConfigEntry<float> entry, float fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        private void CacheAnimatorParameters(Animator animator, Dictionary<int, AnimatorControllerParameterType> target)
        {
            target.Clear();
            if (animator == null)
                return;
            // Keyed by nameHash, which matches the Animator.StringToHash values in the static
            // fields above.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
                target[parameter.nameHash] = parameter.type;
        }

        private bool HasParameter(Dictionary<int, AnimatorControllerParameterType> parameters, int hash, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameterType actualType;
            return parameters.TryGetValue(hash, out actualType) && actualType == type;
        }

        private string FindParameter(Animator animator, string name, AnimatorControllerParameterType type)
        {
            if (animator == null || string.IsNullOrWhiteSpace(name))
                return null;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                // Matches name and type without letter case and returns the animator's own
                // spelling, so SetTrigger gets the exact name.
                if (parameter.type == type && string.Equals(parameter.name, name, StringComparison.OrdinalIgnoreCase))
                    return parameter.name;
            }
            return null;
        }

        private float GetFloat(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, float fallback)
        {
            // A missing parameter, or one of the wrong type, returns the fallback instead of
            // letting the animator log a warning.
            return animator != null && this.HasParameter(parameters, hash, AnimatorControllerParameterType.Float) ? animator.GetFloat(hash) : fallback;
        }

        private bool GetBool(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, bool fallback)
        {
            return animator != null && this.HasParameter(parameters, hash, AnimatorControllerParameterType.Bool) ? animator.GetBool(hash) : fallback;
        }

        private void SetFloat(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, float value)
        {
            if (animator != null && this.HasParameter(parameters, hash, AnimatorControllerParameterType.Float))
                animator.SetFloat(hash, value);
        }

        private void SetBool(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, bool value)
        {
            if (animator != null && this.HasParameter(parameters, hash, AnimatorControllerParameterType.Bool))
                animator.SetBool(hash, value);
        }

        private static string Localize(string key, string fallback)
        {
            try
            {
                string value = Localization.instance?.Localize(key);
                // A blank result, or one equal to the key itself, counts as untranslated and uses
                // the fallback. Any exception also falls back.
                if (!string.IsNullOrWhiteSpace(value) && value != key)
                    return value;
            }
            catch
            {
            }
            return fallback;
        }

        private static void ShowCenter(string key, string fallback)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localize(key, fallback), 0, (Sprite)null, false, true);
        }

        private static void ShowCenterFormat(string key, string fallback, params object[] args)
        {
            // The template is localized before formatting. The formatted text is passed as the
            // fallback, so it is what is shown.
            string template = Localize(key, fallback);
            ShowCenter("", string.Format(template, args));
        }

        private sealed class AttackSpec
        {
            /// <summary>
            /// Kind is the 1–5 code published in the ZDO. DamageDelay and LockDuration are seconds
            /// from the start of the attack, with the lock covering the whole swing.
            /// </summary>
            public int Kind;
            public float Radius;
            public float PushForce;
            public float Stamina;
            public float DamageDelay;
            public float LockDuration;
            public ItemDrop.ItemData DamageSource;
            public string[] TriggerCandidates;
            public string[] SoundCandidates;
        }

        private sealed class FormHudSlot
        {
            public GameObject Root;
            public Image Icon;
            public Image ActiveOverlay;
            public Image CooldownOverlay;
            public Text TimerText;
            public Text KeyText;
            /// <summary>
            /// LastTimerValue starts at int.MinValue and LastKey at 0, so the first UpdateHudSlot
            /// call always writes both texts.
            /// </summary>
            public string LastKeyLabel;
            public int LastTimerValue = int.MinValue;
            public KeyCode LastKey = (KeyCode)0;
        }

        private struct RendererState
        {
            /// <summary>
            /// Both flags are saved because hiding changes forceRenderingOff and restoring puts
            /// back both.
            /// </summary>
            public bool Enabled;
            public bool ForceRenderingOff;
        }
    }
}
