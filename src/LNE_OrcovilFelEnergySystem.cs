/*
 * Runs a Fel Energy resource for players whose race resolves to LNE_Orcovil. Energy comes from
 * kills and from heals raised by an existing lifesteal effect, and is spent on a self-heal key
 * and, from boss tier 2, a delayed area eruption. Patches on Player.Awake and OnSpawned attach an
 * OrcovilFelController whose Update drives race checks, overload timers, the HUD, input and
 * particle rigs, while damage, heal and death patches feed energy through a thread-static context
 * stack and a kill-credit table. Energy lives in m_customData and is mirrored into the ZDO, and
 * one-off visuals are announced by bumping ZDO nonces that other clients' controllers replay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Playables;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using HarmonyLib;
using BepInEx.Configuration;
using ObleTo.Systems;

namespace ObleTo
{
    /// <summary>
    /// All fields here are static and shared by every controller instance; only the local player's
    /// controller runs the pool returns, credit sweeps, HUD, overload and input, so these tables in
    /// practice serve the local client.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_OrcovilFelEnergySystem
    {
        internal const string Version = "3.0-ORCOVIL-FEL-ANIMATION-EPIC-CARDS";

        /// <summary>
        /// Snapshot of eruption numbers for one cast, built by GetFlameProfile from tier and
        /// config; it is copied into _pendingFelEruptionProfile when damage is delayed, so the
        /// delayed release uses the values that were paid for.
        /// </summary>
        private struct FlameProfile
        {
            public float Cost;
            public float Cooldown;
            public float Range;
            /// <summary>
            /// FireDamage goes into m_fire; SpiritDamage goes into m_spirit for creatures but is
            /// added to fire for player targets; BurnDamage is the total handed to the burning
            /// status effect.
            /// </summary>
            public float FireDamage;
            public float SpiritDamage;
            public float BurnDamage;
            public float PushForce;
            /// <summary>
            /// Multiplied by the configured visual scale and clamped to 0.35..1.65 in
            /// SpawnFelEruptionVisual before it sizes bursts and flames.
            /// </summary>
            public float VisualScale;
        }

        /// <summary>
        /// The heal is min(missing × MissingHealthFraction, AbsoluteCap), so the fraction governs
        /// light wounds and the cap governs heavy ones; Cooldown is the heal's own lock after use.
        /// </summary>
        private struct HealProfile
        {
            public float MissingHealthFraction;
            public float AbsoluteCap;
            public float Cooldown;
        }


        /// <summary>
        /// One row of the boss table: Tier is the bit passed to LNE_RaceProgression.MaskBit,
        /// PersonalKey is the m_customData flag written on a nearby boss death, VentureKey is
        /// searched in the VV_PrivateKeys list, and Tokens are case-insensitive substrings matched
        /// against a dead creature's prefab name.
        /// </summary>
        private sealed class BossProgressDef
        {
            public readonly int Tier;
            public readonly string PersonalKey;
            public readonly string VentureKey;
            public readonly string[] Tokens;

            public BossProgressDef(int tier, string personalKey, string ventureKey, params string[] tokens)
            {
                Tier = tier;
                PersonalKey = personalKey;
                VentureKey = ventureKey;
                // A null params array becomes empty so FindBossByPrefab can loop over Tokens
                // without a null check.
                Tokens = tokens ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Last time the local Orcovil player hit a given character, stored in RecentAttackCredits
        /// under that character's instance id; a death grants kill energy only if this record is at
        /// most KillCreditSeconds old and names the same player.
        /// </summary>
        private sealed class AttackCredit
        {
            public Player Attacker;
            public float Time;
        }

        /// <summary>
        /// Per-hit record pushed by the Character.Damage prefix and read by the Player.Heal prefix
        /// while that Damage call is still running; LifeStealHandled stops a second matching heal
        /// in the same hit from granting energy twice.
        /// </summary>
        private sealed class DamageContext
        {
            public Player Attacker;
            public Character Target;
            public HitData Hit;
            public bool LifeStealHandled;
        }


        private static Font _felHudFont;
        private static Material _felChargeParticleMaterial;
        private static Texture2D _felChargeParticleTexture;
        /// <summary>
        /// Shared scratch buffer for SampleFelGround's downward raycast; hits beyond 16 are
        /// dropped, and every call reuses it, which relies on all callers running on the main
        /// thread.
        /// </summary>
        private static readonly RaycastHit[] FelGroundHitBuffer = new RaycastHit[16];
        /// <summary>
        /// Materials built from embedded PNGs, keyed by file name plus "|add" or "|alpha" so one
        /// texture can exist in both blend modes without rebuilding.
        /// </summary>
        private static readonly Dictionary<string, Material> FelParticleMaterials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sixteen sprites cut from the 4×4 atlas, built on the first successful atlas load and
        /// reused afterwards.
        /// </summary>
        private static Sprite[] _felRuneEmberSprites;
        /// <summary>
        /// Edited runtime copy of the borrowed eruption clip; the next field holds the earliest
        /// unscaled time a new search may run after a miss.
        /// </summary>
        private static AnimationClip _felEruptionAnimationClip;
        private static float _nextFelEruptionAnimationSearchAt;
        private const string FelPanelFrameFile = "LNE_OrcovilFelPanelFrame.png";
        private const string FelBarFrameFile = "LNE_OrcovilFelBarFrame.png";
        private const string FelBarFillFile = "LNE_OrcovilFelBarFill.png";
        private const string FelFlameParticleFile = "LNE_Fel_FlameParticle.png";
        private const string FelAoeRuneFile = "LNE_Fel_AOE_RuneDecal.png";
        private const string FelImpactBurstFile = "LNE_Fel_ImpactBurst.png";
        private const string FelSmokeParticleFile = "LNE_Fel_SmokeParticle.png";
        private const string FelAbsorbTrailFile = "LNE_Fel_AbsorbTrail.png";
        private const string FelRuneEmberAtlasFile = "LNE_Fel_RuneEmberAtlas_4x4.png";
        private const string FelOverloadAuraFile = "LNE_Fel_OverloadAuraRing.png";
        private const string OrcovilPrefab = "LNE_Orcovil";
        /// <summary>
        /// m_customData key holding energy as an invariant-culture string with up to two decimals;
        /// on the owning client this is the value every read prefers over the ZDO copy.
        /// </summary>
        private const string EnergyKey = "LNE_Orcovil_FelEnergy";
        /// <summary>
        /// Preview override read first by ResolveEvolutionVisualStage, ahead of the ZDO and the
        /// boss tier.
        /// </summary>
        private const string EvolutionPreviewStageKey = "LNE_Orcovil_EvolutionPreviewStage";
        /// <summary>
        /// A child with the base name is always shown; a child named with the level prefix followed
        /// by 1..7 is shown when the current stage is at least that number.
        /// </summary>
        private const string EvolutionBaseObjectName = "Puasbase";
        private const string EvolutionLevelPrefix = "Puaslv";
        private const int MaximumEvolutionVisualStage = 7;

        /// <summary>
        /// Defaults used when the matching LNE_RaceServerConfig entry is null; each config entry,
        /// when present, replaces its default.
        /// </summary>
        private const float BaseMaxEnergy = 100f;
        private const float HealEnergyCost = 50f;
        private const float OverloadThreshold = 100f;
        /// <summary>
        /// 0.05 means every damage type of a hit is multiplied by 1.05 while the attacker is at
        /// maximum energy.
        /// </summary>
        private const float OverloadDamageBonus = 0.05f;
        /// <summary>
        /// Seconds at maximum energy before life drain begins; the longer grace applies from boss
        /// tier 6 upward.
        /// </summary>
        private const float OverloadBaseGraceSeconds = 15f;
        private const float OverloadQueenGraceSeconds = 20f;
        /// <summary>
        /// Health removed per drain tick and seconds between ticks once the grace period has
        /// passed.
        /// </summary>
        private const float OverloadLifeDrain = 1f;
        private const float OverloadLifeDrainInterval = 2f;
        private const float OverloadAuraPulseInterval = 2.1f;
        /// <summary>
        /// Energy ratio at which charge particles appear on eyes and hands; at 0.995 or more they
        /// switch to the stronger level.
        /// </summary>
        private const float FelChargeVisualThresholdRatio = 0.8f;
        /// <summary>
        /// After either ability succeeds, both are blocked for this many seconds through
        /// _sharedReadyAt.
        /// </summary>
        private const float SharedAbilityLock = 2f;
        private const float KillCreditSeconds = 10f;
        private const float KillCreditMinimumMaxHealth = 5f;
        /// <summary>
        /// Largest distance between the player and a dead boss for boss progress to be recorded.
        /// </summary>
        private const float BossCreditRange = 100f;
        /// <summary>
        /// Minimum seconds between two lifesteal energy gains, enforced by CanGainLifeStealEnergy.
        /// </summary>
        private const float LifeStealEnergyThrottle = 0.35f;

        /// <summary>
        /// ZDO keys from GetStableHashCode, so every client derives the same int from the same
        /// string; the Fel visual payload keys are read together whenever the visual nonce changes.
        /// </summary>
        private static readonly int RaceZdoHash = "LNE_CurrentRacePrefab".GetStableHashCode();
        private static readonly int EnergyVisualZdoHash = "LNE_Orcovil_FelEnergyVisual".GetStableHashCode();
        private static readonly int EvolutionVisualStageZdoHash = "LNE_Orcovil_EvolutionVisualStage".GetStableHashCode();
        private static readonly int FelEruptionAnimationNonceZdoHash = "LNE_Orcovil_FelEruptionAnimationNonce".GetStableHashCode();
        private static readonly int FelVisualNonceZdoHash = "LNE_Orcovil_FelVisualNonce".GetStableHashCode();
        private static readonly int FelVisualTypeZdoHash = "LNE_Orcovil_FelVisualType".GetStableHashCode();
        private static readonly int FelVisualXZdoHash = "LNE_Orcovil_FelVisualX".GetStableHashCode();
        private static readonly int FelVisualYZdoHash = "LNE_Orcovil_FelVisualY".GetStableHashCode();
        private static readonly int FelVisualZZdoHash = "LNE_Orcovil_FelVisualZ".GetStableHashCode();
        private static readonly int FelVisualRangeZdoHash = "LNE_Orcovil_FelVisualRange".GetStableHashCode();
        private static readonly int FelVisualScaleZdoHash = "LNE_Orcovil_FelVisualScale".GetStableHashCode();

        /// <summary>
        /// Event types stored under FelVisualTypeZdoHash; UpdateFelVisualSync switches on them and
        /// plays nothing for any other value.
        /// </summary>
        private const int FelVisualEruption = 1;
        private const int FelVisualHealing = 2;
        private const int FelVisualOverload = 3;
        private const int FelVisualOverloadStrong = 4;
        private const int FelVisualAbsorb = 5;

        /// <summary>
        /// Table order matters: FindBossByPrefab returns the first row with a token found in the
        /// prefab name, and each row's Tier is one bit of the mask that GetBossTier turns into a
        /// tier.
        /// </summary>
        private static readonly BossProgressDef[] Bosses =
        {
            new BossProgressDef(1, "LNE_Orcovil_Eikthyr", "defeated_eikthyr", "Eikthyr"),
            new BossProgressDef(2, "LNE_Orcovil_Elder", "defeated_gdking", "gd_king", "Elder"),
            new BossProgressDef(3, "LNE_Orcovil_Bonemass", "defeated_bonemass", "Bonemass"),
            new BossProgressDef(4, "LNE_Orcovil_Moder", "defeated_dragon", "Dragon", "Moder"),
            new BossProgressDef(5, "LNE_Orcovil_Yagluth", "defeated_goblinking", "GoblinKing", "Yagluth"),
            new BossProgressDef(6, "LNE_Orcovil_Queen", "defeated_queen", "SeekerQueen", "Queen"),
            new BossProgressDef(7, "LNE_Orcovil_Fader", "defeated_fader", "Fader"),
            new BossProgressDef(8, "LNE_Orcovil_DeepNorth", "defeated_frozenking_p3", "FrozenKing_p3")
        };

        /// <summary>
        /// Entries are overwritten on each hit, removed when the character dies on this client, and
        /// swept by CleanupOldCredits once older than 30 s.
        /// </summary>
        private static readonly Dictionary<int, AttackCredit> RecentAttackCredits = new Dictionary<int, AttackCredit>();
        /// <summary>
        /// ThreadStatic, so each thread sees its own stack; it is created lazily on the first push,
        /// so every reader null-checks it.
        /// </summary>
        [ThreadStatic] private static Stack<DamageContext> _damageContexts;
        private static float _nextCreditCleanup;

        /// <summary>
        /// Pooled visual-only copies of network prefabs: templates and idle copies sit under an
        /// inactive root, and ActiveVisuals tracks copies out in the world until their ReturnAt
        /// time.
        /// </summary>
        private static GameObject _visualPoolRoot;
        private static readonly Dictionary<string, VisualPool> VisualPools = new Dictionary<string, VisualPool>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<ActiveVisual> ActiveVisuals = new List<ActiveVisual>();
        /// <summary>
        /// Level-zero base values for the three eruption damage types, used as fallbacks in
        /// EruptionDamage when the config entry is null.
        /// </summary>
        private const float EruptionFireLevelZero = 28f;
        private const float EruptionSpiritLevelZero = 5f;
        private const float EruptionBurnLevelZero = 6f;

        /// <summary>
        /// Template is an inactive copy of the source prefab with gameplay components stripped;
        /// Idle holds up to 8 returned instances for reuse.
        /// </summary>
        private sealed class VisualPool
        {
            public GameObject Template;
            public readonly Queue<GameObject> Idle = new Queue<GameObject>();
        }

        /// <summary>
        /// An instance currently shown in the world, which UpdateVisualPool hides and returns to
        /// the pool named by PoolKey once unscaled time reaches ReturnAt.
        /// </summary>
        private sealed class ActiveVisual
        {
            public string PoolKey;
            public GameObject Instance;
            public float ReturnAt;
        }

        /// <summary>
        /// Self-destroying sprite that grows from StartScale to EndScale over Duration, follows a
        /// transform or drifts by Velocity, can face the main camera, spins, and fades in and out.
        /// </summary>
        private sealed class FelTransientSprite : MonoBehaviour
        {
            internal float Duration = 1f;
            internal SpriteRenderer SpriteRenderer;
            internal Vector3 StartScale;
            internal Vector3 EndScale;
            internal Vector3 Velocity;
            internal Color BaseColor;
            internal float SpinDegreesPerSecond;
            internal bool Billboard;
            internal Transform Follow;
            internal Vector3 FollowOffset;
            private float _startedAt;

            /// <summary>
            /// Must be called after the fields are set; without it _startedAt stays 0, the age
            /// equals Time.time, t is 1 on the first LateUpdate and the sprite is destroyed at
            /// once.
            /// </summary>
            internal void Begin() { _startedAt = Time.time; }

            private void LateUpdate()
            {
                // A missing renderer or non-positive duration cannot be animated, so the object
                // removes itself.
                if (SpriteRenderer == null || Duration <= 0f)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                float age = Time.time - _startedAt;
                float t = Mathf.Clamp01(age / Duration);
                // Following a transform overrides Velocity entirely; drift only applies to sprites
                // with no follow target.
                if (Follow != null) transform.position = Follow.position + FollowOffset;
                else transform.position += Velocity * Time.deltaTime;
                if (Billboard && Camera.main != null) transform.rotation = Camera.main.transform.rotation;
                // Spin is applied each frame around the sprite's own forward axis; tiny speeds
                // below 0.01 °/s are skipped.
                if (Mathf.Abs(SpinDegreesPerSecond) > 0.01f) transform.Rotate(Vector3.forward, SpinDegreesPerSecond * Time.deltaTime, Space.Self);
                // SmoothStep eases the growth so the size changes slowly at the start and end of
                // the life.
                transform.localScale = Vector3.Lerp(StartScale, EndScale, Mathf.SmoothStep(0f, 1f, t));
                // Fade-in covers the first 12% of the life and fade-out the last 58%; at t = 0.71,
                // fadeOut = 1 − 0.29/0.58 = 0.5, so alpha is half of BaseColor's and the smaller
                // of the two factors always wins.
                float fadeIn = Mathf.Clamp01(t / 0.12f);
                float fadeOut = 1f - Mathf.Clamp01((t - 0.42f) / 0.58f);
                Color c = BaseColor;
                c.a *= Mathf.Min(fadeIn, fadeOut);
                SpriteRenderer.color = c;
                if (t >= 1f) UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Four-point line from a fixed world Origin toward a moving destination transform, drawn
        /// as an arched streak that extends during the first 72% of Duration and then fades out.
        /// </summary>
        private sealed class FelAbsorbTrail : MonoBehaviour
        {
            internal LineRenderer Line;
            internal Vector3 Origin;
            internal Transform Destination;
            internal Vector3 DestinationOffset;
            internal Color Color;
            internal float Duration = 0.9f;
            private float _startedAt;

            internal void Begin() { _startedAt = Time.time; }

            private void LateUpdate()
            {
                // If the destination player object is gone the trail cannot be drawn, so it
                // removes itself.
                if (Line == null || Destination == null || Duration <= 0f)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                float age = Time.time - _startedAt;
                float t = Mathf.Clamp01(age / Duration);
                // travel reaches 1 at t = 0.72, so the head of the streak arrives at the
                // destination just as the fade-out starts.
                float travel = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.72f));
                Vector3 to = Destination.position + DestinationOffset;
                Vector3 end = Vector3.Lerp(Origin, to, travel);
                float length = Vector3.Distance(Origin, end);
                // The arch height grows with the drawn length as 0.28 + 0.15 × length clamped to
                // 0.28..1.2; a 4 m trail lifts its inner points by 0.88 m, and any trail longer
                // than about 6.13 m uses 1.2 m.
                Vector3 lift = Vector3.up * Mathf.Clamp(0.28f + length * 0.15f, 0.28f, 1.2f);
                Line.positionCount = 4;
                Line.SetPosition(0, Origin);
                // The two inner points sit at 28% and 68% along the line, the second lifted less,
                // giving an arc that droops toward the destination.
                Line.SetPosition(1, Vector3.Lerp(Origin, end, 0.28f) + lift);
                Line.SetPosition(2, Vector3.Lerp(Origin, end, 0.68f) + lift * 0.72f);
                Line.SetPosition(3, end);
                // Alpha rises over t 0..0.12, holds at 1, then falls from t 0.72 to 1; the origin
                // end is drawn at 45% of the head's alpha so the streak tapers.
                float alpha = t < 0.72f ? Mathf.Clamp01(t / 0.12f) : 1f - Mathf.Clamp01((t - 0.72f) / 0.28f);
                Color start = Color;
                start.a *= alpha * 0.45f;
                Color end2 = Color;
                end2.a *= alpha;
                Line.startColor = start;
                Line.endColor = end2;
                if (t >= 1f) UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Adds the controller at most once per player object; both patches below call it, and the
        /// GetComponent check makes repeated calls do nothing.
        /// </summary>
        private static void EnsureController(Player player)
        {
            if (player == null) return;
            if (player.GetComponent<OrcovilFelController>() != null) return;
            player.gameObject.AddComponent<OrcovilFelController>();
        }

        /// <summary>
        /// Postfix on Awake gives every Player instance a controller, remote ones included, which
        /// is how remote players get replayed visuals and charge particles.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        private static class Player_Awake_OrcovilFelPatch
        {
            private static void Postfix(Player __instance)
            {
                EnsureController(__instance);
            }
        }

        /// <summary>
        /// Second attach point after spawning; EnsureController makes it a no-op when Awake already
        /// added the controller.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Player_OnSpawned_OrcovilFelPatch
        {
            private static void Postfix(Player __instance)
            {
                EnsureController(__instance);
            }
        }

        /// <summary>
        /// One per Player. Every instance runs the race check, the delayed eruption release, both
        /// ZDO nonce listeners and the charge particles, so remote players show effects; only the
        /// local player's instance continues to the pool, credit sweep, HUD, overload and key
        /// input.
        /// </summary>
        private sealed class OrcovilFelController : MonoBehaviour
        {
            private Player _player;
            private float _nextRaceCheck;
            private bool _isOrcovil;
            private Transform _evolutionVisualRoot;
            private int _lastEvolutionVisualStage = -1;

            /// <summary>
            /// Time.time deadlines: an ability is usable once Time.time has reached both its own
            /// deadline and _sharedReadyAt.
            /// </summary>
            private float _healReadyAt;
            private float _flameReadyAt;
            private float _sharedReadyAt;
            private float _nextLifeStealEnergyAt;
            /// <summary>
            /// -1 means not currently at maximum energy; otherwise the Time.time at which overload
            /// began.
            /// </summary>
            private float _overloadStartedAt = -1f;
            private float _nextOverloadDrainAt;
            private float _nextOverloadAuraAt;
            /// <summary>
            /// State saved by StartFelEruptionAnimation so StopFelEruptionAnimation can put the
            /// animator and mirror back exactly as they were.
            /// </summary>
            private PlayableGraph _felEruptionAnimationGraph;
            private Animator _felEruptionAnimationAnimator;
            private AnimatorCullingMode _felEruptionOriginalCullingMode;
            private float _felEruptionOriginalAnimatorSpeed = 1f;
            private bool _felEruptionOriginalApplyRootMotion;
            private LNE_PlayerAnimatorMirror _felEruptionAnimatorMirror;
            private bool _felEruptionOriginalMirrorSuspended;
            private float _felEruptionAnimationEndsAt;
            /// <summary>
            /// A delayed cast waiting for its release time; consumed once by
            /// UpdateFelEruptionAnimationAndCast.
            /// </summary>
            private bool _felEruptionCastPending;
            private float _felEruptionReleaseAt;
            private FlameProfile _pendingFelEruptionProfile;
            /// <summary>
            /// Last seen ZDO nonces; the Initialized flags turn the first read into a baseline so
            /// events published before this controller existed are not replayed.
            /// </summary>
            private bool _felEruptionAnimationNonceInitialized;
            private int _lastFelEruptionAnimationNonce;
            private float _nextFelEruptionAnimationSyncAt;
            private bool _felVisualNonceInitialized;
            private int _lastFelVisualNonce;
            private float _nextFelVisualSyncAt;

            /// <summary>
            /// HUD objects owned by this controller, built lazily by EnsureHud and released
            /// together in DestroyHud.
            /// </summary>
            private GameObject _hudRoot;
            private RectTransform _fillRect;
            private Image _fillImage;
            /// <summary>
            /// True when the embedded fill sprite loaded; UpdateHud then tints it white instead of
            /// using the flat green fallback colour.
            /// </summary>
            private bool _usesFelBarFillArt;
            private Text _energyText;
            private Image _healIcon;
            private Text _healCooldownText;
            private Image _flameIcon;
            private Text _flameCooldownText;
            /// <summary>
            /// Unscaled time until which the HUD is drawn at the short pulse scale.
            /// </summary>
            private float _pulseUntil;
            private float _nextHudRefresh;

            /// <summary>
            /// Charge rig state: refresh timer, rebuild retry timer and the level currently applied
            /// (0 off, 1 charged, 2 full).
            /// </summary>
            private float _nextFelChargeVisualRefresh;
            private float _nextFelRigRetry;
            private int _felChargeVisualLevel;
            /// <summary>
            /// Bones are borrowed from the character; anchors and particle objects are created here
            /// and removed by DestroyFelChargeVisualRig.
            /// </summary>
            private Transform _felVisualRoot;
            private Transform _felHeadBone;
            private Transform _felLeftHandBone;
            private Transform _felRightHandBone;
            private Transform _felLeftEyeAnchor;
            private Transform _felRightEyeAnchor;
            private Renderer[] _felEyeRenderers;
            private ParticleSystem _felLeftEyeParticles;
            private ParticleSystem _felRightEyeParticles;
            private ParticleSystem _felLeftHandParticles;
            private ParticleSystem _felRightHandParticles;

            private void Awake()
            {
                // Cached once; every later method null-checks it because the component can outlive
                // a broken player setup.
                _player = GetComponent<Player>();
            }

            private void Update()
            {
                if (_player == null) return;

                // Race can change at runtime, so it is re-evaluated twice a second instead of
                // cached once, and the evolution visual is refreshed on the same beat.
                if (Time.unscaledTime >= _nextRaceCheck)
                {
                    _nextRaceCheck = Time.unscaledTime + 0.5f;
                    _isOrcovil = LNE_OrcovilFelEnergySystem.IsOrcovil(_player);
                    UpdateEvolutionVisualState();
                }

                // These four run for every player, local or remote, before the local-only early
                // return below.
                UpdateFelEruptionAnimationAndCast();
                UpdateFelEruptionAnimationSync();
                UpdateFelVisualSync();
                UpdateFelChargeVisualState();

                if (_player != Player.m_localPlayer) return;
                // The pool and credit table are static, so running their maintenance only from the
                // local controller keeps it to once per frame.
                UpdateVisualPool();
                CleanupOldCredits();

                // When disabled, dead or not Orcovil, the HUD is hidden and neither overload nor
                // input is processed; the stored energy itself is left unchanged.
                if (!_isOrcovil || _player.IsDead() || !CfgBool(LNE_RaceServerConfig.OrcovilFelEnabled, true))
                {
                    HideHud();
                    return;
                }

                // The HUD config switch only hides the panel; overload, abilities and energy keep
                // working without it.
                if (CfgBool(LNE_RaceServerConfig.OrcovilFelHudEnabled, true))
                {
                    EnsureHud();
                }
                else
                {
                    HideHud();
                }

                UpdateOverloadState();

                // Text and fill are refreshed at most every 0.10 s; the pulse scale below still
                // updates every frame.
                if (Time.unscaledTime >= _nextHudRefresh)
                {
                    _nextHudRefresh = Time.unscaledTime + 0.10f;
                    UpdateHud();
                }
                UpdateHudPulse();

                // Keys are ignored while chat, console, menu, inventory or the race selection and
                // detail panels are open.
                if (!GameplayInputAllowed()) return;

                // Both keys are checked in the same frame, but each successful ability sets the
                // shared lock, so the second one returns quietly.
                if (ShortcutDown(LNE_RaceServerConfig.OrcovilFelHealKey, KeyCode.V))
                    TryConsumeFelForHealing();

                if (ShortcutDown(LNE_RaceServerConfig.OrcovilFelEruptionKey, KeyCode.H))
                    TryCastFelFlame();
            }

            /// <summary>
            /// Clears a pending release first so a destroyed controller deals no delayed damage,
            /// then restores the animator and removes the HUD and particle objects.
            /// </summary>
            private void OnDestroy()
            {
                _felEruptionCastPending = false;
                StopFelEruptionAnimation();
                DestroyHud();
                DestroyFelChargeVisualRig();
            }

            private void LateUpdate()
            {
                // Eye anchors are placed after animation has posed the head for this frame;
                // nothing is done while no charge level is shown.
                if (_felChargeVisualLevel <= 0 || _felLeftEyeAnchor == null || _felRightEyeAnchor == null) return;
                UpdateFelEyeAnchors();
            }

            /// <summary>
            /// Called from the Player.OnDeath postfix after energy is set to 0: clears every
            /// cooldown and overload timer so the respawned player starts fresh, cancels a pending
            /// eruption, turns off particles and reapplies the evolution visual.
            /// </summary>
            internal void ResetAfterDeath()
            {
                _healReadyAt = 0f;
                _flameReadyAt = 0f;
                _sharedReadyAt = 0f;
                _nextLifeStealEnergyAt = 0f;
                _overloadStartedAt = -1f;
                _nextOverloadDrainAt = 0f;
                _nextOverloadAuraAt = 0f;
                _pulseUntil = 0f;
                _nextHudRefresh = 0f;
                _felEruptionCastPending = false;
                StopFelEruptionAnimation();
                SetFelChargeVisualLevel(0);
                HideHud();
                RefreshEvolutionVisualNow();
            }

            /// <summary>
            /// Drops the cached root and stage so UpdateEvolutionVisualState(true) reapplies even
            /// if nothing seems changed, as needed after the race visual has been rebuilt.
            /// </summary>
            internal void RefreshEvolutionVisualNow()
            {
                if (_player == null) return;
                _isOrcovil = LNE_OrcovilFelEnergySystem.IsOrcovil(_player);
                _evolutionVisualRoot = null;
                _lastEvolutionVisualStage = -1;
                UpdateEvolutionVisualState(true);
            }

            private void UpdateEvolutionVisualState(bool force = false)
            {
                if (_player == null) return;
                if (!_isOrcovil)
                {
                    _evolutionVisualRoot = null;
                    _lastEvolutionVisualStage = -1;
                    return;
                }

                // Stage comes from the preview override, then a remote owner's ZDO, then this
                // player's boss tier; the owner publishes it on every check so other clients can
                // read it.
                int stage = LNE_OrcovilFelEnergySystem.ResolveEvolutionVisualStage(_player);
                LNE_OrcovilFelEnergySystem.PublishEvolutionVisualStage(_player, stage);

                Transform visualRoot = FindOrcovilVisualRoot();
                // No race visual yet: nothing is cached, so the next 0.5 s check tries again.
                if (visualRoot == null) return;
                if (!force && visualRoot == _evolutionVisualRoot && stage == _lastEvolutionVisualStage)
                {
                    return;
                }

                // Only cached when at least one base or level child was found, so a visual without
                // those children is retried on later checks.
                if (!LNE_OrcovilFelEnergySystem.ApplyEvolutionVisualStage(visualRoot, stage)) return;

                _evolutionVisualRoot = visualRoot;
                _lastEvolutionVisualStage = stage;
                LNE_Logger.Debug("[LNE Orcovil Evolution] " + _player.GetPlayerName() + " | nivel=" + stage);
            }

            /// <summary>
            /// Samples energy five times a second and maps the ratio to a level: 0.85 gives level
            /// 1, 0.995 or more gives level 2, below 0.8 clears the particles. For remote players
            /// the energy comes through GetEnergy's ZDO fallback.
            /// </summary>
            private void UpdateFelChargeVisualState()
            {
                if (Time.unscaledTime < _nextFelChargeVisualRefresh) return;
                _nextFelChargeVisualRefresh = Time.unscaledTime + 0.20f;

                bool eligible = _isOrcovil && !_player.IsDead() && CfgBool(LNE_RaceServerConfig.OrcovilFelEnabled, true);
                if (!eligible)
                {
                    SetFelChargeVisualLevel(0);
                    return;
                }

                float maximum = GetMaxEnergy(GetBossTier(_player));
                // A maximum at or below 0.01 counts as empty, so no division by a near-zero
                // maximum happens.
                float ratio = maximum > 0.01f ? Mathf.Clamp01(GetEnergy(_player) / maximum) : 0f;
                int level = ratio >= 0.995f ? 2 : (ratio >= FelChargeVisualThresholdRatio ? 1 : 0);
                if (level <= 0)
                {
                    SetFelChargeVisualLevel(0);
                    return;
                }

                // If bones cannot be found yet, particles stay off and EnsureFelChargeVisualRig
                // retries at most once a second.
                if (!EnsureFelChargeVisualRig())
                {
                    SetFelChargeVisualLevel(0);
                    return;
                }

                SetFelChargeVisualLevel(level);
            }

            /// <summary>
            /// Returns true at once while every bone and particle reference is alive; Unity's ==
            /// null is also true for destroyed objects, so a destroyed bone or particle triggers a
            /// rebuild.
            /// </summary>
            private bool EnsureFelChargeVisualRig()
            {
                if (_felVisualRoot != null && _felHeadBone != null && _felLeftHandBone != null && _felRightHandBone != null &&
                    _felLeftEyeParticles != null && _felRightEyeParticles != null && _felLeftHandParticles != null && _felRightHandParticles != null)
                {
                    return true;
                }

                // Rebuild attempts are limited to one per second because each one scans the whole
                // hierarchy.
                if (Time.unscaledTime < _nextFelRigRetry) return false;
                _nextFelRigRetry = Time.unscaledTime + 1.0f;

                // Tearing down first prevents duplicate anchors or particle objects when a
                // previous build was only partly destroyed.
                DestroyFelChargeVisualRig();
                Transform visual = FindOrcovilVisualRoot();
                if (visual == null) return false;
                Animator animator = FindPlayerVisualAnimator();
                // Humanoid bone lookup first; when it yields nothing, a case-insensitive name
                // search under the race visual is used instead.
                Transform head = GetAnimatorBone(animator, HumanBodyBones.Head);
                Transform leftHand = GetAnimatorBone(animator, HumanBodyBones.LeftHand);
                Transform rightHand = GetAnimatorBone(animator, HumanBodyBones.RightHand);
                if (head == null) head = FindTransformByName(visual, "Head");
                if (leftHand == null) leftHand = FindTransformByName(visual, "LeftHand");
                if (rightHand == null) rightHand = FindTransformByName(visual, "RightHand");
                // All three bones are required; a rig without any one of them shows no charge
                // particles at all.
                if (head == null || leftHand == null || rightHand == null) return false;

                _felVisualRoot = visual;
                _felHeadBone = head;
                _felLeftHandBone = leftHand;
                _felRightHandBone = rightHand;
                _felEyeRenderers = FindEyeRenderers(visual);
                // Eye anchors hang off the player root rather than the head bone and are placed
                // each LateUpdate by UpdateFelEyeAnchors; hand particles are parented straight to
                // the hand bones.
                _felLeftEyeAnchor = CreateFelAnchor(_player.transform, "LNE_FelLeftEyeAnchor");
                _felRightEyeAnchor = CreateFelAnchor(_player.transform, "LNE_FelRightEyeAnchor");
                _felLeftEyeParticles = CreateFelChargeParticles(_felLeftEyeAnchor, "LNE_FelLeftEye", true);
                _felRightEyeParticles = CreateFelChargeParticles(_felRightEyeAnchor, "LNE_FelRightEye", true);
                _felLeftHandParticles = CreateFelChargeParticles(leftHand, "LNE_FelLeftHand", false);
                _felRightHandParticles = CreateFelChargeParticles(rightHand, "LNE_FelRightHand", false);

                bool complete = _felLeftEyeParticles != null && _felRightEyeParticles != null &&
                                _felLeftHandParticles != null && _felRightHandParticles != null;
                // Any missing particle system, for example when no shader could be found for the
                // material, discards the whole rig so no half rig is shown.
                if (!complete)
                {
                    DestroyFelChargeVisualRig();
                    return false;
                }

                UpdateFelEyeAnchors();
                return true;
            }

            /// <summary>
            /// Searches all descendants, inactive ones included, for the race visual by
            /// case-insensitive exact name; returns null when absent or when the search throws.
            /// </summary>
            private Transform FindOrcovilVisualRoot()
            {
                if (_player == null) return null;
                try
                {
                    Transform[] transforms = _player.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < transforms.Length; i++)
                    {
                        Transform candidate = transforms[i];
                        if (candidate != null && string.Equals(candidate.name, "LNE_RaceVisual_LNE_Orcovil", StringComparison.OrdinalIgnoreCase))
                        {
                            return candidate;
                        }
                    }
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Prefers the direct child named "Visual"; falls back to any descendant Animator on an
            /// object of that name, inactive ones included.
            /// </summary>
            private Animator FindPlayerVisualAnimator()
            {
                if (_player == null) return null;
                try
                {
                    Transform visual = _player.transform.Find("Visual");
                    Animator direct = visual?.GetComponent<Animator>();
                    if (direct != null) return direct;

                    Animator[] animators = _player.GetComponentsInChildren<Animator>(true);
                    for (int i = 0; i < animators.Length; i++)
                    {
                        Animator animator = animators[i];
                        if (animator != null && string.Equals(animator.name, "Visual", StringComparison.OrdinalIgnoreCase))
                        {
                            return animator;
                        }
                    }
                }
                catch { }
                return null;
            }

            /// <summary>
            /// GetBoneTransform can throw for some animator setups, so any failure is turned into
            /// null and the name search takes over.
            /// </summary>
            private static Transform GetAnimatorBone(Animator animator, HumanBodyBones bone)
            {
                if (animator == null) return null;
                try { return animator.GetBoneTransform(bone); }
                catch { return null; }
            }

            /// <summary>
            /// Returns the first descendant, inactive ones included, whose name matches
            /// case-insensitively, or null.
            /// </summary>
            private static Transform FindTransformByName(Transform root, string name)
            {
                if (root == null || string.IsNullOrWhiteSpace(name)) return null;
                try
                {
                    Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < transforms.Length; i++)
                    {
                        Transform transform = transforms[i];
                        if (transform != null && string.Equals(transform.name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return transform;
                        }
                    }
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Collects renderers whose names contain eye, ojo, iris or pupil in any case; an empty
            /// array makes UpdateFelEyeAnchors use the head-bone fallback.
            /// </summary>
            private static Renderer[] FindEyeRenderers(Transform visualRoot)
            {
                if (visualRoot == null) return Array.Empty<Renderer>();
                List<Renderer> result = new List<Renderer>();
                try
                {
                    Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        Renderer renderer = renderers[i];
                        if (renderer == null) continue;
                        string name = renderer.name ?? "";
                        if (name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("ojo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("iris", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("pupil", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result.Add(renderer);
                        }
                    }
                }
                catch { }
                return result.ToArray();
            }

            /// <summary>
            /// DontSave keeps these helper objects out of any saved scene; the local-space parent
            /// call leaves the anchor at the parent's origin until positioned.
            /// </summary>
            private static Transform CreateFelAnchor(Transform parent, string name)
            {
                if (parent == null) return null;
                GameObject go = new GameObject(name);
                go.hideFlags = HideFlags.DontSave;
                go.transform.SetParent(parent, false);
                return go.transform;
            }

            private void UpdateFelEyeAnchors()
            {
                if (_felLeftEyeAnchor == null || _felRightEyeAnchor == null || _felHeadBone == null || _player == null) return;
                Vector3 center;
                float spacing;
                if (TryGetFelEyeBounds(out Bounds eyeBounds))
                {
                    // With eye meshes, their combined bounds centre nudged 1.2 cm forward is the
                    // midpoint, and spacing is 43% of the half-width clamped to 2.8..6 cm;
                    // extents.x of 0.1 gives 0.043.
                    center = eyeBounds.center + _player.transform.forward * 0.012f;
                    spacing = Mathf.Clamp(eyeBounds.extents.x * 0.43f, 0.028f, 0.060f);
                }
                else
                {
                    // Fallback without usable eye bounds: a fixed point in head-bone space 4.5 cm
                    // up and 10.5 cm forward, with 3.5 cm spacing.
                    center = _felHeadBone.TransformPoint(new Vector3(0f, 0.045f, 0.105f));
                    spacing = 0.035f;
                }
                // Offsets use the player root's right axis and rotation, so the eyes stay level
                // with the body even when the head bone tilts.
                Vector3 right = _player.transform.right * spacing;
                _felLeftEyeAnchor.position = center - right;
                _felRightEyeAnchor.position = center + right;
                _felLeftEyeAnchor.rotation = _player.transform.rotation;
                _felRightEyeAnchor.rotation = _player.transform.rotation;
            }

            private bool TryGetFelEyeBounds(out Bounds bounds)
            {
                // Bounds start as default and are replaced by the first usable renderer's bounds,
                // then grown to enclose the rest.
                bounds = default;
                bool found = false;
                if (_felEyeRenderers == null) return false;
                for (int i = 0; i < _felEyeRenderers.Length; i++)
                {
                    Renderer renderer = _felEyeRenderers[i];
                    if (renderer == null || !renderer.enabled) continue;
                    try
                    {
                        if (!found) { bounds = renderer.bounds; found = true; }
                        else bounds.Encapsulate(renderer.bounds);
                    }
                    catch { }
                }
                // Disabled renderers are skipped, and a union with almost no size is rejected so
                // both eye anchors are not pinned to one point.
                return found && bounds.size.sqrMagnitude > 0.000001f;
            }

            /// <summary>
            /// Builds a looping system with emission off and its object inactive;
            /// ApplyFelChargeParticleLevel later turns it on and sets its rates. Returns null when
            /// the parent or shared material is missing, which makes the rig build fail.
            /// </summary>
            private static ParticleSystem CreateFelChargeParticles(Transform parent, string name, bool eye)
            {
                if (parent == null) return null;
                Material material = GetFelChargeParticleMaterial();
                if (material == null) return null;

                GameObject root = new GameObject(name);
                root.hideFlags = HideFlags.DontSave;
                root.transform.SetParent(parent, false);
                root.transform.localPosition = Vector3.zero;
                root.transform.localRotation = Quaternion.identity;

                ParticleSystem particles = root.AddComponent<ParticleSystem>();
                var main = particles.main;
                main.loop = true;
                main.playOnAwake = false;
                // Local simulation keeps the glow attached to the moving bone or anchor; Hierarchy
                // scaling follows the character's scale.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Eye systems are smaller and slower than hand systems throughout; these start
                // values are overwritten per level.
                main.maxParticles = eye ? 28 : 40;
                main.startLifetime = eye ? 0.28f : 0.55f;
                main.startSpeed = eye ? 0.015f : 0.075f;
                main.startSize = eye ? 0.05f : 0.085f;
                main.startColor = new Color(0.42f, 1f, 0.08f, 0.8f);

                var emission = particles.emission;
                emission.enabled = false;
                emission.rateOverTime = 0f;

                var shape = particles.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = eye ? 0.01f : 0.045f;
                shape.radiusThickness = 1f;

                var colorOverLifetime = particles.colorOverLifetime;
                colorOverLifetime.enabled = true;
                Gradient gradient = new Gradient();
                // Alpha rises to 0.92 at 15% of life and falls to 0 at the end, so particles
                // appear and vanish softly.
                gradient.SetKeys(
                    new[]
                    {
                        new GradientColorKey(new Color(0.65f, 1f, 0.10f), 0f),
                        new GradientColorKey(new Color(0.12f, 0.82f, 0.02f), 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(0.92f, 0.15f),
                        new GradientAlphaKey(0f, 1f)
                    });
                colorOverLifetime.color = gradient;

                var sizeOverLifetime = particles.sizeOverLifetime;
                sizeOverLifetime.enabled = true;
                // Size curve peaks at a quarter of the life and shrinks to 15% at the end.
                sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.45f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.15f)));

                var noise = particles.noise;
                noise.enabled = true;
                noise.strength = eye ? 0.008f : 0.025f;
                noise.frequency = eye ? 0.55f : 0.38f;
                noise.scrollSpeed = 0.25f;
                noise.quality = ParticleSystemNoiseQuality.Low;

                ParticleSystemRenderer renderer = root.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.sharedMaterial = material;
                renderer.sortingOrder = 2;
                // Created inactive; a system only shows once a level above 0 is applied.
                root.SetActive(false);
                return particles;
            }

            private void SetFelChargeVisualLevel(int level)
            {
                // Clamped to 0..2; the early return means a repeated level does not reconfigure or
                // restart the systems.
                level = Mathf.Clamp(level, 0, 2);
                if (_felChargeVisualLevel == level) return;
                _felChargeVisualLevel = level;
                ApplyFelChargeParticleLevel(_felLeftEyeParticles, level, true);
                ApplyFelChargeParticleLevel(_felRightEyeParticles, level, true);
                ApplyFelChargeParticleLevel(_felLeftHandParticles, level, false);
                ApplyFelChargeParticleLevel(_felRightHandParticles, level, false);
            }

            private static void ApplyFelChargeParticleLevel(ParticleSystem particles, int level, bool eye)
            {
                if (particles == null) return;
                if (level <= 0)
                {
                    var stopEmission = particles.emission;
                    stopEmission.enabled = false;
                    stopEmission.rateOverTime = 0f;
                    // StopEmittingAndClear removes live particles at once instead of letting them
                    // finish their life.
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    particles.gameObject.SetActive(false);
                    return;
                }

                particles.gameObject.SetActive(true);
                var main = particles.main;
                var emission = particles.emission;
                // Level 2 uses longer-lived, larger, faster and brighter particles; eye emission
                // doubles from 14 to 28 per second and hand emission goes from 10 to 24.
                bool full = level >= 2;
                main.startLifetime = eye ? (full ? 0.55f : 0.36f) : (full ? 0.90f : 0.68f);
                main.startSpeed = eye ? (full ? 0.055f : 0.025f) : (full ? 0.19f : 0.10f);
                main.startSize = eye ? (full ? 0.11f : 0.065f) : (full ? 0.18f : 0.115f);
                main.startColor = full ? new Color(0.60f, 1f, 0.06f, 0.96f) : new Color(0.34f, 0.92f, 0.05f, 0.68f);
                emission.enabled = true;
                emission.rateOverTime = eye
                    ? (full ? 28f : 14f)
                    : (full ? 24f : 10f);
                // Play only when not already playing, so a level change adjusts the running system
                // without resetting it.
                if (!particles.isPlaying) particles.Play(true);
            }

            /// <summary>
            /// Eye particles are children of the eye anchors and go with them; hand particles sit
            /// under the character's own bones, so they are destroyed on their own. Destroy is
            /// deferred, so references are cleared here to stop reuse in the meantime.
            /// </summary>
            private void DestroyFelChargeVisualRig()
            {
                if (_felLeftHandParticles != null) UnityEngine.Object.Destroy(_felLeftHandParticles.gameObject);
                if (_felRightHandParticles != null) UnityEngine.Object.Destroy(_felRightHandParticles.gameObject);
                if (_felLeftEyeAnchor != null) UnityEngine.Object.Destroy(_felLeftEyeAnchor.gameObject);
                if (_felRightEyeAnchor != null) UnityEngine.Object.Destroy(_felRightEyeAnchor.gameObject);
                _felChargeVisualLevel = 0;
                _felVisualRoot = null;
                _felHeadBone = null;
                _felLeftHandBone = null;
                _felRightHandBone = null;
                _felLeftEyeAnchor = null;
                _felRightEyeAnchor = null;
                _felEyeRenderers = null;
                _felLeftEyeParticles = null;
                _felRightEyeParticles = null;
                _felLeftHandParticles = null;
                _felRightHandParticles = null;
            }

            /// <summary>
            /// Returns true at most once per throttle window, 0.35 s by default, and starts the
            /// next window when it does; a negative config value is treated as 0.
            /// </summary>
            internal bool CanGainLifeStealEnergy()
            {
                if (!_isOrcovil || Time.time < _nextLifeStealEnergyAt)
                {
                    return false;
                }
                _nextLifeStealEnergyAt = Time.time + Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelLifeStealThrottle, LifeStealEnergyThrottle));
                return true;
            }

            internal void PulseHud()
            {
                // Unscaled time, so the pulse keeps its length when the game's time scale changes.
                _pulseUntil = Time.unscaledTime + 0.22f;
            }

            /// <summary>
            /// Local-only overload cycle: reaching maximum energy starts a timer, shows a message
            /// and a strong pulse; a weak aura pulse follows every 2.1 s; from boss tier 2, once
            /// the grace period ends, health is drained on each interval.
            /// </summary>
            private void UpdateOverloadState()
            {
                if (_player == null) return;
                float energy = GetEnergy(_player);
                int tier = GetBossTier(_player);
                // The 0.001 tolerance lets a value stored with two decimals still count as full.
                bool atMaximum = energy + 0.001f >= GetMaxEnergy(tier);
                if (!atMaximum)
                {
                    _overloadStartedAt = -1f;
                    _nextOverloadDrainAt = 0f;
                    _nextOverloadAuraAt = 0f;
                    return;
                }

                // First frame at maximum: the first drain is scheduled for the end of the grace
                // period and the aura fires immediately.
                if (_overloadStartedAt < 0f)
                {
                    _overloadStartedAt = Time.time;
                    float grace = GetOverloadGraceSeconds(tier);
                    _nextOverloadDrainAt = Time.time + grace;
                    _nextOverloadAuraAt = Time.time;
                    PulseHud();
                    CenterMessage(_player, IsSpanish()
                        ? "☣ SOBRECARGA VIL ☣  +" + Mathf.RoundToInt(GetOverloadDamageBonus() * 100f).ToString() + "% daño"
                        : LNE_Localization.English("☣ FEL OVERLOAD ☣  +") + Mathf.RoundToInt(GetOverloadDamageBonus() * 100f).ToString() + LNE_Localization.English("% damage"));
                    SpawnFelOverloadPulse(_player, true);
                    // The strong pulse is spawned locally and published for other clients, which
                    // replay it through UpdateFelVisualSync.
                    PublishFelVisualEvent(_player, FelVisualOverloadStrong, _player.transform.position, 0f, 1f);
                }

                if (Time.time >= _nextOverloadAuraAt)
                {
                    _nextOverloadAuraAt = Time.time + OverloadAuraPulseInterval;
                    SpawnFelOverloadPulse(_player, false);
                    PublishFelVisualEvent(_player, FelVisualOverload, _player.transform.position, 0f, 1f);
                }
                // Below tier 2 overload only grants the damage bonus and the visuals, never the
                // drain.
                if (tier < 2) return;

                float graceSeconds = GetOverloadGraceSeconds(tier);
                if (Time.time < _overloadStartedAt + graceSeconds) return;

                float drainInterval = Mathf.Max(0.1f, CfgFloat(LNE_RaceServerConfig.OrcovilFelOverloadLifeDrainInterval, OverloadLifeDrainInterval));
                // With defaults (15 s grace, 2 s interval, 1 HP per tick) and tiers 2..5, overload
                // reached at time 0 drains at 15 s, 17 s, 19 s and onward until energy drops below
                // maximum.
                if (Time.time < _nextOverloadDrainAt) return;
                _nextOverloadDrainAt = Time.time + drainInterval;
                float drain = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelOverloadLifeDrain, OverloadLifeDrain));
                ApplyOverloadLifeDrain(_player, drain);
            }

            private void TryConsumeFelForHealing()
            {
                int tier = GetBossTier(_player);
                // The shared lock blocks silently; only the heal's own cooldown shows a countdown
                // message.
                if (Time.time < _sharedReadyAt) return;
                if (Time.time < _healReadyAt)
                {
                    float remaining = Mathf.Max(0f, _healReadyAt - Time.time);
                    CenterMessage(_player, IsSpanish()
                        ? "Absorber Corrupción: " + Mathf.CeilToInt(remaining).ToString() + " s"
                        : LNE_Localization.English("Consume Corruption: ") + Mathf.CeilToInt(remaining).ToString() + " s");
                    return;
                }

                float energy = GetEnergy(_player);
                float cost = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelHealCost, HealEnergyCost));
                // Energy must reach the cost without any tolerance; a negative configured cost is
                // raised to 0.
                if (energy < cost)
                {
                    CenterMessage(_player, IsSpanish() ? "Necesitas " + Mathf.CeilToInt(cost).ToString() + " de Energía Vil." : LNE_Localization.English("You need ") + Mathf.CeilToInt(cost).ToString() + LNE_Localization.English(" Fel Energy."));
                    return;
                }

                // Max health is floored at 1 and current health clamped into range; anything under
                // 1 HP missing counts as full, so no energy is spent on a negligible heal.
                float maxHealth = Mathf.Max(1f, _player.GetMaxHealth());
                float currentHealth = Mathf.Clamp(_player.GetHealth(), 0f, maxHealth);
                float missing = Mathf.Max(0f, maxHealth - currentHealth);
                if (missing < 1f)
                {
                    CenterMessage(_player, IsSpanish() ? "Tu vitalidad ya está completa." : LNE_Localization.English("Your vitality is already full."));
                    return;
                }

                HealProfile profile = GetHealProfile(tier);
                // Example: max 200, current 80, missing 120; with a 0.20 fraction and a 50 cap the
                // heal is min(24, 50) = 24. At current 10, missing 190 gives 38; the cap only
                // binds once missing × fraction exceeds it.
                float heal = Mathf.Min(missing, Mathf.Min(missing * profile.MissingHealthFraction, profile.AbsoluteCap));
                if (heal <= 0.01f) return;

                // Energy is spent only after every check has passed; Heal(…, true) also shows the
                // heal amount as floating text.
                SpendEnergy(_player, cost);
                _player.Heal(heal, true);
                // The heal cooldown comes from the tier-based profile; the shared lock uses the
                // fixed 2 s.
                _healReadyAt = Time.time + profile.Cooldown;
                _sharedReadyAt = Time.time + SharedAbilityLock;
                PulseHud();
                // Published to the ZDO for other clients and spawned locally, since
                // UpdateFelVisualSync ignores the local player.
                PublishFelVisualEvent(_player, FelVisualHealing, _player.transform.position, 0f, 1f);
                SpawnFelHealingVisual(_player);
                CenterMessage(_player, IsSpanish() ? "Absorbes " + Mathf.RoundToInt(heal).ToString() + " de vida." : LNE_Localization.English("You absorb ") + Mathf.RoundToInt(heal).ToString() + LNE_Localization.English(" health."));
            }

            private void TryCastFelFlame()
            {
                int tier = GetBossTier(_player);
                // Tier here is the boss-progress tier; below 2 the ability is locked and only a
                // message is shown.
                if (tier < 2)
                {
                    CenterMessage(_player, IsSpanish()
                        ? "Erupción Vil se desbloquea tras derrotar a El Anciano."
                        : LNE_Localization.English("Fel Eruption unlocks after defeating The Elder."));
                    return;
                }
                if (Time.time < _sharedReadyAt) return;
                if (Time.time < _flameReadyAt)
                {
                    float remaining = Mathf.Max(0f, _flameReadyAt - Time.time);
                    CenterMessage(_player, IsSpanish()
                        ? "Erupción Vil: " + Mathf.CeilToInt(remaining).ToString() + " s"
                        : LNE_Localization.English("Fel Eruption: ") + Mathf.CeilToInt(remaining).ToString() + " s");
                    return;
                }

                FlameProfile profile = GetFlameProfile(tier, _player);
                float energy = GetEnergy(_player);
                // The 0.001 tolerance lets energy stored with two decimals still pay a cost equal
                // to the maximum.
                if (energy + 0.001f < profile.Cost)
                {
                    CenterMessage(_player, IsSpanish() ? "Necesitas " + Mathf.CeilToInt(profile.Cost).ToString() + " de Corrupción para liberar la Erupción Vil." : LNE_Localization.English("You need ") + Mathf.CeilToInt(profile.Cost).ToString() + LNE_Localization.English(" Corruption to unleash Fel Eruption."));
                    return;
                }

                // Energy, cooldown and shared lock are all committed before damage, including when
                // damage is delayed by the animation.
                SpendEnergy(_player, profile.Cost);
                // Spending drops energy below maximum, so the overload timers are cleared now
                // instead of on the next UpdateOverloadState.
                _overloadStartedAt = -1f;
                _nextOverloadDrainAt = 0f;
                _nextOverloadAuraAt = 0f;
                _flameReadyAt = Time.time + profile.Cooldown;
                _sharedReadyAt = Time.time + SharedAbilityLock;
                PulseHud();
                CenterMessage(_player, IsSpanish() ? "☣ ¡ERUPCIÓN VIL! ☣" : LNE_Localization.English("☣ FEL ERUPTION! ☣"));
                // The nonce is bumped before the local start so remote controllers begin the same
                // animation within their 0.1 s poll.
                PublishFelEruptionAnimation();
                // A positive delay means the clip is playing and damage is released later by
                // UpdateFelEruptionAnimationAndCast; with no clip or animator the cast happens
                // this frame.
                float damageDelay = StartFelEruptionAnimation();
                if (damageDelay > 0.01f)
                {
                    _pendingFelEruptionProfile = profile;
                    _felEruptionReleaseAt = Time.time + damageDelay;
                    _felEruptionCastPending = true;
                }
                else
                {
                    CastFelFlame(_player, profile);
                }
            }

            /// <summary>
            /// Plays the borrowed clip through a temporary PlayableGraph that drives the player's
            /// Animator directly, and returns the delay before damage, or 0 when it cannot play.
            /// </summary>
            private float StartFelEruptionAnimation()
            {
                AnimationClip clip = GetFelEruptionAnimationClip();
                Animator animator = FindPlayerVisualAnimator();
                if (clip == null || animator == null || animator.runtimeAnimatorController == null)
                {
                    return 0f;
                }

                // Clears any previous graph and restores the animator before recording its state,
                // so the saved values are the normal ones rather than values set by an earlier
                // run.
                StopFelEruptionAnimation();
                try
                {
                    LNE_PlayerAnimatorMirror mirror = animator.GetComponentInParent<LNE_PlayerAnimatorMirror>();
                    _felEruptionAnimationAnimator = animator;
                    _felEruptionOriginalCullingMode = animator.cullingMode;
                    _felEruptionOriginalAnimatorSpeed = animator.speed;
                    _felEruptionOriginalApplyRootMotion = animator.applyRootMotion;
                    _felEruptionAnimatorMirror = mirror;
                    _felEruptionOriginalMirrorSuspended = mirror != null && mirror.SuspendMirroring;
                    // The mirror component's copying is suspended while the graph drives the
                    // animator; the previous suspend flag is saved so it can be restored.
                    if (mirror != null) mirror.SuspendMirroring = true;

                    animator.enabled = true;
                    animator.speed = 1f;
                    animator.applyRootMotion = false;
                    // AlwaysAnimate keeps the pose running even when the character is off screen,
                    // and root motion is off so the clip cannot move the player.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                    _felEruptionAnimationGraph = PlayableGraph.Create("LNE_OrcovilAttackNovaGraph_" + _player.GetInstanceID());
                    // GameTime update mode means the clip follows the game's scaled time, in step
                    // with the Time.time release deadline.
                    _felEruptionAnimationGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
                    AnimationClipPlayable playable = AnimationClipPlayable.Create(_felEruptionAnimationGraph, clip);
                    playable.SetApplyFootIK(false);
                    playable.SetTime(0.0);
                    playable.SetSpeed(1.0);
                    AnimationPlayableOutput output = AnimationPlayableOutput.Create(_felEruptionAnimationGraph, "LNE_OrcovilAttackNovaOutput", animator);
                    output.SetSourcePlayable(playable);
                    _felEruptionAnimationGraph.Play();

                    // Clip length is clamped to 0.55..3.5 s and damage lands at 46% of it, clamped
                    // to 0.34..0.95 s: a 2.0 s clip ends after 2.04 s and releases at 0.92 s; a
                    // 3.0 s clip gives 1.38, capped to 0.95.
                    float duration = Mathf.Clamp(clip.length, 0.55f, 3.5f);
                    _felEruptionAnimationEndsAt = Time.time + duration + 0.04f;
                    return Mathf.Clamp(duration * 0.46f, 0.34f, 0.95f);
                }
                catch (Exception ex)
                {
                    // The mirror is restored here as well because the failure may come after
                    // suspension; StopFelEruptionAnimation then restores the rest.
                    if (_felEruptionAnimatorMirror != null)
                    {
                        _felEruptionAnimatorMirror.SuspendMirroring = _felEruptionOriginalMirrorSuspended;
                    }
                    LNE_Logger.Debug("[LNE Orcovil] No se pudo reproducir attack_nova: " + ex.Message);
                    StopFelEruptionAnimation();
                    return 0f;
                }
            }

            private void UpdateFelEruptionAnimationAndCast()
            {
                if (_felEruptionCastPending)
                {
                    // The pending cast is dropped if the player died, stopped being Orcovil or the
                    // feature was turned off during the wind-up.
                    bool invalidCharacter = _player == null || _player.IsDead() || !_isOrcovil;
                    bool disabled = invalidCharacter || !CfgBool(LNE_RaceServerConfig.OrcovilFelEnabled, true);
                    if (disabled)
                    {
                        _felEruptionCastPending = false;
                        StopFelEruptionAnimation();
                    }
                    else if (Time.time >= _felEruptionReleaseAt)
                    {
                        // The profile captured at cast time is used, and the flag is cleared
                        // before casting so the release happens only once.
                        FlameProfile profile = _pendingFelEruptionProfile;
                        _felEruptionCastPending = false;
                        CastFelFlame(_player, profile);
                    }
                }

                // The graph outlives the damage release and is torn down once the clamped clip
                // duration has elapsed.
                if (_felEruptionAnimationGraph.IsValid() && Time.time >= _felEruptionAnimationEndsAt)
                {
                    StopFelEruptionAnimation();
                }
            }

            /// <summary>
            /// Can be called when nothing is playing: destroys the graph if valid, restores saved
            /// animator and mirror settings, and clears the saved references so a second call
            /// restores nothing.
            /// </summary>
            private void StopFelEruptionAnimation()
            {
                try
                {
                    if (_felEruptionAnimationGraph.IsValid()) _felEruptionAnimationGraph.Destroy();
                }
                catch { }
                try
                {
                    if (_felEruptionAnimationAnimator != null)
                    {
                        _felEruptionAnimationAnimator.cullingMode = _felEruptionOriginalCullingMode;
                        _felEruptionAnimationAnimator.speed = _felEruptionOriginalAnimatorSpeed;
                        _felEruptionAnimationAnimator.applyRootMotion = _felEruptionOriginalApplyRootMotion;
                    }
                    if (_felEruptionAnimatorMirror != null)
                    {
                        _felEruptionAnimatorMirror.SuspendMirroring = _felEruptionOriginalMirrorSuspended;
                    }
                }
                catch { }
                _felEruptionAnimationAnimator = null;
                _felEruptionAnimatorMirror = null;
                _felEruptionOriginalApplyRootMotion = false;
                _felEruptionOriginalMirrorSuspended = false;
                _felEruptionAnimationEndsAt = 0f;
            }

            /// <summary>
            /// Increments the ZDO animation nonce, going back to 1 if it reaches zero or below, and
            /// records it as seen so this controller's own sync does not replay it.
            /// </summary>
            private void PublishFelEruptionAnimation()
            {
                try
                {
                    ZDO zdo = _player?.m_nview?.GetZDO();
                    if (zdo == null) return;
                    int nonce = zdo.GetInt(FelEruptionAnimationNonceZdoHash, 0) + 1;
                    if (nonce <= 0) nonce = 1;
                    zdo.Set(FelEruptionAnimationNonceZdoHash, nonce);
                    _lastFelEruptionAnimationNonce = nonce;
                    _felEruptionAnimationNonceInitialized = true;
                }
                catch { }
            }

            private void UpdateFelVisualSync()
            {
                if (Time.unscaledTime < _nextFelVisualSyncAt) return;
                _nextFelVisualSyncAt = Time.unscaledTime + 0.10f;
                // The local player spawns its effects directly, so only remote players'
                // controllers listen here.
                if (_player == null || _player == Player.m_localPlayer) return;

                try
                {
                    ZDO zdo = _player?.m_nview?.GetZDO();
                    if (zdo == null) return;
                    // Uses the cached race flag first and only falls back to the full IsOrcovil
                    // check when the cache says no.
                    if (!_isOrcovil && !IsOrcovil(_player)) return;
                    int nonce = zdo.GetInt(FelVisualNonceZdoHash, 0);
                    if (nonce <= 0) return;
                    // The first observation only records the baseline, so events published before
                    // joining are not replayed.
                    if (!_felVisualNonceInitialized)
                    {
                        _lastFelVisualNonce = nonce;
                        _felVisualNonceInitialized = true;
                        return;
                    }
                    // Polling every 0.1 s means only the latest payload is seen when several
                    // events are published between two polls.
                    if (nonce == _lastFelVisualNonce) return;
                    _lastFelVisualNonce = nonce;
                    // The nonce is consumed even when the player is not eligible, so the event is
                    // not played later.
                    if (!_isOrcovil || _player.IsDead()) return;

                    int type = zdo.GetInt(FelVisualTypeZdoHash, 0);
                    Vector3 point = new Vector3(
                        zdo.GetFloat(FelVisualXZdoHash, _player.transform.position.x),
                        zdo.GetFloat(FelVisualYZdoHash, _player.transform.position.y),
                        zdo.GetFloat(FelVisualZZdoHash, _player.transform.position.z));
                    // Range and scale are floored at 0.1 for drawing; the writer stores them at 0
                    // or more.
                    float range = Mathf.Max(0.1f, zdo.GetFloat(FelVisualRangeZdoHash, 1f));
                    float scale = Mathf.Max(0.1f, zdo.GetFloat(FelVisualScaleZdoHash, 1f));

                    switch (type)
                    {
                        case FelVisualEruption:
                            SpawnFelEruptionVisual(point, range, scale);
                            break;
                        case FelVisualHealing:
                            SpawnFelHealingVisual(_player);
                            break;
                        case FelVisualOverload:
                            SpawnFelOverloadPulse(_player, false);
                            break;
                        case FelVisualOverloadStrong:
                            SpawnFelOverloadPulse(_player, true);
                            break;
                        case FelVisualAbsorb:
                            SpawnFelAbsorptionVisual(point, _player);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE Orcovil] VFX remoto omitido: " + ex.Message);
                }
            }

            private void PublishFelVisual(int type, Vector3 point, float range, float scale)
            {
                PublishFelVisualEvent(_player, type, point, range, scale);
            }

            private void UpdateFelEruptionAnimationSync()
            {
                if (Time.unscaledTime < _nextFelEruptionAnimationSyncAt) return;
                _nextFelEruptionAnimationSyncAt = Time.unscaledTime + 0.10f;
                try
                {
                    ZDO zdo = _player?.m_nview?.GetZDO();
                    if (zdo == null) return;
                    int nonce = zdo.GetInt(FelEruptionAnimationNonceZdoHash, 0);
                    if (!_felEruptionAnimationNonceInitialized)
                    {
                        _lastFelEruptionAnimationNonce = nonce;
                        _felEruptionAnimationNonceInitialized = true;
                        return;
                    }
                    // 0 means no eruption has ever been published on this ZDO.
                    if (nonce == 0 || nonce == _lastFelEruptionAnimationNonce)
                    {
                        return;
                    }
                    _lastFelEruptionAnimationNonce = nonce;
                    // For the local player the nonce was already recorded by
                    // PublishFelEruptionAnimation, and this check also excludes it, so the
                    // animation starts locally only once.
                    if (_player != Player.m_localPlayer && _isOrcovil && !_player.IsDead())
                    {
                        StartFelEruptionAnimation();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Builds the HUD once under Hud.instance and keeps it; later calls return at once.
            /// Layout: a 430×78 panel anchored bottom-centre 150 px up, a 222×28 bar with an 8 px
            /// track inset, and two ability slots to the right.
            /// </summary>
            private void EnsureHud()
            {
                if (_hudRoot != null || Hud.instance == null) return;

                _hudRoot = new GameObject("LNE_OrcovilFelEnergyHUD");
                _hudRoot.transform.SetParent(Hud.instance.transform, false);
                RectTransform root = _hudRoot.AddComponent<RectTransform>();
                root.anchorMin = new Vector2(0.5f, 0f);
                root.anchorMax = new Vector2(0.5f, 0f);
                root.pivot = new Vector2(0.5f, 0f);
                root.sizeDelta = new Vector2(430f, 78f);
                root.anchoredPosition = new Vector2(0f, 150f);

                GameObject panel = CreateRectObject(_hudRoot.transform, "FelPanel", Vector2.zero, new Vector2(430f, 78f));
                Image panelImage = panel.AddComponent<Image>();
                Sprite felPanelFrame = LNE_EmbeddedIconLoader.LoadSprite(FelPanelFrameFile);
                panelImage.raycastTarget = false;
                // Embedded frame art when present; otherwise a drawn two-layer panel with
                // outlines.
                if (felPanelFrame != null) { panelImage.sprite = felPanelFrame; panelImage.type = Image.Type.Simple; panelImage.color = Color.white; }
                else
                {
                    panelImage.color = new Color(0.035f, 0.020f, 0.012f, 0.96f);
                    Outline panelBorder = panel.AddComponent<Outline>(); panelBorder.effectColor = new Color(0.76f, 0.50f, 0.15f, 0.96f); panelBorder.effectDistance = new Vector2(2f, -2f);
                    GameObject panelInset = CreateRectObject(panel.transform, "FelPanelInset", new Vector2(0f, 5f), new Vector2(418f, 66f));
                    Image insetImage = panelInset.AddComponent<Image>(); insetImage.color = new Color(0.075f, 0.045f, 0.022f, 0.94f);
                    Outline insetBorder = panelInset.AddComponent<Outline>(); insetBorder.effectColor = new Color(0.27f, 0.17f, 0.065f, 0.95f); insetBorder.effectDistance = new Vector2(1f, -1f);
                }

                GameObject bar = CreateRectObject(panel.transform, "EnergyBar", new Vector2(-52f, 16f), new Vector2(222f, 28f));
                Image barImage = bar.AddComponent<Image>();
                Sprite felBarFrame = LNE_EmbeddedIconLoader.LoadSprite(FelBarFrameFile);
                if (felBarFrame != null) { barImage.sprite = felBarFrame; barImage.type = Image.Type.Simple; barImage.color = Color.white; }
                else barImage.color = new Color(0.48f, 0.30f, 0.085f, 0.98f);
                barImage.raycastTarget = false;
                // The track is inset 8 px horizontally and 6 px vertically inside the bar frame.
                GameObject track = CreateStretchedObject(bar.transform, "EnergyTrack", new Vector2(8f, 6f), new Vector2(-8f, -6f));
                Image trackImage = track.AddComponent<Image>();
                trackImage.color = new Color(0.008f, 0.017f, 0.007f, 0.74f);
                trackImage.raycastTarget = false;

                // RectMask2D provides a hard, square progress boundary.
                GameObject fillClip = CreateStretchedObject(track.transform, "FillClip");
                // _fillRect is the clipping rectangle, not the fill image; UpdateHud shrinks its
                // anchorMax.x to the energy ratio.
                _fillRect = fillClip.GetComponent<RectTransform>();
                fillClip.AddComponent<RectMask2D>();
                GameObject fill = new GameObject("Fill");
                fill.transform.SetParent(fillClip.transform, false);
                RectTransform fillRect = fill.AddComponent<RectTransform>();
                fillRect.anchorMin = new Vector2(0f, 0f);
                fillRect.anchorMax = new Vector2(0f, 1f);
                fillRect.pivot = new Vector2(0f, 0.5f);
                fillRect.anchoredPosition = Vector2.zero;
                // 206 px equals the 222 px bar minus the two 8 px track insets, so at full energy
                // the clip reveals the whole image.
                fillRect.sizeDelta = new Vector2(206f, 0f);
                _fillImage = fill.AddComponent<Image>();
                // One uncropped fill image with one fixed width; the clip above
                // reveals it within the rectangular track.
                Sprite felBarFill = LNE_EmbeddedIconLoader.LoadSprite(FelBarFillFile);
                _usesFelBarFillArt = felBarFill != null;
                if (_usesFelBarFillArt) { _fillImage.sprite = felBarFill; _fillImage.type = Image.Type.Simple; _fillImage.color = Color.white; }
                else _fillImage.color = new Color(0.34f, 0.73f, 0.09f, 0.93f);
                _fillImage.raycastTarget = false;

                GameObject energyText = CreateStretchedObject(bar.transform, "EnergyText");
                _energyText = energyText.AddComponent<Text>();
                ConfigureHudText(_energyText, 13, TextAnchor.MiddleCenter, Color.white);

                // Slots sit 92 and 157 px right of the panel centre, each with an icon and a key
                // or cooldown label.
                CreateAbilitySlot(panel.transform, "AbsorbSlot", new Vector2(92f, 13f), "LNE_OrcovilAbsorbIcon.png", out _healIcon, out _healCooldownText);
                CreateAbilitySlot(panel.transform, "EruptionSlot", new Vector2(157f, 13f), "LNE_OrcovilEruptionIcon.png", out _flameIcon, out _flameCooldownText);
                LNE_CompactRaceHud.Configure(_hudRoot, "Fel");
                _hudRoot.SetActive(true);
            }

            private void CreateAbilitySlot(Transform parent, string name, Vector2 position, string iconFile, out Image icon, out Text cooldownText)
            {
                GameObject slot = CreateRectObject(parent, name, position, new Vector2(56f, 52f));
                Image slotImage = slot.AddComponent<Image>();
                slotImage.color = new Color(0.006f, 0.014f, 0.004f, 0.24f);
                slotImage.raycastTarget = false;

                GameObject iconObject = CreateStretchedObject(slot.transform, "Icon");
                RectTransform iconRect = iconObject.GetComponent<RectTransform>();
                iconRect.offsetMin = new Vector2(4f, 4f);
                iconRect.offsetMax = new Vector2(-4f, -4f);
                icon = iconObject.AddComponent<Image>();
                icon.sprite = LNE_EmbeddedIconLoader.LoadSprite(iconFile);
                icon.preserveAspect = true;
                icon.raycastTarget = false;

                GameObject cooldown = CreateStretchedObject(slot.transform, "State");
                cooldownText = cooldown.AddComponent<Text>();
                ConfigureHudText(cooldownText, 11, TextAnchor.MiddleCenter, Color.white);
                Outline outline = cooldown.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
                outline.effectDistance = new Vector2(1f, -1f);
            }

            private void UpdateHud()
            {
                if (_hudRoot == null) return;
                // Reactivates a HUD hidden earlier, for example after respawn or re-enabling the
                // HUD option.
                if (!_hudRoot.activeSelf) _hudRoot.SetActive(true);

                int tier = GetBossTier(_player);
                float maxEnergy = GetMaxEnergy(tier);
                float energy = Mathf.Clamp(GetEnergy(_player), 0f, maxEnergy);
                float ratio = maxEnergy > 0f ? Mathf.Clamp01(energy / maxEnergy) : 0f;

                if (_fillRect != null)
                {
                    // The ratio is floored at 0.001 so the clip keeps a non-zero width; 37 of 100
                    // energy sets anchorMax.x to 0.37.
                    _fillRect.anchorMax = new Vector2(Mathf.Max(0.001f, ratio), 1f);
                }

                bool overloaded = energy + 0.001f >= maxEnergy;
                if (_energyText != null)
                {
                    _energyText.text = Mathf.RoundToInt(energy).ToString() + " / " + Mathf.RoundToInt(maxEnergy).ToString();
                }
                if (_fillImage != null)
                {
                    // At maximum energy the fill is tinted orange; otherwise white over the art or
                    // the flat green.
                    _fillImage.color = overloaded
                        ? new Color(1f, 0.43f, 0.18f, 1f)
                        : (_usesFelBarFillArt ? Color.white : new Color(0.34f, 0.73f, 0.09f, 0.93f));
                }

                // The heal slot shows ready when energy reaches the heal cost and its cooldown is
                // over.
                UpdateAbilitySlot(_healIcon, _healCooldownText, GetShortcutLabel(LNE_RaceServerConfig.OrcovilFelHealKey, "V"), _healReadyAt,
                    false, energy + 0.001f >= CfgFloat(LNE_RaceServerConfig.OrcovilFelHealCost, HealEnergyCost));
                // The eruption slot shows "--" below tier 2 and is dimmed unless energy is at its
                // maximum.
                UpdateAbilitySlot(_flameIcon, _flameCooldownText, GetShortcutLabel(LNE_RaceServerConfig.OrcovilFelEruptionKey, "H"), _flameReadyAt,
                    tier < 2, overloaded);
            }

            private void UpdateAbilitySlot(Image icon, Text label, string key, float readyAt, bool locked, bool hasEnergy)
            {
                float remaining = Mathf.Max(0f, readyAt - Time.time);
                if (icon != null)
                {
                    // Dimmed to 42% opacity when locked, cooling down (more than 0.05 s left) or
                    // short of energy.
                    float alpha = (locked || remaining > 0.05f || !hasEnergy) ? 0.42f : 1f;
                    icon.color = new Color(1f, 1f, 1f, alpha);
                }
                if (label == null) return;
                if (locked) { label.text = key + "\n--"; return; }
                // Shows the key alone when ready, or the key and rounded-up seconds on a second
                // line; 11.2 s left shows 12s.
                label.text = remaining > 0.05f ? key + "\n" + Mathf.CeilToInt(remaining).ToString() + "s" : key;
            }

            private void UpdateHudPulse()
            {
                if (_hudRoot == null || !_hudRoot.activeSelf) return;
                // Final scale = configured scale (0.5..2) × pulse × the movable layout's scale.
                // PulseHud gives 1.035 for 0.22 s; while at maximum energy and not pulsing, a
                // ±1.2% sine at 4.25 rad/s takes its place.
                float scale = Mathf.Clamp(CfgFloat(LNE_RaceServerConfig.OrcovilFelHudScale, 1f), 0.5f, 2f);
                float pulse = Time.unscaledTime < _pulseUntil ? 1.035f : 1f;
                if (IsOverloaded(_player) && pulse <= 1.001f)
                {
                    pulse = 1f + Mathf.Sin(Time.unscaledTime * 4.25f) * 0.012f;
                }
                float final = scale * pulse * LNE_MovableHudLayout.GetScale(_hudRoot);
                _hudRoot.transform.localScale = new Vector3(final, final, 1f);
            }

            private void HideHud()
            {
                if (_hudRoot != null && _hudRoot.activeSelf)
                {
                    _hudRoot.SetActive(false);
                }
            }

            private void DestroyHud()
            {
                // Destroy is deferred, so all references are cleared now and EnsureHud can rebuild
                // on a later call.
                if (_hudRoot != null) UnityEngine.Object.Destroy(_hudRoot);
                _hudRoot = null;
                _fillRect = null;
                _fillImage = null;
                _usesFelBarFillArt = false;
                _energyText = null;
                _healIcon = null;
                _healCooldownText = null;
                _flameIcon = null;
                _flameCooldownText = null;
            }
        }

        /// <summary>
        /// Runs on every Character.Damage call at very high priority, before lower-priority
        /// prefixes read the hit: for a hit from an Orcovil player it applies the overload bonus,
        /// records kill credit and pushes a DamageContext the Player.Heal prefix can see while
        /// Damage runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Character_Damage_OrcovilContextPatch
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static void Prefix(Character __instance, HitData hit, out DamageContext __state)
            {
                __state = null;
                if (__instance == null || hit == null) return;
                Player attacker = hit.GetAttacker() as Player;
                // Self-hits, non-player attackers, tamed or non-PvP targets and zero-damage hits
                // leave __state null, so the finalizer does nothing for them.
                if (attacker == null || attacker == __instance || !IsOrcovil(attacker) || !CanDamage(attacker, __instance) || hit.GetTotalDamage() <= 0f)
                {
                    return;
                }

                // The bonus multiplies every damage field of the shared HitData, so code that runs
                // later in Damage sees the boosted values.
                if (IsOverloaded(attacker))
                {
                    ApplyOverloadDamageBonus(hit);
                }

                // RecordAttackCredit only stores hits made by the local player.
                RecordAttackCredit(__instance, attacker);
                DamageContext context = new DamageContext
                {
                    Attacker = attacker,
                    Target = __instance,
                    Hit = hit,
                    LifeStealHandled = false
                };
                if (_damageContexts == null) _damageContexts = new Stack<DamageContext>();
                _damageContexts.Push(context);
                __state = context;
            }

            /// <summary>
            /// Runs even when Damage throws and passes the exception on unchanged. A nested Damage
            /// call pushes and pops its own context, so normally the top of the stack is this hit's
            /// context.
            /// </summary>
            private static Exception Finalizer(Exception __exception, DamageContext __state)
            {
                if (__state != null && _damageContexts != null && _damageContexts.Count > 0)
                {
                    // Do not leak the context to the next unrelated damage event on this thread.
                    if (ReferenceEquals(_damageContexts.Peek(), __state))
                    {
                        _damageContexts.Pop();
                    }
                    else
                    {
                        // A mismatch means the stack no longer lines up with the calls in flight,
                        // so it is emptied instead of leaving stale contexts.
                        _damageContexts.Clear();
                    }
                }
                return __exception;
            }
        }

        /// <summary>
        /// Turns the existing lifesteal heal into Fel energy: when Player.Heal(float, bool) runs
        /// inside a damage context whose attacker is this player and the amount matches a lifesteal
        /// percentage, one energy gain is registered for that hit.
        /// </summary>
        [HarmonyPatch]
        private static class Player_Heal_OrcovilLifeStealBridgePatch
        {
            /// <summary>
            /// Looked up by exact signature; Prepare returns false and Harmony skips the patch when
            /// that overload does not exist.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Player), nameof(Player.Heal), new[] { typeof(float), typeof(bool) });
            }

            private static bool Prepare()
            {
                return TargetMethod() != null;
            }

            [HarmonyPriority(Priority.VeryHigh)]
            private static void Prefix(Player __instance, float hp, bool showText)
            {
                if (__instance == null || hp <= 0f || _damageContexts == null || _damageContexts.Count <= 0) return;
                DamageContext context = _damageContexts.Peek();
                // Only the innermost context is checked, and only heals on its attacker count.
                if (context == null || context.LifeStealHandled || !ReferenceEquals(context.Attacker, __instance) || context.Target == null || context.Hit == null || !IsOrcovil(__instance))
                {
                    return;
                }
                // Heals that match no lifesteal percentage, such as other healing during the hit,
                // are ignored.
                if (!MatchesExistingLifeStealHeal(__instance, context.Hit, hp)) return;
                context.LifeStealHandled = true;
                RegisterLifeStealProc(__instance, context.Target);
            }
        }

        /// <summary>
        /// Postfix that runs last on every character death seen on this client. Only the local
        /// player is credited: boss progress needs distance only, kill energy needs a fresh attack
        /// credit.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_OrcovilPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (__instance == null) return;
                Player attacker = Player.m_localPlayer;
                if (attacker == null || attacker.IsDead() || !IsOrcovil(attacker)) return;
                // Boss progress needs only proximity, not a recorded hit, and is checked before
                // the credit lookup.
                GrantBossProgressIfEligible(attacker, __instance);

                int targetId = __instance.GetInstanceID();
                AttackCredit credit;
                // Missing, stale (over 10 s) or another attacker's credit: the entry is removed
                // and no energy is given.
                if (!RecentAttackCredits.TryGetValue(targetId, out credit) || credit == null || credit.Attacker != attacker || Time.time - credit.Time > KillCreditSeconds)
                {
                    RecentAttackCredits.Remove(targetId);
                    return;
                }

                RecentAttackCredits.Remove(targetId);
                if (!CanGrantKillEnergy(attacker, __instance))
                {
                    return;
                }
                // Zero gain, for example with a config maximum of 0, grants nothing and plays no
                // absorb visual.
                float gain = GetKillEnergy(__instance);
                if (gain <= 0f) return;
                AddEnergy(attacker, gain);
                attacker.GetComponent<OrcovilFelController>()?.PulseHud();
                PublishFelVisualEvent(attacker, FelVisualAbsorb, __instance.GetCenterPoint(), 0f, 1f);
                SpawnFelAbsorptionVisual(__instance.GetCenterPoint(), attacker);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Player_OnDeath_OrcovilPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                // Only the local Orcovil player's own death is handled; energy is zeroed before
                // the controller reset.
                if (__instance == null || __instance != Player.m_localPlayer || !IsOrcovil(__instance)) return;
                SetEnergy(__instance, 0f);
                __instance.GetComponent<OrcovilFelController>()?.ResetAfterDeath();
            }
        }

        /// <summary>
        /// Energy per proc is 2 by default and 3 from tier 3; the controller's throttle limits how
        /// often it is granted, and the controller is added first if missing.
        /// </summary>
        internal static void RegisterLifeStealProc(Player attacker, Character victim)
        {
            if (attacker == null || victim == null || attacker != Player.m_localPlayer || !IsOrcovil(attacker))
            {
                return;
            }

            OrcovilFelController controller = attacker.GetComponent<OrcovilFelController>();
            if (controller == null)
            {
                EnsureController(attacker);
                controller = attacker.GetComponent<OrcovilFelController>();
            }
            int competitiveTier = GetBossTier(attacker);
            if (controller != null && controller.CanGainLifeStealEnergy())
            {
                float gain = competitiveTier >= 3
                    ? CfgFloat(LNE_RaceServerConfig.OrcovilFelLifeStealEnergyAfterBonemass, 3.0f)
                    : CfgFloat(LNE_RaceServerConfig.OrcovilFelLifeStealEnergy, 2.0f);
                AddEnergy(attacker, gain);
                controller.PulseHud();
                PublishFelVisualEvent(attacker, FelVisualAbsorb, victim.GetCenterPoint(), 0f, 1f);
                SpawnFelAbsorptionVisual(victim.GetCenterPoint(), attacker);
            }
        }

        /// <summary>
        /// Treats a heal as lifesteal when it lies within tolerance of total hit damage ×
        /// lifeStealPercentOfDamage/100 for any active ObleToSE_Stats effect. Example: an 80-damage
        /// hit at 10% expects 8 with tolerance max(0.05, 0.2) = 0.2, so heals from 7.8 to 8.2
        /// match.
        /// </summary>
        private static bool MatchesExistingLifeStealHeal(Player player, HitData hit, float healAmount)
        {
            if (player == null || hit == null || healAmount <= 0f || player.GetSEMan() == null)
            {
                return false;
            }

            float hitTotal = hit.GetTotalDamage();
            if (hitTotal <= 0f) return false;

            try
            {
                foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats statusEffect = effect as ObleToSE_Stats;
                    if (statusEffect == null || statusEffect.lifeStealPercentOfDamage <= 0f) continue;
                    float expected = hitTotal * (statusEffect.lifeStealPercentOfDamage / 100f);
                    float tolerance = Mathf.Max(0.05f, expected * 0.025f);
                    if (Mathf.Abs(healAmount - expected) <= tolerance)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static void RecordAttackCredit(Character target, Player attacker)
        {
            if (target == null || attacker == null || attacker != Player.m_localPlayer || !IsOrcovil(attacker))
            {
                return;
            }
            // Each new hit replaces the previous record, so the credit time is always the latest
            // hit.
            RecentAttackCredits[target.GetInstanceID()] = new AttackCredit { Attacker = attacker, Time = Time.time };
        }

        /// <summary>
        /// Runs at most every 10 s and removes null credits and those older than 30 s, catching
        /// characters that were hit but did not die on this client.
        /// </summary>
        private static void CleanupOldCredits()
        {
            if (Time.time < _nextCreditCleanup) return;
            _nextCreditCleanup = Time.time + KillCreditSeconds;
            if (RecentAttackCredits.Count <= 0) return;

            // Keys are collected first because a Dictionary cannot be changed while it is
            // enumerated.
            List<int> remove = null;
            foreach (KeyValuePair<int, AttackCredit> pair in RecentAttackCredits)
            {
                AttackCredit credit = pair.Value;
                if (credit != null && Time.time - credit.Time <= 30f) continue;
                if (remove == null) remove = new List<int>();
                remove.Add(pair.Key);
            }
            if (remove == null) return;
            for (int i = 0; i < remove.Count; i++) RecentAttackCredits.Remove(remove[i]);
        }

        private static bool CanGrantKillEnergy(Player attacker, Character victim)
        {
            if (attacker == null || victim == null || ReferenceEquals(attacker, victim)) return false;
            try { if (victim.IsTamed()) return false; } catch { }

            Player victimPlayer = victim as Player;
            if (victimPlayer != null)
            {
                // Player victims only count when both sides have PvP enabled.
                return attacker.IsPVPEnabled() && victimPlayer.IsPVPEnabled();
            }

            float victimMaximumHealth = 0f;
            try { victimMaximumHealth = victim.GetMaxHealth(); } catch { }
            // Creatures need a max health of at least 5 by default, so trivial creatures give
            // nothing.
            float minimum = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelMinimumVictimHealth, KillCreditMinimumMaxHealth));
            return victimMaximumHealth >= minimum;
        }

        /// <summary>
        /// Bosses give a flat 15 by default. Others give ceil(maxHealth / 100) clamped between the
        /// base 1 and maximum 7: 250 HP gives 3, 40 HP gives 1, 1200 HP is capped at 7.
        /// </summary>
        private static float GetKillEnergy(Character victim)
        {
            if (IsBoss(victim))
            {
                return Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelBossKillEnergy, 15f));
            }
            float maximumHealth = 0f;
            try { maximumHealth = Mathf.Max(0f, victim != null ? victim.GetMaxHealth() : 0f); } catch { }
            float baseGain = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelKillEnergyBase, 1f));
            float healthStep = Mathf.Max(1f, CfgFloat(LNE_RaceServerConfig.OrcovilFelNormalKillHealthPerPoint, 100f));
            float maximumGain = Mathf.Max(baseGain, CfgFloat(LNE_RaceServerConfig.OrcovilFelNormalKillEnergyMaximum, 7f));
            float healthGain = Mathf.Ceil(maximumHealth / healthStep);
            return Mathf.Clamp(Mathf.Max(baseGain, healthGain), 0f, maximumGain);
        }

        /// <summary>
        /// Caches one edited copy of the found clip; after a miss, searches again at most every 5 s
        /// so the Resources scan is not repeated each frame.
        /// </summary>
        private static AnimationClip GetFelEruptionAnimationClip()
        {
            if (_felEruptionAnimationClip != null) return _felEruptionAnimationClip;
            if (Time.unscaledTime < _nextFelEruptionAnimationSearchAt) return null;
            _nextFelEruptionAnimationSearchAt = Time.unscaledTime + 5f;
            AnimationClip source = FindFelEruptionAnimationClip();
            if (source == null)
            {
                LNE_Logger.Debug("[LNE Orcovil] Todavía no está disponible el clip attack_nova del Fenring Cultist.");
                return null;
            }

            try
            {
                _felEruptionAnimationClip = UnityEngine.Object.Instantiate(source);
                _felEruptionAnimationClip.name = "LNE_Orcovil_attack_nova_AnimationOnly";
                // Remove gameplay/effect animation events from the isolated runtime
                // copy. The original Fenring Cultist attack clip remains untouched.
                _felEruptionAnimationClip.events = Array.Empty<AnimationEvent>();
                // ClampForever holds the last pose instead of looping if the graph outlives the
                // clip.
                _felEruptionAnimationClip.wrapMode = WrapMode.ClampForever;
                _felEruptionAnimationClip.hideFlags = HideFlags.HideAndDontSave;
                LNE_Logger.Debug("[LNE Orcovil] Animación vil preparada desde: " + source.name);
                return _felEruptionAnimationClip;
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Orcovil] No se pudo aislar attack_nova: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Three passes, cheapest first: the named prefabs' animators in ZNetScene, then any loaded
        /// controller whose normalised name contains the creature name, then every loaded
        /// AnimationClip. The first match wins.
        /// </summary>
        private static AnimationClip FindFelEruptionAnimationClip()
        {
            string[] roots = { "Fenring_Cultist", "FenringCultist", "fenring_cultist" };
            if (ZNetScene.instance != null)
            {
                for (int i = 0; i < roots.Length; i++)
                {
                    GameObject root = null;
                    try { root = ZNetScene.instance.GetPrefab(roots[i]); } catch { }
                    AnimationClip clip = FindFelEruptionClipInObject(root);
                    if (clip != null) return clip;
                }
            }

            try
            {
                RuntimeAnimatorController[] controllers = Resources.FindObjectsOfTypeAll<RuntimeAnimatorController>();
                for (int i = 0; i < controllers.Length; i++)
                {
                    RuntimeAnimatorController controller = controllers[i];
                    if (controller == null || NormalizeAnimationName(controller.name).IndexOf("fenringcultist", StringComparison.Ordinal) < 0) continue;
                    AnimationClip clip = FindFelEruptionClipInController(controller);
                    if (clip != null) return clip;
                }
            }
            catch { }

            try
            {
                AnimationClip[] clips = Resources.FindObjectsOfTypeAll<AnimationClip>();
                for (int i = 0; i < clips.Length; i++)
                {
                    if (IsFelEruptionAnimationClip(clips[i])) return clips[i];
                }
            }
            catch { }
            return null;
        }

        private static AnimationClip FindFelEruptionClipInObject(GameObject root)
        {
            if (root == null) return null;
            try
            {
                Animator[] animators = root.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < animators.Length; i++)
                {
                    AnimationClip clip = FindFelEruptionClipInController(animators[i]?.runtimeAnimatorController);
                    if (clip != null) return clip;
                }
            }
            catch { }
            return null;
        }

        private static AnimationClip FindFelEruptionClipInController(RuntimeAnimatorController controller)
        {
            if (controller == null || controller.animationClips == null) return null;
            AnimationClip[] clips = controller.animationClips;
            for (int i = 0; i < clips.Length; i++)
            {
                if (IsFelEruptionAnimationClip(clips[i])) return clips[i];
            }
            return null;
        }

        /// <summary>
        /// Matches by normalised name, so "attack_nova", "Attack Nova" and "AttackNova(Clone)" all
        /// become "attacknova".
        /// </summary>
        private static bool IsFelEruptionAnimationClip(AnimationClip clip)
        {
            if (clip == null) return false;
            string normalized = NormalizeAnimationName(clip.name);
            return normalized == "attacknova" || normalized == "frostaoespellattack3burst" ||
                normalized == "frostaospellattack3burst" || normalized.IndexOf("frostaoespellattack3burst", StringComparison.Ordinal) >= 0;
        }

        private static string NormalizeAnimationName(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Strips spaces, underscores, hyphens and "(Clone)", then lower-cases with the
            // invariant culture.
            return value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty)
                .Replace("(Clone)", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Applies the eruption around the caster: spawns and publishes the visuals, then damages
        /// each valid character within Range horizontally of the caster's centre and adds burning
        /// to each.
        /// </summary>
        private static void CastFelFlame(Player attacker, FlameProfile profile)
        {
            if (attacker == null) return;

            // Horizontal facing is the push direction for a target standing exactly at the centre;
            // world forward is used when the player faces straight up or down.
            Vector3 flat = Vector3.ProjectOnPlane(attacker.transform.forward, Vector3.up);
            if (flat.sqrMagnitude < 0.001f) flat = Vector3.forward;
            flat.Normalize();
            Vector3 origin = attacker.GetCenterPoint();
            Vector3 eruptionPosition = attacker.transform.position + Vector3.up * 0.08f;
            SpawnFelEruptionVisual(eruptionPosition, profile.Range, profile.VisualScale);
            PublishFelVisualEvent(attacker, FelVisualEruption, eruptionPosition, profile.Range, profile.VisualScale);

            List<Character> characters = new List<Character>();
            // Candidates are gathered with a 1 m margin, then filtered by horizontal distance
            // only.
            Character.GetCharactersInRange(origin, profile.Range + 1.0f, characters);
            int hits = 0;
            for (int i = 0; i < characters.Count; i++)
            {
                Character target = characters[i];
                if (target == null || target == attacker || target.IsDead() || !CanDamage(attacker, target)) continue;
                Vector3 point = target.GetCenterPoint();
                Vector3 offset = point - origin;
                Vector3 flatOffset = Vector3.ProjectOnPlane(offset, Vector3.up);
                float distance = flatOffset.magnitude;
                if (distance > profile.Range) continue;

                HitData damage = new HitData();
                bool playerTarget = target is Player;
                // Player targets take the spirit part as extra fire and no spirit; creatures take
                // both separately.
                damage.m_damage.m_fire = profile.FireDamage + (playerTarget ? profile.SpiritDamage : 0f);
                damage.m_damage.m_spirit = playerTarget ? 0f : profile.SpiritDamage;
                damage.m_point = point;
                damage.m_dir = flatOffset.sqrMagnitude > 0.001f ? flatOffset.normalized : flat;
                damage.m_pushForce = profile.PushForce;
                damage.m_backstabBonus = 1f;
                damage.m_staggerMultiplier = 1.10f;
                damage.m_skill = Skills.SkillType.ElementalMagic;
                // The hit carries the ElementalMagic skill and the attacker's level in it.
                damage.m_skillLevel = attacker.GetSkillLevel(Skills.SkillType.ElementalMagic);
                damage.SetAttacker(attacker);
                target.Damage(damage);
                // Burn is added after the direct hit, and every target counted in hits receives
                // it.
                ApplyFelBurn(target, profile.BurnDamage);
                hits++;
            }

            CenterMessage(attacker, IsSpanish() ? "Erupción Vil: " + hits.ToString() + (hits == 1 ? " impacto." : " impactos.") : LNE_Localization.English("Fel Eruption: ") + hits.ToString() + (hits == 1 ? LNE_Localization.English(" target hit.") : LNE_Localization.English(" targets hit.")));
        }

        private static void ApplyFelBurn(Character target, float totalFireDamage)
        {
            if (target == null || target.IsDead() || totalFireDamage <= 0f) return;
            try
            {
                SEMan manager = target.GetSEMan();
                if (manager == null) return;
                // Adds or reuses the game's burning status effect, then feeds it the profile's
                // burn total.
                SE_Burning burning = manager.AddStatusEffect(SEMan.s_statusEffectBurning, false, 0, 0f, -1) as SE_Burning;
                burning?.AddFireDamage(totalFireDamage);
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Orcovil] No se pudo añadir la quemadura vil: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared rule for eruption damage and damage context: no self, no tamed creatures, and
        /// other players only when both have PvP enabled; an exception from the PvP check counts as
        /// not allowed.
        /// </summary>
        private static bool CanDamage(Player attacker, Character target)
        {
            if (attacker == null || target == null || attacker == target) return false;
            try { if (target.IsTamed()) return false; } catch { }
            Player targetPlayer = target as Player;
            if (targetPlayer == null) return true;
            try { return attacker.IsPVPEnabled() && targetPlayer.IsPVPEnabled(); } catch { return false; }
        }

        /// <summary>
        /// Writes the payload first and the incremented nonce last, since readers act on a nonce
        /// change; needs a valid net view, and the nonce goes back to 1 if it reaches zero or
        /// below.
        /// </summary>
        private static void PublishFelVisualEvent(Player player, int type, Vector3 point, float range, float scale)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) return;
            try
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo == null) return;
                int nonce = zdo.GetInt(FelVisualNonceZdoHash, 0) + 1;
                if (nonce <= 0) nonce = 1;
                zdo.Set(FelVisualTypeZdoHash, type);
                zdo.Set(FelVisualXZdoHash, point.x);
                zdo.Set(FelVisualYZdoHash, point.y);
                zdo.Set(FelVisualZZdoHash, point.z);
                zdo.Set(FelVisualRangeZdoHash, Mathf.Max(0f, range));
                zdo.Set(FelVisualScaleZdoHash, Mathf.Max(0f, scale));
                zdo.Set(FelVisualNonceZdoHash, nonce);
            }
            catch { }
        }

        internal static int GetEvolutionVisualStageForPlayer(Player player)
        {
            int bossTier = GetBossTier(player);
            // Puaslv7 is unlocked by Deep North, the project's eighth-tier boss.
            return Mathf.Clamp(bossTier >= 8 ? MaximumEvolutionVisualStage : Math.Min(bossTier, 6), 0, MaximumEvolutionVisualStage);
        }

        /// <summary>
        /// Stores the clamped stage in m_customData, where ResolveEvolutionVisualStage reads it
        /// ahead of everything else, and applies it to the visual immediately.
        /// </summary>
        internal static void SetPreviewEvolutionVisualStage(Player previewPlayer, int stage)
        {
            if (previewPlayer == null) return;
            if (previewPlayer.m_customData == null)
            {
                previewPlayer.m_customData = new Dictionary<string, string>();
            }
            previewPlayer.m_customData[EvolutionPreviewStageKey] = Mathf.Clamp(stage, 0, MaximumEvolutionVisualStage).ToString(CultureInfo.InvariantCulture);
            ApplyEvolutionVisualStageToPlayer(previewPlayer, stage);
        }

        internal static void ApplyCreatorEvolutionVisualStage(Player previewPlayer)
        {
            // The creator displays stage 0 only.
            ApplyEvolutionVisualStageToPlayer(previewPlayer, 0);
        }

        /// <summary>
        /// Entry point after the race visual is rebuilt: ensures a controller exists and forces the
        /// evolution stage to be reapplied to the new objects.
        /// </summary>
        internal static void NotifyVisualRebuilt(Player player)
        {
            if (player == null) return;
            EnsureController(player);
            player.GetComponent<OrcovilFelController>()?.RefreshEvolutionVisualNow();
        }

        private static int ResolveEvolutionVisualStage(Player player)
        {
            if (player == null) return 0;
            try
            {
                string raw;
                int stage;
                // A parsable preview value wins outright; an unparsable one falls through to the
                // next sources.
                if (player.m_customData != null && player.m_customData.TryGetValue(EvolutionPreviewStageKey, out raw) &&
                    int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out stage))
                {
                    return Mathf.Clamp(stage, 0, MaximumEvolutionVisualStage);
                }
            }
            catch { }

            try
            {
                ZNetView netView = player.m_nview;
                // Non-owners read the stage the owner published; the owner computes its own from
                // boss tier.
                if (netView != null && netView.IsValid() && !netView.IsOwner())
                {
                    ZDO zdo = netView.GetZDO();
                    if (zdo != null)
                    {
                        return Mathf.Clamp(zdo.GetInt(EvolutionVisualStageZdoHash, 0), 0, MaximumEvolutionVisualStage);
                    }
                }
            }
            catch { }

            return GetEvolutionVisualStageForPlayer(player);
        }

        private static void PublishEvolutionVisualStage(Player player, int stage)
        {
            try
            {
                ZNetView netView = player?.m_nview;
                // Only the owner of the net object writes the stage.
                if (netView == null || !netView.IsValid() || !netView.IsOwner()) return;
                ZDO zdo = netView.GetZDO();
                if (zdo == null) return;
                stage = Mathf.Clamp(stage, 0, MaximumEvolutionVisualStage);
                // Written only when it differs from the stored value; -1 as the default makes a
                // missing key always count as different.
                if (zdo.GetInt(EvolutionVisualStageZdoHash, -1) != stage)
                {
                    zdo.Set(EvolutionVisualStageZdoHash, stage);
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the stage to the first race visual found under the player and stops there.
        /// </summary>
        private static void ApplyEvolutionVisualStageToPlayer(Player player, int stage)
        {
            if (player == null) return;
            try
            {
                Transform[] transforms = player.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    Transform candidate = transforms[i];
                    if (candidate == null || !string.Equals(candidate.name, "LNE_RaceVisual_LNE_Orcovil", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    ApplyEvolutionVisualStage(candidate, stage);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only if at least one base or level child exists; an exception returns false
        /// so the caller retries. Stage 3 leaves the base and levels 1..3 active and levels 4..7
        /// inactive.
        /// </summary>
        private static bool ApplyEvolutionVisualStage(Transform visualRoot, int stage)
        {
            if (visualRoot == null) return false;
            stage = Mathf.Clamp(stage, 0, MaximumEvolutionVisualStage);
            bool foundMarkedChild = false;
            try
            {
                Transform[] children = visualRoot.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < children.Length; i++)
                {
                    Transform child = children[i];
                    if (child == null) continue;

                    bool shouldBeActive;
                    if (string.Equals(child.name, EvolutionBaseObjectName, StringComparison.OrdinalIgnoreCase))
                    {
                        shouldBeActive = true;
                    }
                    else
                    {
                        int childLevel = ParseEvolutionVisualLevel(child.name);
                        // Children that are neither the base nor a valid level are left untouched.
                        if (childLevel <= 0) continue;
                        shouldBeActive = stage >= childLevel;
                    }

                    foundMarkedChild = true;
                    // SetActive is called only on a change to avoid redundant activation work.
                    if (child.gameObject.activeSelf != shouldBeActive) child.gameObject.SetActive(shouldBeActive);
                }
            }
            catch
            {
                return false;
            }

            return foundMarkedChild;
        }

        /// <summary>
        /// "Puaslv3" gives 3; "Puaslv9", "Puaslv0" and a bare "Puaslv" give 0, as do names with any
        /// text after the number.
        /// </summary>
        private static int ParseEvolutionVisualLevel(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName) || !objectName.StartsWith(EvolutionLevelPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            string suffix = objectName.Substring(EvolutionLevelPrefix.Length);
            int level;
            if (!int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out level))
            {
                return 0;
            }

            return level >= 1 && level <= MaximumEvolutionVisualStage ? level : 0;
        }

        /// <summary>
        /// Records boss progress for the local player on a nearby boss death, refreshes the
        /// evolution visual and preview, and shows the tier's unlock message.
        /// </summary>
        private static void GrantBossProgressIfEligible(Player player, Character dead)
        {
            if (player == null || dead == null) return;
            // Distance is measured between transforms, 100 m by default; a negative config value
            // becomes 0.
            if (Vector3.Distance(player.transform.position, dead.transform.position) > Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelBossCreditRange, BossCreditRange)))
            {
                return;
            }

            string prefab = CleanUnityName(dead.gameObject != null ? dead.gameObject.name : dead.name);
            BossProgressDef boss = FindBossByPrefab(prefab);
            if (boss == null) return;

            // Returns false when the flag was already set, so the message and visual refresh
            // happen once per boss.
            if (!SetPersistentFlag(player, boss.PersonalKey))
            {
                return;
            }

            NotifyVisualRebuilt(player);
            LNE_AzuEPIPreviewBridge.MarkPreviewDirty();
            string message;
            if (IsSpanish())
            {
                // Tiers 7 and 8 share the default message.
                switch (boss.Tier)
                {
                    case 1: message = "Energía Vil: las muertes alimentan mejor tu corrupción."; break;
                    case 2: message = "Corrupción: has desbloqueado Erupción Vil [H]."; break;
                    case 3: message = "Energía Vil: el robo de vida genera más corrupción."; break;
                    case 4: message = "Corrupción: Erupción Vil gana alcance y menor recarga."; break;
                    case 5: message = "Corrupción: Erupción Vil inflige más fuego y espíritu."; break;
                    case 6: message = "Corrupción: puedes mantener Sobrecarga Vil durante 20 s antes de que consuma tu vida."; break;
                    default: message = "Energía Vil: dominio completo de la corrupción."; break;
                }
            }
            else
            {
                switch (boss.Tier)
                {
                    case 1: message = "Fel Energy: kills feed your corruption more efficiently."; break;
                    case 2: message = "Corruption: Fel Eruption [H] unlocked."; break;
                    case 3: message = "Fel Energy: lifesteal generates more corruption."; break;
                    case 4: message = "Corruption: Fel Eruption gains range and a shorter cooldown."; break;
                    case 5: message = "Corruption: Fel Eruption deals more fire and spirit damage."; break;
                    case 6: message = "Corruption: you can hold Fel Overload for 20 s before it starts consuming your life."; break;
                    default: message = "Fel Energy: corruption mastery complete."; break;
                }
            }
            CenterMessage(player, message);
        }

        /// <summary>
        /// Case-insensitive substring match over the table in order; blank tokens are skipped and
        /// an empty prefab matches nothing.
        /// </summary>
        private static BossProgressDef FindBossByPrefab(string prefab)
        {
            if (string.IsNullOrWhiteSpace(prefab)) return null;
            for (int i = 0; i < Bosses.Length; i++)
            {
                BossProgressDef boss = Bosses[i];
                for (int t = 0; t < boss.Tokens.Length; t++)
                {
                    string token = boss.Tokens[t];
                    if (string.IsNullOrWhiteSpace(token)) continue;
                    if (prefab.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return boss;
                }
            }
            return null;
        }

        /// <summary>
        /// Any character whose prefab contains one of the table tokens counts as a boss here, which
        /// selects the boss kill energy.
        /// </summary>
        private static bool IsBoss(Character character)
        {
            if (character == null) return false;
            string prefab = CleanUnityName(character.gameObject != null ? character.gameObject.name : character.name);
            return FindBossByPrefab(prefab) != null;
        }

        /// <summary>
        /// Builds a bit mask from every defeated boss, whether by personal flag or venture key, and
        /// lets LNE_RaceProgression turn it into a single tier.
        /// </summary>
        private static int GetBossTier(Player player)
        {
            if (player == null) return 0;
            int mask = 0;
            for (int i = 0; i < Bosses.Length; i++)
            {
                BossProgressDef boss = Bosses[i];
                if (HasPersistentFlag(player, boss.PersonalKey) || HasVenturePrivateKey(player, boss.VentureKey))
                {
                    mask |= LNE_RaceProgression.MaskBit(boss.Tier);
                }
            }
            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>
        /// Returns true only when the flag was newly set; an existing truthy flag returns false.
        /// </summary>
        private static bool SetPersistentFlag(Player player, string key)
        {
            if (player == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
                if (HasPersistentFlag(player, key)) return false;
                player.m_customData[key] = "1";
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A flag counts as set for any non-blank value other than "0" or "false".
        /// </summary>
        private static bool HasPersistentFlag(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                string value;
                if (!player.m_customData.TryGetValue(key, out value)) return false;
                return !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The Deep North key is answered by LNE_DeepNorthProgress; other keys are searched in the
        /// comma-separated VV_PrivateKeys value, trimmed and case-insensitive.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                string keys;
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out keys) || string.IsNullOrWhiteSpace(keys)) return false;
                string[] parts = keys.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (string.Equals(parts[i]?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The result depends only on the configured value, floored at 10; 100 by default.
        /// </summary>
        private static float GetMaxEnergy(int tier)
        {
            float configured = Mathf.Max(10f, CfgFloat(LNE_RaceServerConfig.OrcovilFelMaximumEnergy, BaseMaxEnergy));
            return configured;
        }

        private static float GetOverloadGraceSeconds(int tier)
        {
            // Grace is 20 s from tier 6 and 15 s below, with negative config values raised to 0.
            return Mathf.Max(0f, tier >= 6
                ? CfgFloat(LNE_RaceServerConfig.OrcovilFelOverloadQueenGrace, OverloadQueenGraceSeconds)
                : CfgFloat(LNE_RaceServerConfig.OrcovilFelOverloadGrace, OverloadBaseGraceSeconds));
        }

        /// <summary>
        /// Every value is base + RewardTier × step. If RewardTier returns 4, defaults give fraction
        /// 0.28, cap 84 and cooldown 29.4 s; the fraction is clamped to 0..1 and the cap and
        /// cooldown floored at 0.
        /// </summary>
        private static HealProfile GetHealProfile(int tier)
        {
            tier = Mathf.Clamp(tier, 0, 8);
            return new HealProfile
            {
                MissingHealthFraction = Mathf.Clamp01(CfgFloat(LNE_RaceServerConfig.OrcovilFelHealMissingHealthBase, 0.20f) + LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat(LNE_RaceServerConfig.OrcovilFelHealMissingHealthPerBoss, 0.02f)),
                AbsoluteCap = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelHealCapBase, 50f) + LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat(LNE_RaceServerConfig.OrcovilFelHealCapPerBoss, 8.5f)),
                Cooldown = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelHealCooldownBase, 35f) - LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat(LNE_RaceServerConfig.OrcovilFelHealCooldownReductionPerBoss, 1.4f))
            };
        }

        /// <summary>
        /// Exposes the eruption damage for the player's current tier to display code outside this
        /// class.
        /// </summary>
        internal static void GetEruptionDamageForDisplay(Player player, out float fire, out float spirit, out float burn)
        {
            FlameProfile profile = GetFlameProfile(GetBossTier(player), player);
            fire = profile.FireDamage;
            spirit = profile.SpiritDamage;
            burn = profile.BurnDamage;
        }

        /// <summary>
        /// Passes the configured base through LNE_RaceProgression.AbilityDamage with the tier,
        /// player and BloodMagic skill.
        /// </summary>
        private static float EruptionDamage(ConfigEntry<float> entry, float levelZero, int tier, Player player)
            => LNE_RaceProgression.AbilityDamage(CfgFloat(entry, levelZero), tier, player, Skills.SkillType.BloodMagic);

        private static FlameProfile GetFlameProfile(int tier, Player player)
        {
            // Clamped to at least 2, so display code gets tier-2 values even before the ability
            // unlocks.
            tier = Mathf.Clamp(tier, 2, 8);
            // tierSteps is 5 × LNE_DeepNorthProgress.Between(tier, 2, 8); if that returns 0.5,
            // defaults give cooldown 60 − 2.5 × 4 = 50 s, range 7.75 m, push 14 and visual scale
            // 0.3875.
            float tierSteps = 5f * LNE_DeepNorthProgress.Between(tier, 2, 8);
            return new FlameProfile
            {
                Cost = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionCost, 100f)),
                Cooldown = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionCooldownBase, 60f) - tierSteps * CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionCooldownReductionPerBoss, 4f)),
                Range = Mathf.Max(0.5f, CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionRangeBase, 6.5f) + tierSteps * CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionRangePerBoss, 0.5f)),
                FireDamage = EruptionDamage(LNE_RaceServerConfig.OrcovilFelEruptionFireDamageBase, EruptionFireLevelZero, tier, player),
                SpiritDamage = EruptionDamage(LNE_RaceServerConfig.OrcovilFelEruptionSpiritDamageBase, EruptionSpiritLevelZero, tier, player),
                BurnDamage = EruptionDamage(LNE_RaceServerConfig.OrcovilFelEruptionBurnDamageBase, EruptionBurnLevelZero, tier, player),
                PushForce = Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionPushBase, 12f) + tierSteps * CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionPushPerBoss, 0.8f)),
                VisualScale = 0.30f + tierSteps * 0.035f
            };
        }

        private static bool IsOverloaded(Player player)
        {
            // Same full-energy test with 0.001 tolerance as the HUD and overload code.
            return player != null && GetEnergy(player) + 0.001f >= GetMaxEnergy(GetBossTier(player));
        }

        private static void ApplyOverloadDamageBonus(HitData hit)
        {
            if (hit == null) return;
            // With the default 0.05, a hit of 40 slash and 10 fire becomes 42 slash and 10.5 fire.
            float multiplier = 1f + GetOverloadDamageBonus();
            hit.m_damage.m_damage *= multiplier;
            hit.m_damage.m_blunt *= multiplier;
            hit.m_damage.m_slash *= multiplier;
            hit.m_damage.m_pierce *= multiplier;
            hit.m_damage.m_chop *= multiplier;
            hit.m_damage.m_pickaxe *= multiplier;
            hit.m_damage.m_fire *= multiplier;
            hit.m_damage.m_frost *= multiplier;
            hit.m_damage.m_lightning *= multiplier;
            hit.m_damage.m_poison *= multiplier;
            hit.m_damage.m_spirit *= multiplier;
        }

        /// <summary>
        /// Removes life without killing: if the drain would leave 1.01 HP or less, health is set to
        /// 1, energy drops to the collapse value (50 by default) and overload ends. Health 2.5 with
        /// 1 drain becomes 1.5; health 2.0 collapses.
        /// </summary>
        private static void ApplyOverloadLifeDrain(Player player, float amount)
        {
            if (player == null || amount <= 0f || player.IsDead()) return;
            float health = Mathf.Max(0f, player.GetHealth());
            if (health <= amount + 1.01f)
            {
                SetCharacterHealth(player, 1f);
                SetEnergy(player, CfgFloat(LNE_RaceServerConfig.OrcovilFelOverloadCollapseEnergy, 50f));
                CenterMessage(player, IsSpanish() ? "La Sobrecarga Vil colapsa." : LNE_Localization.English("Fel Overload collapses."));
                return;
            }

            float target = Mathf.Max(1f, health - amount);
            SetCharacterHealth(player, target);
        }

        /// <summary>
        /// SetHealth is reached through reflection on every call; a missing method or failure is
        /// ignored.
        /// </summary>
        private static void SetCharacterHealth(Character character, float health)
        {
            try
            {
                var method = AccessTools.Method(typeof(Character), "SetHealth", new Type[] { typeof(float) });
                method?.Invoke(character, new object[] { health });
            }
            catch { }
        }

        private static float GetOverloadDamageBonus()
        {
            return Mathf.Max(0f, CfgFloat(LNE_RaceServerConfig.OrcovilFelOverloadDamageBonus, OverloadDamageBonus));
        }

        /// <summary>
        /// Prefers the m_customData value; otherwise reads the ZDO mirror, which is how remote
        /// players' energy is known. Negative values are reported as 0.
        /// </summary>
        private static float GetEnergy(Player player)
        {
            if (player == null) return 0f;
            try
            {
                string raw;
                float value;
                if (player.m_customData != null && player.m_customData.TryGetValue(EnergyKey, out raw) && !string.IsNullOrWhiteSpace(raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return Mathf.Max(0f, value);
                }
            }
            catch { }
            try
            {
                ZNetView netView = player.m_nview;
                if (netView != null && netView.IsValid())
                {
                    ZDO zdo = netView.GetZDO();
                    if (zdo != null)
                    {
                        return Mathf.Max(0f, zdo.GetFloat(EnergyVisualZdoHash, 0f));
                    }
                }
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Clamps to 0..max, stores two decimals in m_customData (37.456 becomes "37.46") and, when
        /// this client owns the net object, mirrors the value into the ZDO.
        /// </summary>
        private static void SetEnergy(Player player, float value)
        {
            if (player == null) return;
            try
            {
                if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
                float max = GetMaxEnergy(GetBossTier(player));
                value = Mathf.Clamp(value, 0f, max);
                player.m_customData[EnergyKey] = value.ToString("0.##", CultureInfo.InvariantCulture);
                ZNetView netView = player.m_nview;
                if (netView != null && netView.IsValid() && netView.IsOwner())
                {
                    ZDO zdo = netView.GetZDO();
                    zdo?.Set(EnergyVisualZdoHash, value);
                }
            }
            catch { }
        }

        private static void AddEnergy(Player player, float amount)
        {
            // Non-positive amounts are ignored; SetEnergy clamps the sum to the maximum.
            if (player == null || amount <= 0f) return;
            SetEnergy(player, GetEnergy(player) + amount);
        }

        /// <summary>
        /// Fills energy to the maximum for an Orcovil player and pulses the HUD; returns false for
        /// anyone else.
        /// </summary>
        internal static bool TryFillEnergyForAdmin(Player player, out float maximum)
        {
            maximum = 0f;
            if (player == null || !IsOrcovil(player)) return false;
            maximum = GetMaxEnergy(GetBossTier(player));
            SetEnergy(player, maximum);
            EnsureController(player);
            player.GetComponent<OrcovilFelController>()?.PulseHud();
            return true;
        }

        private static bool SpendEnergy(Player player, float amount)
        {
            if (player == null || amount <= 0f) return false;
            float energy = GetEnergy(player);
            // Returns false without spending when energy is short; 0.001 tolerance allows paying a
            // cost equal to stored energy.
            if (energy + 0.001f < amount) return false;
            SetEnergy(player, energy - amount);
            return true;
        }

        /// <summary>
        /// Shows a copy of a network prefab as a visual only: takes an idle copy or instantiates
        /// the stripped template, places and scales it, restarts its particle systems and schedules
        /// its return.
        /// </summary>
        private static void SpawnVisualOnlyEffect(string prefabName, Vector3 position, Quaternion rotation, float scaleMultiplier, float lifetime)
        {
            if (ZNetScene.instance == null || string.IsNullOrWhiteSpace(prefabName)) return;
            VisualPool pool = GetOrCreateVisualPool(prefabName);
            if (pool?.Template == null) return;

            GameObject instance = null;
            try
            {
                while (pool.Idle.Count > 0 && instance == null) instance = pool.Idle.Dequeue();
                if (instance == null)
                {
                    instance = UnityEngine.Object.Instantiate(pool.Template, _visualPoolRoot.transform, false);
                }

                // Unparented from the inactive pool root, otherwise SetActive(true) would leave it
                // hidden in the hierarchy.
                instance.transform.SetParent(null, false);
                instance.transform.position = position;
                instance.transform.rotation = rotation;
                // Scale = template scale × multiplier (at least 0.05) × config scale (0.1..2,
                // default 0.65); a template of scale 1 at multiplier 1 comes out at 0.65.
                instance.transform.localScale = pool.Template.transform.localScale * Mathf.Max(0.05f, scaleMultiplier) * Mathf.Clamp(CfgFloat(LNE_RaceServerConfig.OrcovilFelVisualScale, 0.65f), 0.1f, 2f);
                instance.SetActive(true);

                // Pooled VFX can remain disabled between casts; replay their assigned
                // particle systems explicitly so every reuse emits visible FX.
                ParticleSystem[] particles = instance.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    ParticleSystem particle = particles[i];
                    if (particle == null) continue;
                    try
                    {
                        particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        particle.Clear(true);
                        particle.Play(true);
                    }
                    catch { }
                }

                // Lifetime is at least 0.25 s, measured in unscaled time.
                ActiveVisuals.Add(new ActiveVisual { PoolKey = prefabName, Instance = instance, ReturnAt = Time.unscaledTime + Mathf.Max(0.25f, lifetime) });
            }
            catch
            {
                // On any failure the half-prepared instance is destroyed instead of being left in
                // the world.
                if (instance != null) UnityEngine.Object.Destroy(instance);
            }
        }

        private static VisualPool GetOrCreateVisualPool(string prefabName)
        {
            VisualPool pool;
            // A pool whose template was destroyed is rebuilt from the prefab.
            if (VisualPools.TryGetValue(prefabName, out pool) && pool?.Template != null) return pool;

            GameObject source = ZNetScene.instance?.GetPrefab(prefabName);
            if (source == null) return null;
            EnsureVisualPoolRoot();
            try
            {
                GameObject template = UnityEngine.Object.Instantiate(source, _visualPoolRoot.transform, false);
                template.name = "LNE_VisualTemplate_" + prefabName;
                // Stripped before deactivation so copies carry no behaviours, colliders, bodies or
                // audio.
                StripGameplayFromInactiveVisual(template);
                template.SetActive(false);
                pool = new VisualPool { Template = template };
                VisualPools[prefabName] = pool;
                return pool;
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Orcovil] No se pudo preparar el VFX '" + prefabName + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The root is inactive so templates and idle copies stay hidden, and DontDestroyOnLoad
        /// keeps the pool across scene loads.
        /// </summary>
        private static void EnsureVisualPoolRoot()
        {
            if (_visualPoolRoot != null) return;
            _visualPoolRoot = new GameObject("LNE_OrcovilVisualPool");
            _visualPoolRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_visualPoolRoot);
        }

        /// <summary>
        /// Walks ActiveVisuals backwards so RemoveAt keeps unvisited indices valid; expired
        /// instances are cleared, hidden and reparented under the pool root.
        /// </summary>
        private static void UpdateVisualPool()
        {
            if (ActiveVisuals.Count <= 0) return;
            for (int i = ActiveVisuals.Count - 1; i >= 0; i--)
            {
                ActiveVisual active = ActiveVisuals[i];
                if (active == null || active.Instance == null)
                {
                    ActiveVisuals.RemoveAt(i);
                    continue;
                }
                if (Time.unscaledTime < active.ReturnAt) continue;

                ParticleSystem[] particles = active.Instance.GetComponentsInChildren<ParticleSystem>(true);
                for (int p = 0; p < particles.Length; p++)
                {
                    if (particles[p] == null) continue;
                    particles[p].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    particles[p].Clear(true);
                }
                active.Instance.SetActive(false);
                active.Instance.transform.SetParent(_visualPoolRoot != null ? _visualPoolRoot.transform : null, false);
                VisualPool pool;
                // Up to 8 idle copies per prefab are kept; extra ones are destroyed.
                if (VisualPools.TryGetValue(active.PoolKey, out pool) && pool != null && pool.Idle.Count < 8)
                {
                    pool.Idle.Enqueue(active.Instance);
                }
                else
                {
                    UnityEngine.Object.Destroy(active.Instance);
                }
                ActiveVisuals.RemoveAt(i);
            }
        }

        /// <summary>
        /// Removes gameplay from a visual copy: behaviours, colliders, rigidbodies and audio
        /// sources are disabled at once and then destroyed.
        /// </summary>
        private static void StripGameplayFromInactiveVisual(GameObject root)
        {
            if (root == null) return;
            try
            {
                MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    if (behaviour == null) continue;
                    behaviour.enabled = false;
                    // Destroy is deferred until the end of the frame, so each component is also
                    // disabled now to stop it acting in between.
                    UnityEngine.Object.Destroy(behaviour);
                }
            }
            catch { }
            try
            {
                Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
                for (int i = colliders.Length - 1; i >= 0; i--) if (colliders[i] != null) { colliders[i].enabled = false; UnityEngine.Object.Destroy(colliders[i]); }
            }
            catch { }
            try
            {
                Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
                for (int i = bodies.Length - 1; i >= 0; i--) if (bodies[i] != null) { bodies[i].detectCollisions = false; bodies[i].isKinematic = true; UnityEngine.Object.Destroy(bodies[i]); }
            }
            catch { }
            try
            {
                AudioSource[] sources = root.GetComponentsInChildren<AudioSource>(true);
                for (int i = sources.Length - 1; i >= 0; i--) if (sources[i] != null) { sources[i].Stop(); sources[i].enabled = false; UnityEngine.Object.Destroy(sources[i]); }
            }
            catch { }
        }

        /// <summary>
        /// A null entry, as when server config is not loaded, falls back to the given default.
        /// </summary>
        private static bool CfgBool(ConfigEntry<bool> entry, bool fallback) { return entry != null ? entry.Value : fallback; }
        private static float CfgFloat(ConfigEntry<float> entry, float fallback) { return entry != null ? entry.Value : fallback; }
        /// <summary>
        /// Uses the configured shortcut when present and the fallback key when the entry is null or
        /// reading it throws.
        /// </summary>
        private static bool ShortcutDown(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
        {
            try { return entry != null ? entry.Value.IsDown() : Input.GetKeyDown(fallback); } catch { return Input.GetKeyDown(fallback); }
        }
        private static string GetShortcutLabel(ConfigEntry<KeyboardShortcut> entry, string fallback)
        {
            try
            {
                if (entry == null) return fallback;
                string value = entry.Value.ToString();
                return string.IsNullOrWhiteSpace(value) ? fallback : value;
            }
            catch { return fallback; }
        }

        internal static bool IsFelOverloadedForVisuals(Player player) { return IsOrcovil(player) && IsOverloaded(player); }
        /// <summary>
        /// Checks four sources in order: the current race key, the locked race key, the racial
        /// equipment item and the ZDO race string; any match on the cleaned name returns true.
        /// </summary>
        internal static bool IsOrcovil(Player player)
        {
            if (player == null) return false;
            try
            {
                if (player.m_customData != null)
                {
                    string racePrefab;
                    if (player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out racePrefab) && IsOrcovilName(racePrefab)) return true;
                    string lockedPrefab;
                    if (player.m_customData.TryGetValue("LNE_LOCKED_RACE_PREFAB", out lockedPrefab) && IsOrcovilName(lockedPrefab)) return true;
                }
            }
            catch { }
            try
            {
                LNE_RacialEquipment equipment = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData item = equipment?.CurrentRaceItem;
                if (item?.m_dropPrefab != null && IsOrcovilName(item.m_dropPrefab.name)) return true;
            }
            catch { }
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    // The ZDO string lets remote clients recognise the race without access to the
                    // owner's m_customData.
                    string value = zdo?.GetString(RaceZdoHash, "") ?? "";
                    if (IsOrcovilName(value)) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool IsOrcovilName(string value)
        {
            return string.Equals(CleanUnityName(value), OrcovilPrefab, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and removes one trailing "(Clone)"; " LNE_Orcovil(Clone) " becomes "LNE_Orcovil",
        /// and blank input gives an empty string.
        /// </summary>
        private static string CleanUnityName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string trimmed = value.Trim();
            if (trimmed.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - "(Clone)".Length).Trim();
            }
            return trimmed;
        }

        private static bool GameplayInputAllowed()
        {
            // Any open chat, console, menu, inventory or race panel blocks ability keys.
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible()) return false;
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) return false;
            if (ObleTo.UI.LNE_RaceSelectionUI.IsOpen || ObleTo.UI.LNE_RaceDetailPanelUI.IsOpen) return false;
            return true;
        }

        private static void CenterMessage(Player player, string text)
        {
            if (player == null || string.IsNullOrWhiteSpace(text)) return;
            try { player.Message(MessageHud.MessageType.Center, text, 0, null); } catch { }
        }

        private static bool IsSpanish()
        {
            try
            {
                string language = Localization.instance?.GetSelectedLanguage();
                // Any selected language name containing "span" in any case counts as Spanish;
                // otherwise English text is used.
                return !string.IsNullOrWhiteSpace(language) && language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Bottom-centre anchor and pivot, so positions are measured from the parent's bottom
        /// middle.
        /// </summary>
        private static GameObject CreateRectObject(Transform parent, string name, Vector2 anchoredPosition, Vector2 size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
            return go;
        }

        private static GameObject CreateStretchedObject(Transform parent, string name)
        {
            return CreateStretchedObject(parent, name, Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Stretches to fill the parent, inset by the given offsets.
        /// </summary>
        private static GameObject CreateStretchedObject(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return go;
        }

        /// <summary>
        /// Builds the shared charge material once with the first shader found, the embedded flame
        /// texture or a generated glow, and additive settings; a failure leaves the cache empty so
        /// a later call retries.
        /// </summary>
        private static Material GetFelChargeParticleMaterial()
        {
            if (_felChargeParticleMaterial != null) return _felChargeParticleMaterial;
            try
            {
                Shader shader = Shader.Find("Particles/Standard Unlit");
                if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Additive");
                if (shader == null) shader = Shader.Find("Unlit/Transparent");
                if (shader == null) return null;

                Sprite flameSprite = LNE_EmbeddedIconLoader.LoadSprite(FelFlameParticleFile);
                _felChargeParticleTexture = flameSprite != null ? flameSprite.texture : CreateFelChargeParticleTexture();
                _felChargeParticleMaterial = new Material(shader)
                {
                    name = "LNE_FelChargeParticleMaterial",
                    hideFlags = HideFlags.HideAndDontSave,
                    renderQueue = 3000
                };
                if (_felChargeParticleTexture != null)
                {
                    if (_felChargeParticleMaterial.HasProperty("_MainTex")) _felChargeParticleMaterial.SetTexture("_MainTex", _felChargeParticleTexture);
                }
                if (_felChargeParticleMaterial.HasProperty("_Color")) _felChargeParticleMaterial.SetColor("_Color", Color.white);
                if (_felChargeParticleMaterial.HasProperty("_TintColor")) _felChargeParticleMaterial.SetColor("_TintColor", Color.white);
                // SrcAlpha/One is additive blending, so overlapping particles brighten instead of
                // covering each other; depth writes are off for transparency.
                if (_felChargeParticleMaterial.HasProperty("_SrcBlend")) _felChargeParticleMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                if (_felChargeParticleMaterial.HasProperty("_DstBlend")) _felChargeParticleMaterial.SetInt("_DstBlend", (int)BlendMode.One);
                if (_felChargeParticleMaterial.HasProperty("_ZWrite")) _felChargeParticleMaterial.SetInt("_ZWrite", 0);
                _felChargeParticleMaterial.DisableKeyword("_ALPHATEST_ON");
                _felChargeParticleMaterial.EnableKeyword("_ALPHABLEND_ON");
                _felChargeParticleMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                return _felChargeParticleMaterial;
            }
            catch
            {
                _felChargeParticleMaterial = null;
                return null;
            }
        }

        /// <summary>
        /// Cached per file and blend mode; a missing sprite or shader returns null without caching,
        /// so a later call tries again.
        /// </summary>
        private static Material GetFelParticleMaterial(string fileName, bool additive)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            string key = fileName + (additive ? "|add" : "|alpha");
            Material existing;
            if (FelParticleMaterials.TryGetValue(key, out existing) && existing != null) return existing;
            try
            {
                Sprite sprite = LNE_EmbeddedIconLoader.LoadSprite(fileName);
                if (sprite == null || sprite.texture == null) return null;
                Shader shader = additive ? Shader.Find("Particles/Standard Unlit") : Shader.Find("Unlit/Transparent");
                if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Additive");
                if (shader == null) return null;
                Material material = new Material(shader)
                {
                    name = "LNE_FelVfx_" + fileName.Replace(".png", string.Empty) + (additive ? "_Add" : "_Alpha"),
                    hideFlags = HideFlags.HideAndDontSave,
                    renderQueue = 3000
                };
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", sprite.texture);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
                if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
                if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                FelParticleMaterials[key] = material;
                return material;
            }
            catch { return null; }
        }

        /// <summary>
        /// Composes the eruption from a ground rune, a burst, ground flames, a particle ring, smoke
        /// and embers. Range 6.5 gives a 13 m rune; style = profile scale × config clamped to
        /// 0.35..1.65, so 0.30 × 0.65 = 0.195 becomes 0.35.
        /// </summary>
        private static void SpawnFelEruptionVisual(Vector3 position, float range, float profileScale)
        {
            float diameter = Mathf.Max(2.2f, range * 2f);
            float duration = Mathf.Clamp(CfgFloat(LNE_RaceServerConfig.OrcovilFelEruptionVisualDuration, 3.8f), 1f, 8f);
            float style = Mathf.Clamp(profileScale * CfgFloat(LNE_RaceServerConfig.OrcovilFelVisualScale, 0.65f), 0.35f, 1.65f);
            SampleFelGround(position, 0.075f, out Vector3 groundCenter, out _);
            // A random yaw, then a tilt that turns the sprite's facing up so it lies flat on the
            // ground.
            Quaternion flatRotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Quaternion.FromToRotation(Vector3.forward, Vector3.up);
            SpawnFelSpriteVisual(FelAoeRuneFile, groundCenter, flatRotation, new Vector2(diameter * 0.28f, diameter * 0.28f), new Vector2(diameter, diameter), new Color(0.48f, 1f, 0.06f, 0.78f), duration, false, null, Vector3.zero, Vector3.zero, 34f, 1);
            SpawnFelImpactBurst(groundCenter + Vector3.up * Mathf.Max(0.85f, 1.15f * style), Mathf.Max(2.4f, range * 0.62f) * style, true);
            SpawnFelGroundFlames(position, range, duration, style);
            SpawnFelSpriteEruption(position, range, duration, style);
            SpawnFelSmokeBurst(groundCenter, range * 0.36f, 8);
            SpawnFelEmberBurst(groundCenter + Vector3.up * 0.42f, range * 0.58f, 16);
        }

        /// <summary>
        /// Falls back to the requested point lifted by the given amount with an up normal when no
        /// ground is hit.
        /// </summary>
        private static void SampleFelGround(Vector3 requestedPosition, float lift, out Vector3 groundedPosition, out Vector3 groundNormal)
        {
            groundedPosition = requestedPosition + Vector3.up * lift;
            groundNormal = Vector3.up;
            Vector3 origin = requestedPosition + Vector3.up * 6f;
            // The ray starts 6 m above and runs 12 m, so ground within 6 m above or below the
            // point is found.
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, FelGroundHitBuffer, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            RaycastHit selected = default;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = FelGroundHitBuffer[i];
                Collider collider = hit.collider;
                // Keeps the nearest hit that is not part of a character, so flames land on the
                // ground instead of on bodies.
                if (collider == null || hit.distance >= nearest || collider.GetComponentInParent<Character>() != null) continue;
                nearest = hit.distance;
                selected = hit;
                found = true;
            }
            if (!found) return;
            groundNormal = selected.normal.sqrMagnitude > 0.001f ? selected.normal.normalized : Vector3.up;
            groundedPosition = selected.point + groundNormal * lift;
        }

        private static void SpawnFelHealingVisual(Player player)
        {
            if (player == null) return;
            // The aura ring follows the player's transform, so it stays under a moving player.
            Vector3 auraPosition = player.transform.position + Vector3.up * 0.05f;
            SpawnFelAuraRing(auraPosition, 2.6f, 1.05f, player.transform, new Color(0.48f, 1f, 0.06f, 0.72f));
            SpawnFelImpactBurst(player.GetCenterPoint(), 1.75f, false);
            SpawnFelEmberBurst(player.GetCenterPoint(), 0.72f, 8);
        }

        private static void SpawnFelOverloadPulse(Player player, bool strong)
        {
            if (player == null) return;
            Vector3 auraPosition = player.transform.position + Vector3.up * 0.05f;
            SpawnFelAuraRing(auraPosition, strong ? 3.4f : 2.45f, strong ? 1.25f : 0.82f, player.transform, strong ? new Color(0.62f, 1f, 0.05f, 0.82f) : new Color(0.34f, 0.86f, 0.03f, 0.46f));
            SpawnFelEmberBurst(player.GetCenterPoint(), strong ? 1.2f : 0.74f, strong ? 16 : 8);
            // Strong pulses show 8 runes, a larger ring, an extra burst and smoke; weak pulses
            // show 5 runes and a fainter ring.
            SpawnFelOverloadRunes(player, strong);
            if (strong)
            {
                SpawnFelImpactBurst(player.GetCenterPoint(), 1.55f, false);
                SpawnFelSmokeBurst(auraPosition, 0.55f, 4);
            }
        }

        private static void SpawnFelAbsorptionVisual(Vector3 origin, Player destination)
        {
            if (destination == null) return;
            // Trail plus bursts and embers at both the victim's point and the receiving player.
            SpawnFelAbsorbTrail(origin, destination);
            SpawnFelImpactBurst(origin, 1.18f, false);
            SpawnFelImpactBurst(destination.GetCenterPoint(), 0.86f, false);
            SpawnFelEmberBurst(origin, 0.52f, 8);
            SpawnFelEmberBurst(destination.GetCenterPoint(), 0.46f, 6);
        }

        private static void SpawnFelOverloadRunes(Player player, bool strong)
        {
            Sprite[] runes = GetFelRuneEmberSprites();
            if (player == null || runes == null || runes.Length == 0) return;
            int count = strong ? 8 : 5;
            float radius = strong ? 0.92f : 0.68f;
            float duration = strong ? 2.45f : 1.85f;
            for (int i = 0; i < count; i++)
            {
                // Runes are spaced evenly round the player with a small random jitter, then follow
                // the player at that offset.
                float angle = Mathf.PI * 2f * i / count + UnityEngine.Random.Range(-0.12f, 0.12f);
                Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, UnityEngine.Random.Range(0.42f, strong ? 1.72f : 1.35f), Mathf.Sin(angle) * radius);
                float size = UnityEngine.Random.Range(strong ? 0.38f : 0.28f, strong ? 0.62f : 0.46f);
                SpawnFelSpriteVisual(runes[UnityEngine.Random.Range(0, runes.Length)], player.transform.position + offset, Quaternion.identity,
                    new Vector2(size * 0.55f, size * 0.55f), new Vector2(size, size), strong ? new Color(0.72f, 1f, 0.10f, 0.98f) : new Color(0.48f, 0.94f, 0.06f, 0.76f),
                    duration, true, player.transform, offset, Vector3.zero, UnityEngine.Random.Range(-80f, 80f), 8);
            }
        }

        private static void SpawnFelAuraRing(Vector3 position, float diameter, float duration, Transform follow, Color color)
        {
            Vector3 followOffset = follow != null ? Vector3.up * 0.05f : Vector3.zero;
            // Euler(-90, 0, 0) turns the sprite to face up so the ring lies flat.
            SpawnFelSpriteVisual(FelOverloadAuraFile, position, Quaternion.Euler(-90f, 0f, 0f),
                new Vector2(diameter * 0.62f, diameter * 0.62f), new Vector2(diameter, diameter), color,
                duration, false, follow, followOffset, Vector3.zero, 42f, 1);
        }

        private static void SpawnFelImpactBurst(Vector3 position, float size, bool intense)
        {
            SpawnFelSpriteVisual(FelImpactBurstFile, position, Quaternion.identity, new Vector2(size * 0.28f, size * 0.28f), new Vector2(size, size),
                intense ? new Color(0.68f, 1f, 0.10f, 0.98f) : new Color(0.42f, 0.95f, 0.05f, 0.82f), intense ? 0.82f : 0.62f, true, null,
                Vector3.zero, Vector3.up * (intense ? 0.18f : 0.10f), intense ? 70f : 42f, 5);
        }

        private static void SpawnFelSmokeBurst(Vector3 position, float radius, int count)
        {
            Sprite sprite = LNE_EmbeddedIconLoader.LoadSprite(FelSmokeParticleFile);
            if (sprite == null) return;
            // Count clamped to 1..9; each puff starts within the radius on the ground plane and
            // drifts upward.
            count = Mathf.Clamp(count, 1, 9);
            for (int i = 0; i < count; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
                float size = UnityEngine.Random.Range(0.65f, 1.20f);
                SpawnFelSpriteVisual(sprite, position + new Vector3(offset.x, 0.12f, offset.y), Quaternion.identity, new Vector2(size * 0.55f, size * 0.55f),
                    new Vector2(size * 1.25f, size * 1.25f), new Color(0.12f, 0.28f, 0.035f, 0.48f), UnityEngine.Random.Range(1.05f, 1.55f), true, null,
                    Vector3.zero, new Vector3(UnityEngine.Random.Range(-0.10f, 0.10f), UnityEngine.Random.Range(0.25f, 0.48f), UnityEngine.Random.Range(-0.10f, 0.10f)), UnityEngine.Random.Range(-18f, 18f), 2);
            }
        }

        private static void SpawnFelEmberBurst(Vector3 position, float radius, int count)
        {
            Sprite[] embers = GetFelRuneEmberSprites();
            if (embers == null || embers.Length == 0) return;
            // Count clamped to 1..16.
            count = Mathf.Clamp(count, 1, 16);
            for (int i = 0; i < count; i++)
            {
                Vector3 direction = UnityEngine.Random.onUnitSphere;
                // Directions are forced upward: the y component becomes 0.2..0.9 before
                // normalising.
                direction.y = Mathf.Abs(direction.y) * 0.70f + 0.20f;
                direction.Normalize();
                float size = UnityEngine.Random.Range(0.16f, 0.34f);
                Sprite ember = embers[UnityEngine.Random.Range(0, embers.Length)];
                SpawnFelSpriteVisual(ember, position + direction * UnityEngine.Random.Range(0.05f, radius), Quaternion.identity, new Vector2(size * 0.45f, size * 0.45f),
                    new Vector2(size, size), new Color(0.64f, 1f, 0.08f, 0.94f), UnityEngine.Random.Range(0.62f, 1.05f), true, null,
                    Vector3.zero, direction * UnityEngine.Random.Range(0.35f, 0.85f), UnityEngine.Random.Range(-160f, 160f), 6);
            }
        }

        private static Sprite[] GetFelRuneEmberSprites()
        {
            if (_felRuneEmberSprites != null) return _felRuneEmberSprites;
            Sprite atlas = LNE_EmbeddedIconLoader.LoadSprite(FelRuneEmberAtlasFile);
            // A missing atlas returns an empty array without caching, so a later call tries again.
            if (atlas == null || atlas.texture == null) return Array.Empty<Sprite>();
            Texture2D texture = atlas.texture;
            // A 512×512 atlas gives 128×128 cells; Rect y counts from the texture bottom, so the
            // first four sprites are the bottom row.
            int cellWidth = texture.width / 4;
            int cellHeight = texture.height / 4;
            _felRuneEmberSprites = new Sprite[16];
            int index = 0;
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    _felRuneEmberSprites[index++] = Sprite.Create(texture,
                        new Rect(column * cellWidth, row * cellHeight, cellWidth, cellHeight),
                        new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                }
            }
            return _felRuneEmberSprites;
        }

        private static void SpawnFelAbsorbTrail(Vector3 origin, Player destination)
        {
            // Uses the alpha-blended material; without the texture or destination no trail is
            // made.
            Material material = GetFelParticleMaterial(FelAbsorbTrailFile, false);
            if (material == null || destination == null) return;
            GameObject trailObject = new GameObject("LNE_FelAbsorbTrail");
            trailObject.hideFlags = HideFlags.DontSave;
            LineRenderer line = trailObject.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.widthMultiplier = 0.36f;
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.16f), new Keyframe(0.38f, 1f), new Keyframe(1f, 0.22f));
            line.numCornerVertices = 4;
            line.numCapVertices = 2;
            line.sortingOrder = 7;
            FelAbsorbTrail trail = trailObject.AddComponent<FelAbsorbTrail>();
            trail.Line = line;
            trail.Origin = origin + Vector3.up * 0.25f;
            trail.Destination = destination.transform;
            trail.DestinationOffset = Vector3.up * 1.05f;
            trail.Duration = 1.45f;
            trail.Color = new Color(0.50f, 1f, 0.06f, 0.96f);
            trail.Begin();
        }

        private static void SpawnFelSpriteVisual(string fileName, Vector3 position, Quaternion rotation, Vector2 startSize, Vector2 endSize,
            Color color, float duration, bool billboard, Transform follow, Vector3 followOffset, Vector3 velocity, float spin, int sortingOrder)
        {
            // Loads the sprite by file name; a missing file makes the overload below return
            // without spawning.
            SpawnFelSpriteVisual(LNE_EmbeddedIconLoader.LoadSprite(fileName), position, rotation, startSize, endSize, color, duration,
                billboard, follow, followOffset, velocity, spin, sortingOrder);
        }

        private static void SpawnFelSpriteVisual(Sprite sprite, Vector3 position, Quaternion rotation, Vector2 startSize, Vector2 endSize,
            Color color, float duration, bool billboard, Transform follow, Vector3 followOffset, Vector3 velocity, float spin, int sortingOrder)
        {
            if (sprite == null) return;
            // Scale = wanted world size ÷ sprite size; a 128 px sprite at 100 pixels per unit is
            // 1.28 units wide, so a 2.6 m target needs scale about 2.03.
            float spriteWidth = Mathf.Max(0.001f, sprite.bounds.size.x);
            float spriteHeight = Mathf.Max(0.001f, sprite.bounds.size.y);
            Vector3 start = new Vector3(Mathf.Max(0.001f, startSize.x) / spriteWidth, Mathf.Max(0.001f, startSize.y) / spriteHeight, 1f);
            Vector3 end = new Vector3(Mathf.Max(0.001f, endSize.x) / spriteWidth, Mathf.Max(0.001f, endSize.y) / spriteHeight, 1f);
            GameObject instance = new GameObject("LNE_FelSprite_" + sprite.name);
            instance.hideFlags = HideFlags.DontSave;
            instance.transform.position = position;
            instance.transform.rotation = rotation;
            instance.transform.localScale = start;
            SpriteRenderer renderer = instance.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            // Starts fully transparent so nothing shows at full opacity before the first
            // LateUpdate fade.
            renderer.color = new Color(color.r, color.g, color.b, 0f);
            renderer.sortingOrder = sortingOrder;
            FelTransientSprite transient = instance.AddComponent<FelTransientSprite>();
            transient.SpriteRenderer = renderer;
            transient.StartScale = start;
            transient.EndScale = end;
            transient.Velocity = velocity;
            transient.BaseColor = color;
            // Duration is at least 0.08 s.
            transient.Duration = Mathf.Max(0.08f, duration);
            transient.SpinDegreesPerSecond = spin;
            transient.Billboard = billboard;
            transient.Follow = follow;
            transient.FollowOffset = followOffset;
            transient.Begin();
        }

        private static void SpawnFelGroundFlames(Vector3 position, float range, float duration, float styleScale)
        {
            Sprite flame = LNE_EmbeddedIconLoader.LoadSprite(FelFlameParticleFile);
            if (flame == null) return;
            float style = Mathf.Clamp(styleScale, 0.55f, 1.45f);
            float radius = Mathf.Max(0.85f, range * 0.88f);
            // Count = 12 + 1.35 × range clamped to 16..26; range 6.5 gives 21 flames on a radius
            // of 5.72 m.
            int count = Mathf.Clamp(Mathf.RoundToInt(12f + range * 1.35f), 16, 26);
            for (int i = 0; i < count; i++)
            {
                float angle = Mathf.PI * 2f * i / count + UnityEngine.Random.Range(-0.12f, 0.12f);
                // Every third flame is placed inside the ring, the rest near its edge.
                float distance = i % 3 == 0 ? UnityEngine.Random.Range(radius * 0.18f, radius * 0.68f) : UnityEngine.Random.Range(radius * 0.82f, radius);
                Vector3 candidate = position + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                SampleFelGround(candidate, UnityEngine.Random.Range(0.10f, 0.18f), out Vector3 emberPosition, out _);
                emberPosition += Vector3.up * UnityEngine.Random.Range(0.12f, 0.30f);
                float size = UnityEngine.Random.Range(0.48f, 0.82f) * style;
                float life = UnityEngine.Random.Range(duration * 0.72f, duration * 0.96f);
                SpawnFelSpriteVisual(flame, emberPosition, Quaternion.identity, new Vector2(size * 0.48f, size * 0.62f), new Vector2(size * 0.94f, size * 1.42f),
                    new Color(0.62f, 1f, 0.06f, 0.92f), life, true, null, Vector3.zero, Vector3.up * UnityEngine.Random.Range(0.10f, 0.22f),
                    UnityEngine.Random.Range(-18f, 18f), 11);
            }
        }

        private static void SpawnFelSpriteEruption(Vector3 position, float range, float duration, float styleScale)
        {
            Material material = GetFelChargeParticleMaterial();
            if (material == null) return;

            GameObject root = new GameObject("LNE_FelSpriteEruption");
            root.hideFlags = HideFlags.DontSave;
            root.transform.position = Vector3.zero;
            ParticleSystem eruption = root.AddComponent<ParticleSystem>();
            var main = eruption.main;
            main.loop = false;
            main.playOnAwake = false;
            // World space keeps emitted particles where they were placed even though the root sits
            // at the origin.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 104;
            main.startLifetime = duration;
            main.startSpeed = 0f;
            main.startSize = 0.52f;
            main.startColor = new Color(0.52f, 1f, 0.07f, 0.92f);
            var emission = eruption.emission;
            // Emission is off; particles come only from the explicit Emit calls below.
            emission.enabled = false;
            var colorOverLifetime = eruption.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(0.74f, 1f, 0.12f), 0f), new GradientColorKey(new Color(0.12f, 0.72f, 0.015f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.12f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;
            var sizeOverLifetime = eruption.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.16f, 1f), new Keyframe(1f, 0.18f)));
            ParticleSystemRenderer renderer = root.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.sortingOrder = 10;
            eruption.Play(true);

            float style = Mathf.Clamp(styleScale, 0.55f, 1.45f);
            float ringRadius = Mathf.Max(0.8f, range * 0.92f);
            // Ring count = 22 + 2.8 × range clamped to 28..56; range 6.5 gives 40 tongues spaced
            // evenly with jitter.
            int ringCount = Mathf.Clamp(Mathf.RoundToInt(22f + range * 2.8f), 28, 56);
            for (int i = 0; i < ringCount; i++)
            {
                float angle = Mathf.PI * 2f * i / ringCount + UnityEngine.Random.Range(-0.05f, 0.05f);
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                SampleFelGround(position + offset * ringRadius, UnityEngine.Random.Range(0.12f, 0.22f), out Vector3 tonguePosition, out _);
                tonguePosition += Vector3.up * UnityEngine.Random.Range(0.12f, 0.30f);
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = tonguePosition,
                    velocity = offset * UnityEngine.Random.Range(0.28f, 0.62f) + Vector3.up * UnityEngine.Random.Range(0.42f, 0.90f),
                    startLifetime = UnityEngine.Random.Range(duration * 0.68f, duration),
                    startSize = UnityEngine.Random.Range(0.72f, 1.22f) * style,
                    startColor = (Color32)new Color(0.48f, 1f, 0.06f, 0.92f),
                    rotation = UnityEngine.Random.Range(-0.18f, 0.18f)
                };
                eruption.Emit(emitParams, 1);
            }

            // Inner burst count = 18 + 2.2 × range clamped to 24..44; range 6.5 gives 32.
            int burstCount = Mathf.Clamp(Mathf.RoundToInt(18f + range * 2.2f), 24, 44);
            for (int i = 0; i < burstCount; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // The square root of a uniform value spreads points evenly over the disc's area
                // instead of crowding the centre.
                float distance = Mathf.Sqrt(UnityEngine.Random.value) * ringRadius * 0.78f;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                SampleFelGround(position + offset * distance, UnityEngine.Random.Range(0.12f, 0.24f), out Vector3 tonguePosition, out _);
                tonguePosition += Vector3.up * UnityEngine.Random.Range(0.14f, 0.38f);
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = tonguePosition,
                    velocity = offset * UnityEngine.Random.Range(0.08f, 0.30f) + Vector3.up * UnityEngine.Random.Range(0.48f, 1.05f),
                    startLifetime = UnityEngine.Random.Range(duration * 0.58f, duration * 0.92f),
                    startSize = UnityEngine.Random.Range(0.62f, 1.08f) * style,
                    startColor = (Color32)new Color(0.50f, 1f, 0.07f, 0.94f),
                    rotation = UnityEngine.Random.Range(-0.28f, 0.28f)
                };
                eruption.Emit(emitParams, 1);
            }

            // The root is removed one second after the longest particle life.
            UnityEngine.Object.Destroy(root, duration + 1f);
        }

        /// <summary>
        /// Fallback glow texture when the embedded flame sprite is missing: a 32×32 green disc with
        /// soft radial fade.
        /// </summary>
        private static Texture2D CreateFelChargeParticleTexture()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "LNE_FelChargeGlow",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color[] pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float fx = ((x + 0.5f) / 32f) * 2f - 1f;
                    float fz = ((y + 0.5f) / 32f) * 2f - 1f;
                    float radial = Mathf.Sqrt(fx * fx + fz * fz);
                    // Alpha = (1 − r)^2.15 with r the distance from centre in −1..1 space; r = 0.5
                    // gives about 0.225, and r of 1 or more gives 0.
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - radial), 2.15f);
                    pixels[y * 32 + x] = new Color(0.44f, 1f, 0.035f, alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Picks the first loaded font whose name contains the string in the check, else the
        /// built-in Arial, and caches the result.
        /// </summary>
        private static Font GetFelHudFont()
        {
            if (_felHudFont != null) return _felHudFont;
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            for (int i = 0; i < fonts.Length; i++)
            {
                Font candidate = fonts[i];
                if (candidate == null || candidate.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                _felHudFont = candidate;
                break;
            }
            if (_felHudFont == null)
            {
                _felHudFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            return _felHudFont;
        }

        private static void ConfigureHudText(Text text, int size, TextAnchor anchor, Color color)
        {
            if (text == null) return;
            text.font = GetFelHudFont();
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.alignment = anchor;
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Each call adds a new Outline component, so text configured twice would gain two
            // outlines.
            Outline outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.86f);
            outline.effectDistance = new Vector2(1f, -1f);
        }
    }
}
