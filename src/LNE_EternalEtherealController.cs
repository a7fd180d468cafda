/*
 * Turns the player into a ghost-like form on a keypress and keeps every client's view of that form
 * in step through two values stored on the player's network object. The owning client writes those
 * values in Activate, ReturnToMortal and ClearNetworkState. Every instance, the owner included,
 * polls them in ReconcileNetworkState and builds or tears down the visual to match. While the form
 * is active, a copy of the Ghost prefab's Visual child is parented to the player and the player's
 * own renderers are forced off in throttled LateUpdate sweeps. The copy's animator is fed movement
 * values read from the player's animator every frame. For the local player only, the form also
 * disables the collider and gravity, remembers the last unblocked position so exiting can move the
 * player out of geometry, and drives two HUD elements that show duration, cooldown and the bound
 * key.
 */
using System;
using System.Collections.Generic;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    /// <summary>
    /// Behavior for Eternal's manual Ethereal Form.
    /// </summary>
    internal sealed class LNE_EternalEtherealController : MonoBehaviour
    {
        /// <summary>
        /// Name looked up in the ZNetScene prefab registry. BuildFormVisual fails and activation is
        /// undone when it is absent.
        /// </summary>
        private const string GhostPrefabName = "Ghost";
        /// <summary>
        /// Name given to the instantiated copy under the player.
        /// </summary>
        private const string VisualRootName = "LNE_EternalEtherealVisual";
        /// <summary>
        /// Passed to LNE_EmbeddedIconLoader for both the ability icon and the active-status icon.
        /// </summary>
        private const string HudIconFileName = "EternalEtherealFormIcon.png";
        /// <summary>
        /// Used only when the config shortcut entry is null, both for input and for the HUD key
        /// label.
        /// </summary>
        private const KeyCode EtherealKey = KeyCode.H;

        private Player _player;
        private GameObject _formVisual;
        private Animator _formAnimator;
        private Animator _playerAnimator;
        private GameObject _hudRoot;
        private Image _hudIcon;
        private Image _hudActiveOverlay;
        private Image _hudCooldownOverlay;
        private Text _hudTimer;
        private Text _hudKey;
        private GameObject _activeStatusRoot;
        private Image _activeStatusIcon;
        private Text _activeStatusTimer;
        /// <summary>
        /// Mirrors the network active flag. It is set locally by Activate and ReturnToMortal, and
        /// on every client by ReconcileNetworkState.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Refreshed every 0.5 s for the local player only. It gates both input handling and HUD
        /// visibility.
        /// </summary>
        private bool _cachedHasRace;
        /// <summary>
        /// Set in OnApplicationQuit so OnDestroy skips writing network state during shutdown.
        /// </summary>
        private bool _isQuitting;
        /// <summary>
        /// End of the form in network time. Zero means either inactive or permanent (no expiry).
        /// </summary>
        private float _localEndTime;
        /// <summary>
        /// Local Time.time value that is not written to the network, so the cooldown only exists on
        /// this client.
        /// </summary>
        private float _cooldownUntil;
        private float _nextRaceCheck;
        private float _nextNetworkPoll;
        /// <summary>
        /// Original state of each player renderer hidden by the sweep. An entry is added only the
        /// first time a renderer is seen, so a restore returns it to its pre-form state, not to the
        /// forced-off state.
        /// </summary>
        private readonly Dictionary<Renderer, RendererState> _hiddenRenderers = new Dictionary<Renderer, RendererState>();
        private float _nextRendererSweep;
        /// <summary>
        /// Reused list of the player's renderers. It is rebuilt when equipment changes or once per
        /// second, so the 0.25 s sweeps avoid a hierarchy search each time.
        /// </summary>
        private readonly List<Renderer> _rendererSweepCache = new List<Renderer>(64);
        /// <summary>
        /// int.MinValue acts as a "never computed" marker so the first sweep after a restore always
        /// rebuilds the cache.
        /// </summary>
        private int _lastEquipmentSignature = int.MinValue;
        private float _nextRendererCacheRefresh;
        /// <summary>
        /// Maps parameter name hash to type so the Get and Set helpers only touch parameters that
        /// exist with the expected type.
        /// </summary>
        private readonly Dictionary<int, AnimatorControllerParameterType> _formParameters = new Dictionary<int, AnimatorControllerParameterType>();
        private readonly Dictionary<int, AnimatorControllerParameterType> _playerParameters = new Dictionary<int, AnimatorControllerParameterType>();

        /// <summary>
        /// True only while this component has changed the player's fly flag, collider and gravity
        /// and still owes their restore.
        /// </summary>
        private bool _phaseOwned;
        /// <summary>
        /// These three values are captured in EnterPhaseMode and written back in ExitPhaseMode.
        /// </summary>
        private bool _previousDebugFly;
        private bool _previousColliderEnabled;
        private bool _previousUseGravity;
        private bool _hasSafePosition;
        /// <summary>
        /// Cached together with the race check. It is 0 when the race is missing.
        /// </summary>
        private int _cachedBossTier;
        /// <summary>
        /// Last probed position where the shrunken capsule overlapped nothing. ExitPhaseMode moves
        /// the player here if they end up inside geometry.
        /// </summary>
        private Vector3 _lastSafePosition;
        /// <summary>
        /// Layers treated as solid by IsPositionBlocked.
        /// </summary>
        private int _phaseMask;
        /// <summary>
        /// Fixed buffer for OverlapCapsuleNonAlloc. Any single hit that is not the player's own
        /// collider is enough to report the position as blocked.
        /// </summary>
        private readonly Collider[] _phaseOverlapBuffer = new Collider[32];
        /// <summary>
        /// These defaults are used until CacheCapsuleShape copies the real values from the player's
        /// capsule collider.
        /// </summary>
        private float _capsuleRadius = 0.35f;
        private float _capsuleHeight = 1.8f;
        private Vector3 _capsuleCenter = new Vector3(0f, 0.9f, 0f);
        private float _nextSafeProbe;

        internal bool IsActive => _active;

        /// <summary>
        /// Caches the owning Player, the solid-layer mask, the player animator and the capsule
        /// shape before the first Update.
        /// </summary>
        private void Awake()
        {
            _player = GetComponent<Player>();
            _phaseMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
            CachePlayerAnimator();
            CacheCapsuleShape();
        }

        private void Start()
        {
            // A forced reconcile always runs one of the two branches. It builds the form when a
            // player object appears with the network flag already set, and is a harmless teardown
            // otherwise.
            ReconcileNetworkState(true);
        }

        private void Update()
        {
            if (_player == null)
                return;

            // Expiry, input and HUD run only for the local player. Remote instances only reconcile
            // and animate.
            bool local = _player == Player.m_localPlayer;
            if (local)
            {
                // Race and tier lookups are throttled to twice per second rather than run every
                // frame.
                if (Time.time >= _nextRaceCheck)
                {
                    _nextRaceCheck = Time.time + 0.5f;
                    _cachedHasRace = LNE_EternalEtherealSystem.HasEternalRace(_player);
                    _cachedBossTier = _cachedHasRace ? LNE_EternalEtherealSystem.GetBossTier(_player) : 0;
                }

                HandleLocalState();
                if (_cachedHasRace)
                    HandleInput();
                UpdateHud();
            }

            if (Time.time >= _nextNetworkPoll)
            {
                // Polls every 0.1 s while active so a remote end or expiry is picked up quickly,
                // and every 0.5 s otherwise.
                _nextNetworkPoll = Time.time + (_active ? 0.10f : 0.50f);
                ReconcileNetworkState(false);
            }

            // Runs on every instance so remote copies of the form also animate. It returns at once
            // when no form animator exists.
            SyncNativeAnimator();
        }

        private void LateUpdate()
        {
            // The 0.25 s sweep re-hides renderers that appear after the form was built, such as
            // newly equipped items.
            if (!_active || Time.time < _nextRendererSweep)
                return;
            _nextRendererSweep = Time.time + 0.25f;
            HideNonFormRenderers();
        }

        private void OnApplicationQuit()
        {
            _isQuitting = true;
        }

        private void OnDestroy()
        {
            // Only the local owner clears the network flag, and never during application quit.
            if (!_isQuitting && _player != null && _player == Player.m_localPlayer)
                ClearNetworkState();

            // destroying: true skips moving the player back to the last safe position and only
            // restores the physics flags.
            ExitPhaseMode(destroying: true);
            RestoreHiddenRenderers();
            DestroyFormVisual();
            DestroyHud();
        }

        private void HandleLocalState()
        {
            if (!_active)
                return;

            // Death, the feature being disabled or the race being lost ends the form silently and
            // without cooldown.
            if (_player.IsDead() || !LNE_EternalEtherealSystem.IsEnabled() || !LNE_EternalEtherealSystem.HasEternalRace(_player))
            {
                ReturnToMortal(quiet: true, applyCooldown: false);
                return;
            }

            MaintainPhaseMode();

            // An end time of 0 (permanent) never expires here. For example, activating at network
            // time 1000 with a 30 s duration gives an end of 1030, and the first Update at or
            // after 1030 exits with cooldown.
            if (_localEndTime > 0f && GetNetworkTime() >= _localEndTime)
                ReturnToMortal(quiet: false, applyCooldown: true);
        }

        private void HandleInput()
        {
            // Input is ignored while chat, console, menu, inventory or the race panels have the
            // player's attention.
            if (!LNE_EternalEtherealSystem.IsEnabled() || !GameplayInputAllowed())
                return;
            if (!ShortcutPressed(LNE_RaceServerConfig.EternalEtherealKey, EtherealKey))
                return;

            // The same key toggles the form off. A manual exit applies the cooldown and soul
            // exhaustion just as expiry does.
            if (_active)
            {
                ReturnToMortal(quiet: false, applyCooldown: true);
                return;
            }

            // Blocking checks run in order: the immortality passive, then soul exhaustion, then
            // local cooldown. The first that applies shows a centre message and aborts.
            if (LNE_EternalImmortalityPassive.IsActive(_player))
            {
                ShowCenter(LNE_EternalEtherealSystem.IsSpanish()
                    ? "Voluntad Inmortal está activa. Tu alma no puede abandonar el cuerpo."
                    : LNE_Localization.English("Eternal Will is active. Your soul cannot leave the body."));
                return;
            }

            float soulExhaustion = LNE_EternalSoulExhaustion.GetRemaining(_player);
            if (soulExhaustion > 0f)
            {
                ShowCenter(LNE_EternalEtherealSystem.IsSpanish()
                    ? $"Agotamiento del Alma: {Mathf.CeilToInt(soulExhaustion)}s"
                    : LNE_Localization.Format($"Soul Exhaustion: {Mathf.CeilToInt(soulExhaustion)}s"));
                return;
            }

            // The cooldown is measured in local Time.time, unlike the end time, which uses network
            // time.
            float cooldown = Mathf.Max(0f, _cooldownUntil - Time.time);
            if (cooldown > 0f)
            {
                ShowCenter(LNE_EternalEtherealSystem.IsSpanish()
                    ? $"Forma etérea en recarga: {Mathf.CeilToInt(cooldown)}s"
                    : LNE_Localization.Format($"Ethereal Form cooldown: {Mathf.CeilToInt(cooldown)}s"));
                return;
            }

            Activate();
        }

        private void Activate()
        {
            if (_player == null || _player.IsDead())
                return;

            // The duration is computed even when the form is permanent because the status HUD
            // receives it below.
            float duration = LNE_EternalEtherealSystem.GetDuration(_player, _cachedBossTier);
            bool permanent = LNE_EternalEtherealSystem.IsPermanentUnlocked(_cachedBossTier);
            // A permanent form stores 0 as its end, which every later check reads as "no expiry".
            float endTime = permanent ? 0f : GetNetworkTime() + duration;
            // The network write comes first and fails when the network view is invalid or not
            // owned, leaving local state untouched.
            if (!WriteNetworkState(active: true, endTime: endTime))
            {
                ShowCenter(LNE_EternalEtherealSystem.IsSpanish()
                    ? "El vínculo etéreo todavía no está listo."
                    : LNE_Localization.English("The ethereal bond is not ready yet."));
                return;
            }

            // Setting _active before the visual is built means the next poll sees the network and
            // local flags agree and does not rebuild.
            _active = true;
            _localEndTime = endTime;
            LNE_EternalEtherealSystem.CleanDamageOverTimeStatusEffects(_player);
            UpdateActiveStatusHud(duration, permanent);

            // On failure the flag, end time and network value are all undone, so polling clients
            // see the form as inactive again.
            if (!BuildFormVisual())
            {
                _active = false;
                _localEndTime = 0f;
                ClearNetworkState();
                ShowCenter(LNE_EternalEtherealSystem.IsSpanish()
                    ? "No se encontró el prefab Ghost para la Forma Etérea."
                    : LNE_Localization.English("The Ghost prefab required by Ethereal Form was not found."));
                return;
            }

            // Phase mode is entered only after the visual exists, so a missing prefab never leaves
            // the player without collision.
            EnterPhaseMode();
            PlayFirstAvailableEffect(new[] { "vfx_ghost_death", "fx_ghost_death" });
            ShowCenter(LNE_EternalEtherealSystem.IsSpanish()
                ? permanent
                    ? "Tu esencia domina por completo la forma etérea. Pulsa H para regresar."
                    : "Tu esencia abandona la carne."
                : permanent
                    ? LNE_Localization.English("Your essence has mastered Ethereal Form. Press H to return.")
                    : LNE_Localization.English("Your essence leaves the flesh."));
        }

        private void ReturnToMortal(bool quiet, bool applyCooldown)
        {
            // The guard makes repeated calls harmless, since HandleLocalState, HandleInput and
            // ReconcileNetworkState can all reach this method.
            if (!_active)
                return;

            _active = false;
            _localEndTime = 0f;
            // The network flag is cleared before local teardown. Physics is restored before
            // renderers so the safe-position check uses the current position.
            ClearNetworkState();
            ExitPhaseMode(destroying: false);
            RestoreHiddenRenderers();
            DestroyFormVisual();
            PlayFirstAvailableEffect(new[] { "vfx_ghost_death", "fx_ghost_death" });
            PlayFirstAvailableEffect(new[] { "sfx_ghost_death", "sfx_wraith_death" });

            // Only manual exits and expiry apply a cooldown. For example, a 60 s cooldown sets
            // _cooldownUntil to now + 60 and adds 15 s of soul exhaustion, which HandleInput
            // checks before the cooldown.
            if (applyCooldown)
            {
                _cooldownUntil = Time.time + LNE_EternalEtherealSystem.GetCooldown(_player, _cachedBossTier);
                LNE_EternalSoulExhaustion.Apply(_player, 15f);
            }
            HideActiveStatusHud();

            // Race visual controllers are re-applied after the player's renderers have been
            // restored.
            RefreshRaceVisuals();
            if (!quiet)
            {
                ShowCenter(LNE_EternalEtherealSystem.IsSpanish()
                    ? "Tu esencia regresa al cuerpo."
                    : LNE_Localization.English("Your essence returns to the body."));
            }
        }

        private bool BuildFormVisual()
        {
            // Restoring and destroying first lets this method be called again from
            // ReconcileNetworkState without stacking copies or recording forced-off renderer
            // states as originals.
            RestoreHiddenRenderers();
            DestroyFormVisual();

            GameObject ghost = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(GhostPrefabName) : null;
            if (ghost == null)
            {
                LNE_Logger.Debug("[LNE Eternal] No se encontró el prefab Ghost.");
                return false;
            }

            // Only the Visual subtree is cloned, so components on the prefab's root are not
            // instantiated with it.
            Transform sourceVisual = FindVisualTransform(ghost.transform);
            if (sourceVisual == null)
            {
                LNE_Logger.Debug("[LNE Eternal] Ghost no contiene un objeto Visual.");
                return false;
            }

            // Parenting to the player makes the copy follow the player's movement and rotation.
            _formVisual = UnityEngine.Object.Instantiate(sourceVisual.gameObject, _player.transform);
            _formVisual.name = VisualRootName;
            _formVisual.SetActive(true);
            // The Y offset and scale come from config, falling back to 0 and 1 when their entries
            // are null.
            _formVisual.transform.localPosition = new Vector3(0f, Value(LNE_RaceServerConfig.EternalEtherealVisualYOffset, 0f), 0f);
            _formVisual.transform.localRotation = Quaternion.identity;
            _formVisual.transform.localScale = Vector3.one * Value(LNE_RaceServerConfig.EternalEtherealVisualScale, 1f);
            RemoveUnsafeAnimationEvents(_formVisual);

            // The animator is searched on the clone's root first, then on its children, inactive
            // ones included.
            _formAnimator = _formVisual.GetComponent<Animator>() ?? _formVisual.GetComponentInChildren<Animator>(true);
            if (_formAnimator != null)
            {
                _formAnimator.enabled = true;
                // Root motion off keeps the clone's animation from moving it relative to the
                // player. AlwaysAnimate keeps it animating when off-screen.
                _formAnimator.applyRootMotion = false;
                _formAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                CacheAnimatorParameters(_formAnimator, _formParameters);
            }

            // Every renderer in the clone is forced visible, including ones disabled in the
            // prefab. updateWhenOffscreen keeps skinned bounds current.
            foreach (Renderer renderer in _formVisual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                    continue;
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                if (renderer is SkinnedMeshRenderer skinned)
                    skinned.updateWhenOffscreen = true;
            }

            // This is a no-op when the player animator is already cached.
            CachePlayerAnimator();
            // Renderers are hidden immediately instead of waiting for the next LateUpdate sweep.
            HideNonFormRenderers();
            return true;
        }

        /// <summary>
        /// Brings local state in line with the network flag. When the two already agree and the
        /// call is not forced, it only rebuilds a missing visual; an inactive flag tears everything
        /// down; an active flag builds the form and, for the local player, restores the end time
        /// and phase mode.
        /// </summary>
        private void ReconcileNetworkState(bool force)
        {
            bool networkActive = ReadZdoBool("LNE_EternalEtherealActive", false);
            if (networkActive == _active && !force)
            {
                // Retries the build when an earlier attempt failed, for example when the prefab
                // registry was not yet available.
                if (networkActive && _formVisual == null)
                    BuildFormVisual();
                return;
            }

            if (!networkActive)
            {
                bool wasActive = _active;
                _active = false;
                _localEndTime = 0f;
                // Physics is only ever changed on the local player, matching EnterPhaseMode's own
                // check.
                if (_player == Player.m_localPlayer)
                    ExitPhaseMode(destroying: false);
                RestoreHiddenRenderers();
                DestroyFormVisual();
                // The effect plays only on a real active-to-inactive transition for a living
                // player.
                if (wasActive && _player != null && !_player.IsDead())
                    PlayFirstAvailableEffect(new[] { "vfx_ghost_death", "fx_ghost_death" });
                return;
            }

            _active = true;
            BuildFormVisual();
            if (_player == Player.m_localPlayer)
            {
                // The local timer is taken from the stored end so it continues from that value
                // instead of restarting.
                _localEndTime = ReadZdoFloat("LNE_EternalEtherealEnd", 0f);
                EnterPhaseMode();
                // If the stored end has already passed, the form exits at once, silently and with
                // cooldown.
                if (_localEndTime > 0f && GetNetworkTime() >= _localEndTime)
                    ReturnToMortal(quiet: true, applyCooldown: true);
            }
        }

        /// <summary>
        /// Writes the active flag and end time together. It returns false when this client does not
        /// own the player's network object.
        /// </summary>
        private bool WriteNetworkState(bool active, float endTime)
        {
            ZDO zdo = GetOwnedZdo();
            if (zdo == null)
                return false;

            zdo.Set("LNE_EternalEtherealActive", active);
            zdo.Set("LNE_EternalEtherealEnd", endTime);
            return true;
        }

        private void ClearNetworkState()
        {
            // The result is ignored, so a non-owner silently writes nothing.
            WriteNetworkState(active: false, endTime: 0f);
        }

        /// <summary>
        /// Idempotent through _phaseOwned and limited to the local player. A null pass-through
        /// config entry counts as enabled; only an explicit false blocks it.
        /// </summary>
        private void EnterPhaseMode()
        {
            if (_phaseOwned || _player == null || _player != Player.m_localPlayer)
                return;
            if (LNE_RaceServerConfig.EternalEtherealPassThroughEnabled != null &&
                !LNE_RaceServerConfig.EternalEtherealPassThroughEnabled.Value)
                return;

            // The capsule is re-read in case the player's collider changed since Awake.
            CacheCapsuleShape();
            // The entry position is treated as the first safe point.
            _lastSafePosition = _player.transform.position;
            _hasSafePosition = true;
            _previousDebugFly = _player.m_debugFly;
            _previousColliderEnabled = _player.m_collider != null && _player.m_collider.enabled;
            // A missing rigidbody is recorded as gravity on.
            _previousUseGravity = _player.m_body == null || _player.m_body.useGravity;

            _player.m_debugFly = true;
            if (_player.m_collider != null)
                _player.m_collider.enabled = false;
            if (_player.m_body != null)
                _player.m_body.useGravity = false;
            _phaseOwned = true;
            // The first safety probe runs 0.15 s after entering, then every 0.2 s from
            // MaintainPhaseMode.
            _nextSafeProbe = Time.time + 0.15f;
        }

        private void MaintainPhaseMode()
        {
            // Follows the config live while the form is active: turning pass-through off exits
            // phase mode, and turning it back on re-enters it.
            bool wanted = LNE_RaceServerConfig.EternalEtherealPassThroughEnabled == null ||
                          LNE_RaceServerConfig.EternalEtherealPassThroughEnabled.Value;
            if (!wanted)
            {
                if (_phaseOwned)
                    ExitPhaseMode(destroying: false);
                return;
            }

            if (!_phaseOwned)
                EnterPhaseMode();

            // A blocked probe leaves the previous safe point in place, so the stored point is
            // always the most recent clear one.
            if (!_phaseOwned || Time.time < _nextSafeProbe)
                return;

            _nextSafeProbe = Time.time + 0.20f;
            Vector3 position = _player.transform.position;
            if (!IsPositionBlocked(position))
            {
                _lastSafePosition = position;
                _hasSafePosition = true;
            }
        }

        private void ExitPhaseMode(bool destroying)
        {
            if (!_phaseOwned || _player == null)
                return;

            // The player is moved back only when the current position overlaps geometry and a safe
            // point exists. The rigidbody position is set as well so physics does not put the
            // player back.
            if (!destroying && IsPositionBlocked(_player.transform.position) && _hasSafePosition)
            {
                _player.transform.position = _lastSafePosition;
                if (_player.m_body != null)
                    _player.m_body.position = _lastSafePosition;
            }

            _player.m_debugFly = _previousDebugFly;
            if (_player.m_collider != null)
                _player.m_collider.enabled = _previousColliderEnabled;
            if (_player.m_body != null)
            {
                _player.m_body.useGravity = _previousUseGravity;
                // Velocity is zeroed unless the player was flying before, stopping motion built up
                // while gravity was off.
                if (!_previousDebugFly)
                    _player.m_body.velocity = Vector3.zero;
            }

            _phaseOwned = false;
        }

        /// <summary>
        /// Probes a capsule narrowed to 82% of the collider radius and 90% of its height, so
        /// surfaces merely touching the collider are less likely to count. With radius 0.35, height
        /// 1.8, centre y 0.9 and scale 1: radius 0.287, height 1.62, half segment 0.523, end points
        /// 0.377 and 1.423 above the root.
        /// </summary>
        private bool IsPositionBlocked(Vector3 rootPosition)
        {
            // A zero mask selects no layers, so nothing can block.
            if (_phaseMask == 0 || _player == null)
                return false;

            Vector3 scale = _player.transform.lossyScale;
            float scaleXZ = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // The radius never drops below 0.08, and the height never drops below the diameter, so
            // the capsule cannot become degenerate.
            float radius = Mathf.Max(0.08f, _capsuleRadius * scaleXZ * 0.82f);
            float height = Mathf.Max(radius * 2f, _capsuleHeight * Mathf.Abs(scale.y) * 0.9f);
            Vector3 center = rootPosition + _player.transform.rotation * Vector3.Scale(_capsuleCenter, scale);
            float halfSegment = Mathf.Max(0f, height * 0.5f - radius);
            Vector3 top = center + Vector3.up * halfSegment;
            Vector3 bottom = center + Vector3.down * halfSegment;

            int count = Physics.OverlapCapsuleNonAlloc(
                bottom,
                top,
                radius,
                _phaseOverlapBuffer,
                _phaseMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                Collider candidate = _phaseOverlapBuffer[i];
                // Each slot is cleared as it is read so the shared buffer does not keep old
                // collider references.
                _phaseOverlapBuffer[i] = null;
                // Colliders belonging to the player's own hierarchy are ignored.
                if (candidate == null || candidate.transform.IsChildOf(_player.transform))
                    continue;
                return true;
            }

            return false;
        }

        private void CacheCapsuleShape()
        {
            // Leaves the current values in place when the player has no capsule collider.
            CapsuleCollider capsule = _player != null ? _player.m_collider : null;
            if (capsule == null)
                return;
            _capsuleRadius = capsule.radius;
            _capsuleHeight = capsule.height;
            _capsuleCenter = capsule.center;
        }

        /// <summary>
        /// Forces off every player renderer outside the form clone. The renderer list is rebuilt
        /// when it is empty, when the equipment signature changes, or at least once per second.
        /// </summary>
        private void HideNonFormRenderers()
        {
            if (_player == null || _formVisual == null)
                return;

            Transform formRoot = _formVisual.transform;
            int equipmentSignature = GetEquipmentSignature();
            if (_rendererSweepCache.Count == 0 || equipmentSignature != _lastEquipmentSignature || Time.time >= _nextRendererCacheRefresh)
            {
                _rendererSweepCache.Clear();
                _player.GetComponentsInChildren(true, _rendererSweepCache);
                _lastEquipmentSignature = equipmentSignature;
                _nextRendererCacheRefresh = Time.time + 1.00f;
            }

            foreach (Renderer renderer in _rendererSweepCache)
            {
                if (renderer == null || renderer.transform.IsChildOf(formRoot))
                    continue;
                // Only the first-seen state is recorded. Later sweeps would otherwise store the
                // forced-off value as the original.
                if (!_hiddenRenderers.ContainsKey(renderer))
                {
                    _hiddenRenderers[renderer] = new RendererState
                    {
                        Enabled = renderer.enabled,
                        ForceRenderingOff = renderer.forceRenderingOff
                    };
                }
                // Only forceRenderingOff is changed; the recorded enabled flag is written back on
                // restore, but the sweep itself leaves it alone.
                renderer.forceRenderingOff = true;
            }
        }

        private void RestoreHiddenRenderers()
        {
            // Skips renderers destroyed while hidden, since Unity's null check is true for
            // destroyed objects.
            foreach (KeyValuePair<Renderer, RendererState> pair in _hiddenRenderers)
            {
                if (pair.Key == null)
                    continue;
                pair.Key.enabled = pair.Value.Enabled;
                pair.Key.forceRenderingOff = pair.Value.ForceRenderingOff;
            }
            // Resetting the cache and signature makes the next sweep rebuild from scratch.
            _hiddenRenderers.Clear();
            _rendererSweepCache.Clear();
            _lastEquipmentSignature = int.MinValue;
            _nextRendererCacheRefresh = 0f;
        }

        /// <summary>
        /// Combines the nine equipped-item hashes with the usual 17/31 scheme so any equipment
        /// change alters the value. It returns 0 when there is no VisEquipment, and overflow wraps
        /// under C#'s default unchecked arithmetic.
        /// </summary>
        private int GetEquipmentSignature()
        {
            VisEquipment visual = _player != null ? _player.m_visEquipment : null;
            if (visual == null)
                return 0;

            int hash = 17;
            hash = hash * 31 + visual.m_currentUtilityItemHash;
            hash = hash * 31 + visual.m_currentChestItemHash;
            hash = hash * 31 + visual.m_currentLegItemHash;
            hash = hash * 31 + visual.m_currentHelmetItemHash;
            hash = hash * 31 + visual.m_currentShoulderItemHash;
            hash = hash * 31 + visual.m_currentRightItemHash;
            hash = hash * 31 + visual.m_currentLeftItemHash;
            hash = hash * 31 + visual.m_currentRightBackItemHash;
            hash = hash * 31 + visual.m_currentLeftBackItemHash;
            return hash;
        }

        private void RefreshRaceVisuals()
        {
            // Local player only. Exceptions are logged so a failing refresh cannot stop
            // ReturnToMortal before its message.
            if (_player == null || _player != Player.m_localPlayer)
                return;
            try
            {
                _player.GetComponent<Systems.LNE_RaceVisualController>()?.Refresh();
                Systems.LNE_RaceBodyHiding.Refresh(_player);
            }
            catch (Exception e)
            {
                LNE_Logger.Debug("[LNE Eternal] Refresh tras Forma Etérea: " + e.Message);
            }
        }

        /// <summary>
        /// Copies the player's movement parameters onto the form clone's animator. Speed is the
        /// planar length, so forward 3 and sideways 4 give 5. Moving is true when abs(forward) +
        /// abs(sideways) exceeds 0.01, and onGround defaults to true when the player lacks it.
        /// </summary>
        private void SyncNativeAnimator()
        {
            if (_formAnimator == null)
                return;
            // The player animator lookup is retried every frame until it succeeds.
            CachePlayerAnimator();
            if (_playerAnimator == null)
                return;

            float forward = GetFloat(_playerAnimator, _playerParameters, ForwardSpeedHash, 0f);
            float sideway = GetFloat(_playerAnimator, _playerParameters, SidewaySpeedHash, 0f);
            float turn = GetFloat(_playerAnimator, _playerParameters, TurnSpeedHash, 0f);

            SetFloat(_formAnimator, _formParameters, ForwardSpeedHash, forward);
            SetFloat(_formAnimator, _formParameters, SidewaySpeedHash, sideway);
            SetFloat(_formAnimator, _formParameters, TurnSpeedHash, turn);
            SetFloat(_formAnimator, _formParameters, SpeedHash, Mathf.Sqrt((forward * forward) + (sideway * sideway)));
            SetBool(_formAnimator, _formParameters, OnGroundHash, GetBool(_playerAnimator, _playerParameters, OnGroundHash, true));
            SetBool(_formAnimator, _formParameters, InWaterHash, GetBool(_playerAnimator, _playerParameters, InWaterHash, false));
            SetBool(_formAnimator, _formParameters, MovingHash, Mathf.Abs(forward) + Mathf.Abs(sideway) > 0.01f);
        }

        /// <summary>
        /// Looks only at a direct child named "Visual" and caches the result once.
        /// </summary>
        private void CachePlayerAnimator()
        {
            if (_playerAnimator != null || _player == null)
                return;
            Transform visual = _player.transform.Find("Visual");
            _playerAnimator = visual != null ? visual.GetComponent<Animator>() : null;
            if (_playerAnimator != null)
                CacheAnimatorParameters(_playerAnimator, _playerParameters);
        }

        private void UpdateHud()
        {
            // The HUD shows only for a living local player with the race while the feature is
            // enabled; in every other case both HUD parts are hidden.
            if (_player == null || _player != Player.m_localPlayer || _player.IsDead() || !_cachedHasRace || !LNE_EternalEtherealSystem.IsEnabled())
            {
                HideHud();
                return;
            }

            EnsureHud();
            if (_hudRoot == null)
                return;
            if (!_hudRoot.activeSelf)
                _hudRoot.SetActive(true);

            float duration = LNE_EternalEtherealSystem.GetDuration(_player, _cachedBossTier);
            float cooldown = LNE_EternalEtherealSystem.GetCooldown(_player, _cachedBossTier);
            bool permanent = _active && _localEndTime <= 0f;
            // For example, an end of 1030 at network time 1018 leaves 12 s; with a 30 s duration
            // the active fill is 0.4 and the timer shows 12.
            float active = _active && !permanent ? Mathf.Max(0f, _localEndTime - GetNetworkTime()) : 0f;
            // Cooldown is shown only while the form is inactive.
            float cool = !_active ? Mathf.Max(0f, _cooldownUntil - Time.time) : 0f;

            if (_hudIcon != null)
                _hudIcon.color = _active ? Color.white : new Color(0.84f, 0.90f, 1f, 0.95f);

            if (_hudActiveOverlay != null)
            {
                _hudActiveOverlay.enabled = _active;
                // Max(0.1) guards against a zero duration or cooldown in the division.
                _hudActiveOverlay.fillAmount = _active
                    ? permanent ? 1f : Mathf.Clamp01(active / Mathf.Max(0.1f, duration))
                    : 0f;
            }

            if (_hudCooldownOverlay != null)
            {
                _hudCooldownOverlay.fillAmount = cool > 0f
                    ? Mathf.Clamp01(cool / Mathf.Max(0.1f, cooldown))
                    : 0f;
            }

            if (_hudTimer != null)
            {
                int left = _active && !permanent ? Mathf.CeilToInt(active) : cool > 0f ? Mathf.CeilToInt(cool) : 0;
                // Shows ∞ when permanent and an empty string when nothing is running.
                _hudTimer.text = permanent ? "∞" : left > 0 ? left.ToString() : "";
            }

            if (_hudKey != null)
            {
                _hudKey.text = ShortcutLabel(LNE_RaceServerConfig.EternalEtherealKey, EtherealKey);
            }

            // Called every frame so the top-right status follows the same remaining time.
            UpdateActiveStatusHud(active, permanent);
        }

        private void EnsureHud()
        {
            // Built once under Hud.instance and only after that exists. Later siblings draw on
            // top: icon, active fill, cooldown shade, timer, then key badge.
            if (_hudRoot != null || Hud.instance == null)
                return;

            _hudRoot = new GameObject("LNE_EternalEtherealHUD");
            _hudRoot.transform.SetParent(Hud.instance.transform, false);
            RectTransform rect = _hudRoot.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(52f, 52f);
            // Anchored to the bottom-left corner as a 52x52 square at (195, 88).
            rect.anchoredPosition = new Vector2(195f, 88f);

            GameObject icon = CreateStretchedObject(_hudRoot.transform, "Icon");
            _hudIcon = icon.AddComponent<Image>();
            _hudIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(HudIconFileName);
            _hudIcon.preserveAspect = true;

            GameObject active = CreateStretchedObject(_hudRoot.transform, "ActiveOverlay");
            _hudActiveOverlay = active.AddComponent<Image>();
            _hudActiveOverlay.color = new Color(0.20f, 0.85f, 1f, 0.34f);
            _hudActiveOverlay.type = Image.Type.Filled;
            _hudActiveOverlay.fillMethod = Image.FillMethod.Radial360;
            _hudActiveOverlay.fillOrigin = (int)Image.Origin360.Top;
            // Both overlays fill radially from the top, counter-clockwise.
            _hudActiveOverlay.fillClockwise = false;

            GameObject cooldown = CreateStretchedObject(_hudRoot.transform, "CooldownOverlay");
            _hudCooldownOverlay = cooldown.AddComponent<Image>();
            _hudCooldownOverlay.color = new Color(0f, 0f, 0f, 0.72f);
            _hudCooldownOverlay.type = Image.Type.Filled;
            _hudCooldownOverlay.fillMethod = Image.FillMethod.Radial360;
            _hudCooldownOverlay.fillOrigin = (int)Image.Origin360.Top;
            _hudCooldownOverlay.fillClockwise = false;

            GameObject timer = CreateStretchedObject(_hudRoot.transform, "Timer");
            _hudTimer = timer.AddComponent<Text>();
            ConfigureHudText(_hudTimer, 18, TextAnchor.MiddleCenter);

            GameObject badge = new GameObject("KeyBadge");
            badge.transform.SetParent(_hudRoot.transform, false);
            RectTransform badgeRect = badge.AddComponent<RectTransform>();
            // The key badge occupies the bottom-right part of the icon.
            badgeRect.anchorMin = new Vector2(0.57f, 0f);
            badgeRect.anchorMax = new Vector2(1f, 0.38f);
            badgeRect.offsetMin = Vector2.zero;
            badgeRect.offsetMax = Vector2.zero;
            badge.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.76f);
            GameObject keyText = CreateStretchedObject(badge.transform, "Key");
            _hudKey = keyText.AddComponent<Text>();
            ConfigureHudText(_hudKey, 13, TextAnchor.MiddleCenter);

            // Starts hidden. UpdateHud activates it when its conditions hold.
            _hudRoot.SetActive(false);
        }

        private void HideHud()
        {
            if (_hudRoot != null && _hudRoot.activeSelf)
                _hudRoot.SetActive(false);
            HideActiveStatusHud();
        }

        private void UpdateActiveStatusHud(float activeRemaining, bool permanent = false)
        {
            // Hidden when inactive, or when a timed form has no time left. Activate calls this
            // with the full duration before the first HUD update.
            if (!_active || (!permanent && activeRemaining <= 0f))
            {
                HideActiveStatusHud();
                return;
            }

            EnsureActiveStatusHud();
            if (_activeStatusRoot == null)
                return;
            if (!_activeStatusRoot.activeSelf)
                _activeStatusRoot.SetActive(true);

            if (_activeStatusTimer != null)
                _activeStatusTimer.text = permanent ? "∞" : Mathf.CeilToInt(activeRemaining).ToString();
        }

        private void EnsureActiveStatusHud()
        {
            // Built once, anchored to the top-right corner as a 46x46 square offset by (-165,
            // -62), with a timer strip across the lower 36%.
            if (_activeStatusRoot != null || Hud.instance == null)
                return;

            _activeStatusRoot = new GameObject("LNE_EternalEtherealActiveStatusHUD");
            _activeStatusRoot.transform.SetParent(Hud.instance.transform, false);
            RectTransform rect = _activeStatusRoot.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(46f, 46f);
            rect.anchoredPosition = new Vector2(-165f, -62f);

            GameObject icon = CreateStretchedObject(_activeStatusRoot.transform, "Icon");
            _activeStatusIcon = icon.AddComponent<Image>();
            _activeStatusIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(HudIconFileName);
            _activeStatusIcon.preserveAspect = true;
            _activeStatusIcon.color = new Color(0.82f, 0.96f, 1f, 1f);

            GameObject badge = new GameObject("TimerBadge");
            badge.transform.SetParent(_activeStatusRoot.transform, false);
            RectTransform badgeRect = badge.AddComponent<RectTransform>();
            badgeRect.anchorMin = new Vector2(0f, 0f);
            badgeRect.anchorMax = new Vector2(1f, 0.36f);
            badgeRect.offsetMin = Vector2.zero;
            badgeRect.offsetMax = Vector2.zero;
            badge.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.76f);
            GameObject timer = CreateStretchedObject(badge.transform, "Remaining");
            _activeStatusTimer = timer.AddComponent<Text>();
            ConfigureHudText(_activeStatusTimer, 14, TextAnchor.MiddleCenter);

            _activeStatusRoot.SetActive(false);
        }

        private void HideActiveStatusHud()
        {
            if (_activeStatusRoot != null && _activeStatusRoot.activeSelf)
            {
                _activeStatusRoot.SetActive(false);
            }
        }

        private void DestroyHud()
        {
            // Destroys both HUD roots and drops the references so Ensure methods could rebuild
            // them.
            if (_hudRoot != null)
                UnityEngine.Object.Destroy(_hudRoot);
            if (_activeStatusRoot != null)
                UnityEngine.Object.Destroy(_activeStatusRoot);
            _hudRoot = null;
            _activeStatusRoot = null;
            _activeStatusIcon = null;
            _activeStatusTimer = null;
        }

        private void DestroyFormVisual()
        {
            if (_formVisual != null)
                UnityEngine.Object.Destroy(_formVisual);
            _formVisual = null;
            _formAnimator = null;
            // Clears the parameter cache so its hashes are not applied to a later form animator.
            _formParameters.Clear();
        }

        /// <summary>
        /// Spawns the first prefab found in the list at the player's position; later names act as
        /// fallbacks. Nothing plays when none exist.
        /// </summary>
        private void PlayFirstAvailableEffect(string[] names)
        {
            if (names == null || ZNetScene.instance == null || _player == null)
                return;

            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                    continue;
                UnityEngine.Object.Instantiate(
                    prefab,
                    _player.transform.position,
                    Quaternion.identity);
                break;
            }
        }

        private ZDO GetOwnedZdo()
        {
            // Writes need ownership, while reads in GetZdo only need a valid view.
            if (_player?.m_nview == null || !_player.m_nview.IsValid() || !_player.m_nview.IsOwner())
                return null;
            return _player.m_nview.GetZDO();
        }

        private ZDO GetZdo()
        {
            if (_player?.m_nview == null || !_player.m_nview.IsValid())
                return null;
            return _player.m_nview.GetZDO();
        }

        private bool ReadZdoBool(string key, bool fallback)
        {
            ZDO zdo = GetZdo();
            // Falls back when the network object is unavailable. For the active flag that means
            // inactive.
            return zdo != null ? zdo.GetBool(key, fallback) : fallback;
        }

        private float ReadZdoFloat(string key, float fallback)
        {
            ZDO zdo = GetZdo();
            return zdo != null ? zdo.GetFloat(key, fallback) : fallback;
        }

        /// <summary>
        /// Checks a direct child named Visual first, then every descendant, inactive ones included,
        /// by case-insensitive name.
        /// </summary>
        private static Transform FindVisualTransform(Transform root)
        {
            if (root == null)
                return null;
            Transform direct = root.Find("Visual");
            if (direct != null)
                return direct;
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && string.Equals(child.name, "Visual", StringComparison.OrdinalIgnoreCase))
                    return child;
            }
            return null;
        }

        /// <summary>
        /// Destroys every behaviour in the clone whose type name contains AnimEvent,
        /// case-insensitively. Unity defers the destruction until the end of the frame.
        /// </summary>
        private static void RemoveUnsafeAnimationEvents(GameObject root)
        {
            if (root == null)
                return;
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null)
                    continue;
                if (behaviour.GetType().Name.IndexOf("AnimEvent", StringComparison.OrdinalIgnoreCase) >= 0)
                    UnityEngine.Object.Destroy(behaviour);
            }
        }

        private static bool GameplayInputAllowed()
        {
            if (Chat.instance != null && Chat.instance.HasFocus())
                return false;
            if (Console.IsVisible() || Menu.IsVisible())
                return false;
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                return false;
            return !LNE_RaceSelectionUI.IsOpen && !LNE_RaceDetailPanelUI.IsOpen;
        }

        private static bool ShortcutPressed(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry, KeyCode fallback)
        {
            // Uses the configured shortcut when its entry exists, otherwise the raw fallback key.
            return entry != null ? entry.Value.IsDown() : Input.GetKeyDown(fallback);
        }

        private static float GetNetworkTime()
        {
            // Uses network time when ZNet exists, otherwise local Time.time. End times use this,
            // while cooldowns use Time.time directly.
            return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
        }

        private static float Value(BepInEx.Configuration.ConfigEntry<float> entry, float fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        /// <summary>
        /// Creates a child whose RectTransform stretches to fill its parent exactly.
        /// </summary>
        private static GameObject CreateStretchedObject(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go;
        }

        private static void ConfigureHudText(Text text, int fontSize, TextAnchor alignment)
        {
            // Uses Unity's built-in Arial in bold white with a dark one-pixel outline for
            // legibility over the icon.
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

        private static string ShortcutLabel(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry, KeyCode fallback)
        {
            // Drops an "Alpha" prefix so number-row keys read as digits, for example Alpha5
            // becomes 5 while H stays H.
            KeyCode key = entry != null ? entry.Value.MainKey : fallback;
            string text = key.ToString();
            return text.StartsWith("Alpha", StringComparison.Ordinal) ? text.Substring("Alpha".Length) : text;
        }

        /// <summary>
        /// Parameter name hashes shared by the player animator and the form animator.
        /// </summary>
        private static readonly int OnGroundHash = Animator.StringToHash("onGround");
        private static readonly int InWaterHash = Animator.StringToHash("inWater");
        private static readonly int ForwardSpeedHash = Animator.StringToHash("forward_speed");
        private static readonly int SidewaySpeedHash = Animator.StringToHash("sideway_speed");
        private static readonly int TurnSpeedHash = Animator.StringToHash("turn_speed");
        private static readonly int SpeedHash = Animator.StringToHash("speed");
        private static readonly int MovingHash = Animator.StringToHash("moving");

        /// <summary>
        /// Original renderer state recorded before hiding and written back on restore.
        /// </summary>
        private struct RendererState
        {
            public bool Enabled;
            public bool ForceRenderingOff;
        }

        /// <summary>
        /// Rebuilds the cache from the animator's current parameter list. An empty cache makes
        /// every Get return its fallback and every Set do nothing.
        /// </summary>
        private static void CacheAnimatorParameters(Animator animator, Dictionary<int, AnimatorControllerParameterType> target)
        {
            target.Clear();
            if (animator == null)
                return;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
                target[parameter.nameHash] = parameter.type;
        }

        private static bool HasParameter(Dictionary<int, AnimatorControllerParameterType> parameters, int hash, AnimatorControllerParameterType type)
        {
            // Requires both that the parameter exists and that its type matches, so a same-named
            // parameter of another type is skipped.
            return parameters.TryGetValue(hash, out AnimatorControllerParameterType found) && found == type;
        }

        private static float GetFloat(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, float fallback)
        {
            return animator != null && HasParameter(parameters, hash, AnimatorControllerParameterType.Float) ? animator.GetFloat(hash) : fallback;
        }

        private static bool GetBool(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, bool fallback)
        {
            return animator != null && HasParameter(parameters, hash, AnimatorControllerParameterType.Bool) ? animator.GetBool(hash) : fallback;
        }

        private static void SetFloat(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, float value)
        {
            if (animator != null && HasParameter(parameters, hash, AnimatorControllerParameterType.Float))
                animator.SetFloat(hash, value);
        }

        private static void SetBool(Animator animator, Dictionary<int, AnimatorControllerParameterType> parameters, int hash, bool value)
        {
            if (animator != null && HasParameter(parameters, hash, AnimatorControllerParameterType.Bool))
                animator.SetBool(hash, value);
        }

        private static void ShowCenter(string message)
        {
            // Ignores blank messages and does nothing before MessageHud exists.
            if (MessageHud.instance != null && !string.IsNullOrWhiteSpace(message))
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
        }
    }
}
