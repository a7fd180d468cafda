using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;
using ObleTo.Systems;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_JotunBoulderSystem
    {
        internal const string Version = "3.8.4-JOTUN-PRODUCTION-COOLDOWNS";

        /// <summary>
        /// Race item prefab and status-effect names that HasJotunRace compares after
        /// NormalizePrefabName, so a trailing (Clone) or a difference in case still matches.
        /// </summary>
        private const string JotunRacePrefab = "LNE_Jotun";
        private const string JotunRaceEffect = "SE_RaceJotun";
        /// <summary>
        /// Stone item prefab name: IsStone matches inventory items against it, and
        /// FindBoulderSourcePrefab falls back to it as the last mesh source.
        /// </summary>
        private const string StonePrefab = "Stone";
        /// <summary>
        /// Bundle name and folder passed to RegisterAssetBundle; this one bundle supplies the
        /// ThrowRock clip, both audio clips and the three rock prefabs.
        /// </summary>
        private const string JotunAssetBundleName = "obleto";
        private const string JotunAssetFolder = "assets";

        /// <summary>
        /// Asset names looked up in the bundle; ThrowRock is first searched among clips already
        /// loaded, by name, before the bundle is asked.
        /// </summary>
        private const string ThrowRockClipName = "ThrowRock";
        private const string JotunLiftClipName = "Jotunlift";
        private const string JotunImpactClipName = "JotunRockImpact";

        // Estos nombres deben coincidir con los prefabs visuales convertidos a AssetBundle.
        // Si un prefab no se encuentra, el sistema usa la roca vanilla como fallback.
        private const string JotunRockBasePrefabName = "LNE_JotunRock_Base";
        private const string JotunRockModerPrefabName = "LNE_JotunRock_Moder";
        private const string JotunRockFaderPrefabName = "LNE_JotunRock_Fader";

        // Calibracion robusta de las manos de Jotun.
        // La posicion de la roca se calcula siempre desde los huesos LeftHand/RightHand,
        // nunca desde un offset fijo delante del player.
        private const float BaseRockHoldForward = 0.0f;
        /// <summary>
        /// Forward offsets for the Moder and Fader bands. Like every value in these four groups,
        /// they only seed the calibration objects further down, and ResetRockCalibration copies
        /// them back.
        /// </summary>
        private const float ModerRockHoldForward = -0.01f;
        private const float FaderRockHoldForward = 0.04f;

        /// <summary>
        /// Clearance is the gap kept between the lowest point of the rock's rendered bounds and the
        /// hand anchor, measured along the player's up axis.
        /// </summary>
        private const float BaseRockHoldBottomClearance = 0.02f;
        private const float ModerRockHoldBottomClearance = 0.03f;
        private const float FaderRockHoldBottomClearance = 0.04f;

        /// <summary>
        /// Yaw is an extra turn about the rock's local up axis, applied after the rock is made to
        /// face the player's forward.
        /// </summary>
        private const float BaseRockHoldYawOffset = 45f;
        private const float ModerRockHoldYawOffset = 45f;
        private const float FaderRockHoldYawOffset = 40f;

        /// <summary>
        /// Lateral bias shifts the rock's rendered centre along the player's right axis; positive
        /// values move it to the right.
        /// </summary>
        private const float BaseRockHoldLateralBias = 0.07f;
        private const float ModerRockHoldLateralBias = 0.08f;
        private const float FaderRockHoldLateralBias = 0.10f;

        /// <summary>
        /// Calibration keys are read only while a local throw is active. F6 toggles the mode,
        /// Insert prints the values, and Delete resets the current band.
        /// </summary>
        private const KeyCode RockCalibrationToggleKey = KeyCode.F6;
        private const KeyCode RockCalibrationPrintKey = KeyCode.Insert;
        private const KeyCode RockCalibrationResetKey = KeyCode.Delete;

        /// <summary>
        /// Per-keypress steps: yaw in degrees, and forward, lateral and height in metres.
        /// </summary>
        private const float RockCalibrationYawStep = 5f;
        private const float RockCalibrationPositionStep = 0.02f;

        /// <summary>
        /// The relay gets these RPC names through GetVisualRpcName and GetAnimationRpcName.
        /// </summary>
        private const string RpcVisual = "LNE_RPC_JotunBoulderVisual";
        private const string RpcAnimation = "LNE_RPC_JotunBoulderAnimation";
        /// <summary>
        /// Icon that LNE_EmbeddedIconLoader loads for the HUD; when it yields no sprite, the slot
        /// is drawn as a tinted plain rectangle.
        /// </summary>
        private const string AbilityIconFileName = "LNE_JotunBoulderIcon.png";
        /// <summary>
        /// Default ability key, used only when the JotunBoulderKey config entry is null.
        /// </summary>
        private const KeyCode AbilityKey = KeyCode.V;

        /// <summary>
        /// Fallback for the maximum distance, in metres, between the local player and a dying boss
        /// for the kill to count as progress.
        /// </summary>
        private const float BossCreditRange = 100f;
        /// <summary>
        /// Clip time in seconds at which UpdateThrowAnimation freezes ThrowRock into the hold pose.
        /// </summary>
        private const float HoldTime = 0.26666668f;
        /// <summary>
        /// Clip time at which a requested release launches the rock. It lies after HoldTime, so
        /// resuming from the frozen pose plays 0.60 - 0.267 ≈ 0.33 s before launch.
        /// </summary>
        private const float ReleaseTime = 0.60f;
        /// <summary>
        /// Seconds a frozen hold may last before the Update postfix cancels the throw with a
        /// too-heavy message.
        /// </summary>
        private const float MaxHoldDuration = 20f;
        // Clip real extraído en Unity: ThrowRock dura 1.35s.
        private const float HandRockClearance = 0.12f;     // margen fijo agarrado a la mano
        private const float HandRockForwardBase = 0.12f;   // margen inicial delante de la mano
        private const float HandRockForwardPerDiameter = 0.04f;
        private const float HandRockForwardMax = 0.22f;

        // Fuerza Primordial / peñasco vanilla de referencia
        private const float AimDistance = 80f;
        /// <summary>
        /// The base values below are fallbacks for their config entries; BuildThrowStats then adds
        /// tier bonuses on top of them.
        /// </summary>
        private const int BaseStoneCost = 3;
        private const float BaseStaminaCost = 25f;
        private const float BaseCooldown = 18f;
        private const float BaseDirectDamage = 30f;
        private const float BaseAreaDamageMultiplier = 0.50f;
        /// <summary>
        /// Structure damage per size band, chosen by diameter in GetStructureDamage; other
        /// structures in the radius take StructureAreaDamageMultiplier of that value.
        /// </summary>
        private const float BaseStructureDamage = 60f;
        private const float ModerStructureDamage = 90f;
        private const float FaderStructureDamage = 150f;
        private const float StructureAreaDamageMultiplier = 0.50f;
        private const float BaseImpactRadius = 3.25f;
        private const float BaseProjectileSpeed = 20f;
        /// <summary>
        /// Starting diameter in metres. Tier 4 adds 0.25, giving 1.75, which moves the rock from
        /// the Base band (below 1.7) into the Moder band.
        /// </summary>
        private const float BaseDiameter = 1.5f;
        private const float BaseKnockback = 70f;
        private const float BaseStagger = 1.55f;
        private const float MaxLifetime = 8f;
        /// <summary>
        /// Used twice: as the tier 1 speed multiplier in BuildThrowStats, and as the gravity scale
        /// the aim solver assumes.
        /// </summary>
        private const float GravityMultiplier = 1.1f;

        // Lanzamiento Monolítico de Fader:
        // El tier 8 conserva la evolución progresiva de Fuerza Primordial, pero usa
        // una estética vanilla mayor que parece hecha por Fader: roca de 2.25 m.
        private const int FaderStoneCost = 10;
        /// <summary>
        /// Targets that the tier 7 and 8 values blend toward by the deep-north progress factor;
        /// FaderStoneCost replaces the stone cost only at tier 8.
        /// </summary>
        private const float FaderCooldown = 28f;
        private const float FaderDiameter = 2.25f;
        /// <summary>
        /// ResolveImpact also multiplies knockback on splash targets by FaderRadiusBonus.
        /// </summary>
        private const float FaderRadiusBonus = 0.75f;
        private const float FaderDamageMultiplier = 1.25f;
        private const float FaderKnockback = 105f;
        private const float FaderStagger = 2.3f;

        /// <summary>
        /// Parameter hash that SyncBaseAnimatorController always skips, in addition to those the
        /// animator reports as curve-controlled.
        /// </summary>
        private const int KnownCurveControlledParameterHash = -1722445575;

        /// <summary>
        /// Local throw state machine. Raising lasts while the clip plays up to HoldTime, Holding
        /// while it is frozen waiting for a primary attack, and Throwing once stone and stamina are
        /// spent. Only Raising and Holding can be cancelled.
        /// </summary>
        private enum LocalThrowPhase
        {
            None = 0,
            Raising = 1,
            Holding = 2,
            Throwing = 3
        }

        /// <summary>
        /// Snapshot of one throw's cost and strength. It is built when the throw starts and reused
        /// at release, so a tier change mid-throw does not alter it.
        /// </summary>
        internal struct ThrowStats
        {
            internal int Tier;
            internal int StoneCost;
            internal float StaminaCost;
            internal float Cooldown;
            internal float DirectDamage;
            internal float AreaDamage;
            internal float ImpactRadius;
            internal float ProjectileSpeed;
            internal float Diameter;
            internal float Knockback;
            internal float Stagger;
            internal bool Colossal;
        }

        /// <summary>
        /// Mutable hold offsets for one size band. The three static instances are edited in place
        /// by the calibration keys, and the edits apply to every later throw in that band until
        /// reset.
        /// </summary>
        private sealed class RockVisualCalibration
        {
            internal float Yaw;
            internal float Forward;
            internal float Lateral;
            internal float Clearance;

            internal RockVisualCalibration(float yaw, float forward, float lateral, float clearance)
            {
                Yaw = yaw;
                Forward = forward;
                Lateral = lateral;
                Clearance = clearance;
            }
        }

        /// <summary>
        /// Per-player state of a throw in progress, stored in ActiveThrowAnimations for the local
        /// player and for remote players alike.
        /// </summary>
        private sealed class ThrowAnimationState
        {
            internal PlayableGraph Graph;
            internal AnimationClipPlayable Playable;
            internal AnimatorControllerPlayable BaseController;
            internal AnimationLayerMixerPlayable Mixer;
            internal AnimatorControllerParameter[] AnimatorParameters;
            internal Animator Animator;
            /// <summary>
            /// Animator settings captured before the graph takes over; StopThrowAnimation restores
            /// them.
            /// </summary>
            internal AnimatorCullingMode OriginalCullingMode;
            internal float OriginalAnimatorSpeed;
            /// <summary>
            /// Rock drawn in the hands. At release it is handed to the projectile, after which this
            /// field is null.
            /// </summary>
            internal GameObject HeldBoulder;
            internal float Diameter;
            /// <summary>
            /// True only for the local player's own throw; only then does release spend the pending
            /// stats and spawn a damaging projectile.
            /// </summary>
            internal bool Authoritative;
            /// <summary>
            /// These three flags follow the clip: frozen at HoldTime, resumed by a release request,
            /// and launched once past ReleaseTime.
            /// </summary>
            internal bool Holding;
            internal bool ReleaseRequested;
            internal bool Released;
            /// <summary>
            /// Time.time after which a frozen hold is cancelled; it stays zero until the hold
            /// begins.
            /// </summary>
            internal float HoldDeadline;
        }

        /// <summary>
        /// Time.time until which the ability is on cooldown. It is set at release, not at lift, so
        /// a cancelled throw costs no cooldown.
        /// </summary>
        private static float _cooldownUntil;

        /// <summary>
        /// State of the single local throw; these three fields are cleared together whenever the
        /// throw ends or is cancelled.
        /// </summary>
        private static LocalThrowPhase _localPhase;
        private static Player _localOwner;
        private static ThrowStats _pendingStats;

        /// <summary>
        /// Cached clip and mask; while the clip is missing, _nextClipSearchTime limits the lookup
        /// to one attempt every five seconds.
        /// </summary>
        private static AnimationClip _throwRockClip;
        private static AvatarMask _throwRockUpperBodyMask;
        private static readonly Dictionary<Player, ThrowAnimationState> ActiveThrowAnimations = new Dictionary<Player, ThrowAnimationState>();
        private static float _nextClipSearchTime;
        /// <summary>
        /// Set once the bundle has been asked for ThrowRock, so the bundle is tried only once even
        /// if it returned nothing.
        /// </summary>
        private static bool _searchedThrowRockBundle;
        private static bool _loggedMissingThrowRockClip;
        /// <summary>
        /// HUD objects built on first use by EnsureAbilityHud under the game's Hud, and released by
        /// DestroyAbilityHud.
        /// </summary>
        private static GameObject _abilityHudRoot;
        private static Image _abilityHudIcon;
        private static Text _abilityHudKeyText;
        /// <summary>
        /// Calibration mode flag; ResetLocalThrowState clears it.
        /// </summary>
        private static bool _rockCalibrationMode;

        /// <summary>
        /// Assets load on first use. The _searched flags make the audio and prefab loads happen
        /// once, while the bundle itself is retried whenever it is still null.
        /// </summary>
        private static AssetBundle _jotunAssetBundle;
        private static AudioClip _jotunLiftClip;
        private static AudioClip _jotunImpactClip;
        private static bool _searchedJotunAudio;
        private static GameObject _jotunRockBasePrefab;
        private static GameObject _jotunRockModerPrefab;
        private static GameObject _jotunRockFaderPrefab;
        private static bool _searchedJotunRockPrefabs;

        /// <summary>
        /// Only these controller parameters are copied from the real Animator into the graph's
        /// controller each frame.
        /// </summary>
        private static readonly HashSet<int> LocomotionParameterHashes = new HashSet<int>
        {
            Animator.StringToHash("onGround"),
            Animator.StringToHash("inWater"),
            Animator.StringToHash("forward_speed"),
            Animator.StringToHash("sideway_speed"),
            Animator.StringToHash("turn_speed"),
            Animator.StringToHash("speed"),
            Animator.StringToHash("moving")
        };

        /// <summary>
        /// Looked up by reflection with a single int parameter; when the lookup returns null,
        /// IsAnimatorParameterControlledByCurve always answers false.
        /// </summary>
        private static readonly MethodInfo AnimatorIsParameterControlledByCurveMethod = AccessTools.Method(typeof(Animator), "IsParameterControlledByCurve", new Type[] { typeof(int) });

        /// <summary>
        /// One shared calibration object per size band, seeded from the constants above.
        /// </summary>
        private static readonly RockVisualCalibration BaseRockCalibration = new RockVisualCalibration(BaseRockHoldYawOffset, BaseRockHoldForward, BaseRockHoldLateralBias, BaseRockHoldBottomClearance);
        private static readonly RockVisualCalibration ModerRockCalibration = new RockVisualCalibration(ModerRockHoldYawOffset, ModerRockHoldForward, ModerRockHoldLateralBias, ModerRockHoldBottomClearance);
        private static readonly RockVisualCalibration FaderRockCalibration = new RockVisualCalibration(FaderRockHoldYawOffset, FaderRockHoldForward, FaderRockHoldLateralBias, FaderRockHoldBottomClearance);

        /// <summary>
        /// Remembers, ignoring case, which missing rock prefab names have already been warned
        /// about.
        /// </summary>
        private static readonly HashSet<string> LoggedMissingRockPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts a local throw after checking, in order, death, cooldown, Stone count, stamina and
        /// the animation start; any failure shows a centre message and leaves the phase unchanged.
        /// Nothing is spent here: stone and stamina are only checked, and BeginRelease checks them
        /// again and spends them.
        /// </summary>
        private static void TryBeginThrow(Player player)
        {
            if (player == null || player.IsDead()) return;

            if (Time.time < _cooldownUntil)
            {
                // Remaining seconds round up, so 3.2 s left shows as 4s.
                int remaining = Mathf.CeilToInt(_cooldownUntil - Time.time);
                player.Message(MessageHud.MessageType.Center, IsSpanish() ? "Fuerza Primordial en recarga: " + remaining + "s" : LNE_Localization.English("Primordial Strength cooldown: ") + remaining + "s");
                return;
            }

            ThrowStats stats = BuildThrowStats(player);
            if (!HasStone(player, stats.StoneCost))
            {
                player.Message(MessageHud.MessageType.Center, IsSpanish() ? "Necesitas " + stats.StoneCost + " Stone para formar el peñasco." : LNE_Localization.English("You need ") + stats.StoneCost + LNE_Localization.English(" Stone to form the boulder."));
                return;
            }

            // A zero or negative stamina cost skips the stamina check entirely.
            if (stats.StaminaCost > 0f && !player.HaveStamina(stats.StaminaCost))
            {
                player.Message(MessageHud.MessageType.Center, IsSpanish() ? "No tienes suficiente estamina para levantar el peñasco." : LNE_Localization.English("You do not have enough stamina to lift the boulder."));
                return;
            }

            // Passing authoritative true marks this as the local player's own throw.
            if (!StartThrowAnimation(player, stats.Diameter, true))
            {
                player.Message(MessageHud.MessageType.Center, IsSpanish() ? "No se pudo cargar la animación ThrowRock." : LNE_Localization.English("ThrowRock animation could not be loaded."));
                return;
            }

            // Stats are stored only after the animation has started, so a failed start leaves no
            // pending throw.
            _pendingStats = stats;
            _localOwner = player;
            _localPhase = LocalThrowPhase.Raising;

            // Tells other clients to start their mirrored pose with the same diameter.
            BroadcastAnimation(player, "P", stats.Diameter);
            PlayLiftFeedback(player, stats.Diameter);
            player.Message(MessageHud.MessageType.Center, stats.Colossal ? (IsSpanish() ? "¡MONOLITO JOTUN! Apunta y haz clic para lanzar." : LNE_Localization.English("JOTUN MONOLITH! Aim and click to throw.")) : (IsSpanish() ? "Fuerza Primordial - apunta y haz clic para lanzar." : LNE_Localization.English("Primordial Strength - aim and click to throw.")));
        }

        /// <summary>
        /// Called from the StartAttack prefix on a primary attack while Holding. It checks stone
        /// and stamina again, since either may have changed during the hold, then spends them,
        /// starts the cooldown and resumes the frozen clip. The rock itself leaves later, when
        /// UpdateThrowAnimation sees the clip pass ReleaseTime.
        /// </summary>
        private static void BeginRelease(Player player)
        {
            if (player == null || player != _localOwner || _localPhase != LocalThrowPhase.Holding) return;

            ThrowStats stats = _pendingStats;
            // A failed check returns while the phase is still Holding, so the player can click
            // again or let the hold time out.
            if (!HasStone(player, stats.StoneCost))
            {
                player.Message(MessageHud.MessageType.Center, IsSpanish() ? "Ya no tienes suficiente Stone para lanzar el peñasco." : LNE_Localization.English("You no longer have enough Stone to throw the boulder."));
                return;
            }

            if (stats.StaminaCost > 0f && !player.HaveStamina(stats.StaminaCost))
            {
                player.Message(MessageHud.MessageType.Center, IsSpanish() ? "No tienes suficiente estamina para lanzar el peñasco." : LNE_Localization.English("You do not have enough stamina to throw the boulder."));
                return;
            }

            // Stone is consumed before stamina; if consumption fails, nothing else is spent and
            // the phase stays Holding.
            if (!ConsumeStone(player, stats.StoneCost)) return;
            if (stats.StaminaCost > 0f) player.UseStamina(stats.StaminaCost);

            _cooldownUntil = Time.time + stats.Cooldown;
            // From this point CancelLocalThrow refuses to act.
            _localPhase = LocalThrowPhase.Throwing;

            if (ActiveThrowAnimations.TryGetValue(player, out ThrowAnimationState state) && state != null)
            {
                state.ReleaseRequested = true;
                state.Holding = false;
                // Speed 1 resumes the clip from HoldTime toward ReleaseTime.
                if (state.Playable.IsValid()) state.Playable.SetSpeed(1f);
            }

            // R tells remote copies to resume their clips as well.
            BroadcastAnimation(player, "R", stats.Diameter);
        }

        /// <summary>
        /// Aborts the local throw unless it is already Throwing: tells remote clients to drop their
        /// copy, destroys the held rock and clears the local state. quiet suppresses the message,
        /// which the automatic cancels use.
        /// </summary>
        private static void CancelLocalThrow(Player player, bool quiet)
        {
            if (player == null || player != _localOwner) return;
            if (_localPhase == LocalThrowPhase.Throwing) return;

            BroadcastAnimation(player, "C", 0f);
            StopThrowAnimation(player, true);

            if (!quiet)
            {
                player.Message(MessageHud.MessageType.Center, IsSpanish() ? "Lanzamiento cancelado." : LNE_Localization.English("Throw cancelled."));
            }

            _localPhase = LocalThrowPhase.None;
            _localOwner = null;
            _pendingStats = default(ThrowStats);
        }

        /// <summary>
        /// Builds a PlayableGraph that feeds the animator's own controller into layer 0 of a
        /// two-input mixer and the ThrowRock clip into layer 1, masked to the upper body, so the
        /// legs keep following locomotion while the arms lift. Any earlier throw for the player is
        /// torn down first, leaving one graph per player. Returns false before touching the
        /// animator when the clip, animator or controller is missing, and also when graph setup
        /// throws.
        /// </summary>
        private static bool StartThrowAnimation(Player player, float diameter, bool authoritative)
        {
            if (player == null || player.IsDead()) return false;

            AnimationClip clip = GetThrowRockClip();
            if (clip == null) return false;

            Animator animator = GetMainAnimator(player);
            if (animator == null) return false;

            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (controller == null) return false;

            StopThrowAnimation(player, true);

            try
            {
                // The animator's current layer states are captured before the graph takes over,
                // because a new controller playable starts from its default states.
                AnimatorCullingMode originalCullingMode = animator.cullingMode;
                float originalAnimatorSpeed = animator.speed;
                AnimatorControllerParameter[] baseParameters = animator.parameters;
                int layerCount = animator.layerCount;
                AnimatorStateInfo[] layerStates = new AnimatorStateInfo[Mathf.Max(0, layerCount)];
                for (int i = 0; i < layerStates.Length; i++)
                {
                    // A layer that cannot report its state keeps a default entry, which the replay
                    // loop below skips by its zero hash.
                    try { layerStates[i] = animator.GetCurrentAnimatorStateInfo(i); }
                    catch { }
                }

                // AlwaysAnimate and speed 1 keep the graph evaluating even when the character is
                // culled; StopThrowAnimation restores both.
                animator.enabled = true;
                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                PlayableGraph graph = PlayableGraph.Create("LNE_JotunThrowRockGraph_" + player.GetInstanceID());
                // GameTime mode advances the clip with scaled game time.
                graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                AnimatorControllerPlayable baseController = AnimatorControllerPlayable.Create(graph, controller);
                AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
                // The clip starts at time zero and normal speed; UpdateThrowAnimation later
                // freezes and resumes it through SetTime and SetSpeed.
                playable.SetApplyFootIK(false);
                playable.SetTime(0.0);
                playable.SetSpeed(1f);

                AnimationLayerMixerPlayable mixer = AnimationLayerMixerPlayable.Create(graph, 2);
                graph.Connect(baseController, 0, mixer, 0);
                graph.Connect(playable, 0, mixer, 1);
                // Both inputs are at full weight. Because layer 1 is not additive, the clip
                // replaces the controller's pose wherever the mask is active.
                mixer.SetInputWeight(0, 1f);
                mixer.SetInputWeight(1, 1f);

                // Base locomotion stays on layer 0; ThrowRock overrides only the masked upper body.
                mixer.SetLayerAdditive(1, false);
                mixer.SetLayerMaskFromAvatarMask(1, GetThrowRockUpperBodyMask());

                // The output binds the mixer to the real animator, which then plays this graph.
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "LNE_JotunThrowRockOutput", animator);
                output.SetSourcePlayable(mixer);
                graph.Play();

                int playableLayerCount = 0;
                try { playableLayerCount = baseController.GetLayerCount(); } catch { }
                // Only layers present both in the captured states and in the controller playable
                // are replayed.
                int copyLayerCount = Mathf.Min(layerStates.Length, Mathf.Max(0, playableLayerCount));
                for (int i = 0; i < copyLayerCount; i++)
                {
                    AnimatorStateInfo info = layerStates[i];
                    if (info.fullPathHash == 0) continue;
                    float normalized = info.normalizedTime;
                    // States that loop report normalised time beyond 1; only the fractional part
                    // is kept, so 2.3 resumes at 0.3.
                    if (normalized > 1f) normalized -= Mathf.Floor(normalized);
                    try { baseController.Play(info.fullPathHash, i, normalized); }
                    catch { }
                }

                // The held rock spawns at the centre point, and UpdateHeldBoulderTransform below
                // moves it onto the hands.
                GameObject heldBoulder = CreateBoulderVisual(player.GetCenterPoint(), diameter);
                if (heldBoulder != null)
                {
                    // A diameter of 2 or more is named as a monolith, matching the Fader band used
                    // elsewhere.
                    heldBoulder.name = diameter >= 2f ? "LNE_JotunMonolith_Held" : "LNE_JotunBoulder_Held";
                }

                ThrowAnimationState state = new ThrowAnimationState
                {
                    Graph = graph,
                    Playable = playable,
                    BaseController = baseController,
                    Mixer = mixer,
                    AnimatorParameters = baseParameters,
                    Animator = animator,
                    OriginalCullingMode = originalCullingMode,
                    OriginalAnimatorSpeed = originalAnimatorSpeed,
                    HeldBoulder = heldBoulder,
                    Diameter = diameter,
                    Authoritative = authoritative,
                    Holding = false,
                    ReleaseRequested = false,
                    Released = false
                };

                // Registering before the first sync and placement lets both run in the same frame
                // as the start.
                ActiveThrowAnimations[player] = state;
                SyncBaseAnimatorController(state);
                UpdateHeldBoulderTransform(player, state);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Jotun Boulder] Error reproduciendo ThrowRock con locomocion: " + ex.Message);
                StopThrowAnimation(player, true);
                return false;
            }
        }

        /// <summary>
        /// Runs for every player from the Update postfix and moves their throw through its clip
        /// times: freeze at HoldTime, launch at ReleaseTime after a release request, and stop once
        /// the clip has played out. Remote copies run the same steps, but at ReleaseTime they only
        /// discard their held rock and leave the real launch to the broadcast visual.
        /// </summary>
        private static void UpdateThrowAnimation(Player player)
        {
            if (player == null) return;
            ThrowAnimationState state;
            if (!ActiveThrowAnimations.TryGetValue(player, out state) || state == null) return;

            // A dead player or any invalid playable ends the throw at once and destroys the held
            // rock; for the local player the shared throw fields are cleared as well.
            if (player.IsDead() || !state.Graph.IsValid() || !state.Playable.IsValid() || !state.BaseController.IsValid() || !state.Mixer.IsValid())
            {
                StopThrowAnimation(player, true);
                if (player == Player.m_localPlayer) ResetLocalThrowState(false);
                return;
            }

            // Locomotion parameters and the rock position are refreshed every frame, before the
            // time checks.
            SyncBaseAnimatorController(state);
            UpdateHeldBoulderTransform(player, state);

            double time = state.Playable.GetTime();

            // Once the clip passes HoldTime with no release request, it is snapped back to exactly
            // HoldTime and paused. This gives the hold pose and starts the MaxHoldDuration timer.
            if (!state.ReleaseRequested && !state.Holding && time >= HoldTime)
            {
                state.Playable.SetTime(HoldTime);
                state.Playable.SetSpeed(0f);
                state.Holding = true;
                state.HoldDeadline = Time.time + MaxHoldDuration;

                // Only here does the local phase move from Raising to Holding, which is what lets
                // a click release the rock.
                if (state.Authoritative && player == Player.m_localPlayer) _localPhase = LocalThrowPhase.Holding;
            }
            else if (state.ReleaseRequested && !state.Released && time >= ReleaseTime)
            {
                // Released is set first, so the launch happens once even though the clip keeps
                // running.
                state.Released = true;
                // The held rock becomes the projectile, so it is detached from the state before
                // StopThrowAnimation could destroy it.
                GameObject projectileObject = state.HeldBoulder;
                state.HeldBoulder = null;

                if (state.Authoritative && player == Player.m_localPlayer)
                {
                    // Uses the stats captured at lift, not a fresh BuildThrowStats.
                    ReleaseBoulder(player, _pendingStats, projectileObject);
                }
                else if (projectileObject != null)
                {
                    UnityEngine.Object.Destroy(projectileObject);
                }
            }

            AnimationClip clip = GetThrowRockClip();
            // The stop time follows the clip length, with 0.1 s as a floor and 1.35 s when the
            // clip is unavailable.
            float finishTime = clip != null ? Mathf.Max(0.1f, clip.length) : 1.35f;
            // The throw finishes once clip time is within 0.01 s of the end. StopThrowAnimation is
            // told to keep the held rock, which by now is null or owned by the projectile.
            if (state.Released && time >= finishTime - 0.01f)
            {
                StopThrowAnimation(player, false);
                if (state.Authoritative && player == Player.m_localPlayer)
                {
                    _localPhase = LocalThrowPhase.None;
                    _localOwner = null;
                    _pendingStats = default(ThrowStats);
                }
            }
        }

        /// <summary>
        /// Turns the held rock, or a new visual if there is none, into a damaging projectile
        /// launched from its current position at the solved aim velocity. It then broadcasts start,
        /// velocity and diameter so other clients spawn a visual copy.
        /// </summary>
        private static void ReleaseBoulder(Player player, ThrowStats stats, GameObject projectileObject)
        {
            if (player == null) return;

            // Launching from where the rock is drawn means it does not jump at release; the
            // bone-based position is only used when no rock exists.
            Vector3 start = projectileObject != null ? projectileObject.transform.position : GetHeldBoulderPosition(player, stats.Diameter);
            Vector3 velocity = GetAimVelocity(player, start, stats.ProjectileSpeed);

            if (projectileObject == null) projectileObject = CreateBoulderVisual(start, stats.Diameter);
            if (projectileObject != null)
            {
                projectileObject.name = stats.Colossal ? "LNE_JotunMonolith_Projectile" : "LNE_JotunBoulder_Projectile";
                // Unparenting keeps the world position, and the explicit assignment then pins the
                // rock to the launch point.
                projectileObject.transform.SetParent(null, true);
                projectileObject.transform.position = start;

                LNE_JotunBoulderProjectile projectile = projectileObject.GetComponent<LNE_JotunBoulderProjectile>();
                // A prefab may already carry the projectile component, so it is added only when
                // missing.
                if (projectile == null) projectile = projectileObject.AddComponent<LNE_JotunBoulderProjectile>();
                // The local owner passes the full damage stats; CreateRemoteProjectile passes
                // zeros for remote copies.
                projectile.Initialize(player, velocity, stats.Diameter, stats.DirectDamage, stats.AreaDamage, stats.ImpactRadius, stats.Knockback, stats.Stagger, true);
            }

            BroadcastVisual(player, start, velocity, stats.Diameter);
        }

        /// <summary>
        /// Computes a throw's cost and strength from config entries, or the constants when an entry
        /// is null, and adds the bonus of each tier reached. Bonuses stack, so tier 5 also carries
        /// those of tiers 1 to 4. Area damage is derived last, from the final direct damage. With
        /// default config at tier 4: speed 20 × 1.1 × 1.05 = 23.1, radius 3.75, knockback 85,
        /// stagger 1.9, cost 5 Stone, diameter 1.75.
        /// </summary>
        internal static ThrowStats BuildThrowStats(Player player)
        {
            // Tier 0 when the player is null or not of the race; then only the base values apply.
            int tier = GetJotunBossTier(player);
            ThrowStats stats = new ThrowStats();
            stats.Tier = tier;
            stats.StoneCost = ConfigValue(LNE_RaceServerConfig.JotunBoulderBaseStoneCost, BaseStoneCost);
            stats.StaminaCost = ConfigValue(LNE_RaceServerConfig.JotunBoulderStaminaCost, BaseStaminaCost);
            stats.Cooldown = ConfigValue(LNE_RaceServerConfig.JotunBoulderBaseCooldown, BaseCooldown);
            // Direct damage goes through LNE_RaceProgression.AbilityDamage, with the tier, the
            // player and the Axes skill, before the tier multipliers below.
            stats.DirectDamage = LNE_RaceProgression.AbilityDamage(ConfigValue(LNE_RaceServerConfig.JotunBoulderDirectDamage, BaseDirectDamage), tier, player, Skills.SkillType.Axes);
            stats.ImpactRadius = ConfigValue(LNE_RaceServerConfig.JotunBoulderImpactRadius, BaseImpactRadius);
            stats.ProjectileSpeed = ConfigValue(LNE_RaceServerConfig.JotunBoulderProjectileSpeed, BaseProjectileSpeed);
            stats.Diameter = BaseDiameter;
            stats.Knockback = ConfigValue(LNE_RaceServerConfig.JotunBoulderKnockback, BaseKnockback);
            stats.Stagger = ConfigValue(LNE_RaceServerConfig.JotunBoulderStagger, BaseStagger);

            // Lanzamiento ligeramente más veloz que una roca normal por la gravedad extra.
            if (tier >= 1) stats.ProjectileSpeed *= GravityMultiplier;
            if (tier >= 2) stats.ImpactRadius += 0.50f;
            if (tier >= 3)
            {
                stats.Knockback += 15f;
                // Stagger is set to 1.9 outright rather than added to, so from tier 3 a configured
                // base stagger no longer counts.
                stats.Stagger = 1.90f;
            }
            if (tier >= 4)
            {
                // From tier 4 the stone cost comes from the improved-cost entry, replacing the
                // base cost rather than adding to it.
                stats.StoneCost = ConfigValue(LNE_RaceServerConfig.JotunBoulderImprovedStoneCost, 5);
                stats.Diameter += 0.25f;
                stats.ProjectileSpeed *= 1.05f;
            }
            if (tier >= 5) stats.DirectDamage *= 1.15f;
            if (tier >= 6) stats.StaminaCost *= 0.80f;
            if (tier >= 7)
            {
                // The factor from LNE_DeepNorthProgress.Between blends every tier 7 and 8 value.
                // With a factor of 0.5, the default diameter becomes 1.75 + 0.5 × 0.5 = 2.0,
                // already in the Fader band.
                float deepNorthProgress = LNE_DeepNorthProgress.Between(tier, 6, 8);
                stats.Colossal = tier >= 8;
                if (stats.Colossal) stats.StoneCost = ConfigValue(LNE_RaceServerConfig.JotunBoulderFaderStoneCost, FaderStoneCost);
                // Cooldown blends toward FaderCooldown, so with default values it grows from 18 s
                // toward 28 s.
                stats.Cooldown = Mathf.Lerp(stats.Cooldown, ConfigValue(LNE_RaceServerConfig.JotunBoulderFaderCooldown, FaderCooldown), deepNorthProgress);
                stats.Diameter = Mathf.Lerp(stats.Diameter, FaderDiameter, deepNorthProgress);
                // Radius gains a share of the bonus, knockback and stagger blend toward the Fader
                // values, and damage is multiplied by a factor blended from 1 toward 1.25.
                stats.ImpactRadius += deepNorthProgress * ConfigValue(LNE_RaceServerConfig.JotunBoulderFaderRadiusBonus, FaderRadiusBonus);
                stats.DirectDamage *= Mathf.Lerp(1f, ConfigValue(LNE_RaceServerConfig.JotunBoulderFaderDamageMultiplier, FaderDamageMultiplier), deepNorthProgress);
                stats.Knockback = Mathf.Lerp(stats.Knockback, ConfigValue(LNE_RaceServerConfig.JotunBoulderFaderKnockback, FaderKnockback), deepNorthProgress);
                stats.Stagger = Mathf.Lerp(stats.Stagger, ConfigValue(LNE_RaceServerConfig.JotunBoulderFaderStagger, FaderStagger), deepNorthProgress);
            }
            // With default config, area damage is half of the final direct damage.
            stats.AreaDamage = stats.DirectDamage * ConfigValue(LNE_RaceServerConfig.JotunBoulderAreaDamageMultiplier, BaseAreaDamageMultiplier);
            return stats;
        }

        /// <summary>
        /// Returns the cached clip. While it is missing, it searches at most once every five
        /// seconds: first loaded clips by name, then the asset bundle. A missing clip is warned
        /// about only once.
        /// </summary>
        private static AnimationClip GetThrowRockClip()
        {
            if (_throwRockClip != null) return _throwRockClip;
            if (Time.time < _nextClipSearchTime) return null;
            // The throttle is set before the search, so a failing search is not repeated every
            // frame.
            _nextClipSearchTime = Time.time + 5f;

            _throwRockClip = FindAnimationClipByName(ThrowRockClipName);
            if (_throwRockClip == null) _throwRockClip = LoadThrowRockClipFromAssetBundle();

            if (_throwRockClip != null)
            {
                _loggedMissingThrowRockClip = false;
                LNE_Logger.Debug("[LNE Jotun Boulder] AnimationClip encontrado: " + _throwRockClip.name);
                return _throwRockClip;
            }

            if (!_loggedMissingThrowRockClip)
            {
                _loggedMissingThrowRockClip = true;
                Debug.LogWarning("[LNE Jotun Boulder] No se encontró AnimationClip: " + ThrowRockClipName);
            }
            return null;
        }

        /// <summary>
        /// Works only once: after the first call it returns null, so later GetThrowRockClip retries
        /// rely on the loaded-clip search alone.
        /// </summary>
        private static AnimationClip LoadThrowRockClipFromAssetBundle()
        {
            if (_searchedThrowRockBundle) return null;
            _searchedThrowRockBundle = true;

            try
            {
                AssetBundle bundle = GetJotunAssetBundle();
                if (bundle == null) return null;
                return bundle.LoadAsset<AnimationClip>(ThrowRockClipName);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Jotun Boulder] No se pudo cargar ThrowRock desde " + JotunAssetBundleName + ": " + ex.Message);
                return null;
            }
        }

        // ------------------------------------------------------------
        // LEVANTAR: sonido propio y corto al cargar la roca.
        // Se reproduce directamente desde el AssetBundle para evitar posibles
        // problemas de importación/loop del AudioClip en Unity.
        // ------------------------------------------------------------
        private static AssetBundle GetJotunAssetBundle()
        {
            // Only a non-null bundle is cached. A failed open is retried on the next call, and an
            // exception is logged and treated as null.
            if (_jotunAssetBundle != null) return _jotunAssetBundle;
            try
            {
                _jotunAssetBundle = ItemManager.PrefabManager.RegisterAssetBundle(JotunAssetBundleName, JotunAssetFolder);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Jotun Boulder] No se pudo abrir AssetBundle '" + JotunAssetBundleName + "': " + ex.Message);
                _jotunAssetBundle = null;
            }
            return _jotunAssetBundle;
        }

        /// <summary>
        /// Loads both audio clips once. If the bundle is unavailable at that first call, the clips
        /// stay null for the rest of the run and the sounds are skipped.
        /// </summary>
        private static void EnsureJotunAudioLoaded()
        {
            if (_searchedJotunAudio) return;
            _searchedJotunAudio = true;
            try
            {
                AssetBundle bundle = GetJotunAssetBundle();
                if (bundle == null) return;
                _jotunLiftClip = bundle.LoadAsset<AudioClip>(JotunLiftClipName);
                _jotunImpactClip = bundle.LoadAsset<AudioClip>(JotunImpactClipName);
            }
            catch
            {
                _jotunLiftClip = null;
                _jotunImpactClip = null;
            }
        }

        private static AudioClip GetJotunLiftClip()
        {
            EnsureJotunAudioLoaded();
            return _jotunLiftClip;
        }

        private static AudioClip GetJotunImpactClip()
        {
            EnsureJotunAudioLoaded();
            return _jotunImpactClip;
        }

        /// <summary>
        /// Larger rocks sound deeper: pitch 0.82 in the Fader band (2 m and up), 0.93 in the Moder
        /// band (1.7 m and up), and 1.0 otherwise.
        /// </summary>
        private static float GetRockAudioPitch(float diameter)
        {
            if (diameter >= 2f) return 0.82f;
            if (diameter >= 1.7f) return 0.93f;
            return 1.0f;
        }

        /// <summary>
        /// Plays a clip once on a throwaway, fully 3D AudioSource. The source is attached to
        /// followTarget when one is given, so the sound moves with it; otherwise it is placed at
        /// position.
        /// </summary>
        private static void PlayClean3DAudio(AudioClip clip, Vector3 position, float volume, float pitch, Transform followTarget = null)
        {
            if (clip == null) return;

            GameObject audioObject = new GameObject("LNE_JotunAudio");
            if (followTarget != null)
            {
                audioObject.transform.SetParent(followTarget, false);
                audioObject.transform.localPosition = Vector3.zero;
            }
            else
            {
                audioObject.transform.position = position;
            }

            AudioSource source = audioObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = false;
            source.volume = Mathf.Clamp01(volume);
            // Pitch is clamped to 0.5–1.5 and volume to 0–1.
            source.pitch = Mathf.Clamp(pitch, 0.5f, 1.5f);
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 3f;
            source.maxDistance = 35f;
            source.Play();

            // The object lives for the clip length stretched by pitch, plus 0.25 s: a 2 s clip at
            // pitch 0.82 lasts 2 / 0.82 + 0.25 ≈ 2.69 s.
            float lifetime = clip.length / Mathf.Max(0.1f, Mathf.Abs(source.pitch)) + 0.25f;
            UnityEngine.Object.Destroy(audioObject, lifetime);
        }

        private static void PlayJotunLiftAudio(Player player, float diameter)
        {
            if (player == null) return;
            PlayClean3DAudio(GetJotunLiftClip(), player.GetCenterPoint(), 0.90f, GetRockAudioPitch(diameter), player.transform);
        }

        private static void PlayJotunImpactAudio(Vector3 point, float diameter)
        {
            PlayClean3DAudio(GetJotunImpactClip(), point, 1.0f, GetRockAudioPitch(diameter), null);
        }

        /// <summary>
        /// Scans every AnimationClip Unity has loaded, including assets not placed in the scene,
        /// and returns the first whose name matches, ignoring case, after trimming and dropping a
        /// (Clone) suffix.
        /// </summary>
        private static AnimationClip FindAnimationClipByName(string clipName)
        {
            if (string.IsNullOrWhiteSpace(clipName)) return null;

            try
            {
                AnimationClip[] clips = Resources.FindObjectsOfTypeAll<AnimationClip>();
                for (int i = 0; i < clips.Length ; i++)
                {
                    if (clips[i] == null) continue;
                    if (string.Equals(NormalizePrefabName(clips[i].name), NormalizePrefabName(clipName), StringComparison.OrdinalIgnoreCase)) return clips[i];
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Finds the animator on the child named Visual: first by direct lookup, then among all
        /// child animators including inactive ones. Animators on any other object are ignored, and
        /// null is returned.
        /// </summary>
        private static Animator GetMainAnimator(Player player)
        {
            if (player == null) return null;

            // Visual es el modelo donde vive el Animator en Valheim 0.221.x.
            Transform visual = player.transform.Find("Visual");
            if (visual != null)
            {
                Animator visualAnimator = visual.GetComponent<Animator>();
                if (visualAnimator != null) return visualAnimator;
            }

            // Compatibilidad con rutas personalizadas o prefabs parciales.
            try
            {
                Animator[] animators = player.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < animators.Length ; i++)
                {
                    if (animators[i] == null) continue;
                    if (string.Equals(animators[i].name, "Visual", StringComparison.OrdinalIgnoreCase)) return animators[i];
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Bone-based position for when bounds are not used. The hand anchor is raised by half the
        /// diameter (clamped to 0.5–4 m) plus the band clearance, then pushed forward by the band
        /// offset. For the Base band at 1.5 m, the centre sits 0.75 + 0.02 = 0.77 m above the
        /// hands.
        /// </summary>
        private static Vector3 GetHeldBoulderPosition(Player player, float diameter)
        {
            if (player == null) return Vector3.zero;

            // Zero-length axes fall back to world up and forward, so normalising never divides by
            // zero.
            Vector3 up = player.transform.up.sqrMagnitude > 0.001f ? player.transform.up.normalized : Vector3.up;
            Vector3 forward = player.transform.forward.sqrMagnitude > 0.001f ? player.transform.forward.normalized : Vector3.forward;

            // Usamos directamente los huesos LeftHand/RightHand.
            Vector3 handAnchor = GetHeldRockHandAnchor(player);
            float forwardAmount = GetHeldRockForwardOffset(diameter);
            float bottomClearance = GetHeldRockBottomClearance(diameter);
            return handAnchor + up * (Mathf.Clamp(diameter, 0.5f, 4f) * 0.5f + bottomClearance) + forward * forwardAmount;
        }

        /// <summary>
        /// Returns the midpoint of both hand bones, a single hand when only one is mapped, or 0.65
        /// m above the centre point when the animator gives no hand bones.
        /// </summary>
        private static Vector3 GetHeldRockHandAnchor(Player player)
        {
            if (player == null) return Vector3.zero;

            Animator animator = GetMainAnimator(player);
            if (animator != null)
            {
                try
                {
                    Transform left = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                    Transform right = animator.GetBoneTransform(HumanBodyBones.RightHand);
                    if (left != null && right != null) return (left.position + right.position) * 0.5f;
                    Transform any = right != null ? right : left;
                    if (any != null) return any.position;
                }
                catch { }
            }

            Vector3 up = player.transform.up.sqrMagnitude > 0.001f ? player.transform.up.normalized : Vector3.up;
            return player.GetCenterPoint() + up * 0.65f;
        }

        /// <summary>
        /// Places the held rock each frame from the hand bones and the rock's actual rendered
        /// bounds, so a prefab whose pivot is off-centre still sits centred on the hands. Does
        /// nothing once the throw is released or when the rock is gone.
        /// </summary>
        private static void UpdateHeldBoulderTransform(Player player, ThrowAnimationState state)
        {
            if (player == null || state == null || state.HeldBoulder == null || state.Released) return;

            Vector3 forward = player.transform.forward.sqrMagnitude > 0.001f ? player.transform.forward.normalized : Vector3.forward;
            Vector3 up = player.transform.up.sqrMagnitude > 0.001f ? player.transform.up.normalized : Vector3.up;

            Vector3 handAnchor = GetHeldRockHandAnchor(player);
            float forwardAmount = GetHeldRockForwardOffset(state.Diameter);
            float bottomClearance = GetHeldRockBottomClearance(state.Diameter);
            float lateralBias = GetHeldRockLateralBias(state.Diameter);
            Quaternion rotationOffset = GetHeldRockRotationOffset(state.Diameter);

            // Right falls back to up × forward when the transform reports a zero axis.
            Vector3 right = player.transform.right.sqrMagnitude > 0.001f ? player.transform.right.normalized : Vector3.Cross(up, forward).normalized;

            Transform t = state.HeldBoulder.transform;
            // Faces the rock along the player's forward, then turns it by the band's yaw offset.
            t.rotation = Quaternion.LookRotation(forward, up) * rotationOffset;

            // La referencia SIEMPRE son los huesos de mano, nunca transform.position del player.
            // Primero colocamos el centro mecánico de la roca encima de la mano y luego compensamos
            // su AABB real, para que el centro del mesh no se quede fuera de los huesos.
            t.position = handAnchor;

            Bounds bounds;
            if (TryGetRenderedBounds(state.HeldBoulder, out bounds))
            {
                // Only the right and forward parts of the centre error are corrected here. Height
                // is fixed separately below, so it is the bottom of the rock, not its centre, that
                // sits relative to the hands.
                Vector3 desiredCenter = handAnchor + forward * forwardAmount + right * lateralBias;
                Vector3 centerDelta = desiredCenter - bounds.center;

                float lateralDelta = Vector3.Dot(centerDelta, right);
                float depthDelta = Vector3.Dot(centerDelta, forward);
                // Non-finite corrections are skipped, so a bad bounds reading does not move the
                // rock to NaN or infinity.
                if (!float.IsNaN(lateralDelta) && !float.IsInfinity(lateralDelta)) t.position += right * lateralDelta;
                if (!float.IsNaN(depthDelta) && !float.IsInfinity(depthDelta)) t.position += forward * depthDelta;

                // Bounds are read again after the move, so the height step works on the shifted
                // box.
                if (TryGetRenderedBounds(state.HeldBoulder, out bounds))
                {
                    float minAlongUp = GetBoundsMinimumProjection(bounds, up);
                    // Target: the lowest corner of the box lies clearance metres above the anchor
                    // along up. An anchor at height 1.2 with clearance 0.02 puts the bottom at
                    // 1.22.
                    float desiredMinAlongUp = Vector3.Dot(handAnchor, up) + bottomClearance;
                    float liftDelta = desiredMinAlongUp - minAlongUp;
                    if (!float.IsNaN(liftDelta) && !float.IsInfinity(liftDelta))
                    {
                        t.position += up * liftDelta;
                    }
                }
            }
            else
            {
                // Fallback extremo solo si Unity no reporta renderers: usa los huesos, jamás offsets fijos frente al player.
                t.position = GetHeldBoulderPosition(player, state.Diameter);
            }
        }
        /// <summary>
        /// Size bands: 2 m and up is Fader, 1.7 m and up is Moder, anything smaller is Base. The
        /// audio, prefab, structure-damage and naming helpers use the same thresholds.
        /// </summary>
        private static RockVisualCalibration GetRockCalibration(float diameter)
        {
            if (diameter >= 2f) return FaderRockCalibration;
            if (diameter >= 1.7f) return ModerRockCalibration;
            return BaseRockCalibration;
        }

        private static float GetHeldRockForwardOffset(float diameter)
        {
            return GetRockCalibration(diameter).Forward;
        }

        private static float GetHeldRockBottomClearance(float diameter)
        {
            return GetRockCalibration(diameter).Clearance;
        }

        private static float GetHeldRockLateralBias(float diameter)
        {
            return GetRockCalibration(diameter).Lateral;
        }

        /// <summary>
        /// A pure yaw about the rock's local up axis.
        /// </summary>
        private static Quaternion GetHeldRockRotationOffset(float diameter)
        {
            return Quaternion.Euler(0f, GetRockCalibration(diameter).Yaw, 0f);
        }

        /// <summary>
        /// Lets the local player tune the current band's hold offsets live during a throw. F6
        /// toggles the mode; within it, the arrow keys change yaw and forward, Home/End lateral,
        /// PageUp/PageDown height, Delete restores defaults and Insert prints. Edits write straight
        /// into the shared calibration object, so every later throw in that band uses them.
        /// </summary>
        private static void HandleRockCalibrationInput(Player player)
        {
            if (player == null || player != Player.m_localPlayer || _localOwner != player || _localPhase == LocalThrowPhase.None)
            {
                return;
            }

            if (Input.GetKeyDown(RockCalibrationToggleKey))
            {
                _rockCalibrationMode = !_rockCalibrationMode;
                player.Message(MessageHud.MessageType.Center, _rockCalibrationMode ? "CALIBRACIÓN JOTUN: ACTIVADA" : "CALIBRACIÓN JOTUN: DESACTIVADA");

                if (_rockCalibrationMode)
                {
                    ShowRockCalibrationHelp(player);
                    PrintCurrentRockCalibration(player, true);
                }
                else
                {
                    PrintCurrentRockCalibration(player, true);
                }
                return;
            }

            if (!_rockCalibrationMode) return;

            ThrowAnimationState state;
            if (!ActiveThrowAnimations.TryGetValue(player, out state) || state == null)
            {
                return;
            }

            // active is the shared static object, not a copy, so the assignments below take effect
            // at the next placement.
            RockVisualCalibration active = GetRockCalibration(state.Diameter);
            bool changed = false;
            string changedField = "";

            // Each key pair is an if/else, so when both keys of a pair are pressed in one frame
            // only the first applies. Keys from different pairs can combine, and changedField then
            // names the last one.
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                active.Yaw = NormalizeCalibrationAngle(active.Yaw - RockCalibrationYawStep);
                changed = true;
                changedField = "Yaw";
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                active.Yaw = NormalizeCalibrationAngle(active.Yaw + RockCalibrationYawStep);
                changed = true;
                changedField = "Yaw";
            }

            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Forward is kept within -1.5 to 2.5 m, lateral within ±1.5 m, and height within
                // -1 to 1.5 m.
                active.Forward = Mathf.Clamp(active.Forward + RockCalibrationPositionStep, -1.50f, 2.50f);
                changed = true;
                changedField = "Forward";
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                active.Forward = Mathf.Clamp(active.Forward - RockCalibrationPositionStep, -1.50f, 2.50f);
                changed = true;
                changedField = "Forward";
            }

            if (Input.GetKeyDown(KeyCode.Home))
            {
                active.Lateral = Mathf.Clamp(active.Lateral + RockCalibrationPositionStep, -1.50f, 1.50f);
                changed = true;
                changedField = "Lateral";
            }
            else if (Input.GetKeyDown(KeyCode.End))
            {
                active.Lateral = Mathf.Clamp(active.Lateral - RockCalibrationPositionStep, -1.50f, 1.50f);
                changed = true;
                changedField = "Lateral";
            }

            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                active.Clearance = Mathf.Clamp(active.Clearance + RockCalibrationPositionStep, -1.00f, 1.50f);
                changed = true;
                changedField = "Altura";
            }
            else if (Input.GetKeyDown(KeyCode.PageDown))
            {
                active.Clearance = Mathf.Clamp(active.Clearance - RockCalibrationPositionStep, -1.00f, 1.50f);
                changed = true;
                changedField = "Altura";
            }

            if (Input.GetKeyDown(RockCalibrationResetKey))
            {
                ResetRockCalibration(state.Diameter);
                // After a reset the same object holds the defaults, so reading it again gives the
                // restored values for the message.
                active = GetRockCalibration(state.Diameter);
                changed = true;
                changedField = "RESET";
            }

            if (Input.GetKeyDown(RockCalibrationPrintKey))
            {
                PrintCurrentRockCalibration(player, true);
            }

            if (changed)
            {
                ShowRockCalibrationValue(player, state.Diameter, active, changedField);
            }
        }

        /// <summary>
        /// Writes the key help to the log only; the player is checked but not messaged.
        /// </summary>
        private static void ShowRockCalibrationHelp(Player player)
        {
            if (player == null) return;
            Debug.Log("[LNE Jotun Calibration] CONTROLES | F6 ON/OFF | ←/→ Yaw | ↑/↓ Forward | Home/End Lateral | PgUp/PgDn Altura | Insert valores | Delete reset");
        }

        /// <summary>
        /// Shows the changed field and all four values on screen, rounded to whole degrees and
        /// hundredths, and logs them at higher precision.
        /// </summary>
        private static void ShowRockCalibrationValue(Player player, float diameter, RockVisualCalibration calibration, string changedField)
        {
            if (player == null || calibration == null) return;

            string tier = GetRockCalibrationTierName(diameter);
            string text = tier + " | " + changedField + " | Yaw " + calibration.Yaw.ToString("0") + " | F " + calibration.Forward.ToString("0.00") + " | L " + calibration.Lateral.ToString("0.00") + " | H " + calibration.Clearance.ToString("0.00");
            player.Message(MessageHud.MessageType.Center, text);
            LogRockCalibration(tier, calibration);
        }

        /// <summary>
        /// Reports the band of the player's active throw, falling back to the pending stats'
        /// diameter when no animation state exists.
        /// </summary>
        private static void PrintCurrentRockCalibration(Player player, bool showHud)
        {
            if (player == null) return;

            float diameter = _pendingStats.Diameter;
            ThrowAnimationState state;
            if (ActiveThrowAnimations.TryGetValue(player, out state) && state != null)
            {
                diameter = state.Diameter;
            }

            RockVisualCalibration calibration = GetRockCalibration(diameter);
            string tier = GetRockCalibrationTierName(diameter);

            if (showHud)
            {
                player.Message(MessageHud.MessageType.Center, tier + " | Yaw " + calibration.Yaw.ToString("0") + " | Forward " + calibration.Forward.ToString("0.00") + " | Lateral " + calibration.Lateral.ToString("0.00") + " | Altura " + calibration.Clearance.ToString("0.00"));
            }

            LogRockCalibration(tier, calibration);
        }

        private static void LogRockCalibration(string tier, RockVisualCalibration calibration)
        {
            if (calibration == null) return;

            Debug.Log("[LNE Jotun Calibration] " + tier
                + " | Yaw=" + calibration.Yaw.ToString("0.###")
                + " | Forward=" + calibration.Forward.ToString("0.###")
                + " | Lateral=" + calibration.Lateral.ToString("0.###")
                + " | Clearance=" + calibration.Clearance.ToString("0.###"));
        }

        private static string GetRockCalibrationTierName(float diameter)
        {
            if (diameter >= 2f) return "FADER";
            if (diameter >= 1.7f) return "MODER";
            return "BASE";
        }

        /// <summary>
        /// Copies the band's constants back into the shared object in place, so any reference to it
        /// sees the reset.
        /// </summary>
        private static void ResetRockCalibration(float diameter)
        {
            RockVisualCalibration active = GetRockCalibration(diameter);

            if (diameter >= 2f)
            {
                active.Yaw = FaderRockHoldYawOffset;
                active.Forward = FaderRockHoldForward;
                active.Lateral = FaderRockHoldLateralBias;
                active.Clearance = FaderRockHoldBottomClearance;
            }
            else if (diameter >= 1.7f)
            {
                active.Yaw = ModerRockHoldYawOffset;
                active.Forward = ModerRockHoldForward;
                active.Lateral = ModerRockHoldLateralBias;
                active.Clearance = ModerRockHoldBottomClearance;
            }
            else
            {
                active.Yaw = BaseRockHoldYawOffset;
                active.Forward = BaseRockHoldForward;
                active.Lateral = BaseRockHoldLateralBias;
                active.Clearance = BaseRockHoldBottomClearance;
            }
        }

        /// <summary>
        /// Wraps yaw into (-180, 180]: 185 becomes -175, and -180 becomes 180.
        /// </summary>
        private static float NormalizeCalibrationAngle(float angle)
        {
            while (angle > 180f) angle -= 360f;
            while (angle <= -180f) angle += 360f;
            return angle;
        }
        /// <summary>
        /// Builds a world-space box around every enabled renderer under root, including those on
        /// inactive children. Returns false when none is enabled, leaving bounds at its default.
        /// </summary>
        private static bool TryGetRenderedBounds(GameObject root, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (root == null) return false;

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            bool found = false;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled) continue;

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return found;
        }

        /// <summary>
        /// Returns the lowest value along axis among the eight corners of the box. For world up
        /// this equals bounds.min.y, and for a tilted axis it still picks the extreme corner.
        /// </summary>
        private static float GetBoundsMinimumProjection(Bounds bounds, Vector3 axis)
        {
            // A near-zero axis is replaced by world up before normalising.
            if (axis.sqrMagnitude < 0.001f) axis = Vector3.up;
            axis.Normalize();

            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;
            float min = float.PositiveInfinity;

            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 corner = c + new Vector3(e.x * sx, e.y * sy, e.z * sz);
                        float projected = Vector3.Dot(corner, axis);
                        min = Mathf.Min(min, projected);
                    }
                }
            }

            return min;
        }

        /// <summary>
        /// Builds the humanoid mask for the clip's mixer layer once, then returns the cached mask.
        /// </summary>
        private static AvatarMask GetThrowRockUpperBodyMask()
        {
            if (_throwRockUpperBodyMask != null) return _throwRockUpperBodyMask;

            // Solo el tronco, los brazos y las manos reciben ThrowRock; raíz, cabeza y piernas siguen la locomoción.
            AvatarMask mask = new AvatarMask();
            mask.name = "LNE_JotunThrowRockUpperBodyMask";
            // Indices 0 to 12 cover every humanoid body part; all are switched off first, so only
            // the parts enabled below take the clip.
            for (int i = 0; i < 13; i++)
            {
                try { mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, false); }
                catch { }
            }

            SetAvatarMaskPart(mask, AvatarMaskBodyPart.Body, true);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.LeftArm, true);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.RightArm, true);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.LeftFingers, true);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.RightFingers, true);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.LeftHandIK, true);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.RightHandIK, true);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.Root, false);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.Head, false);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.LeftLeg, false);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.RightLeg, false);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.LeftFootIK, false);
            SetAvatarMaskPart(mask, AvatarMaskBodyPart.RightFootIK, false);
            _throwRockUpperBodyMask = mask;
            return _throwRockUpperBodyMask;
        }

        /// <summary>
        /// Errors when setting a part are swallowed, so one unsupported part does not stop the mask
        /// build.
        /// </summary>
        private static void SetAvatarMaskPart(AvatarMask mask, AvatarMaskBodyPart part, bool active)
        {
            if (mask == null) return;
            try { mask.SetHumanoidBodyPartActive(part, active); }
            catch { }
        }

        /// <summary>
        /// Copies the values of the locomotion parameters from the real Animator to the graph's
        /// controller playable every frame, so the lower body, which still comes from that
        /// controller, follows movement. The parameter list is the one captured when the graph was
        /// created.
        /// </summary>
        private static void SyncBaseAnimatorController(ThrowAnimationState state)
        {
            if (state == null || state.Animator == null || !state.BaseController.IsValid()) return;

            AnimatorControllerParameter[] parameters = state.AnimatorParameters;
            if (parameters == null) return;

            for (int p = 0; p < parameters.Length ; p++)
            {
                AnimatorControllerParameter param = parameters[p];
                if (param == null) continue;

                int hash = param.nameHash;
                if (!LocomotionParameterHashes.Contains(hash)) continue; // solo locomoción, nunca triggers/additives

                // Parameters driven by curves are skipped and left to the animation curves.
                if (hash == KnownCurveControlledParameterHash || IsAnimatorParameterControlledByCurve(state.Animator, hash)) continue;

                try
                {
                    switch (param.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            state.BaseController.SetFloat(hash, state.Animator.GetFloat(hash));
                            break;
                        case AnimatorControllerParameterType.Bool:
                            state.BaseController.SetBool(hash, state.Animator.GetBool(hash));
                            break;
                        case AnimatorControllerParameterType.Int:
                            state.BaseController.SetInteger(hash, state.Animator.GetInteger(hash));
                            break;
                        case AnimatorControllerParameterType.Trigger:
                            // Los triggers se consumen al disparar el lanzamiento: no se sincronizan pasivamente.
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Invokes the reflected Animator method; any failure or non-bool result counts as not
        /// curve-controlled.
        /// </summary>
        private static bool IsAnimatorParameterControlledByCurve(Animator animator, int hash)
        {
            if (animator == null || AnimatorIsParameterControlledByCurveMethod == null) return false;
            try
            {
                object value = AnimatorIsParameterControlledByCurveMethod.Invoke(animator, new object[] { hash });
                return value is bool && (bool)value;
            }
            catch { return false; }
        }

        /// <summary>
        /// Solves for a launch velocity of fixed speed that lands on the crosshair point under
        /// gravity scaled by GravityMultiplier, taking the flatter of the two ballistic solutions.
        /// Speed is at least 1. Example with gravity -9.81: g ≈ 10.79; a target 20 m away, level
        /// with the start, at speed 20 gives tan ≈ (400 − 336.8) / 215.8 ≈ 0.29, about 16° up.
        /// </summary>
        private static Vector3 GetAimVelocity(Player player, Vector3 start, float speed)
        {
            speed = Mathf.Max(1f, speed);

            // En primera persona el crosshair no coincide con el centro del cuerpo.
            // Primero encontramos donde mira la cámara y después resolvemos el ángulo
            // de lanzamiento desde la punta de la mano para impactar EXACTAMENTE ese punto.
            Vector3 target = GetCrosshairAimPoint(player, start);
            Vector3 delta = target - start;
            // The value read from delta.y is the height of the target above the start; y is then
            // zeroed so that dx is the flat distance.
            float horizontalDistance = delta.y;
            delta.y = 0f;
            float dx = delta.magnitude;
            float gravity = Mathf.Max(0.01f, -Physics.gravity.y * GravityMultiplier);
            float v2 = speed * speed;

            // y = x*tan(theta) - g*x² / (2*v²cos²(theta))
            // Se resuelve tan(theta) y se toma la solución balística más horizontal.
            float discriminant = v2 * v2 - gravity * (gravity * dx * dx + 2f * horizontalDistance * v2);
            // A target almost straight above or below the start, or one out of reach at this speed
            // (negative discriminant), skips the solver.
            if (dx > 0.05f && discriminant >= 0f)
            {
                float tan = (v2 - Mathf.Sqrt(discriminant)) / (gravity * dx);
                // cos and the sine (vy) come from tan, so the returned vector has length speed.
                float cos = 1f / Mathf.Sqrt(1f + tan * tan);
                float vy = tan * cos;
                Vector3 dir = delta / dx;
                return dir * (speed * cos) + Vector3.up * (speed * vy);
            }

            // Fallback: straight at the target at full speed, or along the player's forward when
            // the target coincides with the start.
            Vector3 fallback = target - start;
            if (fallback.sqrMagnitude < 0.001f) fallback = player != null ? player.transform.forward : Vector3.forward;
            return fallback.normalized * speed;
        }

        /// <summary>
        /// Casts a ray from the camera along its view, ignoring triggers, and returns the nearest
        /// hit that is not the player or one of its children. With no usable hit, the point 55 m
        /// along the ray is returned. Without a camera, the ray starts at the release point and
        /// runs along the player's forward.
        /// </summary>
        private static Vector3 GetCrosshairAimPoint(Player player, Vector3 releasePoint)
        {
            Vector3 rayOrigin = releasePoint;
            Vector3 rayDir = player != null ? player.transform.forward : Vector3.forward;

            try
            {
                if (GameCamera.instance != null)
                {
                    rayOrigin = GameCamera.instance.transform.position;
                    rayDir = GameCamera.instance.transform.forward;
                }
            }
            catch { }

            if (rayDir.sqrMagnitude < 0.001f) rayDir = Vector3.forward;
            rayDir.Normalize();

            try
            {
                RaycastHit[] hits = Physics.RaycastAll(rayOrigin, rayDir, AimDistance, ~0, QueryTriggerInteraction.Ignore);
                if (hits != null && hits.Length > 0)
                {
                    // RaycastAll does not return hits in distance order, so they are sorted to
                    // find the nearest.
                    Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                    for (int i = 0; i < hits.Length; i++)
                    {
                        Collider c = hits[i].collider;
                        if (c == null) continue;
                        if (player != null && (c.transform == player.transform || c.transform.IsChildOf(player.transform))) continue;
                        // A hit reported exactly at the world origin is skipped as unusable.
                        if (hits[i].point != Vector3.zero) return hits[i].point;
                    }
                }
            }
            catch { }

            return rayOrigin + rayDir * 55f;
        }

        /// <summary>
        /// Reads the first bool among the patched method's arguments as the secondary-attack flag;
        /// with no bool, the attack counts as primary.
        /// </summary>
        private static bool IsSecondaryAttack(object[] args)
        {
            if (args == null) return false;
            foreach (object arg in args)
            {
                if (arg is bool) return (bool)arg;
            }
            return false;
        }

        private static void KeepLocalJotunStill(Player player)
        {
        }

        /// <summary>
        /// Destroys the player's graph, restores the animator's culling mode and speed, optionally
        /// destroys the held rock, and forgets the state. Each step is guarded, so one failure does
        /// not skip the others.
        /// </summary>
        private static void StopThrowAnimation(Player player, bool destroyHeld)
        {
            if (player == null) return;
            ThrowAnimationState state;
            if (!ActiveThrowAnimations.TryGetValue(player, out state) || state == null) return;

            try
            {
                if (state.Graph.IsValid()) state.Graph.Destroy();
            }
            catch { }

            try
            {
                if (state.Animator != null)
                {
                    state.Animator.cullingMode = state.OriginalCullingMode;
                    state.Animator.speed = state.OriginalAnimatorSpeed;
                }
            }
            catch { }

            if (destroyHeld && state.HeldBoulder != null)
            {
                try { UnityEngine.Object.Destroy(state.HeldBoulder); }
                catch { }
            }

            ActiveThrowAnimations.Remove(player);
        }

        /// <summary>
        /// Applies a landed rock's damage. The character hit directly takes full direct damage, and
        /// other characters within the radius take area damage with reduced knockback and stagger.
        /// Then the structure hit takes blunt damage by size band, and other structures in the
        /// radius take half of it. Each character and structure is hit at most once, and nothing
        /// happens if the attacker is missing or dead.
        /// </summary>
        internal static void ResolveImpact(Player attacker, Vector3 point, Vector3 travelDirection, Character directTarget, WearNTear directStructure, float diameter, float directDamage, float areaDamage, float radius, float knockback, float stagger)
        {
            if (attacker == null || attacker.IsDead()) return;

            HashSet<Character> damaged = new HashSet<Character>();

            // Impacto directo: daño principal del personaje alcanzado.
            if (directTarget != null && directTarget != attacker && !directTarget.IsDead() && CanDamage(attacker, directTarget))
            {
                ApplyBoulderHit(attacker, directTarget, point, travelDirection, directDamage, knockback, stagger);
                damaged.Add(directTarget);
            }

            // Onda expansiva sobre PNJ, jugadores y damageables no estructurales.
            List<Character> nearby = new List<Character>();
            // The radius is at least 0.5 m, for both the character search and the structure
            // search.
            Character.GetCharactersInRange(point, Mathf.Max(0.5f, radius), nearby);
            foreach (Character target in nearby)
            {
                if (target == null || target == attacker || target.IsDead() || damaged.Contains(target)) continue;
                if (!CanDamage(attacker, target)) continue;

                Vector3 direction = target.GetCenterPoint() - point;
                if (direction.sqrMagnitude < 0.001f) direction = travelDirection;
                // Splash hits use knockback × FaderRadiusBonus (0.75) and stagger × 0.85, pushing
                // away from the impact point; a target exactly at the point is pushed along the
                // travel direction.
                ApplyBoulderHit(attacker, target, point, direction.normalized, areaDamage, knockback * FaderRadiusBonus, stagger * 0.85f);
                damaged.Add(target);
            }

            // Daño estructural por tier: los tiers base son mucho más fuertes que Stone.
            float structureDamage = GetStructureDamage(diameter);
            float structureArea = structureDamage * StructureAreaDamageMultiplier;
            HashSet<WearNTear> damagedStructures = new HashSet<WearNTear>();

            // Structures are not filtered by CanDamage; any WearNTear in range takes damage.
            if (directStructure != null && structureDamage > 0f)
            {
                ApplyStructureHit(attacker, directStructure, point, travelDirection, structureDamage);
                damagedStructures.Add(directStructure);
            }

            Collider[] overlaps = Physics.OverlapSphere(point, Mathf.Max(0.5f, radius), ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlaps.Length ; i++)
            {
                Collider collider = overlaps[i];
                if (collider == null) continue;
                WearNTear structure = null;
                // A collider resolves to the WearNTear on itself or on a parent, and the set
                // ensures a piece with several colliders is damaged once.
                try { structure = collider.GetComponentInParent<WearNTear>(); }
                catch { }
                if (structure == null || damagedStructures.Contains(structure)) continue;

                Vector3 direction = structure.transform.position - point;
                if (direction.sqrMagnitude < 0.001f) direction = travelDirection;
                ApplyStructureHit(attacker, structure, point, direction.normalized, structureArea);
                damagedStructures.Add(structure);
            }
        }

        /// <summary>
        /// Defaults are 60, 90 and 150 for the Base, Moder and Fader bands.
        /// </summary>
        private static float GetStructureDamage(float diameter)
        {
            if (diameter >= 2f) return ConfigValue(LNE_RaceServerConfig.JotunBoulderFaderStructureDamage, FaderStructureDamage);
            if (diameter >= 1.7f) return ConfigValue(LNE_RaceServerConfig.JotunBoulderModerStructureDamage, ModerStructureDamage);
            return ConfigValue(LNE_RaceServerConfig.JotunBoulderBaseStructureDamage, BaseStructureDamage);
        }

        /// <summary>
        /// Sends a pure blunt hit with no push and neutral multipliers, credited to the attacker
        /// with their Axes skill level.
        /// </summary>
        private static void ApplyStructureHit(Player attacker, WearNTear structure, Vector3 point, Vector3 direction, float bluntDamage)
        {
            if (attacker == null || structure == null || bluntDamage <= 0f) return;
            if (direction.sqrMagnitude < 0.001f) direction = attacker.transform.forward;
            direction.Normalize();

            HitData hit = new HitData();
            hit.m_damage = new HitData.DamageTypes { m_blunt = bluntDamage };
            hit.m_point = point;
            hit.m_dir = direction;
            hit.m_pushForce = 0f;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = 1f;
            hit.m_skill = Skills.SkillType.Axes;
            hit.m_skillLevel = attacker.GetSkillLevel(Skills.SkillType.Axes);
            hit.SetAttacker(attacker);
            structure.Damage(hit);
        }

        /// <summary>
        /// Sends a blunt hit with knockback and stagger to a character, credited to the attacker
        /// with their Axes skill level.
        /// </summary>
        private static void ApplyBoulderHit(Player attacker, Character target, Vector3 point, Vector3 direction, float bluntDamage, float knockback, float stagger)
        {
            if (attacker == null || target == null || bluntDamage <= 0f) return;
            // The direction gets at least 0.1 of upward component before normalising, so every hit
            // lifts slightly: (1, -0.5, 0) becomes (1, 0.1, 0).
            direction.y = Mathf.Max(0.10f, direction.y);
            if (direction.sqrMagnitude < 0.001f) direction = attacker.transform.forward;
            direction.Normalize();

            HitData hit = new HitData();
            hit.m_damage = new HitData.DamageTypes { m_blunt = bluntDamage };
            hit.m_point = point;
            hit.m_dir = direction;
            hit.m_pushForce = knockback;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = stagger;
            hit.m_skill = Skills.SkillType.Axes;
            hit.m_skillLevel = attacker.GetSkillLevel(Skills.SkillType.Axes);
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        /// <summary>
        /// Non-player characters can always be damaged; another player only when both have PvP on.
        /// Any error counts as no.
        /// </summary>
        private static bool CanDamage(Player attacker, Character target)
        {
            if (attacker == null || target == null) return false;
            Player targetPlayer = target as Player;
            if (targetPlayer == null) return true;

            try { return attacker.IsPVPEnabled() && targetPlayer.IsPVPEnabled(); }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the bundle prefab for the diameter's band; otherwise builds a scaled copy of a
        /// world rock mesh.
        /// </summary>
        internal static GameObject CreateBoulderVisual(Vector3 position, float targetDiameter)
        {
            GameObject custom = CreateCustomJotunRockVisual(position, targetDiameter);
            if (custom != null) return custom;

            return CreateVanillaFallbackBoulderVisual(position, targetDiameter);
        }

        // ------------------------------------------------------------
        // Visuales custom del lanzamiento Jotun.
        // Estos prefabs vienen del AssetBundle "obleto" en assets/.
        // IMPORTANTE: NO usar ZNetScene.GetPrefab para estos nombres; no son prefabs de red.
        // ------------------------------------------------------------
        private static GameObject CreateCustomJotunRockVisual(Vector3 position, float targetDiameter)
        {
            // The prefab is instantiated at its authored scale; the diameter only selects which of
            // the three prefabs is used. Returns null when that prefab is missing or instantiation
            // fails, which sends the caller to the fallback visual.
            GameObject sourcePrefab = GetJotunRockPrefab(targetDiameter);
            if (sourcePrefab == null) return null;

            try
            {
                GameObject instance = UnityEngine.Object.Instantiate(sourcePrefab, position, Quaternion.identity);
                if (instance == null) return null;

                instance.name = GetJotunRockPrefabName(targetDiameter) + "_Runtime";
                instance.SetActive(true);

                // Activa renderers posibles por si el prefab guardó algún MeshRenderer/ForceRender apagado.
                Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length ; i++)
                {
                    if (renderers[i] == null) continue;
                    renderers[i].enabled = true;
                    renderers[i].forceRenderingOff = false;
                }

                return instance;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Jotun Boulder] No se pudo instanciar visual '" + GetJotunRockPrefabName(targetDiameter) + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Uses the same thresholds as the calibration bands.
        /// </summary>
        private static GameObject GetJotunRockPrefab(float targetDiameter)
        {
            EnsureJotunRockPrefabsLoaded();

            if (targetDiameter >= 2f) return _jotunRockFaderPrefab;
            if (targetDiameter >= 1.7f) return _jotunRockModerPrefab;
            return _jotunRockBasePrefab;
        }

        private static string GetJotunRockPrefabName(float targetDiameter)
        {
            if (targetDiameter >= 2f) return JotunRockFaderPrefabName;
            if (targetDiameter >= 1.7f) return JotunRockModerPrefabName;
            return JotunRockBasePrefabName;
        }

        /// <summary>
        /// Loads the three rock prefabs once. A missing bundle at that first call leaves them null
        /// for the rest of the run, and each missing prefab is warned about once.
        /// </summary>
        private static void EnsureJotunRockPrefabsLoaded()
        {
            if (_searchedJotunRockPrefabs) return;
            _searchedJotunRockPrefabs = true;

            AssetBundle bundle = GetJotunAssetBundle();
            if (bundle == null) return;

            // IMPORTANTE:
            // Las rocas son GameObjects, NO AnimationClips. Por eso se cargan con
            // LoadAsset<GameObject>() y se instancian con UnityEngine.Object.Instantiate().
            try
            {
                _jotunRockBasePrefab = bundle.LoadAsset<GameObject>(JotunRockBasePrefabName);
                _jotunRockModerPrefab = bundle.LoadAsset<GameObject>(JotunRockModerPrefabName);
                _jotunRockFaderPrefab = bundle.LoadAsset<GameObject>(JotunRockFaderPrefabName);
            }
            catch (Exception ex) { Debug.LogWarning("[LNE Jotun Boulder] Error cargando prefabs visuales: " + ex.Message); }

            LogMissingRockPrefab(JotunRockBasePrefabName, _jotunRockBasePrefab);
            LogMissingRockPrefab(JotunRockModerPrefabName, _jotunRockModerPrefab);
            LogMissingRockPrefab(JotunRockFaderPrefabName, _jotunRockFaderPrefab);

            // The debug line is written only when all three prefabs loaded.
            if (_jotunRockBasePrefab != null && _jotunRockModerPrefab != null && _jotunRockFaderPrefab != null)
            {
                LNE_Logger.Debug("[LNE Jotun Boulder] Visuales custom cargados: "
                    + JotunRockBasePrefabName + ", "
                    + JotunRockModerPrefabName + ", "
                    + JotunRockFaderPrefabName);
            }
        }

        /// <summary>
        /// HashSet.Add returning false means this name was already reported.
        /// </summary>
        private static void LogMissingRockPrefab(string prefabName, GameObject prefab)
        {
            if (prefab != null || string.IsNullOrWhiteSpace(prefabName)) return;
            if (!LoggedMissingRockPrefabs.Add(prefabName)) return;
            Debug.LogWarning("[LNE Jotun Boulder] Falta visual '" + prefabName + "' en AssetBundle '" + JotunAssetBundleName + "'. Se usará la roca vanilla como fallback.");
        }

        // Fallback vanilla: si falta el prefab custom, todavía conserva el ataque jugable.
        private static GameObject CreateVanillaFallbackBoulderVisual(Vector3 position, float targetDiameter)
        {
            // Builds an empty root at position holding one copied mesh from a world rock. Only the
            // first MeshFilter that has a mesh and a MeshRenderer is copied, scaled so its largest
            // side equals targetDiameter.
            GameObject root = new GameObject("LNE_JotunBoulderVisual_Fallback");
            root.transform.position = position;

            GameObject source = FindBoulderSourcePrefab();
            bool copied = false;

            if (source != null)
            {
                try
                {
                    // Copia visual únicamente: mismo mesh y materiales de una roca vanilla.
                    MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
                    for (int i = 0; i < filters.Length ; i++)
                    {
                        MeshFilter sourceFilter = filters[i];
                        if (sourceFilter == null || sourceFilter.sharedMesh == null) continue;

                        MeshRenderer sourceRenderer = sourceFilter.GetComponent<MeshRenderer>();
                        if (sourceRenderer == null) continue;

                        GameObject meshObject = new GameObject("RockMesh");
                        meshObject.transform.SetParent(root.transform, false);

                        MeshFilter filter = meshObject.AddComponent<MeshFilter>();
                        filter.sharedMesh = sourceFilter.sharedMesh;

                        MeshRenderer renderer = meshObject.AddComponent<MeshRenderer>();
                        renderer.sharedMaterials = sourceRenderer.sharedMaterials;
                        renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                        renderer.receiveShadows = sourceRenderer.receiveShadows;

                        Bounds b = sourceFilter.sharedMesh.bounds;
                        float meshDiameter = Mathf.Max(0.01f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                        // A source mesh 4 m across with a 1.5 m target gives scale 0.375; the
                        // scale never drops below 0.15.
                        float scale = Mathf.Max(0.15f, targetDiameter / meshDiameter);
                        meshObject.transform.localScale = Vector3.one * scale;

                        Vector3 scaledCenter = Vector3.Scale(sourceFilter.sharedMesh.bounds.center, meshObject.transform.localScale);
                        // Offsetting by the scaled mesh centre puts the middle of the mesh on the
                        // root, so the root position is the rock's centre.
                        meshObject.transform.localPosition = -scaledCenter;

                        copied = true;
                        break;
                    }
                }
                catch
                {
                    copied = false;
                }
            }

            if (!copied)
            {
                // Without a usable source mesh, a plain sphere of the target diameter is used,
                // with its collider removed.
                GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                fallback.name = "FallbackRockMesh";
                fallback.transform.SetParent(root.transform, false);
                fallback.transform.localScale = Vector3.one * targetDiameter;
                Collider c = fallback.GetComponent<Collider>();
                if (c != null) UnityEngine.Object.Destroy(c);
            }

            return root;
        }

        /// <summary>
        /// Returns the first listed world rock prefab that has a MeshFilter anywhere below it, else
        /// the Stone item prefab, else null.
        /// </summary>
        private static GameObject FindBoulderSourcePrefab()
        {
            // Primero busca prefabs naturales de roca. Si no, usa Stone como recurso estructural mínimo.
            if (ZNetScene.instance != null)
            {
                string[] names = new string[]
                {
                    "rock4_mountain",
                    "rock3_mountain",
                    "rock2_mountain",
                    "rock1_mountain",
                    "rock4_coast",
                    "rock3_coast",
                    "rock2_coast",
                    "rock1_coast"
                };

                for (int i = 0; i < names.Length ; i++)
                {
                    try
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(names[i]);
                        if (prefab != null && prefab.GetComponentInChildren<MeshFilter>(true) != null)
                        {
                            return prefab;
                        }
                    }
                    catch { }
                }
            }

            try
            {
                if (ObjectDB.instance != null) return ObjectDB.instance.GetItemPrefab(StonePrefab);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Plays hit sparks on every impact, a ground slam for rocks of 2 m and up, and the impact
        /// sound pitched by size. Effects face along the travel direction, or world up when no
        /// direction is given.
        /// </summary>
        internal static void SpawnImpactFx(Vector3 point, Vector3 direction, float diameter)
        {
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.up;
            Quaternion rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);

            bool isDeepNorth = diameter >= 2f;

            TrySpawnEffect("vfx_HitSparks", point, rotation, 3f);
            // Onda solo para Fader/Monolito.
            if (isDeepNorth)
            {
                TrySpawnEffect("vfx_groundslam", point, rotation, 4f);
            }
            PlayJotunImpactAudio(point, diameter);
        }

        /// <summary>
        /// Instantiates a scene prefab by name and destroys it after destroyAfter seconds; unknown
        /// names and errors are ignored.
        /// </summary>
        private static void TrySpawnEffect(string prefabName, Vector3 position, Quaternion rotation, float destroyAfter)
        {
            if (ZNetScene.instance == null || string.IsNullOrWhiteSpace(prefabName)) return;
            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null) return;
                GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (destroyAfter > 0f)
                {
                    UnityEngine.Object.Destroy(go, destroyAfter);
                }
            }
            catch { }
        }

        // Feedback claramente distinguible para el Lanzamiento Monolítico de Fader:
        // solo Fader recibe un efecto visible adicional.
        private static void PlayLiftFeedback(Player player, float diameter)
        {
            // Runs for both the thrower and remote copies, since TryBeginThrow and
            // HandleRemoteAnimation both call it.
            if (player == null) return;
            bool isDeepNorth = diameter >= 2f;

            // Sonido SIEMPRE personalizado.
            PlayJotunLiftAudio(player, diameter);

            if (isDeepNorth)
            {
                // Solo Monolito: efecto visible corto de ataque de Fader.
                TrySpawnEffect("vfx_groundslam", player.transform.position,
                    Quaternion.identity, 3f);
            }
        }



        /// <summary>
        /// Sums the stacks of every Stone item until the amount is reached. A non-positive amount
        /// is always enough, even with a null player; a null inventory never is.
        /// </summary>
        private static bool HasStone(Player player, int amount)
        {
            if (player == null || amount <= 0) return amount <= 0;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;

            int found = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsStone(item)) continue;
                found += Mathf.Max(0, item.m_stack);
                if (found >= amount) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes amount Stone across stacks, in inventory order, after confirming the total
        /// exists. With stacks of 3 and 4 and a cost of 5, the first stack is removed and the
        /// second drops to 2. Returns true only when the whole amount was taken.
        /// </summary>
        private static bool ConsumeStone(Player player, int amount)
        {
            if (player == null || amount <= 0) return amount <= 0;
            Inventory inventory = player.GetInventory();
            if (inventory == null || !HasStone(player, amount)) return false;

            int remaining = amount;
            // Iterates over a copy because RemoveItem changes the inventory's item list.
            List<ItemDrop.ItemData> items = inventory.GetAllItems().ToList();
            foreach (ItemDrop.ItemData item in items)
            {
                if (remaining <= 0) break;
                if (!IsStone(item)) continue;

                int consume = Mathf.Min(remaining, Mathf.Max(0, item.m_stack));
                if (consume <= 0) continue;

                if (item.m_stack > consume)
                {
                    item.m_stack -= consume;
                }
                else
                {
                    inventory.RemoveItem(item);
                }
                remaining -= consume;
            }

            // Signals the inventory change once, after all edits.
            inventory.Changed(false, false);
            return remaining <= 0;
        }

        /// <summary>
        /// An item counts as Stone by its drop prefab name, ignoring a (Clone) suffix, or by its
        /// shared name token.
        /// </summary>
        private static bool IsStone(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (item.m_dropPrefab != null && SamePrefabName(item.m_dropPrefab.name, StonePrefab)) return true;
                if (item.m_shared != null && string.Equals(item.m_shared.m_name, "$item_stone", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sets one bit for each boss tier the player has progress for, from either key source, and
        /// lets LNE_RaceProgression.TierFromMask turn that mask into a tier. Players not of the
        /// race are tier 0.
        /// </summary>
        internal static int GetJotunBossTier(Player player)
        {
            if (player == null || !HasJotunRace(player)) return 0;

            int mask = 0;
            foreach (BossProgressDef d in BossProgress)
            {
                if (HasProgress(player, d)) mask |= LNE_RaceProgression.MaskBit(d.Tier);
            }
            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>
        /// Matches a dying character's prefab name against each entry's boss prefab list, ignoring
        /// case; the first matching entry wins.
        /// </summary>
        private static BossProgressDef FindBossProgress(Character character)
        {
            if (character == null) return null;
            string prefab;
            // If the prefab lookup throws, the object name without its (Clone) suffix is used
            // instead.
            try { prefab = Utils.GetPrefabName(character.gameObject); }
            catch { prefab = NormalizePrefabName(character.gameObject != null ? character.gameObject.name : ""); }

            for (int i = 0; i < BossProgress.Length ; i++)
            {
                if (BossProgress[i].BossPrefabs.Any(x => string.Equals(x, prefab, StringComparison.OrdinalIgnoreCase))) return BossProgress[i];
            }
            return null;
        }

        /// <summary>
        /// Either this mod's own flag or the external private key counts as progress.
        /// </summary>
        private static bool HasProgress(Player player, BossProgressDef def)
        {
            return HasLneProgress(player, def.LneKey) || HasVenturePrivateKey(player, def.VentureKey);
        }

        /// <summary>
        /// A key counts when its value is non-blank and is neither 0 nor false; the OnDeath patch
        /// writes 1.
        /// </summary>
        private static bool HasLneProgress(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            string value;
            return player.m_customData.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The final-boss key is answered by LNE_DeepNorthProgress.HasPrivateCredit. Every other
        /// key is looked up in the comma-separated VV_PrivateKeys entry, trimmed and ignoring case.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                string raw;
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out raw) || string.IsNullOrWhiteSpace(raw)) return false;
                string[] keys = raw.Split(',');
                for (int i = 0; i < keys.Length ; i++)
                {
                    if (string.Equals(keys[i]?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Announces the bonus unlocked at a tier; tier 7 and any unlisted tier show nothing.
        /// </summary>
        private static void ShowProgressMessage(Player player, int tier)
        {
            if (player == null) return;
            string message;
            string englishMessage;
            switch (tier)
            {
                case 1: message = "Fuerza Primordial mejorada - ahora lanzas el peñasco con mayor velocidad."; englishMessage = LNE_Localization.English("Primordial Strength improved - your boulder now flies faster."); break;
                case 2: message = "Fuerza Primordial mejorada - el impacto del peñasco cubre un área mayor."; englishMessage = LNE_Localization.English("Primordial Strength improved - the boulder now has a wider impact."); break;
                case 3: message = "Fuerza Primordial mejorada - tus peñascos provocan más stagger y retroceso."; englishMessage = LNE_Localization.English("Primordial Strength improved - your boulders cause heavier stagger and knockback."); break;
                case 4: message = "Fuerza Primordial mejorada - ahora puedes arrojar un peñasco más grande."; englishMessage = LNE_Localization.English("Primordial Strength improved - you can now throw a larger boulder."); break;
                case 5: message = "Fuerza Primordial mejorada - el impacto de tus peñascos es más destructivo."; englishMessage = LNE_Localization.English("Primordial Strength improved - your boulders hit harder."); break;
                case 6: message = "Fuerza Primordial mejorada - levantar peñascos consume menos estamina."; englishMessage = LNE_Localization.English("Primordial Strength improved - lifting boulders costs less stamina."); break;
                case 8: message = "Dominio Jotun completo - has aprendido a lanzar un MONOLITO COLOSAL."; englishMessage = LNE_Localization.English("Jotun mastery complete - you can now throw a COLOSSAL MONOLITH."); break;
                default: return;
            }
            player.Message(MessageHud.MessageType.Center, IsSpanish() ? message : englishMessage);
        }

        /// <summary>
        /// Compares names after normalisation, so LNE_Jotun(Clone) matches.
        /// </summary>
        internal static bool IsJotunAbilityRace(string prefab) => SamePrefabName(prefab, JotunRacePrefab);

        /// <summary>
        /// Checks four sources in order, and the first that yields a race name decides, even when
        /// it names another race. An equipped non-Jotun race item therefore gives false whatever
        /// the later sources hold; the status-effect scan runs only when none of the first three
        /// yields a name.
        /// </summary>
        internal static bool HasJotunRace(Player player)
        {
            if (player == null) return false;

            // 1) Estado racial real del framework.
            try
            {
                LNE_RacialEquipment equipment = player.GetComponent<LNE_RacialEquipment>();
                string current = equipment?.CurrentRaceItem?.m_dropPrefab?.name;
                if (!string.IsNullOrWhiteSpace(current)) return IsJotunAbilityRace(current);
            }
            catch { }

            // 2) CustomData cuando el servidor todavía no ha propagado el ZDO.
            try
            {
                string customRace;
                if (player.m_customData != null && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out customRace) && !string.IsNullOrWhiteSpace(customRace))
                {
                    return IsJotunAbilityRace(customRace);
                }
            }
            catch { }

            // 3) ZDO autoritativo: evita que el icono o el teclado dependan de un cache local ausente.
            try
            {
                ZNetView view = player.m_nview;
                if (view != null && view.IsValid())
                {
                    ZDO zdo = view.GetZDO();
                    string raceHash = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (!string.IsNullOrWhiteSpace(raceHash)) return IsJotunAbilityRace(raceHash);
                }
            }
            catch { }

            // 4) SE aplicada directamente por el prefab exacto.
            try
            {
                if (player.GetSEMan() != null)
                {
                    foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
                    {
                        if (effect != null && SamePrefabName(effect.name, JotunRaceEffect)) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True while chat has focus or the console, menu or inventory is open; an error in any
        /// check counts as not blocked.
        /// </summary>
        private static bool GameplayInputBlocked()
        {
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; } catch { }
            try { if (Console.IsVisible() || Menu.IsVisible()) return true; } catch { }
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true; } catch { }
            return false;
        }

        /// <summary>
        /// Adds the network relay once per player object and initialises it again on every call;
        /// Awake and OnSpawned both call this.
        /// </summary>
        private static void EnsureRelay(Player player)
        {
            if (player == null) return;
            LNE_JotunBoulderNetworkRelay relay = player.GetComponent<LNE_JotunBoulderNetworkRelay>();
            if (relay == null) relay = player.gameObject.AddComponent<LNE_JotunBoulderNetworkRelay>();
            relay.Initialize(player);
        }

        /// <summary>
        /// Without a relay component, the broadcast is skipped without notice.
        /// </summary>
        private static void BroadcastVisual(Player player, Vector3 start, Vector3 velocity, float diameter)
        {
            if (player == null) return;
            LNE_JotunBoulderNetworkRelay relay = player.GetComponent<LNE_JotunBoulderNetworkRelay>();
            relay?.Broadcast(start, velocity, diameter);
        }

        /// <summary>
        /// Spawns the visual a remote client sees for another player's throw: the same flight, with
        /// no owner and zero damage.
        /// </summary>
        internal static GameObject CreateRemoteProjectile(Vector3 start, Vector3 velocity, float diameter)
        {
            GameObject visual = CreateBoulderVisual(start, diameter);
            if (visual == null) return null;

            visual.name = "LNE_JotunBoulder_RemoteVisual";
            LNE_JotunBoulderProjectile projectile = visual.AddComponent<LNE_JotunBoulderProjectile>();
            projectile.Initialize(null, velocity, diameter, 0f, 0f, 0f, 0f, 0f, false);
            return visual;
        }

        /// <summary>
        /// Stops the current local owner's animation and clears every local throw field, including
        /// calibration mode; called on spawn, death, destroy and an invalid graph.
        /// </summary>
        private static void ResetLocalThrowState(bool destroyHeld)
        {
            Player owner = _localOwner;
            if (owner != null) StopThrowAnimation(owner, destroyHeld);

            _localPhase = LocalThrowPhase.None;
            _localOwner = null;
            _pendingStats = default(ThrowStats);
            _rockCalibrationMode = false;
        }

        /// <summary>
        /// Shows the icon only for the living local player when the race and feature checks passed,
        /// building it on first need and keeping the key label in step with the config.
        /// </summary>
        private static void UpdateAbilityHud(Player player, bool hasJotunRace)
        {
            bool visible = player != null && player == Player.m_localPlayer && !player.IsDead() && hasJotunRace;
            if (!visible)
            {
                HideAbilityHud();
                return;
            }

            EnsureAbilityHud();
            if (_abilityHudRoot != null && !_abilityHudRoot.activeSelf) _abilityHudRoot.SetActive(true);

            string key = GetAbilityKeyLabel();
            if (_abilityHudKeyText != null && _abilityHudKeyText.text != key) _abilityHudKeyText.text = key;
        }

        /// <summary>
        /// Builds the HUD once under Hud.instance and leaves it inactive; does nothing until
        /// Hud.instance exists.
        /// </summary>
        private static void EnsureAbilityHud()
        {
            if (_abilityHudRoot != null || Hud.instance == null) return;

            // Root anclado a la esquina inferior izquierda del HUD.
            _abilityHudRoot = new GameObject("LNE_JotunBoulderHUD");
            _abilityHudRoot.transform.SetParent(Hud.instance.transform, false);
            RectTransform root = _abilityHudRoot.AddComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(52f, 52f);
            // A 52 px square, anchored bottom-left with its pivot at its own corner, placed 135 px
            // right and 88 px up.
            root.anchoredPosition = new Vector2(135f, 88f);

            GameObject iconObject = CreateStretchedHudObject(_abilityHudRoot.transform, "Icon");
            _abilityHudIcon = iconObject.AddComponent<Image>();
            _abilityHudIcon.raycastTarget = false;
            _abilityHudIcon.preserveAspect = true;
            _abilityHudIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(AbilityIconFileName);
            // Without a sprite, the icon shows as a translucent blue rectangle so the slot stays
            // visible.
            _abilityHudIcon.color = _abilityHudIcon.sprite != null ? Color.white : new Color(0.55f, 0.76f, 1f, 0.72f);

            // Tecla pequeña, oscura y clara en la esquina derecha.
            GameObject keyParent = new GameObject("KeyBadge");
            keyParent.transform.SetParent(_abilityHudRoot.transform, false);
            RectTransform keyRect = keyParent.AddComponent<RectTransform>();
            // The key badge covers the right 43% and the bottom 38% of the icon.
            keyRect.anchorMin = new Vector2(0.57f, 0f);
            keyRect.anchorMax = new Vector2(1f, 0.38f);
            keyRect.offsetMin = Vector2.zero;
            keyRect.offsetMax = Vector2.zero;

            Image keyImage = keyParent.AddComponent<Image>();
            keyImage.raycastTarget = false;
            keyImage.color = new Color(0f, 0f, 0f, 0.62f);

            GameObject keyObject = CreateStretchedHudObject(keyParent.transform, "Key");
            _abilityHudKeyText = keyObject.AddComponent<Text>();
            _abilityHudKeyText.raycastTarget = false;
            _abilityHudKeyText.alignment = TextAnchor.MiddleCenter;
            _abilityHudKeyText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _abilityHudKeyText.fontSize = 13;
            _abilityHudKeyText.fontStyle = FontStyle.Bold;
            _abilityHudKeyText.color = Color.white;
            _abilityHudKeyText.text = GetAbilityKeyLabel();
            Outline outline = keyObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);

            _abilityHudRoot.SetActive(false);
        }

        /// <summary>
        /// Creates a child RectTransform that fills its parent exactly.
        /// </summary>
        private static GameObject CreateStretchedHudObject(Transform parent, string name)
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

        private static void HideAbilityHud()
        {
            if (_abilityHudRoot != null && _abilityHudRoot.activeSelf) _abilityHudRoot.SetActive(false);
        }

        /// <summary>
        /// Nulls the references as well, so EnsureAbilityHud rebuilds the HUD on next use.
        /// </summary>
        private static void DestroyAbilityHud()
        {
            if (_abilityHudRoot != null) UnityEngine.Object.Destroy(_abilityHudRoot);
            _abilityHudRoot = null;
            _abilityHudIcon = null;
            _abilityHudKeyText = null;
        }

        private static KeyboardShortcut GetAbilityShortcut()
        {
            return ConfigValue(LNE_RaceServerConfig.JotunBoulderKey, new KeyboardShortcut(AbilityKey));
        }

        /// <summary>
        /// Number-row keys drop their Alpha prefix, so Alpha5 shows as 5; no key shows a dash.
        /// </summary>
        private static string GetAbilityKeyLabel()
        {
            KeyCode key = GetAbilityShortcut().MainKey;
            if (key == KeyCode.None) return "-";
            string label = key.ToString();
            return label.StartsWith("Alpha", StringComparison.Ordinal) ? label.Substring(5) : label;
        }

        /// <summary>
        /// A null entry yields the given fallback instead of a config value.
        /// </summary>
        private static T ConfigValue<T>(ConfigEntry<T> entry, T fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        private static bool SamePrefabName(string a, string b)
        {
            return string.Equals(NormalizePrefabName(a), NormalizePrefabName(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the value and strips one trailing (Clone), ignoring case; null or blank gives the
        /// empty string. Example: " Stone(Clone) " becomes "Stone".
        /// </summary>
        private static string NormalizePrefabName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string normalized = value.Trim();
            if (normalized.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(0, normalized.Length - "(Clone)".Length).Trim();
            return normalized;
        }

        /// <summary>
        /// Spanish when the selected language name contains "span" in any case; no localization
        /// instance, or an error, means English.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                if (Localization.instance == null) return false;
                string lang = Localization.instance.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(lang) && lang.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        internal static string GetAnimationRpcName() { return RpcAnimation; }

        /// <summary>
        /// Action codes: P for lift, R for release, C for cancel.
        /// </summary>
        private static void BroadcastAnimation(Player player, string action, float diameter)
        {
            if (player == null) return;
            LNE_JotunBoulderNetworkRelay relay = player.GetComponent<LNE_JotunBoulderNetworkRelay>();
            relay?.BroadcastAnimation(action, diameter);
        }

        /// <summary>
        /// Mirrors another player's throw from an action code; echoes of the local player's own
        /// throw are ignored. P starts a non-authoritative animation with the diameter clamped to
        /// 0.5–4 m, R resumes the frozen clip toward release, and C removes the animation and held
        /// rock. Unknown codes do nothing.
        /// </summary>
        internal static void HandleRemoteAnimation(Player player, string action, float diameter)
        {
            if (player == null || player == Player.m_localPlayer || string.IsNullOrWhiteSpace(action)) return;

            switch (action)
            {
                case "P":
                    float d = Mathf.Clamp(diameter, 0.5f, 4f);
                    StartThrowAnimation(player, d, false);
                    PlayLiftFeedback(player, d);
                    break;
                case "R":
                    ThrowAnimationState state;
                    if (ActiveThrowAnimations.TryGetValue(player, out state) && state != null)
                    {
                        state.ReleaseRequested = true;
                        state.Holding = false;
                        if (state.Playable.IsValid()) state.Playable.SetSpeed(1f);
                    }
                    break;
                case "C":
                    StopThrowAnimation(player, true);
                    break;
            }
        }

        /// <summary>
        /// Once the remote projectile exists, the held copy is destroyed and the state is marked
        /// released, so UpdateThrowAnimation only waits for the clip to finish.
        /// </summary>
        internal static void NotifyRemoteProjectileReleased(Player player)
        {
            if (player == null || player == Player.m_localPlayer) return;
            ThrowAnimationState state;
            if (!ActiveThrowAnimations.TryGetValue(player, out state) || state == null) return;

            if (state.HeldBoulder != null)
            {
                UnityEngine.Object.Destroy(state.HeldBoulder);
                state.HeldBoulder = null;
            }
            state.Released = true;
        }

        /// <summary>
        /// Seven invariant-culture, round-trip numbers joined by |: start x y z, velocity x y z,
        /// then diameter.
        /// </summary>
        internal static string SerializeVisual(Vector3 start, Vector3 velocity, float diameter)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            string[] parts = new string[]
            {
                start.x.ToString("R", c), start.y.ToString("R", c), start.z.ToString("R", c),
                velocity.x.ToString("R", c), velocity.y.ToString("R", c), velocity.z.ToString("R", c),
                diameter.ToString("R", c)
            };
            return string.Join("|", parts);
        }

        /// <summary>
        /// Accepts exactly seven parseable fields; on any failure it returns false with zero
        /// vectors and the base diameter. The diameter is clamped to 0.5–4 m.
        /// </summary>
        internal static bool TryDeserializeVisual(string payload, out Vector3 start, out Vector3 velocity, out float diameter)
        {
            start = Vector3.zero;
            velocity = Vector3.zero;
            diameter = BaseDiameter;
            if (string.IsNullOrWhiteSpace(payload)) return false;

            string[] p = payload.Split(new char[] { '|' });
            if (p.Length != 7) return false;

            CultureInfo c = CultureInfo.InvariantCulture;
            NumberStyles style = NumberStyles.Float;
            float[] v = new float[7];
            for (int i = 0; i < v.Length ; i++)
            {
                if (!float.TryParse(p[i], style, c, out v[i])) return false;
            }

            start = new Vector3(v[0], v[1], v[2]);
            velocity = new Vector3(v[3], v[4], v[5]);
            diameter = Mathf.Clamp(v[6], 0.5f, 4f);
            return true;
        }

        internal static string GetVisualRpcName() { return RpcVisual; }

        // ------------------------------------------------------------
        // Parches
        // ------------------------------------------------------------
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_JotunBoulderPatch
        {
            /// <summary>
            /// Every player object gets a relay as soon as it wakes, so remote throws can be
            /// received.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                EnsureRelay(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_JotunBoulderPatch
        {
            /// <summary>
            /// A fresh local spawn drops any leftover throw and destroys its held rock.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                EnsureRelay(__instance);
                if (__instance == Player.m_localPlayer) ResetLocalThrowState(true);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_JotunBoulderPatch
        {
            /// <summary>
            /// Main per-frame driver. Every player's animation is advanced; the rest runs only for
            /// the local player: HUD, death reset, the feature switch, checks during an active
            /// throw (input blocked, cancel keys, hold timeout), and starting a throw on the
            /// ability key.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                UpdateThrowAnimation(__instance);
                if (__instance != Player.m_localPlayer) return;

                bool hasJotunRace = HasJotunRace(__instance);
                bool featureEnabled = ConfigValue(LNE_RaceServerConfig.JotunBoulderEnabled, true);
                UpdateAbilityHud(__instance, hasJotunRace && featureEnabled);

                if (__instance.IsDead())
                {
                    ResetLocalThrowState(true);
                    return;
                }

                if (!featureEnabled)
                {
                    // Turning the feature off cancels quietly; CancelLocalThrow still lets a throw
                    // that is already Throwing finish.
                    if (_localPhase != LocalThrowPhase.None) CancelLocalThrow(__instance, true);
                    return;
                }

                if (_localPhase != LocalThrowPhase.None)
                {
                    KeepLocalJotunStill(__instance);
                    HandleRockCalibrationInput(__instance);

                    if (GameplayInputBlocked())
                    {
                        // Opening chat, the console, the menu or the inventory cancels the throw
                        // quietly, except once it is Throwing.
                        if (_localPhase != LocalThrowPhase.Throwing) CancelLocalThrow(__instance, true);
                    }
                    else if ((_localPhase == LocalThrowPhase.Raising || _localPhase == LocalThrowPhase.Holding) && (GetAbilityShortcut().IsKeyDown() || Input.GetMouseButtonDown(1)))
                    {
                        // While Raising or Holding, pressing the ability key again or the right
                        // mouse button cancels the throw with a message.
                        CancelLocalThrow(__instance, false);
                    }
                    else
                    {
                        ThrowAnimationState state;
                        // A HoldDeadline above zero means the hold has begun; once Time.time
                        // passes it, the throw is cancelled.
                        if (_localPhase == LocalThrowPhase.Holding &&
                            ActiveThrowAnimations.TryGetValue(__instance, out state) && state != null &&
                            state.HoldDeadline > 0f && Time.time >= state.HoldDeadline)
                        {
                            __instance.Message(MessageHud.MessageType.Center,
                                IsSpanish() ? "El peñasco pesa demasiado. Cancelas el lanzamiento."
                                            : LNE_Localization.English("The boulder is too heavy. You cancel the throw."));
                            CancelLocalThrow(__instance, false);
                        }
                    }
                    // While a throw is active, the ability key never starts another.
                    return;
                }

                if (!hasJotunRace) return;
                if (GameplayInputBlocked()) return;
                if (!GetAbilityShortcut().IsKeyDown()) return;

                TryBeginThrow(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_JotunBoulderPatch
        {
            /// <summary>
            /// While the local player has an active throw, every attack is swallowed and reported
            /// as not started; a primary attack during Holding triggers BeginRelease instead.
            /// </summary>
            private static bool Prefix(Humanoid __instance, object[] __args, ref bool __result)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                if (_localOwner != player || _localPhase == LocalThrowPhase.None) return true;

                if (_localPhase == LocalThrowPhase.Holding && !IsSecondaryAttack(__args))
                {
                    BeginRelease(player);
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class Humanoid_BlockAttack_JotunBoulderPatch
        {
            /// <summary>
            /// Blocking is refused during an active throw, and during Raising or Holding it also
            /// cancels the throw.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                if (_localOwner != player || _localPhase == LocalThrowPhase.None) return true;

                if (_localPhase == LocalThrowPhase.Raising || _localPhase == LocalThrowPhase.Holding)
                    CancelLocalThrow(player, false);

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "Jump")]
        private static class Character_Jump_JotunBoulderPatch
        {
            /// <summary>
            /// Jumping is refused for the local player during every throw phase, Throwing included.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                return _localOwner != player || _localPhase == LocalThrowPhase.None;
            }
        }

        // Contabiliza el progreso como último Postfix de OnDeath:
        // Venture Vikings elimina el objetivo justo después de registrar la muerte.
        // Si LNE escucha antes, todavía puede leer el objetivo, dañar al jugador lejano
        // y descartar incorrectamente la victoria por distancia.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_JotunProgressPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                // Progress is recorded only for the local player, and only when that player is
                // alive, of the race, within range of the dying boss and not yet credited; the
                // tier message then shows once.
                if (__instance == null) return;

                // Solo el cliente local calcula el progreso.
                // m_customData sigue siendo la persistencia del jugador, como la usa Venture Vikings.
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !HasJotunRace(player)) return;

                BossProgressDef def = FindBossProgress(__instance);
                if (def == null) return;

                // The range comes from config, 100 m by default, and is measured between the two
                // transforms.
                if (Vector3.Distance(player.transform.position, __instance.transform.position) > ConfigValue(LNE_RaceServerConfig.JotunBoulderBossCreditRange, BossCreditRange)) return;
                if (HasLneProgress(player, def.LneKey)) return;

                // The custom data dictionary is created if absent, before the flag is written.
                if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
                player.m_customData[def.LneKey] = "1";
                ShowProgressMessage(player, def.Tier);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_JotunBoulderPatch
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static void Prefix(Player __instance)
            {
                // Runs before OnDestroy with very high priority, so the graph and held rock are
                // gone before the player object is torn down; for the local player the HUD is
                // destroyed too.
                if (__instance == null) return;
                StopThrowAnimation(__instance, true);
                if (__instance == Player.m_localPlayer)
                {
                    ResetLocalThrowState(true);
                    DestroyAbilityHud();
                }
            }
        }

        /// <summary>
        /// Each entry gives the tier, this mod's progress key, the external private key, then one
        /// or more boss prefab names; tier 8's key is routed to LNE_DeepNorthProgress.
        /// </summary>
        private static readonly BossProgressDef[] BossProgress = new BossProgressDef[]
        {
            new BossProgressDef(1, "LNE_Jotun_Eikthyr", "defeated_eikthyr", "Eikthyr"),
            new BossProgressDef(2, "LNE_Jotun_Elder", "defeated_gdking", "gd_king", "TheElder"),
            new BossProgressDef(3, "LNE_Jotun_Bonemass", "defeated_bonemass", "Bonemass"),
            new BossProgressDef(4, "LNE_Jotun_Moder", "defeated_dragon", "Dragon", "Moder"),
            new BossProgressDef(5, "LNE_Jotun_Yagluth", "defeated_goblinking", "GoblinKing", "Yagluth"),
            new BossProgressDef(6, "LNE_Jotun_Queen", "defeated_queen", "SeekerQueen", "Queen"),
            new BossProgressDef(7, "LNE_Jotun_Fader", "defeated_fader", "Fader"),
            new BossProgressDef(8, "LNE_Jotun_DeepNorth", "defeated_frozenking_p3", "FrozenKing_p3")
        };

        /// <summary>
        /// Immutable entry; a null prefab list becomes an empty array, so matching never sees null.
        /// </summary>
        private sealed class BossProgressDef
        {
            internal readonly int Tier;
            internal readonly string LneKey;
            internal readonly string VentureKey;
            internal readonly string[] BossPrefabs;

            internal BossProgressDef(int tier, string lneKey, string ventureKey, params string[] bossPrefabs)
            {
                Tier = tier;
                LneKey = lneKey;
                VentureKey = ventureKey;
                BossPrefabs = bossPrefabs ?? Array.Empty<string>();
            }
        }
    }
}
